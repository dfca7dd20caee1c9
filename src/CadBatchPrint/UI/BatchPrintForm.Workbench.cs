/*
 * Builds the batch-print workbench on top of the existing tab control. The tab headers are hidden
 * and replaced by a left sidebar of buttons, each bound to one tab index. The first page holds a
 * sheet grid, a per-sheet inspector, a footer of print actions and a progress bar. Saved
 * preferences are then written into the controls while `_workbenchUpdating` is true, so handlers
 * that check that flag ignore these programmatic changes. Inspector and grid edits write into the
 * selected sheets' state, then call `RefreshWorkbench` and a quiet save. `WorkbenchButton` gives
 * every button the same look, including a greyed look when it is disabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;
using ACmgd = Autodesk.AutoCAD.ApplicationServices.Application;
using CadBatchPrint.Core;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Expects `_tabs` to already hold at least six pages, because indices 0 to 5 are used
        /// without checks. Layout stays suspended while the controls are added and is resumed near
        /// the end. A responsive layout pass then runs once so the starting window size is applied.
        /// </summary>
        void BuildWorkbenchShell()
        {
            SuspendLayout();
            // With headers hidden, the sidebar buttons and the compact page picker are the only
            // ways to change page.
            _tabs.HideHeaders = true;
            string[] pages = { "打印与核对", "文件列表", "打印设置", "资源与修复", "账户与授权", "使用帮助" };
            // Fewer tab pages than titles would throw `ArgumentOutOfRangeException` on
            // `TabPages[i]`.
            for (int i = 0; i < pages.Length; i++)
            {
                _tabs.TabPages[i].Text = pages[i];
                _tabs.TabPages[i].Padding = new Padding(12);
            }
            FlowLayoutPanel nav = new FlowLayoutPanel
            {
                Dock = DockStyle.Left,
                Width = 140,
                Padding = new Padding(10, 14, 8, 8),
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = AppTheme.Surface
            };
            Label appName = AppTheme.Label("春晖出图", 15, true);
            appName.Margin = new Padding(6, 4, 0, 20);
            nav.Controls.Add(appName);
            for (int i = 0; i < pages.Length; i++)
            {
                // Each delegate captures its own copy of the index. Capturing `i` directly would
                // leave every button selecting index 6 after the loop, and that index throws.
                int page = i;
                Button item = WorkbenchButton(pages[i], delegate { _tabs.SelectedIndex = page; }, false, 120);
                item.Height = 40;
                item.Margin = new Padding(0, 0, 0, 8);
                // The order in `_workbenchNavigation` matches the tab indices, and
                // `UpdateWorkbenchNavigation` relies on that to highlight button `i` for tab `i`.
                _workbenchNavigation.Add(item);
                nav.Controls.Add(item);
            }
            Controls.Add(nav);
            _workbenchSidebar = nav;
            BuildCompactWorkbenchNavigation(pages);
            _tabs.SelectedIndexChanged += delegate { UpdateWorkbenchNavigation(); };
            // Each page builder runs inside `MeasureStartup` under a label.
            // `BuildDrawingWorkbench` also builds the inspector, which copies the printer and
            // style combo items present at that moment.
            MeasureStartup("BuildDrawingWorkbench", delegate { BuildDrawingWorkbench(_tabs.TabPages[0]); });
            MeasureStartup("BuildTaskResults", delegate { BuildTaskResults(_tabs.TabPages[1]); });
            MeasureStartup("BuildTaskSettings", delegate { BuildTaskSettings(_tabs.TabPages[2]); });
            MeasureStartup("BuildWorkbenchResources", delegate { BuildWorkbenchResources(); });
            MeasureStartup("BuildQuickPrintSettings", delegate { BuildQuickPrintSettings(); });
            // Set only after all the page builders above have run.
            _workbenchReady = true;
            _rdoScopeBoth.Checked = true;
            _cboPdfSplitMode.Items.Add("整套图纸合成一个 PDF");
            // While this flag is true, handlers that check it (the grid selection handler and the
            // inspector printer picker) skip their work. The `finally` clears it even if loading
            // or a setter throws.
            _workbenchUpdating = true;
            try
            {
                _appPreferences = AppPreferencesStore.Load();
                // Clamps the stored index into 0 to 2, so a stored 5 becomes 2 and -1 becomes 0.
                // The combo therefore needs at least three items.
                _frameReviewAppearance.SelectedIndex = Math.Max(0, Math.Min(2, _appPreferences.FrameReviewAppearance));
                SetReviewColor(_reviewOutlineColor, _appPreferences.FrameReviewOutlineRgb);
                SetReviewColor(_reviewTintColor, _appPreferences.FrameReviewTintRgb);
                SetReviewColor(_reviewArrowColor, _appPreferences.FrameReviewArrowRgb);
                // Clamps to 0.1 to 3, so a stored 0 becomes 0.1. A `NumericUpDown` throws if
                // `Value` falls outside its own `Minimum` and `Maximum`, so the control's range
                // must cover this span.
                _reviewLineWidth.Value = Math.Max(0.1m, Math.Min(3, _appPreferences.FrameReviewLineWidthPercent));
                // Opacity is clamped to 0 to 100, so a stored 140 becomes 100.
                _reviewLineOpacity.Value = Math.Max(0, Math.Min(100, _appPreferences.FrameReviewLineOpacity));
                _reviewTintOpacity.Value = Math.Max(0, Math.Min(100, _appPreferences.FrameReviewTintOpacity));
                // Printer, style and sheet order are restored only when a previous print was
                // recorded. Otherwise these controls keep their existing values.
                if (_appPreferences.HasLastPrintSettings)
                {
                    SetComboText(_cboPrinter, _appPreferences.LastPrinter);
                    // A blank stored plot style is mapped to the combo's "not specified" entry.
                    SetComboText(_cboStyle, string.IsNullOrWhiteSpace(_appPreferences.LastPlotStyle) ? "（不指定）" : _appPreferences.LastPlotStyle);
                    // Both radio buttons are set explicitly from the one stored flag, so exactly
                    // one of them ends up checked.
                    _rdoColFirst.Checked = _appPreferences.LastColumnFirst;
                    _rdoRowFirst.Checked = !_appPreferences.LastColumnFirst;
                    _chkRightToLeft.Checked = _appPreferences.LastRightToLeft;
                    _chkBottomToTop.Checked = _appPreferences.LastBottomToTop;
                }
                _chkOpenOutputFolderAfterPrint.Checked = _appPreferences.OpenOutputFolderAfterPrint;
                // Only `AllSheets` maps to index 1, and every other mode maps to 0. The current
                // task's review mode then starts from the same default.
                _defaultReviewMode.SelectedIndex = _appPreferences.DefaultReviewMode == TaskReviewMode.AllSheets ? 1 : 0;
                _taskReviewMode.SelectedIndex = _defaultReviewMode.SelectedIndex;
                // Captured last so the defaults for new tasks reflect all the preferences restored
                // above.
                _newTaskDefaults = CapturePrintScheme("新出图任务");
            }
            finally { _workbenchUpdating = false; }
            UpdateWorkbenchNavigation();
            RefreshWorkbench();
            // While no batch is running, closing is cancelled unless `TrySaveWorkbenchTask(true)`
            // succeeds. While a batch runs, the form closes without that save attempt.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (!_batchRunning && !TrySaveWorkbenchTask(true))
                    e.Cancel = true;
            };
            // Size and font changes both re-run the responsive layout, because either can change
            // how much space the controls get.
            SizeChanged += (object sender, EventArgs e) => ApplyWorkbenchResponsiveLayout();
            FontChanged += (object sender, EventArgs e) => ApplyWorkbenchResponsiveLayout();
            ResumeLayout(true);
            ApplyWorkbenchResponsiveLayout();
        }
        /// <summary>
        /// Colours come from two inputs: disabled gives grey, enabled primary gives the filled
        /// primary colour, and any other button gives the surface colour. They are re-applied on
        /// every `EnabledChanged`, so toggling `Enabled` elsewhere keeps the look in step. A null
        /// `action` leaves the button with no click handler.
        /// </summary>
        static Button WorkbenchButton(string text, EventHandler action, bool primary = false, int width = 100)
        {
            Button button = AppTheme.Button(text, primary, width);
            button.Height = 32;
            button.Margin = new Padding(0, 0, 7, 4);
            Action updateState = delegate {
                button.BackColor = !button.Enabled ? Color.FromArgb(226, 232, 240) : primary ? AppTheme.Primary : AppTheme.Surface;
                button.ForeColor = !button.Enabled ? AppTheme.Muted : primary ? Color.White : AppTheme.Text;
                button.FlatAppearance.BorderColor = !button.Enabled ? AppTheme.Border : primary ? AppTheme.Primary : AppTheme.Border;
            };
            button.EnabledChanged += delegate { updateState(); };
            updateState();
            if (action != null) button.Click += action;
            return button;
        }
        /// <summary>
        /// Highlights the sidebar button whose index equals the selected tab and resets the rest.
        /// The picker is written only when its index differs, which avoids raising its change event
        /// again for the same page.
        /// </summary>
        void UpdateWorkbenchNavigation()
        {
            for (int i = 0; i < _workbenchNavigation.Count; i++)
            {
                _workbenchNavigation[i].BackColor = i == _tabs.SelectedIndex ? AppTheme.PrimarySoft : AppTheme.Surface;
                _workbenchNavigation[i].ForeColor = AppTheme.Text;
            }
            if (_workbenchPagePicker != null && _workbenchPagePicker.SelectedIndex != _tabs.SelectedIndex)
                _workbenchPagePicker.SelectedIndex = _tabs.SelectedIndex;
        }
        /// <summary>
        /// Clears the page and lays it out in four rows: an auto-sized toolbar, a filling
        /// grid-plus-inspector row, an auto-sized footer and the progress bar.
        /// </summary>
        void BuildDrawingWorkbench(TabPage page)
        {
            page.Controls.Clear();
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = new Padding(0) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.Controls.Add(root);
            FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 5) };
            _sheetSummary = AppTheme.Label("尚未加入图纸", 9, true);
            _sheetSummary.Margin = new Padding(0, 7, 12, 0);
            toolbar.Controls.Add(_sheetSummary);
            // This button only turns the problem-only filter on and refreshes. It never clears
            // `_onlyProblems` itself.
            _problemFilter = WorkbenchButton("待检查 0", delegate { _onlyProblems = true; RefreshSheetGrid(); }, false, 100);
            toolbar.Controls.Add(_problemFilter);
            BuildCompactToolButtons(toolbar);
            root.Controls.Add(toolbar, 0, 0);
            // The grid gets 64% of the width and the inspector 36%.
            _workbenchLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
            _workbenchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64));
            _workbenchLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36));
            _workbenchLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _sheetGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                ScrollBars = ScrollBars.Vertical,
                AllowUserToResizeRows = false,
                Margin = new Padding(0, 0, 10, 0)
            };
            AppTheme.StyleGrid(_sheetGrid);
            // The check box column is the only grid column created editable here. Text columns are
            // read-only, and the combo columns come from `AddWorkbenchComboColumn`.
            _sheetGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "print", HeaderText = "出图", AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 68 });
            AddWorkbenchColumn("number", "图号", 78);
            AddWorkbenchColumn("sequence", "序号", 45);
            // Although added after `number`, `sequence` is displayed in position 1, between the
            // check box and the number.
            _sheetGrid.Columns["sequence"].DisplayIndex = 1;
            AddWorkbenchComboColumn("scale", "比例尺", 90);
            AddWorkbenchComboColumn("paper", "目标规格", 120);
            AddWorkbenchComboColumn("style", "打印样式", 120);
            AddWorkbenchComboColumn("device", "打印设备", 130);
            AddWorkbenchColumn("state", "检查 / 结果", 102);
            // Fill mode is switched on after all columns exist, so widths are shared by the
            // `FillWeight` values, for example 78 for number against 45 for sequence.
            _sheetGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Commits check box and combo edits at once, so `CellValueChanged` fires on the click
            // itself rather than when the cell loses focus.
            _sheetGrid.CurrentCellDirtyStateChanged += delegate {
                if (_sheetGrid.IsCurrentCellDirty) _sheetGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _sheetGrid.CellValueChanged += OnWorkbenchCellChanged;
            // The inspector always follows the selection. Visual markers are flagged dirty only
            // for selection changes made outside a programmatic update.
            _sheetGrid.SelectionChanged += delegate { UpdateSheetInspector(); if (!_workbenchUpdating) _visualMarkersDirty = true; };
            _sheetGrid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                // Header double-clicks have a row index of -1 and are excluded. Only the sequence
                // and number cells jump to the sheet.
                if (e.RowIndex >= 0 && (_sheetGrid.Columns[e.ColumnIndex].Name == "sequence" ||
                                         _sheetGrid.Columns[e.ColumnIndex].Name == "number"))
                    LocateWorkbenchSheet();
            };
            _sheetGrid.ColumnHeaderMouseDoubleClick += OnWorkbenchHeaderSort;
            // Suppresses the grid's data error exception, for example when a combo cell holds a
            // value missing from its item list.
            _sheetGrid.DataError += delegate(object sender, DataGridViewDataErrorEventArgs e) { e.ThrowException = false; };
            ContextMenuStrip sheetMenu = new ContextMenuStrip();
            sheetMenu.Items.Add("选中图纸参与出图", null, delegate { SetWorkbenchSelection(true); });
            sheetMenu.Items.Add("选中图纸不出图", null, delegate { SetWorkbenchSelection(false); });
            sheetMenu.Items.Add("上移", null, delegate { MoveWorkbenchSheets(-1); });
            sheetMenu.Items.Add("下移", null, delegate { MoveWorkbenchSheets(1); });
            sheetMenu.Items.Add("移到最前", null, delegate { MoveWorkbenchSheetsToEdge(true); });
            sheetMenu.Items.Add("移到最后", null, delegate { MoveWorkbenchSheetsToEdge(false); });
            sheetMenu.Items.Add("从图中重取图号图名", null, OnWorkbenchRepickMetadata);
            sheetMenu.Items.Add("导出所选图框为 DWG", null, OnWorkbenchExportDwg);
            sheetMenu.Items.Add("筛选后批量设置出图", null, OnWorkbenchFilterSheets);
            sheetMenu.Items.Add("恢复任务规格", null, delegate { ResetSheetOverrides(); });
            sheetMenu.Items.Add("核对上次已出纸", null, delegate { ResolveWorkbenchPrinterStatus(true); });
            sheetMenu.Items.Add("核对上次未出纸", null, delegate { ResolveWorkbenchPrinterStatus(false); });
            sheetMenu.Items.Add("安排所选重新打印", null, delegate { ReprintWorkbenchSelection(); });
            sheetMenu.Items.Add("从任务移除所在文件", null, delegate { RemoveWorkbenchSource(); });
            _sheetGrid.ContextMenuStrip = sheetMenu;
            _sheetGrid.CellMouseDown += delegate(object sender, DataGridViewCellMouseEventArgs e)
            {
                // A right-click on a row that is not selected makes it the only selection, so the
                // context menu acts on that row. A right-click on an already selected row keeps a
                // multi-row selection intact.
                if (e.Button != MouseButtons.Right || e.RowIndex < 0 || _sheetGrid.Rows[e.RowIndex].Selected) return;
                _sheetGrid.ClearSelection();
                _sheetGrid.Rows[e.RowIndex].Selected = true;
                _sheetGrid.CurrentCell = _sheetGrid.Rows[e.RowIndex].Cells["number"];
            };
            _workbenchLayout.Controls.Add(_sheetGrid, 0, 0);
            _workbenchInspector = BuildSheetInspector();
            _workbenchLayout.Controls.Add(_workbenchInspector, 1, 0);
            root.Controls.Add(_workbenchLayout, 0, 1);
            TableLayoutPanel footer = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Padding = new Padding(0, 9, 0, 0) };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _taskSummary = AppTheme.Label("加入图纸后检查出图规格", 9, false);
            _taskSummary.Dock = DockStyle.Fill;
            // A height of 0 leaves the height unlimited, so the summary wraps at 680 pixels wide
            // instead of growing sideways.
            _taskSummary.MaximumSize = new Size(680, 0);
            ConstrainWorkbenchControl(footer, _taskSummary);
            footer.Controls.Add(_taskSummary, 0, 0);
            FlowLayoutPanel printActions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
            _footerActions = printActions;
            // Only raises the stop flag, and the button starts hidden.
            _cancelTask = WorkbenchButton("停止后续", delegate { _workbenchStopRequested = true; }, false, 92);
            _cancelTask.Visible = false;
            _submitTask = WorkbenchButton("输出 PDF", OnWorkbenchSubmit, true, 140);
            printActions.Controls.Add(_cancelTask);
            printActions.Controls.Add(WorkbenchButton("保存位置", OnWorkbenchBrowseOutput, false, 90));
            // The browse button was just added last, so it is read back from the end of the
            // collection.
            _footerBrowseOutput = (Button)printActions.Controls[printActions.Controls.Count - 1];
            // Mirrors `_chkCurrentSameDwgFolder` and starts from its current value.
            _footerSameDwgFolder = new CheckBox
            {
                Text = "原图目录", AutoSize = true, Checked = _chkCurrentSameDwgFolder.Checked,
                Font = AppTheme.Font(9, FontStyle.Bold), ForeColor = AppTheme.Text, Margin = new Padding(0, 7, 7, 4), Cursor = Cursors.Hand
            };
            _footerSameDwgFolder.CheckedChanged += delegate {
                // Writes the other check box only when the two differ, which avoids a redundant
                // change event. It then updates the summary and saves quietly.
                if (_chkCurrentSameDwgFolder.Checked != _footerSameDwgFolder.Checked)
                    _chkCurrentSameDwgFolder.Checked = _footerSameDwgFolder.Checked;
                UpdateWorkbenchSummary();
                SaveWorkbenchTaskQuietly();
            };
            printActions.Controls.Add(_footerSameDwgFolder);
            // If the compact recognise button was created earlier, it is moved into the footer,
            // just before the submit button.
            if (_compactRecognizeCurrentButton != null)
            {
                _compactRecognizeCurrentButton.Visible = true;
                _compactRecognizeCurrentButton.Margin = new Padding(0, 0, 7, 4);
                printActions.Controls.Add(_compactRecognizeCurrentButton);
            }
            printActions.Controls.Add(_submitTask);
            footer.Controls.Add(printActions, 1, 0);
            root.Controls.Add(footer, 0, 2);
            // A fourth row style, auto-sized, for the progress bar row.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _outputProgress = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Height = 14,
                Minimum = 0,
                Maximum = 100,
                Value = 0,
                Style = ProgressBarStyle.Continuous,
                Margin = new Padding(0, 4, 0, 2)
            };
            root.Controls.Add(_outputProgress, 0, 3);
        }
        /// <summary>
        /// `width` becomes a `FillWeight`, a relative share of the width rather than pixels.
        /// Programmatic sort mode stops a header click from sorting on its own, and sorting is
        /// handled by `OnWorkbenchHeaderSort` on a header double-click.
        /// </summary>
        void AddWorkbenchColumn(string name, string header, float width)
        {
            _sheetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                FillWeight = width,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.Programmatic
            });
        }
        /// <summary>
        /// Builds a scrollable panel whose main table is always visible. A `details` table
        /// (preview, number, title, note, issue text, DWG export) stays hidden until the toggle
        /// button is pressed.
        /// </summary>
        Control BuildSheetInspector()
        {
            Panel panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = AppTheme.Surface, Padding = new Padding(10), Margin = new Padding(0) };
            TableLayoutPanel planel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = new Padding(0) };
            planel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.Controls.Add(planel);
            TableLayoutPanel details = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Visible = false };
            details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _selectionScope = AppTheme.Label("选中图纸", 10, true);
            AddInspectorControl(planel, _selectionScope);
            _paperPreview = new PaperLayoutPreview { Height = 100, Dock = DockStyle.Fill, Margin = new Padding(0, 7, 0, 7) };
            AddInspectorControl(details, _paperPreview);
            _effectiveSpecs = AppTheme.Label("尺寸示意；生成预览后检查实际内容", 8.5f, false, AppTheme.Muted);
            _effectiveSpecs.Dock = DockStyle.Fill;
            AddInspectorControl(planel, _effectiveSpecs);
            _sheetNumber = new TextBox();
            _sheetTitle = new TextBox();
            _sheetNote = new TextBox();
            AddInspectorField(details, "图号", _sheetNumber);
            AddInspectorField(details, "图名", _sheetTitle);
            AddInspectorField(details, "备注", _sheetNote);
            AddInspectorControl(details, WorkbenchButton("从图中重取图号图名", OnWorkbenchRepickMetadata, false, 174));
            // Number, title and note are committed only when the text box loses focus, not on each
            // keystroke.
            _sheetNumber.Leave += delegate { EditWorkbenchMetadata(); };
            _sheetTitle.Leave += delegate { EditWorkbenchMetadata(); };
            _sheetNote.Leave += delegate { EditWorkbenchMetadata(); };
            _sheetSizingMode = AppTheme.ComboBox(260);
            // Index 0 inherits the task's sizing, and the other two fix either the scale or the
            // paper size for the selection.
            _sheetSizingMode.Items.AddRange(new object[] { "继承任务规格", "本次选择固定比例", "本次选择固定图幅" });
            _sheetSizingMode.SelectedIndex = 0;
            AddInspectorCompactField(planel, "尺寸方式", _sheetSizingMode);
            // The scale spans 0.01 to 1,000,000 and starts at 100, meaning 1:100.
            _sheetScale = new NumericUpDown { Minimum = 0.01m, Maximum = 1000000, DecimalPlaces = 2, Value = 100, ThousandsSeparator = true };
            AddInspectorCompactField(planel, "比例 1 :", _sheetScale);
            _sheetPaper = AppTheme.ComboBox(260);
            // The paper presets come from `WorkbenchEditingPolicy.PaperPresets`. Selecting index 1
            // requires at least two presets.
            _sheetPaper.Items.AddRange(System.Linq.Enumerable.ToArray<object>(
                System.Linq.Enumerable.Cast<object>(WorkbenchEditingPolicy.PaperPresets)));
            _sheetPaper.SelectedIndex = 1;
            AddInspectorCompactField(planel, "纸张大小", _sheetPaper);
            // The defaults of 420 by 297 mm are the A3 long and short edges.
            _sheetPaperLong = new NumericUpDown { Minimum = 1, Maximum = 1000000, DecimalPlaces = 2, Value = 420, ThousandsSeparator = true, Dock = DockStyle.Fill };
            _sheetPaperShort = new NumericUpDown { Minimum = 1, Maximum = 1000000, DecimalPlaces = 2, Value = 297, ThousandsSeparator = true, Dock = DockStyle.Fill };
            TableLayoutPanel paperSize = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
            paperSize.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            paperSize.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            paperSize.Controls.Add(AppTheme.Label("长边 mm", 8.5f, false, AppTheme.Muted), 0, 0);
            paperSize.Controls.Add(AppTheme.Label("短边 mm", 8.5f, false, AppTheme.Muted), 1, 0);
            paperSize.Controls.Add(_sheetPaperLong, 0, 1);
            paperSize.Controls.Add(_sheetPaperShort, 1, 1);
            _sheetPaperDimensions = paperSize;
            AddInspectorControl(planel, paperSize);
            _sheetStyle = AppTheme.ComboBox(260);
            // Index 0 means inherit, and each later index k is a copy of `_cboStyle` item k-1.
            _sheetStyle.Items.Add("继承任务样式");
            foreach (object item in _cboStyle.Items) _sheetStyle.Items.Add(item);
            _sheetStyle.SelectedIndex = 0;
            AddInspectorCompactField(planel, "线条样式", _sheetStyle);
            _sheetPrinter = AppTheme.ComboBox(260);
            _sheetPrinter.Items.Add("使用上方打印设备");
            foreach (object item in _cboPrinter.Items) _sheetPrinter.Items.Add(item);
            _sheetPrinter.SelectedIndex = 0;
            AddInspectorCompactField(planel, "本张设备", _sheetPrinter);
            _sheetPrinter.SelectedIndexChanged += delegate {
                // Ignored during programmatic updates and while a batch runs. Index 0 stores an
                // empty printer for each selected sheet, and any other index stores the chosen
                // printer's text. The workbench then refreshes and saves.
                if (_workbenchUpdating || _batchRunning) return;
                foreach (WorkbenchSheet sheet in SelectedWorkbenchSheets())
                    sheet.State.Printer = _sheetPrinter.SelectedIndex > 0 ? _sheetPrinter.Text : "";
                RefreshWorkbench();
                SaveWorkbenchTaskQuietly();
            };
            // Every sizing control sends its change through `ApplyInspectorSizing`, so any one of
            // them re-applies the whole sizing state.
            _sheetSizingMode.SelectedIndexChanged += delegate { ApplyInspectorSizing(); };
            _sheetScale.ValueChanged += delegate { ApplyInspectorSizing(); };
            _sheetPaper.SelectedIndexChanged += delegate { ApplyInspectorSizing(); };
            _sheetPaperLong.ValueChanged += delegate { ApplyInspectorSizing(); };
            _sheetPaperShort.ValueChanged += delegate { ApplyInspectorSizing(); };
            _sheetStyle.SelectedIndexChanged += delegate { ApplyInspectorStyle(); };
            FlowLayoutPanel sizeButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 6, 0, 0) };
            sizeButtons.Controls.Add(WorkbenchButton("恢复继承", delegate { ResetSheetOverrides(); }, false, 96));
            AddInspectorControl(planel, sizeButtons);
            // Toggles whether the hidden `details` table is shown.
            AddInspectorControl(planel, WorkbenchButton("图号、图名与更多信息 ▾", delegate { details.Visible = !details.Visible; }, false, 210));
            _sheetIssue = AppTheme.Label("", 8.5f, false, AppTheme.Muted);
            _sheetIssue.Dock = DockStyle.Fill;
            AddInspectorControl(details, _sheetIssue);
            AddInspectorControl(details, WorkbenchButton("导出 DWG", OnWorkbenchExportDwg, false, 100));
            AddInspectorControl(planel, details);
            // A change to the task-level printer or style refreshes the whole workbench, because
            // sheets set to inherit depend on it.
            _cboPrinter.SelectedIndexChanged += delegate { RefreshWorkbench(); };
            _cboStyle.SelectedIndexChanged += delegate { RefreshWorkbench(); };
            return panel;
        }
    }
}
