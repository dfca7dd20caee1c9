/*
 * Builds and drives the main batch-printing window that runs inside AutoCAD. The constructor
 * creates six tab pages in a fixed order, fills each one through a timed build step, builds the
 * workbench shell last, and then selects the requested page. After the first build, every tab
 * change passes through a license-feature check that can send the user to the license page. The
 * current-drawing page stacks scope, order and output cards, a PDF save bar, a recognize button
 * and a read-only log. The save bar keeps its same-folder checkbox mirrored with a footer checkbox
 * and pushes each change to SyncOutputSettings. Recognition of the open document starts once the
 * form is first shown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadBatchPrint.Core;
using CadBatchPrint.Core.Frames;
using CadEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : System.Windows.Forms.Form
    {
        private System.Windows.Forms.ComboBox _cboPrinter;
        private System.Windows.Forms.ComboBox _cboStyle;
        private System.Windows.Forms.ComboBox _cboPaperSizing;
        private System.Windows.Forms.ComboBox _cboFixedScale;
        private System.Windows.Forms.ComboBox _cboFixedPaper;
        private System.Windows.Forms.ComboBox _cboOversizeHandling;
        private System.Windows.Forms.RadioButton _rdoRowFirst;
        private System.Windows.Forms.RadioButton _rdoColFirst;
        private System.Windows.Forms.CheckBox _chkRightToLeft;
        private System.Windows.Forms.CheckBox _chkBottomToTop;
        private OrderPreviewPanel _orderPreview;
        private System.Windows.Forms.RadioButton _rdoScopeCurrent;
        private System.Windows.Forms.RadioButton _rdoScopeModel;
        private System.Windows.Forms.RadioButton _rdoScopeLayout;
        private System.Windows.Forms.RadioButton _rdoScopeBoth;
        private System.Windows.Forms.RadioButton _rdoScopeSelected;
        /// <summary>
        /// Starts as ObjectId.Null, with _hasSelectedArea false and _selectedAreaSourcePath empty,
        /// until a selection is recorded.
        /// </summary>
        private ObjectId _selectedAreaLayoutId = ObjectId.Null;
        private bool _hasSelectedArea;
        private string _selectedAreaSourcePath = "";
        private readonly List<SelectedPrintArea> _selectedAreas = new List<SelectedPrintArea>();
        private Extents3d _selectedAreaBounds;
        private System.Windows.Forms.TextBox _txtLog;
        private DataGridView _gridFiles;
        private ListBox _lstSelectedAreas;
        private ListBox _lstSelectedSources;
        private readonly List<string> _selectedFrameLayers = new List<string>();
        private readonly List<string> _selectedFrameBlocks = new List<string>();
        private CheckBox _chkPickFrameLayers;
        private CheckBox _chkPickFrameBlocks;
        /// <summary>
        /// Reassignable, unlike the readonly lists above, so the whole warning list can be swapped
        /// rather than only cleared.
        /// </summary>
        private List<string> _lastDetectionWarnings = new List<string>();
        private System.Windows.Forms.TextBox _txtOutputFolder;
        private CheckBox _chkSameDwgFolder;
        private System.Windows.Forms.TextBox _txtCurrentOutputFolder;
        private CheckBox _chkCurrentSameDwgFolder;
        private CheckBox _footerSameDwgFolder;
        private System.Windows.Forms.Button _footerBrowseOutput;
        private CheckBox _chkPreserveDirectoryStructure;
        private CheckBox _chkExcludeEmpty;
        private CheckBox _chkLayoutFallback;
        private CheckBox _chkDropInner;
        private CheckBox _chkDeepSearch;
        private CheckBox _chkBackupAlgorithm;
        private CheckBox _chkRepairFontsDuringPrint;
        private CheckBox _chkAutoRepairFontsOnOpen;
        private CheckBox _chkScaleWhiteMargin;
        private CheckBox _chkNoOuterFrame;
        private CheckBox _chkPdfBookmarks;
        private CheckBox _chkStandardPaperPadding;
        private CheckBox _chkKeepIndividualPdfPages;
        private CheckBox _chkPlotLineweights;
        private CheckBox _chkPlotTransparency;
        private CheckBox _chkBatchReviewEachFile;
        private CheckBox _chkCloseBatchDocuments;
        private CheckBox _chkOpenOutputFolderAfterPrint;
        private readonly List<string> _startupTimings = new List<string>();
        private CheckBox _chkForceOffLayers;
        private CheckBox _chkForceFrozenLayers;
        private CheckBox _chkForceNonPlotLayers;
        private CheckBox _chkExpandPlotWindow;
        private CheckBox _chkForceLayerStates;
        private CheckBox _chkForceOrientation;
        private System.Windows.Forms.RadioButton _rdoForceLandscape;
        private System.Windows.Forms.RadioButton _rdoForcePortrait;
        private System.Windows.Forms.NumericUpDown _numWhiteMargin;
        private System.Windows.Forms.NumericUpDown _numExpandLeft;
        private System.Windows.Forms.NumericUpDown _numExpandRight;
        private System.Windows.Forms.NumericUpDown _numExpandTop;
        private System.Windows.Forms.NumericUpDown _numExpandBottom;
        private System.Windows.Forms.ComboBox _cboPdfSplitMode;
        private System.Windows.Forms.ComboBox _cboPdfPageSizeMode;
        private System.Windows.Forms.ComboBox _cboMetadataSearch;
        private System.Windows.Forms.ComboBox _cboPreferredShx;
        private System.Windows.Forms.ComboBox _cboPreferredBigFont;
        private System.Windows.Forms.ComboBox _cboPrintSchemes;
        private System.Windows.Forms.TextBox _txtSinglePdfNameTemplate;
        private System.Windows.Forms.TextBox _txtDrawingPrefixOrder;
        private System.Windows.Forms.NumericUpDown _numConfidence;
        /// <summary>
        /// Uses the default string comparer, so keys are matched by exact, case-sensitive
        /// comparison.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, WorkbenchFontCache> _workbenchFontNames =
            new System.Collections.Generic.Dictionary<string, WorkbenchFontCache>();
        /// <summary>
        /// Delays are in milliseconds: a tip stays 12 s, appears after 350 ms and reappears after
        /// 150 ms when moving between controls. ShowAlways lets tips show even while the form is
        /// not the active window.
        /// </summary>
        private readonly ToolTip _tips = new ToolTip
        {
            AutoPopDelay = 12000,
            InitialDelay = 350,
            ReshowDelay = 150,
            ShowAlways = true
        };
        private bool _syncingOutputSettings;
        private System.Windows.Forms.Button _btnStartBatch;
        private System.Windows.Forms.ProgressBar _batchProgress;
        private System.Windows.Forms.Label _lblBatchProgress;
        /// <summary>
        /// While true, the FormClosing handler in the constructor cancels every attempt to close
        /// the window.
        /// </summary>
        private bool _batchRunning;
        private ModernTabControl _tabs;
        /// <summary>
        /// Fixed at three flags, so only indexes 0 to 2 are valid; any other index throws.
        /// </summary>
        private readonly bool[] _resourceWorkspaceBuilt = new bool[3];
        private System.Windows.Forms.Label _lblLicenseState;
        private System.Windows.Forms.Label _lblLicenseCustomer;
        private System.Windows.Forms.Label _lblLicenseDetail;
        private System.Windows.Forms.Label _lblNextBindTime;
        private System.Windows.Forms.TextBox _txtMachineCode;
        private System.Windows.Forms.TextBox _txtLicensePhone;
        private System.Windows.Forms.TextBox _txtLicenseSerial;
        private System.Windows.Forms.Button _btnActivateLicense;
        private System.Windows.Forms.Button _btnRefreshLicense;
        private System.Windows.Forms.Button _btnUnbindLicense;
        private System.Windows.Forms.Button _btnTrialLicense;
        /// <summary>
        /// Re-entry guard for OnSelectedTabChanged. It is raised while that method switches to the
        /// license tab itself, so the SelectedIndexChanged event fired by that switch returns at
        /// once instead of checking the license again.
        /// </summary>
        private bool _redirectingForLicense;
        private System.Windows.Forms.FlowLayoutPanel _workbenchSidebar;
        private TableLayoutPanel _workbenchCompactHeader;
        private System.Windows.Forms.ComboBox _workbenchPagePicker;
        private System.Windows.Forms.ComboBox _settingsPicker;
        private Control _workbenchInspector;
        private Button _workbenchInspectorToggle;
        private readonly List<Control> _wideSourceButtons = new List<Control>();
        private readonly List<Control> _compactSourceButtons = new List<Control>();
        private readonly List<Control> _wideToolButtons = new List<Control>();
        private readonly List<Control> _compactToolButtons = new List<Control>();
        private FlowLayoutPanel _footerActions;
        private Button _compactPrintCurrentButton;
        private Button _compactRecognizeCurrentButton;
        private bool _workbenchNarrow;
        private bool _showWorkbenchInspector;
        private bool _responsiveArranging;
        private readonly Dictionary<TableLayoutPanel, List<WorkbenchSettingRow>> _adaptiveSettingRows =
            new Dictionary<TableLayoutPanel, List<WorkbenchSettingRow>>();
        /// <summary>
        /// Nullable so that it can hold a third state, null, before any stacked or side-by-side
        /// choice has been made.
        /// </summary>
        private bool? _settingsStacked;
        private Form _visualReview;
        private WorkbenchSource _visualReviewSource;
        private readonly List<CadEntity> _visualMarkers = new List<CadEntity>();
        private readonly IntegerCollection _visualViewports = new IntegerCollection();
        private int _visualMarkerGroup;
        private WorkbenchSheet _visualReviewSheet;
        /// <summary>
        /// Last in, first out, so the most recently excluded sheet is the first one taken back out.
        /// </summary>
        private readonly Stack<WorkbenchSheet> _visualExcluded = new Stack<WorkbenchSheet>();
        private bool _visualMarkersRefreshing;
        private Document _visualReviewDocument;
        private Document _visualMarkerOwner;
        private bool _visualMarkersDirty;
        private bool _visualIdleAttached;
        private string _visualMarkerLayout;
        private System.Windows.Forms.Label _visualReviewSummary;
        private bool _folderReviewActive;
        private int _folderReviewIndex;
        private List<string> _folderReviewPaths = new List<string>();
        private WorkbenchSource _folderReviewSource;
        /// <summary>
        /// Starts true, unlike the other folder flags, which start false.
        /// </summary>
        private bool _resumeFolderAutomatically = true;
        private bool _automaticFolderActive;
        private string _automaticFolderPrinter;
        private int _automaticFolderIndex;
        private int _automaticFolderTotal;
        // Workbench state and layout.

        private string _taskId = Guid.NewGuid().ToString("N");
        private string _taskName = "新出图任务";
        private bool _workbenchReady;
        private bool _workbenchUpdating;
        private readonly List<WorkbenchSource> _workbenchSources = new List<WorkbenchSource>();
        private readonly List<WorkbenchSheet> _workbenchSheets = new List<WorkbenchSheet>();
        private readonly List<Button> _workbenchNavigation = new List<Button>();
        private DataGridView _sheetGrid;
        private Label _taskSummary;
        private Label _sheetSummary;
        private Label _selectionScope;
        private Label _effectiveSpecs;
        private Label _sheetIssue;
        private Button _submitTask;
        private Button _problemFilter;
        private Button _cancelTask;
        private TextBox _sheetNumber;
        private TextBox _sheetTitle;
        private TextBox _sheetNote;
        private ComboBox _sheetSizingMode;
        private ComboBox _sheetPaper;
        private ComboBox _sheetStyle;
        private ComboBox _sheetPrinter;
        private ComboBox _taskReviewMode;
        private ComboBox _defaultReviewMode;
        private Label _settingsTitle;
        private bool _onlyProblems;
        private string _taskFilePath;
        private string _activeSettingGroup;
        private readonly Dictionary<string, Control> _settingGroups = new Dictionary<string, Control>();
        private PrintScheme _newTaskDefaults;
        private AppPreferences _appPreferences;
        private FlowLayoutPanel _settingsNavigation;
        private ComboBox _frameReviewAppearance;
        private string _workbenchRenderRoot;
        private readonly Stopwatch _outputClock = new Stopwatch();
        private ProgressBar _outputProgress;
        private int _outputCompleted;
        private int _outputTotal;
        private int _workbenchFontCacheBuildCount;
        private Control _recognitionPanel;
        private Dictionary<string, string> _submittedResourceIdentities;
        private bool _stagingWorkbenchSource;
        private NumericUpDown _reviewLineWidth;
        private NumericUpDown _reviewLineOpacity;
        private NumericUpDown _reviewTintOpacity;
        private Button _reviewOutlineColor;
        private Button _reviewTintColor;
        private Button _reviewArrowColor;
        private NumericUpDown _sheetScale;
        private NumericUpDown _sheetPaperLong;
        private NumericUpDown _sheetPaperShort;
        private Control _sheetPaperDimensions;
        private PaperLayoutPreview _paperPreview;
        private PrintScheme _appliedTaskScheme;
        private TableLayoutPanel _workbenchLayout;
        private bool _workbenchStopRequested;
        private WorkbenchSource _workbenchListSource;
        private string _workbenchSortColumn;
        private bool _workbenchSortDescending;
        private readonly List<string> _taskOutputFiles = new List<string>();
        /// <summary>
        /// Field initializers run before the constructor body, so this records the UTC time at
        /// which the form object was created.
        /// </summary>
        private DateTime _taskCreatedUtc = DateTime.UtcNow;
        /// <summary>
        /// Binds to the native acedGetEnv export of accore.dll, using Unicode strings and the cdecl
        /// convention. The caller passes a variable name and a StringBuilder buffer with its
        /// capacity, and gets an int status back.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("accore.dll", EntryPoint = "acedGetEnv",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode,
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private static extern int ReadWorkbenchNativeEnvironment(string name, System.Text.StringBuilder value, UIntPtr length);
        /// <summary>
        /// initialTab is a tab index. It is clamped and possibly redirected by SelectPage, so
        /// out-of-range values do not throw.
        /// </summary>
        public BatchPrintForm(int initialTab = 0)
        {
            // Measures the whole constructor; the total is logged after the per-step timings.
            var startupClock = Stopwatch.StartNew();
            // Holds layout until ResumeLayout below, so adding six pages and their controls does
            // not trigger a layout pass on each addition.
            SuspendLayout();
            // Closing is blocked, not deferred: a close attempt during a batch is simply dropped
            // and must be repeated afterwards.
            FormClosing += delegate(object sender, System.Windows.Forms.FormClosingEventArgs args)
            {
                if (_batchRunning)
                    args.Cancel = true;
            };
            // A 96 DPI baseline with Dpi scaling means the pixel sizes below are scaled by the
            // ratio of the screen DPI to 96. For example, 1180 wide becomes about 1770 at 144 DPI.
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            Text = "春晖出图 · 批量打印";
            Width = 1180;
            Height = 700;
            // Small enough to let the window be shrunk far below its 1180×700 starting size.
            MinimumSize = new System.Drawing.Size(480, 360);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            BackColor = AppTheme.Background;
            Font = AppTheme.Font(9f);
            ShowIcon = true;
            ApplyBrandIcon();
            // Fills the form. The page order added below fixes the indexes that the license check
            // relies on: 0 current drawing, 1 batch, 2 advanced, 3 repair, 4 license, 5 about.
            _tabs = new ModernTabControl
            {
                Dock = System.Windows.Forms.DockStyle.Fill
            };
            var pBasic = NewPage("当前图纸");
            var pBatch = NewPage("批量成套出图");
            var pAdv = NewPage("高级设置");
            var pRepair = NewPage("图纸修复");
            var pMember = NewPage("授权服务");
            var pAbout = NewPage("关于");
            _tabs.TabPages.AddRange(new System.Windows.Forms.TabPage[]
            {
                pBasic,
                pBatch,
                pAdv,
                pRepair,
                pMember,
                pAbout
            });
            Controls.Add(_tabs);
            // Each builder runs synchronously in this order and appends its own timing entry. If
            // one throws, construction stops there with no entry for it.
            MeasureStartup("BuildBasicTab",      () => BuildBasicTab(pBasic));
            MeasureStartup("BuildBatchTab",      () => BuildBatchTab(pBatch));
            MeasureStartup("BuildAdvancedTab",   () => BuildAdvancedTab(pAdv));
            MeasureStartup("BuildRepairTab",     () => BuildRepairTab(pRepair));
            MeasureStartup("BuildLicenseTab",    () => BuildLicenseTab(pMember));
            MeasureStartup("BuildAboutTab",      () => BuildAboutTab(pAbout));
            // Runs after every tab page has been built.
            MeasureStartup("BuildWorkbenchShell", () => BuildWorkbenchShell());
            ResumeLayout(performLayout: true);
            // Attached only after all pages are built, so building does not trigger license
            // prompts. If SelectPage resolves to the already-selected index 0, no change event
            // fires and no license check runs for the first page.
            _tabs.SelectedIndexChanged += OnSelectedTabChanged;
            SelectPage(initialTab);
            // Added after the per-step entries, so the total is the last timing line.
            _startupTimings.Add("界面初始化：" + startupClock.ElapsedMilliseconds + " ms");
            // Runs after the window is first displayed, so the form appears before recognition
            // starts. The handler is async void, so an exception from the awaited task is rethrown
            // on the UI thread's context and not returned to any caller.
            Shown += async delegate { await RecognizeCurrentDocumentAsync(); };
        }
        /// <summary>
        /// Times a single build step and records it as "name：milliseconds". The step's exceptions
        /// propagate unchanged.
        /// </summary>
        private void MeasureStartup(string name, Action build)
        {
            var c = Stopwatch.StartNew();
            build();
            _startupTimings.Add(name + "：" + c.ElapsedMilliseconds + " ms");
        }
        /// <summary>
        /// Shrinks and moves the window so it lies inside the current screen's working area with an
        /// 8 px margin. Example: on a 1366×728 area at the origin, safeWidth is 1350 and safeHeight
        /// is 712, so 1180×700 is kept and Left is clamped to between 8 and 178. The 720×560 floors
        /// mean a window on a smaller screen can still overhang.
        /// </summary>
        private void FitToWorkingArea()
        {
            System.Drawing.Rectangle bounds = System.Windows.Forms.Screen.FromControl(this).WorkingArea;
            int margin = 8;
            int safeWidth = Math.Max(720, bounds.Width - margin * 2);
            int safeHeight = Math.Max(560, bounds.Height - margin * 2);
            // Only ever lowers the minimum size. Otherwise the Width and Height assignments below
            // could be overridden by a minimum larger than the safe area.
            MinimumSize = new System.Drawing.Size(Math.Min(MinimumSize.Width, safeWidth), Math.Min(MinimumSize.Height, safeHeight));
            if (Width > safeWidth) Width = safeWidth;
            if (Height > safeHeight) Height = safeHeight;
            // Clamps to [area start + margin, area end − size − margin]. The outer Max wins when
            // the window is wider than that range, keeping the left edge visible.
            int left = Math.Max(bounds.Left + margin, Math.Min(Left, bounds.Right - Width - margin));
            int top = Math.Max(bounds.Top + margin, Math.Min(Top, bounds.Bottom - Height - margin));
            Location = new System.Drawing.Point(left, top);
        }
        /// <summary>
        /// UseShellExecute hands the URL to the system's default handler. Any failure is shown in a
        /// warning box instead of being thrown to the caller.
        /// </summary>
        private static void OpenWebsite(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("无法打开浏览器：" + ex.Message, "春晖批打",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// Loads the icon from an embedded manifest resource. If the resource is absent, the form
        /// keeps its default icon.
        /// </summary>
        private void ApplyBrandIcon()
        {
            System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("CadBatchPrint.Resources.App.ico");
            if (stream == null)
                return;
            using (stream)
            using (System.Drawing.Icon source = new System.Drawing.Icon(stream))
            {
                // Cloned because the source icon and its stream are disposed when the using blocks
                // end.
                Icon = (System.Drawing.Icon)source.Clone();
            }
        }
        /// <summary>
        /// Lets a tab stay selected only if the license grants its feature; otherwise it jumps to
        /// the license tab and explains why.
        /// </summary>
        private void OnSelectedTabChanged(object sender, EventArgs e)
        {
            // Tabs 4 (license) and 5 (about) are always open, and the guard skips the event fired
            // by this method's own redirect.
            if (_redirectingForLicense || _tabs.SelectedIndex >= 4) return;
            var status = LicenseService.GetStatus();
            // Tab 1 needs cad.batch and tab 3 needs cad.repair. Tabs 0 and 2 fall through to
            // cad.print.
            string feature = _tabs.SelectedIndex == 1 ? "cad.batch" : _tabs.SelectedIndex == 3 ? "cad.repair" : "cad.print";
            // Requires a valid status and a non-null feature list containing the feature, compared
            // case-insensitively. Tab 2 is also opened by cad.repair. Example: features
            // {"CAD.REPAIR"} open tabs 2 and 3, while tabs 0 and 1 redirect.
            bool allowed = status.IsValid && status.Features != null && (System.Linq.Enumerable.Any(status.Features,
                value => string.Equals(value, feature, StringComparison.OrdinalIgnoreCase)) ||
                (_tabs.SelectedIndex == 2 && System.Linq.Enumerable.Any(status.Features,
                value => string.Equals(value, "cad.repair", StringComparison.OrdinalIgnoreCase))));
            if (allowed) return;
            // Set before changing SelectedIndex, because that assignment raises this same event
            // again.
            _redirectingForLicense = true;
            try
            {
                _tabs.SelectedIndex = 4;
                RefreshLicenseUi(null);
                // The wording depends on IsValid: a valid license that lacks this module gets a
                // different message from an unactivated machine.
                System.Windows.Forms.MessageBox.Show(status.IsValid
                    ? "当前授权未开通此模块，请联系春晖客服。"
                    : "请先在“账户与授权”中激活本机或开始试用。",
                    "春晖批打授权", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
            finally { _redirectingForLicense = false; }
        }
        /// <summary>
        /// Does nothing before the tabs exist. Once the workbench is ready, a request for index 1
        /// is turned into 0, and the result is clamped to the page range, so 9 becomes 5 and -2
        /// becomes 0. The assignment still passes through the license check when the index changes.
        /// </summary>
        public void SelectPage(int tabIndex) { if (_tabs != null && _tabs.TabPages.Count > 0) { if (_workbenchReady && tabIndex == 1) tabIndex = 0; _tabs.SelectedIndex = Math.Max(0, Math.Min(tabIndex, _tabs.TabPages.Count - 1)); } }
        /// <summary>
        /// Clamps like SelectPage but without the index-1 redirect. A setting group opens only when
        /// the resulting tab is 2 and the key is registered; unknown or blank groups are ignored.
        /// </summary>
        public void SelectWorkbenchPage(int pageIndex, string settingGroup = null) { if (_tabs == null || _tabs.TabPages.Count == 0) return; _tabs.SelectedIndex = Math.Max(0, Math.Min(pageIndex, _tabs.TabPages.Count - 1)); if (_tabs.SelectedIndex == 2 && !string.IsNullOrWhiteSpace(settingGroup) && _settingGroups.ContainsKey(settingGroup)) ShowSettingGroup(settingGroup); }
        /// <summary>
        /// Every page gets the theme background and 18 px padding.
        /// </summary>
        private static System.Windows.Forms.TabPage NewPage(string text)
        {
            return new System.Windows.Forms.TabPage(text) { BackColor = AppTheme.Background, Padding = new System.Windows.Forms.Padding(18) };
        }
        /// <summary>
        /// Root rows are an 8 px spacer, 315 px for the three cards, 56 px for the save bar, and
        /// the remainder for the recognize bar and the log.
        /// </summary>
        private void BuildBasicTab(System.Windows.Forms.TabPage page)
        {
            page.AutoScroll = false;
            System.Windows.Forms.TableLayoutPanel root = new System.Windows.Forms.TableLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = AppTheme.Background,
                Padding = new System.Windows.Forms.Padding(2)
            };
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 8f));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 315f));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 56f));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
            page.Controls.Add(root);
            // Fills only the 8 px spacer row.
            root.Controls.Add(new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = AppTheme.Background }, 0, 0);

            System.Windows.Forms.TableLayoutPanel top = new System.Windows.Forms.TableLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Margin = new System.Windows.Forms.Padding(0)
            };
            // The 40/25/35 percent split gives the scope, order and output cards their widths.
            top.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40f));
            top.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25f));
            top.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 35f));
            root.Controls.Add(top, 0, 1);
            top.Controls.Add(BuildScopeCard(), 0, 0);
            top.Controls.Add(BuildOrderCard(), 1, 0);
            top.Controls.Add(BuildOutputCard(), 2, 0);

            // A 50 px action row sits above a log card that takes all remaining height.
            System.Windows.Forms.TableLayoutPanel logSection = new System.Windows.Forms.TableLayoutPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                Margin = new System.Windows.Forms.Padding(0)
            };
            logSection.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50f));
            logSection.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
            root.Controls.Add(BuildCurrentSaveBar(), 0, 2);
            root.Controls.Add(logSection, 0, 3);

            // Uses absolute positions instead of a layout panel, so the button and note keep fixed
            // offsets from the top-left corner.
            System.Windows.Forms.Panel actionBar = new System.Windows.Forms.Panel
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Padding = new System.Windows.Forms.Padding(8, 7, 8, 5)
            };
            System.Windows.Forms.Button recognizeButton = AppTheme.Button("开始识别当前图纸", true, 190);
            recognizeButton.Height = 36;
            recognizeButton.Location = new System.Drawing.Point(8, 7);
            recognizeButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            recognizeButton.Click += OnSmartRecognize;
            // Placed at x 208: the button starts at 8 and is 190 wide, ending at 198, which leaves
            // a 10 px gap.
            System.Windows.Forms.Label actionNote = AppTheme.Label("识别完成后先进入结果复核，不会直接打印。", 8.5f, false, AppTheme.Muted);
            actionNote.Location = new System.Drawing.Point(208, 17);
            actionBar.Controls.Add(actionNote);
            actionBar.Controls.Add(recognizeButton);
            logSection.Controls.Add(actionBar, 0, 0);

            System.Windows.Forms.Panel logCard = AppTheme.Card("运行记录", "识别和打印过程会显示在这里");
            logCard.Margin = new System.Windows.Forms.Padding(8, 0, 8, 8);
            // Read-only and multiline with a vertical scrollbar, so the log can be scrolled but
            // not edited.
            _txtLog = new System.Windows.Forms.TextBox
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                ScrollBars = System.Windows.Forms.ScrollBars.Vertical,
                BorderStyle = System.Windows.Forms.BorderStyle.None,
                BackColor = System.Drawing.Color.FromArgb(248, 250, 252),
                ForeColor = AppTheme.Text,
                Font = AppTheme.Font(9f),
                Padding = new System.Windows.Forms.Padding(8)
            };
            logCard.Controls.Add(_txtLog);
            // Brought to the front so its Fill docking is resolved after any other docked children
            // of the card, leaving them their space.
            _txtLog.BringToFront();
            logSection.Controls.Add(logCard, 0, 1);
        }
        /// <summary>
        /// Four columns: a 78 px label, a stretching path box, a 132 px checkbox and a 100 px
        /// browse button.
        /// </summary>
        private System.Windows.Forms.Control BuildCurrentSaveBar()
        {
            BorderedPanel bar = new BorderedPanel
            {
                Dock = System.Windows.Forms.DockStyle.Fill, BackColor = AppTheme.Surface,
                Padding = new System.Windows.Forms.Padding(16, 8, 16, 8), Margin = new System.Windows.Forms.Padding(8, 4, 8, 8)
            };
            System.Windows.Forms.TableLayoutPanel row = new System.Windows.Forms.TableLayoutPanel
            { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            row.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 78f));
            row.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
            row.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 132f));
            row.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100f));
            System.Windows.Forms.Label label = AppTheme.Label("PDF 保存到", 9f, true, AppTheme.Muted);
            label.Margin = new System.Windows.Forms.Padding(0, 9, 8, 0);
            // Starts disabled because the same-folder checkbox below starts checked.
            _txtCurrentOutputFolder = new System.Windows.Forms.TextBox
            { Dock = System.Windows.Forms.DockStyle.Fill, Font = AppTheme.Font(9f), BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle,
              Enabled = false, Margin = new System.Windows.Forms.Padding(0, 4, 10, 0) };
            _chkCurrentSameDwgFolder = OptionCheck("原图目录"); _chkCurrentSameDwgFolder.Checked = true;
            _chkCurrentSameDwgFolder.Margin = new System.Windows.Forms.Padding(0, 9, 8, 0);
            System.Windows.Forms.Button browse = AppTheme.Button("另存目录", false, 90);
            browse.Height = 32; browse.Margin = new System.Windows.Forms.Padding(0, 3, 0, 0);
            // The path box is editable only when not saving beside the drawing. The footer
            // checkbox is written only when it differs, so two handlers that mirror each other
            // stop after one round instead of toggling back and forth. Settings are synced on
            // every change.
            _chkCurrentSameDwgFolder.CheckedChanged += delegate
            {
                _txtCurrentOutputFolder.Enabled = !_chkCurrentSameDwgFolder.Checked;
                if (_footerSameDwgFolder != null && _footerSameDwgFolder.Checked != _chkCurrentSameDwgFolder.Checked)
                    _footerSameDwgFolder.Checked = _chkCurrentSameDwgFolder.Checked;
                if (_footerBrowseOutput != null) _footerBrowseOutput.Enabled = !_chkCurrentSameDwgFolder.Checked;
                SyncOutputSettings(true);
            };
            // Syncs on every edit, including text set by the browse dialog.
            _txtCurrentOutputFolder.TextChanged += delegate { SyncOutputSettings(true); };
            // Cancel leaves everything as it was. On OK, setting Text triggers one sync, and
            // unchecking triggers another through CheckedChanged. If the box was already
            // unchecked, no second event fires.
            browse.Click += delegate
            {
                using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dialog.Description = "选择当前图纸 PDF 保存目录";
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) { _txtCurrentOutputFolder.Text = dialog.SelectedPath; _chkCurrentSameDwgFolder.Checked = false; }
                }
            };
            // Column indexes follow the four column styles defined above.
            row.Controls.Add(label, 0, 0); row.Controls.Add(_txtCurrentOutputFolder, 1, 0);
            row.Controls.Add(_chkCurrentSameDwgFolder, 2, 0); row.Controls.Add(browse, 3, 0);
            bar.Controls.Add(row); return bar;
        }
    }
}
