/*
 * Keeps the form's queue of drawings (entries) and their sheets (sheets) in step while drawings
 * are added, loaded, reprocessed, removed, zoomed to and given new hand-drawn sheet windows. A
 * drawing is read either from a live AutoCAD document or from a bundled snapshot copy kept in the
 * session folder. Its database is scanned into SheetEntry rows that point back to the owning
 * DrawingEntry by reference. Because sheets hold that reference, removing or replacing a drawing
 * must also remove its sheets. Most paths that change the queue finish with RefreshViews and then
 * SaveQuietly, so the grid and the saved state follow the lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AcadPlotTools;
using Analysis;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Resources;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Does nothing while busy or when ValidateAccess refuses. Otherwise it lists every file
        /// matching the pattern in the chosen folder and all its subfolders, and queues them with
        /// that folder as the source root. An exception from the recursive listing cancels the
        /// whole add and is reported through ShowError.
        /// </summary>
        private void OnBrowseFolderClick(object sender, System.EventArgs args)
        {
            if (isBusy || !ValidateAccess(LazyStrings.GetString17(), LazyStrings.LookupString1087()))
            {
                return;
            }

            using (FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog())
            {
                folderBrowserDialog.Description = LazyStrings.LookupString1088();
                if (folderBrowserDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    AddFiles(Directory.GetFiles(folderBrowserDialog.SelectedPath, LazyStrings.GetString53(), SearchOption.AllDirectories), folderBrowserDialog.SelectedPath);
                }
                catch (Exception ex)
                {
                    ShowError(LazyStrings.LookupString1089(), ex);
                }
            }
        }

        /// <summary>
        /// Queues files without reading them: each entry is created with DeferredScan set and no
        /// sheets, unlike OpenFileCore, which loads sheets at once. Files are sorted by path,
        /// ignoring case, so the queue order is repeatable. A path that already matches an entry is
        /// skipped. This also holds for repeats within the same input, because the first copy is
        /// already in entries when the second is checked.
        /// </summary>
        private void AddFiles(IEnumerable<string> files, string sourceRoot)
        {
            List<string> list = new List<string>();
            foreach (string item in files.OrderBy((string f) => f, StringComparer.CurrentCultureIgnoreCase))
            {
                try
                {
                    // A new matcher per file, because it carries the full path that the Any
                    // predicate compares against.
                    PathMatcher2 matcher = new PathMatcher2();
                    matcher.OriginalPath = Path.GetFullPath(item);
                    if (entries.Any(matcher.MatchesPath))
                    {
                        continue;
                    }

                    entries.Add(new DrawingEntry
                    {
                        taskSource = new CadBatchPrint.Core.PrintTaskSource
                        {
                            OriginalPath = matcher.OriginalPath,
                            DisplayName = Path.GetFileName(matcher.OriginalPath),
                            SourceRoot = sourceRoot ?? LazyStrings.GetString42(),
                            DeferredScan = true,
                            Status = LazyStrings.LookupString1090()
                        }
                    });
                }
                catch (Exception ex)
                {
                    // A failing file does not stop the loop: its short name and message go to the
                    // summary dialog, and its full path goes to the log.
                    list.Add(Path.GetFileName(item) + LazyStrings.GetString108() + ex.Message);
                    LogMessage(LazyStrings.LookupString1091() + item + LazyStrings.LoadString846() + ex.Message);
                }
            }

            RefreshViews();
            SaveQuietly();
            // Switches to the second tab whether or not anything was added.
            tabs.SelectedIndex = 1;
            if (list.Count > 0)
            {
                // At most 15 failures are listed in the dialog; any beyond that appear only in the
                // log.
                MessageBox.Show(this, string.Join(LazyStrings.GetString27(), list.Take(15)), LazyStrings.LookupString1092(), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Never replaces an entry: a path that is already queued is only made the pending layout
        /// again.
        /// </summary>
        private void OpenFile(string path, string sourceRoot, Document document)
        {
            OpenFileCore(path, sourceRoot, document, false);
        }

        /// <summary>
        /// Builds a task source for the path, reads its sheets, then puts the entry and its sheets
        /// into the queue. When replaceExisting is true, any queued entry for the same path is
        /// swapped out. The old entry is removed only after LoadSheets succeeds, so a failed load
        /// leaves the queue unchanged.
        /// </summary>
        private void OpenFileCore(string path, string sourceRoot, Document document, bool replaceExisting)
        {
            SourceMatchFilter obj = new SourceMatchFilter();
            obj.Path = path;
            obj.Source = entries.FirstOrDefault(obj.MatchesSourcePath);
            // Already queued and not replacing: focus the existing entry and stop, without
            // reloading anything.
            if (obj.Source != null && !replaceExisting)
            {
                PendingLayout = obj.Source;
                IsRunning = false;
                RefreshViews();
                LogMessage(LazyStrings.LookupString1093() + Path.GetFileName(obj.Path) + LazyStrings.LookupString1094());
                return;
            }

            CadBatchPrint.Core.PrintTaskSource printTaskSource = new CadBatchPrint.Core.PrintTaskSource
            {
                OriginalPath = obj.Path ?? LazyStrings.GetString42(),
                DisplayName = Path.GetFileName(obj.Path),
                SourceRoot = sourceRoot ?? LazyStrings.GetString42(),
                IsOpenDocument = document != null
            };
            if (string.IsNullOrWhiteSpace(printTaskSource.DisplayName))
            {
                printTaskSource.DisplayName = LazyStrings.LookupString1095();
            }

            // The identity is taken from the open document, from the file on disk, or, when
            // neither is available, the source is marked as never saved.
            if (document != null)
            {
                printTaskSource.CaptureOpenDocumentIdentity(obj.Path);
            }
            else if (File.Exists(obj.Path))
            {
                printTaskSource.CaptureOriginalIdentity(obj.Path);
            }
            else
            {
                printTaskSource.OriginalWasUnsaved = true;
            }

            // The system variable is read only when the document is the active one. A nonzero
            // value is OR'ed in, so it can set OriginalWasUnsaved but never clear it. A failed
            // read leaves the flag as it was.
            if (document != null && ReferenceEquals(AcadApp.DocumentManager.MdiActiveDocument, document))
            {
                try
                {
                    printTaskSource.OriginalWasUnsaved |= Convert.ToInt32(AcadApp.GetSystemVariable(LazyStrings.LookupString1096())) != 0;
                }
                catch
                {
                }
            }

            DrawingEntry entry = new DrawingEntry
            {
                taskSource = printTaskSource
            };
            List<SheetEntry> list;
            // Live documents are read in place and tied to the current sessionId. Nothing is
            // copied.
            if (document != null)
            {
                printTaskSource.ReadCurrentDocument = true;
                printTaskSource.SessionOnly = true;
                printTaskSource.SessionId = sessionId;
                entry.document = document;
            }
            else
            {
                // A closed file is bundled into session folder / subfolder / SourceGuid. Later
                // reads use that snapshot, so edits to the original after this point are not seen.
                // The identity and manifest come from the snapshot, and bundler warnings are kept,
                // with null treated as none.
                string text = Path.Combine(GetSessionFolder(), LazyStrings.LookupString1097(), printTaskSource.SourceGuid);
                Directory.CreateDirectory(text);
                string text2 = Path.Combine(text, LazyStrings.LookupString1098());
                List<string> source = DrawingBundler.BundleDrawingFile(obj.Path, text2);
                printTaskSource.CaptureSnapshotIdentity(text2);
                printTaskSource.FrozenDependencies = DrawingBundler.ReadManifest(text2);
                printTaskSource.Warnings.AddRange(source ?? new List<string>());
            }

            // Read before touching the lists, so an exception here leaves entries and sheets as
            // they were.
            list = LoadSheets(entry);
            // Replacing: drop the old entry and every sheet that belongs to it before the new ones
            // are added.
            if (obj.Source != null)
            {
                entries.Remove(obj.Source);
                sheets.RemoveAll(obj.IsSourceTask);
            }

            entries.Add(entry);
            sheets.AddRange(list);
            PendingLayout = entry;
            // Only the first drawing in the queue names LogFolder. If it was never saved and its
            // path is not rooted, the output goes to a fixed subfolder of the user's Personal
            // folder instead.
            if (entries.Count == 1)
            {
                LogFolder = Path.GetFileNameWithoutExtension(printTaskSource.DisplayName);
                if (printTaskSource.OriginalWasUnsaved && !Path.IsPathRooted(obj.Path ?? LazyStrings.GetString42()))
                {
                    OutputFolderCheck.Checked = false;
                    OutputDirectoryBox.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), LazyStrings.LoadString628());
                }
            }

            IsRunning = false;
            RefreshViews();
            SaveQuietly();
            tabs.SelectedIndex = 0;
            LogMessage(LazyStrings.LookupString1099() + printTaskSource.DisplayName + LazyStrings.LookupString1100() + list.Count.ToString() + LazyStrings.LookupString1101());
            // A drawing with no sheets stays queued; the user is only told about it.
            if (list.Count == 0)
            {
                MessageBox.Show(this, printTaskSource.DisplayName + LazyStrings.LookupString1102(), LazyStrings.LookupString1103(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Reads sheets either from the matching open document, held under a document lock, or from
        /// the snapshot file. The snapshot goes into a side database that is disposed on return.
        /// CloseInput(true) loads all objects and releases the file before scanning starts.
        /// </summary>
        private List<SheetEntry> LoadSheets(DrawingEntry entry)
        {
            if (entry.taskSource.ReadCurrentDocument)
            {
                Document document = FindOpenDocument(entry);
                using (document.LockDocument())
                {
                    return CreateSheets(entry, document.Database);
                }
            }

            using (Database database = new Database(false, true))
            {
                database.ReadDwgFile(entry.taskSource.SnapshotPath, FileShare.Read, true, LazyStrings.GetString42());
                database.CloseInput(true);
                return CreateSheets(entry, database);
            }
        }

        /// <summary>
        /// Scans one database into sheet rows. WorkingDatabase is pointed at that database while
        /// the scan runs and restored in finally, even if the scan throws. Object ids are cleared
        /// on every row before it is returned, because a snapshot database does not outlive
        /// LoadSheets. ApplySheetSettings later resolves them again by name and handle.
        /// </summary>
        private List<SheetEntry> CreateSheets(DrawingEntry entry, Database database)
        {
            DatabaseSource obj = new DatabaseSource();
            obj.Database = database;
            obj.Source = entry;
            Database workingDatabase = HostApplicationServices.WorkingDatabase;
            try
            {
                HostApplicationServices.WorkingDatabase = obj.Database;
                SizingOptions options = BuildPlotRequest();
                // Batch mode is turned on when TileMode is off in the scanned database.
                // OutputSuffix takes the name of the current layout.
                options.IsBatchMode = !obj.Database.TileMode;
                options.OutputSuffix = GetLayoutName(obj.Database);
                // In FilterMode.Any2 the scan reuses the PlotItems list instead of detecting
                // sheets. This is only allowed for the drawing named by ProfileName, compared
                // ordinally and ignoring case, and it needs at least one item. The first cloned
                // item supplies TemplateId.
                if (options.RotationMode == FilterMode.Any2)
                {
                    if (PlotItems.Count == 0)
                    {
                        throw new InvalidOperationException(LazyStrings.LookupString1104());
                    }

                    if (!string.Equals(ProfileName, obj.Source.taskSource.OriginalPath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(LazyStrings.LookupString1105());
                    }

                    options.Entries = PlotItems.Select(obj.CloneSheet).ToList();
                    options.TemplateId = options.Entries[0].BlockId;
                }

                List<SheetInfo> list = ExecuteBatch(obj.Database, options, obj.Source.taskSource.DisplayName, null);
                // Names from ExcludedNames that pass IsNotWarned are added to the drawing's
                // warnings.
                obj.Source.taskSource.Warnings.AddRange(ExcludedNames.Where(obj.IsNotWarned));
                try
                {
                    // A failure in the text-style report becomes a warning on the drawing instead
                    // of aborting the scan.
                    DrawingSummary summary = TextStyleFixer.ReportTextStyles(obj.Database);
                    obj.Source.taskSource.Warnings.AddRange(BuildSummary(summary).Where(obj.IsWarningFree));
                }
                catch (Exception ex)
                {
                    obj.Source.taskSource.Warnings.Add(LazyStrings.LookupString1106() + ex.Message);
                }

                List<SheetEntry> list2 = new List<SheetEntry>();
                foreach (SheetInfo item in list)
                {
                    // A blank description takes the viewport handle. Handle.ToString gives
                    // hexadecimal, which is the form ApplySheetSettings parses back.
                    if (string.IsNullOrWhiteSpace(item.Description) && !item.ViewportId.IsNull)
                    {
                        item.Description = item.ViewportId.Handle.ToString();
                    }

                    CadBatchPrint.Core.PrintTaskSheet printTaskSheet = new CadBatchPrint.Core.PrintTaskSheet
                    {
                        SourceGuid = obj.Source.taskSource.SourceGuid,
                        Status = LazyStrings.LookupString1107()
                    };
                    // Each rule below adds one review issue. For example, a sheet with Sequence 75
                    // and Rotation 0 gets two issues before the warnings are added.
                    List<string> list3 = new List<string>();
                    if (item.Sequence < 80.0)
                    {
                        list3.Add(LazyStrings.LookupString1108());
                    }

                    if (item.Rotation <= 0.0 || item.ScaleFactor <= 0.0)
                    {
                        list3.Add(LazyStrings.LookupString1109());
                    }

                    if (string.IsNullOrWhiteSpace(item.Status) || string.IsNullOrWhiteSpace(item.StatusText))
                    {
                        list3.Add(LazyStrings.LookupString1110());
                    }

                    if (item.IsChecked)
                    {
                        list3.Add(LazyStrings.LookupString1111());
                    }

                    // Every warning on the drawing is repeated on each of its sheets. Distinct
                    // removes repeats before the issues are joined.
                    list3.AddRange(obj.Source.taskSource.Warnings);
                    printTaskSheet.ReviewIssue = string.Join(LazyStrings.GetString27(), list3.Distinct());
                    ApplySheetData(printTaskSheet, item);
                    // The ids are cleared only after ApplySheetData has copied the row into the
                    // task sheet.
                    item.ViewportId = ObjectId.Null;
                    item.SheetId = ObjectId.Null;
                    list2.Add(new SheetEntry
                    {
                        drawing = obj.Source,
                        layout = item,
                        taskSheet = printTaskSheet
                    });
                }

                // The drawing's status records whether the scan found any sheets.
                obj.Source.taskSource.Status = ((list2.Count == 0) ? LazyStrings.LookupString1113() : LazyStrings.LookupString1112());
                return list2;
            }
            finally
            {
                HostApplicationServices.WorkingDatabase = workingDatabase;
            }
        }

        /// <summary>
        /// Returns the name of the layout that owns the current space. If that block record has no
        /// layout, the fixed fallback name from GetString416 is returned.
        /// </summary>
        private static string GetLayoutName(Database database)
        {
            using (OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                BlockTableRecord blockTableRecord = (BlockTableRecord)openCloseTransaction.GetObject(database.CurrentSpaceId, OpenMode.ForRead);
                if (blockTableRecord.LayoutId.IsNull)
                {
                    return LazyStrings.GetString416();
                }

                return ((Layout)openCloseTransaction.GetObject(blockTableRecord.LayoutId, OpenMode.ForRead)).LayoutName;
            }
        }

        /// <summary>
        /// Looks up a layout by name in the layout dictionary. A blank name means the fallback
        /// name, and a name that is not found throws.
        /// </summary>
        private static ObjectId GetLayoutId(Database database, string layoutName)
        {
            using (OpenCloseTransaction openCloseTransaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                DBDictionary dBDictionary = (DBDictionary)openCloseTransaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
                string text = ((!string.IsNullOrWhiteSpace(layoutName)) ? layoutName : LazyStrings.GetString416());
                if (dBDictionary.Contains(text))
                {
                    return dBDictionary.GetAt(text);
                }

                throw new InvalidOperationException(LazyStrings.LookupString1114() + text);
            }
        }

        /// <summary>
        /// Refuses a path that is already open, compared by full path, and opens it read-only.
        /// </summary>
        private static Document OpenDocumentFromPath(string path)
        {
            DocumentNameMatcher matcher = new DocumentNameMatcher();
            matcher.DocumentName = Path.GetFullPath(path);
            if (AcadApp.DocumentManager.Cast<Document>().Any(matcher.MatchesName))
            {
                throw new InvalidOperationException(LazyStrings.LookupString1115());
            }

            return DocumentCollectionExtension.Open(AcadApp.DocumentManager, matcher.DocumentName, true);
        }

        /// <summary>
        /// Rebuilds a SheetInfo from the stored task sheet and resolves its ids against the given
        /// database. The layout is found by Subtitle, or by LayoutName when Subtitle is blank. A
        /// Description that parses as hexadecimal, such as "2A3", which is 675, is treated as a
        /// viewport handle.
        /// </summary>
        private static SheetInfo ApplySheetSettings(Database database, SheetEntry sheet)
        {
            ApplySheetData(sheet.taskSheet, sheet.layout);
            SheetInfo obj = ToSheetData(sheet.taskSheet);
            obj.SheetId = GetLayoutId(database, string.IsNullOrWhiteSpace(obj.Subtitle) ? obj.LayoutName : obj.Subtitle);
            if (!string.IsNullOrWhiteSpace(obj.Description) && long.TryParse(obj.Description, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long result))
            {
                try
                {
                    obj.ViewportId = database.GetObjectId(false, new Handle(result), 0);
                }
                catch
                {
                    // A handle that cannot be resolved only matters for selected sheets. For other
                    // sheets the lookup failure is ignored.
                    if (obj.IsSelected)
                    {
                        throw new InvalidOperationException(LazyStrings.LookupString1116());
                    }
                }
            }

            return obj;
        }

        /// <summary>
        /// Reloads the drawings behind the selected sheets, or the last drawing when nothing is
        /// selected, after confirmation and a successful TrySave(true). Each drawing is handled on
        /// its own, so a failure is reported and the loop moves on to the next one.
        /// </summary>
        private void OnProcessClick(object sender, System.EventArgs args)
        {
            if (isBusy)
            {
                return;
            }

            List<DrawingEntry> list = GetSelectedSheets().Select((SheetEntry r) => r.drawing).Distinct()
                .ToList();
            if (list.Count == 0 && entries.Count > 0)
            {
                list.Add(entries.Last());
            }

            if (list.Count == 0 || MessageBox.Show(this, LazyStrings.LookupString1117(), LazyStrings.LookupString1118(), MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk) != DialogResult.OK || !TrySave(true))
            {
                return;
            }

            foreach (DrawingEntry entry in list)
            {
                DocumentRefMatcher obj = new DocumentRefMatcher();
                obj.Source = entry;
                try
                {
                    DocumentTitleMatcher obj2 = new DocumentTitleMatcher();
                    obj2.DocumentTitle = obj.Source.taskSource.OriginalPath;
                    string text = obj.Source.taskSource.SourceRoot;
                    Document matchingDocument = AcadApp.DocumentManager.Cast<Document>().FirstOrDefault(obj2.MatchesTitle);
                    // Copies of entries, sheets and LogFolder, kept so that a failed reload can
                    // put everything back.
                    List<DrawingEntry> previousSources2 = entries.ToList();
                    List<SheetEntry> previousQueue = sheets.ToList();
                    string previousExportName = LogFolder;
                    // Removed first so that OpenFile does not find the old entry and return
                    // without reloading.
                    entries.Remove(obj.Source);
                    IsSaved = true;
                    try
                    {
                        SheetRefMatcher obj3 = new SheetRefMatcher();
                        // OpenFile appends the new entry at the end, which is why it is picked up
                        // with Last.
                        OpenFile(obj2.DocumentTitle, text, matchingDocument);
                        obj3.Source = entries.Last();
                        List<SheetEntry> list2 = sheets.Where(obj3.MatchesSourceRef).ToList();
                        List<SheetEntry> list3 = new List<SheetEntry>();
                        // The index of the last old sheet of this drawing. New sheets that are not
                        // matched to an old one are inserted right after it.
                        int num = previousQueue.FindLastIndex(obj.MatchesSource);
                        // Rebuilds the queue in its old order. Sheets of other drawings stay where
                        // they were. Each old sheet of this drawing is replaced by a new one
                        // matched by id, then by name, then by taking the first one left. Old [A1,
                        // B1, B2, C1] with new [B1', B2', B3'] becomes [A1, B1', B2', B3', C1].
                        // Old sheets left without a match are dropped.
                        for (int i = 0; i < previousQueue.Count; i++)
                        {
                            SheetKeyMatcher obj4 = new SheetKeyMatcher();
                            obj4.Sheet = previousQueue[i];
                            if (!ReferenceEquals(obj4.Sheet.drawing, obj.Source))
                            {
                                list3.Add(obj4.Sheet);
                            }
                            else
                            {
                                SheetEntry val = list2.FirstOrDefault(obj4.MatchesSheetId) ?? list2.FirstOrDefault(obj4.MatchesSheetName) ?? list2.FirstOrDefault();
                                if (val != null)
                                {
                                    list3.Add(val);
                                    list2.Remove(val);
                                }
                            }

                            if (i == num)
                            {
                                list3.AddRange(list2);
                                list2.Clear();
                            }
                        }

                        // If the drawing had no old sheets, num is -1 and all new sheets go to the
                        // end.
                        list3.AddRange(list2);
                        sheets.Clear();
                        sheets.AddRange(list3);
                        entries.Remove(obj3.Source);
                        // Moves the new entry back to the position the old one held.
                        entries.Insert(previousSources2.IndexOf(obj.Source), obj3.Source);
                        LogFolder = previousExportName;
                    }
                    catch
                    {
                        LogFolder = previousExportName;
                        entries.Clear();
                        entries.AddRange(previousSources2);
                        sheets.Clear();
                        sheets.AddRange(previousQueue);
                        throw;
                    }
                    finally
                    {
                        IsSaved = false;
                    }
                }
                catch (Exception ex)
                {
                    ShowError(LazyStrings.LookupString1119(), ex);
                }
            }

            RefreshViews();
            SaveQuietly();
        }

        /// <summary>
        /// Removes each drawing that has a selected sheet, together with every one of its sheets,
        /// not only the selected ones.
        /// </summary>
        private void RemoveSelectedEntries()
        {
            if (isBusy)
            {
                return;
            }

            foreach (DrawingEntry item in GetSelectedSheets().Select((SheetEntry r) => r.drawing)
                .Distinct()
                .ToList())
            {
                SourceRefMatcher obj = new SourceRefMatcher();
                obj.Source = item;
                entries.Remove(obj.Source);
                sheets.RemoveAll(obj.MatchesSourceEntry);
            }

            RefreshViews();
            SaveQuietly();
        }

        /// <summary>
        /// Brings a sheet into view in AutoCAD. It uses an open document whose path matches, or
        /// opens the original file read-only when it exists. It then switches to the sheet's
        /// layout, falling back to the default name when the names are blank.
        /// </summary>
        private void ZoomToSheet()
        {
            OriginalPathMatcher obj = new OriginalPathMatcher();
            obj.Sheet = GetSelectedSheet();
            if (obj.Sheet == null || isBusy)
            {
                return;
            }

            try
            {
                DocumentCollection documentManager = AcadApp.DocumentManager;
                Document document = documentManager.Cast<Document>().FirstOrDefault(obj.MatchesOriginalPath);
                if (document == null)
                {
                    if (!File.Exists(obj.Sheet.drawing.taskSource.OriginalPath))
                    {
                        throw new FileNotFoundException(LazyStrings.LookupString1120());
                    }

                    document = DocumentCollectionExtension.Open(documentManager, obj.Sheet.drawing.taskSource.OriginalPath, true);
                }

                documentManager.MdiActiveDocument = document;
                using (document.LockDocument())
                {
                    string name = (string.IsNullOrWhiteSpace(obj.Sheet.layout.Subtitle) ? obj.Sheet.layout.LayoutName : obj.Sheet.layout.Subtitle);
                    LayoutManager.Current.CurrentLayout = (string.IsNullOrWhiteSpace(name) ? LazyStrings.GetString416() : name);
                    using (ViewTableRecord viewTableRecord = document.Editor.GetCurrentView())
                    {
                        Extents3d extents = obj.Sheet.layout.Extents;
                        // The matrix maps display coordinates to world coordinates: the view
                        // plane, moved to the target and turned by the negative twist. Its inverse
                        // therefore brings the stored world extents into view coordinates.
                        Matrix3d transform = Matrix3d.PlaneToWorld(viewTableRecord.ViewDirection);
                        transform = Matrix3d.Displacement(viewTableRecord.Target - Point3d.Origin) * transform;
                        transform = Matrix3d.Rotation(0.0 - viewTableRecord.ViewTwist, viewTableRecord.ViewDirection, viewTableRecord.Target) * transform;
                        extents.TransformBy(transform.Inverse());
                        viewTableRecord.CenterPoint = new Point2d((extents.MinPoint.X + extents.MaxPoint.X) / 2.0, (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0);
                        // The view is 15% larger than the sheet in each direction, with a minimum
                        // of 1 unit. Extents of 200 by 100 give a 230 by 115 view centred on (100,
                        // 50).
                        viewTableRecord.Width = Math.Max(1.0, extents.MaxPoint.X - extents.MinPoint.X) * 1.15;
                        viewTableRecord.Height = Math.Max(1.0, extents.MaxPoint.Y - extents.MinPoint.Y) * 1.15;
                        document.Editor.SetCurrentView(viewTableRecord);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(LazyStrings.LookupString1121(), ex);
            }
        }

        /// <summary>
        /// Lets the user pick rectangles in a drawing, each one becoming a new sheet, until either
        /// prompt is cancelled. The form is hidden while picking. A snapshot opened just for this
        /// is discarded afterwards, and the previously active document is restored.
        /// </summary>
        private void OnDrawWindowClick(object sender, System.EventArgs args)
        {
            SourceHolder obj = new SourceHolder();
            if (isBusy || !ValidateAccess(LazyStrings.GetString14(), LazyStrings.LookupString1122()))
            {
                return;
            }

            // The target drawing is the preview's SelectedLayout while a preview form exists,
            // otherwise the drawing of the selected sheet, otherwise the last queued drawing.
            obj.Source = ((previewForm != null) ? SelectedLayout : null) ?? GetSelectedSheet()?.drawing ?? entries.LastOrDefault();
            if (obj.Source == null)
            {
                MessageBox.Show(this, LazyStrings.LookupString1123(), LazyStrings.LookupString1122());
                return;
            }

            Document document = null;
            Document mdiActiveDocument = AcadApp.DocumentManager.MdiActiveDocument;
            bool flag = false;
            try
            {
                Hide();
                // Uses the live document, or the current activeDocument when it is the selected
                // layout and still active. In any other case the snapshot is opened read-only and
                // flag marks it to be closed in finally.
                if (obj.Source.taskSource.ReadCurrentDocument)
                {
                    document = FindOpenDocument(obj.Source);
                }
                else if (ReferenceEquals(SelectedLayout, obj.Source) && activeDocument != null && ReferenceEquals(mdiActiveDocument, activeDocument))
                {
                    document = activeDocument;
                }
                else
                {
                    document = OpenDocumentFromPath(obj.Source.taskSource.SnapshotPath);
                    flag = true;
                }

                AcadApp.DocumentManager.MdiActiveDocument = document;
                Editor editor = document.Editor;
                while (true)
                {
                    SheetBoundsMatcher obj2 = new SheetBoundsMatcher();
                    obj2.SourceHolder = obj;
                    PromptPointResult promptPointResult = editor.GetPoint(LazyStrings.LookupString1124());
                    if (promptPointResult.Status != PromptStatus.OK)
                    {
                        break;
                    }

                    PromptPointResult promptPointResult2 = editor.GetCorner(new PromptCornerOptions(LazyStrings.LookupString1125(), promptPointResult.Value));
                    if (promptPointResult2.Status != PromptStatus.OK)
                    {
                        break;
                    }

                    obj2.Bounds = GetTransformedExtents(promptPointResult.Value, promptPointResult2.Value, editor.CurrentUserCoordinateSystem);
                    // Rectangles narrower or shorter than 1E-06 are ignored and the prompt
                    // repeats.
                    if (obj2.Bounds.MaxPoint.X - obj2.Bounds.MinPoint.X < 1E-06 || obj2.Bounds.MaxPoint.Y - obj2.Bounds.MinPoint.Y < 1E-06)
                    {
                        continue;
                    }

                    obj2.SheetName = GetLayoutName(document.Database);
                    // A rectangle matched by SheetBoundsMatcher against any queued sheet is
                    // rejected with a message, and the prompt repeats.
                    if (sheets.Any(obj2.MatchesBounds))
                    {
                        editor.WriteMessage(LazyStrings.LookupString1126());
                        continue;
                    }

                    SizingOptions options = new SizingOptions();
                    // The scale is 1.0 unless the current layout has the fallback name, in which
                    // case it is resolved from the drawing. With scale 1, a 420 by 297 rectangle
                    // is passed as 420 by 297 to MatchSheetSize.
                    double num = ((!string.Equals(obj2.SheetName, LazyStrings.GetString416(), StringComparison.OrdinalIgnoreCase)) ? 1.0 : ScaleResolver.ResolveDrawingScale(document.Database, options));
                    double num2 = (obj2.Bounds.MaxPoint.X - obj2.Bounds.MinPoint.X) * num;
                    double num3 = (obj2.Bounds.MaxPoint.Y - obj2.Bounds.MinPoint.Y) * num;
                    SheetSize? size = ScaleResolver.MatchSheetSize(num2, num3, options);
                    SheetInfo sheetInfo = new SheetInfo
                    {
                        Extents = obj2.Bounds,
                        Width = num2,
                        Height = num3,
                        Subtitle = obj2.SheetName,
                        LayoutName = obj2.SheetName,
                        SheetId = GetLayoutId(document.Database, obj2.SheetName),
                        PaperSize = (size.HasValue ? size.GetValueOrDefault().Name : null) ?? LazyStrings.GetString42(),
                        Rotation = (size.HasValue ? size.GetValueOrDefault().Length : 0.0),
                        ScaleFactor = (size.HasValue ? size.GetValueOrDefault().Width : 0.0),
                        Layout = EntityKind.c,
                        Info = DrawingInfo.f,
                        IsEnabled = true,
                        Sequence = 100.0,
                        Label = LazyStrings.LookupString1127()
                    };
                    // Labels are assigned under a document lock because they read the drawing's
                    // database.
                    using (document.LockDocument())
                    {
                        LabelAssigner.AssignRefinedLabels(document.Database, new SheetInfo[] { sheetInfo }, true);
                    }

                    CadBatchPrint.Core.PrintTaskSheet printTaskSheet = new CadBatchPrint.Core.PrintTaskSheet
                    {
                        SourceGuid = obj2.SourceHolder.Source.taskSource.SourceGuid,
                        Reviewed = false,
                        ReviewIssue = LazyStrings.LookupString1128(),
                        Status = LazyStrings.LookupString1107()
                    };
                    ApplySheetData(printTaskSheet, sheetInfo);
                    // The layout id is cleared once it has been copied into the task sheet, as for
                    // scanned sheets.
                    sheetInfo.SheetId = ObjectId.Null;
                    PendingLayout = obj2.SourceHolder.Source;
                    sheets.Add(new SheetEntry
                    {
                        drawing = obj2.SourceHolder.Source,
                        layout = sheetInfo,
                        taskSheet = printTaskSheet
                    });
                    // Frames are redrawn only when the picking document is the form's
                    // activeDocument.
                    if (activeDocument == document)
                    {
                        RedrawFrames(document, obj2.SheetName);
                    }

                    editor.WriteMessage(LazyStrings.LookupString1129());
                }
            }
            catch (Exception ex)
            {
                ShowError(LazyStrings.LookupString1130(), ex);
            }
            finally
            {
                // Cleanup runs on cancel and on error as well. A failed discard is only logged,
                // and a failed restore of the active document is ignored. The form is then shown
                // again, refreshed and saved.
                if (flag && document != null)
                {
                    try
                    {
                        DocumentExtension.CloseAndDiscard(document);
                    }
                    catch (Exception ex2)
                    {
                        LogMessage(LazyStrings.LookupString1131() + ex2.Message);
                    }
                }

                if (mdiActiveDocument != null)
                {
                    try
                    {
                        AcadApp.DocumentManager.MdiActiveDocument = mdiActiveDocument;
                    }
                    catch
                    {
                    }
                }

                Show();
                Activate();
                IsRunning = false;
                RefreshViews();
                SaveQuietly();
            }
        }

        /// <summary>
        /// Finds the open document for an entry, or throws with a message instead of returning
        /// null.
        /// </summary>
        private static Document FindOpenDocument(DrawingEntry entry)
        {
            OpenDocumentMatcher obj = new OpenDocumentMatcher();
            obj.Source = entry;
            return AcadApp.DocumentManager.Cast<Document>().FirstOrDefault(obj.MatchesDocument) ?? throw new InvalidOperationException(LazyStrings.LookupString1132());
        }

        /// <summary>
        /// Each session has its own folder, keyed by sessionId, where snapshots are stored.
        /// </summary>
        private string GetSessionFolder()
        {
            return PrintTaskFiles.GetTaskFolder(sessionId);
        }

        /// <summary>
        /// Returns null when there is no grid, no current row, or the row tag is not a SheetEntry.
        /// </summary>
        private SheetEntry GetSelectedSheet()
        {
            return sheetGrid?.CurrentRow?.Tag as SheetEntry;
        }
    }
}
