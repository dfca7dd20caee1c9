/*
 * Prepares and validates batch plot runs for the sheet list and handles review-state actions. It
 * also opens drawings as short-lived scopes and exports a per-sheet report. RunBatchPrint checks
 * plot devices, style sheets, the scheme and task issues, and throws on the first kind of problem
 * it finds. BuildOutputMap and PlotItem turn each sheet's source, printer, paper and options into
 * cached font-map JSON or a cache key. OpenDrawing, OpenDrawingFile and OpenDrawingInApp return a
 * DisposableAction that carries the database, a lock factory and an undo step. SetBusyState,
 * UpdateStatus and the review actions share isBusy, IsTrackingChanges and the progress counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AcadPlotTools;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using CadBatchPrint.Core;
using Newtonsoft.Json;
using Resources;
using PrintSchemeStore = AcadPlotTools.PrintSchemeStore;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Shows a modal dialog listing the items and returns true only when the user closes it
        /// with the OK button. Closing with Cancel, Escape or the window's close box returns false.
        /// </summary>
        private bool ReplaceSheets(IList<WorkbenchDwgExportItem> items)
        {
            using var form = new Form
            {
                Text = LazyStrings.LookupString901(),
                Size = new Size(850, 500),
                MinimumSize = new Size(550, 350),
                Font = ControlFactory.CreateFont(9f, FontStyle.Regular),
                BackColor = ControlFactory.PageBackColor,
                StartPosition = FormStartPosition.CenterParent,
                AutoScaleMode = AutoScaleMode.Dpi,
                AutoScaleDimensions = new SizeF(96f, 96f),
                Icon = this.Icon
            };

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(14),
                ColumnCount = 1,
                RowCount = 3
            };
            // Three rows: the header label and the button strip size to their content, while the
            // grid takes all remaining height.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            layout.Controls.Add(ControlFactory.CreateLabel(
                LazyStrings.LookupString902() + items.Count.ToString() + LazyStrings.LookupString903(),
                10f,
                true,
                null), 0, 0);

            var grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            ControlFactory.StyleGrid(grid);
            grid.Columns.Add(LazyStrings.LookupString904(), LazyStrings.GetString180());
            // Only the first column gets an explicit fill weight; the other three keep the default
            // weight of 100, so the first column gets a narrower share.
            grid.Columns[0].FillWeight = 25f;
            grid.Columns.Add(LazyStrings.LookupString905(), LazyStrings.LookupString906());
            grid.Columns.Add(LazyStrings.LookupString907(), LazyStrings.LookupString908());
            grid.Columns.Add(LazyStrings.LookupString909(), LazyStrings.LoadString726());
            // Wrapping plus AllCells row sizing lets the long joined file names grow row height
            // instead of being clipped.
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            foreach (var item in items)
            {
                // Cells follow column order: item order, target file name, the primary and
                // secondary suffixed names joined by a looked-up separator, and the target's
                // directory.
                var rowIndex = grid.Rows.Add(
                    item.Order,
                    Path.GetFileName(item.TargetPath),
                    Path.GetFileName(PathHelper.AddPrimarySuffix(item.TargetPath)) + LazyStrings.LookupString910() + Path.GetFileName(PathHelper.AddSecondarySuffix(item.TargetPath)),
                    Path.GetDirectoryName(item.TargetPath));
                // Cells is indexed by the column name passed as the first argument to Columns.Add,
                // so this must match that name exactly or the lookup throws.
                grid.Rows[rowIndex].Cells[LazyStrings.LookupString905()].ToolTipText =
                    Path.GetFileName(item.TargetPath) + LazyStrings.GetString27() +
                    Path.GetFileName(PathHelper.AddPrimarySuffix(item.TargetPath)) + LazyStrings.GetString27() +
                    Path.GetFileName(PathHelper.AddSecondarySuffix(item.TargetPath));
            }

            layout.Controls.Add(grid, 0, 1);

            // RightToLeft flow places the first added button, OK, at the far right with Cancel to
            // its left.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                WrapContents = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 10, 0, 0)
            };
            var ok = CreateActionButton(LazyStrings.LookupString911(), null, true, 140);
            // Giving the buttons DialogResult values makes a click close the modal dialog with
            // that result; AcceptButton and CancelButton below map Enter and Escape to them.
            ok.DialogResult = DialogResult.OK;
            var cancel = CreateActionButton(LazyStrings.LoadString850(), null, false, 110);
            cancel.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            layout.Controls.Add(buttons, 0, 2);

            form.Controls.Add(layout);
            form.AcceptButton = ok;
            form.CancelButton = cancel;
            // Shrinks the dialog to fit the current screen with a 24-pixel margin. For example, an
            // 850x500 form on an 800x600 working area becomes 776x500. WinForms still keeps the
            // size at or above MinimumSize.
            var workingArea = Screen.FromControl(this).WorkingArea;
            form.Size = new Size(
                Math.Min(form.Width, workingArea.Width - 24),
                Math.Min(form.Height, workingArea.Height - 24));
            return form.ShowDialog(this) == DialogResult.OK;
        }

        private static bool ContainsFilterText(string value)
        {
            // Null or whitespace input returns false; otherwise it is a case-insensitive substring
            // test against one looked-up string.
            return !string.IsNullOrWhiteSpace(value) && value.IndexOf(LazyStrings.LoadString472(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private string ResolvePrinterName(SheetEntry entry, string fallback = null)
        {
            // While IsTrackingChanges is set, ActivePath is returned for every entry. Otherwise
            // the sheet's own printer wins, then the caller's fallback, then the printer selected
            // in the form.
            return IsTrackingChanges
                ? ActivePath
                : (string.IsNullOrWhiteSpace(entry.taskSheet.Printer) ? (fallback ?? GetSelectedPrinter()) : entry.taskSheet.Printer);
        }

        private static T CloneViaJson<T>(T value)
        {
            // Deep-copies by a Newtonsoft JSON round trip, so only members that serializer writes
            // and reads survive. A null input comes back as default(T).
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        private void RunBatchPrint(BatchOutputOptions options, IList<SheetEntry> entries, string printer, string plotStyle)
        {
            // Despite its name, this method only validates and prepares. It throws
            // InvalidOperationException on the first failing check and plots nothing itself.
            if (options is null) throw new InvalidOperationException(LazyStrings.LookupString912());
            var devices = PlotSettingsValidator.Current.GetPlotDeviceList().Cast<string>().ToList();
            // The device list is reloaded at most once, and only when some entry's resolved
            // printer is missing. Refreshing the lists through a throwaway PlotSettings lets newly
            // added plotter configurations appear in the second query.
            if (entries.Any(entry => !devices.Contains(ResolvePrinterName(entry, printer), StringComparer.OrdinalIgnoreCase)))
            {
                PlotConfigManager.RefreshList(RefreshCode.DevicesList);
                using (var settings = new PlotSettings(true))
                {
                    PlotSettingsValidator.Current.RefreshLists(settings);
                }
                devices = PlotSettingsValidator.Current.GetPlotDeviceList().Cast<string>().ToList();
            }
            var styles = PlotSettingsValidator.Current.GetPlotStyleSheetList().Cast<string>().ToList();
            var scheme = BuildSchemeFromForm(LogFolder);
            scheme.Printer = printer;
            scheme.PlotStyle = plotStyle;
            // Scheme issues are gathered here but reported only after the per-entry checks. A
            // missing device or style sheet for a specific sheet therefore takes precedence in the
            // error message.
            var plotIssues = PrintSchemeStore.FindPlotIssues(scheme, devices, styles);
            foreach (var entry in entries)
            {
                if (!devices.Contains(ResolvePrinterName(entry, printer), StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException(LazyStrings.LookupString913() + entry.layout.Status + LazyStrings.LookupString914() + ResolvePrinterName(entry, printer));
            }
            // Only layouts whose Category contains the filter text are checked against the
            // style-sheet list; all other categories pass unchecked.
            foreach (var entry in entries.Where(entry => ContainsFilterText(entry.layout.Category)))
            {
                if (!styles.Contains(entry.layout.Category, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException(LazyStrings.LookupString913() + entry.layout.Status + LazyStrings.LookupString915() + entry.layout.Category);
            }
            if (plotIssues.Count > 0)
                throw new InvalidOperationException(string.Join(LazyStrings.GetString27(), plotIssues.Select(issue => issue.Message)));
            // Each distinct drawing that reads the current document is looked up once among the
            // open documents before the task document is built.
            foreach (var drawing in entries.Select(entry => entry.drawing).Distinct().Where(drawing => drawing.taskSource.ReadCurrentDocument))
                FindOpenDocument(drawing);
            var document = BuildDocument();
            // The task document is trimmed to the sources, sheets and selected areas whose
            // SourceGuid belongs to one of the entries. Task issues are then collected only for
            // this run.
            var sourceGuids = entries.Select(entry => entry.drawing.taskSource.SourceGuid).ToList();
            document.Sources = document.Sources.Where(source => sourceGuids.Contains(source.SourceGuid)).ToList();
            document.Sheets = document.Sheets.Where(sheet => sourceGuids.Contains(sheet.SourceGuid)).ToList();
            document.SelectedAreas = document.SelectedAreas.Where(area => sourceGuids.Contains(area.SourceGuid)).ToList();
            var taskIssues = PrintTaskFiles.CollectTaskIssues(document, sessionId);
            // Issues with blank messages are ignored; the rest are joined into one exception
            // message.
            if (taskIssues.Any(issue => !string.IsNullOrWhiteSpace(issue.Message)))
                throw new InvalidOperationException(string.Join(LazyStrings.GetString27(), taskIssues.Where(issue => !string.IsNullOrWhiteSpace(issue.Message)).Select(issue => issue.Message)));
            foreach (var entry in entries)
                options.ResolveFor(entry.layout, plotStyle, true);
        }

        /// <summary>
        /// A null SearchText falls back to the session folder, but an empty string is returned
        /// unchanged.
        /// </summary>
        private string ResolveOutputFolder() => SearchText ?? GetSessionFolder();

        private void UpdateStatus(string message, bool indeterminate = false)
        {
            // Without a progress bar, the status label is not updated either.
            if (TaskProgress is null) return;
            TaskProgress.Style = indeterminate ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            // Maximum is TotalPages + 1 but never below 1, and Value is clamped to it. For
            // example, PageIndex 5 with TotalPages 3 gives Value 4, while the text shows 3 of 3.
            // PageIndex must not be negative, because ProgressBar.Value rejects values below
            // Minimum.
            TaskProgress.Maximum = Math.Max(1, TotalPages + 1);
            TaskProgress.Value = Math.Min(TaskProgress.Maximum, PageIndex);
            statusLabel.Text = (IsTrackingChanges ? LazyStrings.LoadString676() + SortColumn.ToString() + LazyStrings.LoadString677() + SortOrder.ToString() + LazyStrings.GetString286() : LazyStrings.GetString42()) +
                       message + LazyStrings.LookupString916() +
                       Math.Min(PageIndex, TotalPages).ToString() + LazyStrings.LoadString677() + TotalPages.ToString() +
                       LazyStrings.LookupString917() + ElapsedTimer.Elapsed.TotalSeconds.ToString(LazyStrings.LookupString918()) + LazyStrings.LookupString919();
            // Refresh repaints immediately instead of waiting for the message loop, so the status
            // shows even while the caller keeps the UI thread busy.
            statusLabel.Refresh();
            TaskProgress.Refresh();
        }

        /// <summary>
        /// Maps each SheetId to font-map JSON. Sheets sharing the same source, resolved printer and
        /// resolved paper name reuse one computed value. For example, three sheets of one drawing
        /// on the same printer and paper build the JSON once, and the log shows a map count of 3
        /// with a cache count of 1.
        /// </summary>
        private Dictionary<string, string> BuildOutputMap(IEnumerable<SheetEntry> entries, BatchOutputOptions options, string printer, string plotStyle)
        {
            var cache = new Dictionary<string, string>();
            var map = new Dictionary<string, string>();
            foreach (var entry in entries)
            {
                var printerName = ResolvePrinterName(entry, printer);
                // The key is a JSON array, so the three parts cannot run together the way plain
                // concatenation could.
                var key = JsonConvert.SerializeObject(new[]
                {
                    entry.drawing.taskSource.SourceGuid,
                    printerName,
                    options.ResolveFor(entry.layout, plotStyle, true).PaperName
                });
                if (!cache.TryGetValue(key, out var value))
                {
                    // Each cache miss works on its own copy of the options, so the font-repair
                    // flag set for current-document sources does not leak into other entries.
                    var entryOptions = CloneViaJson(options);
                    if (entry.drawing.taskSource.ReadCurrentDocument)
                        entryOptions.RepairFontsDuringPrint = IsTrackingChanges;
                    value = BuildFontMapJson(entry, entryOptions, printerName, plotStyle);
                    cache.Add(key, value);
                }
                // Dictionary.Add throws ArgumentException if two entries share a SheetId.
                map.Add(entry.taskSheet.SheetId, value);
            }
            LogMessage(LazyStrings.LookupString920() + map.Count.ToString() + LazyStrings.LookupString921() + cache.Count.ToString() + LazyStrings.LookupString922());
            return map;
        }

        /// <summary>
        /// Activates the drawing's open document and returns a scope bound to its database. The
        /// document lock is taken through createScope, not here, and disposal reactivates the
        /// document that was active before.
        /// </summary>
        private DisposableAction OpenDrawing(DrawingEntry drawing)
        {
            var target = FindOpenDocument(drawing);
            var previous = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (!ReferenceEquals(previous, target))
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = target;
            RedrawFrames(null, null);
            var scope = new DisposableAction { database = target.Database };
            scope.createScope = () => target.LockDocument();
            scope.disposeAction = () => ActivateDocument(previous);
            return scope;
        }

        private DisposableAction OpenDrawingFile(string path)
        {
            if (!IsAcadProcess())
                return OpenDrawingInApp(path);

            // A side database with no default drawing and no document, filled from the file below.
            // It is not shown in the editor.
            var database = new Database(false, true);
            try
            {
                database.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
                // CloseInput(true) reads the whole file into memory and releases the file, so the
                // shared-read open does not keep it locked.
                database.CloseInput(true);
                database.ResolveXrefs(false, false);
                var previousDatabase = HostApplicationServices.WorkingDatabase;
                try
                {
                    // The database is the working database only while image definitions are
                    // loaded. The finally block restores the previous one even if loading throws.
                    HostApplicationServices.WorkingDatabase = database;
                    var imageDictionaryId = RasterImageDef.GetImageDictionary(database);
                    if (!imageDictionaryId.IsNull)
                    {
                        using (var transaction = database.TransactionManager.StartTransaction())
                        {
                            var imageDictionary = (DBDictionary)transaction.GetObject(imageDictionaryId, OpenMode.ForRead);
                            foreach (DBDictionaryEntry dictionaryEntry in imageDictionary)
                            {
                                var imageDef = transaction.GetObject(dictionaryEntry.Value, OpenMode.ForRead) as RasterImageDef;
                                if (imageDef == null || imageDef.IsLoaded)
                                {
                                    continue;
                                }

                                // Definitions are opened for read, so each one is upgraded to
                                // write before Load. Definitions that are already loaded or are
                                // not RasterImageDef are skipped.
                                imageDef.UpgradeOpen();
                                imageDef.Load();
                            }
                            transaction.Commit();
                        }
                    }
                }
                finally
                {
                    HostApplicationServices.WorkingDatabase = previousDatabase;
                }
                var scope = new DisposableAction { database = database };
                // A side database has no document to lock, so createScope yields null. Disposing
                // the scope disposes the database, which the scope now owns.
                scope.createScope = () => null;
                scope.disposeAction = database.Dispose;
                return scope;
            }
            catch
            {
                // Before the scope is handed out, the method still owns the database, so it
                // disposes it on any failure and rethrows.
                database.Dispose();
                throw;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private DisposableAction OpenDrawingInApp(string path)
        {
            // The active document is captured before opening, so disposal can return to it after
            // closing the opened one.
            var previous = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var document = OpenDocumentFromPath(path);
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = document;
                var scope = new DisposableAction { database = document.Database };
                scope.createScope = () => document.LockDocument();
                scope.disposeAction = () =>
                {
                    CloseDocument(document);
                    ActivateDocument(previous);
                };
                return scope;
            }
            catch
            {
                // Discarding the new document is best effort: any error from CloseAndDiscard is
                // swallowed so the original exception is the one rethrown.
                try
                {
                    document.CloseAndDiscard();
                }
                catch
                {
                }
                throw;
            }
        }

        private string PlotItem(SheetEntry entry, BatchOutputOptions options, string printer, string plotStyle)
        {
            // The sheet data is written into the layout before the key is computed, so the key
            // reflects the applied values.
            ApplySheetData(entry.taskSheet, entry.layout);
            // The key combines options, source, sheet, printer, paper, font-map JSON and the
            // assembly module's ModuleVersionId. That ID differs for each compilation, so keys
            // from another build of the assembly never match.
            return PlanKeys.ComputeCacheKey(
                options,
                entry.drawing.taskSource,
                entry.taskSheet,
                printer,
                options.ResolveFor(entry.layout, plotStyle, true).PaperName,
                BuildFontMapJson(entry, options, printer, plotStyle),
                typeof(BatchPrintForm).Assembly.ManifestModule.ModuleVersionId.ToString());
        }

        private void SetItemsStatus(bool approved)
        {
            if (isBusy) return;
            // Only sheets that SheetSubmission reports as awaiting or submitted are acted on;
            // other selected sheets are silently left out.
            var selected = GetSelectedSheets().Where(entry => SheetSubmission.IsAwaitingOrSubmitted(entry.taskSheet)).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, LazyStrings.LookupString923(), LazyStrings.LookupString924());
                return;
            }
            var statusText = approved ? LazyStrings.LookupString926() : LazyStrings.LookupString925();
            // The confirmation lists the status of each affected sheet; anything but OK leaves
            // every sheet unchanged.
            if (MessageBox.Show(
                    this,
                    LazyStrings.LookupString927() + statusText + LazyStrings.LookupString928() + string.Join(LazyStrings.GetString27(), selected.Select(entry => entry.layout.Status)),
                    LazyStrings.LookupString929() + selected.Count.ToString() + LazyStrings.LookupString930(),
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Asterisk) != DialogResult.OK)
                return;
            foreach (var entry in selected)
            {
                SheetSubmission.SetReviewResult(entry.taskSheet, approved);
                // LastError is overwritten with a looked-up approval or rejection text, which
                // replaces any previous error shown for the sheet.
                entry.taskSheet.LastError = approved ? LazyStrings.LookupString932() : LazyStrings.LookupString931();
            }
            RefreshViews();
            SaveQuietly();
        }

        private void ResetSelectedItems()
        {
            if (isBusy)
                return;

            var selected = GetSelectedSheets();
            // All-or-nothing: if any selected sheet is already reviewed, none are reset. An empty
            // selection still refreshes and saves.
            if (selected.Any(entry => entry.taskSheet.Reviewed))
            {
                MessageBox.Show(this, LazyStrings.LookupString933(), LazyStrings.LookupString934());
                return;
            }
            foreach (var entry in selected)
                SheetSubmission.ClearPendingSubmission(entry.taskSheet);
            RefreshViews();
            SaveQuietly();
        }

        private void SetBusyState(bool busy)
        {
            // Tracking changes forces the busy state, so controls stay disabled while
            // IsTrackingChanges is set even when the caller passes false.
            busy = busy || IsTrackingChanges;
            isBusy = busy;
            if (ContentHost != null) ContentHost.Enabled = !busy;
            foreach (var control in new Control[] { PaperSizeCombo, PlotStyleCombo, EnabledRadio, DisabledRadio, CenterPlotCheck, BottomToTopCheck })
                control.Enabled = !busy;
            if (DetailGrid != null) DetailGrid.Enabled = !busy;
            foreach (Button button in ActionButtons)
                button.Enabled = !busy;
            foreach (Control control in ManagedControls.Concat(HiddenControls).Concat(LockedControls).Concat(ReadOnlyControls))
                control.Enabled = !busy;
            if (ViewportSelectCombo != null) ViewportSelectCombo.Enabled = !busy;
            if (CancelButton != null) CancelButton.Enabled = !busy;
            // Starts at index 1, leaving the first tab page usable while busy.
            for (int index = 1; index < tabs.TabPages.Count; index++)
                tabs.TabPages[index].Enabled = !busy;
            // OK is enabled only when idle and at least one sheet's source reads the current
            // document.
            if (OkButton != null) OkButton.Enabled = !busy && sheets.Any(entry => entry.drawing.taskSource.ReadCurrentDocument);
            // HelpButton is shown only while busy and hidden otherwise.
            if (HelpButton != null) HelpButton.Visible = busy;
        }

        private void SaveReportToFile(object sender, EventArgs e)
        {
            using (var dialog = new SaveFileDialog
            {
                FileName = LogFolder + LazyStrings.LookupString936()
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    // Writes a header line, then one line per sheet in list order, numbered from
                    // 1. Each field is quoted with QuoteArgument and joined by a looked-up
                    // separator.
                    var lines = new List<string> { LazyStrings.LookupString937() };
                    var options = BuildBatchOptions();
                    var index = 0;
                    foreach (var entry in sheets)
                    {
                        // Paper size and scale are resolved with the plot style currently selected
                        // in the form, not a per-sheet style.
                        var resolved = options.ResolveFor(entry.layout, GetSelectedPlotStyle(), true);
                        index = index + 1;
                        var fields = new string[]
                        {
                            index.ToString(),
                            entry.drawing.taskSource.DisplayName,
                            entry.layout.Status,
                            entry.layout.StatusText,
                            resolved.FormatSize,
                            resolved.ScaleLabel,
                            entry.taskSheet.Reviewed ? LazyStrings.LookupString940() : LazyStrings.LookupString939(),
                            GetStatusText(entry),
                            entry.taskSheet.LastError,
                            string.Join(LazyStrings.LoadString489(), entry.drawing.taskSource.OutputFiles ?? new List<string>())
                        };
                        lines.Add(string.Join(LazyStrings.LookupString938(), fields.Select(QuoteArgument)));
                    }
                    // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                    File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
                    LogMessage(LazyStrings.LookupString941() + dialog.FileName);
                }
                catch (Exception ex)
                {
                    // Failures are reported to the user rather than thrown, since this runs as an
                    // event handler.
                    ShowError(LazyStrings.LookupString942(), ex);
                }
            }
        }

        private static string QuoteArgument(string value)
        {
            // A null value is replaced by a looked-up default before quoting.
            value = value ?? LazyStrings.GetString42();
            // A value starting with any of four looked-up prefixes gets a fixed string prepended
            // before quoting.
            if (value.StartsWith(LazyStrings.LookupString943()) || value.StartsWith(LazyStrings.LookupString944()) || value.StartsWith(LazyStrings.LookupString945()) || value.StartsWith(LazyStrings.LookupString946()))
                value = LazyStrings.LookupString947() + value;
            // The value is wrapped in the quote string, and each occurrence of that string inside
            // it is replaced by a looked-up escape form.
            return LazyStrings.LookupString948() + value.Replace(LazyStrings.LookupString948(), LazyStrings.LookupString949()) + LazyStrings.LookupString948();
        }

        private static void OpenFile(string path)
        {
            // UseShellExecute makes the shell open the path with its associated application
            // instead of running it as an executable.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
