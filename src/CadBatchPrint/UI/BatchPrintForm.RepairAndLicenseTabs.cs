/*
 * Builds two tabs of the batch-print form and wires their buttons: one runs plot preflight checks
 * and drawing repairs on the active AutoCAD document, and the other manages the machine's license.
 * Each repair handler follows the same order: check the feature with EnsureFeature, require an
 * active document, ask for confirmation, run the work under a document lock, regenerate the
 * display, then log and report. No repair saves the DWG, so the user can still inspect, undo or
 * close without saving. License handlers disable the license buttons, yield briefly, call
 * LicenseService, then repaint the labels through RefreshLicenseUi.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using acadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using CadBatchPrint.Core;
using CadBatchPrint.UI;
using System.Diagnostics;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Lays out a spacer row and a two-column grid, with a diagnostics card on the left and a
        /// repair-tools card on the right.
        /// </summary>
        private void BuildRepairTab(TabPage page)
        {
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                Padding = new Padding(8)
            };
            // Row 0 is a fixed 8-pixel spacer filled by an empty panel, so the cards start
            // slightly below the tab edge.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 0);

            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Card's first argument is the card title and the second is its subtitle; the button
            // stack is added into the card afterwards.
            Panel diag = AppTheme.Card("打印预检", "检查图层、颜色、字体和打印样式状态");
            FlowLayoutPanel diagButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(2, 12, 0, 0)
            };
            Button btnDiagnose = AppTheme.Button("检查当前图纸", true, 200);
            btnDiagnose.Click += OnDiagnoseCurrentDrawing;
            Button btnRepairText = AppTheme.Button("选择文字问号修复", false, 200);
            btnRepairText.Click += OnRepairSelectedText;
            Button btnRepairFont = AppTheme.Button("检查全图缺失字体", false, 200);
            btnRepairFont.Click += OnRepairCurrentDrawingFonts;
            Button btnAdvancedFont = AppTheme.Button("高级字体映射", false, 200);
            btnAdvancedFont.Click += OnAdvancedFontMapping;
            Button btnImportShx = AppTheme.Button("导入原 SHX 字体（本机库）", false, 200);
            btnImportShx.Click += OnImportShxFonts;
            // Buttons stack top to bottom in this order, with wrapping off, so they stay in one
            // column.
            diagButtons.Controls.AddRange(new Control[] { btnDiagnose, btnRepairText, btnRepairFont, btnAdvancedFont, btnImportShx });
            Label diagHint = AppTheme.Label("预检报告会区分 CTB/STB、不可打印图层、真彩色对象和缺失命名样式。", 8.5F, false, AppTheme.Muted);
            // A zero height in MaximumSize leaves the height free, so the hint wraps at 410 pixels
            // and grows downward.
            diagHint.MaximumSize = new Size(410, 0);
            diagHint.Margin = new Padding(2, 14, 0, 0);
            diagButtons.Controls.Add(diagHint);
            diag.Controls.Add(diagButtons);
            // Docking is resolved in reverse z-order, so moving the fill-docked stack to the front
            // lets it take only the space left by the card's other docked children.
            diagButtons.BringToFront();

            Panel repair = AppTheme.Card("修复工具", "所有修改都可在保存前目视检查或撤销");
            TableLayoutPanel repairButtons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 4,
                Padding = new Padding(2, 12, 2, 2)
            };
            repairButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            repairButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Four fixed 54-pixel rows give the 2×4 grid; seven cells hold buttons and cell (1,3)
            // holds the hint label.
            for (int repairRow = 0; repairRow < 4; repairRow++) repairButtons.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            // The five simple repairs share RunDrawingRepair and differ only in title,
            // confirmation text and the DrawingRepairService method, which returns how many items
            // it changed.
            AddRepairButton(repairButtons, "开启不打印图层", 0, 0, (s, e) => RunDrawingRepair("开启不打印图层", "将所有非外参的不可打印图层设为开启、解冻并允许打印。是否继续？", DrawingRepairService.EnableNonPlottableLayers));
            AddRepairButton(repairButtons, "显示不打印图层", 1, 0, (s, e) => RunDrawingRepair("显示不打印图层", "将不可打印图层临时开启并解冻，但仍保持不可打印属性。是否继续？", DrawingRepairService.RevealNonPlottableLayers));
            AddRepairButton(repairButtons, "转为索引色", 0, 1, (s, e) => RunDrawingRepair("转为索引色", "将真彩色图层和实体转换为最接近的 AutoCAD ACI 索引色。是否继续？", DrawingRepairService.ConvertTrueColorsToIndexed));
            AddRepairButton(repairButtons, "线条全白", 1, 1, (s, e) => RunDrawingRepair("线条全白", "将非外参图层和实体颜色设为 ACI 7。此操作会改变屏幕显示和出图颜色，是否继续？", DrawingRepairService.SetAllEntityAndLayerColorsToWhite));
            AddRepairButton(repairButtons, "纠正缺失打印样式", 0, 2, (s, e) => RunDrawingRepair("纠正缺失打印样式", "仅在 STB 图纸中把不存在的命名打印样式纠正为 Normal。是否继续？", DrawingRepairService.CorrectMissingNamedPlotStyles));
            // Plot-style conversion and block exploding need their own handlers, because one hands
            // off to an AutoCAD command and the other needs a user selection first.
            AddRepairButton(repairButtons, "CTB / STB 转换", 1, 2, OnConvertPlotStyleMode);
            AddRepairButton(repairButtons, "图块超级分解", 0, 3, OnSuperExplodeBlocks);
            Label repairHint = AppTheme.Label("“图块超级分解”只处理明确选中的图块；外参、代理对象和不能安全分解的块会保留。", 8.2F, false, AppTheme.Muted);
            repairHint.Dock = DockStyle.Fill;
            repairHint.TextAlign = ContentAlignment.MiddleLeft;
            repairButtons.Controls.Add(repairHint, 1, 3);
            repair.Controls.Add(repairButtons);
            // Brought to the front for the same docking reason as the diagnostics stack.
            repairButtons.BringToFront();

            grid.Controls.Add(diag, 0, 0);
            grid.Controls.Add(repair, 1, 0);
            root.Controls.Add(grid, 0, 1);
            page.Controls.Add(root);
        }

        /// <summary>
        /// Places one fill-docked button in the given cell; because the button is docked, the 185
        /// width only matters until layout stretches it to the cell.
        /// </summary>
        private static void AddRepairButton(TableLayoutPanel grid, string text, int column, int row, EventHandler click)
        {
            Button button = AppTheme.Button(text, false, 185);
            button.Dock = DockStyle.Fill;
            button.Margin = new Padding(4, 5, 4, 5);
            button.Click += click;
            grid.Controls.Add(button, column, row);
        }

        /// <summary>
        /// Runs the plot-style and font diagnoses in read-only mode and shows one combined report;
        /// nothing in the drawing is changed.
        /// </summary>
        private void OnDiagnoseCurrentDrawing(object sender, EventArgs e)
        {
            // The feature check runs before anything else, so an unlicensed user gets no document
            // access at all.
            if (!EnsureFeature("cad.repair", "图纸打印预检")) return;
            Document doc = acadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                MessageBox.Show("请先打开需要检查的 DWG。");
                return;
            }

            try
            {
                DrawingPreflightReport report;
                FontRepairReport fontReport;
                // The form is modeless, so the document must be locked while the services read its
                // database; both diagnoses share one lock.
                using (doc.LockDocument())
                {
                    report = DrawingRepairService.Diagnose(doc.Database);
                    fontReport = FontSubstitutionService.Diagnose(doc.Database);
                }
                // The font report is rendered with a fixed argument of 12, and a closing line
                // tells the user nothing was modified.
                string text = report.ToDisplayText() + Environment.NewLine + Environment.NewLine +
                              fontReport.ToDisplayText(12) + Environment.NewLine +
                              "\n本次仅诊断，没有修改图纸。";
                // The log line keeps only the summary numbers, the non-plottable layer count and
                // the missing-font count, instead of the full report.
                Log("当前图纸预检完成：" + report.PlotStyleModeName +
                    string.Format("，不可打印图层 {0}，缺失字体 {1}。",
                                  report.NonPlottableLayerCount, fontReport.Items.Count));
                MessageBox.Show(text, "图纸打印预检", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                Log("图纸预检失败：" + ex.Message);
                MessageBox.Show("图纸预检失败：" + ex.Message, "图纸打印预检", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shared driver for the simple repairs: the operation receives the active database and
        /// returns the number of items it changed, and that count is shown to the user.
        /// </summary>
        private void RunDrawingRepair(string title, string confirmation, Func<Database, int> operation)
        {
            if (!EnsureFeature("cad.repair", title)) return;
            Document doc = acadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                MessageBox.Show("请先打开需要修复的 DWG。");
                return;
            }
            // The confirmation adds a note that the original DWG is not saved automatically; any
            // answer other than Yes cancels before the document is locked.
            if (MessageBox.Show(confirmation + "\n\n程序不会自动保存原 DWG。", title,
                                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            try
            {
                int changed;
                using (doc.LockDocument())
                {
                    // The operation runs inside the lock because it writes to the database from a
                    // modeless form.
                    changed = operation(doc.Database);
                }
                // Regen runs after the lock is released so the changed layers and colors appear on
                // screen before the user is asked to check them.
                doc.Editor.Regen();
                Log(string.Format("{0}完成：修改 {1} 项；尚未保存原 DWG。", title, changed));
                MessageBox.Show(string.Format("{0}完成，共修改 {1} 项。\n请目视检查，确认正确后再手动保存；不满意可撤销或关闭图纸不保存。", title, changed),
                                title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                Log(title + "失败：" + ex.Message);
                MessageBox.Show(title + "失败：" + ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Hands plot-style conversion to AutoCAD's CONVERTPSTYLES command instead of converting in
        /// code, so this handler only confirms and queues the command.
        /// </summary>
        private void OnConvertPlotStyleMode(object sender, EventArgs e)
        {
            if (!EnsureFeature("cad.repair", "CTB / STB 转换")) return;
            Document doc = acadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                MessageBox.Show("请先打开需要转换的 DWG。");
                return;
            }

            // When PlotStyleMode is true, the dialog describes a CTB-to-STB conversion that asks
            // for a target STB table; when false, it describes the reverse.
            bool currentSTB = doc.Database.PlotStyleMode;
            string title = currentSTB ? "CTB 转 STB" : "STB 转 CTB";
            string body = currentSTB
                ? "AutoCAD 会要求选择或创建目标 STB 命名样式表。"
                : "AutoCAD 会把当前图纸切换为颜色相关 CTB 模式。";
            if (MessageBox.Show("将调用 AutoCAD 官方 CONVERTPSTYLES 命令执行“" + title + "”。\n" +
                                body + "\n转换后请核对打印样式并手动决定是否保存。是否继续？",
                                title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            // The form hides and is not shown again here, because the queued command runs after
            // this handler returns and may open its own prompts; the log tells the user to reopen
            // the tool afterwards.
            Hide();
            Log("已启动 " + title + "；请在 AutoCAD 命令行/确认框完成转换，之后可重新打开春晖批打。");
            // The underscore and dot prefix ask for the built-in, non-localized command name; the
            // arguments activate the document and do not echo the command.
            doc.SendStringToExecute("_.CONVERTPSTYLES\n", true, false, false);
        }


        /// <summary>
        /// Lets the user pick block references in the drawing, confirms, then explodes them
        /// recursively through DrawingRepairService.SuperExplode and reports how many block
        /// references were exploded.
        /// </summary>
        private void OnSuperExplodeBlocks(object sender, EventArgs e)
        {
            if (!EnsureFeature("cad.repair", "图块超级分解")) return;
            Document doc = acadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { MessageBox.Show("请先打开需要处理的 DWG。"); return; }
            ObjectId[] ids = null;
            try
            {
                // The form is hidden so the user can select in the drawing window, and the active
                // document is set again so the prompt goes to the document captured above.
                Hide();
                acadApp.DocumentManager.MdiActiveDocument = doc;
                var options = new PromptSelectionOptions { MessageForAdding = "\n请选择需要递归分解的图块：" };
                // The filter limits selection to INSERT entities, so only block references reach
                // the explode step.
                var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") });
                PromptSelectionResult result = doc.Editor.GetSelection(options, filter);
                // A cancelled or empty selection leaves ids null, and the method returns quietly
                // after the form is restored.
                if (result.Status == PromptStatus.OK && result.Value != null) ids = result.Value.GetObjectIds();
            }
            finally
            {
                // The form is restored in finally, so it comes back even if the selection prompt
                // throws.
                Show();
                BringToFront();
                Activate();
            }
            if (ids == null || ids.Length == 0) return;
            if (MessageBox.Show(string.Format("将递归分解选中的 {0} 个图块，并尽量保留属性文字。\n外参、代理对象和失败块保持原样。程序不会自动保存 DWG。是否继续？", ids.Length),
                                "图块超级分解", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                int count;
                // Passes the selected ids with a fixed value of 12 under a document lock; the
                // returned count is the number of block references exploded.
                using (doc.LockDocument()) { count = DrawingRepairService.SuperExplode(doc.Database, ids, 12); }
                doc.Editor.Regen();
                Log(string.Format("图块超级分解完成：分解 {0} 个块引用；尚未保存原 DWG。", count));
                MessageBox.Show(string.Format("已分解 {0} 个块引用。请检查属性文字和几何，确认后再手动保存。", count),
                                "图块超级分解", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                Log("图块超级分解失败：" + ex.Message);
                MessageBox.Show("图块超级分解失败：" + ex.Message, "图块超级分解", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Lays out a 2×2 grid: license status on the upper left, activation on the upper right,
        /// and a service bar spanning the whole bottom row.
        /// </summary>
        private void BuildLicenseTab(TabPage page)
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 2,
                Padding = new Padding(14)
            };
            // Column widths are 58/42 and row heights 64/36 percent of the tab.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 64));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 36));

            Panel status = CompactCard("授权状态");
            status.Margin = new Padding(6);
            FlowLayoutPanel statusFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(8, 8, 8, 0)
            };
            // These label fields start with placeholder text; RefreshLicenseUi fills them later
            // and returns early while they are still null.
            _lblLicenseState = AppTheme.Label("正在检查……", 16F, true, AppTheme.Primary);
            _lblLicenseCustomer = AppTheme.Label("", 10F, true, AppTheme.Text);
            _lblLicenseCustomer.Margin = new Padding(0, 18, 0, 0);
            _lblLicenseDetail = AppTheme.Label("", 9F, false, AppTheme.Muted);
            _lblLicenseDetail.MaximumSize = new Size(500, 0);
            _lblLicenseDetail.Margin = new Padding(0, 10, 0, 0);
            statusFlow.Controls.AddRange(new Control[] { _lblLicenseState, _lblLicenseCustomer, _lblLicenseDetail });
            status.Controls.Add(statusFlow);
            statusFlow.BringToFront();

            Panel activate = CompactCard("本机激活");
            activate.Margin = new Padding(6);
            TableLayoutPanel activateFlow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 7,
                Padding = new Padding(8)
            };
            // The seven rows hold, in order, phone label, phone box, serial label, serial box,
            // activate button, hint text and trial button; the last row takes the remaining
            // height.
            activateFlow.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            activateFlow.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            activateFlow.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            activateFlow.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            activateFlow.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            activateFlow.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            activateFlow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            activateFlow.Controls.Add(AppTheme.Label("手机号", 9F, false, AppTheme.Muted), 0, 0);
            _txtLicensePhone = new TextBox { Dock = DockStyle.Fill, Font = AppTheme.Font(10F), Margin = new Padding(0, 0, 0, 5) };
            activateFlow.Controls.Add(_txtLicensePhone, 0, 1);
            activateFlow.Controls.Add(AppTheme.Label("春晖批打序列号", 9F, false, AppTheme.Muted), 0, 2);
            // The serial number is masked on screen like a password.
            _txtLicenseSerial = new TextBox { Dock = DockStyle.Fill, Font = AppTheme.Font(10F), UseSystemPasswordChar = true, Margin = new Padding(0, 0, 0, 5) };
            activateFlow.Controls.Add(_txtLicenseSerial, 0, 3);
            _btnActivateLicense = AppTheme.Button("授权登录并激活本机", true, 180);
            _btnActivateLicense.Dock = DockStyle.Fill;
            _btnActivateLicense.Margin = new Padding(0, 3, 0, 3);
            _btnActivateLicense.Click += OnActivateLicense;
            activateFlow.Controls.Add(_btnActivateLicense, 0, 4);
            activateFlow.Controls.Add(AppTheme.Label("同一序列号按已开通产品分别授权；换机需先解绑。", 8F, false, AppTheme.Muted), 0, 5);
            _btnTrialLicense = AppTheme.Button("首次使用：免费试用一个月", false, 180);
            _btnTrialLicense.Dock = DockStyle.Fill;
            _btnTrialLicense.Height = 32;
            _btnTrialLicense.Click += OnStartLicenseTrial;
            activateFlow.Controls.Add(_btnTrialLicense, 0, 6);
            activate.Controls.Add(activateFlow);
            activateFlow.BringToFront();

            Panel service = CompactCard("服务与升级");
            service.Margin = new Padding(6);
            // Left-to-right flow with wrapping, so buttons, the wide machine-code box and the
            // rebind label move to new lines as the card narrows.
            FlowLayoutPanel serviceFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(8, 12, 8, 8),
                WrapContents = true
            };
            _btnRefreshLicense = AppTheme.Button("刷新授权", true, 130);
            _btnRefreshLicense.Height = 34;
            _btnRefreshLicense.Click += OnRefreshLicense;
            _btnUnbindLicense = AppTheme.Button("解绑本机", false, 130);
            _btnUnbindLicense.Height = 34;
            _btnUnbindLicense.Click += OnUnbindLicense;
            Button btnCopy = AppTheme.Button("复制机器码", false, 130);
            btnCopy.Height = 34;
            // Copies the machine code from LicenseService to the clipboard and confirms with a
            // message box.
            btnCopy.Click += delegate { Clipboard.SetText(LicenseService.MachineCode); MessageBox.Show("机器码已复制。", "授权服务"); };
            Button btnSite = AppTheme.Button("官方网站", false, 130);
            btnSite.Height = 34;
            btnSite.Click += delegate { OpenWebsite("https://vendor.example"); };
            Button btnBuyYear = AppTheme.Button("购买一年版 39.9 元", true, 160);
            btnBuyYear.Height = 34;
            btnBuyYear.Click += delegate { OpenWebsite("https://api.vendor.example/shop.php?product=cad_year"); };
            Button btnBuyLifetime = AppTheme.Button("购买永久版 99 元", false, 160);
            btnBuyLifetime.Height = 34;
            btnBuyLifetime.Click += delegate { OpenWebsite("https://api.vendor.example/shop.php?product=cad_lifetime"); };
            Button btnDiag = AppTheme.Button("授权诊断日志", false, 130);
            btnDiag.Height = 34;
            // Writes a diagnostic entry first so the log holds a current record, then opens the
            // log file with the shell, which uses the default program for its file type; any
            // failure is only shown in a message box.
            btnDiag.Click += delegate
            {
                try
                {
                    LicenseService.WriteDiagnostic("user", "open_log", "authorization page");
                    Process.Start(new ProcessStartInfo(LicenseService.DiagnosticLogPath) { UseShellExecute = true });
                }
                catch (System.Exception ex) { MessageBox.Show("无法打开授权日志：" + ex.Message, "授权服务"); }
            };
            // Read-only, so the user can select and copy the machine code but not edit it.
            _txtMachineCode = new TextBox
            {
                Width = 660,
                Height = 28,
                ReadOnly = true,
                Text = LicenseService.MachineCode,
                Font = AppTheme.Font(8F),
                Margin = new Padding(8, 7, 0, 0)
            };
            _lblNextBindTime = AppTheme.Label("解绑后可换机时间：未进入冷静期", 9F, true, AppTheme.Muted);
            _lblNextBindTime.Width = 420;
            _lblNextBindTime.Margin = new Padding(8, 9, 0, 0);
            serviceFlow.Controls.AddRange(new Control[] { _btnRefreshLicense, _btnUnbindLicense, btnCopy, btnSite, btnBuyYear, btnBuyLifetime, btnDiag, _txtMachineCode, _lblNextBindTime });
            service.Controls.Add(serviceFlow);
            serviceFlow.BringToFront();

            grid.Controls.Add(status, 0, 0);
            grid.Controls.Add(activate, 1, 0);
            grid.Controls.Add(service, 0, 1);
            // The service card spans both columns of the bottom row.
            grid.SetColumnSpan(service, 2);
            page.Controls.Add(grid);
        }

        /// <summary>
        /// Every license handler uses the same pattern: disable the buttons, yield briefly, call
        /// LicenseService, repaint, and re-enable the buttons in finally whether or not the call
        /// throws.
        /// </summary>
        private async void OnActivateLicense(object sender, EventArgs e)
        {
            try
            {
                SetLicenseButtons(false);
                // The await hands control back to the message loop so the disabled buttons and
                // wait cursor can paint before the synchronous service call; ConfigureAwait(true)
                // resumes on the UI thread, which the control updates need.
                await System.Threading.Tasks.Task.Delay(450).ConfigureAwait(true);
                // Null text boxes are passed on as empty strings, so the service receives the
                // input and decides whether it is valid.
                var status = LicenseService.ActivateOnline(_txtLicensePhone != null ? _txtLicensePhone.Text : string.Empty,
                                                             _txtLicenseSerial != null ? _txtLicenseSerial.Text : string.Empty);
                // The success box appears only when ActivateOnline returns without throwing; the
                // exception message becomes the failure text.
                RefreshLicenseUi(status);
                MessageBox.Show("授权激活成功。", "授权服务", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex) { MessageBox.Show(ex.Message, "激活失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { SetLicenseButtons(true); }
        }

        private async void OnRefreshLicense(object sender, EventArgs e)
        {
            try
            {
                SetLicenseButtons(false);
                await System.Threading.Tasks.Task.Delay(250).ConfigureAwait(true);
                // Shows the status returned by RefreshOnline instead of querying again through
                // GetStatus.
                RefreshLicenseUi(LicenseService.RefreshOnline());
                MessageBox.Show("授权信息已刷新。", "授权服务", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex) { MessageBox.Show(ex.Message, "刷新失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { SetLicenseButtons(true); }
        }

        private async void OnStartLicenseTrial(object sender, EventArgs e)
        {
            try
            {
                SetLicenseButtons(false);
                await System.Threading.Tasks.Task.Delay(250).ConfigureAwait(true);
                var status = LicenseService.StartTrial();
                RefreshLicenseUi(status);
                // The trial message starts with the Detail text from the returned status, so the
                // service decides what the user reads about the trial.
                MessageBox.Show(status.Detail + "\n如需正式授权，请联系 13900000000。" , "免费试用", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex) { MessageBox.Show(ex.Message, "免费试用", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { SetLicenseButtons(true); }
        }

        private async void OnUnbindLicense(object sender, EventArgs e)
        {
            // The confirmation comes before the buttons are disabled, so declining leaves the UI
            // untouched.
            if (MessageBox.Show("解绑后请联系客服 13900000000，后台确认后才可在冷静期后换机。是否继续？", "解绑本机",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                SetLicenseButtons(false);
                await System.Threading.Tasks.Task.Delay(250).ConfigureAwait(true);
                var status = LicenseService.UnbindOnline();
                RefreshLicenseUi(status);
                MessageBox.Show("本机解绑申请已提交。", "授权服务", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex) { MessageBox.Show(ex.Message, "解绑失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { SetLicenseButtons(true); }
        }

        /// <summary>
        /// Unlike the other buttons, unbind and trial re-enable only when the current status from
        /// GetStatus allows them: unbind needs CanUnbind and trial needs no valid license.
        /// </summary>
        private void SetLicenseButtons(bool enabled)
        {
            if (_btnActivateLicense != null) _btnActivateLicense.Enabled = enabled;
            if (_btnRefreshLicense != null) _btnRefreshLicense.Enabled = enabled;
            if (_btnUnbindLicense != null) _btnUnbindLicense.Enabled = enabled && LicenseService.GetStatus().CanUnbind;
            if (_btnTrialLicense != null) _btnTrialLicense.Enabled = enabled && !LicenseService.GetStatus().IsValid;
            // Shows the wait cursor while the buttons are disabled.
            UseWaitCursor = !enabled;
        }

        /// <summary>
        /// Repaints the status labels from the given status, or from GetStatus when none is passed,
        /// such as on first display.
        /// </summary>
        private void RefreshLicenseUi(LicenseStatus status = null)
        {
            // Returns early while the license tab has not been built, because the labels are still
            // null.
            if (_lblLicenseState == null) return;
            status = status ?? LicenseService.GetStatus();
            _lblLicenseState.Text = status.StateText;
            // A valid license shows green state text and an invalid one red.
            _lblLicenseState.ForeColor = status.IsValid ? Color.FromArgb(5, 150, 105) : Color.FromArgb(220, 38, 38);
            // With a valid license the line shows customer and edition, for example customer ·
            // edition; otherwise it shows the machine code so the user can quote it.
            _lblLicenseCustomer.Text = status.IsValid
                ? status.Customer + " · " + status.Edition
                : "本机机器码：" + LicenseService.MachineCode;
            // Rebind time and license id are added on their own lines only when present;
            // NextBindUtc is converted to local time and formatted as year-month-day hour:minute.
            _lblLicenseDetail.Text = status.Detail +
                (status.NextBindUtc.HasValue ? "\r\n可重新绑定：" + status.NextBindUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "") +
                (string.IsNullOrWhiteSpace(status.LicenseId) ? "" : "\r\n授权编号：" + status.LicenseId);
            if (_txtMachineCode != null) _txtMachineCode.Text = LicenseService.MachineCode;
            if (_btnUnbindLicense != null) _btnUnbindLicense.Enabled = status.CanUnbind;
            if (_btnTrialLicense != null) _btnTrialLicense.Enabled = !status.IsValid;
            // When a rebind time exists, the label shows it in amber; otherwise it goes back to
            // muted text saying no waiting period has started.
            if (_lblNextBindTime != null) { _lblNextBindTime.Text = status.NextBindUtc.HasValue ? "可重新绑定时间：" + status.NextBindUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "解绑后可换机时间：未进入冷静期"; _lblNextBindTime.ForeColor = status.NextBindUtc.HasValue ? Color.FromArgb(217, 119, 6) : AppTheme.Muted; }
        }
    }
}
