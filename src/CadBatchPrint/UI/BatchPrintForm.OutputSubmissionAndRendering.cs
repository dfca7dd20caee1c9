/*
 * Runs the workbench's output commands and the plot-rendering helpers they share. The commands are
 * sheet filtering, DWG export, output validation, preview, and per-source DWG submission. Each
 * command returns at once while `_batchRunning` is set. Otherwise it gathers the sheets and
 * confirms through a modal dialog, sets `_batchRunning`, and checks devices, styles and task state
 * with `ValidateWorkbenchOutput`. It then renders through `RenderWorkbenchSession` or
 * `RenderWorkbenchPage`, which both run inside the AutoCAD command context, and moves heavy work
 * to the thread pool. Progress fields feed `ShowOutputStage`, `_workbenchRenderRoot` redirects
 * rendered files during preview, and every `finally` clears `_batchRunning` and refreshes the
 * inspector.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;
using CadBatchPrint.Core;
using Microsoft;
using Microsoft.Win32;
using Newtonsoft.Json;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using WinForms = System.Windows.Forms;
using WpfApplication = System.Windows.Application;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfImageSource = System.Windows.Media.ImageSource;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfTextWrapping = System.Windows.TextWrapping;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfWindow = System.Windows.Window;
using WpfWindowStartupLocation = System.Windows.WindowStartupLocation;
#pragma warning disable CS1998,CS8619,CS8620,CS8629

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : WinForms::Form
    {
        /// <summary>
        /// Opens a modal filter over the workbench sheets and applies the chosen action to the last
        /// matched set. It does nothing while a batch runs or when there are no sheets.
        /// </summary>
        private void OnWorkbenchFilterSheets(object sender, EventArgs e)
        {
            if (_batchRunning || _workbenchSheets.Count == 0) return;
            // Takes a snapshot so the dialog, the match list and the action after it all work on
            // the same sheets.
            var all = _workbenchSheets.ToList();
            // Each sheet becomes a plain filter item. LayoutKey falls back to SpaceName when the
            // layout name is blank. SearchText joins the display name, number, title, note, layout
            // and paper label with spaces, so one query can hit any of them.
            var items = all.Select(s => new WorkbenchFilterItem
            {
                SheetId = s.State.SheetId,
                SourceKey = s.State.SourceGuid,
                LayoutKey = string.IsNullOrWhiteSpace(s.Frame.LayoutName) ? s.Frame.SpaceName : s.Frame.LayoutName,
                SearchText = string.Join(" ", s.Source.State.DisplayName, s.Frame.DrawingNo, s.Frame.DrawingName,
                    s.Frame.Note, s.Frame.LayoutName, s.Frame.PaperLabel),
                WidthMm = s.Frame.WidthMm,
                HeightMm = s.Frame.HeightMm,
                IsSuspectedEmpty = s.Frame.IsEmpty
            }).ToList();

            using (var dialog = new WinForms::Form
            {
                Text = "春晖出图 · 筛选图纸",
                Size = new Size(850, 580),
                MinimumSize = new Size(560, 380),
                Font = AppTheme.Font(9),
                BackColor = AppTheme.Background,
                StartPosition = WinForms::FormStartPosition.CenterParent,
                AutoScaleMode = WinForms::AutoScaleMode.Dpi,
                AutoScaleDimensions = new SizeF(96F, 96F),
                Icon = Icon
            })
            {
                // Uses four stacked rows: the query box, the condition checkboxes, the grid (which
                // takes all the remaining height) and the footer buttons.
                var root = new WinForms::TableLayoutPanel
                {
                    Dock = WinForms::DockStyle.Fill,
                    Padding = new WinForms::Padding(14),
                    ColumnCount = 1,
                    RowCount = 4
                };
                root.RowStyles.Add(new WinForms::RowStyle(WinForms::SizeType.AutoSize));
                root.RowStyles.Add(new WinForms::RowStyle(WinForms::SizeType.AutoSize));
                root.RowStyles.Add(new WinForms::RowStyle(WinForms::SizeType.Percent, 100));
                root.RowStyles.Add(new WinForms::RowStyle(WinForms::SizeType.AutoSize));
                var query = new WinForms::TextBox { Dock = WinForms::DockStyle.Fill };
                var queryPanel = new WinForms::TableLayoutPanel
                {
                    Dock = WinForms::DockStyle.Fill,
                    AutoSize = true,
                    ColumnCount = 1,
                    RowCount = 2
                };
                queryPanel.Controls.Add(AppTheme.Label("按原图、图号、图名、布局或备注查找"), 0, 0);
                queryPanel.Controls.Add(query, 0, 1);
                root.Controls.Add(queryPanel, 0, 0);

                var conditions = new WinForms::FlowLayoutPanel
                {
                    Dock = WinForms::DockStyle.Fill,
                    AutoSize = true,
                    WrapContents = true,
                    Padding = new WinForms::Padding(0, 8, 0, 8)
                };
                var area = new WinForms::CheckBox { Text = "面积不超过本源本布局最大框的", AutoSize = true };
                // The spinner is in percent with one decimal place and starts disabled; the area
                // checkbox turns it on and off.
                var percent = new WinForms::NumericUpDown { Minimum = 0, Maximum = 100, DecimalPlaces = 1, Value = 10,
                    Width = 65, Enabled = false };
                // The text and the spinner only feed `WorkbenchFilterCriteria` below;
                // `WorkbenchFilterCore` decides the actual matching.
                var square = new WinForms::CheckBox { Text = "近方形（长短边比小于1.1）", AutoSize = true };
                var empty = new WinForms::CheckBox { Text = "识别为疑似空框", AutoSize = true };
                conditions.Controls.Add(area);
                conditions.Controls.Add(percent);
                conditions.Controls.Add(AppTheme.Label("%"));
                conditions.Controls.Add(square);
                conditions.Controls.Add(empty);
                conditions.Controls.Add(AppTheme.Label("文字限制查找范围；上述条件满足任一即列出，由你决定是否出图。", 8, false, AppTheme.Muted));
                root.Controls.Add(conditions, 0, 1);

                var grid = new WinForms::DataGridView
                {
                    Dock = WinForms::DockStyle.Fill,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    ReadOnly = true,
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode = WinForms::DataGridViewAutoSizeColumnsMode.Fill,
                    SelectionMode = WinForms::DataGridViewSelectionMode.FullRowSelect
                };
                AppTheme.StyleGrid(grid);
                grid.Columns.Add("source", "原图 / 布局");
                grid.Columns.Add("number", "图号");
                grid.Columns.Add("title", "图名");
                grid.Columns.Add("selected", "参与出图");
                // A fill weight of 40, against the default 100 of the other columns, keeps the
                // yes/no column narrow.
                grid.Columns[3].FillWeight = 40;
                root.Controls.Add(grid, 0, 2);

                var footer = new WinForms::FlowLayoutPanel
                {
                    Dock = WinForms::DockStyle.Fill,
                    AutoSize = true,
                    WrapContents = true,
                    Padding = new WinForms::Padding(0, 10, 0, 0)
                };
                var count = AppTheme.Label("", 9, true);
                count.Margin = new WinForms::Padding(0, 7, 12, 0);
                footer.Controls.Add(count);
                var exclude = WorkbenchButton("匹配图纸不出图", null, true, 148);
                var include = WorkbenchButton("匹配图纸参与出图", null, false, 154);
                var select = WorkbenchButton("仅选中匹配图纸", null, false, 142);
                var close = WorkbenchButton("返回", null, false, 74);
                // Returning Cancel makes `ShowDialog` below return something other than OK, so the
                // method exits with no changes.
                close.DialogResult = WinForms::DialogResult.Cancel;
                footer.Controls.Add(exclude);
                footer.Controls.Add(include);
                footer.Controls.Add(select);
                footer.Controls.Add(close);
                root.Controls.Add(footer, 0, 3);
                dialog.Controls.Add(root);
                dialog.CancelButton = close;

                // Reassigned on every update. When the dialog closes it holds the result of the
                // last query, and the footer action applies to that set.
                var matches = new List<WorkbenchSheet>();
                Action update = delegate
                {
                    // Conditions that are unchecked pass 0 or false. A checked area box converts
                    // percent to a ratio, so 10.0 becomes 0.1. A checked square box uses the
                    // shared `SquareAspectLimit` constant.
                    var filter = new WorkbenchFilterCriteria
                    {
                        Query = query.Text,
                        AreaRatio = area.Checked ? (double)percent.Value / 100.0 : 0,
                        SquareAspectLimit = square.Checked ? WorkbenchFilterCore.SquareAspectLimit : 0,
                        EmptySuspected = empty.Checked
                    };
                    var matched = WorkbenchFilterCore.Match(items, filter);
                    // Filtering `all` by the matched ids keeps the workbench order, not the order
                    // in which `Match` returned them.
                    matches = all.Where(s => matched.Contains(s.State.SheetId)).ToList();
                    grid.Rows.Clear();
                    foreach (var sheet in matches)
                    {
                        var row = grid.Rows.Add(
                            sheet.Source.State.DisplayName + " / " + sheet.Frame.PaperLabel,
                            sheet.Frame.DrawingNo,
                            sheet.Frame.DrawingName,
                            sheet.State.Selected ? "是" : "否");
                        // The sheet is stored on the row for later lookup. This dialog itself only
                        // reads `matches`.
                        grid.Rows[row].Tag = sheet;
                    }
                    count.Text = "共 " + all.Count + " 张；本次匹配 " + matches.Count + " 张";
                };
                // 1 deselects the matched sheets, 2 selects them for output, and 3 changes no
                // flags and only highlights them in the main grid afterwards.
                int action = 0;
                exclude.Click += delegate { action = 1; dialog.DialogResult = WinForms::DialogResult.OK; };
                include.Click += delegate { action = 2; dialog.DialogResult = WinForms::DialogResult.OK; };
                select.Click += delegate { action = 3; dialog.DialogResult = WinForms::DialogResult.OK; };
                query.TextChanged += delegate { update(); };
                area.CheckedChanged += delegate { percent.Enabled = area.Checked; update(); };
                percent.ValueChanged += delegate { update(); };
                square.CheckedChanged += delegate { update(); };
                empty.CheckedChanged += delegate { update(); };
                // Shrinks the dialog to fit the current screen's working area, leaving 24 px. An
                // 850×580 dialog on a 1280×540 working area becomes 850×516.
                var workArea = WinForms::Screen.FromControl(this).WorkingArea;
                dialog.Size = new Size(Math.Min(dialog.Width, workArea.Width - 24), Math.Min(dialog.Height, workArea.Height - 24));
                // Runs once before showing, so the grid opens with the matches for an empty query
                // and unchecked conditions.
                update();
                if (dialog.ShowDialog(this) != WinForms::DialogResult.OK) return;
                // Applies the flag change only to the matched sheets; sheets that did not match
                // keep their own Selected value.
                if (action == 1 || action == 2)
                    foreach (var sheet in matches) sheet.State.Selected = action == 2;
                // Clears `_onlyProblems` before the rebuild, so the highlight loop below runs over
                // the grid as rebuilt without that flag.
                _onlyProblems = false;
                RefreshWorkbench();
                var matchedIds = new HashSet<string>(matches.Select(s => s.State.SheetId));
                _sheetGrid.ClearSelection();
                // Each row's Tag is cast to `WorkbenchSheet`, so every row of `_sheetGrid` must
                // carry one. Matched sheets are highlighted by SheetId.
                foreach (WinForms::DataGridViewRow row in _sheetGrid.Rows)
                    row.Selected = matchedIds.Contains(((WorkbenchSheet)row.Tag).State.SheetId);
                UpdateSheetInspector();
                // Saves the selection changes to the task without prompting.
                SaveWorkbenchTaskQuietly();
            }
        }

        /// <summary>
        /// Exports the selected sheets as separate DWG files. It confirms a plan first, runs the
        /// export on the thread pool, and writes a JSON run report.
        /// </summary>
        private async void OnWorkbenchExportDwg(object sender, EventArgs e)
        {
            if (_batchRunning) return;
            // Only the first source that reads the current document is treated as live. If such a
            // source exists and is no longer live, the export stops.
            var currentSource = _workbenchSheets.Select(s => s.Source).FirstOrDefault(s => s.State.ReadCurrentDocument);
            if (currentSource != null && !RequireLiveWorkbenchDocument(currentSource)) return;
            // Returns an empty list to abort; the message text is passed in for that helper's own
            // warning. The plan below is built from the selection flags again.
            var sheets = OrdinaryWorkbenchDrawingSelected("\n\nDWG 只能导出普通绘图，不能导出布局或图纸集。");
            if (sheets.Count == 0) return;
            // One item per selected sheet, in workbench order, carrying only the sheet and source
            // ids.
            var plan = _workbenchSheets.Where(s => s.State.Selected)
                .Select(s => new WorkbenchDwgExportItem
                {
                    SheetId = s.State.SheetId,
                    SourceGuid = s.State.SourceGuid
                }).ToList();
            if (plan.Count == 0) return;
            // Marks whether each item's source drawing is unmodified. `First` cannot miss here
            // because the plan was built from the same list.
            foreach (var item in plan)
            {
                var sheet = _workbenchSheets.First(s => s.State.SheetId == item.SheetId);
                item.DrawingSaved = !sheet.Source.State.Modified;
            }
            // The user can still back out here, before any visibility or flag changes.
            if (!ShowWorkbenchDwgExportPlan(plan)) return;

            // Set before the try block, so the `finally` always clears it, even when export
            // throws.
            _batchRunning = true;
            try
            {
                // With a live document, pending visibility changes are flushed and removed pages
                // are rendered before the export reads the drawing.
                if (currentSource != null)
                {
                    FlushWorkbenchVisibility(currentSource);
                    await RenderRemovedWorkbenchPages(currentSource);
                }
                // Runs on the thread pool. The live document is passed when there is one, and null
                // otherwise.
                var operation = await Task.Run(() => WorkbenchDwgDelivery.Export(
                    plan, TaskDirectory, currentSource?.Document, true));
                var directory = Path.Combine(TaskDirectory, "DWG 导出清单");
                // The report goes into a subfolder of `TaskDirectory`, named with the local time
                // down to the second.
                var detail = Path.Combine(directory, DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".json");
                WorkbenchDwgDelivery.WriteRunReport(detail, operation, plan.Count);
                Log("DWG 导出完成：" + operation.Exported.Count + " 张，回退 " + operation.Restored.Count + " 张，问题 " + operation.Issues.Count + " 项，记录 " + detail);
                WpfMessageBox.Show("已导出 " + operation.Exported.Count + " 个 DWG，可在 AutoCAD 中打开。\n记录：" + detail,
                    "DWG 导出", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure is logged and shown as a warning; nothing is rethrown from this
                // async void handler.
                Log("DWG 保存失败：" + ex.Message);
                WpfMessageBox.Show("DWG 导出没有改动原图；请先关闭其他正在打开这些文件的软件。\n详情：" + ex.Message,
                    "DWG 导出未完成", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
            }
            finally
            {
                // Runs on success and failure alike: restores the remembered visibility of the
                // live document, clears the batch flag and refreshes the inspector.
                if (currentSource != null) RestoreWorkbenchVisibilityMemory(currentSource);
                _batchRunning = false;
                UpdateSheetInspector();
            }
        }

        /// <summary>
        /// Shows the DWG export plan. It returns true only when the save button, which carries
        /// DialogResult OK, closes the dialog; Escape, the back button or closing the window all
        /// return false.
        /// </summary>
        private bool ShowWorkbenchDwgExportPlan(IList<WorkbenchDwgExportItem> plan)
        {
            using (var dialog = new WinForms::Form
            {
                Text = "春晖出图 · DWG 导出清单",
                Size = new Size(850, 500),
                MinimumSize = new Size(550, 350),
                Font = AppTheme.Font(9),
                BackColor = AppTheme.Background,
                StartPosition = WinForms::FormStartPosition.CenterParent,
                AutoScaleMode = WinForms::AutoScaleMode.Dpi,
                AutoScaleDimensions = new SizeF(96F, 96F),
                Icon = Icon
            })
            {
                var root = new WinForms::TableLayoutPanel
                {
                    Dock = WinForms::DockStyle.Fill,
                    Padding = new WinForms::Padding(14),
                    ColumnCount = 1,
                    RowCount = 3
                };
                root.RowStyles.Add(new WinForms::RowStyle(WinForms::SizeType.AutoSize));
                root.RowStyles.Add(new WinForms::RowStyle(WinForms::SizeType.Percent, 100));
                root.RowStyles.Add(new WinForms::RowStyle(WinForms::SizeType.AutoSize));
                // The heading repeats the plan count, so it always matches the number of grid
                // rows.
                root.Controls.Add(AppTheme.Label("按任务清单顺序拆分所选 " + plan.Count + " 张图框，使用加入任务时的内容。", 10, true), 0, 0);
                var grid = new WinForms::DataGridView
                {
                    Dock = WinForms::DockStyle.Fill,
                    ReadOnly = true,
                    RowHeadersVisible = false,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    AutoSizeColumnsMode = WinForms::DataGridViewAutoSizeColumnsMode.Fill
                };
                AppTheme.StyleGrid(grid);
                grid.Columns.Add("order", "序号"); grid.Columns[0].FillWeight = 25;
                grid.Columns.Add("file", "DWG 文件名");
                grid.Columns.Add("assets", "配套资源（一起携带）");
                grid.Columns.Add("directory", "保存位置");
                // Wrapping plus automatic row height lets the two-line resources cell show both
                // file names.
                grid.DefaultCellStyle.WrapMode = WinForms::DataGridViewTriState.True;
                grid.AutoSizeRowsMode = WinForms::DataGridViewAutoSizeRowsMode.AllCells;
                foreach (var item in plan)
                {
                    // One row per plan item, giving its order, DWG file name, the companion asset
                    // and manifest names derived from the target path, and the target folder.
                    var row = grid.Rows.Add(item.Order, Path.GetFileName(item.TargetPath),
                        Path.GetFileName(WorkbenchDwgDelivery.AssetsPath(item.TargetPath)) + "（有附图时）\n"
                        + Path.GetFileName(WorkbenchDwgDelivery.ManifestPath(item.TargetPath)),
                        Path.GetDirectoryName(item.TargetPath));
                    // The tooltip lists all three file names, in case the wrapped cell is cut off.
                    grid.Rows[row].Cells["file"].ToolTipText = Path.GetFileName(item.TargetPath) + "\n"
                        + Path.GetFileName(WorkbenchDwgDelivery.AssetsPath(item.TargetPath)) + "\n"
                        + Path.GetFileName(WorkbenchDwgDelivery.ManifestPath(item.TargetPath));
                }
                root.Controls.Add(grid, 0, 1);
                var actions = new WinForms::FlowLayoutPanel
                {
                    Dock = WinForms::DockStyle.Fill,
                    AutoSize = true,
                    WrapContents = true,
                    FlowDirection = WinForms::FlowDirection.RightToLeft,
                    Padding = new WinForms::Padding(0, 10, 0, 0)
                };
                var save = WorkbenchButton("导出以上 DWG", null, true, 140);
                save.DialogResult = WinForms::DialogResult.OK;
                var cancel = WorkbenchButton("返回检查", null, false, 110);
                cancel.DialogResult = WinForms::DialogResult.Cancel;
                actions.Controls.Add(save);
                actions.Controls.Add(cancel);
                root.Controls.Add(actions, 0, 2);
                dialog.Controls.Add(root);
                // Enter accepts and Escape cancels.
                dialog.AcceptButton = save;
                dialog.CancelButton = cancel;
                // Uses the same working-area clamp as the filter dialog.
                var area = WinForms::Screen.FromControl(this).WorkingArea;
                dialog.Size = new Size(Math.Min(dialog.Width, area.Width - 24), Math.Min(dialog.Height, area.Height - 24));
                return dialog.ShowDialog(this) == WinForms::DialogResult.OK;
            }
        }

        /// <summary>
        /// Does a case-insensitive substring test. "DWG To PDF.pc3" returns true, and null or
        /// whitespace returns false.
        /// </summary>
        private static bool WorkbenchIsPdf(string device)
        {
            return !string.IsNullOrWhiteSpace(device) &&
                device.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Picks the printer in this order: the automatic-folder printer while a folder run is
        /// active; otherwise the sheet's own printer; otherwise `fallback`; and only when that is
        /// null, `SelectedPrinter()`.
        /// </summary>
        private string EffectiveWorkbenchPrinter(WorkbenchSheet sheet, string fallback = null)
        {
            return _automaticFolderActive ? _automaticFolderPrinter :
                (string.IsNullOrWhiteSpace(sheet.State.Printer) ? fallback ?? SelectedPrinter() : sheet.State.Printer);
        }

        /// <summary>
        /// Makes a deep copy through a JSON round trip. Only members that Json.NET serializes
        /// survive, and edits to the copy never reach the original object graph.
        /// </summary>
        private static T CopyWorkbenchValue<T>(T value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
        }

        /// <summary>
        /// Throws `InvalidOperationException` at the first blocking problem and returns normally
        /// when output can proceed. The checks run in order: folder, device, per-sheet plot style,
        /// scheme resources, live documents, resumability, and per-sheet option resolution.
        /// </summary>
        private void ValidateWorkbenchOutput(BatchOutputOptions output, IList<WorkbenchSheet> sheets, string printer, string style)
        {
            if (output == null) throw new InvalidOperationException("请先选择输出文件夹。");
            // The device list is re-read only when some sheet's effective printer is missing.
            // AutoCAD's device and plot-style caches are refreshed once, and the list is read
            // again.
            var printers = PlotSettingsValidator.Current.GetPlotDeviceList()
                .Cast<string>().ToList();
            if (sheets.Any(sheet => !printers.Contains(EffectiveWorkbenchPrinter(sheet, printer), StringComparer.OrdinalIgnoreCase)))
            {
                PlotConfigManager.RefreshList(RefreshCode.RefreshDevicesList);
                using (var settings = new PlotSettings(true)) PlotSettingsValidator.Current.RefreshLists(settings);
                printers = PlotSettingsValidator.Current.GetPlotDeviceList().Cast<string>().ToList();
            }
            // Read after the possible refresh, so the style list reflects the same reload.
            var styles = PlotSettingsValidator.Current.GetPlotStyleSheetList().Cast<string>().ToList();
            // The scheme is captured for the current task, then its printer and style are replaced
            // with the ones chosen for this run before validating.
            var scheme = CapturePrintScheme(_taskName);
            scheme.Printer = printer;
            scheme.PlotStyle = style;
            var issues = PrintSchemeStore.ValidateResources(scheme, printers, styles);
            // Per-sheet device failures are thrown before the scheme issues, so a message naming a
            // specific drawing number wins.
            foreach (var sheet in sheets)
                if (!printers.Contains(EffectiveWorkbenchPrinter(sheet, printer), StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException("图纸 " + sheet.Frame.DrawingNo + " 的打印设备不可用：" + EffectiveWorkbenchPrinter(sheet, printer));
            // Only sheets with an explicit frame plot style are checked; a blank style is left to
            // output resolution.
            foreach (var sheet in sheets.Where(s => !string.IsNullOrWhiteSpace(s.Frame.PlotStyle)))
                if (!styles.Contains(sheet.Frame.PlotStyle, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidOperationException("图纸 " + sheet.Frame.DrawingNo + " 缺少指定打印样式：" + sheet.Frame.PlotStyle);
            if (issues.Count > 0) throw new InvalidOperationException(string.Join("\n", issues.Select(x => x.Message)));
            // Checked once for each distinct source that reads the current document.
            foreach (var source in sheets.Select(s => s.Source).Distinct().Where(s => s.State.ReadCurrentDocument))
                RequireLiveWorkbenchDocument(source);
            // Trims the captured task to the sources of these sheets, so validation ignores
            // sources that are not being output. Only issues marked BlocksResume stop the run.
            var task = CaptureWorkbenchTask();
            var sourceIds = sheets.Select(sheet => sheet.Source.State.SourceGuid).ToList();
            task.Sources = task.Sources.Where(source => sourceIds.Contains(source.SourceGuid)).ToList();
            task.Sheets = task.Sheets.Where(sheet => sourceIds.Contains(sheet.SourceGuid)).ToList();
            task.SelectedAreas = task.SelectedAreas.Where(area => sourceIds.Contains(area.SourceGuid)).ToList();
            var resumeIssues = PrintTaskStore.ValidateForResume(task, _taskId);
            if (resumeIssues.Any(i => i.BlocksResume))
                throw new InvalidOperationException(string.Join("\n", resumeIssues.Where(i => i.BlocksResume).Select(i => i.Message)));
            // Resolves the options for every sheet with the third argument true; an exception here
            // aborts the run like any other check.
            foreach (var sheet in sheets) output.ResolveFor(sheet.Frame, style, true);
        }

        /// <summary>
        /// Rendered files go to the preview temp folder while `_workbenchRenderRoot` is set, and to
        /// `TaskDirectory` otherwise.
        /// </summary>
        private string WorkbenchRenderRoot
        {
            get { return _workbenchRenderRoot ?? TaskDirectory; }
        }

        /// <summary>
        /// Updates the progress bar and summary text; it does nothing when no progress bar exists.
        /// `preparing` switches the bar to marquee style.
        /// </summary>
        private void ShowOutputStage(string stage, bool preparing = false)
        {
            if (_outputProgress == null) return;
            _outputProgress.Style = preparing ? WinForms::ProgressBarStyle.Marquee : WinForms::ProgressBarStyle.Continuous;
            // The maximum is total + 1 and at least 1, so the bar only fills when the submit path
            // sets Value to Maximum. With 5 sheets and all 5 done, the bar shows 5 of 6.
            _outputProgress.Maximum = Math.Max(1, _outputTotal + 1);
            _outputProgress.Value = Math.Min(_outputProgress.Maximum, _outputCompleted);
            // During an automatic folder run, the text starts with the file index. The sheet count
            // is capped at the total, and seconds are rounded to whole numbers.
            _taskSummary.Text = (_automaticFolderActive
                ? "文件 " + _automaticFolderIndex + "/" + _automaticFolderTotal + " · "
                : "") + stage +
                " · 已处理 " + Math.Min(_outputCompleted, _outputTotal) + "/" + _outputTotal + " 张 · " +
                _outputClock.Elapsed.TotalSeconds.ToString("0") + " 秒";
            // Forces an immediate repaint, because this is called from the UI thread in the middle
            // of long work.
            _taskSummary.Refresh();
            _outputProgress.Refresh();
        }

        /// <summary>
        /// Submits DWG output source by source. It first checks unique names, a printer, PDF
        /// passwords and a destination folder for each source.
        /// </summary>
        private async void OnWorkbenchSubmit(object sender, EventArgs e)
        {
            if (_batchRunning) return;
            var currentSource = _workbenchSheets.Select(s => s.Source).FirstOrDefault(s => s.State.ReadCurrentDocument);
            var sources = _workbenchSheets.Select(s => s.Source).Distinct().ToList();
            // Duplicate normalized names collapse in the set. For example, two sources whose names
            // normalize to the same key give a set of 1 against a list of 2, and the submission
            // stops.
            var names = new HashSet<string>(sources.Select(s => NormalizedWorkbenchSheetKey(s.State.DisplayName)));
            if (names.Count != sources.Count)
            {
                WpfMessageBox.Show("多张 DWG 的名称必须不同。请先修改其中一个名称，不能直接保存。", "无法保存",
                    WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);
                return;
            }
            var sheets = OrdinaryWorkbenchDrawingSelected("\n\nDWG 只能输出普通绘图框；纸张套布局或图纸集请到 PDF 输出。");
            if (sheets.Count == 0) return;
            var printer = SelectedPrinter();
            if (string.IsNullOrWhiteSpace(printer))
            {
                WpfMessageBox.Show("当前任务没有打印设备。", "无法保存", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                return;
            }
            var style = SelectedPlotStyle();
            // A false result aborts the whole submission before any folder is chosen.
            if (!ConfirmWorkbenchPdfPasswords(sheets, printer, style)) return;
            var destinations = new List<WorkbenchSubmissionDestination>();
            // Builds one destination per source, in parallel with `sources`. A source with a
            // selected sheet uses `TaskDirectory`. Otherwise, a single-source automatic run uses
            // the current document's folder; next comes the source's last output folder if it
            // still exists; and last of all the user is asked. Cancelling any prompt aborts
            // everything.
            for (int i = 0; i < sources.Count; i++)
            {
                var directory = _workbenchSheets.Any(s => s.Source == sources[i] && s.State.Selected) ? TaskDirectory : null;
                if (directory == null && sources.Count == 1 && _automaticFolderActive)
                    directory = Path.GetDirectoryName(_documents[_workbenchDocumentIndex].Path);
                if (directory == null && !string.IsNullOrWhiteSpace(sources[i].State.LastOutputDirectory) &&
                    Directory.Exists(sources[i].State.LastOutputDirectory))
                    directory = sources[i].State.LastOutputDirectory;
                if (directory == null)
                {
                    var result = WpfMessageBox.Show("为“" + sources[i].State.DisplayName + "”选择 DWG 保存文件夹。", WorkbenchProductTheme.ProductName,
                        WpfMessageBoxButton.OKCancel, WpfMessageBoxImage.Question);
                    if (result != WpfMessageBoxResult.OK) return;
                    using (var dialog = new WinForms::FolderBrowserDialog())
                    {
                        dialog.Description = "选择此 DWG 的输出文件夹";
                        dialog.ShowNewFolderButton = true;
                        if (dialog.ShowDialog() != WinForms::DialogResult.OK) return;
                        directory = dialog.SelectedPath;
                    }
                }
                destinations.Add(new WorkbenchSubmissionDestination { Directory = directory });
            }
            // Lists each source that owns a submitted sheet once, in ascending source order, so
            // sources are written in workbench order.
            var sourceIndexes = sheets.Select(s => sources.IndexOf(s.Source))
                .Distinct().OrderBy(i => i).ToList();
            // Only an OK result continues; any other dialog result returns silently.
            var dialogResult = ShowWorkbenchDwgDestinationList(sources, sourceIndexes, destinations);
            if (dialogResult == WinForms::DialogResult.Cancel) return;
            if (dialogResult != WinForms::DialogResult.OK) return;
            int okCount = 0;
            // Sources are submitted one after another, each awaited. A source with no selected
            // sheets falls back to all of its sheets. One failure does not stop the remaining
            // sources.
            foreach (var sourceIndex in sourceIndexes)
            {
                var source = sources[sourceIndex];
                var selected = _workbenchSheets.Where(s => s.Source == source && s.State.Selected).ToList();
                if (selected.Count == 0) selected.AddRange(_workbenchSheets.Where(s => s.Source == source));
                if (await SubmitWorkbenchSource(source, selected, printer, style, "DWG", MakeDwgTask,
                    ValidateDwgTask, destinations[sourceIndex])) okCount++;
            }
            // `okCount` counts the sources whose `SubmitWorkbenchSource` returned true.
            Log("DWG 任务完成：" + okCount + "/" + sourceIndexes.Count + " 个原图已保存");
        }

        /// <summary>
        /// Renders the selected printable sheets into a temporary folder and shows them in a modal
        /// preview window.
        /// </summary>
        private async void OnWorkbenchPreview(object sender, EventArgs e)
        {
            if (_batchRunning) return;
            var sheets = PrintableWorkbenchSelected();
            if (sheets.Count == 0) return;
            var printer = SelectedPrinter();
            if (string.IsNullOrWhiteSpace(printer))
            {
                WpfMessageBox.Show("当前任务没有打印设备。", "预览失败", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                return;
            }
            var style = SelectedPlotStyle();
            if (!ConfirmWorkbenchPdfPasswords(sheets, printer, style)) return;
            // Stays null unless the window was created. The `finally` uses it to choose between
            // handing files to recovery and deleting the temp folder.
            WorkbenchPreviewWindow window = null;
            _batchRunning = true;
            _outputCompleted = 0;
            _outputTotal = sheets.Count;
            _outputClock.Restart();
            ShowOutputStage("正在生成预览", true);
            try
            {
                var taskOutput = await Task.Run(() => PrintSchemeStore.Load().Output);
                ValidateWorkbenchOutput(taskOutput, sheets, printer, style);
                // A fresh GUID-named folder under the temp path keeps previews from different runs
                // apart. `WorkbenchRenderRoot` resolves to it until the `finally` clears it.
                _workbenchRenderRoot = Path.Combine(Path.GetTempPath(), "CadBatchPrint-Preview-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(_workbenchRenderRoot);
                // Runs the session on the thread pool in preview-only mode. Each page render
                // blocks on `RenderWorkbenchPage` with `.Wait()`. Progress is marshalled back to
                // the UI thread through Invoke, because `ShowOutputStage` touches controls.
                await Task.Run(() => PlotOutputSession.Resume(new PlotOutputSessionInput
                {
                    Sheets = sheets.Select(s => new PlotOutputSheetInput { Sheet = s.Frame, ResourceId = WorkbenchSheetIdentity(s, taskOutput, printer, style) }).ToList(),
                    Printer = printer,
                    PlotStyle = style,
                    Options = taskOutput,
                    OutputDirectory = WorkbenchRenderRoot,
                    PreviewOnly = true,
                    SessionPath = Path.Combine(TaskDirectory, "output-session.json")
                }, (index, file, name, done) => RenderWorkbenchPage(sheets[index], taskOutput, printer, style, true).Wait(),
                    index => { Invoke((Action)(() => { _outputCompleted = index; ShowOutputStage("正在生成预览"); })); }));
                // Marks all sheets processed once the session returns without throwing.
                _outputCompleted = sheets.Count;
                Log("预览生成完成：" + sheets.Count + " 张；" + _outputClock.Elapsed.TotalSeconds.ToString("0") + " 秒");
                window = new WorkbenchPreviewWindow(sheets);
                window.ShowDialog();
            }
            catch (Exception ex)
            {
                Log("预览生成失败：" + ex.Message);
                WpfMessageBox.Show(ex.Message, "预览失败", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
            }
            finally
            {
                _batchRunning = false;
                // When the window opened, the temporary files that still exist are attached to
                // session recovery under `TaskDirectory`. When it never opened, the temp folder is
                // handed to `WorkbenchPapr.TryCleanup`.
                if (window != null)
                {
                    var locations = window.TemporaryFiles.Where(File.Exists)
                        .Select(file => new WorkbenchOutputLocation { FilePath = file });
                    _ResultModel.AttachSessionRecovery(locations, TaskDirectory);
                }
                else if (_workbenchRenderRoot != null)
                {
                    WorkbenchPapr.TryCleanup(_workbenchRenderRoot);
                }
                // Cleared after use, so later renders go back to `TaskDirectory`.
                _workbenchRenderRoot = null;
                _outputProgress.Style = WinForms::ProgressBarStyle.Continuous;
                UpdateSheetInspector();
            }
        }

        /// <summary>
        /// Writes one source's sheets through the given create and validate delegates. It returns
        /// true only when the whole pipeline succeeds. Failures are reported to the user and turn
        /// into false instead of exceptions.
        /// </summary>
        private async Task<bool> SubmitWorkbenchSource(WorkbenchSource currentSource, List<WorkbenchSheet> sheets,
            string printer, string style, string suffix, CreateTask createTask, ValidateTask validateTask,
            WorkbenchSubmissionDestination destination)
        {
            // A null destination counts as not automatic. In automatic mode, file-naming values
            // are filled from the current document's project name.
            var automatic = destination?.AutomaticFolder == true;
            if (automatic)
            {
                var resolver = new PlotFileNameResolver(_taskDefinition.FileNaming, DateTime.Now, true);
                bool changed = false;
                SetByNames(resolver.ValuesFor(_documents[_workbenchDocumentIndex].Source.ProjectName), null, ref changed);
            }
            var workbenchSources = _workbenchSheets.Select(s => s.Source).Distinct().ToList();
            if (currentSource != null && !RequireLiveWorkbenchDocument(currentSource)) return false;
            // Asks about each modified source; automatic runs always answer Yes. Cancel returns
            // false before any state is set. No restores the content captured in the task.
            foreach (var source in workbenchSources.Where(s => s.State.Modified))
            {
                var result = automatic ? WpfMessageBoxResult.Yes : WpfMessageBox.Show("“" + source.State.DisplayName + "”已经修改，按任务使用当前内容吗？\n\n选择“否”会恢复已加入任务的内容；任务快照之后的新改动会被丢弃。",
                    WorkbenchProductTheme.ProductName, WpfMessageBoxButton.YesNoCancel, WpfMessageBoxImage.Question);
                if (result == WpfMessageBoxResult.Cancel) return false;
                if (result == WpfMessageBoxResult.No) RestoreWorkbenchTaskSource(source);
            }

            // From here on, the `finally` clears the flag and applies the success or failure
            // bookkeeping.
            _batchRunning = true;
            var outputSucceeded = false;
            try
            {
                if (currentSource != null)
                {
                    FlushWorkbenchVisibility(currentSource);
                    await RenderRemovedWorkbenchPages(currentSource);
                }
                var taskOutput = await Task.Run(() => PrintSchemeStore.Load().Output);
                ValidateWorkbenchOutput(taskOutput, sheets, printer, style);
                _outputCompleted = 0;
                _outputTotal = sheets.Count;
                _outputClock.Restart();
                ShowOutputStage("正在整理图纸");
                // Only sheets from a live document are rendered in the session. The returned map
                // gives a resource identity per rendered sheet, which is passed to `createTask`.
                var resourceBySheet = await RenderWorkbenchSession(
                    sheets.Where(s => s.Source.State.ReadCurrentDocument).ToList(), taskOutput, printer, style);
                var savedSources = new List<WorkbenchSource>();
                WorkbenchCoordinateRewrite coordinateRewrite = null;
                // The destination is checked after rendering. Throwing inside the try routes the
                // failure through the normal catch and `finally`.
                if (destination == null ||
                    (string.IsNullOrWhiteSpace(destination.Directory) && !destination.AutomaticFolder))
                    throw new InvalidOperationException("请先选择输出文件夹。");
                var outputDirectory = destination.Directory;
                ShowOutputStage("正在保存 " + suffix);
                // `createTask` runs on the thread pool and reports progress through Invoke. It may
                // hand back a coordinate-rewrite delegate through its out parameter, captured in
                // the local.
                var items = await Task.Run(() => createTask(sheets, taskOutput, printer, style, outputDirectory,
                    resourceBySheet, (current, source) => { Invoke((Action)(() => { _outputCompleted = current; ShowOutputStage("正在保存 " + suffix + "：" + source); })); }, out coordinateRewrite));
                // Validation also fills `savedSources` with documents that need saving afterwards.
                await Task.Run(() => validateTask(items, sheets, taskOutput, printer, style, outputDirectory,
                    _taskDefinition.FileNaming.CollisionStrategy, savedSources));
                // The rewrite runs only when `createTask` supplied one; a non-null result is also
                // saved.
                if (coordinateRewrite != null)
                {
                    var rewrite = await Task.Run(() => coordinateRewrite(_taskDefinition.FileNaming.CollisionStrategy));
                    if (rewrite != null) savedSources.Add(rewrite);
                }
                _outputProgress.Style = WinForms::ProgressBarStyle.Continuous;
                _outputProgress.Value = _outputProgress.Maximum;
                // Saving happens in the command context, and only when some source needs it.
                if (savedSources.Count > 0)
                    RunWorkbenchSaveInCommandContext(() => SaveWorkbenchDocuments(savedSources));
                Log("任务完成：" + items.Count + "/" + sheets.Count + " 张 " + suffix + " 已保存，未修改原图");
                outputSucceeded = true;
                return true;
            }
            catch (Exception ex)
            {
                Log(suffix + " 保存失败：" + ex.Message);
                WpfMessageBox.Show("原图没有被重命名，输出也没有覆盖同名文件。\n详情：" + ex.Message,
                    suffix + " 输出未完成", WpfMessageBoxButton.OK, WpfMessageBoxImage.Warning);
                // After a DWG failure, the cleanup targets files with the .dwg extension that are
                // recorded in `_outputTargets` under the destination folder.
                if (suffix == "DWG") CleanupWorkbenchOutput(destination?.Directory, _outputTargets, ".dwg");
                return false;
            }
            finally
            {
                // On success: reports the output targets as completed, records the last output
                // when a task id exists, and marks the automatic-run file as completed. On
                // failure, only an automatic run's state is marked failed and completed.
                if (outputSucceeded)
                {
                    _ResultModel.Completed(_outputTargets.Select(file => new WorkbenchOutputLocation { FilePath = file }));
                    if (_taskId != null)
                        PrintTaskStore.UpdateLastOutput(_taskId, destination?.Directory, "Completed", suffix,
                            "完成 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    SetAutomaticRunFileStatus(destination, true, "Completed", suffix);
                }
                else if (destination?.AutomaticFolderState != null)
                {
                    SetAutomaticRunFileStatus(destination, false, "Failed", suffix);
                    CompleteAutomaticRunState((AutomaticRunSessionState)destination.AutomaticFolderState,
                        suffix, false);
                }
                // Always runs, including after the early `return true`, so the batch flag and the
                // live document's visibility are restored in every case.
                _batchRunning = false;
                if (currentSource != null) RestoreWorkbenchVisibilityMemory(currentSource);
                UpdateSheetInspector();
            }
        }

        /// <summary>
        /// Maps each SheetId to a resource identity, computed once per distinct combination of
        /// source, effective printer and resolved plot style. Three sheets from one source with the
        /// same printer and style share one identity, and the log reads 3 sheets, 1 combination. A
        /// repeated SheetId throws.
        /// </summary>
        private Dictionary<string, string> CaptureSessionResources(IEnumerable<WorkbenchSheet> sheets,
            BatchOutputOptions output, string printer, string style)
        {
            var identityBySource = new Dictionary<string, string>();
            var identityBySheet = new Dictionary<string, string>();
            foreach (var sheet in sheets)
            {
                var sheetPrinter = EffectiveWorkbenchPrinter(sheet, printer);
                // Serializing the three values as a JSON array gives an unambiguous dictionary
                // key.
                var key = JsonConvert.SerializeObject(new[] { sheet.Source.State.SourceGuid, sheetPrinter,
                    output.ResolveFor(sheet.Frame, style, true).PlotStyle });
                string identity;
                if (!identityBySource.TryGetValue(key, out identity))
                {
                    // Works on a copy, so setting `RepairFontsDuringPrint` for live-document
                    // sources never changes the shared task output options.
                    var options = CopyWorkbenchValue(output);
                    if (sheet.Source.State.ReadCurrentDocument)
                        options.RepairFontsDuringPrint = _automaticFolderActive;
                    identity = WorkbenchResourceIdentity(sheet, options, sheetPrinter, style);
                    identityBySource.Add(key, identity);
                }
                identityBySheet.Add(sheet.State.SheetId, identity);
            }
            Log("资源校验：" + identityBySheet.Count + " 张图，共 " + identityBySource.Count + " 种资源组合");
            return identityBySheet;
        }

        /// <summary>
        /// Queues the plot action on the command marshaler. Inside, the action runs under
        /// `PlotTimeAppearance` and is blocked on until it completes.
        /// </summary>
        private async Task RunWorkbenchPlotInCommandContext(Action plot)
        {
            await _commandMarshaler.SubmitAsync(delegate
            {
                PlotTimeAppearance.RunAsync(plot).Wait();
            });
        }

        /// <summary>
        /// Computes resource identities and then, in the command context, prepares one plot job per
        /// sheet into `_preparedPlotJobs`. When at least one job exists, it queues the session
        /// command on the active document. It returns the identity map.
        /// </summary>
        private async Task<Dictionary<string, string>> RenderWorkbenchSession(List<WorkbenchSheet> sheets,
            BatchOutputOptions taskOutput, string printer, string style)
        {
            var resourceBySheet = CaptureSessionResources(sheets, taskOutput, printer, style);
            await RunWorkbenchPlotInCommandContext(delegate
            {
                // `ContentStateId` uses the recorded task content id when the source has one and
                // otherwise the source GUID; it is null when the source is unknown. `Single`
                // requires exactly one job per sheet, and `ToDictionary` throws on a repeated
                // SheetId.
                _preparedPlotJobs = WorkbenchPlotPreparation.Prepare(sheets.Select(sheet => new PreparedPlotInput
                {
                    SheetId = sheet.State.SheetId,
                    Drawing = _consoleSource.State.DisplayName,
                    Sheet = sheet.Frame,
                    ResourceId = resourceBySheet[sheet.State.SheetId],
                    ContentStateId = _workbenchSources.TryGetValue(sheet.Source.State.SourceGuid, out var source)
                        ? _workbenchTaskContentIds.TryGetValue(source, out var contentId) ? contentId : source.State.SourceGuid
                        : null,
                    Items = new[] { new PlotOutputItem("临时输出", printer, style, taskOutput) }
                }), _taskId, TaskDirectory).ToDictionary(job => job.SheetId, job => job.Jobs.Single());
                // When every sheet was reused, no command is sent and the reuse log is skipped.
                if (_preparedPlotJobs.Count == 0) return;
                // The trailing space in the command string acts as Enter. The document is
                // activated, and the command is not echoed.
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.SendStringToExecute(
                    "CADBATCHPRINT_SESSION ", true, false, false);
                // The reused count is sheets minus prepared jobs, floored at 0. With 10 sheets and
                // 7 jobs, the log shows 3/10.
                Log("矢量 PDF 内容复用：" + Math.Max(0, sheets.Count - _preparedPlotJobs.Count) + "/" + sheets.Count + " 张");
            });
            return resourceBySheet;
        }

        /// <summary>
        /// Prepares a single sheet's plot job in the command context, replacing
        /// `_preparedPlotJobs`. It labels the item for preview or output and, after that work
        /// completes, returns what `WorkbenchPapr.FindProduced` finds under the current render
        /// root.
        /// </summary>
        private async Task<string> RenderWorkbenchPage(WorkbenchSheet sheet,
            BatchOutputOptions taskOutput, string printer, string style, bool preview)
        {
            await RunWorkbenchPlotInCommandContext(delegate
            {
                _preparedPlotJobs = WorkbenchPlotPreparation.Prepare(new[] { new PreparedPlotInput
                {
                    SheetId = sheet.State.SheetId,
                    Drawing = _consoleSource.State.DisplayName,
                    Sheet = sheet.Frame,
                    ResourceId = WorkbenchSheetIdentity(sheet, taskOutput, printer, style),
                    ContentStateId = _workbenchSources.TryGetValue(sheet.Source.State.SourceGuid, out var source)
                        ? _workbenchTaskContentIds.TryGetValue(source, out var contentId) ? contentId : source.State.SourceGuid
                        : null,
                    Items = new[] { new PlotOutputItem(preview ? "临时预览" : "临时输出", printer, style, taskOutput) }
                } }, _taskId, TaskDirectory).ToDictionary(job => job.SheetId, job => job.Jobs.Single());
            });
            return WorkbenchPapr.FindProduced(WorkbenchRenderRoot);
        }
    }
}
