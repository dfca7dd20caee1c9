/*
 * Builds the batch tab of the form and handles its folder estimate action. The tab has a row of
 * list buttons with a right-aligned start button, a read-only grid of queued DWG files with hidden
 * columns for per-file data, the output and run options, and a progress bar with its label. File
 * and folder additions go through AddFileRow and are then saved with SaveBatchCheckpoint, while
 * removal renumbers the rows and clearing empties the checkpoint store. The folder estimate runs
 * FolderEstimateService.Scan on the UI thread, reuses the batch progress bar and label for
 * feedback, and opens a modal summary of the returned report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CadBatchPrint.Core;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Creates every control on the page and stores the ones other code needs in form fields,
        /// so it must run before anything reads _gridFiles, the option checkboxes or the progress
        /// controls.
        /// </summary>
        private void BuildBatchTab(TabPage page)
        {
            // Four rows: an 8 px spacer, the 58 px button bar, the file grid taking all remaining
            // height, and a fixed 130 px options block.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(8) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 130));
            page.Controls.Add(layout);
            // An empty panel fills the spacer row so the button bar starts in row 1.
            layout.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 0);

            var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            actions.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            var listButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 8, 0, 8) };
            var btnAdd = AppTheme.Button("添加文件", false, 100);
            var btnAddFolder = AppTheme.Button("添加文件夹", false, 112);
            var btnEstimateFolder = AppTheme.Button("文件夹估价", true, 112);
            var btnRemove = AppTheme.Button("移除选中", false, 100);
            var btnClear = AppTheme.Button("清空", false, 78);
            listButtons.Controls.AddRange(new Control[] { btnAdd, btnAddFolder, btnEstimateFolder, btnRemove, btnClear });
            var startHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 8) };
            // Dock is turned off so the button keeps its own size and can be placed by hand inside
            // its 170 px host.
            var btnStart = AppTheme.Button("开始批量出图", true, 160); _btnStartBatch = btnStart; btnStart.Dock = DockStyle.None;
            btnStart.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnStart.Location = new Point(4, 8);
            // Keeps the button flush right as the host resizes. For example, a 170 px host and a
            // 160 px button give x = 10. Math.Max stops x from going negative when the host is
            // narrower than the button.
            startHost.Resize += (s, e) => btnStart.Location = new Point(Math.Max(0, startHost.ClientSize.Width - btnStart.Width), 8);
            startHost.Controls.Add(btnStart);
            actions.Controls.Add(listButtons, 0, 0);
            actions.Controls.Add(startHost, 1, 0);
            layout.Controls.Add(actions, 0, 1);

            var gridPanel = new BorderedPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Surface, Padding = new Padding(1), Margin = new Padding(0, 8, 0, 0) };
            _gridFiles = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ReadOnly = true };
            _gridFiles.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "序号", FillWeight = 8 });
            _gridFiles.Columns.Add(new DataGridViewTextBoxColumn { Name = "path", HeaderText = "文件路径", FillWeight = 70 });
            _gridFiles.Columns.Add(new DataGridViewTextBoxColumn { Name = "status", HeaderText = "处理状态", FillWeight = 22 });
            // The hidden columns carry per-file data that is looked up by column Name. The first
            // column has no Name and can only be reached by index.
            _gridFiles.Columns.Add(new DataGridViewTextBoxColumn { Name = "root", HeaderText = "来源目录", Visible = false });
            _gridFiles.Columns.Add(new DataGridViewTextBoxColumn { Name = "output", HeaderText = "输出路径", Visible = false });
            _gridFiles.Columns.Add(new DataGridViewTextBoxColumn { Name = "frames", HeaderText = "图框数", Visible = false });
            _gridFiles.Columns.Add(new DataGridViewTextBoxColumn { Name = "repaired", HeaderText = "自动修复字体", Visible = false });
            _gridFiles.Columns.Add(new DataGridViewTextBoxColumn { Name = "deferred", HeaderText = "待人工字体", Visible = false });
            AppTheme.StyleGrid(_gridFiles);
            _gridFiles.CellDoubleClick += OnBatchFileCellDoubleClick;
            // A right-click normally leaves the selection unchanged, so the row under the cursor
            // is selected here first. The context menu actions then act on that row. RowIndex
            // below zero is the header row and is ignored.
            _gridFiles.CellMouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
                _gridFiles.ClearSelection();
                _gridFiles.Rows[e.RowIndex].Selected = true;
                // The current cell is moved to the visible path column, because WinForms rejects a
                // hidden cell as the current cell.
                _gridFiles.CurrentCell = _gridFiles.Rows[e.RowIndex].Cells["path"];
            };
            var menu = new ContextMenuStrip();
            var openItem = new ToolStripMenuItem("打开此图纸");
            var resetItem = new ToolStripMenuItem("重新加入待打印");
            openItem.Click += (s, e) => OpenSelectedBatchDrawing();
            resetItem.Click += (s, e) => ResetSelectedBatchRows();
            menu.Items.Add(openItem); menu.Items.Add(resetItem);
            _gridFiles.ContextMenuStrip = menu;
            gridPanel.Controls.Add(_gridFiles);
            layout.Controls.Add(gridPanel, 0, 2);

            var optionsPanel = new BorderedPanel { Dock = DockStyle.Fill, BackColor = AppTheme.Surface, Padding = new Padding(16, 8, 16, 8), Margin = new Padding(0, 10, 0, 0) };
            var options = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            options.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            options.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            options.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var outputLine = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1 };
            outputLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78));
            outputLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            outputLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132));
            outputLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            outputLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            var lblOut = AppTheme.Label("PDF 保存到", 9f, true, AppTheme.Muted); lblOut.Margin = new Padding(0, 10, 8, 0);
            // Starts disabled because "same DWG folder" is checked by default, which makes a
            // custom output folder meaningless.
            _txtOutputFolder = new TextBox { Dock = DockStyle.Fill, Height = 32, Font = AppTheme.Font(9f, FontStyle.Regular), BorderStyle = BorderStyle.FixedSingle, Enabled = false, Margin = new Padding(0, 5, 10, 0) };
            _chkSameDwgFolder = OptionCheck("同 DWG 目录"); _chkSameDwgFolder.Checked = true; _chkSameDwgFolder.Margin = new Padding(0, 10, 8, 0);
            // Preserving the directory structure only applies to a separate output folder, so it
            // stays disabled while the same-folder option is on.
            _chkPreserveDirectoryStructure = OptionCheck("保留目录结构"); _chkPreserveDirectoryStructure.Checked = true; _chkPreserveDirectoryStructure.Enabled = false; _chkPreserveDirectoryStructure.Margin = new Padding(0, 10, 8, 0);
            var btnBrowse = AppTheme.Button("选择目录", false, 90); btnBrowse.Height = 32; btnBrowse.Margin = new Padding(0, 4, 0, 0);
            // Turning same-folder off enables the custom folder box and the structure option, and
            // turning it on disables them. Each change is pushed through SyncOutputSettings.
            _chkSameDwgFolder.CheckedChanged += (s, e) =>
            {
                _txtOutputFolder.Enabled = !_chkSameDwgFolder.Checked;
                _chkPreserveDirectoryStructure.Enabled = !_chkSameDwgFolder.Checked;
                SyncOutputSettings(false);
            };
            _txtOutputFolder.TextChanged += (s, e) => SyncOutputSettings(false);
            // Setting the text raises TextChanged and a sync. Unchecking same-folder afterwards
            // enables the text box and syncs again, so the selected path takes effect even if the
            // box was disabled before.
            btnBrowse.Click += (s, e) => { using (var dlg = new FolderBrowserDialog()) if (dlg.ShowDialog() == DialogResult.OK) { _txtOutputFolder.Text = dlg.SelectedPath; _chkSameDwgFolder.Checked = false; } };
            outputLine.Controls.Add(lblOut, 0, 0);
            outputLine.Controls.Add(_txtOutputFolder, 1, 0);
            outputLine.Controls.Add(_chkSameDwgFolder, 2, 0);
            outputLine.Controls.Add(_chkPreserveDirectoryStructure, 3, 0);
            outputLine.Controls.Add(btnBrowse, 4, 0);
            options.Controls.Add(outputLine, 0, 0);

            var optionFlags = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            _chkBatchReviewEachFile = OptionCheck("每个文件打印前复核"); _chkBatchReviewEachFile.Checked = true; _chkBatchReviewEachFile.Margin = new Padding(0, 4, 22, 0);
            _chkCloseBatchDocuments = OptionCheck("完成后关闭批次打开的图纸"); _chkCloseBatchDocuments.Checked = true; _chkCloseBatchDocuments.Margin = new Padding(0, 4, 22, 0);
            _chkOpenOutputFolderAfterPrint = OptionCheck("打印后打开输出文件夹");
            // The saved preference is loaded before the CheckedChanged handler is attached, so
            // restoring it does not write it straight back.
            _chkOpenOutputFolderAfterPrint.Checked = OutputFolderPreferenceStore.Load();
            _chkOpenOutputFolderAfterPrint.Margin = new Padding(0, 4, 0, 0);
            _chkOpenOutputFolderAfterPrint.CheckedChanged += (s, e) => OutputFolderPreferenceStore.Save(_chkOpenOutputFolderAfterPrint.Checked);
            _tips.SetToolTip(_chkBatchReviewEachFile, "取消后将连续打印识别到的全部图框，不再逐文件停顿确认。");
            _tips.SetToolTip(_chkCloseBatchDocuments, "默认关闭且不保存批次临时打开的 DWG；取消后文件会留在 AutoCAD 中供人工检查。");
            _tips.SetToolTip(_chkOpenOutputFolderAfterPrint, "PDF 全部输出成功后只打开一次文件夹；单个 PDF 会直接选中文件。");
            optionFlags.Controls.AddRange(new Control[] { _chkBatchReviewEachFile, _chkCloseBatchDocuments, _chkOpenOutputFolderAfterPrint });
            options.Controls.Add(optionFlags, 0, 1);

            var progressLine = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0, 4, 0, 0) };
            progressLine.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            progressLine.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330));
            _batchProgress = new ProgressBar { Dock = DockStyle.Fill, Height = 14, Minimum = 0, Maximum = 100, Value = 0, Margin = new Padding(0, 8, 16, 6) };
            _lblBatchProgress = new Label { Dock = DockStyle.Fill, Text = "尚未开始", TextAlign = ContentAlignment.MiddleLeft, Font = AppTheme.Font(8.5f, FontStyle.Bold), ForeColor = AppTheme.Primary, AutoEllipsis = true };
            progressLine.Controls.Add(_batchProgress, 0, 0); progressLine.Controls.Add(_lblBatchProgress, 1, 0);
            options.Controls.Add(progressLine, 0, 2);
            optionsPanel.Controls.Add(options);
            layout.Controls.Add(optionsPanel, 0, 3);
            // The first sync runs only after the checkbox and text box exist, because it reads
            // their state.
            SyncOutputSettings(true);

            btnAdd.Click += (s, e) =>
            {
                var dlg = new OpenFileDialog { Multiselect = true, Filter = "DWG 文件|*.dwg" };
                // Single files are added with a null source root, while folder adds pass the
                // chosen folder. The checkpoint is saved once after the whole selection rather
                // than once per file.
                using (dlg) if (dlg.ShowDialog() == DialogResult.OK) { foreach (var file in dlg.FileNames) AddFileRow(file, null, false); SaveBatchCheckpoint(); }
            };
            btnAddFolder.Click += (s, e) =>
            {
                using (var dlg = new FolderBrowserDialog()) if (dlg.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // Searches subfolders as well, and sorts paths case-insensitively so the
                        // rows appear in a stable order whatever order the file system returns.
                        var files = Directory.GetFiles(dlg.SelectedPath, "*.dwg", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
                        // AddFileRow returns false for files it does not add, so the logged count
                        // can be smaller than the number scanned.
                        int added = 0; foreach (var file in files) if (AddFileRow(file, dlg.SelectedPath, false)) added++;
                        SaveBatchCheckpoint();
                        Log($"从文件夹新增 {added} 个 DWG（扫描到 {files.Length} 个，包含子文件夹）。");
                    }
                    catch (Exception ex) { Log("读取文件夹失败：" + ex.Message); }
                }
            };
            btnEstimateFolder.Click += OnEstimateFolder;
            // Rows are renumbered after removal so the sequence column stays contiguous, and the
            // shortened queue is saved.
            btnRemove.Click += (s, e) => { foreach (DataGridViewRow row in _gridFiles.SelectedRows) _gridFiles.Rows.Remove(row); Renumber(); SaveBatchCheckpoint(); };
            // Clearing is refused while a batch is running. Otherwise the stored checkpoint is
            // deleted rather than saved as an empty list.
            btnClear.Click += (s, e) => { if (_batchRunning) { MessageBox.Show("请先停止当前批量任务，再清空队列。", "批量任务正在运行", MessageBoxButtons.OK, MessageBoxIcon.Information); return; } _gridFiles.Rows.Clear(); BatchCheckpointStore.Clear(); };
            btnStart.Click += OnStartBatch;
        }

        /// <summary>
        /// Runs only when the feature check passes and a folder is chosen. The scan is synchronous,
        /// so the button is disabled and the wait cursor shown until it returns or throws.
        /// </summary>
        private void OnEstimateFolder(object sender, EventArgs e)
        {
            if (!EnsureFeature("cad.folder_estimate", "文件夹估价")) return;
            using (var dlg = new FolderBrowserDialog { Description = "选择需要统计图纸数量和图幅的文件夹" })
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                // A sender that is not a Button counts as enabled, so the finally block has a
                // value to restore either way.
                var button = sender as Button; bool oldEnabled = button == null || button.Enabled;
                try
                {
                    if (button != null) button.Enabled = false;
                    UseWaitCursor = true;
                    _batchProgress.Value = 0;
                    _lblBatchProgress.Text = "正在读取文件夹……";
                    // The callback is invoked during the synchronous scan and updates the shared
                    // batch progress controls.
                    var report = FolderEstimateService.Scan(dlg.SelectedPath, (current, total, file) =>
                    {
                        // Turns the count into a 0–100 value, guarding against a total of zero.
                        // For example, current 3 of total 8 gives 300 / 8 = 37 with integer
                        // division, and the clamp keeps the value inside the ProgressBar range.
                        int percent = total <= 0 ? 0 : Math.Max(0, Math.Min(100, current * 100 / total));
                        _batchProgress.Value = percent;
                        _lblBatchProgress.Text = $"估价扫描 {current}/{total}：{Path.GetFileName(file)}";
                        // DoEvents lets the window repaint the progress while the scan blocks the
                        // UI thread. The disabled button prevents starting a second scan from
                        // inside that message loop.
                        Application.DoEvents();
                    });
                    // Forced to 100, since the last callback may not have reached the full count.
                    _batchProgress.Value = 100;
                    _lblBatchProgress.Text = $"估价完成：{report.FileCount} 个 DWG，约 {report.SheetCount} 张图纸";
                    Log($"文件夹估价完成：{report.FileCount} 个 DWG，识别 {report.SheetCount} 张，面积 {report.TotalAreaSquareMetres:F2}㎡。报告：{report.ReportPath}");
                    ShowEstimateReport(report);
                }
                catch (Exception ex)
                {
                    // Any scan failure is shown in three places: the progress label, the log and a
                    // message box.
                    _lblBatchProgress.Text = "估价扫描失败";
                    Log("文件夹估价扫描失败：" + ex.Message);
                    MessageBox.Show("文件夹估价扫描失败：" + ex.Message, "文件夹估价", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Runs on both success and failure, so the cursor and the button state are
                    // always restored.
                    UseWaitCursor = false;
                    if (button != null) button.Enabled = oldEnabled;
                }
            }
        }

        /// <summary>
        /// Shows the report in a modal window owned by this form. The using block disposes the
        /// window once it is closed.
        /// </summary>
        private void ShowEstimateReport(FolderEstimateReport report)
        {
            using (var form = new Form
            {
                Text = "文件夹估价汇总",
                Width = 760,
                Height = 560,
                MinimumSize = new Size(700, 500),
                StartPosition = FormStartPosition.CenterParent,
                BackColor = AppTheme.Background,
                Font = AppTheme.Font(9f, FontStyle.Regular),
                Icon = Icon
            })
            {
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(18) };
                // Rows: an 86 px summary, the paper-size grid taking the remaining height, a 58 px
                // note and a 48 px button bar.
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
                // Two summary lines: totals of files, sheets and area, then the A4 equivalent and
                // the counts of files with no frame found and files that failed to read.
                var summary = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = $"{report.FileCount} 个 DWG  ·  识别 {report.SheetCount} 张图纸  ·  {report.TotalAreaSquareMetres:F2} ㎡\r\n" +
                           $"约合 A4 {report.A4Equivalent:F1} 张  ·  未识别 {report.ZeroFrameFileCount} 个  ·  读取失败 {report.ErrorFileCount} 个",
                    Font = AppTheme.Font(12f, FontStyle.Bold),
                    ForeColor = AppTheme.Text,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                layout.Controls.Add(summary, 0, 0);

                var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "图幅/尺寸", FillWeight = 55 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "数量（张）", FillWeight = 20 });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "面积（㎡）", FillWeight = 25 });
                // One grid row per paper group, with the area pre-formatted to two decimals
                // because the column is plain text.
                foreach (var group in report.PaperGroups)
                    grid.Rows.Add(group.Label, group.Count, group.AreaSquareMetres.ToString("F2"));
                AppTheme.StyleGrid(grid);
                layout.Controls.Add(grid, 0, 1);

                var note = new Label
                {
                    Dock = DockStyle.Fill,
                    Text = "估价结果依据识别到的图框与物理图幅计算，仅供报价参考；未识别、非标准和损坏图纸请人工复核。\r\n报告已保存：" + report.ReportPath,
                    Font = AppTheme.Font(8.5f, FontStyle.Regular),
                    ForeColor = AppTheme.Muted,
                    AutoEllipsis = true
                };
                layout.Controls.Add(note, 0, 2);

                // With right-to-left flow, the first button added sits at the far right, so Close
                // ends up to the right of the report button.
                var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
                var btnClose = AppTheme.Button("关闭", true, 96);
                btnClose.Click += (s, e) => form.Close();
                var btnOpenReport = AppTheme.Button("查看报告", false, 110);
                // Explorer's /select switch opens the containing folder with the report file
                // highlighted. The path is quoted so spaces in it survive.
                btnOpenReport.Click += (s, e) => System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + report.ReportPath + "\"");
                actions.Controls.Add(btnClose);
                actions.Controls.Add(btnOpenReport);
                layout.Controls.Add(actions, 0, 3);
                form.Controls.Add(layout);
                // Passing this as owner centres the dialog on the form, matching StartPosition
                // CenterParent, and blocks the form until the dialog closes.
                form.ShowDialog(this);
            }
        }
    }
}
