/*
 * Builds the task-settings tab of the batch print form and builds PDF delivery plans from the
 * current task. The tab has a title, a row of group buttons (with a hidden combo picker in the
 * same cell) and a scrolling panel holding one two-column table per settings group, with only one
 * group visible at a time. CreateSettingGroup registers each group in _settingGroups,
 * _adaptiveSettingRows, the picker and the button bar, and SettingField, SettingNote, SettingGrid
 * and SettingRow then append labelled rows to it. Once every group exists, ObserveSettingChanges
 * hooks their controls so task edits refresh the workbench and save the task. Review-marker and a
 * few other preference controls also save machine-level preferences through
 * SaveWorkbenchPreferences.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm
    {
        private void BuildTaskSettings(TabPage page)
        {
            // Clearing first means a repeated call replaces the previous layout rather than
            // stacking a second one on the page.
            page.Controls.Clear();
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _settingsTitle = AppTheme.Label("本任务设置 · 单张图纸的明确例外优先", 11, true);
            _settingsTitle.Margin = new Padding(0, 0, 0, 12);
            layout.Controls.Add(_settingsTitle, 0, 0); ConstrainWorkbenchControl(layout, _settingsTitle);
            _settingsNavigation = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            layout.Controls.Add(_settingsNavigation, 0, 1);
            _settingsPicker = AppTheme.ComboBox(260);
            _settingsPicker.Dock = DockStyle.Fill;
            // The null check skips the event when the selection is cleared, and ShowSettingGroup
            // only sets SelectedItem back when the text differs, so the two calls do not loop.
            _settingsPicker.SelectedIndexChanged += (s, e) => { if (_settingsPicker.SelectedItem != null) ShowSettingGroup(_settingsPicker.Text); };
            // The picker goes into the same cell as the button bar and starts hidden, so the
            // button bar is what shows at first.
            layout.Controls.Add(_settingsPicker, 0, 1); _settingsPicker.Visible = false; ConstrainWorkbenchControl(layout, _settingsPicker);
            var categories = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = AppTheme.Surface, Padding = new Padding(14) };
            layout.Controls.Add(categories, 0, 2);
            page.Controls.Add(layout);

            var frame = CreateSettingGroup(categories, "图框识别");
            SettingNote(frame, "识别空间在打印与核对页面选择。以下规则修改后，重新识别图纸即可生效。");
            SettingField(frame, "空白图框", _chkExcludeEmpty);
            SettingField(frame, "布局识别", _chkLayoutFallback);
            SettingField(frame, "重复图框", _chkDropInner);
            SettingField(frame, "嵌套图框", _chkDeepSearch);
            SettingField(frame, "补充识别", _chkBackupAlgorithm);
            var organize = CreateSettingGroup(categories, "整理与命名");
            SettingNote(organize, "图纸清单中的顺序就是出图顺序。自动排序用于新加入图纸，已排列的图纸可用右键上下移动。");
            SettingField(organize, "识别后顺序", SettingRow(_rdoRowFirst, _rdoColFirst, _chkRightToLeft, _chkBottomToTop));
            SettingField(organize, "图号前缀顺序", _txtDrawingPrefixOrder);
            SettingField(organize, "文件组织", _cboPdfSplitMode);
            SettingField(organize, "每图一份时的命名", _txtSinglePdfNameTemplate);
            SettingNote(organize, "命名字段：{dwg} 原图名、{index} 顺序、{drawingNo} 图号、{drawingName} 图名、{paper} 图幅、{layout} 布局。同名文件保留并追加序号。");
            // An empty caption is used when the checkbox carries its own text; the label column
            // stays blank but the row still takes up space.
            SettingField(organize, "", _chkPdfBookmarks);
            var output = CreateSettingGroup(categories, "纸张与内容");
            SettingNote(output, "这里设置任务默认值。主页面的图纸列表可以逐项选择比例、规格、样式和设备。");
            // SettingGrid places two cells per row, so these 15 pairs become 8 rows, and the last
            // row holds only the upward/downward expansion pair.
            SettingField(output, "", SettingGrid(
                Tuple.Create("尺寸方式", (Control)_cboPaperSizing), Tuple.Create("固定比例", (Control)_cboFixedScale),
                Tuple.Create("固定图幅", (Control)_cboFixedPaper), Tuple.Create("超出设备纸张", (Control)_cboOversizeHandling),
                Tuple.Create("PDF 页面", (Control)_cboPdfPageSizeMode), Tuple.Create("白边 / 毫米", (Control)_numWhiteMargin),
                Tuple.Create("", (Control)_chkScaleWhiteMargin), Tuple.Create("", (Control)_chkStandardPaperPadding),
                Tuple.Create("", (Control)_chkNoOuterFrame), Tuple.Create("", (Control)_chkPlotLineweights),
                Tuple.Create("", (Control)_chkPlotTransparency), Tuple.Create("方向", (Control)SettingRow(_chkForceOrientation, _rdoForceLandscape, _rdoForcePortrait)),
                Tuple.Create("", (Control)_chkExpandPlotWindow), Tuple.Create("左 / 右扩展 %", (Control)SettingRow(_numExpandLeft, _numExpandRight)),
                Tuple.Create("上 / 下扩展 %", (Control)SettingRow(_numExpandTop, _numExpandBottom))));
            var delivery = CreateSettingGroup(categories, "输出与交付");
            SettingField(delivery, "出图方案", _cboPrintSchemes);
            SettingField(delivery, "", SettingRow(WorkbenchButton("应用方案", OnApplyPrintScheme, false, 100), WorkbenchButton("保存方案", OnSavePrintScheme, false, 100), WorkbenchButton("删除方案", OnDeletePrintScheme, false, 100)));
            SettingField(delivery, "", SettingRow(WorkbenchButton("导入方案", OnImportPrintSchemes, false, 100), WorkbenchButton("导出方案", OnExportPrintSchemes, false, 100)));
            // The checkbox text is set here, before the control is placed, so the laid-out size
            // matches the final text.
            _chkCurrentSameDwgFolder.Text = "保存到各原图所在文件夹"; SettingField(delivery, "保存位置", _chkCurrentSameDwgFolder);
            SettingField(delivery, "指定文件夹", SettingRow(_txtCurrentOutputFolder, WorkbenchButton("浏览", OnWorkbenchBrowseOutput, false, 70)));
            SettingField(delivery, "", _chkPreserveDirectoryStructure); SettingField(delivery, "", _chkKeepIndividualPdfPages);
            _taskReviewMode = AppTheme.ComboBox(260); _taskReviewMode.Items.AddRange(new object[] { "优先检查有提示的图纸", "逐张检查全部图纸" }); _taskReviewMode.SelectedIndex = 0;
            SettingNote(delivery, "在 CAD 中整体查看红框，排除多余、补齐遗漏后即可输出，不需要逐张标记已核对。实体打印结果不明确时，仍须核对设备和纸张，避免重复出纸。");
            var fonts = CreateSettingGroup(categories, "字体与图层");
            SettingNote(fonts, "以下设置只用于任务出图，处理加入任务时的图纸内容，不保存到原 DWG。");
            SettingField(fonts, "", SettingGrid(
                Tuple.Create("", (Control)_chkRepairFontsDuringPrint), Tuple.Create("普通 SHX 兜底", (Control)_cboPreferredShx),
                Tuple.Create("中文大字体兜底", (Control)_cboPreferredBigFont), Tuple.Create("", (Control)_chkForceLayerStates),
                Tuple.Create("", (Control)_chkForceOffLayers), Tuple.Create("", (Control)_chkForceFrozenLayers),
                Tuple.Create("", (Control)_chkForceNonPlotLayers), Tuple.Create("资源管理", (Control)SettingRow(
                    WorkbenchButton("导入字体", OnImportShxFonts, false, 100), WorkbenchButton("管理设备", OnManagePlotters, false, 100),
                    WorkbenchButton("安装打印样式", (_, __) => InstallWorkbenchResources(() => OnInstallDedicatedPlotStyles(_, __)), false, 130)))));
            var preferences = CreateSettingGroup(categories, "软件偏好");
            SettingNote(preferences, "软件偏好独立保存。应用或导入出图方案不会改变这些使用习惯。");
            SettingField(preferences, "", _chkAutoRepairFontsOnOpen); SettingField(preferences, "", _chkOpenOutputFolderAfterPrint);
            _defaultReviewMode = AppTheme.ComboBox(260);
            _defaultReviewMode.Items.AddRange(new object[] { "优先检查有提示的图纸", "逐张检查全部图纸" });
            _defaultReviewMode.SelectedIndex = 0;
            _frameReviewAppearance = AppTheme.ComboBox(260);
            _frameReviewAppearance.Items.AddRange(new object[]
            {
                "淡色蒙层＋大序号", "四角箭头＋大序号", "粗框＋对角交叉＋大序号",
            });
            _frameReviewAppearance.SelectedIndex = 0;
            // BuildReviewColorButton gets the starting RGB as an int. SaveWorkbenchPreferences
            // later casts each button's Tag to int, and SettingGrid gives a button with an int Tag
            // a fixed 220×28 size docked left.
            SettingField(preferences, "", SettingGrid(
                Tuple.Create("核对标记样式", (Control)_frameReviewAppearance),
                Tuple.Create("外框颜色", (Control)(_reviewOutlineColor = BuildReviewColorButton(0xFF0000))),
                Tuple.Create("蒙层颜色", (Control)(_reviewTintColor = BuildReviewColorButton(0x00FFFF))),
                Tuple.Create("箭头颜色", (Control)(_reviewArrowColor = BuildReviewColorButton(0xFF0000)))));
            // Line width is a percentage of the frame's short edge, limited to 0.1–3 in steps of
            // 0.1. Both opacities run from 0 (transparent) to 100 (opaque).
            _reviewLineWidth = new NumericUpDown { Minimum = 0.1m, Maximum = 3, DecimalPlaces = 1, Increment = 0.1m, Value = 0.9m };
            _reviewLineOpacity = new NumericUpDown { Minimum = 0, Maximum = 100, Value = 100 };
            _reviewTintOpacity = new NumericUpDown { Minimum = 0, Maximum = 100, Value = 15 };
            // The trailing null pair fills the fourth cell, and SettingGrid skips it, so the
            // second row shows only the tint opacity.
            SettingField(preferences, "", SettingGrid(
                Tuple.Create("线粗（短边%）", (Control)_reviewLineWidth),
                Tuple.Create("线条不透明度%", (Control)_reviewLineOpacity),
                Tuple.Create("蒙层不透明度%", (Control)_reviewTintOpacity),
                Tuple.Create("", (Control)null)));
            foreach (var numeric in new[] { _reviewLineWidth, _reviewLineOpacity, _reviewTintOpacity })
                numeric.ValueChanged += (s, e) => { _visualMarkersDirty = true; SaveWorkbenchPreferences(); };
            SettingNote(preferences, "线粗按图框短边计算，控制外框、交叉线和箭头杆。0%完全透明，100%完全不透明；蒙层不透明度仅用于蒙层样式。交叉线与外框同色，默认红色。设置即时生效并记住，仅用于核对。");
            _frameReviewAppearance.SelectedIndexChanged += (s, e) => { _visualMarkersDirty = true; SaveWorkbenchPreferences(); };
            SettingField(preferences, "设备资源", SettingRow(WorkbenchButton("安装专用设备", (_, __) => InstallWorkbenchResources(() => OnInstallDedicatedPlotters(_, __)), false, 140), WorkbenchButton("管理设备", OnManagePlotters, false, 100)));
            // This must run after every group has been built, because it only hooks controls
            // present at this moment. Any control added to a group later would not trigger a
            // refresh.
            foreach (var group in _settingGroups.Values) ObserveSettingChanges(group);
            _defaultReviewMode.SelectedIndexChanged += (s, e) => SaveWorkbenchPreferences();
            _chkOpenOutputFolderAfterPrint.CheckedChanged += (s, e) => SaveWorkbenchPreferences();
            // All groups are created hidden, so this call decides which group shows first and
            // highlights its button.
            ShowSettingGroup("整理与命名");
        }

        /// <summary>
        /// The name is both the key in _settingGroups and the Tag of its navigation button, which
        /// ShowSettingGroup compares to decide visibility and highlight. The group's list in
        /// _adaptiveSettingRows must exist before SettingField or SettingNote indexes it.
        /// </summary>
        private TableLayoutPanel CreateSettingGroup(Panel parent, string name)
        {
            var group = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Visible = false, Padding = new Padding(0, 4, 0, 12) };
            group.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145));
            group.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            parent.Controls.Add(group); _settingGroups.Add(name, group); _adaptiveSettingRows.Add(group, new List<WorkbenchSettingRow>()); _settingsPicker.Items.Add(name);
            var item = WorkbenchButton(name, (_, __) => ShowSettingGroup(name), false, 112); item.Tag = name; _settingsNavigation.Controls.Add(item);
            return group;
        }
        private void SettingField(TableLayoutPanel group, string label, Control value)
        {
            // A null control adds nothing: there is no row, caption or entry in
            // _adaptiveSettingRows.
            if (value == null) return;
            // Post-increment returns the old count as the new row index: an empty group writes to
            // row 0 and ends with RowCount 1. Fields and notes share this counter, so they appear
            // in call order.
            int row = group.RowCount++;
            group.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var caption = AppTheme.Label(label, 9f, false, AppTheme.Muted); caption.Margin = new Padding(0, 10, 10, 8);
            group.Controls.Add(caption, 0, row);
            value.Dock = DockStyle.Fill; value.Margin = new Padding(0, 6, 0, 6);
            // A height of 0 in MaximumSize leaves the height unbounded, so long checkbox text
            // wraps within 620 pixels instead of widening the column.
            if (value is CheckBox check) { check.AutoSize = true; check.MaximumSize = new Size(620, 0); }
            group.Controls.Add(value, 1, row);
            // Each caption and value pair is recorded per group, so later layout passes can reach
            // the rows of that group.
            _adaptiveSettingRows[group].Add(new WorkbenchSettingRow { Caption = caption, Value = value });
            ConstrainWorkbenchControl(group, caption); ConstrainWorkbenchControl(group, value);
        }
        private TableLayoutPanel SettingGrid(params Tuple<string, Control>[] cells)
        {
            // Four columns alternate caption (18%) and value (32%), giving two label/value pairs
            // per row.
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 4, Margin = new Padding(0, 2, 0, 2), Padding = Padding.Empty };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
            int row = 0;
            for (int i = 0; i < cells.Length; i += 2)
            {
                grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                for (int j = 0; j < 2; j++)
                {
                    // A missing or null cell is skipped, but the row counter still advances after
                    // the pair, so the slot is left empty rather than filled by the next cell.
                    int index = i + j; if (index >= cells.Length || cells[index] == null || cells[index].Item2 == null) continue;
                    int x = j * 2;
                    var label = AppTheme.Label(cells[index].Item1 ?? string.Empty, 9f, false, AppTheme.Muted); label.Margin = new Padding(0, 5, 8, 4); label.AutoSize = true;
                    grid.Controls.Add(label, x, row);
                    Control value = cells[index].Item2; value.Dock = DockStyle.Fill; value.Margin = new Padding(0, 2, 10, 3);
                    // Checkboxes dock left with a 280-pixel wrap width so they do not stretch
                    // across the value column.
                    if (value is CheckBox check) { check.AutoSize = true; check.MaximumSize = new Size(280, 0); value.Dock = DockStyle.Left; }
                    // Buttons marked by an int Tag or by text starting with the colour-picker
                    // caption get a fixed size instead of filling the cell.
                    if (value is Button inline && (inline.Tag is int || inline.Text.StartsWith("选择颜色")))
                    { value.Dock = DockStyle.Left; value.Width = 220; value.Height = 28; }
                    grid.Controls.Add(value, x + 1, row);
                    ConstrainWorkbenchControl(grid, label); ConstrainWorkbenchControl(grid, value);
                }
                row++;
            }
            return grid;
        }
        private void SettingNote(TableLayoutPanel group, string text)
        {
            // A note takes its own row and spans both columns. It is flagged IsNote so its entry
            // has no caption.
            int row = group.RowCount++;
            group.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var note = AppTheme.Label(text, 9f, false, AppTheme.Muted);
            note.MaximumSize = new Size(800, 0); note.Dock = DockStyle.Fill; note.Margin = new Padding(0, 0, 0, 14);
            group.Controls.Add(note, 0, row); group.SetColumnSpan(note, 2);
            _adaptiveSettingRows[group].Add(new WorkbenchSettingRow { Value = note, IsNote = true });
            ConstrainWorkbenchControl(group, note);
        }
        private static FlowLayoutPanel SettingRow(params Control[] controls)
        {
            // Controls are added in order and wrap as the width shrinks. Dock is reset to None
            // because docking inside a flow panel would override the flow placement.
            var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Dock = DockStyle.Fill };
            foreach (var control in controls)
            {
                if (control == null) continue;
                control.Dock = DockStyle.None; control.Margin = new Padding(0, 3, 10, 3);
                row.Controls.Add(control);
                ConstrainWorkbenchControl(row, control);
            }
            return row;
        }
        /// <summary>
        /// Walks the control tree recursively. Only combo boxes, checkboxes, numeric boxes and text
        /// boxes get the handler; other controls are searched for children only. The ready and
        /// updating flags keep programmatic value loads from triggering a refresh. Editable combo
        /// boxes also react on Leave so typed text is caught.
        /// </summary>
        private void ObserveSettingChanges(Control parent)
        {
            // 对任务有影响的设置改动后重新识别并保存，避免出图时沿用旧的识别规则。
            EventHandler changed = (s, e) => { if (_workbenchReady && !_workbenchUpdating) { RefreshWorkbench(); SaveWorkbenchTaskQuietly(); } };
            if (parent is ComboBox combo) { combo.SelectedIndexChanged += changed; if (combo.DropDownStyle != ComboBoxStyle.DropDownList) combo.Leave += changed; }
            else if (parent is CheckBox check) check.CheckedChanged += changed;
            else if (parent is NumericUpDown numeric) numeric.ValueChanged += changed;
            else if (parent is TextBox text) text.Leave += changed; // 正在输入时不重排图纸，避免打断
            foreach (Control child in parent.Controls) ObserveSettingChanges(child);
        }
        /// <summary>
        /// Switches to the third tab before showing the requested group.
        /// </summary>
        private void OpenTaskSettings(string name) { _tabs.SelectedIndex = 2; ShowSettingGroup(name); }
        private void ShowSettingGroup(string name)
        {
            _activeSettingGroup = name;
            // The title changes because the preferences group holds per-machine habits rather than
            // per-task settings.
            if (_settingsTitle != null) _settingsTitle.Text = name == "软件偏好" ? "软件偏好 · 本机长期使用习惯" : "本任务设置 · 单张图纸的明确例外优先";
            foreach (var pair in _settingGroups) pair.Value.Visible = pair.Key == name;
            foreach (var item in _settingsNavigation.Controls.OfType<Button>())
                item.BackColor = object.Equals(item.Tag, name) ? AppTheme.PrimarySoft : AppTheme.Surface;
            // Setting SelectedItem raises SelectedIndexChanged, which calls back into this method.
            // On that second pass the text already matches, so the recursion stops.
            if (_settingsPicker != null && _settingsPicker.Text != name) _settingsPicker.SelectedItem = name;
        }
        private void SaveWorkbenchPreferences()
        {
            // Nothing is written while the workbench is still loading or applying values, which
            // stops the initial control setup from overwriting stored preferences.
            if (!_workbenchReady || _workbenchUpdating || _appPreferences == null) return;
            // The index is clamped to 0–2, so no selection (-1) is stored as 0.
            _appPreferences.FrameReviewAppearance = Math.Max(0, Math.Min(2, _frameReviewAppearance.SelectedIndex));
            _appPreferences.FrameReviewOutlineRgb = (int)_reviewOutlineColor.Tag;
            _appPreferences.FrameReviewTintRgb = (int)_reviewTintColor.Tag;
            _appPreferences.FrameReviewArrowRgb = (int)_reviewArrowColor.Tag;
            _appPreferences.FrameReviewLineWidthPercent = _reviewLineWidth.Value;
            _appPreferences.FrameReviewLineOpacity = (int)_reviewLineOpacity.Value;
            _appPreferences.FrameReviewTintOpacity = (int)_reviewTintOpacity.Value;
            _appPreferences.OpenOutputFolderAfterPrint = _chkOpenOutputFolderAfterPrint.Checked;
            // Only index 1 maps to AllSheets; any other index, including -1, stores ProblemSheets.
            _appPreferences.DefaultReviewMode = _defaultReviewMode.SelectedIndex == 1 ? CadBatchPrint.Core.TaskReviewMode.AllSheets : CadBatchPrint.Core.TaskReviewMode.ProblemSheets;
            // The current printer, plot style and sheet ordering are also stored as the last print
            // settings, with null printer or style saved as empty strings.
            _appPreferences.HasLastPrintSettings = true;
            _appPreferences.LastPrinter = SelectedPrinter() ?? "";
            _appPreferences.LastPlotStyle = SelectedStyle() ?? "";
            _appPreferences.LastColumnFirst = _rdoColFirst.Checked;
            _appPreferences.LastRightToLeft = _chkRightToLeft.Checked;
            _appPreferences.LastBottomToTop = _chkBottomToTop.Checked;
            // A save failure is reported through WorkbenchError and is not rethrown, so the
            // control event that triggered it completes normally.
            try { CadBatchPrint.Core.AppPreferencesStore.Save(_appPreferences); }
            catch (Exception ex) { WorkbenchError("软件偏好保存失败", ex); }
        }
        private List<WorkbenchDeliveryItem> BuildWorkbenchDeliveryPlan(IList<WorkbenchSheet> sheets, CadBatchPrint.Core.BatchOutputOptions output)
        {
            // Output kind, split mode and selection are overridden below on the object returned by
            // CopyWorkbenchValue, whatever the task had.
            var task = CopyWorkbenchValue(CaptureWorkbenchTask());
            task.OutputKind = CadBatchPrint.Core.PrintTaskOutputKind.Pdf;
            // When the automatic folder is active, the split mode is forced to 0 for this plan.
            if (_automaticFolderActive) task.Settings.PdfSplitMode = 0;
            var selected = new HashSet<string>(sheets.Select(s => s.State.SheetId));
            // Only sheets passed in are marked selected; every other task row is set to false, so
            // the plan covers exactly the given sheets.
            foreach (var row in task.Sheets) row.Selected = selected.Contains(row.SheetId);
            // ToDictionary throws if two given sheets share a SheetId. Each sheet's settings come
            // from output.ResolveFor with the currently selected style.
            var settings = sheets.ToDictionary(s => s.State.SheetId, s => output.ResolveFor(s.Frame, SelectedStyle(), true));
            var plan = CadBatchPrint.Core.WorkbenchOutputPlan.Build(task, settings, null);
            // Each output group becomes one delivery item with its path, sheet IDs and bookmark
            // titles. The bookmark flag comes from the output options rather than the task.
            return plan.Groups.Select(g => new WorkbenchDeliveryItem { Path = g.OutputPath, SheetIds = g.SheetIds, BookmarkTitles = g.BookmarkTitles, CreateBookmarks = output.CreatePdfBookmarks }).ToList();
        }

    }
}
