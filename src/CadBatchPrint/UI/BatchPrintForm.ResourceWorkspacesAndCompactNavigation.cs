/*
 * Provides the form's logging, the license gate for features, and the tab pages for resources,
 * account and help. It also builds the compact navigation header and the hidden compact button
 * sets. The three resource-style pages (tab indices 3–5) are built lazily the first time their tab
 * is selected, and each is built at most once after it succeeds. Each page is a single-column
 * auto-sizing TableLayoutPanel inside a scrolling panel, filled row by row through ResourcePage,
 * ResourceSection, ResourceAction and ResourceField, which all end in ResourcePlace. The account
 * and help pages reuse buttons already on their tab page by finding them by caption before the
 * page is cleared. Log writes each message to a diagnostic file and, when the form can show it, to
 * the log text box on the UI thread.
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
    public partial class BatchPrintForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.Button _submitTask;
        private System.Windows.Forms.ComboBox _cboPrinter;
        private System.Windows.Forms.ComboBox _cboStyle;
        private System.Windows.Forms.TextBox _txtLog;
        private ModernTabControl _tabs;
        private System.Windows.Forms.Label _lblLicenseState, _lblLicenseCustomer, _lblLicenseDetail, _lblNextBindTime;
        private System.Windows.Forms.TextBox _txtMachineCode, _txtLicensePhone, _txtLicenseSerial;
        private System.Windows.Forms.Button _btnActivateLicense, _btnRefreshLicense, _btnUnbindLicense, _btnTrialLicense;
        private TableLayoutPanel _workbenchCompactHeader;
        private ComboBox _workbenchPagePicker;
        private Button _workbenchInspectorToggle;
        private Button _compactPrintCurrentButton, _compactRecognizeCurrentButton;
        private FlowLayoutPanel _footerActions;
        /// <summary>
        /// _workbenchUpdating is raised while InstallWorkbenchResources runs an install, so other
        /// code reading it can tell the combo boxes are being changed programmatically.
        /// </summary>
        private bool _showWorkbenchInspector, _workbenchUpdating;
        private bool _onlyProblems;
        private readonly ToolTip _tips = new ToolTip();
        /// <summary>
        /// One flag per lazily built tab, indexed by tab index minus 3: slot 0 is tab 3, slot 1 is
        /// tab 4, slot 2 is tab 5.
        /// </summary>
        private readonly bool[] _resourceWorkspaceBuilt = new bool[3];
        /// <summary>
        /// Buttons for the compact layout; they are created hidden and their visibility is managed
        /// elsewhere.
        /// </summary>
        private readonly List<Control> _compactSourceButtons = new List<Control>();
        private readonly List<Control> _compactToolButtons = new List<Control>();

        /// <summary>
        /// Appends the message to a file under the local application data folder first, then to the
        /// on-screen log if it is available. Any failure while writing the file is swallowed so
        /// logging never throws from here.
        /// </summary>
        public void Log(string message)
        {
            try
            {
                string diagnostic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbebexCadBatchPrint");
                Directory.CreateDirectory(diagnostic);
                File.AppendAllText(Path.Combine(diagnostic, "workbench-output.log"),
                    DateTime.Now.ToString("o") + " " + message + Environment.NewLine);
            }
            catch { }
            // Skips the on-screen part when the text box is absent, disposed or has no handle, or
            // when the form itself is closing.
            if (_txtLog == null || IsDisposed || Disposing || _txtLog.IsDisposed || !_txtLog.IsHandleCreated) return;
            // Calls from worker threads re-post the whole method to the UI thread asynchronously.
            // A form that is disposed between the check and the post raises
            // ObjectDisposedException or InvalidOperationException, which are ignored.
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action<string>(Log), message); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
                return;
            }
            if (_txtLog.IsDisposed) return;
            try
            {
                _txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "]  " + message + Environment.NewLine);
                // Update repaints the text box right away, so lines appear even while the UI
                // thread is busy with a long operation.
                _txtLog.Update();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Returns true when the license allows the feature. Otherwise it switches to tab 4,
        /// refreshes the license display and shows a message before returning false. A valid
        /// license that lacks the module gets a different prompt from a license that is invalid,
        /// and the invalid case includes the status detail.
        /// </summary>
        private bool EnsureFeature(string featureCode, string displayName)
        {
            if (LicenseService.CanUse(featureCode, out LicenseStatus status)) return true;
            // Selecting tab 4 raises SelectedIndexChanged, which builds the account page on first
            // use through EnsureResourceWorkspace. The tab is only switched when it exists.
            if (_tabs != null && _tabs.TabPages.Count > 4) _tabs.SelectedIndex = 4;
            RefreshLicenseUi(status);
            string prompt = status.IsValid
                ? "当前授权未包含“" + displayName + "”，请联系春晖客服开通对应模块。"
                : "“" + displayName + "”需要有效授权。\r\n\r\n" + status.Detail;
            MessageBox.Show(prompt, "春晖批打授权", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return false;
        }

        /// <summary>
        /// Only subscribes to tab changes; pages 3–5 stay empty until the user or code selects
        /// them.
        /// </summary>
        private void BuildWorkbenchResources()
        {
            _tabs.SelectedIndexChanged += (sender, args) => EnsureResourceWorkspace(_tabs.SelectedIndex);
        }

        private void EnsureResourceWorkspace(int tabIndex)
        {
            // Indices outside 3–5 and pages already built return at once.
            if (tabIndex < 3 || tabIndex > 5 || _resourceWorkspaceBuilt[tabIndex - 3]) return;
            TabPage page = _tabs.TabPages[tabIndex];
            page.SuspendLayout();
            try
            {
                if (tabIndex == 3) BuildResourceWorkspace(page);
                else if (tabIndex == 4) BuildAccountWorkspace(page);
                else BuildHelpWorkspace(page);
                // The flag is set only after the builder returns, so a builder that throws leaves
                // the page unbuilt and it is retried on the next selection. The finally block
                // still resumes layout in that case.
                _resourceWorkspaceBuilt[tabIndex - 3] = true;
            }
            finally { page.ResumeLayout(true); }
        }

        private void BuildResourceWorkspace(TabPage page)
        {
            TableLayoutPanel content = ResourcePage(page, "资源与修复", "先查看问题，再选择处理范围。任务出图设置在“任务设置”中管理。");
            ResourceSection(content, "检查与修复原图", "作用于 AutoCAD 当前打开的原图；修改由各项工具确认后执行，完成后可检查和撤销，自行决定是否保存。");
            ResourceAction(content, "图纸状态", "查看字体、图层、真彩色与 CTB / STB 状态。检查报告本身不会修改图纸。",
                ResourceButton("检查当前图纸", OnDiagnoseCurrentDrawing, true));
            ResourceAction(content, "缺字与问号", "先定位问题文字；专用符号需要对应原字体。已丢失的原字符不能从问号推断。",
                ResourceButton("选择文字", OnRepairSelectedText), ResourceButton("检查全图字体", OnRepairCurrentDrawingFonts), ResourceButton("逐项字体映射", OnAdvancedFontMapping));
            ResourceAction(content, "图层可见性", "选择显示不可打印图层，或同时允许它们参与出图。外部参照图层保持原有规则。",
                ResourceButton("显示不打印图层", (s, e) => RunDrawingRepair("显示不打印图层", "将不可打印图层临时开启并解冻，但仍保持不可打印属性。是否继续？", DrawingRepairService.RevealNonPlottableLayers)),
                ResourceButton("允许图层打印", (s, e) => RunDrawingRepair("开启不打印图层", "将所有非外参的不可打印图层设为开启、解冻并允许打印。是否继续？", DrawingRepairService.EnableNonPlottableLayers)));
            ResourceAction(content, "颜色与样式", "这些工具会改变原图的颜色或打印样式。仅改变本次出图效果时，可在任务设置中选择打印样式。",
                ResourceButton("转换索引色", (s, e) => RunDrawingRepair("转为索引色", "将真彩色图层和实体转换为最接近的 AutoCAD ACI 索引色。是否继续？", DrawingRepairService.ConvertTrueColorsToIndexed)),
                ResourceButton("颜色设为 ACI 7", (s, e) => RunDrawingRepair("线条全白", "将非外参图层和实体颜色设为 ACI 7。此操作会改变屏幕显示和出图颜色，是否继续？", DrawingRepairService.SetAllEntityAndLayerColorsToWhite)),
                ResourceButton("修正命名样式", (s, e) => RunDrawingRepair("纠正缺失打印样式", "仅在 STB 图纸中把不存在的命名打印样式纠正为 Normal。是否继续？", DrawingRepairService.CorrectMissingNamedPlotStyles)),
                ResourceButton("转换 CTB / STB", OnConvertPlotStyleMode));
            ResourceAction(content, "选中图块", "分解明确选中的图块；外部参照、代理对象及不能安全分解的块会保留。",
                ResourceButton("选择并分解图块", OnSuperExplodeBlocks));

            ResourceSection(content, "本机资源", "字体库、绘图仪与打印样式属于这台电脑。导入出图方案后，缺失资源需要在此补齐。");
            ResourceAction(content, "SHX 字体库", "把客户提供的原 SHX 加入本机插件字体库，供春晖处理图纸时使用。",
                ResourceButton("导入原 SHX", OnImportShxFonts));
            // The install handlers are wrapped so the printer and style selections the user had
            // survive the install.
            ResourceAction(content, "PDF 绘图仪", "检查春晖专用 PC3，或打开 AutoCAD 绘图仪管理器查看设备。",
                ResourceButton("检查春晖 PC3", (s, e) => InstallWorkbenchResources(() => OnInstallDedicatedPlotters(s, e))), ResourceButton("绘图仪管理器", OnManagePlotters));
            ResourceAction(content, "打印样式库", "检查春晖原色、彩色线宽、黑白、蓝图和淡显样式。恢复内置样式前会确认是否覆盖手工修改。",
                ResourceButton("检查春晖样式", (s, e) => InstallWorkbenchResources(() => OnInstallDedicatedPlotStyles(s, e))));
        }

        /// <summary>
        /// Remembers the printer and style combo texts, runs the install with _workbenchUpdating
        /// raised, then restores both texts. Restoring the previous flag value instead of false
        /// keeps an outer caller's state intact when calls nest. The finally block restores
        /// everything even if the install throws.
        /// </summary>
        private void InstallWorkbenchResources(Action install)
        {
            string savedPrinter = _cboPrinter.Text, savedStyle = _cboStyle.Text;
            bool previous = _workbenchUpdating;
            _workbenchUpdating = true;
            try { install(); }
            finally
            {
                RestoreWorkbenchResourceChoice(_cboPrinter, savedPrinter);
                RestoreWorkbenchResourceChoice(_cboStyle, savedStyle);
                _workbenchUpdating = previous;
            }
        }

        /// <summary>
        /// A blank saved value is left alone. If the value is no longer among the items, for
        /// example because the install rebuilt the list, it is added back as a new item and
        /// selected.
        /// </summary>
        private static void RestoreWorkbenchResourceChoice(ComboBox combo, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            int index = combo.FindStringExact(value);
            if (index < 0) index = combo.Items.Add(value);
            combo.SelectedIndex = index;
        }

        /// <summary>
        /// The existing buttons must be looked up before ResourcePage clears the page's controls.
        /// The references are then re-parented into the new layout. Any button not found is null
        /// and is skipped by ResourceButtons and ResourcePlace.
        /// </summary>
        private void BuildAccountWorkspace(TabPage page)
        {
            Button copyMachine = FindResourceButton(page, "复制机器码"), website = FindResourceButton(page, "官方网站");
            Button buyYear = FindResourceButton(page, "购买一年版 39.9 元"), buyForever = FindResourceButton(page, "购买永久版 99 元");
            Button diagnostics = FindResourceButton(page, "授权诊断日志");
            TableLayoutPanel content = ResourcePage(page, "账户与授权", "查看本机的产品权益，管理激活、试用和换机。");
            ResourceSection(content, "本机状态", null);
            ResourcePlace(content, _lblLicenseState);
            ResourcePlace(content, _lblLicenseCustomer);
            ResourcePlace(content, _lblLicenseDetail);
            ResourcePlace(content, _lblNextBindTime);
            ResourcePlace(content, ResourceButtons(_btnRefreshLicense, _btnUnbindLicense));

            ResourceSection(content, "激活本机", "使用已购买产品的手机号与序列号；激活结果以本机状态为准。");
            ResourceField(content, "手机号", _txtLicensePhone);
            ResourceField(content, "春晖批打序列号", _txtLicenseSerial);
            _btnActivateLicense.Text = "登录并激活";
            _btnTrialLicense.Text = "首次使用：申请试用";
            ResourcePlace(content, ResourceButtons(_btnActivateLicense, _btnTrialLicense));

            ResourceSection(content, "产品与支持", "查看产品方案、打开授权诊断记录，或复制本机机器码供客服核对。");
            // Purchase buttons keep their handlers; only their captions are replaced when they
            // were found.
            if (buyYear != null) buyYear.Text = "查看一年版";
            if (buyForever != null) buyForever.Text = "查看永久版";
            ResourcePlace(content, ResourceButtons(buyYear, buyForever, website, diagnostics));
            ResourceField(content, "本机机器码", _txtMachineCode);
            ResourcePlace(content, ResourceButtons(copyMachine));
        }

        /// <summary>
        /// Builds the help page. The assembly version is shown in the subtitle, or nothing if the
        /// version is null.
        /// </summary>
        private void BuildHelpWorkspace(TabPage page)
        {
            Button copyGroup = FindResourceButton(page, "复制群号");
            Button showGroupQr = FindResourceButton(page, "查看入群二维码");
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            TableLayoutPanel content = ResourcePage(page, "使用帮助", "春晖出图 · " + (v == null ? "" : v.ToString()) + " · 图纸任务工作台");

            ResourceSection(content, "完成一次出图任务", "当前图纸、多个 DWG 和文件夹统一加入同一任务。图纸清单、单张设置与输出结果对应。");
            ResourceAction(content, "1  加入图纸", "工作台保存加入时的图纸内容。原图后续有修改，可选中来源后点击“更新图纸”，再重新检查识别结果。");
            ResourceAction(content, "2  检查异常", "从“待检查”查看疑似图框、图名和缺失资源，也可切换到全部图纸。连续补框用于手动补充遗漏区域。");
            ResourceAction(content, "3  确认规格", "在任务设置中确定通用规则；选中图纸可设置独立纸张、比例或样式。预览与规格说明展示当前生效结果。");
            ResourceAction(content, "4  输出与恢复", "输出记录会保留在任务中。重新打开任务可恢复选择和设置；失败项可以重试。物理打印的“已提交”表示设备队列已接收，需要核对实际纸张。");

            ResourceSection(content, "设置的作用范围", "切换方案前查看变更内容；缺少设备或样式时先补齐资源或明确选择替代项。");
            ResourceAction(content, "软件偏好", "保存这台电脑的长期使用习惯，新任务以此作为起点。");
            ResourceAction(content, "出图方案", "保存可复用的出图与识别规则。客户输出目录和临时框选区域保留在各自任务内。");
            ResourceAction(content, "当前任务与单张图纸", "任务保存完整规则、图纸内容和检查记录；单张例外可以恢复继承任务设置。");

            ResourceSection(content, "数据与支持", "图框识别、字体检查和打印在本机 AutoCAD 内执行，不会自动上传 DWG。联网授权提交产品与本机校验信息，以及激活时填写的手机号和序列号；本机保留脱敏诊断日志。");
            ResourceAction(content, "春晖软件交流群", "100000001", copyGroup, showGroupQr);
        }

        /// <summary>
        /// Clears the page and adds a fill-docked panel that scrolls. Inside it goes a top-docked,
        /// auto-sizing single column, so the panel scrolls once the content grows taller than the
        /// tab. The title and description become the first two rows, and the column is returned for
        /// further rows.
        /// </summary>
        private static TableLayoutPanel ResourcePage(TabPage page, string title, string description)
        {
            page.Controls.Clear();
            page.AutoScroll = false;
            Panel scroller = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(2, 0, 8, 10), BackColor = AppTheme.Background };
            TableLayoutPanel content = new TableLayoutPanel {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 0,
                Padding = new Padding(0, 0, 0, 12), Margin = Padding.Empty
            };
            content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            scroller.Controls.Add(content);
            page.Controls.Add(scroller);
            ResourcePlace(content, AppTheme.Label(title, 15f, true));
            ResourcePlace(content, AppTheme.Label(description, 9f, false, AppTheme.Muted));
            return content;
        }

        /// <summary>
        /// Adds a one-pixel divider, a bold title and, unless it is null or whitespace, a muted
        /// description. The account page passes null for a section without a description.
        /// </summary>
        private static void ResourceSection(TableLayoutPanel content, string title, string description)
        {
            Panel divider = new Panel { Height = 1, BackColor = AppTheme.Border, Dock = DockStyle.Top, Margin = new Padding(0, 14, 0, 10) };
            ResourcePlace(content, divider);
            Label label = AppTheme.Label(title, 11f, true);
            label.Margin = new Padding(0, 0, 0, 5);
            ResourcePlace(content, label);
            if (!string.IsNullOrWhiteSpace(description)) ResourcePlace(content, AppTheme.Label(description, 9f, false, AppTheme.Muted));
        }

        /// <summary>
        /// Adds a surface-coloured card with a title and description. A button row is added only
        /// when at least one button is non-null.
        /// </summary>
        private static void ResourceAction(TableLayoutPanel content, string title, string description, params Button[] buttons)
        {
            TableLayoutPanel action = new TableLayoutPanel {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 0,
                BackColor = AppTheme.Surface, Margin = new Padding(0, 4, 0, 4), Padding = new Padding(12, 9, 12, 7)
            };
            action.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            ResourcePlace(action, AppTheme.Label(title, 9.5f, true));
            ResourcePlace(action, AppTheme.Label(description, 9f, false, AppTheme.Muted));
            if (buttons != null && buttons.Any(x => x != null)) ResourcePlace(action, ResourceButtons(buttons));
            ResourcePlace(content, action);
        }

        private static Button ResourceButton(string text, EventHandler handler, bool primary = false)
        {
            Button button = AppTheme.Button(text, primary, 120); button.Click += handler; return button;
        }

        /// <summary>
        /// Null buttons are skipped. Dock and auto-size are reset so buttons flow left to right and
        /// wrap. MinimumSize fixes only the height at 32, leaving the width free.
        /// </summary>
        private static FlowLayoutPanel ResourceButtons(params Button[] buttons)
        {
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Margin = new Padding(0, 4, 0, 2), Padding = Padding.Empty };
            foreach (Button button in buttons.Where(x => x != null))
            {
                button.Dock = DockStyle.None;
                button.AutoSize = true;
                button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                button.MinimumSize = new Size(0, 32);
                button.Padding = new Padding(10, 4, 10, 4);
                button.Margin = new Padding(0, 0, 7, 4);
                panel.Controls.Add(button);
            }
            return panel;
        }

        /// <summary>
        /// Adds a bold caption row, then the text box docked across the column. Read-only boxes use
        /// the page background colour so they look different from editable ones.
        /// </summary>
        private static void ResourceField(TableLayoutPanel content, string title, TextBox field)
        {
            Label label = AppTheme.Label(title, 9f, true);
            label.Margin = new Padding(0, 7, 0, 4);
            ResourcePlace(content, label);
            field.Dock = DockStyle.Top;
            field.BackColor = field.ReadOnly ? AppTheme.Background : AppTheme.Surface;
            field.ForeColor = AppTheme.Text;
            field.BorderStyle = BorderStyle.FixedSingle;
            field.Margin = new Padding(0, 0, 0, 5);
            ResourcePlace(content, field);
        }

        /// <summary>
        /// Null controls are ignored. Each call appends a new auto-sized row; RowCount++ yields the
        /// old count as the new row's index, so the first call uses row 0.
        /// </summary>
        private static void ResourcePlace(TableLayoutPanel content, Control control)
        {
            if (control == null) return;
            int row = content.RowCount++;
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.Controls.Add(control, 0, row);
            control.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            if (control is Label label)
            {
                label.AutoSize = true;
                label.Margin = new Padding(0, 2, 0, 5);
                // Caps label width so long text wraps rather than widening the column. A maximum
                // height of 0 leaves the height unbounded, and the width never drops below 80.
                // Example: content 600 wide with zero padding and margins 0+0 gives 600.
                Action sizeLabel = () => label.MaximumSize = new Size(Math.Max(80, content.ClientSize.Width - content.Padding.Horizontal - label.Margin.Horizontal), 0);
                // The cap is recomputed on every resize of the column, and applied once
                // immediately.
                content.SizeChanged += (s, e) => sizeLabel();
                sizeLabel();
            }
        }

        /// <summary>
        /// Depth-first search of the control tree for a button whose caption matches exactly. It
        /// returns the first match, or null if none is found.
        /// </summary>
        private static Button FindResourceButton(Control root, string text)
        {
            foreach (Control child in root.Controls)
            {
                if (child is Button childButton && childButton.Text == text) return childButton;
                Button nested = FindResourceButton(child, text);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// The header starts hidden. Its title takes 38% of the width and the page picker 62%.
        /// </summary>
        private void BuildCompactWorkbenchNavigation(string[] names)
        {
            _workbenchCompactHeader = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 1, Padding = new Padding(12, 5, 12, 5), BackColor = AppTheme.Surface, Visible = false };
            _workbenchCompactHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38f));
            _workbenchCompactHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62f));
            Label title = AppTheme.Label("春晖出图", 12f, true);
            title.Dock = DockStyle.Fill;
            title.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            _workbenchCompactHeader.Controls.Add(title, 0, 0);
            _workbenchPagePicker = AppTheme.ComboBox(260);
            _workbenchPagePicker.Dock = DockStyle.Fill;
            _workbenchPagePicker.Items.AddRange(names);
            // The first item is selected before the handler is attached, so building does not
            // change the tab. This line throws if names is empty.
            _workbenchPagePicker.SelectedIndex = 0;
            // The picker drives the tab control; a cleared selection (-1) is ignored.
            _workbenchPagePicker.SelectedIndexChanged += (s, e) => { if (_workbenchPagePicker.SelectedIndex >= 0) _tabs.SelectedIndex = _workbenchPagePicker.SelectedIndex; };
            _workbenchCompactHeader.Controls.Add(_workbenchPagePicker, 1, 0);
            ConstrainWorkbenchControl(_workbenchCompactHeader, _workbenchPagePicker);
            Controls.Add(_workbenchCompactHeader);
        }

        /// <summary>
        /// The menu opens below the button on a left click. Because it is also set as
        /// ContextMenuStrip, it opens on a right click too.
        /// </summary>
        private static Button WorkbenchMenuButton(string title, Action<ContextMenuStrip> build)
        {
            var button = WorkbenchButton(title, null, false, 100);
            var menu = new ContextMenuStrip();
            build(menu);
            button.ContextMenuStrip = menu;
            button.Click += (s, e) => menu.Show(button, new Point(0, button.Height));
            return button;
        }

        /// <summary>
        /// The recognize button goes into the footer once, as its last child, rather than into
        /// parent. Both it and the print-current button call OnWorkbenchAddCurrent.
        /// </summary>
        private void BuildCompactSourceButtons(FlowLayoutPanel parent)
        {
            _compactRecognizeCurrentButton = WorkbenchButton("识别图框", OnWorkbenchAddCurrent, true, 88);
            _compactRecognizeCurrentButton.AutoSize = false;
            _compactRecognizeCurrentButton.MinimumSize = new Size(88, 32);
            _tips.SetToolTip(_compactRecognizeCurrentButton, "加入当前图纸并自动识别全部图框");
            if (_footerActions != null && !_footerActions.Controls.Contains(_compactRecognizeCurrentButton))
            {
                _compactRecognizeCurrentButton.Visible = true;
                _footerActions.Controls.Add(_compactRecognizeCurrentButton);
                _footerActions.Controls.SetChildIndex(_compactRecognizeCurrentButton, Math.Max(0, _footerActions.Controls.Count - 1));
            }
            _compactPrintCurrentButton = WorkbenchButton("打印当前图纸", OnWorkbenchAddCurrent, true, 140);
            _compactSourceButtons.Add(_compactPrintCurrentButton);
            _compactSourceButtons.Add(WorkbenchMenuButton("批量 / 记录 ▾", menu =>
            {
                menu.Items.Add("添加 DWG", null, OnWorkbenchAddFiles);
                menu.Items.Add("添加文件夹", null, OnWorkbenchAddFolder);
                menu.Items.Add("自动批量 PDF（每个 DWG 一份）", null, (s, e) => StartAutomaticFolderPrint());
                menu.Items.Add("打开任务", null, OnWorkbenchOpenTask);
                menu.Items.Add("保存任务", null, OnWorkbenchSaveTask);
                menu.Items.Add("新建任务", null, OnWorkbenchNewTask);
            }));
            _compactSourceButtons.Add(WorkbenchButton("打印设置", (s, e) => _tabs.SelectedIndex = 2, false, 100));
            // Flips the inspector flag and re-runs the responsive layout so the change takes
            // effect at once.
            _workbenchInspectorToggle = WorkbenchButton("单张设置", (s, e) => { _showWorkbenchInspector = !_showWorkbenchInspector; ApplyWorkbenchResponsiveLayout(); }, false, 100);
            _compactSourceButtons.Add(_workbenchInspectorToggle);
            // The print-current button is tracked in the list but not added to parent. All other
            // source buttons are placed there hidden.
            foreach (var button in _compactSourceButtons) { button.Visible = false; if (!ReferenceEquals(button, _compactPrintCurrentButton)) parent.Controls.Add(button); }
        }

        private void BuildCompactToolButtons(FlowLayoutPanel parent)
        {
            _compactToolButtons.Add(WorkbenchButton("排除选中图框", (s, e) => SetWorkbenchSelection(false), false, 125));
            _compactToolButtons.Add(WorkbenchButton("补图框", OnWorkbenchAddManual, false, 90));
            _compactToolButtons.Add(WorkbenchButton("定位图框", (s, e) => LocateWorkbenchSheet(), false, 90));
            _compactToolButtons.Add(WorkbenchButton("核对红框", OnWorkbenchVisualReview, false, 90));
            _compactToolButtons.Add(WorkbenchMenuButton("更多 ▾", menu =>
            {
                menu.Items.Add("恢复选中图框出图", null, (s, e) => SetWorkbenchSelection(true));
                // Clears the problems-only filter before refreshing, so every sheet is listed
                // again.
                menu.Items.Add("全部图纸", null, (s, e) => { _onlyProblems = false; RefreshSheetGrid(); });
                menu.Items.Add("图号排序", null, (s, e) => SortWorkbenchSheets());
                menu.Items.Add("连续补框", null, OnWorkbenchAddManual);
                menu.Items.Add("更新图纸", null, OnWorkbenchRefreshSource);
                menu.Items.Add("筛选图纸", null, OnWorkbenchFilterSheets);
                menu.Items.Add("从图中重取图号图名", null, OnWorkbenchRepickMetadata);
                menu.Items.Add("导出所选图框为 DWG", null, OnWorkbenchExportDwg);
            }));
            // Tool buttons are added to parent hidden.
            foreach (var button in _compactToolButtons) { button.Visible = false; parent.Controls.Add(button); }
        }

        /// <summary>
        /// Returns the larger of the screen DPI ratio to 96 and the submit button's font size
        /// relative to 9 pt. Example: 144 DPI gives 1.5 and a 10.8 pt font gives 1.2, so the result
        /// is 1.5.
        /// </summary>
        private float WorkbenchScale()
        {
            float dpi = 1f;
            // CreateGraphics needs a window handle; before the handle exists the DPI factor stays
            // 1.
            if (IsHandleCreated)
            {
                using (var graphics = CreateGraphics()) dpi = graphics.DpiX / 96f;
            }
            return Math.Max(dpi, _submitTask == null ? 1f : _submitTask.Font.Size / 9f);
        }
    }
}
