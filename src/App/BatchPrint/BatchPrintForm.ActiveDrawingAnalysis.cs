/*
 * Drives a WinForms form hosted in AutoCAD through five jobs. It collects frame layer and block
 * names from a user selection into FrameLayerNames and FrameBlockNames. It lets the user pick
 * rectangular regions into PlotItems, keeping PlotExtents and LayoutObjectId in step with the last
 * region. It runs the sheet analysis pipeline behind a progress window and hands the result to a
 * modeless SheetReviewForm. It also writes log lines to a file and to SummaryBox, and builds the
 * settings, output and about tabs on demand from shared layout helpers.
 */
#pragma warning disable CS8625, CS8632
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcadPlotTools;
using Analysis;
using CadBatchPrint.Core;
using Resources;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using LicenseService = AcadPlotTools.LicenseService;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Prompts for a selection in the active drawing. It records each block reference's
        /// definition name and/or each entity's layer, as the two checkboxes allow, into
        /// FrameBlockNames and FrameLayerNames. Names are matched case-insensitively, so "Frame"
        /// and "FRAME" are stored once, with the first spelling kept.
        /// </summary>
        private void ScanSelectedEntities(object? sender, EventArgs e)
        {
            Document? document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                LogMessage(LazyStrings.LoadString514());
                return;
            }

            // A missing checkbox counts as checked, so both collection modes are on when the
            // control is absent.
            bool includeLayerFallback = IncludeModelCheck == null || IncludeModelCheck.Checked;

            bool includeBlockFallback = IncludeLayoutCheck == null || IncludeLayoutCheck.Checked;

            // With both modes off, nothing could be recorded, so the user is told and no selection
            // prompt is shown.
            if (!includeLayerFallback && !includeBlockFallback)
            {
                MessageBox.Show(LazyStrings.LoadString515(), LazyStrings.LoadString516(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Visibility is remembered so the finally block only re-shows a form that was shown
            // before. Hiding it lets the user pick in the drawing window.
            bool wasVisible = Visible;
            try
            {
                if (wasVisible) Hide();
                Application.MainWindow.Focus();
                PromptSelectionOptions options = new()
                {
                    MessageForAdding = LazyStrings.LoadString517()
                };

                // A cancelled or empty selection returns here. The finally block still restores
                // the form and refreshes the list.
                PromptSelectionResult result = document.Editor.GetSelection(options);
                if (result.Status != PromptStatus.OK || result.Value == null) return;

                // The document lock and the transaction cover every read of the selected objects.
                // The transaction is committed even though nothing is written.
                using (document.LockDocument())
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId objectId in result.Value.GetObjectIds())
                    {
                        // Each object has its own try with an empty catch, so one object that
                        // fails to open or read is skipped and the rest are still scanned.
                        try
                        {
                            Entity? entity = transaction.GetObject(objectId, OpenMode.ForRead) as Entity;
                            if (entity == null)
                            {
                                continue;
                            }

                            BlockReference? blockReference = entity as BlockReference;
                            bool matchedByBlock = false;
                            if (blockReference != null && includeBlockFallback)
                            {
                                // Each dynamic block instance can point at its own anonymous
                                // definition, so DynamicBlockTableRecord is used to reach the
                                // named base definition. BlockTableRecord is used when the block
                                // is not dynamic or that id is null.
                                ObjectId blockDefinitionId = blockReference.IsDynamicBlock && !blockReference.DynamicBlockTableRecord.IsNull
                                    ? blockReference.DynamicBlockTableRecord
                                    : blockReference.BlockTableRecord;

                                BlockTableRecord? definition = transaction.GetObject(blockDefinitionId, OpenMode.ForRead) as BlockTableRecord;
                                string? blockName = definition?.Name;
                                if (!string.IsNullOrWhiteSpace(blockName) &&
                                    !FrameBlockNames.Contains(blockName, StringComparer.OrdinalIgnoreCase))
                                {
                                    FrameBlockNames.Add(blockName);
                                }

                                // Set whenever the definition has a non-blank name, even if that
                                // name was already in the list, so the layer step below is skipped
                                // for this entity.
                                matchedByBlock = !string.IsNullOrWhiteSpace(blockName);
                            }

                            // A block reference with a named definition contributes only its block
                            // name. Other entities contribute their layer. Example with both boxes
                            // checked: a line on layer A and a block TB on layer B add layer A and
                            // block TB, but not layer B.
                            if (includeLayerFallback &&
                                (!matchedByBlock || !includeBlockFallback) &&
                                !string.IsNullOrWhiteSpace(entity.Layer) &&
                                !FrameLayerNames.Contains(entity.Layer, StringComparer.OrdinalIgnoreCase))
                            {
                                FrameLayerNames.Add(entity.Layer);
                            }
                        }
                        catch
                        {
                        }
                    }

                    transaction.Commit();
                }

                // The counts are the totals of both lists, including names kept from earlier
                // scans, not just those found in this selection.
                LogMessage(string.Format(LazyStrings.LoadString518(), FrameLayerNames.Count, FrameBlockNames.Count));
            }
            catch (Exception ex)
            {
                LogMessage(LazyStrings.LoadString519() + ex.Message);
            }
            finally
            {
                // The form can be disposed while hidden, and Show on a disposed form throws, hence
                // the IsDisposed check.
                if (wasVisible && !IsDisposed)
                {
                    Show();
                    Activate();
                }
                RefreshOutputList();
            }
        }

        /// <summary>
        /// Rebuilds SavedRangeList from scratch: all layers first, then all blocks. Each kind gets
        /// its own resource-string prefix so the entries can be told apart. Nothing happens when
        /// the list control is absent.
        /// </summary>
        private void RefreshOutputList()
        {
            if (SavedRangeList == null) return;
            SavedRangeList.Items.Clear();
            foreach (string value in FrameLayerNames) SavedRangeList.Items.Add(LazyStrings.LoadString520() + value);
            foreach (string value in FrameBlockNames) SavedRangeList.Items.Add(LazyStrings.LoadString521() + value);
        }

        /// <summary>
        /// Empties both name lists and the displayed list, then logs a notice.
        /// </summary>
        private void ResetScan()
        {
            FrameLayerNames.Clear();
            FrameBlockNames.Clear();
            RefreshOutputList();
            LogMessage(LazyStrings.LoadString522());
        }

        /// <summary>
        /// Repeatedly asks for a first corner and an opposite corner. Each valid rectangle is
        /// appended to PlotItems with the current layout id and name. The loop ends on any non-OK
        /// prompt status, such as Esc or an empty Enter. Nothing runs while isBusy is set.
        /// </summary>
        private void PickRegions(object? sender, EventArgs e)
        {
            if (isBusy) return;
            Document? document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                LogMessage(LazyStrings.LoadString523());
                return;
            }

            // Regions belong to one drawing, identified by ProfileName. Picking in a different
            // document (names compared case-insensitively) discards the earlier regions first.
            // ClearRegions resets ProfileName, and the next line sets it to the current document.
            if (PlotItems.Count > 0 && !string.Equals(ProfileName, document.Name, StringComparison.OrdinalIgnoreCase)) ClearRegions();
            ProfileName = document.Name;

            bool wasVisible = Visible;
            try
            {
                if (wasVisible) Hide();
                Application.MainWindow.Focus();
                Editor editor = document.Editor;
                ObjectId currentLayoutId = ObjectId.Null;

                // A short read-only transaction fetches the current space record, only to learn
                // the LayoutId of the layout that owns it.
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord? currentSpace = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                    if (currentSpace != null) currentLayoutId = currentSpace.LayoutId;
                    transaction.Commit();
                }

                // When TileMode is true, model space is active and a fixed string names the
                // layout. Otherwise the current paper-space layout name comes from LayoutManager.
                string layoutName = document.Database.TileMode ? LazyStrings.GetString416() : LayoutManager.Current.CurrentLayout;

                while (true)
                {
                    // The number shown in the prompt is 1-based and counts stored regions. With
                    // two regions stored, the prompt shows 3.
                    int nextIndex = PlotItems.Count + 1;
                    PromptPointResult firstPointResult = editor.GetPoint(string.Format(LazyStrings.LoadString524(), nextIndex));
                    if (firstPointResult.Status != PromptStatus.OK) break;

                    // GetCorner draws a rubber-band rectangle from the first point while the user
                    // moves to the opposite corner.
                    PromptPointResult secondPointResult = editor.GetCorner(new PromptCornerOptions(LazyStrings.LoadString525(), firstPointResult.Value));
                    if (secondPointResult.Status != PromptStatus.OK) break;

                    // The picked points are in the current UCS, so the UCS matrix is passed along
                    // to build the extents whose Min and Max points are used below.
                    Extents3d region = GetTransformedExtents(firstPointResult.Value, secondPointResult.Value, editor.CurrentUserCoordinateSystem);
                    Point3d min = region.MinPoint;
                    Point3d max = region.MaxPoint;
                    // Rejects a rectangle whose width or height is 0.000001 drawing units or less,
                    // for example two clicks at the same X. Nothing is added, so the next prompt
                    // shows the same number.
                    if (max.X - min.X <= 0.000001 || max.Y - min.Y <= 0.000001)
                    {
                        editor.WriteMessage(LazyStrings.LoadString526());
                        continue;
                    }

                    // PlotExtents and LayoutObjectId always mirror the most recent region, the
                    // same rule UpdateLastRegion applies after removals.
                    PlotExtents = new Extents3d(min, max);
                    LayoutObjectId = currentLayoutId;
                    PlotItems.Add(new BlockRef { Bounds = PlotExtents, BlockId = currentLayoutId, Label = layoutName });
                    // Adding a region switches the scope flag and the custom-scope radio button
                    // on, so printing uses the picked regions.
                    IsSelectionScope = true;
                    ScopeCustomRadio.Checked = true;
                    // The logged size is rounded to whole units. For example, 420.4 × 297.6 is
                    // shown as 420 × 298.
                    LogMessage(string.Format(LazyStrings.LoadString527(), nextIndex, Math.Round(max.X - min.X), Math.Round(max.Y - min.Y)));
                }

                // The caption changes only when the handler was started by a button and at least
                // one region exists.
                if (sender is Button drawButton && PlotItems.Count > 0)
                {
                    drawButton.Text = LazyStrings.LoadString528();
                }
            }
            catch (Exception ex)
            {
                LogMessage(LazyStrings.LoadString529() + ex.Message);
            }
            finally
            {
                if (wasVisible && !IsDisposed)
                {
                    Show();
                    Activate();
                }
                // Runs after every ending, including cancel and exceptions, so the list and the
                // saved state reflect whatever regions were added before the loop stopped.
                RefreshRegionList();
                SaveQuietly();
            }
        }

        /// <summary>
        /// Rebuilds SourceList with one line per region: its 1-based number plus rounded width and
        /// height. The previous selection index is clamped into range. Example: index 4 with three
        /// items left selects index 2, and -1 selects 0.
        /// </summary>
        private void RefreshRegionList()
        {
            if (SourceList == null) return;
            int selectedIndex = SourceList.SelectedIndex;
            SourceList.Items.Clear();
            for (int i = 0; i < PlotItems.Count; i++)
            {
                Extents3d region = PlotItems[i].Bounds;
                SourceList.Items.Add(string.Format(LazyStrings.LoadString530(), i + 1, Math.Round(region.MaxPoint.X - region.MinPoint.X), Math.Round(region.MaxPoint.Y - region.MinPoint.Y)));
            }
            if (SourceList.Items.Count > 0) SourceList.SelectedIndex = Math.Max(0, Math.Min(selectedIndex, SourceList.Items.Count - 1));
        }

        /// <summary>
        /// Removes by list index. This is valid because RefreshRegionList adds items in PlotItems
        /// order, so the two indexes match.
        /// </summary>
        private void RemoveSelectedRegion()
        {
            if (SourceList == null || SourceList.SelectedIndex < 0) return;
            PlotItems.RemoveAt(SourceList.SelectedIndex);
            UpdateLastRegion();
            RefreshRegionList();
        }

        /// <summary>
        /// Empties all regions and resets ProfileName, so the next pick in any document starts
        /// fresh.
        /// </summary>
        private void ClearRegions()
        {
            PlotItems.Clear();
            ProfileName = LazyStrings.GetString42();
            UpdateLastRegion();
            RefreshRegionList();
        }

        /// <summary>
        /// Re-derives the scope from PlotItems. When empty, the flag goes false and the layout id
        /// is cleared, while PlotExtents keeps its old value. Otherwise the last region supplies
        /// both the extents and the layout id.
        /// </summary>
        private void UpdateLastRegion()
        {
            IsSelectionScope = PlotItems.Count > 0;
            if (!IsSelectionScope)
            {
                LayoutObjectId = ObjectId.Null;
            }
            else
            {
                BlockRef lastRegion = PlotItems[PlotItems.Count - 1];
                PlotExtents = lastRegion.Bounds;
                LayoutObjectId = lastRegion.BlockId;
            }
        }

        /// <summary>
        /// Runs the analysis on the database in a fixed order: AnalyzeDatabase, AssignLabels,
        /// FilterCandidates, AssignRefinedLabels. A progress window stays open and this form is
        /// disabled meanwhile. Returns the filtered sheets and leaves the grouper's info messages
        /// in ExcludedNames.
        /// </summary>
        private List<SheetInfo> ExecuteBatch(Database database, SizingOptions options, string rootName, Action<PageRecord>? progressAction = null)
        {
            bool wasEnabled = Enabled;
            // The caller's callback is saved so the finally block can put it back even if the
            // analysis throws.
            Action<PageRecord> previousCallback = options.ProgressCallback;
            // Reset before the run, so a failure leaves an empty list rather than the previous
            // run's messages.
            ExcludedNames = new List<string>();
            using (ProgressForm progressForm = new ProgressForm(rootName))
            {
                try
                {
                    progressForm.Show(this);
                    progressForm.BringToFront();
                    // Disabling the form blocks starting another action while the progress window,
                    // owned by this form, is up.
                    Enabled = false;

                    // Stage records with fixed Index values 0, 95 and 98 go to both the progress
                    // window and the optional progressAction.
                    PageRecord preparation = new PageRecord { Index = 0, Name = LazyStrings.LoadString531() };
                    progressForm.ApplyProgress(preparation);
                    progressAction?.Invoke(preparation);

                    // Progress reported inside AnalyzeDatabase reaches only the progress window,
                    // not progressAction.
                    options.ProgressCallback = delegate(PageRecord progress) { progressForm.ApplyProgress(progress); };

                    List<SheetInfo> sheets = EntityGrouper.AnalyzeDatabase(database, options);

                    PageRecord placement = new PageRecord
                    {
                        Index = 95,
                        Name = LazyStrings.LoadString532(),
                        Offset = sheets.Count,
                        Length = sheets.Count
                    };
                    progressForm.ApplyProgress(placement);
                    progressAction?.Invoke(placement);
                    LabelAssigner.AssignLabels(database, sheets, options.PreferLandscape);

                    PageRecord names = new PageRecord
                    {
                        Index = 98,
                        Name = LazyStrings.LoadString533(),
                        Offset = sheets.Count,
                        Length = sheets.Count
                    };
                    progressForm.ApplyProgress(names);
                    progressAction?.Invoke(names);
                    // FilterCandidates returns a new list, and refined labels are then assigned to
                    // that list, not to the one labelled earlier.
                    sheets = EntityGrouper.FilterCandidates(sheets);
                    LabelAssigner.AssignRefinedLabels(database, sheets, options.PreferLandscape);

                    // InfoMessages is copied into a new list, and each entry is logged with a
                    // prefix.
                    ExcludedNames = EntityGrouper.InfoMessages.ToList();
                    foreach (string log in ExcludedNames) LogMessage(LazyStrings.LoadString534() + log);
                    // The progress window is given the kept sheet count and the number of info
                    // messages.
                    progressForm.ReportPercent(sheets.Count, ExcludedNames.Count);

                    return sheets;
                }
                finally
                {
                    // Restores state in this order: callback, progress window, enabled state. The
                    // form is reactivated only when it was enabled before and is still visible.
                    options.ProgressCallback = previousCallback;
                    progressForm.CloseNow();
                    Enabled = wasEnabled;
                    if (wasEnabled && Visible) Activate();
                }
            }
        }

        /// <summary>
        /// Hides this form and shows the review window modelessly through AutoCAD. Closing the
        /// review window closes this form. If showing fails, this form is shown again and the
        /// exception is rethrown.
        /// </summary>
        private void ShowModeless(SheetReviewForm window)
        {
            if (window == null) return;
            // The review window activates itself once it is first displayed, so it takes focus
            // over the drawing.
            window.Shown += delegate(object? sender, EventArgs e)
            {
                window.Activate();
            };
            window.FormClosed += delegate(object? sender, FormClosedEventArgs e)
            {
                Close();
            };
            Hide();
            try
            {
                Application.ShowModelessDialog(window);
                window.BringToFront();
                window.Activate();
            }
            catch
            {
                Show();
                throw;
            }
        }

        /// <summary>
        /// Builds review lines: the excluded names, preceded by count lines for incomplete,
        /// warning, skip and failure. Each count line is inserted at index 0, so failures end up
        /// first, then skips, warnings and incomplete. Exact duplicate lines are dropped at the
        /// end. A null summary yields only the excluded names.
        /// </summary>
        private List<string> BuildSummary(DrawingSummary summary)
        {
            List<string> entries = new List<string>(ExcludedNames ?? new List<string>());
            if (summary == null) return entries;

            int incompleteCount = summary.IncompleteCount;

            if (incompleteCount > 0)
            {
                // Collects up to four distinct extensions from every entry with a non-blank file
                // name. Matching is case-sensitive, so a.dwg, b.DWG and c.pdf give .dwg, .DWG and
                // .pdf.
                string extension = string.Join(LazyStrings.LoadString535(), summary.Entries
                    .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.FileName))
                    .Select(entry => Path.GetExtension(entry.FileName))
                    .Distinct()
                    .Take(4));
                // When no extension was found, GetString42 replaces the bracketed extension list
                // in the line.
                entries.Insert(0, string.Format(LazyStrings.LoadString536(), incompleteCount) + (string.IsNullOrWhiteSpace(extension) ? LazyStrings.GetString42() : LazyStrings.LoadString537() + extension + LazyStrings.LoadString538()) + LazyStrings.LoadString539());
            }

            if (summary.WarningCount > 0) entries.Insert(0, string.Format(LazyStrings.LoadString540(), summary.WarningCount));
            if (summary.SkipCount > 0) entries.Insert(0, string.Format(LazyStrings.LoadString541(), summary.SkipCount));
            if (summary.FailureCount > 0) entries.Insert(0, string.Format(LazyStrings.LoadString542(), summary.FailureCount));
            return entries.Distinct().ToList();
        }

        /// <summary>
        /// Checks the license, the active document and the region scope, then builds output
        /// options, where null aborts. It analyses the drawing under a document lock and opens the
        /// review window with the sheets. Any exception is logged and shown in an error box.
        /// </summary>
        private void PrintRegions(object? sender, EventArgs e)
        {
            if (!ValidateAccess(LazyStrings.GetString14(), LazyStrings.LoadString543())) return;
            Document? document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                LogMessage(LazyStrings.LoadString544());
                MessageBox.Show(this, LazyStrings.LoadString544(), LazyStrings.LoadString545(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Custom scope with no picked regions cannot print, so the user is told and nothing
            // runs.
            if (ScopeCustomRadio.Checked && !IsSelectionScope)
            {
                LogMessage(LazyStrings.LoadString546());
                MessageBox.Show(this, LazyStrings.LoadString546(), LazyStrings.LoadString547(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            BatchOutputOptions? outputOptions = BuildSaveOptions();
            if (outputOptions == null) return;

            try
            {
                List<SheetInfo> sheets;
                SizingOptions options = BuildPlotRequest();
                // The lock is held only during analysis and is released before the review window
                // opens.
                using (document.LockDocument())
                {
                    sheets = ExecuteBatch(document.Database, options, Path.GetFileName(document.Name));
                }

                LogMessage(string.Format(LazyStrings.LoadString548(), sheets.Count));

                // Review lines start as a copy of ExcludedNames. When no sheet was found, the
                // notice goes to the top.
                List<string> reviewEntries = new List<string>(ExcludedNames ?? new List<string>());
                if (sheets.Count == 0)
                {
                    LogMessage(LazyStrings.LoadString549());
                    reviewEntries.Insert(0, LazyStrings.LoadString549());
                }

                // LogMessage and SetOpenOutputFolderChecked are passed as callbacks, so the review
                // window writes to this form's log and can update its checkbox.
                SheetReviewForm form = new SheetReviewForm(document, sheets, new Action<string>(LogMessage), GetSelectedPlotStyle(), GetSelectedPrinter(), false, outputOptions, reviewEntries, new Action<bool>(SetOpenOutputFolderChecked));
                ShowModeless(form);
            }
            catch (Exception ex)
            {
                string message = LazyStrings.LoadString550() + ex.Message;
                LogMessage(message);
                MessageBox.Show(this, message + LazyStrings.LoadString551(), LazyStrings.LoadString552(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Appends a timestamped line to a log file in a folder under LocalApplicationData, then
        /// shows the message in SummaryBox. Any file error is swallowed, so a failed write never
        /// stops the UI update.
        /// </summary>
        public void LogMessage(string message)
        {
            try
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), LazyStrings.GetString79());
                Directory.CreateDirectory(directory);
                // DateTime.Now.ToString() uses the current culture's date format.
                File.AppendAllText(Path.Combine(directory, LazyStrings.LoadString553()), DateTime.Now.ToString() + LazyStrings.GetString78() + message + Environment.NewLine);
            }
            catch
            {
            }

            TextBox box = SummaryBox;
            // Skips the UI part when the box is missing, the form is disposing or the box has no
            // handle. BeginInvoke and AppendText need a live handle.
            if (box == null || IsDisposed || Disposing || box.IsDisposed || !box.IsHandleCreated) return;
            // From a worker thread, the call is posted back to the UI thread without waiting. The
            // form may be disposed between the check and the post, so those exceptions are
            // ignored.
            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action<string>(LogMessage), message);
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
            else
            {
                if (box.IsDisposed) return;
                try
                {
                    box.AppendText(string.Format(LazyStrings.LoadString554(), DateTime.Now, message, Environment.NewLine));
                    // Update forces an immediate repaint, so messages appear even while the UI
                    // thread is busy with long synchronous work.
                    box.Update();
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        /// <summary>
        /// Returns true as soon as the license validates. Otherwise it switches to tab 4 when it
        /// exists, refreshes the status display and shows a message that depends on result.IsValid.
        /// The true case uses one prefix and suffix around the feature name; the false case uses
        /// another and appends result.Detail. Returns false.
        /// </summary>
        private bool ValidateAccess(string licenseFilePath, string featureName)
        {
            if (LicenseService.TryValidateLicense(licenseFilePath, out LicenseStatus result)) return true;

            // The count must exceed 4 so that index 4 exists.
            if (tabs != null && tabs.TabPages.Count > 4) tabs.SelectedIndex = 4;
            RefreshStatus(result);
            string message = result.IsValid
                ? LazyStrings.GetString74() + featureName + LazyStrings.LoadString556()
                : LazyStrings.GetString72() + featureName + LazyStrings.LoadString555() + result.Detail;
            MessageBox.Show(message, LazyStrings.GetString114(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        private void HookTabChanged()
        {
            tabs.SelectedIndexChanged += OnTabSelectionChanged;
        }

        /// <summary>
        /// Tabs 3 to 5 are built once each. ChangedFlags[index - 3] (slots 0 to 2) marks a built
        /// tab. The flag is set only after the build succeeds, so a throwing build is retried on
        /// the next call. Indexes outside 3 to 5 are ignored.
        /// </summary>
        private void BuildTab(int index)
        {
            if (index < 3 || index > 5 || ChangedFlags[index - 3]) return;
            TabPage page = tabs.TabPages[index];
            page.SuspendLayout();
            try
            {
                switch (index)
                {
                    case 3:
                        BuildSettingsTab(page);
                        break;
                    case 4:
                        BuildOutputTab(page);
                        break;
                    default:
                        BuildAboutTab(page);
                        break;
                }

                ChangedFlags[index - 3] = true;
            }
            finally
            {
                // ResumeLayout(true) runs the layout pass that was deferred while rows were added.
                page.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Replaces the page content with a title, section headings and cards, each card wiring its
        /// buttons to click handlers. Only the report button is styled as primary.
        /// </summary>
        private void BuildSettingsTab(TabPage page)
        {
            TableLayoutPanel panel = CreateTabLayout(page, LazyStrings.LoadString557(), LazyStrings.LoadString558());
            AddSection(panel, LazyStrings.LoadString559(), LazyStrings.LoadString560());
            AddButtonSection(panel, LazyStrings.LoadString561(), LazyStrings.LoadString562(), new Button[] { CreateButton(LazyStrings.GetString223(), OnReportClick, primary: true) });
            AddButtonSection(panel, LazyStrings.LoadString563(), LazyStrings.LoadString564(), new Button[]
            {
                CreateButton(LazyStrings.LoadString565(), OnSelectEntitiesClick),
                CreateButton(LazyStrings.GetString323(), RunSelectedCommand),
                CreateButton(LazyStrings.LoadString566(), OnSelectSheetsClick)
            });
            AddButtonSection(panel, LazyStrings.LoadString567(), LazyStrings.LoadString568(), new Button[]
            {
                CreateButton(LazyStrings.GetString232(), OnPrintAllClick),
                CreateButton(LazyStrings.LoadString569(), OnPrintSelectedClick)
            });
            AddButtonSection(panel, LazyStrings.LoadString570(), LazyStrings.LoadString571(), new Button[]
            {
                CreateButton(LazyStrings.LoadString572(), OnPublishAllClick),
                CreateButton(LazyStrings.LoadString573(), OnPublishSelectedClick),
                CreateButton(LazyStrings.LoadString574(), OnViewAllClick),
                CreateButton(LazyStrings.LoadString575(), OnRestartClick)
            });
            AddButtonSection(panel, LazyStrings.LoadString576(), LazyStrings.LoadString577(), new Button[]
            {
                CreateButton(LazyStrings.LoadString578(), OnSelectObjectsClick)
            });
            AddSection(panel, LazyStrings.LoadString579(), LazyStrings.LoadString580());
            AddButtonSection(panel, LazyStrings.LoadString581(), LazyStrings.LoadString582(), new Button[]
            {
                CreateButton(LazyStrings.LoadString583(), OnAddFilesClick)
            });
            AddButtonSection(panel, LazyStrings.LoadString584(), LazyStrings.LoadString585(), new Button[]
            {
                CreateButton(LazyStrings.LoadString586(), OnRunInBackground),
                CreateButton(LazyStrings.LoadString587(), OnRunPrintCommandClick)
            });
            AddButtonSection(panel, LazyStrings.LoadString588(), LazyStrings.LoadString589(), new Button[]
            {
                CreateButton(LazyStrings.LoadString590(), OnRefreshInBackground)
            });
        }

        /// <summary>
        /// Runs the action with isLoading set, then restores the previous texts of the paper size
        /// and plot style combos. The old isLoading value is restored rather than false, so nested
        /// calls keep the outer flag.
        /// </summary>
        private void RunPreservingSelection(Action action)
        {
            string previousLayoutTemplate = PaperSizeCombo.Text;
            string previousViewTemplate = PlotStyleCombo.Text;
            bool old = isLoading;
            isLoading = true;
            try
            {
                action();
            }
            finally
            {
                SelectComboItem2(PaperSizeCombo, previousLayoutTemplate);
                SelectComboItem2(PlotStyleCombo, previousViewTemplate);
                isLoading = old;
            }
        }

        /// <summary>
        /// A blank value leaves the combo unchanged. Otherwise the first exact match is selected;
        /// FindStringExact ignores case. If there is no match, the value is appended and selected,
        /// so a vanished item text still comes back.
        /// </summary>
        private static void SelectComboItem2(ComboBox combo, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            int existingIndex = combo.FindStringExact(value);
            if (existingIndex < 0) existingIndex = combo.Items.Add(value);
            combo.SelectedIndex = existingIndex;
        }

        /// <summary>
        /// The buttons are looked up before CreateTabLayout clears the page. Clearing removes
        /// controls without disposing them, so the existing buttons and labels are moved into the
        /// new layout. Null lookups are tolerated because CreateButtonRow skips null buttons.
        /// </summary>
        private void BuildOutputTab(TabPage page)
        {
            Button button = FindButtonByText(page, LazyStrings.GetString279());
            Button chooseB3DmBtn = FindButtonByText(page, LazyStrings.GetString280());
            Button button2 = FindButtonByText(page, LazyStrings.GetString281());
            Button button3 = FindButtonByText(page, LazyStrings.GetString282());
            Button button4 = FindButtonByText(page, LazyStrings.GetString283());
            TableLayoutPanel panel = CreateTabLayout(page, LazyStrings.LoadString591(), LazyStrings.LoadString592());
            AddSection(panel, LazyStrings.LoadString593(), null);
            AddRow(panel, FieldLabel1);
            AddRow(panel, FieldLabel2);
            AddRow(panel, DetailsLabel);
            AddRow(panel, FieldLabel4);
            AddRow(panel, CreateButtonRow(RemoveButton, MoveUpButton));
            AddSection(panel, LazyStrings.LoadString594(), LazyStrings.LoadString595());
            AddLabeledTextBox(panel, LazyStrings.GetString271(), ExcludeBox);
            AddLabeledTextBox(panel, LazyStrings.GetString272(), PasswordBox);
            AddButton.Text = LazyStrings.LoadString596();
            CloseButton.Text = LazyStrings.LoadString597();
            AddRow(panel, CreateButtonRow(AddButton, CloseButton));
            AddSection(panel, LazyStrings.LoadString598(), LazyStrings.LoadString599());
            if (button2 != null) button2.Text = LazyStrings.LoadString600();
            if (button3 != null) button3.Text = LazyStrings.LoadString601();
            AddRow(panel, CreateButtonRow(button2, button3, chooseB3DmBtn, button4));
            AddLabeledTextBox(panel, LazyStrings.LoadString602(), PathTextBox2);
            AddRow(panel, CreateButtonRow(button));
        }

        /// <summary>
        /// Finds the two buttons before the page is cleared, for the same reason as in
        /// BuildOutputTab. The executing assembly's version goes into the subtitle, with
        /// GetString42 used when the version is null.
        /// </summary>
        private void BuildAboutTab(TabPage page)
        {
            Button button = FindButtonByText(page, LazyStrings.GetString299());
            Button button2 = FindButtonByText(page, LazyStrings.GetString300());
            Version executingVersion = Assembly.GetExecutingAssembly().GetName().Version;
            TableLayoutPanel panel = CreateTabLayout(page, LazyStrings.LoadString603(), LazyStrings.LoadString604() + ((executingVersion == null) ? LazyStrings.GetString42() : executingVersion.ToString()) + LazyStrings.LoadString605());
            AddSection(panel, LazyStrings.LoadString606(), LazyStrings.LoadString607());
            // An empty button array gives a card with only a title and subtitle, because
            // AddButtonSection adds a button row only for non-null buttons.
            AddButtonSection(panel, LazyStrings.LoadString608(), LazyStrings.LoadString609(), Array.Empty<Button>());
            AddButtonSection(panel, LazyStrings.LoadString610(), LazyStrings.LoadString611(), Array.Empty<Button>());
            AddButtonSection(panel, LazyStrings.LoadString612(), LazyStrings.LoadString613(), Array.Empty<Button>());
            AddButtonSection(panel, LazyStrings.LoadString614(), LazyStrings.LoadString615(), Array.Empty<Button>());
            AddSection(panel, LazyStrings.LoadString616(), LazyStrings.LoadString617());
            AddButtonSection(panel, LazyStrings.LoadString618(), LazyStrings.LoadString619(), Array.Empty<Button>());
            AddButtonSection(panel, LazyStrings.LoadString620(), LazyStrings.LoadString621(), Array.Empty<Button>());
            AddButtonSection(panel, LazyStrings.LoadString622(), LazyStrings.LoadString623(), Array.Empty<Button>());
            AddSection(panel, LazyStrings.LoadString624(), LazyStrings.LoadString625());
            AddButtonSection(panel, LazyStrings.LoadString626(), LazyStrings.LoadString627(), new Button[]
            {
                button,
                button2
            });
        }

        /// <summary>
        /// Clears the page and puts a single-column, auto-sizing table docked to the top inside a
        /// scrolling panel. The table grows downward with its rows, and the host panel scrolls once
        /// it is taller than the page. Adds a 15pt bold title and a 9pt muted subtitle, and returns
        /// the table for more rows.
        /// </summary>
        private static TableLayoutPanel CreateTabLayout(TabPage page, string title, string subtitle)
        {
            page.Controls.Clear();
            page.AutoScroll = false;
            Panel scrollHost = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(2, 0, 8, 10),
                BackColor = ControlFactory.PageBackColor
            };

            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 0,
                Padding = new Padding(0, 0, 0, 12),
                Margin = Padding.Empty
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            scrollHost.Controls.Add(panel);
            page.Controls.Add(scrollHost);
            AddRow(panel, ControlFactory.CreateLabel(title, 15f, true, null));
            AddRow(panel, ControlFactory.CreateLabel(subtitle, 9f, false, ControlFactory.MutedText));
            return panel;
        }

        private static void AddSection(TableLayoutPanel panel, string title, string subtitle)
        {
            // A 1-pixel-high panel in the border colour acts as a horizontal rule, with extra
            // space above it.
            Panel padded = new Panel { Height = 1, BackColor = ControlFactory.GridBorder, Dock = DockStyle.Top, Margin = new Padding(0, 14, 0, 10) };
            AddRow(panel, padded);
            Label heading = ControlFactory.CreateLabel(title, 11f, true, null);
            heading.Margin = new Padding(0, 0, 0, 5);
            AddRow(panel, heading);
            // The subtitle row is left out when blank, as with the null subtitle BuildOutputTab
            // passes.
            if (!string.IsNullOrWhiteSpace(subtitle)) AddRow(panel, ControlFactory.CreateLabel(subtitle, 9f, false, ControlFactory.MutedText));
        }

        /// <summary>
        /// Adds a card: a nested table holding a bold title, a muted subtitle and, only when at
        /// least one button is non-null, a wrapping row of those buttons.
        /// </summary>
        private static void AddButtonSection(TableLayoutPanel panel, string title, string subtitle, params Button[] buttons)
        {
            TableLayoutPanel card = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 0,
                BackColor = ControlFactory.CardBack,
                Margin = new Padding(0, 4, 0, 4),
                Padding = new Padding(12, 9, 12, 7)
            };
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            AddRow(card, ControlFactory.CreateLabel(title, 9.5f, true, null));
            AddRow(card, ControlFactory.CreateLabel(subtitle, 9f, false, ControlFactory.MutedText));
            if (buttons != null && buttons.Any(u => u != null)) AddRow(card, CreateButtonRow(buttons));
            AddRow(panel, card);
        }

        /// <summary>
        /// Makes a factory-styled button and attaches the click handler, so each card's buttons act
        /// as soon as they are added.
        /// </summary>
        private static Button CreateButton(string text, EventHandler click, bool primary = false)
        {
            Button button = ControlFactory.CreateButton(text, primary, 120);
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Puts the non-null buttons into a wrapping flow panel. Each button's dock, size and
        /// spacing settings are overwritten, so it sizes to its text with a minimum height of 32
        /// and gaps on the right and bottom. This applies to reused existing buttons too.
        /// </summary>
        private static FlowLayoutPanel CreateButtonRow(params Button[] buttons)
        {
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Margin = new Padding(0, 4, 0, 2),
                Padding = Padding.Empty
            };
            foreach (Button button in buttons.Where(b => b != null))
            {
                button.Dock = DockStyle.None;
                button.AutoSize = true;
                button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                button.MinimumSize = new Size(0, 32);
                button.Padding = new Padding(10, 4, 10, 4);
                button.Margin = new Padding(0, 0, 7, 4);
                flow.Controls.Add(button);
            }
            return flow;
        }
    }
}
