/*
 * Adapts the batch-print workbench to the window size and drives folder-level review and automatic
 * printing runs. The responsive pass picks a narrow or wide arrangement from the scaled client
 * size. It swaps sidebar, header and button sets, re-docks the task-action panel and resizes grid
 * headers and rows. It then rebuilds the adaptive settings tables, but only when their stacked
 * state changes. Folder review walks _folderReviewPaths by _folderReviewIndex: each step opens or
 * reuses the drawing, clears review markers left in another drawing, rescans the source's sheets
 * when needed and shows the visual review. The automatic path runs RunWorkbenchPrintAsync under a
 * long-operation scope, then resets review state and reports the PDF count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Media;
using Autodesk.AutoCAD.ApplicationServices;
using CadBatchPrint.Core;
using DrawingColor = System.Drawing.Color;
using MediaColor = System.Windows.Media.Color;

namespace CadBatchPrint.UI;

public partial class BatchPrintForm : Form
{
    private void ApplyWorkbenchResponsiveLayout()
    {
        // _responsiveArranging is set for the whole pass and cleared in finally, so any call made
        // while this one runs, for example from a resize raised by the layout changes below,
        // returns at once.
        if (!_workbenchReady || _responsiveArranging || IsDisposed) return;
        _responsiveArranging = true;
        try
        {
            var scale = WorkbenchScale();
            // Thresholds scale with the display, e.g. at scale 1.5 the window is narrow below 1230
            // by 720, so a 1200-pixel-wide window gets the compact arrangement.
            var narrow = ClientSize.Width < 820 * scale || ClientSize.Height < 480 * scale;
            _workbenchNarrow = narrow;
            SuspendLayout();
            // The sidebar and the compact header are always in opposite states, so exactly one of
            // them shows.
            _workbenchSidebar.Visible = !narrow; _workbenchCompactHeader.Visible = narrow;
            _workbenchSidebar.Width = (int)(140 * scale);
            _workbenchCompactHeader.Padding = new Padding((int)(12), (int)(4), (int)(12), (int)(4));
            foreach (TabPage page in _tabs.TabPages) page.Padding = new Padding((int)(12));
            // WinForms docks controls by z-order, and this leaves _tabs frontmost, after the
            // compact header.
            _workbenchCompactHeader.BringToFront(); _tabs.BringToFront();
            foreach (var control in _wideSourceButtons) control.Visible = !narrow;
            // Compact button sets stay visible in both modes; only the wide sets are hidden when
            // narrow.
            foreach (var control in _compactSourceButtons) control.Visible = true;
            foreach (var control in _wideToolButtons) control.Visible = !narrow;
            foreach (var control in _compactToolButtons) control.Visible = true;
            // Also styles the problem filter, submit and cancel controls; anything that is not a
            // Button is skipped.
            foreach (var control in _wideSourceButtons.Concat(_compactSourceButtons).Concat(_wideToolButtons).Concat(_compactToolButtons).Concat(new[] { _problemFilter, _submitTask, _cancelTask }))
            {
                if (!(control is Button button)) continue;
                button.AutoSize = true; button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                // The minimum height is 32 or the font height plus 10, whichever is larger, e.g. a
                // 25-pixel font gives 35.
                button.MinimumSize = new System.Drawing.Size(0, Math.Max((int)(32), button.Font.Height + (int)(10)));
                button.Padding = new Padding((int)(9 * scale), (int)(2), (int)(9 * scale), (int)(2));
                button.Margin = new Padding((int)(0), (int)(0), (int)(7), (int)(4));
            }
            _taskSummary.Visible = true;
            // Assumes _taskSummary sits in a TableLayoutPanel whose other child is the actions
            // FlowLayoutPanel; First throws if no such sibling exists.
            var taskButtons = (TableLayoutPanel)_taskSummary.Parent;
            var actions = taskButtons.Controls.Cast<Control>().First(control => control != _taskSummary);
            // The actions panel is removed so it can be re-added at a different cell for the
            // current mode.
            taskButtons.SuspendLayout(); taskButtons.Controls.Remove(actions);
            if (narrow)
            {
                // Narrow: column 1 collapses to zero width, the summary spans both columns of row
                // 0, and the actions move to row 1 flowing right-to-left so the buttons line up at
                // the right edge.
                taskButtons.ColumnStyles[1].SizeType = SizeType.Absolute;
                taskButtons.ColumnStyles[1].Width = 0;
                taskButtons.SetColumnSpan(_taskSummary, 2);
                taskButtons.Controls.Add(actions, 0, 1); taskButtons.SetColumnSpan(actions, 2);
                ((FlowLayoutPanel)actions).FlowDirection = FlowDirection.RightToLeft;
            }
            else
            {
                // Wide: column 1 returns to AutoSize and the actions sit beside the summary in row
                // 0.
                taskButtons.ColumnStyles[1].SizeType = SizeType.AutoSize; taskButtons.SetColumnSpan(_taskSummary, 1);
                taskButtons.Controls.Add(actions, 1, 0); taskButtons.SetColumnSpan(actions, 1);
                ((FlowLayoutPanel)actions).FlowDirection = FlowDirection.LeftToRight;
            }
            taskButtons.Padding = new Padding(0, (int)(5), 0, 0);
            taskButtons.ResumeLayout(true);
            _settingsNavigation.Visible = !narrow;
            _settingsPicker.Visible = narrow;
            _workbenchInspectorToggle.Text = _showWorkbenchInspector ? "收起单张设置" : "单张设置";
            // The inspector and its toggle are hidden in both modes, so the grid takes column 0 at
            // 100 and column 1 is given zero width.
            _sheetGrid.Visible = true;
            _workbenchInspectorToggle.Visible = false;
            _workbenchInspector.Visible = false;
            // The grid keeps a 10×scale right margin only in the wide layout.
            _workbenchLayout.ColumnStyles[0].Width = 100f; _workbenchLayout.ColumnStyles[1].Width = 0f; _sheetGrid.Margin = new Padding((int)(0), (int)(0), (int)(narrow ? 0 : (int)(10 * scale)), (int)(0));
            _sheetGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            // Headers are at least 28 pixels tall and grow with scale, e.g. 35 at 1.25.
            _sheetGrid.ColumnHeadersHeight = Math.Max((int)(28), (int)(28 * scale));
            _sheetGrid.DefaultCellStyle.Font = _sheetGrid.Font;
            // A new bold header font is only created when the sizes differ, so a repeat pass with
            // matching sizes keeps the existing font.
            if (_sheetGrid.ColumnHeadersDefaultCellStyle.Font.Size != _sheetGrid.Font.Size)
                _sheetGrid.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font(_sheetGrid.Font, System.Drawing.FontStyle.Bold);
            _sheetGrid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            // The print column fits its header text plus header padding plus 12×scale, e.g. text
            // 30, padding 4, scale 1 gives 46.
            _sheetGrid.Columns["print"].MinimumWidth = System.Windows.Forms.TextRenderer.MeasureText("出图", _sheetGrid.ColumnHeadersDefaultCellStyle.Font).Width + _sheetGrid.ColumnHeadersDefaultCellStyle.Padding.Horizontal + (int)(12 * scale);
            _sheetGrid.Columns["print"].Width = _sheetGrid.Columns["print"].MinimumWidth;
            // Row height is 30 scaled but never below 30, e.g. 37 at scale 1.25.
            var rowHeight = Math.Max(30, (int)(30 * scale));
            _sheetGrid.RowTemplate.Height = rowHeight;
            // RowTemplate only affects rows added later, so existing rows are resized here; rows
            // already at the height are left alone.
            foreach (DataGridViewRow row in _sheetGrid.Rows)
                if (row.Height != rowHeight) row.Height = rowHeight;
            _gridFiles.DefaultCellStyle.Font = _gridFiles.Font;
            if (_gridFiles.ColumnHeadersDefaultCellStyle.Font.Size != _gridFiles.Font.Size)
                _gridFiles.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font(_gridFiles.Font, System.Drawing.FontStyle.Bold);
            _gridFiles.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            _gridFiles.ColumnHeadersHeight = Math.Max(28, (int)(28 * scale)); _gridFiles.RowTemplate.Height = rowHeight;
            foreach (DataGridViewRow row in _gridFiles.Rows) if (row.Height != rowHeight) row.Height = rowHeight;
            // The narrow flag doubles as the stacked flag for the settings tables.
            ReflowWorkbenchSettings(narrow, scale);
            UpdateWorkbenchNavigation(); _workbenchPagePicker.Refresh();
        }
        finally { ResumeLayout(true); _responsiveArranging = false; }
    }

    /// <summary>
    /// _settingsStacked remembers the last arrangement, so tables are only rebuilt when the mode
    /// actually flips, not on every resize.
    /// </summary>
    private void ReflowWorkbenchSettings(bool stacked, float scale)
    {
        if (_settingsStacked == stacked) return;
        _settingsStacked = stacked;
        foreach (var pair in _adaptiveSettingRows)
        {
            var parent = pair.Key;
            parent.SuspendLayout();
            // Every child is cleared and re-added from _adaptiveSettingRows, so a control in one
            // of these tables that is not listed there drops out of the table.
            parent.Controls.Clear(); parent.RowStyles.Clear(); parent.ColumnStyles.Clear();
            parent.RowCount = 0; parent.ColumnCount = stacked ? 1 : 2;
            // Side-by-side mode uses a fixed caption column of 145×scale (e.g. 217 at 1.5) and
            // gives the value column the rest.
            if (!stacked) parent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145 * scale));
            parent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (var row in pair.Value)
            {
                // Notes get a row of their own spanning every column in either mode.
                if (row.IsNote)
                {
                    // The helper resets the span to 1, so the span set on the next line must come
                    // after it.
                    AddResponsiveSettingCell(parent, row.Value, 0);
                    parent.SetColumnSpan(row.Value, stacked ? 1 : 2);
                }
                else if (stacked)
                {
                    // Stacked captions go on their own row above the value; empty captions are
                    // skipped so no blank row appears.
                    if (!string.IsNullOrEmpty(row.Caption.Text))
                    {
                        row.Caption.Margin = new Padding(0, (int)(8), 0, 0);
                        AddResponsiveSettingCell(parent, row.Caption, 0);
                    }
                    AddResponsiveSettingCell(parent, row.Value, 0);
                }
                else
                {
                    // In the two-column layout, caption and value share one new AutoSize row.
                    row.Caption.Margin = new Padding(0, (int)(10), (int)(10), (int)(8));
                    // RowCount++ yields the old count, which is the index of the row being
                    // appended.
                    int physical = parent.RowCount++;
                    parent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    parent.Controls.Add(row.Caption, 0, physical); parent.Controls.Add(row.Value, 1, physical); parent.SetColumnSpan(row.Value, 1);
                }
            }
            parent.ResumeLayout(true);
        }
    }

    /// <summary>
    /// Appends one AutoSize row and places the control in it with a span of 1; callers needing a
    /// wider span set it afterwards.
    /// </summary>
    private static void AddResponsiveSettingCell(TableLayoutPanel parent, Control value, int column)
    {
        int row = parent.RowCount++;
        parent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        parent.Controls.Add(value, column, row);
        parent.SetColumnSpan(value, 1);
    }

    /// <summary>
    /// Binds one update closure to the parent's resize and layout events and the control's font
    /// change. All of them share the updating flag, so the handler's own size changes cannot
    /// recurse into it.
    /// </summary>
    private static void ConstrainWorkbenchControl(Control parent, Control control)
    {
        // Reentrancy guard: OnSizeChanged/OnLayout update MaximumSize/AutoSize,
        // which re-lays out parent and reruns this handler.
        var updating = false;
        EventHandler update = (s, e) =>
        {
            // Skips work once either control is disposed or the control has moved to another
            // parent.
            if (updating || parent.IsDisposed || control.IsDisposed || control.Parent != parent) return;
            // Does nothing until the owning form is a BatchPrintForm whose workbench is ready.
            if (parent.FindForm() is not BatchPrintForm { _workbenchReady: true }) return;
            updating = true;
            try
            {
                // By default the available width is the parent's client width minus its padding
                // and the control's margins.
                var available = parent.ClientSize.Width - parent.Padding.Horizontal - control.Margin.Horizontal;
                if (parent is TableLayoutPanel table && table.ColumnCount > 1)
                {
                    var start = table.GetColumn(control);
                    var span = table.GetColumnSpan(control);
                    var widths = table.GetColumnWidths();
                    // In a multi-column table the width is the sum of the spanned columns instead,
                    // e.g. columns of 218 and 400, control in column 1 with margin 6, gives 394.
                    if (start >= 0 && start + span <= widths.Length)
                        available = widths.Skip(start).Take(span).Sum() - control.Margin.Horizontal;
                }
                // A floor of 40 keeps controls usable when the parent is tiny or not yet laid out.
                available = Math.Max(40, available);
                if (control is Label || control is CheckBox || control is RadioButton)
                {
                    // Cap width and AutoSize: two lines at right edge stay whole.
                    control.MaximumSize = new System.Drawing.Size(available, 0); control.AutoSize = true;
                }
                else if (control is ComboBox || control is TextBox || control is NumericUpDown)
                {
                    // Input controls get a minimum height of font height plus 16, or their
                    // preferred height if that is larger.
                    control.MinimumSize = new System.Drawing.Size(0, Math.Max(control.Font.Height + (int)(16), control.PreferredSize.Height));
                    // Combo rows in tables are pinned to an absolute height, e.g. control height
                    // 24, font 17, margin 6 gives max(24, 33) + 6 = 39.
                    if (control is ComboBox && parent is TableLayoutPanel comboTable)
                    {
                        var physical = comboTable.GetRow(control);
                        if (physical >= 0 && physical < comboTable.RowStyles.Count)
                        {
                            var height = Math.Max(control.Height, control.Font.Height + (int)(16)) + control.Margin.Vertical;
                            comboTable.RowStyles[physical].SizeType = SizeType.Absolute; comboTable.RowStyles[physical].Height = height;
                        }
                    }
                    // Only flow panels shrink an over-wide input; table cells size it through
                    // their columns.
                    if (parent is FlowLayoutPanel && control.Width > available) control.Width = available;
                }
                else if (control is Button)
                {
                    // Buttons grow with their text up to the available width and are at least 32
                    // or font height plus 12 tall.
                    control.AutoSize = true; control.MaximumSize = new System.Drawing.Size(available, 0); control.MinimumSize = new System.Drawing.Size(0, Math.Max(32, control.Font.Height + (int)(12)));
                }
            }
            finally { updating = false; }
        };
        // The final call applies the constraints once right away, without waiting for a resize.
        parent.SizeChanged += update; parent.Layout += (s, e) => update(s, e); control.FontChanged += update; update(null, EventArgs.Empty);
    }

    /// <summary>
    /// As an async void handler, it catches failures itself. After the run it always resets folder
    /// review state, saves, switches to tab 1 and shows the summary.
    /// </summary>
    private async void StartAutomaticFolderPrint()
    {
        // Demo builds don't keep a long-lived batch window open: run the whole
        // folder automatically, then report the outcome.
        try { await RunAutomaticFolderPrint(); }
        catch (Exception ex) { Log("自动打印出错：" + ex.Message); }
        _folderReviewActive = false;
        _folderReviewSource = null;
        RefreshWorkbench();
        SaveWorkbenchTaskQuietly();
        _tabs.SelectedIndex = 1;
        // The PDF total counts the output files recorded on every source in the list.
        var pdf = _workbenchSources.Sum(s => s.State.OutputFiles.Count);
        MessageBox.Show(this, "自动打印完成：处理 " + _workbenchSources.Count + " 个文件，生成 " + pdf + " 个 PDF（单张打印已关闭）。\n实体打印请核对打印机出纸。", "逐文件打印", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>Selecting automatic mode resumes a folder batch that this review
    /// window started. The currently open file is already completed and is
    /// skipped by its processed-state check, so the queue continues safely.</summary>
    private void SelectAutomaticFolderMode()
    {
        _resumeFolderAutomatically = true;
        _folderReviewActive = false;
        _folderReviewSource = null;
        // The pattern match also covers a null review window.
        if (_visualReview is { IsDisposed: false }) _visualReview.Close();
    }

    /// <summary>Unattended folder batch: for each queued source open it (live
    /// DWGs keep the user's unsaved work; files open read-only), scan pages in
    /// the background exactly as PrintOne does (same classifier, page gate,
    /// auto-export), then export every checked page straight to PDF. Multi-page
    /// sheets merge into one PDF. Existing PDFs are left untouched (skipped),
    /// and a finished file's tab is closed again unless he had it open before.</summary>
    private async System.Threading.Tasks.Task RunAutomaticFolderPrint()
    {
        // Returning here still lets StartAutomaticFolderPrint run its reset and summary steps.
        if (_workbenchSources.Count == 0)
        {
            MessageBox.Show(this, "请先添加需要打印的文件或文件夹。", "打印");
            return;
        }
        if (!EnsureFeature("cad.batch", "逐文件核对打印")) return;
        BatchResult result;
        try
        {
            // The progress budget is 5 units per source plus 10, e.g. 4 sources give 30; the scope
            // is disposed even if the run throws.
            using (LongOperationScope("正在自动打印", _workbenchSources.Count * 5 + 10))
                result = await RunWorkbenchPrintAsync();
        }
        catch (System.Exception ex)
        {
            // The error is logged and swallowed here, so the caller's catch does not see it.
            Log("自动打印出错：" + ex.Message);
            return;
        }
        Log($"自动打印完成：{result.PdfCount} 个 PDF。");
    }

    /// <summary>
    /// NoInlining keeps this method a separate JIT unit, so its AutoCAD calls are not compiled into
    /// its callers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Autodesk.AutoCAD.ApplicationServices.Document OpenAutomaticFolderDocument(string path)
    {
        // The previous dialog settings are captured first so the finally block can restore them
        // even when Open throws.
        var oldFileDia = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("FILEDIA");
        var oldCmdDia = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDDIA");
        try
        {
            // Folder queues are unattended. FILEDIA=0 also suppresses AutoCAD's
            // modal "locked by" prompt for read-only/normal opens, CMDDIA=0 the
            // DWGCHECK/recovery dialogs for damaged drawings.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("FILEDIA", 0);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CMDDIA", 0);
            // The final argument opens the drawing read-only.
            return Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, path, true);
        }
        finally
        {
            // Restored in finally so a failed open does not leave dialogs suppressed for the user.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("FILEDIA", oldFileDia);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.SetSystemVariable("CMDDIA", oldCmdDia);
        }
    }

    /// <summary>
    /// NoInlining keeps these AutoCAD calls out of the calling method's compiled body.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void CloseAutomaticFolderDocument(Autodesk.AutoCAD.ApplicationServices.Document document)
    {
        // Automatic folder jobs open read-only. Close those helper tabs without
        // ever turning the inspection process into a user save prompt.
        Autodesk.AutoCAD.ApplicationServices.DocumentExtension.CloseAndDiscard(document);
    }

    /// <summary>
    /// Writes a CSV with a header row and one line per source. Output files and warnings are each
    /// joined with a full-width semicolon into one field, and every field passes through
    /// WorkbenchCsv before the comma join.
    /// </summary>
    private static void WriteAutomaticFolderReport(string path, IEnumerable<WorkbenchSource> sources)
    {
        var lines = new List<string> { "原图,状态,PDF,提示" };
        lines.AddRange(sources.Select(source => string.Join(",", new[]
        {
            source.State.OriginalPath, source.State.Status,
            string.Join("；", source.State.OutputFiles), string.Join("；", source.State.Warnings)
        }.Select(WorkbenchCsv))));
        AtomicSettingsFile.WriteText(path, string.Join(Environment.NewLine, lines));
    }

    private void RepairWorkbenchOutputFonts(
        Autodesk.AutoCAD.DatabaseServices.Database database,
        WorkbenchSource source,
        BatchOutputOptions output)
    {
        // Font repair uses the batch's preferred SHX and big font settings.
        var report = FontSubstitutionService.RepairMissingFontsForBatch(
            database, output.PreferredShxFont, output.PreferredBigFont);
        // A clean report, with no substitutions, no question-mark text, no candidates and no
        // failures, adds no warning and no log line.
        if (report.Items.Count == 0
            && report.LiteralQuestionTextCount == 0
            && report.IsolatedQuestionCandidateTextCount == 0
            && report.FailedCount == 0) return;
        var message = report.ToDisplayText(30);
        // Repeat runs do not duplicate the same warning text, though each run still logs it.
        if (!source.State.Warnings.Contains(message)) source.State.Warnings.Add(message);
        Log(source.State.DisplayName + " · 自动字体替换：" + message);
    }

    /// <summary>Review the folder in place instead of hiding each source DWG.
    /// Every finished/submitted file is skipped; the active DWG is activated and
    /// Form.Show creates a selectable window without starting the modal dialog.</summary>
    private void StartFolderReview(WorkbenchSource onlySource = null)
    {
        // Refuses while a batch is running or when the batch feature is unavailable.
        if (_batchRunning || !EnsureFeature("cad.batch", "逐文件核对打印")) return;
        // A second call during an active review resumes at the current index instead of rebuilding
        // the list.
        if (_folderReviewActive) { ReviewNextFolderFile(); return; }
        // With onlySource, only that source is queued whatever its status; otherwise every source
        // not finished or submitted is queued.
        _folderReviewPaths = _workbenchSources
            .Where(s => onlySource is not null ? s == onlySource : s.State.Status is not "完成" and not "已提交")
            .Select(s => s.State.OriginalPath).ToList();
        // The same prompt shows for an empty list and for a list where every file is already done.
        if (_folderReviewPaths.Count == 0)
        {
            MessageBox.Show(this, "请先添加需要打印的文件或文件夹。", "文件列表");
            return;
        }
        // A fresh review starts at index 0 and cancels any pending automatic resume.
        _resumeFolderAutomatically = false;
        _folderReviewIndex = 0; _folderReviewActive = true; _folderReviewSource = null;
        _tabs.SelectedIndex = 0;
        RefreshWorkbenchSources(); RefreshSheetGrid();
        ReviewNextFolderFile();
    }

    /// <summary>
    /// On success the index is left unchanged here; within this method it only advances when the
    /// user skips a failed file.
    /// </summary>
    private void ReviewNextFolderFile()
    {
        if (!_folderReviewActive || _batchRunning) return;
        // Past the last path the review ends, the results tab opens and a completion message
        // shows.
        if (_folderReviewIndex >= _folderReviewPaths.Count)
        {
            _folderReviewActive = false; _folderReviewSource = null;
            RefreshWorkbench(); _tabs.SelectedIndex = 1;
            MessageBox.Show(this, "文件列表已处理完毕，请查看每个文件的结果。实体打印请核对打印机出纸。", "逐文件打印");
            return;
        }
        try
        {
            var path = _folderReviewPaths[_folderReviewIndex];
            // Paths match case-insensitively; a removed source throws and lands in the catch, like
            // a scan failure.
            var source = _workbenchSources.FirstOrDefault(s => string.Equals(s.State.OriginalPath, path, StringComparison.OrdinalIgnoreCase)) ?? throw new InvalidOperationException("待核对文件已被移除，请暂停后重新开始。");
            _folderReviewSource = source; _workbenchListSource = source; _onlyProblems = false;
            RefreshWorkbenchSources(); RefreshSheetGrid();
            // A drawing already open under that name is reused; otherwise it is opened writable,
            // unlike the automatic path's read-only open.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Cast<Document>().FirstOrDefault(d => string.Equals(d.Name, path, StringComparison.OrdinalIgnoreCase))
                ?? Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, path, false);
            ActivateReviewDocument(doc);
            // Rescans when the scan was deferred, when the sheets did not come from the live
            // drawing, or when the source was bound to a different document instance.
            if (source.State.DeferredScan || !source.State.ReadCurrentDocument || source.LiveDocument != doc)
            {
                source.LiveDocument = doc; source.State.ReadCurrentDocument = true; source.State.SessionOnly = true; source.State.SessionId = _taskId;
                // Old sheets are captured before scanning so per-sheet choices can carry over to
                // the new scan.
                var oldSheets = _workbenchSheets.Where(sheet => sheet.Source == source).ToList();
                source.State.Status = "正在扫描"; RefreshWorkbenchSources();
                var newSheets = ScanWorkbenchSource(source);
                foreach (var sheet in newSheets)
                {
                    // A new sheet matches an old one only if both frame corners and the layout
                    // name (case-insensitive) agree; unmatched sheets keep scan defaults.
                    var old = oldSheets.FirstOrDefault(item => item.Frame.Bounds.MinPoint.IsEqualTo(sheet.Frame.Bounds.MinPoint)
                        && item.Frame.Bounds.MaxPoint.IsEqualTo(sheet.Frame.Bounds.MaxPoint)
                        && string.Equals(item.Frame.LayoutName, sheet.Frame.LayoutName, StringComparison.OrdinalIgnoreCase));
                    if (old is null) continue;
                    // Adopting the old state object carries over selection, printer and output
                    // overrides.
                    sheet.State = old.State; sheet.State.Selected = old.State.Selected; sheet.State.Printer = old.State.Printer;
                    sheet.Frame.OutputOverride = old.Frame.OutputOverride; sheet.State.OutputOverride = old.Frame.OutputOverride; sheet.Frame.PlotStyle = old.Frame.PlotStyle;
                }
                // The source's sheets are replaced as a whole, so sheets that vanished from the
                // drawing disappear from the grid.
                _workbenchSheets.RemoveAll(sheet => sheet.Source == source);
                _workbenchSheets.AddRange(newSheets);
                source.State.DeferredScan = false;
            }
            _folderReviewSource = source; source.State.Status = "待核对"; _onlyProblems = false;
            RefreshWorkbench(); SaveWorkbenchTaskQuietly();
            ShowWorkbenchVisualReview(doc, source, true);
        }
        catch (Exception ex)
        {
            // Marking the source deferred makes the next attempt pass the rescan check at 347.
            var source = _workbenchSources.FirstOrDefault(item => string.Equals(item.State.OriginalPath, _folderReviewPaths[_folderReviewIndex], StringComparison.OrdinalIgnoreCase));
            if (source is not null) { source.State.Status = "扫描失败"; source.State.DeferredScan = true; }
            RefreshWorkbenchSources(); SaveWorkbenchTaskQuietly();
            var retry = MessageBox.Show(this, ex.Message + "\n重试当前文件，或取消以跳过此文件。", "扫描失败", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
            // Retry keeps the index on the same file; Cancel marks it skipped and moves on.
            if (retry == DialogResult.Cancel)
            {
                if (source is not null) source.State.Status = "已跳过";
                _folderReviewIndex++; _folderReviewSource = null;
            }
            // BeginInvoke runs the next step after the current message finishes instead of
            // recursing inside this handler.
            BeginInvoke(new Action(ReviewNextFolderFile));
        }
    }

    private void OnWorkbenchVisualReview(object sender, EventArgs e)
    {
        // Outside a folder review, the selected sheet's source is used, or failing that the last
        // source in the list.
        var source = _folderReviewActive ? _folderReviewSource : null;
        if (source is null)
        {
            // Folder-list review owns the workbench buttons. Keep lower plan
            // buttons operating on the selected list row (or newest row) instead
            // of re-pinning the window to the old current-document file.
            source = CurrentWorkbenchSheet?.Source ?? _workbenchSources.LastOrDefault();
        }
        if (source is null) return;
        // Only a drawing already open in AutoCAD can be reviewed here; this handler never opens
        // one.
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Cast<Document>().FirstOrDefault(d => string.Equals(d.Name, source.State.OriginalPath, StringComparison.OrdinalIgnoreCase));
        if (doc is null) { MessageBox.Show(this, "请打开这张原图后核对红框。", "核对图框"); return; }
        ActivateReviewDocument(doc);
        ShowWorkbenchVisualReview(doc, source, true);
    }

    private void ActivateReviewDocument(Document doc)
    {
        // Cleanup is only needed when markers exist and belong to a drawing other than the one
        // being activated.
        if (_visualMarkers.Count > 0 && _visualMarkerOwner is not null && _visualMarkerOwner != doc)
        {
            var previousDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            try
            {
                // Erasing a marker writes to its owning drawing, not the file
                // newly selected for review. Restore it without disposing any
                // live user document on an unexpected AutoCAD exception.
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Cast<Document>().Any(item => item == _visualMarkerOwner))
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = _visualMarkerOwner;
                    RefreshVisualMarkers(null, null);
                }
                // If markers remain, the throw reaches the caller; in ReviewNextFolderFile that
                // becomes the retry-or-skip prompt.
                if (_visualMarkers.Count > 0) throw new InvalidOperationException("上一文件的核对标记尚未清除，请返回上一图纸后重试核对。");
            }
            finally
            {
                // The previously active drawing is restored whether or not cleanup succeeded.
                if (previousDocument is not null) Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = previousDocument;
            }
        }
        // The active document is only reassigned when it differs from the target.
        if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != doc)
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;
    }
}
