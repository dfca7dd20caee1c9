/*
 * Builds part of the batch print form's layout in code. The line style, printer and print-order
 * pickers, plus a collapsible recognition panel, are placed above the existing content of the
 * first tab. Static inspector helpers stack a label and a control as rows of a one-column
 * TableLayoutPanel. The task results tab gets an action bar, the file grid with its context menu,
 * and the log box. BuildQuickPrintSettings takes over _tabs.TabPages[0].Controls[0], so the first
 * tab must already hold its content before it runs. The order handlers check the shared
 * _workbenchReady, _workbenchUpdating and _batchRunning flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using WinFormsApp = System.Windows.Forms.Application;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        private void BuildQuickPrintSettings()
        {
            FlowLayoutPanel row = new FlowLayoutPanel
            {
                Name = "QuickPrintSettings",
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                Margin = Padding.Empty,
                Padding = new Padding(0, 0, 0, 3)
            };
            // Each setting goes into its own non-wrapping slot, with its value control fixed at
            // 180 px. When the outer row wraps, a title therefore never gets split from its
            // control.
            Action<string, Control> add = (title, value) =>
            {
                FlowLayoutPanel slot = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 12, 0) };
                Label label = AppTheme.Label(title, 9F, true);
                label.Margin = new Padding(0, 6, 7, 0);
                slot.Controls.Add(label);
                value.Dock = DockStyle.None;
                value.Width = 180;
                value.Margin = Padding.Empty;
                slot.Controls.Add(value);
                row.Controls.Add(slot);
            };
            add("线条样式", _cboStyle);
            add("打印设备", _cboPrinter);
            FlowLayoutPanel flow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            _rdoRowFirst.Text = "横向优先";
            _rdoColFirst.Text = "纵向优先";
            _chkRightToLeft.Text = "右 → 左";
            _chkBottomToTop.Text = "下 → 上";
            // Clearing MaximumSize and turning on AutoSize sizes each option to its full text, so
            // labels are not clipped at a narrow limit.
            foreach (Control control in new Control[] { _rdoRowFirst, _rdoColFirst, _chkRightToLeft, _chkBottomToTop })
            {
                control.MaximumSize = Size.Empty;
                control.AutoSize = true;
            }
            flow.Controls.AddRange(new Control[] { _rdoRowFirst, _rdoColFirst });
            add("打印顺序", flow);
            // The first control on the selection tab is removed and moved into the bottom row of a
            // new three-row table. The two auto-sized rows above it hold the settings and
            // recognition panels, and the 100% row gives it the rest of the height. If the tab has
            // no control, the index lookup throws.
            TabPage selection = _tabs.TabPages[0];
            Control old = selection.Controls[0];
            selection.Controls.Remove(old);
            TableLayoutPanel workbenchTop = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty
            };
            workbenchTop.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            workbenchTop.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            workbenchTop.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            workbenchTop.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // Docking to Fill, not Top, lets the settings row stretch across the table cell it now
            // sits in.
            row.Dock = DockStyle.Fill;
            workbenchTop.Controls.Add(row, 0, 0);
            workbenchTop.Controls.Add(BuildRecognitionPanel(), 0, 1);
            workbenchTop.Controls.Add(old, 0, 2);
            selection.Controls.Add(workbenchTop);

            _cboPrinter.SelectedIndexChanged += (s, e) => SaveWorkbenchPreferences();
            _cboStyle.SelectedIndexChanged += (s, e) => SaveWorkbenchPreferences();
            // One handler serves all four order controls. It skips programmatic updates and
            // running batches, and it also skips the step where neither radio button is checked.
            // This keeps the workbench from being reordered or saved in a half-switched state.
            EventHandler orderChanged = (s, e) =>
            {
                if (!_workbenchReady || _workbenchUpdating || _batchRunning) return;
                if (!_rdoRowFirst.Checked && !_rdoColFirst.Checked) return;
                ReorderWorkbenchByPosition();
                SaveWorkbenchPreferences();
            };
            _rdoRowFirst.CheckedChanged += orderChanged;
            _rdoColFirst.CheckedChanged += orderChanged;
            _chkRightToLeft.CheckedChanged += orderChanged;
            _chkBottomToTop.CheckedChanged += orderChanged;
        }

        private Control BuildRecognitionPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Name = "RecognitionPanel",
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 38,
                ColumnCount = 1,
                RowCount = 0,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 3),
                Padding = new Padding(4),
                BackColor = AppTheme.Surface
            };
            // A reference is kept in _recognitionPanel so other parts of the form can reach the
            // panel after it has been placed in the layout.
            _recognitionPanel = panel;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // RowCount++ returns the old count, and that count is used as the new row's index.
            // Each control added this way gets its own auto-sized row at the bottom.
            Action<Control> addFullWidth = control =>
            {
                int index = panel.RowCount++;
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.Controls.Add(control, 0, index);
            };
            FlowLayoutPanel scope = SettingRow(AppTheme.Label("识别空间", 9F, true),
                _rdoScopeCurrent, _rdoScopeModel, _rdoScopeLayout, _rdoScopeBoth, _rdoScopeSelected);
            foreach (Control control in scope.Controls)
            {
                control.AutoSize = true;
                control.MaximumSize = Size.Empty;
            }
            addFullWidth(scope);
            // The details host starts hidden. Its row is later given a fixed 0 px height, so the
            // collapsed panel shows only the scope row.
            Panel detailHost = new Panel
            {
                Name = "RecognitionDetails",
                Dock = DockStyle.Fill,
                Height = 160,
                AutoScroll = true,
                Visible = false
            };
            TableLayoutPanel detail = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2
            };
            // The details use two columns: a fixed 110 px column for field titles and a column
            // that takes the remaining width for editors.
            detail.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            detailHost.Controls.Add(detail);
            _adaptiveSettingRows.Add(detail, new List<WorkbenchSettingRow>());
            SettingField(detail, "识别区域", SettingRow(
                WorkbenchButton("连续框选", OnPickPrintArea), WorkbenchButton("移除所选", (s, e) => RemoveSelectedArea()),
                WorkbenchButton("清空区域", (s, e) => ClearSelectedAreas())));
            _lstSelectedAreas.Height = 54;
            SettingField(detail, "已选区域", _lstSelectedAreas);
            SettingField(detail, "图框来源", SettingRow(
                _chkPickFrameLayers, _chkPickFrameBlocks, WorkbenchButton("从图中选择", OnPickFrameSources)));
            _lstSelectedSources.Height = 54;
            SettingField(detail, "图层 / 图框块", _lstSelectedSources);
            SettingField(detail, "标题查找", _cboMetadataSearch);
            SettingField(detail, "识别置信度", _numConfidence);
            Button toggle = WorkbenchButton("区域 / 来源 ▾", null, false, 126);
            // The expanded flag and detailStyle are captured by the toggle button, the scope radio
            // handler and the Layout handler below. All three read and write the same state.
            bool expanded = false;
            RowStyle detailStyle = new RowStyle(SizeType.Absolute, 0F);
            Action<bool> expand = value =>
            {
                expanded = value;
                // Switching between 0 and 160 px on the shared row style is what opens and closes
                // the details. Visible is switched along with it so a hidden host cannot take
                // input.
                detailStyle.Height = value ? 160F : 0F;
                detailHost.Visible = value;
                toggle.Text = value ? "收起详情 ▴" : "区域 / 来源 ▾";
            };
            toggle.Click += (s, e) => expand(!expanded);
            // Choosing the selected-area scope opens the details, because the area picking buttons
            // and lists live there. Unchecking it does not collapse them.
            _rdoScopeSelected.CheckedChanged += (s, e) => { if (_rdoScopeSelected.Checked) expand(true); };
            scope.Controls.Add(toggle);
            BuildCompactSourceButtons(scope);
            addFullWidth(detailHost);
            // The auto-size style that addFullWidth gave the details row is swapped for
            // detailStyle, so the expand toggle controls that row's height.
            panel.RowStyles[panel.RowCount - 1] = detailStyle;
            // AutoSize is off, so the height is worked out by hand. It is the panel padding plus
            // each child's preferred height, measured at the inner width (at least 100 px), plus
            // that child's margins. The details host counts as a fixed 160 px only while expanded.
            // Example: padding 4 gives 8; a scope row that prefers 30 px with 6 px of margin makes
            // a collapsed height of 44.
            panel.Layout += (s, e) =>
            {
                int height = panel.Padding.Vertical;
                foreach (Control child in panel.Controls)
                {
                    if (child == detailHost)
                    {
                        if (expanded) height += 160 + child.Margin.Vertical;
                    }
                    else height += child.GetPreferredSize(new Size(Math.Max(100, panel.ClientSize.Width - panel.Padding.Horizontal), 0)).Height + child.Margin.Vertical;
                }
                // Height is set only when it changes, so the resize it causes does not trigger the
                // same layout pass again and again.
                if (panel.Height != height) panel.Height = height;
            };
            ObserveSettingChanges(panel);
            return panel;
        }

        private static void AddInspectorControl(TableLayoutPanel parent, Control control)
        {
            // This appends one auto-sized row at the bottom of the one-column parent and puts the
            // control in it, so inspector items stack in the order they are added.
            int row = parent.RowCount++;
            parent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Margin = new Padding(0, 3, 0, 5);
            parent.Controls.Add(control, 0, row);
            ConstrainWorkbenchControl(parent, control);
        }

        private static void AddInspectorField(TableLayoutPanel parent, string name, Control control)
        {
            // The caption and its control take two separate rows, with a muted small label above
            // an editor that fills the width.
            AddInspectorControl(parent, AppTheme.Label(name, 8.5F, false, AppTheme.Muted));
            control.Dock = DockStyle.Fill;
            control.Font = AppTheme.Font(9F);
            AddInspectorControl(parent, control);
        }

        private static void AddInspectorCompactField(TableLayoutPanel parent, string name, Control control)
        {
            // A compact field keeps its caption and control on one row: 30% for the label and 70%
            // for the control. A minimum height of 26 px stops the control from collapsing below a
            // usable size.
            TableLayoutPanel row = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 2,
                Margin = Padding.Empty
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70F));
            Label label = AppTheme.Label(name, 9F);
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            control.Dock = DockStyle.Fill;
            control.MinimumSize = new Size(0, 26);
            row.Controls.Add(label, 0, 0);
            row.Controls.Add(control, 1, 0);
            AddInspectorControl(parent, row);
            ConstrainWorkbenchControl(row, control);
        }

        private void BuildTaskResults(TabPage page)
        {
            // Existing controls are cleared first, so the page is always rebuilt from scratch.
            page.Controls.Clear();
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // The log row starts at 76 px. arrangeActions then resets it based on the log font.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));

            FlowLayoutPanel actions = new FlowLayoutPanel
            {
                Name = "FileQueueActions",
                Height = 38,
                Dock = DockStyle.Fill,
                WrapContents = false,
                AutoScroll = true,
                Margin = Padding.Empty
            };
            // After files or a folder are added, the second tab is shown so the user sees the
            // updated list.
            actions.Controls.Add(WorkbenchButton("添加文件", (s, e) => { OnWorkbenchAddFiles(s, e); _tabs.SelectedIndex = 1; }));
            actions.Controls.Add(WorkbenchButton("添加文件夹", (s, e) => { OnWorkbenchAddFolder(s, e); _tabs.SelectedIndex = 1; }));
            actions.Controls.Add(WorkbenchButton("自动批量 PDF", (s, e) => StartAutomaticFolderPrint(), true, 140));
            actions.Controls.Add(WorkbenchButton("逐文件核对打印", (s, e) => StartFolderReview(null), false, 150));
            actions.Controls.Add(WorkbenchButton("暂停核对", (s, e) => { _folderReviewActive = false; _folderReviewSource = null; RefreshWorkbench(); }));
            actions.Controls.Add(WorkbenchButton("保存任务", OnWorkbenchSaveTask));
            actions.Controls.Add(WorkbenchButton("打开任务", OnWorkbenchOpenTask));
            actions.Controls.Add(WorkbenchButton("继续剩余文件", OnWorkbenchRetryFailed, true, 140));
            actions.Controls.Add(WorkbenchButton("清空列表", (s, e) => ClearWorkbenchFileList()));
            // The buttons get fixed sizes: each is as wide as its measured text plus 14, and all
            // share a height of max(30, font height + 14). The bar does not wrap, so when the
            // total width is wider than the bar, a horizontal scrollbar appears. Its height is
            // then added so the buttons stay visible. For example, with a 17 px font each button
            // is 31 px tall, and the bar is 35 px, plus the scrollbar height when the buttons
            // overflow.
            Action arrangeActions = () =>
            {
                int needed = 0;
                int height = Math.Max(30, actions.Font.Height + 14);
                foreach (Control control in actions.Controls)
                {
                    control.AutoSize = false;
                    control.Padding = Padding.Empty;
                    control.Width = TextRenderer.MeasureText(control.Text, control.Font).Width + 14;
                    control.Height = height;
                    control.Margin = new Padding(0, 0, 4, 4);
                    needed += control.Width + control.Margin.Horizontal;
                }
                int desiredHeight = height + 4 + (needed > actions.ClientSize.Width ? SystemInformation.HorizontalScrollBarHeight : 0);
                if (actions.Height != desiredHeight) actions.Height = desiredHeight;
                // The log row holds about four lines of log text plus 12 px, but never less than
                // 60. For example, a 15 px font gives 72.
                root.RowStyles[2].Height = Math.Max(60, _txtLog.Font.Height * 4 + 12);
            };
            actions.SizeChanged += (s, e) => arrangeActions();
            actions.FontChanged += (s, e) => arrangeActions();
            root.Controls.Add(actions, 0, 0);

            _gridFiles.Dock = DockStyle.Fill;
            // Any earlier context menu is disposed before a new one is assigned, so rebuilding the
            // page does not keep old menus alive.
            _gridFiles.ContextMenuStrip?.Dispose();
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("核对此文件", null, (s, e) =>
            {
                // Only a current row whose Tag is a WorkbenchSource starts a review. Empty or
                // untagged rows are ignored.
                WorkbenchSource source = _gridFiles.CurrentRow?.Tag as WorkbenchSource;
                if (source != null) StartFolderReview(source);
            });
            menu.Items.Add("打开原图", null, (s, e) => OpenSelectedBatchDrawing());
            menu.Items.Add("继续本任务出图", null, OnWorkbenchRetryFailed);
            menu.Items.Add("从任务移除此文件", null, (s, e) => RemoveWorkbenchResultSource());
            _gridFiles.ContextMenuStrip = menu;
            root.Controls.Add(_gridFiles, 0, 1);
            _txtLog.Dock = DockStyle.Fill;
            root.Controls.Add(_txtLog, 0, 2);
            page.Controls.Add(root);
            // This first call sizes the buttons and the log row before any resize or font change
            // has happened.
            arrangeActions();
        }
    }
}
