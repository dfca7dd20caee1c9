/*
 * Saves, loads, exports and resets the form's print task by converting between the form's
 * in-memory state (entries, sheets, selected plot areas, log lines and scheme controls) and a
 * PrintTaskDocument. BuildDocument gathers that state, and TrySave writes it to SavedPath or to
 * the session's default task file. LoadTask reads and checks a file and builds new source and
 * sheet entries first, then saves the current task, and only after that replaces the form state
 * while isLoading is set. ApplySheetData and ToSheetData copy sheet fields in opposite directions,
 * so they must change together; the rest are a task picker dialog, output-folder handlers and
 * handlers that forward to other form methods.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Takes a fresh snapshot of the form on each call. The document receives the form's own
        /// taskSheet and taskSource objects, not copies, so rewriting them here also changes the
        /// entries the form keeps.
        /// </summary>
        private CadBatchPrint.Core.PrintTaskDocument BuildDocument()
        {
            CadBatchPrint.Core.PrintTaskDocument document = new CadBatchPrint.Core.PrintTaskDocument
            {
                TaskId = sessionId,
                Name = LogFolder,
                CreatedUtc = StartedAtUtc,
                Settings = BuildSchemeFromForm(LogFolder),
                EngineVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                ReviewMode = (CenterSelect == null || CenterSelect.SelectedIndex != 1) ? CadBatchPrint.Core.TaskReviewMode.IssuesFirst : CadBatchPrint.Core.TaskReviewMode.AllSheets,
                Sources = entries.Select(item => item.taskSource).ToList(),
                OutputFiles = new List<string>(LogLines),
                OutputKind = ContainsFilterText(GetSelectedPrinter()) ? CadBatchPrint.Core.PrintTaskOutputKind.Pdf : CadBatchPrint.Core.PrintTaskOutputKind.Printer
            };
            document.SetScheme(BackupScheme);
            // Areas are stored only when one entry's OriginalPath matches ProfileName, ignoring
            // case. Every area gets that single source's guid, and LoadTask relies on this when it
            // resolves the drawing from the first area alone.
            var selectedSource = entries.FirstOrDefault(item => string.Equals(
                item.taskSource.OriginalPath, ProfileName, StringComparison.OrdinalIgnoreCase));
            if (selectedSource != null)
                document.SelectedAreas = PlotItems.Select(area => new CadBatchPrint.Core.PrintTaskArea
                {
                    SourceGuid = selectedSource.taskSource.SourceGuid,
                    SpaceName = area.Label,
                    Bounds = ToBounds(area.Bounds)
                }).ToList();
            // ProfileName and two state flags are stored as strings. On load only the first-run
            // key is read back; the key at the next line is written but LoadTask resets
            // IsPreviewVisible to false.
            document.DetectionSettings[Resources.LazyStrings.LookupString1177()] = ProfileName;
            // IsFirstRun true writes one value and false writes another. LoadTask restores false
            // only when it finds exactly the value written for false, so a missing key loads as a
            // first run.
            document.DetectionSettings[Resources.LazyStrings.LookupString1178()] = IsFirstRun ? Resources.LazyStrings.LookupString1180() : Resources.LazyStrings.LookupString1179();
            // Three states are encoded: tracking wins first, then preview visible, then a third
            // value when neither is set.
            document.DetectionSettings[Resources.LazyStrings.LookupString1181()] = IsTrackingChanges ? Resources.LazyStrings.LookupString1180() : IsPreviewVisible ? Resources.LazyStrings.LookupString1179() : Resources.LazyStrings.LookupString1182();
            // Each sheet's task record is refreshed from its current layout, and Order is set to
            // the list position. Reordering the sheets list therefore changes the saved order,
            // which LoadTask sorts by.
            for (int sheetIndex = 0; sheetIndex < sheets.Count; sheetIndex++)
            {
                SheetEntry state = sheets[sheetIndex];
                ApplySheetData(state.taskSheet, state.layout);
                state.taskSheet.Order = sheetIndex;
                document.Sheets.Add(state.taskSheet);
            }
            return document;
        }

        /// <summary>
        /// Saves with the error dialog suppressed. A failure is still logged and shown in the
        /// status label.
        /// </summary>
        private void SaveQuietly()
        {
            TrySave(false);
        }

        /// <summary>
        /// Returns true when there is nothing to do or the write succeeded. OnNewTask and LoadTask
        /// treat false as a reason to stop before they clear any state.
        /// </summary>
        private bool TrySave(bool showErrors = true)
        {
            // Outside single-tab mode, during a load, or when IsSaved is set, nothing is written.
            // It still returns true so callers carry on.
            if (!IsSingleTabMode || isLoading || IsSaved) return true;
            try
            {
                CadBatchPrint.Core.PrintTaskDocument document = BuildDocument();
                // A task that was exported or loaded from a file keeps writing to that file. A new
                // task goes to the default path for its session id.
                string path = SavedPath ?? global::AcadPlotTools.PrintTaskFiles.GetTaskFilePath(sessionId);
                global::AcadPlotTools.PrintTaskFiles.WriteTaskFile(path, document);
                // When the file is not the session's default path, the document is also handed to
                // SaveTask. A task at its default path is written only once.
                if (!string.Equals(path, global::AcadPlotTools.PrintTaskFiles.GetTaskFilePath(sessionId), StringComparison.OrdinalIgnoreCase))
                    global::AcadPlotTools.PrintTaskFiles.SaveTask(document);
                return true;
            }
            catch (Exception ex)
            {
                // The error is logged and shown in the status bar on every failure; the message
                // box depends on showErrors.
                LogMessage(Resources.LazyStrings.LookupString1183() + ex.Message);
                if (statusLabel != null) statusLabel.Text = Resources.LazyStrings.LookupString1184() + ex.Message;
                if (showErrors)
                    MessageBox.Show(this, Resources.LazyStrings.LookupString1185() + ex.Message, Resources.LazyStrings.LookupString1186(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        private void OnExportClicked(object sender, EventArgs args)
        {
            // Ignored while busy, like the other task actions.
            if (isBusy) return;
            // The suggested file name is the task name plus a fixed suffix string.
            using (var dialog = new SaveFileDialog
            {
                FileName = LogFolder + Resources.LazyStrings.LookupString1188()
            })
            if (dialog.ShowDialog(this) == DialogResult.OK)
                try
                {
                    // SaveCopy returns a new document for the chosen file; the form's sources and
                    // sheets are swapped for the returned objects by Id so later saves use the
                    // relocated data. First throws if an Id is missing.
                    CadBatchPrint.Core.PrintTaskDocument saved =
                        CadBatchPrint.Core.PrintTaskPackage.SaveCopy(dialog.FileName, BuildDocument());
                    foreach (DrawingEntry source in entries)
                        source.taskSource = saved.Sources.First(item => item.SourceGuid == source.taskSource.SourceGuid);
                    foreach (SheetEntry state in sheets)
                        state.taskSheet = saved.Sheets.First(item => item.SheetId == state.taskSheet.SheetId);
                    // The log list is replaced with the saved copy's output files so later saves
                    // carry the copy's list.
                    LogLines.Clear();
                    LogLines.AddRange(saved.OutputFiles);
                    // From here on TrySave writes to the exported file instead of the session
                    // default.
                    SavedPath = dialog.FileName;
                    global::AcadPlotTools.PrintTaskFiles.SaveTask(saved);
                    LogMessage(Resources.LazyStrings.LookupString1189() + dialog.FileName + Resources.LazyStrings.LookupString1190());
                    RefreshViews();
                }
                catch (Exception ex)
                {
                    ShowError(Resources.LazyStrings.LookupString1191(), ex);
                }
        }

        /// <summary>
        /// PickTaskFile returns null on cancel, and then nothing happens. Any exception from
        /// LoadTask, including validation failures, becomes an error dialog.
        /// </summary>
        private void OnLoadClicked(object sender, EventArgs args)
        {
            if (isBusy) return;
            string path = PickTaskFile();
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                LoadTask(path);
            }
            catch (Exception ex)
            {
                ShowError(Resources.LazyStrings.LookupString1192(), ex);
            }
        }

        /// <summary>
        /// Reading, validation and building of the new entries all happen before any form field
        /// changes. A throw up to the save step therefore leaves the current task untouched.
        /// showNotes controls only the final information box.
        /// </summary>
        private void LoadTask(string path, bool showNotes = true)
        {
            // Throws instead of returning quietly, so the caller's catch reports the refusal.
            if (isBusy)
                throw new InvalidOperationException(Resources.LazyStrings.LookupString1193());
            CadBatchPrint.Core.PrintTaskDocument document =
                global::AcadPlotTools.PrintTaskFiles.ReadTaskFile(path);
            // Task files whose output kind is Dwg cannot be loaded into this form.
            if (document.OutputKind == CadBatchPrint.Core.PrintTaskOutputKind.Dwg)
                throw new InvalidDataException(Resources.LazyStrings.LookupString1194());
            // The stored printer must agree with the stored kind under the same ContainsFilterText
            // test BuildDocument uses. For example, a Pdf file whose printer fails the test is
            // rejected.
            if (ContainsFilterText(document.Settings.Printer) !=
                (document.OutputKind == CadBatchPrint.Core.PrintTaskOutputKind.Pdf))
                throw new InvalidDataException(Resources.LazyStrings.LookupString1195());
            List<CadBatchPrint.Core.ValidationIssue> replay =
                global::AcadPlotTools.PrintTaskFiles.CollectTaskIssues(document, null);
            // Problems are fatal and abort the load with all their messages joined; other issues
            // are only notes shown after loading.
            if (replay.Any(item => item.IsProblem))
                throw new InvalidDataException(string.Join(Resources.LazyStrings.GetString27(),
                    replay.Where(item => item.IsProblem).Select(item => item.Message)));
            // Source entries are built now but are only put into the form after the current task
            // has been saved.
            List<DrawingEntry> loadedSources = document.Sources.Select(item => new DrawingEntry
            {
                taskSource = item
            }).ToList();
            // Statuses are reset first. Then every issue whose Location equals a SheetId marks
            // that sheet with a status, a cleared fingerprint value and the issue text as
            // LastError. Issues whose Location matches no sheet are skipped.
            global::AcadPlotTools.PrintTaskFiles.ResetStatuses(document);
            foreach (CadBatchPrint.Core.ValidationIssue issue in
                replay.Where(item => !string.IsNullOrEmpty(item.Location)))
            {
                CadBatchPrint.Core.PrintTaskSheet sheet = document.Sheets.FirstOrDefault(item => item.SheetId == issue.Location);
                if (sheet == null) continue;
                sheet.Status = Resources.LazyStrings.LookupString1107();
                sheet.RenderFingerprint = Resources.LazyStrings.GetString42();
                sheet.LastError = issue.Message;
            }
            // Sheets are sorted by the Order that BuildDocument wrote and linked to their
            // DrawingEntry by SourceGuid. A sheet whose guid matches no source gets a null
            // drawing. Each layout is rebuilt through ToSheetData.
            List<SheetEntry> loadedSheets = document.Sheets.OrderBy(item => item.Order)
                .Select(item => new SheetEntry
                {
                    drawing = loadedSources.FirstOrDefault(source => source.taskSource.SourceGuid == item.SourceGuid),
                    taskSheet = item,
                    layout = ToSheetData(item)
                }).ToList();
            // The current task is saved before it is replaced. If that fails, TrySave has already
            // shown the error and the load is dropped without throwing.
            if (!TrySave()) return;

            // While isLoading is set, any TrySave reached through control changes returns without
            // writing a half-replaced task. The finally clears the flag even if a step throws.
            isLoading = true;
            try
            {
                sessionId = document.TaskId;
                LogFolder = document.Name;
                StartedAtUtc = document.CreatedUtc;
                // Later saves go back to the file that was opened.
                SavedPath = path;
                IsRunning = false;
                entries.Clear();
                sheets.Clear();
                LogLines.Clear();
                // A file with no output list loads as an empty list instead of failing.
                LogLines.AddRange(document.OutputFiles ?? new List<string>());
                IsFirstRun = !document.DetectionSettings.ContainsKey(Resources.LazyStrings.LookupString1178()) ||
                    document.DetectionSettings[Resources.LazyStrings.LookupString1178()] != Resources.LazyStrings.LookupString1179();
                IsPreviewVisible = false;
                CurrentLayout = null;
                PendingLayout = null;
                entries.AddRange(loadedSources);
                sheets.AddRange(loadedSheets);
                PlotItems.Clear();
                // The profile path is cleared unless the file has selected areas, so areas from
                // the previous task do not carry over.
                ProfileName = Resources.LazyStrings.GetString42();
                // Selected areas all belong to one source; the first area's SourceGuid picks the
                // drawing path. First throws if that source is missing from the file.
                if (document.SelectedAreas.Count > 0)
                {
                    ProfileName = document.Sources.First(item =>
                        item.SourceGuid == document.SelectedAreas[0].SourceGuid).OriginalPath;
                    foreach (CadBatchPrint.Core.PrintTaskArea area in document.SelectedAreas)
                        PlotItems.Add(new global::Analysis.BlockRef
                        {
                            // Only the bounds and label are restored. The block reference gets
                            // ObjectId.Null, so restored areas point at no entity.
                            Bounds = new Extents3d(
                                new Point3d(area.Bounds.MinX, area.Bounds.MinY, area.Bounds.MinZ),
                                new Point3d(area.Bounds.MaxX, area.Bounds.MaxY, area.Bounds.MaxZ)),
                            Label = area.SpaceName,
                            BlockId = ObjectId.Null
                        });
                }
                UpdateLastRegion();
                RefreshRegionList();
                LoadSchemeIntoForm(document.Settings);
                BackupScheme = document.SchemeSnapshot;
                // This is the inverse of the ReviewMode mapping in BuildDocument.
                CenterSelect.SelectedIndex =
                    document.ReviewMode == CadBatchPrint.Core.TaskReviewMode.AllSheets ? 1 : 0;
            }
            finally
            {
                isLoading = false;
            }
            // These run after isLoading is cleared, so they act on the fully loaded state.
            RestoreOutputPaths();
            RefreshViews();
            tabs.SelectedIndex = 0;
            // Because problems have already aborted the load, only notes reach this point, with
            // duplicate messages merged. For example, the same message on three sheets shows once.
            // The single & evaluates both operands.
            if (replay.Count > 0 & showNotes)
                MessageBox.Show(this, string.Join(Resources.LazyStrings.GetString27(),
                    replay.Select(item => item.Message).Distinct()), Resources.LazyStrings.LookupString1196(),
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Saves the current task first; a failed save aborts with nothing cleared. The new task
        /// gets a fresh GUID and a null SavedPath, so its first save goes to the default file for
        /// that id.
        /// </summary>
        private void OnNewTask(object sender, EventArgs args)
        {
            if (isBusy) return;
            if (!TrySave()) return;
            entries.Clear();
            sheets.Clear();
            LogLines.Clear();
            IsFirstRun = true;
            IsPreviewVisible = false;
            CurrentLayout = null;
            PendingLayout = null;
            sessionId = Guid.NewGuid().ToString();
            LogFolder = Resources.LazyStrings.GetString91();
            StartedAtUtc = DateTime.UtcNow;
            SavedPath = null;
            IsRunning = false;
            // Set while the scheme is pushed into the controls, so TrySave does not write a
            // half-built task from control events.
            isLoading = true;
            try
            {
                BackupScheme = null;
                ClearRegions();
                if (ActiveScheme != null)
                    LoadSchemeIntoForm(global::AcadPlotTools.PrintSchemeStore.CloneScheme(ActiveScheme));
                // The review combo copies StyleSelect's index.
                CenterSelect.SelectedIndex = StyleSelect.SelectedIndex;
            }
            finally
            {
                isLoading = false;
            }
            RefreshViews();
        }

        /// <summary>
        /// Builds the other two corners in the XY plane at first's Z, maps all four through the
        /// inverse of transform, and returns their bounding box. For example, with the identity
        /// matrix, (0,0,0) and (10,5,0) give extents (0,0,0)-(10,5,0). All four corners are needed
        /// because, under rotation, the box of two mapped points can miss the other two mapped
        /// corners.
        /// </summary>
        private static Extents3d GetTransformedExtents(Point3d first, Point3d second, Matrix3d transform)
        {
            List<Point3d> corners = new[]
            {
                first,
                second,
                new Point3d(first.X, second.Y, first.Z),
                new Point3d(second.X, first.Y, first.Z)
            }.Select(point => point.TransformBy(transform.Inverse())).ToList();
            // The extents start as a zero-size box at the first corner, and each remaining corner
            // grows it.
            var extents = new Extents3d(corners[0], corners[0]);
            foreach (Point3d point in corners.Skip(1))
                extents.AddPoint(point);
            return extents;
        }

        /// <summary>
        /// Copies the six coordinates. LoadTask and ToSheetData rebuild an Extents3d from the same
        /// six values.
        /// </summary>
        private static CadBatchPrint.Core.PrintTaskBounds ToBounds(Extents3d extents)
        {
            return new CadBatchPrint.Core.PrintTaskBounds
            {
                MinX = extents.MinPoint.X,
                MinY = extents.MinPoint.Y,
                MinZ = extents.MinPoint.Z,
                MaxX = extents.MaxPoint.X,
                MaxY = extents.MaxPoint.Y,
                MaxZ = extents.MaxPoint.Z
            };
        }

        /// <summary>
        /// Fields are paired by this fixed table, not by matching names; for example, Description
        /// goes to SourceHandle, Weight to Rotation and Rotation to PaperLongMm. ToSheetData
        /// applies the reverse table, so any change must be made in both. Null strings are replaced
        /// by fallback strings, so the stored text fields of a sheet are not null.
        /// </summary>
        private static void ApplySheetData(CadBatchPrint.Core.PrintTaskSheet target, global::Analysis.SheetInfo info)
        {
            target.SourceHandle = info.Description ?? Resources.LazyStrings.GetString42();
            target.LayoutName = info.Subtitle ?? Resources.LazyStrings.GetString42();
            target.SpaceName = info.LayoutName ?? Resources.LazyStrings.GetString416();
            target.DrawingNumber = info.Status ?? Resources.LazyStrings.GetString42();
            target.DrawingName = info.StatusText ?? Resources.LazyStrings.GetString42();
            target.FrameName = info.Label ?? Resources.LazyStrings.GetString42();
            // Comment is preferred over Title. ToSheetData writes LayerName into both, so a sheet
            // with Comment null and Title "A" loads back with both set to "A".
            target.LayerName = info.Comment ?? info.Title ?? Resources.LazyStrings.GetString42();
            target.BlockName = info.Notes ?? Resources.LazyStrings.GetString42();
            target.Bounds = ToBounds(info.Extents);
            target.WidthMm = info.Width;
            target.HeightMm = info.Height;
            target.Rotation = info.Weight;
            // The array is cloned so the document and the layout never share one instance.
            target.BoundaryXY = info.DrawingSize == null ? null : (double[])info.DrawingSize.Clone();
            target.PaperLabel = info.PaperSize ?? Resources.LazyStrings.GetString42();
            target.PaperLongMm = info.Rotation;
            target.PaperShortMm = info.ScaleFactor;
            target.PlotWholeLayout = info.IsLandscape;
            target.IsManual = info.IsEnabled;
            target.Confidence = info.Sequence;
            target.DetectReason = info.FileName ?? Resources.LazyStrings.GetString42();
            target.Note = info.Tag ?? Resources.LazyStrings.GetString42();
            target.OutputOverride = info.SizingOverride;
            target.PlotStyle = info.Category ?? Resources.LazyStrings.GetString42();
            // Enums are stored as integers and cast back in ToSheetData, so their numeric values
            // must stay stable for saved files to load correctly.
            target.Source = (int)info.Layout;
            target.SourceKind = (int)info.Info;
            target.Grade = (int)info.Margins;
            target.IsClosedFrameShape = info.IsSelected;
            target.IsEmpty = info.IsChecked;
        }

        /// <summary>
        /// Reverses ApplySheetData field by field. Text fields come back with whatever values the
        /// file holds, including the fallback strings written on save.
        /// </summary>
        private static global::Analysis.SheetInfo ToSheetData(CadBatchPrint.Core.PrintTaskSheet sheet)
        {
            return new global::Analysis.SheetInfo
            {
                Description = sheet.SourceHandle,
                Subtitle = sheet.LayoutName,
                LayoutName = sheet.SpaceName,
                Status = sheet.DrawingNumber,
                StatusText = sheet.DrawingName,
                Label = sheet.FrameName,
                Title = sheet.LayerName,
                Comment = sheet.LayerName,
                Notes = sheet.BlockName,
                Extents = new Extents3d(
                    new Point3d(sheet.Bounds.MinX, sheet.Bounds.MinY, sheet.Bounds.MinZ),
                    new Point3d(sheet.Bounds.MaxX, sheet.Bounds.MaxY, sheet.Bounds.MaxZ)),
                DrawingSize = sheet.BoundaryXY == null ? null : (double[])sheet.BoundaryXY.Clone(),
                Width = sheet.WidthMm,
                Height = sheet.HeightMm,
                Weight = sheet.Rotation,
                PaperSize = sheet.PaperLabel,
                Rotation = sheet.PaperLongMm,
                ScaleFactor = sheet.PaperShortMm,
                IsLandscape = sheet.PlotWholeLayout,
                IsEnabled = sheet.IsManual,
                Sequence = sheet.Confidence,
                FileName = sheet.DetectReason,
                Tag = sheet.Note,
                SizingOverride = sheet.OutputOverride,
                Category = sheet.PlotStyle,
                Layout = (global::Analysis.EntityKind)sheet.Source,
                Info = (global::Analysis.DrawingInfo)sheet.SourceKind,
                Margins = (global::Analysis.LabelKind)sheet.Grade,
                IsSelected = sheet.IsClosedFrameShape,
                IsChecked = sheet.IsEmpty
            };
        }

        /// <summary>
        /// Choosing a folder turns off OutputFolderCheck, uses the chosen path and saves the task
        /// quietly. Cancelling changes nothing.
        /// </summary>
        private void OnBrowseFolder(object sender, EventArgs args)
        {
            using (var dlg = new FolderBrowserDialog { Description = Resources.LazyStrings.LookupString1197() })
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                OutputFolderCheck.Checked = false;
                OutputDirectoryBox.Text = dlg.SelectedPath;
                RefreshSummary();
                SaveQuietly();
            }
        }

        /// <summary>
        /// Logs the title and message together, then shows the message in a modal box titled with
        /// the title.
        /// </summary>
        private void ShowError(string title, Exception error)
        {
            LogMessage(title + Resources.LazyStrings.GetString108() + error.Message);
            MessageBox.Show(this, error.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Shows a modal list of task files found recursively under the default storage root,
        /// newest UpdatedUtc first. It returns the chosen row's path, a file picked with the browse
        /// button, or null on cancel. The dialog is disposed in the finally on every path.
        /// </summary>
        private string PickTaskFile()
        {
            var dialog = new Form
            {
                Text = Resources.LazyStrings.LookupString1198(),
                Width = 860,
                Height = 540,
                StartPosition = FormStartPosition.CenterParent,
                AutoScaleMode = AutoScaleMode.Dpi,
                AutoScaleDimensions = new SizeF(96f, 96f),
                Font = ControlFactory.CreateFont(9f, FontStyle.Regular),
                BackColor = ControlFactory.PageBackColor,
                MinimizeBox = false,
                ShowInTaskbar = false,
                Icon = this.Icon
            };
            try
            {
                // Written by the open button, the browse button and the double-click handler, then
                // returned only if the dialog ends with OK.
                string selected = null;
                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 3,
                    Padding = new Padding(16)
                };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.Controls.Add(ControlFactory.CreateLabel(Resources.LazyStrings.LookupString1199(), 12f, true, null), 0, 0);
                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    RowHeadersVisible = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    MultiSelect = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    ScrollBars = ScrollBars.Vertical,
                    Margin = new Padding(0, 14, 0, 14)
                };
                ControlFactory.StyleGrid(grid);
                grid.Columns.Add(Resources.LazyStrings.LoadString839(), Resources.LazyStrings.LookupString1200());
                grid.Columns.Add(Resources.LazyStrings.LookupString1201(), Resources.LazyStrings.LoadString840());
                grid.Columns.Add(Resources.LazyStrings.LookupString1202(), Resources.LazyStrings.LookupString1203());
                // Fill weights split the width about 54%, 15% and 31% (160, 45 and 90 out of 295).
                grid.Columns[Resources.LazyStrings.LoadString839()].FillWeight = 160f;
                grid.Columns[Resources.LazyStrings.LookupString1201()].FillWeight = 45f;
                grid.Columns[Resources.LazyStrings.LookupString1202()].FillWeight = 90f;
                var tasks = new List<KeyValuePair<string, CadBatchPrint.Core.PrintTaskDocument>>();
                // A missing storage root leaves the list empty, and the open button is then
                // disabled.
                if (Directory.Exists(global::AcadPlotTools.PrintTaskFiles.GetDefaultStorageRoot()))
                    foreach (string path in Directory.GetFiles(global::AcadPlotTools.PrintTaskFiles.GetDefaultStorageRoot(),
                        Resources.LazyStrings.LookupString1204(), SearchOption.AllDirectories))
                        try
                        {
                            CadBatchPrint.Core.PrintTaskDocument document = global::AcadPlotTools.PrintTaskFiles.ReadTaskFile(path);
                            // Files that fail to read are logged and skipped, and tasks with no
                            // sources are left out of the list.
                            if (document.Sources.Count > 0)
                                tasks.Add(new KeyValuePair<string, CadBatchPrint.Core.PrintTaskDocument>(path, document));
                        }
                        catch (Exception ex)
                        {
                            LogMessage(Resources.LazyStrings.LookupString1205() + Path.GetFileName(path) + Resources.LazyStrings.LoadString846() + ex.Message);
                        }
                foreach (KeyValuePair<string, CadBatchPrint.Core.PrintTaskDocument> item in
                    tasks.OrderByDescending(item => item.Value.UpdatedUtc))
                {
                    int row = grid.Rows.Add(item.Value.Name,
                        item.Value.Sheets.Count + Resources.LazyStrings.LookupString1150(),
                        item.Value.UpdatedUtc.ToLocalTime().ToString(Resources.LazyStrings.GetString288()));
                    // The row Tag keeps the full file path that is returned, and the tooltip lists
                    // every source drawing path.
                    grid.Rows[row].Tag = item.Key;
                    grid.Rows[row].Cells[0].ToolTipText = string.Join(Resources.LazyStrings.GetString27(),
                        item.Value.Sources.Select(source => source.OriginalPath));
                }
                layout.Controls.Add(grid, 0, 1);
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
                var open = CreateActionButton(Resources.LazyStrings.LookupString1206(), delegate
                {
                    if (grid.SelectedRows.Count == 0) return;
                    selected = grid.SelectedRows[0].Tag as string;
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                }, true, 138);
                // Reflects rows at build time only; with no rows, Enter does nothing because the
                // accept button is disabled.
                open.Enabled = grid.Rows.Count > 0;
                buttons.Controls.Add(open);
                buttons.Controls.Add(CreateActionButton(Resources.LazyStrings.LookupString1207(), delegate
                {
                    // Any file can be picked here; it is only parsed and checked later by
                    // LoadTask.
                    using (var browse = new OpenFileDialog())
                    {
                        if (browse.ShowDialog(dialog) != DialogResult.OK) return;
                        selected = browse.FileName;
                        dialog.DialogResult = DialogResult.OK;
                        dialog.Close();
                    }
                }, false, 138));
                // This button has no click handler; its DialogResult of Cancel closes the dialog
                // and makes the method return null.
                var cancel = CreateActionButton(Resources.LazyStrings.LookupString989(), null, false, 100);
                cancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(cancel);
                grid.CellDoubleClick += delegate
                {
                    if (grid.SelectedRows.Count == 0) return;
                    selected = grid.SelectedRows[0].Tag as string;
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();
                };
                layout.Controls.Add(buttons, 0, 2);
                dialog.Controls.Add(layout);
                dialog.AcceptButton = open;
                dialog.CancelButton = cancel;
                Rectangle screen = Screen.FromControl(this).WorkingArea;
                // The dialog can grow to at most the working area minus 24 pixels on each axis.
                dialog.MaximumSize = new Size(screen.Width - 24, screen.Height - 24);
                return dialog.ShowDialog(this) == DialogResult.OK ? selected : null;
            }
            finally
            {
                if (dialog != null) dialog.Dispose();
            }
        }

        private void OnFormClosing(object sender, FormClosingEventArgs args)
        {
            // The form cannot close while busy.
            if (isBusy) args.Cancel = true;
        }

        private void OnOpenRequested()
        {
            BuildLayout();
        }

        /// <summary>
        /// Checking the box disables the directory box and the export button and makes
        /// OverwriteCheck match the box. Unchecking reverses all three.
        /// </summary>
        private void OnUseFolderChanged(object sender, EventArgs args)
        {
            OutputDirectoryBox.Enabled = !OutputFolderCheck.Checked;
            // OverwriteCheck is only assigned when it differs from the box.
            if (OverwriteCheck != null && OverwriteCheck.Checked != OutputFolderCheck.Checked) OverwriteCheck.Checked = OutputFolderCheck.Checked;
            if (ExportButton != null) ExportButton.Enabled = !OutputFolderCheck.Checked;
            SyncOutputControls(true);
        }

        private void OnFolderChanged(object sender, EventArgs args)
        {
            SyncOutputControls(true);
        }

        /// <summary>
        /// Sets the path and turns off OutputFolderCheck. Unlike OnBrowseFolder, it neither
        /// refreshes the summary nor saves, and the dialog is shown without an owner.
        /// </summary>
        private void OnBrowseOutputFolder(object sender, EventArgs args)
        {
            using (var dlg = new FolderBrowserDialog { Description = Resources.LazyStrings.LookupString1208() })
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    OutputDirectoryBox.Text = dlg.SelectedPath;
                    OutputFolderCheck.Checked = false;
                }
        }

        private void OnSettingsClicked(object sender, EventArgs args)
        {
            RemoveSelectedRegion();
        }

        private void OnResetClicked(object sender, EventArgs args)
        {
            ClearRegions();
        }

        private void OnSchemeClicked(object sender, EventArgs args)
        {
            ResetScan();
        }

        private void OnRunClicked(object sender, EventArgs args)
        {
            UpdatePreview();
        }

        private void OnAddAreaClicked(object sender, EventArgs args)
        {
            UpdateFixedControls();
        }

        /// <summary>
        /// The percentage uses integer division and is clamped to 0..100; for example, 3 of 8 gives
        /// 300/8 = 37, and a total of 0 or less gives 0. DoEvents lets the bar and label repaint
        /// during a long loop and also processes other queued UI messages.
        /// </summary>
        private void ReportProgress(int done, int total, string path)
        {
            int percent = total <= 0 ? 0 : Math.Max(0, Math.Min(100, done * 100 / total));
            progressBar.Value = percent;
            progressLabel.Text = string.Format(Resources.LazyStrings.LookupString1209(), done, total, Path.GetFileName(path));
            Application.DoEvents();
        }

        /// <summary>
        /// Each of these count handlers passes two resource strings and one LayerCleaner method to
        /// RunDatabaseOperation; here the method is ShowLayersForPlotting.
        /// </summary>
        private void OnCountLayoutsClicked(object sender, EventArgs args)
        {
            RunDatabaseOperation(Resources.LazyStrings.GetString231(), Resources.LazyStrings.LookupString1210(), LayerCleaner.ShowLayersForPlotting);
        }

        private void OnCountBlocksClicked(object sender, EventArgs args)
        {
            RunDatabaseOperation(Resources.LazyStrings.GetString232(), Resources.LazyStrings.LookupString1211(), LayerCleaner.ShowLayers);
        }

        private void OnCountLayersClicked(object sender, EventArgs args)
        {
            RunDatabaseOperation(Resources.LazyStrings.GetString233(), Resources.LazyStrings.LookupString1212(), LayerCleaner.ResetLayerColors);
        }

        private void OnCountTextClicked(object sender, EventArgs args)
        {
            RunDatabaseOperation(Resources.LazyStrings.GetString234(), Resources.LazyStrings.LookupString1213(), LayerCleaner.SetLayerColorsWhite);
        }

        private void OnCountDimensionsClicked(object sender, EventArgs args)
        {
            RunDatabaseOperation(Resources.LazyStrings.GetString235(), Resources.LazyStrings.LookupString1214(), LayerCleaner.AssignDefaultPlotStyles);
        }

        private void OnSaveClicked(object sender, EventArgs args)
        {
            // The result is ignored; TrySave already reports failures itself.
            TrySave();
        }

        private void OnOptionChanged(object sender, EventArgs args)
        {
            // Stores the checkbox state through FlagStore every time the option changes.
            FlagStore.SetFlag(PlotOption08.Checked);
        }
    }
}
