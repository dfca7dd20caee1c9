/*
 * Stages one PDF per output task in a private folder, checks it, and moves it to its final path,
 * keeping a JSON manifest so a later session can attach finished outputs back to their sheets. It
 * also holds the form actions that reorder sheets, pick a print window in the drawing, and
 * bulk-select sheets through a dialog. ExportBatch writes the manifest under the same root that
 * RestoreOutputPaths scans, tagged with sessionId, which is the key recovery filters on.
 * OnReviewClick runs the CreateCheckBoxGroup check before it hides the form or activates any
 * drawing, and its finally block restores the active document and the form whether picking
 * succeeded, was cancelled or threw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;
using CadBatchPrint.Core;
using Analysis;
using AcadPlotTools;
using Resources;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using PdfMerger = AcadPlotTools.PdfMerger;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Returns the final paths in task order. Every destination is checked before anything is
        /// staged, so a collision throws before any file is written or moved.
        /// </summary>
        private List<string> ExportBatch(IList<OutputFile> tasks, IList<SheetEntry> rows, bool dryRun = false)
        {
            var lookup = new OutputPathLookup();
            var stopwatch = Stopwatch.StartNew();
            foreach (var task in tasks)
            {
                // A directory at the target path also counts as a collision, and the first one
                // found aborts the whole batch.
                if (File.Exists(task.FilePath) || Directory.Exists(task.FilePath))
                {
                    throw new IOException("Existing output path cannot be overwritten. " + task.FilePath);
                }
            }
            // The dictionary is keyed by sheet id, so two rows with the same id make ToDictionary
            // throw here, still before any staging.
            lookup.OutputPathsBySource = rows.ToDictionary(CachedDelegates.Instance.SheetIdOf);
            // Each run gets its own folder named by a GUID in "N" form, which is 32 hex digits
            // with no hyphens, so repeated runs never share temp names.
            string staging = Path.Combine(GetSessionFolder(), "alrevan", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            var tempPaths = new List<string>();
            var manifest = new JArray();
            for (int i = 0; i < tasks.Count; i++)
            {
                var task = tasks[i]; var sources = task.sourceFiles.Select(lookup.GetOutputPath).ToList();
                // Names are zero-padded by index, so task 7 stages as "007.pdf" and lines up with
                // tempPaths[7] in the move loop.
                string temp = Path.Combine(staging, i.ToString("000") + ".pdf");
                // A non-null result means combined.pdf already in the sources' folder has exactly
                // one page per source, so its page count is taken as given after the copy.
                string cached = FindMatchingPdf(sources, task.sourceFiles.Count);
                int pages;
                // File.Copy with overwrite false throws if the temp name exists. A fresh merge
                // gets bookmark titles only for combined tasks.
                if (!string.IsNullOrWhiteSpace(cached)) { File.Copy(cached, temp, false); pages = task.sourceFiles.Count; LogMessage("reused cached output " + Path.GetFileName(cached)); }
                else pages = PdfMerger.MergeWithBookmarks(sources, temp, task.isCombined ? task.outputFiles : null);
                // Each sheet must produce exactly one page. For example, three sources that merge
                // to four pages abort the batch, and the staged files stay in the staging folder.
                if (pages != task.sourceFiles.Count) throw new InvalidDataException("Merged PDF page count did not match the selected drawing sheets.");
                tempPaths.Add(temp);
                // verified starts false and is set to true only after this entry's file has been
                // moved.
                var entry = new JObject { ["finalOutput"] = task.FilePath, ["temporaryOutput"] = temp, ["sources"] = JArray.FromObject(task.sourceFiles), ["verified"] = false };
                // The hash is taken from the staged file. RestoreOutputPaths later compares it
                // with the file at finalOutput.
                if (!dryRun) entry["sha256"] = PrintSourceIdentity.Capture(temp).Sha256;
                manifest.Add(entry);
            }
            // Both stay null on a dry run, and every later use is guarded by the same flag.
            JObject job = null; string manifestPath = null;
            if (!dryRun)
            {
                job = new JObject { ["intakeHash"] = sessionId, ["createdUtc"] = DateTime.UtcNow, ["outputs"] = manifest };
                manifestPath = Path.Combine(staging, "manifest.json");
                // The manifest is saved before the first move, so every move that follows already
                // has an entry on disk.
                AtomicFileWriter.WriteAllText(manifestPath, job.ToString(Newtonsoft.Json.Formatting.Indented));
            }
            var finals = new List<string>();
            for (int i = 0; i < tasks.Count; i++)
            {
                // Missing parent folders are created first. Moves follow task order, and each task
                // is flagged after its own move.
                var task = tasks[i]; Directory.CreateDirectory(Path.GetDirectoryName(task.FilePath)); File.Move(tempPaths[i], task.FilePath); task.isTemporary = true; finals.Add(task.FilePath);
                // manifest is the array held under "outputs" in job, so marking entry i and
                // rewriting job records progress. A run that stops midway leaves the earlier
                // entries verified.
                if (!dryRun) { manifest[i]["verified"] = true; AtomicFileWriter.WriteAllText(manifestPath, job.ToString(Newtonsoft.Json.Formatting.Indented)); }
            }
            // The timing message is assembled from resource strings, and dry runs select a
            // different fragment.
            LogMessage(LazyStrings.LoadString867() + stopwatch.Elapsed.TotalSeconds.ToString(LazyStrings.LoadString868()) + LazyStrings.LoadString869() + (dryRun ? LazyStrings.LoadString871() : LazyStrings.LoadString870()) + LazyStrings.LoadString538());
            return finals;
        }
        /// <summary>
        /// Reuses a combined.pdf only when every source sits in one folder that holds it and its
        /// page count equals expectedPages. For example, three sources in one folder with a
        /// three-page combined.pdf return that file, while one source elsewhere returns null.
        /// </summary>
        private static string FindMatchingPdf(IList<string> sources, int expectedPages)
        {
            // A single-page task never reuses a file.
            if (sources == null || sources.Count == 0 || expectedPages < 2) return null;
            string sourceDir = Path.GetDirectoryName(Path.GetFullPath(sources[0]));
            // Folder names are compared as exact strings, so paths that differ only in case count
            // as different folders.
            if (string.IsNullOrWhiteSpace(sourceDir) || sources.Any(source => Path.GetDirectoryName(Path.GetFullPath(source)) != sourceDir)) return null;
            string candidate = Path.Combine(sourceDir, "combined.pdf");
            if (!File.Exists(candidate)) return null;
            // The file is opened in import mode only to read its page count. Any failure to open
            // it counts as no match.
            try { using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(candidate, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)) return doc.PageCount == expectedPages ? candidate : null; }
            catch { return null; }
        }
        /// <summary>
        /// Scans every manifest.json under the staging root and skips those from other sessions. An
        /// output is attached only when its temp file is gone, its final file exists and the stored
        /// hash still matches. A failing manifest is logged and the scan moves on to the next one.
        /// </summary>
        private void RestoreOutputPaths()
        {
            string root = Path.Combine(GetSessionFolder(), "alrevan");
            if (!Directory.Exists(root)) return;
            foreach (string manifestPath in Directory.GetFiles(root, "manifest.json", SearchOption.AllDirectories))
            {
                try
                {
                    var job = JObject.Parse(File.ReadAllText(manifestPath));
                    if ((string)job["intakeHash"] != sessionId) continue;
                    foreach (JObject output in (JArray)job["outputs"])
                    {
                        var filter = new SheetMatchFilter();
                        filter.Owner = this;
                        string finalOutput = (string)output["finalOutput"]; string temp = (string)output["temporaryOutput"];
                        // A temp file that still exists means that move never happened.
                        if (File.Exists(temp) || !File.Exists(finalOutput)) continue;
                        // Hex digests are compared without regard to case.
                        if (!string.Equals(PrintSourceIdentity.Capture(finalOutput).Sha256, (string)output["sha256"], StringComparison.OrdinalIgnoreCase)) continue;
                        if (!LogLines.Contains(finalOutput)) LogLines.Add(finalOutput);
                        filter.SheetIds = output["sources"].ToObject<List<string>>();
                        // Each matching entry gains the output once in OutputFiles, and the output
                        // also becomes its current OutputPath.
                        foreach (var it in entries.Where(filter.HasMatchingSheet))
                        {
                            if (!it.taskSource.OutputFiles.Contains(finalOutput)) it.taskSource.OutputFiles.Add(finalOutput); it.taskSource.OutputPath = finalOutput;
                        }
                    }
                }
                catch (Exception exception) { LogMessage("Job recovery skipped: " + exception.Message); }
            }
        }

        /// <summary>
        /// Moves the selected sheets as a block to the front or the back, and each group keeps its
        /// own order. If IsNotExcluded passes the rest, A,B,C,D with B and D selected becomes
        /// B,D,A,C or A,C,B,D.
        /// </summary>
        private void PlotInOrder(bool selectedFirst)
        {
            var filter = new ExcludedTaskFilter();
            if (isBusy) return;
            filter.ExcludedTasks = new HashSet<SheetEntry>(GetSelectedSheets());
            List<SheetEntry> allSheets = GetSheetsForActiveBatch();
            List<SheetEntry> selected = allSheets.Where(filter.ExcludedTasks.Contains).ToList();
            List<SheetEntry> others = allSheets.Where(filter.IsNotExcluded).ToList();
            // The new order is applied, shown and saved in that order.
            ReplaceSheets((selectedFirst ? selected.Concat(others) : others.Concat(selected)).ToList());
            RefreshViews();
            SaveQuietly();
        }

        /// <summary>
        /// Checks that the chosen sheets can be printed on their own and throws
        /// InvalidDataException listing each distinct problem text on its own line. Nothing is
        /// returned on success.
        /// </summary>
        private void CreateCheckBoxGroup(IEnumerable<SheetEntry> selection)
        {
            var filter = new SourceGuidFilter();
            // FindOpenDocument is called once for each distinct drawing that passes the
            // EntryIsReadCurrent predicate, and its result is not kept.
            foreach (DrawingEntry drawing in selection.Select(CachedDelegates.Instance.DrawingOf).Distinct().Where(CachedDelegates.Instance.EntryIsReadCurrent)) FindOpenDocument(drawing);
            filter.SourceGuids = new HashSet<string>(selection.Select(CachedDelegates.Instance.PageSourceGuid));
            PrintTaskDocument document = CloneViaJson(BuildDocument());
            // Sources, sheets and selected areas are all cut down to the same set of source guids,
            // so the issue check sees one consistent subset.
            document.Sources = document.Sources.Where(filter.IsSourceIncluded).ToList();
            document.Sheets = document.Sheets.Where(filter.IsSourceIncluded).ToList();
            document.SelectedAreas = document.SelectedAreas.Where(filter.IsSourceIncluded).ToList();
            var edited = PrintTaskFiles.CollectTaskIssues(document, sessionId).Where(CachedDelegates.Instance.IsProblem2).ToList();
            if (edited.Count > 0) throw new InvalidDataException(string.Join(Environment.NewLine, edited.Select(CachedDelegates.Instance.IssueText2).Distinct()));
        }

        private void OnReviewClick(object sender, EventArgs e)
        {
            // Returns silently when the form is busy or the access check fails.
            if (isBusy || !ValidateAccess(LazyStrings.GetString14(), LazyStrings.LookupString874())) return;
            var selectedObjects = GetSelectedSheets();
            if (selectedObjects.Count != 1)
            {
                MessageBox.Show(this, "Select exactly one pending sheet to select the print area.", "Select Print Area");
                return;
            }

            SheetEntry pending = selectedObjects[0];
            Document sourceDoc = null;
            Document previousDoc = Application.DocumentManager.MdiActiveDocument;
            // A drawing not read from the current document is opened from its snapshot and closed
            // unsaved in finally. Otherwise the already-open document is used and stays open.
            bool closeSnapshotWhenDone = !pending.drawing.taskSource.ReadCurrentDocument;
            // Records whether the form was visible, so finally shows it again only in that case.
            bool reopenedForm = Visible;
            try
            {
                // Runs first, so an invalid selection reaches the catch before the form is hidden
                // or a drawing is activated.
                CreateCheckBoxGroup(selectedObjects);
                SetBusyState(true);
                if (reopenedForm) Hide();

                sourceDoc = closeSnapshotWhenDone
                    ? OpenDocumentFromPath(pending.drawing.taskSource.SnapshotPath)
                    : FindOpenDocument(pending.drawing);
                // Activating the drawing and focusing the main window directs the point prompts
                // below to that drawing.
                Application.DocumentManager.MdiActiveDocument = sourceDoc;
                Application.MainWindow.Focus();

                using (sourceDoc.LockDocument())
                {
                    SheetInfo ui = ApplySheetSettings(sourceDoc.Database, pending);
                    // The subtitle wins over the layout name, and when both are blank the model
                    // space layout is used.
                    string selectedLayout = string.IsNullOrWhiteSpace(ui.Subtitle) ? ui.LayoutName : ui.Subtitle;
                    LayoutManager.Current.CurrentLayout = string.IsNullOrWhiteSpace(selectedLayout) ? "Model" : selectedLayout;
                    ZoomToExtents(sourceDoc, ui.Extents);
                    var ed = sourceDoc.Editor;
                    var first = ed.GetPoint("Pick first corner of the child sheet");
                    // Cancelling either prompt returns, and the finally block still runs the full
                    // cleanup.
                    if (first.Status != PromptStatus.OK) return;
                    var second = ed.GetCorner(new PromptCornerOptions("Pick opposite corner", first.Value));
                    if (second.Status != PromptStatus.OK) return;

                    // The picked corners are converted through the current UCS matrix before the
                    // width and height are measured.
                    var ext = GetTransformedExtents(first.Value, second.Value, ed.CurrentUserCoordinateSystem);
                    double w = ext.MaxPoint.X - ext.MinPoint.X;
                    double h = ext.MaxPoint.Y - ext.MinPoint.Y;
                    // A window whose width or height is at most 1e-6 is dropped without a message.
                    if (w <= 0.000001 || h <= 0.000001) return;

                    // Takes the picked extents but keeps the sheet id, subtitle and layout name of
                    // the current sheet.
                    var targetUi = new SheetInfo { Extents = ext, Width = w, Height = h, SheetId = ui.SheetId, Subtitle = ui.Subtitle, LayoutName = ui.LayoutName };
                    LabelAssigner.AssignRefinedLabels(sourceDoc.Database, new[] { targetUi }, true);
                    // If labelling fills none of Status, StatusText or Tag, the pick is rejected
                    // and the sheet is left unchanged.
                    if (string.IsNullOrWhiteSpace(targetUi.Status) && string.IsNullOrWhiteSpace(targetUi.StatusText) && string.IsNullOrWhiteSpace(targetUi.Tag))
                    { MessageBox.Show("Selection could not be converted into a valid page window or Print Area.", "Select Print Area", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    // Only non-blank results overwrite, so a partial result keeps the other
                    // existing values.
                    if (!string.IsNullOrWhiteSpace(targetUi.Status)) pending.layout.Status = targetUi.Status;
                    if (!string.IsNullOrWhiteSpace(targetUi.StatusText)) pending.layout.StatusText = targetUi.StatusText;
                    if (!string.IsNullOrWhiteSpace(targetUi.Tag)) pending.layout.Tag = targetUi.Tag;
                    pending.taskSheet.Reviewed = false;
                    // Adds the note once. For example, "Title missing" becomes "Title missing;
                    // Window manually adjusted", and a second adjustment leaves it as it is.
                    if (!(pending.taskSheet.ReviewIssue ?? "").Contains("Window manually adjusted")) pending.taskSheet.ReviewIssue = string.IsNullOrWhiteSpace(pending.taskSheet.ReviewIssue) ? "Window manually adjusted" : pending.taskSheet.ReviewIssue + "; Window manually adjusted";
                    ApplySheetData(pending.taskSheet, pending.layout);
                    LogMessage($"Window updated: {pending.layout.Status} → {pending.layout.StatusText}");
                }
            }
            catch (Exception exception)
            {
                ShowError("Edit window", exception);
            }
            finally
            {
                if (sourceDoc != null && closeSnapshotWhenDone)
                {
                    // A failed close is only logged, so restoring the previous document and the
                    // form state still happens.
                    try { DocumentExtension.CloseAndDiscard(sourceDoc); }
                    catch (Exception exception) { LogMessage("Snapshot cleanup warning: " + exception.Message); }
                }
                if (previousDoc != null)
                {
                    try { Application.DocumentManager.MdiActiveDocument = previousDoc; } catch { }
                }
                SetBusyState(false);
                // Show is skipped once the form is disposed, because showing a disposed form
                // throws.
                if (reopenedForm && !IsDisposed)
                {
                    Show();
                    Activate();
                }
                RefreshViews();
                SaveQuietly();
            }
        }

        /// <summary>
        /// Builds the view-to-world transform from the view direction, target and twist, then
        /// inverts it to map the extents into view coordinates. The centre is the midpoint, and
        /// each side gets a 15% margin and is at least 1 unit before the margin. For example,
        /// extents 200 by 50 give a view of 230 by 57.5.
        /// </summary>
        private static void ZoomToExtents(Document doc, Extents3d ext)
        {
            using (var v=doc.Editor.GetCurrentView())
            {
                var e=ext; var m=Matrix3d.PlaneToWorld(v.ViewDirection);
                m=Matrix3d.Displacement(v.Target-Point3d.Origin)*m;
                m=Matrix3d.Rotation(-v.ViewTwist,v.ViewDirection,v.Target)*m;
                e.TransformBy(m.Inverse());
                v.CenterPoint=new Point2d((e.MinPoint.X+e.MaxPoint.X)/2,(e.MinPoint.Y+e.MaxPoint.Y)/2);
                v.Width=Math.Max(1,e.MaxPoint.X-e.MinPoint.X)*1.15;
                v.Height=Math.Max(1,e.MaxPoint.Y-e.MinPoint.Y)*1.15;
                doc.Editor.SetCurrentView(v);
            }
        }

        private void ShowFilterDialog(object sender, EventArgs e)
        {
            var lookup = new TaskIndexLookup();
            // Does nothing when busy or when there are no sheets.
            if (isBusy || sheets.Count == 0) return;
            // The dialog works on a copy of the sheet list taken now.
            lookup.Tasks = sheets.ToList();
            lookup.Sheets = lookup.Tasks.Select(CachedDelegates.Instance.BuildPageInfo).ToList();
            var context = new TaskPickerDialogContext();
            context.Context = lookup;
            context.Dialog = new Form
            {
                Text = LazyStrings.LookupString885(),
                Size = new Size(850, 580),
                MinimumSize = new Size(560, 380),
                Font = ControlFactory.CreateFont(9f, FontStyle.Regular),
                BackColor = ControlFactory.PageBackColor,
                StartPosition = FormStartPosition.CenterParent,
                AutoScaleMode = AutoScaleMode.Dpi,
                AutoScaleDimensions = new SizeF(96f, 96f),
                Icon = this.Icon
            };
            try
            {
                var panel = new TaskSelectionPanel();
                panel.Context = context;

                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 4 };
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                panel.LabelTextBox = new TextBox { Dock = DockStyle.Fill };
                var searchRow = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 2 };
                searchRow.Controls.Add(ControlFactory.CreateLabel(LazyStrings.LookupString886(), 9f, false, null), 0, 0);
                searchRow.Controls.Add(panel.LabelTextBox, 0, 1);
                layout.Controls.Add(searchRow, 0, 0);

                var optionsRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Padding = new Padding(0, 8, 0, 8) };
                panel.EnableDelayCheck = new CheckBox { Text = LazyStrings.LookupString887(), AutoSize = true };
                // The delay runs from 0 to 100 in steps of 0.1 and defaults to 10. It starts
                // disabled.
                panel.DelayInput = new NumericUpDown { Minimum = 0m, Maximum = 100m, DecimalPlaces = 1, Value = 10m, Width = 65, Enabled = false };
                panel.OptionOneCheck = new CheckBox { Text = LazyStrings.LookupString888(), AutoSize = true };
                panel.OptionTwoCheck = new CheckBox { Text = LazyStrings.LookupString889(), AutoSize = true };
                optionsRow.Controls.Add(panel.EnableDelayCheck);
                optionsRow.Controls.Add(panel.DelayInput);
                optionsRow.Controls.Add(ControlFactory.CreateLabel(LazyStrings.LookupString890(), 9f, false, null));
                optionsRow.Controls.Add(panel.OptionOneCheck);
                optionsRow.Controls.Add(panel.OptionTwoCheck);
                optionsRow.Controls.Add(ControlFactory.CreateLabel(LazyStrings.LookupString891(), 8f, false, ControlFactory.MutedText));
                layout.Controls.Add(optionsRow, 0, 1);

                panel.TaskGrid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    ReadOnly = true,
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect
                };
                ControlFactory.StyleGrid(panel.TaskGrid);
                panel.TaskGrid.Columns.Add(LazyStrings.LookupString892(), LazyStrings.LookupString893());
                panel.TaskGrid.Columns.Add(LazyStrings.LoadString699(), LazyStrings.LoadString700());
                panel.TaskGrid.Columns.Add(LazyStrings.LookupString894(), LazyStrings.LoadString729());
                panel.TaskGrid.Columns.Add(LazyStrings.LookupString895(), LazyStrings.LookupString896());
                // With the default fill weight of 100 on the other columns, the fourth column gets
                // about 40/340 of the width.
                panel.TaskGrid.Columns[3].FillWeight = 40f;
                layout.Controls.Add(panel.TaskGrid, 0, 2);

                var buttonRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Padding = new Padding(0, 10, 0, 0) };
                panel.CountLabel = ControlFactory.CreateLabel("", 9f, true, null);
                panel.CountLabel.Margin = new Padding(0, 7, 12, 0);
                buttonRow.Controls.Add(panel.CountLabel);
                panel.AddButton = CreateActionButton(LazyStrings.LookupString897(), null, true, 148);
                panel.RemoveButton = CreateActionButton(LazyStrings.LookupString898(), null, false, 154);
                panel.ApplyButton = CreateActionButton(LazyStrings.LookupString899(), null, false, 142);
                Button cancelButton = CreateActionButton(LazyStrings.LookupString900(), null, false, 74);
                // Together with CancelButton on the dialog, Esc closes it with Cancel.
                cancelButton.DialogResult = DialogResult.Cancel;
                buttonRow.Controls.Add(panel.AddButton);
                buttonRow.Controls.Add(panel.RemoveButton);
                buttonRow.Controls.Add(panel.ApplyButton);
                buttonRow.Controls.Add(cancelButton);
                layout.Controls.Add(buttonRow, 0, 3);

                context.Dialog.Controls.Add(layout);
                context.Dialog.CancelButton = cancelButton;

                // Panel state is set before the handlers are attached and before the first
                // RefreshAction call fills the grid.
                panel.MatchedTasks = new List<SheetEntry>();
                panel.RefreshAction = new Action(panel.RefreshTaskGrid);
                panel.Result = 0;
                panel.AddButton.Click += panel.OnAcceptAdd;
                panel.RemoveButton.Click += panel.OnAcceptReplace;
                panel.ApplyButton.Click += panel.OnAcceptRemove;
                panel.LabelTextBox.TextChanged += panel.OnDelayChanged;
                panel.EnableDelayCheck.CheckedChanged += panel.OnLabelChanged;
                panel.DelayInput.ValueChanged += panel.OnOptionOneChanged;
                panel.OptionOneCheck.CheckedChanged += panel.OnOptionTwoChanged;
                panel.OptionTwoCheck.CheckedChanged += panel.OnGridChanged;

                Rectangle workingArea = Screen.FromControl(this).WorkingArea;
                // The dialog is clamped to the screen's working area minus 24 pixels. For example,
                // 850 by 580 on an 800 by 600 area becomes 776 by 576.
                context.Dialog.Size = new Size(Math.Min(context.Dialog.Width, workingArea.Width - 24), Math.Min(context.Dialog.Height, workingArea.Height - 24));
                panel.RefreshAction();
                // Any result other than OK leaves the sheets unchanged.
                if (context.Dialog.ShowDialog(this) != DialogResult.OK) return;

                // Result 1 clears Selected and Result 2 sets it on the matched sheets. The initial
                // 0 changes no flags, but the matching rows are still highlighted.
                if (panel.Result == 1 || panel.Result == 2)
                {
                    foreach (SheetEntry entry in panel.MatchedTasks) entry.taskSheet.Selected = panel.Result == 2;
                }
                IsRunning = false;
                RefreshViews();
                var selectedIds = new HashSet<string>(panel.MatchedTasks.Select(CachedDelegates.Instance.SheetIdOf));
                sheetGrid.ClearSelection();
                // Each grid row's Tag must be a SheetEntry, and rows whose sheet id was matched
                // are highlighted.
                foreach (DataGridViewRow row in sheetGrid.Rows) row.Selected = selectedIds.Contains(((SheetEntry)row.Tag).taskSheet.SheetId);
                RefreshSelectionDetails();
                SaveQuietly();
            }
            finally
            {
                // Runs on every exit, including the early return when the dialog is not accepted.
                if (context.Dialog != null) context.Dialog.Dispose();
            }
        }
    }
}
