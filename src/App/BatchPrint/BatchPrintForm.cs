/*
 * Builds the batch-plot window for AutoCAD as a WinForms form. The constructor sets size, DPI
 * scaling, font and icon, creates six tab pages, and then runs seven actions in order: six on a
 * TabSwitcher and one on the form, each timed into DeferredLog. BuildTabLayout, BuildOutputRow and
 * BuildScopePanel nest TableLayoutPanel and FlowLayoutPanel grids made from ControlFactory parts,
 * and store the interactive controls in fields the rest of the partial class reads. Tab changes
 * pass through RunSelectedTabAction, which checks the loaded license's feature tags for the first
 * four tabs and falls back to tab 4 when the tag is missing. Smaller helpers clamp tab indexes,
 * keep the window on screen, load the embedded icon and open links through the shell.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Starts as ObjectId.Null, AutoCAD's empty object id, until a layout object is assigned to
        /// it.
        /// </summary>
        private Autodesk.AutoCAD.DatabaseServices.ObjectId LayoutObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
        private System.Windows.Forms.ComboBox PaperSizeCombo;
        private System.Windows.Forms.ComboBox PlotStyleCombo;
        private System.Windows.Forms.ComboBox FormatBox;
        private System.Windows.Forms.ComboBox FixedScaleCombo;
        private System.Windows.Forms.ComboBox ExtensionBox;
        private System.Windows.Forms.ComboBox OversizeCombo;
        private System.Windows.Forms.RadioButton EnabledRadio;
        private System.Windows.Forms.RadioButton DisabledRadio;
        private System.Windows.Forms.CheckBox CenterPlotCheck;
        private System.Windows.Forms.CheckBox BottomToTopCheck;
        private NumberGridPanel PageOptionsValue;
        private System.Windows.Forms.RadioButton ScopeAllRadio;
        private System.Windows.Forms.RadioButton ScopeCurrentRadio;
        private System.Windows.Forms.RadioButton ScopeSecondRadio;
        private System.Windows.Forms.RadioButton ScopeNamedRadio;
        private System.Windows.Forms.RadioButton ScopeCustomRadio;
        private bool IsSelectionScope;
        private Autodesk.AutoCAD.DatabaseServices.Extents3d PlotExtents;
        private System.Windows.Forms.TextBox SummaryBox;
        private System.Windows.Forms.DataGridView JobGrid;
        /// <summary>
        /// Readonly, so the same list instance lives as long as the form; its contents can change
        /// but the reference cannot be replaced.
        /// </summary>
        private readonly System.Collections.Generic.List<global::Analysis.BlockRef> PlotItems = new System.Collections.Generic.List<global::Analysis.BlockRef>();
        private System.Windows.Forms.ListBox SourceList;
        private readonly System.Collections.Generic.List<string> FrameLayerNames = new System.Collections.Generic.List<string>();
        private readonly System.Collections.Generic.List<string> FrameBlockNames = new System.Collections.Generic.List<string>();
        private System.Collections.Generic.List<string> ExcludedNames = new System.Collections.Generic.List<string>();
        private System.Windows.Forms.ListBox SavedRangeList;
        private System.Windows.Forms.CheckBox IncludeModelCheck;
        private System.Windows.Forms.CheckBox IncludeLayoutCheck;
        private System.Windows.Forms.TextBox FilterTextBox;
        private System.Windows.Forms.CheckBox FilterCheck;
        private System.Windows.Forms.TextBox OutputDirectoryBox;
        private System.Windows.Forms.CheckBox OutputFolderCheck;
        private System.Windows.Forms.CheckBox OverwriteCheck;
        private System.Windows.Forms.Button ExportButton;
        private System.Windows.Forms.CheckBox PlotOption01;
        private System.Windows.Forms.CheckBox ExcludeEmptyCheck;
        private System.Windows.Forms.CheckBox PlotOption03;
        private System.Windows.Forms.CheckBox DropInnerCheck;
        private System.Windows.Forms.CheckBox DeepSearchCheck;
        private System.Windows.Forms.CheckBox BackupAlgorithmCheck;
        private System.Windows.Forms.CheckBox PlotOption07;
        private System.Windows.Forms.CheckBox PlotOption08;
        private System.Windows.Forms.CheckBox FirstLayerOption;
        private System.Windows.Forms.CheckBox NoOuterFrameCheck;
        private System.Windows.Forms.CheckBox CreatePdfBookmarksCheck;
        private System.Windows.Forms.CheckBox FourthLayerOption;
        private System.Windows.Forms.CheckBox FifthLayerOption;
        private System.Windows.Forms.CheckBox PlotLineweightsCheck;
        private System.Windows.Forms.CheckBox PlotOption15;
        private System.Windows.Forms.CheckBox BatchReviewCheck;
        private System.Windows.Forms.CheckBox CloseBatchDocumentsCheck;
        private System.Windows.Forms.CheckBox OpenOutputFolderCheck;
        private System.Windows.Forms.CheckBox FirstFilterOption;
        private System.Windows.Forms.CheckBox ForceFrozenLayersCheck;
        private System.Windows.Forms.CheckBox ForceNonPlotLayersCheck;
        private System.Windows.Forms.CheckBox EnablePrecisionOption;
        private System.Windows.Forms.CheckBox EnableFilterOption;
        private System.Windows.Forms.CheckBox ForceOrientationCheck;
        private System.Windows.Forms.RadioButton DrawingModeRadio;
        private System.Windows.Forms.RadioButton PortraitRadio;
        private System.Windows.Forms.NumericUpDown FirstLayerValue;
        private System.Windows.Forms.NumericUpDown ExpandLeftNumeric;
        private System.Windows.Forms.NumericUpDown ExpandRightNumeric;
        private System.Windows.Forms.NumericUpDown ExpandTopNumeric;
        private System.Windows.Forms.NumericUpDown CopiesUpDown;
        private System.Windows.Forms.ComboBox FirstFilterCombo;
        private System.Windows.Forms.ComboBox ColorFilterCombo;
        private System.Windows.Forms.ComboBox GlobalMetadataSearchCombo;
        private System.Windows.Forms.ComboBox LinetypeCombo;
        private System.Windows.Forms.ComboBox PreferredBigFontCombo;
        private System.Windows.Forms.ComboBox CommandNameCombo;
        private System.Windows.Forms.TextBox PathTextBox;
        private System.Windows.Forms.TextBox DrawingNumberPrefixBox;
        private System.Windows.Forms.NumericUpDown DecimalsUpDown;
        private bool IsRefreshing;
        private System.Windows.Forms.Button RunButton;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.Label progressLabel;
        private bool isBusy;
        /// <summary>
        /// One tooltip shared by the form's controls. It appears after 350 ms, reappears after 150
        /// ms when moving between controls, and stays for 12 seconds. ShowAlways lets it appear
        /// even when the form is not the active window.
        /// </summary>
        private readonly System.Windows.Forms.ToolTip toolTip = new System.Windows.Forms.ToolTip() { AutoPopDelay = 12000, InitialDelay = 350, ReshowDelay = 150, ShowAlways = true };
        private FlatTabControl tabs;
        private System.Windows.Forms.Label FieldLabel1;
        private System.Windows.Forms.Label FieldLabel2;
        private System.Windows.Forms.Label DetailsLabel;
        private System.Windows.Forms.Label FieldLabel4;
        private System.Windows.Forms.TextBox PathTextBox2;
        private System.Windows.Forms.TextBox ExcludeBox;
        private System.Windows.Forms.TextBox PasswordBox;
        private System.Windows.Forms.Button AddButton;
        private System.Windows.Forms.Button RemoveButton;
        private System.Windows.Forms.Button MoveUpButton;
        private System.Windows.Forms.Button CloseButton;
        /// <summary>
        /// Re-entry guard for RunSelectedTabAction. While it is true, that handler returns at once,
        /// so its own forced switch to tab 4 does not trigger a second license check.
        /// </summary>
        private bool IsSwitchingTab;
        /// <summary>
        /// Timing lines collected while the form is built: the constructor and every
        /// CreateMenuButton call each append one line containing elapsed milliseconds.
        /// </summary>
        private readonly System.Collections.Generic.List<string> DeferredLog = new System.Collections.Generic.List<string>();
        private readonly bool[] ChangedFlags = new bool[3];
        private System.Windows.Forms.FlowLayoutPanel ButtonRow;
        private System.Windows.Forms.TableLayoutPanel FormGrid;
        private System.Windows.Forms.ComboBox ViewportSelectCombo;
        private System.Windows.Forms.ComboBox PresetCombo;
        private System.Windows.Forms.Control PreviewHost;
        private System.Windows.Forms.Button SaveListButton;
        private System.Windows.Forms.Button LoadListButton;
        private System.Windows.Forms.Button ResetButton;
        private System.Windows.Forms.FlowLayoutPanel FooterPanel;
        private bool IsLoadingPresets;
        private bool IsDirty;
        private bool IsSilent;
        private System.Nullable<bool> LastDialogResult;
        private readonly System.Collections.Generic.List<System.Windows.Forms.Control> ManagedControls = new System.Collections.Generic.List<System.Windows.Forms.Control>();
        private readonly System.Collections.Generic.List<System.Windows.Forms.Control> HiddenControls = new System.Collections.Generic.List<System.Windows.Forms.Control>();
        private readonly System.Collections.Generic.List<System.Windows.Forms.Control> LockedControls = new System.Collections.Generic.List<System.Windows.Forms.Control>();
        private readonly System.Collections.Generic.List<System.Windows.Forms.Control> ReadOnlyControls = new System.Collections.Generic.List<System.Windows.Forms.Control>();
        /// <summary>
        /// For each TableLayoutPanel key, holds the ControlPair entries that belong to that grid.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<System.Windows.Forms.TableLayoutPanel, System.Collections.Generic.List<ControlPair>> RowControlMap = new System.Collections.Generic.Dictionary<System.Windows.Forms.TableLayoutPanel, System.Collections.Generic.List<ControlPair>>();
        private readonly System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.Entity> SelectedEntities = new System.Collections.Generic.List<Autodesk.AutoCAD.DatabaseServices.Entity>();
        private readonly Autodesk.AutoCAD.Geometry.IntegerCollection ColorIndexes = new Autodesk.AutoCAD.Geometry.IntegerCollection();
        private System.Windows.Forms.Form previewForm;
        private DrawingEntry SelectedLayout;
        private Autodesk.AutoCAD.ApplicationServices.Document activeDocument;
        private int PageCount;
        private bool HasActiveDocument;
        private Autodesk.AutoCAD.ApplicationServices.Document TargetDocument;
        private bool isDirty;
        private bool IsUpdating;
        private string LastPresetName;
        private System.Windows.Forms.Label NoticeLabel;
        private readonly System.Collections.Generic.Stack<SheetEntry> SheetStack = new System.Collections.Generic.Stack<SheetEntry>();
        private bool IsPreviewVisible;
        private System.Collections.Generic.List<string> ExcludedLayouts = new System.Collections.Generic.List<string>();
        private int SelectedPresetIndex;
        private DrawingEntry CurrentLayout;
        private bool IsTrackingChanges;
        private bool IsFirstRun = true;
        private string ActivePath;
        private int SortColumn;
        private int SortOrder;
        /// <summary>
        /// When true, SelectTab redirects a request for tab 1 to tab 0; SelectTabAndFocus does not
        /// apply this redirect.
        /// </summary>
        private bool IsSingleTabMode;
        private bool isLoading;
        private readonly System.Collections.Generic.List<DrawingEntry> entries = new System.Collections.Generic.List<DrawingEntry>();
        private readonly System.Collections.Generic.List<SheetEntry> sheets = new System.Collections.Generic.List<SheetEntry>();
        private readonly System.Collections.Generic.List<System.Windows.Forms.Button> ActionButtons = new System.Collections.Generic.List<System.Windows.Forms.Button>();
        private System.Windows.Forms.DataGridView sheetGrid;
        private System.Windows.Forms.Label statusLabel;
        private System.Windows.Forms.Label InfoLabel2;
        private System.Windows.Forms.Label InfoLabel3;
        private System.Windows.Forms.Label InfoLabel4;
        private System.Windows.Forms.Label InfoLabel5;
        private System.Windows.Forms.Button OkButton;
        private System.Windows.Forms.Button CancelButton;
        private System.Windows.Forms.Button HelpButton;
        private System.Windows.Forms.TextBox CustomWidthBox;
        private System.Windows.Forms.TextBox CustomHeightBox;
        private System.Windows.Forms.TextBox CustomNameBox;
        private System.Windows.Forms.ComboBox PaperKindCombo;
        private System.Windows.Forms.ComboBox UnitsCombo;
        private System.Windows.Forms.ComboBox OrientationSelect;
        private System.Windows.Forms.ComboBox ScaleSelect;
        private System.Windows.Forms.ComboBox CenterSelect;
        private System.Windows.Forms.ComboBox StyleSelect;
        private System.Windows.Forms.Label ScaleNoteLabel;
        private CadBatchPrint.Core.PrintScheme ActiveScheme;
        /// <summary>
        /// A new GUID string is generated for each form instance, so two windows opened in the same
        /// session get different ids.
        /// </summary>
        private string sessionId = System.Guid.NewGuid().ToString();
        private string LogFolder = Resources.LazyStrings.GetString91();
        private CadBatchPrint.Core.AppPreferences Preferences;
        private System.Windows.Forms.ComboBox SchemeCombo;
        private System.Windows.Forms.ProgressBar TaskProgress;
        private System.Windows.Forms.Control ContentHost;
        private System.Windows.Forms.NumericUpDown OffsetXUpDown;
        private System.Windows.Forms.NumericUpDown OffsetYUpDown;
        private System.Windows.Forms.NumericUpDown RotationUpDown;
        private System.Windows.Forms.Button PreviewButton;
        private System.Windows.Forms.Button PrintButton;
        private System.Windows.Forms.Button CloseButton2;
        private System.Windows.Forms.NumericUpDown WidthUpDown;
        private System.Windows.Forms.NumericUpDown HeightUpDown;
        private System.Windows.Forms.NumericUpDown ScaleUpDown;
        private System.Windows.Forms.Control FooterHost;
        private PagePreviewPanel Worker;
        private System.Windows.Forms.TableLayoutPanel DetailGrid;
        private bool IsRunning;
        /// <summary>
        /// Controls addressed by string key; SelectTabAndFocus calls ShowPage only for keys found
        /// in this dictionary.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Windows.Forms.Control> NamedControls = new System.Collections.Generic.Dictionary<string, System.Windows.Forms.Control>();
        private readonly System.Diagnostics.Stopwatch ElapsedTimer = new System.Diagnostics.Stopwatch();
        private string SavedPath;
        private string TemplatePath;
        private string ProfileName = Resources.LazyStrings.GetString42();
        private readonly System.Collections.Generic.List<string> LogLines = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Captured in UTC when the form object is created, before the constructor body runs.
        /// </summary>
        private System.DateTime StartedAtUtc = System.DateTime.UtcNow;
        private System.Windows.Forms.FlowLayoutPanel ActionRow;
        private string SearchText;
        private int PageIndex;
        private int TotalPages;
        private int RetryCount;
        private readonly Dictionary<string, ExportIndex> ControlInfoMap = new Dictionary<string, ExportIndex>();
        private Dictionary<string, string> SettingsMap;
        private bool IsSaved;
        private bool IsLocked;
        private CadBatchPrint.Core.PrintScheme BackupScheme;
        private DrawingEntry PendingLayout;

        /// <summary>
        /// Native AutoCAD acedGetEnv export from accore.dll, called with the cdecl convention and
        /// Unicode strings. The caller passes a StringBuilder as the output buffer and its capacity
        /// as size; the value is written into that buffer and an int status code is returned.
        /// </summary>
        [DllImport("accore.dll", EntryPoint = "acedGetEnv", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int acedGetEnv(string name, [MarshalAs(UnmanagedType.LPTStr), In, Out] StringBuilder value, System.UIntPtr size);

        private string PendingName;
        private bool IsPending;

        /// <summary>
        /// initialTab goes through SelectTab at the end, so out-of-range values are clamped. For
        /// example, 9 becomes 5 and -2 becomes 0 with six pages.
        /// </summary>
        public BatchPrintForm(int initialTab = 0)
        {
            // The TabSwitcher holds references to the six pages; its Owner points back to this
            // form, and its Show methods are passed as actions below.
            TabSwitcher tabSwitcher = new TabSwitcher();
            tabSwitcher.Owner = this;
            // Measures the whole constructor, which includes all seven actions, for the
            // DeferredLog line written near the end.
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            // Layout is suspended while pages and controls are added, then resumed once with
            // ResumeLayout(true), so the form runs a single layout pass instead of one per added
            // control.
            this.SuspendLayout();
            FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.OnFormClosing);
            // With AutoScaleMode.Dpi and a 96-DPI base, WinForms scales the form by the ratio of
            // screen DPI to 96, for example by 1.5 on a 144-DPI screen.
            this.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Text = Resources.LazyStrings.GetString92();
            this.Width = 1180;
            this.Height = 700;
            // ClampToScreen leaves this minimum unchanged, because its caps never fall below 720 ×
            // 560, which is larger than 480 × 360.
            this.MinimumSize = new System.Drawing.Size(480, 360);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.BackColor = ControlFactory.PageBackColor;
            this.Font = ControlFactory.CreateFont(9f, System.Drawing.FontStyle.Regular);
            ShowIcon = true;
            this.LoadIcon();
            tabs = new FlatTabControl() { Dock = System.Windows.Forms.DockStyle.Fill };
            tabSwitcher.GeneralTab = CreateTabPage(Resources.LazyStrings.GetString93());
            tabSwitcher.SourceTab = CreateTabPage(Resources.LazyStrings.GetString94());
            tabSwitcher.LayoutTab = CreateTabPage(Resources.LazyStrings.GetString95());
            tabSwitcher.OutputTab = CreateTabPage(Resources.LazyStrings.GetString96());
            tabSwitcher.PreviewTab = CreateTabPage(Resources.LazyStrings.GetString97());
            tabSwitcher.SummaryTab = CreateTabPage(Resources.LazyStrings.GetString98());
            // The order here fixes the indexes the rest of the code depends on: GeneralTab 0,
            // SourceTab 1, LayoutTab 2, OutputTab 3, PreviewTab 4, SummaryTab 5.
            tabs.TabPages.AddRange(new System.Windows.Forms.TabPage[] { tabSwitcher.GeneralTab, tabSwitcher.SourceTab, tabSwitcher.LayoutTab, tabSwitcher.OutputTab, tabSwitcher.PreviewTab, tabSwitcher.SummaryTab });
            this.Controls.Add(tabs);
            // CreateMenuButton adds no control. It calls each action immediately, in this order,
            // while layout is still suspended, and logs how long each one took. So all six
            // TabSwitcher methods and OnOpenRequested run during construction.
            this.CreateMenuButton(Resources.LazyStrings.GetString99(), new System.Action(tabSwitcher.ShowGeneralTab));
            this.CreateMenuButton(Resources.LazyStrings.GetString100(), new System.Action(tabSwitcher.ShowSourceTab));
            this.CreateMenuButton(Resources.LazyStrings.GetString101(), new System.Action(tabSwitcher.ShowLayoutTab));
            this.CreateMenuButton(Resources.LazyStrings.GetString102(), new System.Action(tabSwitcher.ShowOutputTab));
            this.CreateMenuButton(Resources.LazyStrings.GetString103(), new System.Action(tabSwitcher.ShowPreviewTab));
            this.CreateMenuButton(Resources.LazyStrings.GetString104(), new System.Action(tabSwitcher.ShowSummaryTab));
            this.CreateMenuButton(Resources.LazyStrings.GetString105(), new System.Action(OnOpenRequested));
            this.ResumeLayout(true);
            // Subscribed only after the actions above have run, so tab changes those actions make
            // skip the license check. The SelectTab call below is the first selection change that
            // can reach RunSelectedTabAction.
            tabs.SelectedIndexChanged += new System.EventHandler(this.RunSelectedTabAction);
            this.SelectTab(initialTab);
            DeferredLog.Add(Resources.LazyStrings.GetString106() + watch.ElapsedMilliseconds.ToString() + Resources.LazyStrings.GetString107());
            // OnFormShown fires when the form is first displayed, which happens after this
            // constructor has returned.
            Shown += new System.EventHandler(this.OnFormShown);
        }

        /// <summary>
        /// Runs the action synchronously on the calling thread, then appends the label, a separator
        /// text, the elapsed milliseconds and a suffix to DeferredLog. If the action throws, the
        /// exception propagates to the caller and no log line is written.
        /// </summary>
        private void CreateMenuButton(string label, System.Action action)
        {
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            action.Invoke();
            DeferredLog.Add(label + Resources.LazyStrings.GetString108() + watch.ElapsedMilliseconds.ToString() + Resources.LazyStrings.GetString107());
        }

        /// <summary>
        /// Shrinks and moves the form so it fits inside the current screen's working area with an 8
        /// px margin. The size caps never go below 720 × 560. Example: a 1180 × 700 form at (400,
        /// 50) on a 1366 × 728 area gets caps of 1350 × 712, keeps its size, and moves to (178,
        /// 20).
        /// </summary>
        private void ClampToScreen()
        {
            // WorkingArea leaves out the taskbar and any docked bars, measured on the screen that
            // holds the largest part of the form.
            System.Drawing.Rectangle area = System.Windows.Forms.Screen.FromControl(this).WorkingArea;
            int margin = 8;
            // Because of the 720 floor, a working area narrower than 736 px still produces a 720
            // px cap, which is wider than the usable width.
            int maxWidth = System.Math.Max(720, area.Width - margin * 2);
            int maxHeight = System.Math.Max(560, area.Height - margin * 2);
            // Lowers MinimumSize first when it exceeds the caps, because WinForms would otherwise
            // refuse to make Width or Height smaller than the minimum.
            this.MinimumSize = new System.Drawing.Size(System.Math.Min(this.MinimumSize.Width, maxWidth), System.Math.Min(this.MinimumSize.Height, maxHeight));
            if (this.Width > maxWidth) this.Width = maxWidth;
            if (this.Height > maxHeight) this.Height = maxHeight;
            // The inner Min pulls the right edge back inside the area, and the outer Max then
            // gives priority to the left margin. Example: a 640 px area with a 720 px form gives
            // min(L, 640 - 720 - 8) = -88, which Max raises to 8; the form then spills past the
            // right side instead of the left.
            int left = System.Math.Max(area.Left + margin, System.Math.Min(this.Left, area.Right - this.Width - margin));
            int top = System.Math.Max(area.Top + margin, System.Math.Min(this.Top, area.Bottom - this.Height - margin));
            this.Location = new System.Drawing.Point(left, top);
        }

        /// <summary>
        /// Opens url through the operating system's shell; any failure is reported to the user in a
        /// message box rather than thrown.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute = true makes the OS open the target with its registered handler,
                // for example a browser for a web address. The flag is needed on .NET Core, where
                // it defaults to false.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                // The exception message is appended to a fixed prefix, shown with a warning icon,
                // and then swallowed.
                System.Windows.Forms.MessageBox.Show(Resources.LazyStrings.GetString109() + ex.Message, Resources.LazyStrings.GetString110(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            }
        }

        /// <summary>
        /// Reads an icon embedded as a manifest resource in this assembly and assigns it to the
        /// form.
        /// </summary>
        private void LoadIcon()
        {
            using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(Resources.LazyStrings.GetString111()))
            {
                // GetManifestResourceStream returns null when no resource has that name; in that
                // case the form keeps its default icon.
                if (stream == null) return;
                using (System.Drawing.Icon icon = new System.Drawing.Icon(stream))
                {
                    // A clone is assigned because the using blocks dispose both the icon built
                    // from the stream and the stream itself.
                    Icon = (System.Drawing.Icon)icon.Clone();
                }
            }
        }

        /// <summary>
        /// Handles SelectedIndexChanged. Tabs 0 to 3 each need a license feature tag, and a failed
        /// check sends the user to tab 4 with a message. The license is loaded again on every
        /// qualifying switch; the result is not cached.
        /// </summary>
        private void RunSelectedTabAction(object sender, System.EventArgs e)
        {
            // Tabs 4 and 5 are never checked. The guard also makes the handler ignore the switch
            // it triggers itself below.
            if (IsSwitchingTab || !(tabs.SelectedIndex < 4)) return;
            global::CadBatchPrint.Core.LicenseStatus record = global::AcadPlotTools.LicenseService.LoadLicense();
            // Picks the required feature tag: tab 1 uses one string, tab 3 another, and tabs 0 and
            // 2 share a third.
            string sheetName = tabs.SelectedIndex == 1 ? Resources.LazyStrings.GetString17() : tabs.SelectedIndex == 3 ? Resources.LazyStrings.GetString29() : Resources.LazyStrings.GetString14();
            // Allowed only when the license is valid, its Features list is non-null, and one tag
            // equals the required name ignoring case. Tab 2 is also allowed when any tag starts
            // with the fixed prefix written in the code. Example: switching to tab 2 with a valid
            // license whose only tag has that prefix passes; switching to tab 3 with the same
            // license does not.
            bool allowed = record.IsValid && record.Features != null && (System.Linq.Enumerable.Any<string>((System.Collections.Generic.IEnumerable<string>)record.Features, (System.Func<string, bool>)((tag) => string.Equals(tag, sheetName, System.StringComparison.OrdinalIgnoreCase))) || tabs.SelectedIndex == 2 && System.Linq.Enumerable.Any<string>((System.Collections.Generic.IEnumerable<string>)record.Features, (System.Func<string, bool>)((tag) => tag.StartsWith(@"尺寸"))));
            if (allowed) return;
            IsSwitchingTab = true;
            try
            {
                // Setting SelectedIndex raises SelectedIndexChanged again inside this call;
                // IsSwitchingTab, set above, makes that nested call return at once.
                tabs.SelectedIndex = 4;
                this.RefreshStatus((global::CadBatchPrint.Core.LicenseStatus)null);
                // The message depends only on record.IsValid: one text for a valid license that
                // lacks the feature, another for an invalid license.
                System.Windows.Forms.MessageBox.Show(record.IsValid ? Resources.LazyStrings.GetString113() : Resources.LazyStrings.GetString112(), Resources.LazyStrings.GetString114(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
            finally
            {
                // Runs in finally so the guard is cleared even if RefreshStatus or the message box
                // throws; otherwise every later tab change would skip the license check.
                IsSwitchingTab = false;
            }
        }

        /// <summary>
        /// Does nothing before tabs exists or while it has no pages. Otherwise clamps index into 0
        /// to Count-1, so 9 becomes 5 with six pages.
        /// </summary>
        public void SelectTab(int index)
        {
            if (tabs == null || tabs.TabPages.Count == 0) return;
            if (IsSingleTabMode && index == 1) index = 0;
            tabs.SelectedIndex = System.Math.Max(0, System.Math.Min(index, tabs.TabPages.Count - 1));
        }

        /// <summary>
        /// Selects a clamped tab, and on tab 2 only, brings up the page registered under key. Blank
        /// keys and unknown keys just select the tab.
        /// </summary>
        public void SelectTabAndFocus(int index, string key = null)
        {
            if (tabs == null || tabs.TabPages.Count == 0) return;
            tabs.SelectedIndex = System.Math.Max(0, System.Math.Min(index, tabs.TabPages.Count - 1));
            // This checks the index the tab control actually ended up on. If RunSelectedTabAction
            // redirected the switch to tab 4, ShowPage is not called.
            if (tabs.SelectedIndex == 2 && !string.IsNullOrWhiteSpace(key) && NamedControls.ContainsKey(key)) this.ShowPage(key);
        }

        /// <summary>
        /// All pages share the page background colour and 18 px padding on every side.
        /// </summary>
        private static System.Windows.Forms.TabPage CreateTabPage(string title)
        {
            return new System.Windows.Forms.TabPage(title) { BackColor = ControlFactory.PageBackColor, Padding = new System.Windows.Forms.Padding(18) };
        }

        /// <summary>
        /// Fills page with a four-row grid: an 8 px spacer, a 315 px band of three panels, a 56 px
        /// output-folder row, and a lower area that takes the remaining height. The lower area
        /// holds the start button and the log card. This method also sets the SummaryBox field, so
        /// calling it again replaces that field with a new text box.
        /// </summary>
        private void BuildTabLayout(System.Windows.Forms.TabPage page)
        {
            // AutoScroll is off because the root grid docks to Fill and sizes its rows to the page
            // instead of scrolling.
            page.AutoScroll = false;
            System.Windows.Forms.TableLayoutPanel root = new System.Windows.Forms.TableLayoutPanel() { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = ControlFactory.PageBackColor, Padding = new System.Windows.Forms.Padding(2) };
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 8f));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 315f));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 56f));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
            page.Controls.Add(root);
            root.Controls.Add(new System.Windows.Forms.Panel() { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = ControlFactory.PageBackColor }, 0, 0);
            // Splits the 315 px band 40/25/35 percent between the scope, options and selection
            // panels, left to right.
            System.Windows.Forms.TableLayoutPanel columns = new System.Windows.Forms.TableLayoutPanel() { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = new System.Windows.Forms.Padding(0) };
            columns.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 40f));
            columns.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25f));
            columns.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 35f));
            root.Controls.Add(columns, 0, 1);
            columns.Controls.Add(this.BuildScopePanel(), 0, 0);
            columns.Controls.Add(this.BuildOptionsPanel(), 1, 0);
            columns.Controls.Add(this.BuildSelectionPanel(), 2, 0);
            System.Windows.Forms.TableLayoutPanel lower = new System.Windows.Forms.TableLayoutPanel() { Dock = System.Windows.Forms.DockStyle.Fill, RowCount = 2, ColumnCount = 1, Margin = new System.Windows.Forms.Padding(0) };
            // A fixed 50 px row for the action panel; the log card below takes the rest.
            lower.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 50f));
            lower.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
            root.Controls.Add(this.BuildOutputRow(), 0, 2);
            root.Controls.Add(lower, 0, 3);
            // Plain Panel with manual positions, so the hint label sits to the right of the start
            // button at a fixed x of 208.
            System.Windows.Forms.Panel actionPanel = new System.Windows.Forms.Panel() { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(8, 7, 8, 5) };
            System.Windows.Forms.Button startButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString115(), true, 190);
            startButton.Height = 36;
            startButton.Location = new System.Drawing.Point(8, 7);
            startButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left;
            // Clicking the start button runs PrintRegions.
            startButton.Click += new System.EventHandler(this.PrintRegions);
            System.Windows.Forms.Label hintLabel = ControlFactory.CreateLabel(Resources.LazyStrings.GetString116(), 8.5f, false, new System.Nullable<System.Drawing.Color>(ControlFactory.MutedText));
            hintLabel.Location = new System.Drawing.Point(208, 17);
            actionPanel.Controls.Add(hintLabel);
            actionPanel.Controls.Add(startButton);
            lower.Controls.Add(actionPanel, 0, 0);
            System.Windows.Forms.Panel logCard = ControlFactory.CreateCardPanel(Resources.LazyStrings.GetString117(), Resources.LazyStrings.GetString118());
            logCard.Margin = new System.Windows.Forms.Padding(8, 0, 8, 8);
            // Read-only, multiline and vertically scrolling, so the user can read and copy the log
            // but not edit it.
            this.SummaryBox = new System.Windows.Forms.TextBox() { Dock = System.Windows.Forms.DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = System.Windows.Forms.ScrollBars.Vertical, BorderStyle = System.Windows.Forms.BorderStyle.None, BackColor = System.Drawing.Color.FromArgb(248, 250, 252), ForeColor = ControlFactory.TextDark, Font = ControlFactory.CreateFont(9f, System.Drawing.FontStyle.Regular), Padding = new System.Windows.Forms.Padding(8) };
            logCard.Controls.Add(this.SummaryBox);
            // In WinForms, docking is laid out from the back of the z-order to the front. Bringing
            // the Fill-docked box to the front makes it take only the space left by the card's
            // other docked children.
            this.SummaryBox.BringToFront();
            lower.Controls.Add(logCard, 0, 1);
        }

        /// <summary>
        /// Returns a card with one four-column row: a 78 px label, a text box that stretches, a 132
        /// px check box and a 100 px browse button.
        /// </summary>
        private System.Windows.Forms.Control BuildOutputRow()
        {
            CardPanel card = new CardPanel() { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = ControlFactory.CardBack, Padding = new System.Windows.Forms.Padding(16, 8, 16, 8), Margin = new System.Windows.Forms.Padding(8, 4, 8, 8) };
            System.Windows.Forms.TableLayoutPanel row = new System.Windows.Forms.TableLayoutPanel() { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 4, RowCount = 1 };
            row.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 78f));
            row.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
            row.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 132f));
            row.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100f));
            System.Windows.Forms.Label pathLabel = ControlFactory.CreateLabel(Resources.LazyStrings.GetString119(), 9f, true, new System.Nullable<System.Drawing.Color>(ControlFactory.MutedText));
            pathLabel.Margin = new System.Windows.Forms.Padding(0, 9, 8, 0);
            // Starts disabled; its enabled state is left to the folder check box handler.
            this.OutputDirectoryBox = new System.Windows.Forms.TextBox() { Dock = System.Windows.Forms.DockStyle.Fill, Font = ControlFactory.CreateFont(9f, System.Drawing.FontStyle.Regular), BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle, Enabled = false, Margin = new System.Windows.Forms.Padding(0, 4, 10, 0) };
            this.OutputFolderCheck = CreateCheckBox(Resources.LazyStrings.GetString120());
            // Checked is set before CheckedChanged is subscribed below, so this initial value does
            // not run OnUseFolderChanged.
            this.OutputFolderCheck.Checked = true;
            this.OutputFolderCheck.Margin = new System.Windows.Forms.Padding(0, 9, 8, 0);
            System.Windows.Forms.Button browseButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString121(), false, 90);
            browseButton.Height = 32;
            browseButton.Margin = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.OutputFolderCheck.CheckedChanged += new System.EventHandler(this.OnUseFolderChanged);
            // Every edit to the path text, including one made in code, runs OnFolderChanged.
            OutputDirectoryBox.TextChanged += new System.EventHandler(this.OnFolderChanged);
            browseButton.Click += new System.EventHandler(this.OnBrowseOutputFolder);
            row.Controls.Add(pathLabel, 0, 0);
            row.Controls.Add(this.OutputDirectoryBox, 1, 0);
            row.Controls.Add(this.OutputFolderCheck, 2, 0);
            row.Controls.Add(browseButton, 3, 0);
            card.Controls.Add(row);
            return card;
        }

        /// <summary>
        /// Builds the left panel: a row of five scope radio buttons on top, and below it two lists
        /// with button rows, the source list and the saved-range list.
        /// </summary>
        private System.Windows.Forms.Panel BuildScopePanel()
        {
            System.Windows.Forms.Panel group = CreateGroupPanel(Resources.LazyStrings.GetString122());
            System.Windows.Forms.TableLayoutPanel layout = new System.Windows.Forms.TableLayoutPanel() { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new System.Windows.Forms.Padding(0, 2, 0, 0) };
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 56f));
            layout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
            System.Windows.Forms.FlowLayoutPanel scopeFlow = new System.Windows.Forms.FlowLayoutPanel() { Dock = System.Windows.Forms.DockStyle.Fill, WrapContents = true, AutoScroll = false };
            // All five radios share one FlowLayoutPanel parent, so WinForms treats them as a
            // single exclusive group. The first one starts checked.
            this.ScopeAllRadio = CreateRadio(Resources.LazyStrings.GetString123(), true);
            this.ScopeCurrentRadio = CreateRadio(Resources.LazyStrings.GetString124(), false);
            this.ScopeSecondRadio = CreateRadio(Resources.LazyStrings.GetString125(), false);
            this.ScopeNamedRadio = CreateRadio(Resources.LazyStrings.GetString126(), false);
            this.ScopeCustomRadio = CreateRadio(Resources.LazyStrings.GetString127(), false);
            foreach (System.Windows.Forms.RadioButton radio in new System.Windows.Forms.RadioButton[] { ScopeAllRadio, ScopeCurrentRadio, ScopeSecondRadio, ScopeNamedRadio, ScopeCustomRadio }) radio.Width = 116;
            scopeFlow.Controls.AddRange(new System.Windows.Forms.Control[] { ScopeAllRadio, ScopeCurrentRadio, ScopeSecondRadio, ScopeNamedRadio, ScopeCustomRadio });
            layout.Controls.Add(scopeFlow, 0, 0);
            // Six rows: each list gets a 20 px caption, half of the remaining height, and a 34 px
            // button row.
            System.Windows.Forms.TableLayoutPanel lists = new System.Windows.Forms.TableLayoutPanel() { Dock = System.Windows.Forms.DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
            lists.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20f));
            lists.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50f));
            lists.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34f));
            lists.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20f));
            lists.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50f));
            lists.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34f));
            lists.Controls.Add(ControlFactory.CreateLabel(Resources.LazyStrings.GetString128(), 8.5f, true, new System.Nullable<System.Drawing.Color>(ControlFactory.MutedText)), 0, 0);
            this.SourceList = new System.Windows.Forms.ListBox() { Dock = System.Windows.Forms.DockStyle.Fill, BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle, Font = ControlFactory.CreateFont(8.5f, System.Drawing.FontStyle.Regular), IntegralHeight = false, BackColor = System.Drawing.Color.FromArgb(248, 250, 252) };
            lists.Controls.Add(this.SourceList, 0, 1);
            System.Windows.Forms.FlowLayoutPanel sourceButtons = new System.Windows.Forms.FlowLayoutPanel() { Dock = System.Windows.Forms.DockStyle.Fill, WrapContents = false, Padding = new System.Windows.Forms.Padding(0, 2, 0, 0) };
            System.Windows.Forms.Button refreshButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString129(), true, 94);
            refreshButton.Height = 28;
            System.Windows.Forms.Button addButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString130(), false, 66);
            addButton.Height = 28;
            System.Windows.Forms.Button pickButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString131(), false, 66);
            pickButton.Height = 28;
            // The handlers are wired by position: the first button runs PickRegions, the second
            // OnSettingsClicked and the third OnResetClicked.
            refreshButton.Click += new System.EventHandler(this.PickRegions);
            addButton.Click += new System.EventHandler(this.OnSettingsClicked);
            pickButton.Click += new System.EventHandler(this.OnResetClicked);
            sourceButtons.Controls.AddRange(new System.Windows.Forms.Control[] { refreshButton, addButton, pickButton });
            lists.Controls.Add(sourceButtons, 0, 2);
            lists.Controls.Add(ControlFactory.CreateLabel(Resources.LazyStrings.GetString132(), 8.5f, true, new System.Nullable<System.Drawing.Color>(ControlFactory.MutedText)), 0, 3);
            this.SavedRangeList = new System.Windows.Forms.ListBox() { Dock = System.Windows.Forms.DockStyle.Fill, BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle, Font = ControlFactory.CreateFont(8.5f, System.Drawing.FontStyle.Regular), IntegralHeight = false, BackColor = System.Drawing.Color.FromArgb(248, 250, 252) };
            lists.Controls.Add(this.SavedRangeList, 0, 4);
            System.Windows.Forms.FlowLayoutPanel savedButtons = new System.Windows.Forms.FlowLayoutPanel() { Dock = System.Windows.Forms.DockStyle.Fill, WrapContents = false, Padding = new System.Windows.Forms.Padding(0, 2, 0, 0) };
            System.Windows.Forms.Button filterButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString133(), true, 104);
            filterButton.Height = 28;
            this.IncludeModelCheck = CreateCheckBox(Resources.LazyStrings.GetString134());
            // Both include check boxes start checked and sit between the two buttons of the
            // saved-range row.
            this.IncludeModelCheck.Checked = true;
            this.IncludeModelCheck.Margin = new System.Windows.Forms.Padding(0, 3, 2, 0);
            this.IncludeLayoutCheck = CreateCheckBox(Resources.LazyStrings.GetString135());
            this.IncludeLayoutCheck.Checked = true;
            this.IncludeLayoutCheck.Margin = new System.Windows.Forms.Padding(0, 3, 4, 0);
            // Uses the same caption text as pickButton above but runs a different handler,
            // OnSchemeClicked.
            System.Windows.Forms.Button pickSavedButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString131(), false, 64);
            pickSavedButton.Height = 28;
            filterButton.Click += new System.EventHandler(this.ScanSelectedEntities);
            pickSavedButton.Click += new System.EventHandler(this.OnSchemeClicked);
            savedButtons.Controls.AddRange(new System.Windows.Forms.Control[] { filterButton, this.IncludeModelCheck, this.IncludeLayoutCheck, pickSavedButton });
            lists.Controls.Add(savedButtons, 0, 5);
            layout.Controls.Add(lists, 0, 1);
            group.Controls.Add(layout);
            // Same dock-order reason as for SummaryBox: the Fill grid is brought to the front so
            // it fills what the group's other docked children leave.
            layout.BringToFront();
            return group;
        }

        /// <summary>
        /// Factory for the scope radios: auto-sized, 9 pt font, dark text, checked only when
        /// isChecked is true.
        /// </summary>
        private static System.Windows.Forms.RadioButton CreateRadio(string text, bool isChecked = false)
        {
            return new System.Windows.Forms.RadioButton() { Text = text, Checked = isChecked, AutoSize = true, Font = ControlFactory.CreateFont(9f, System.Drawing.FontStyle.Regular), ForeColor = ControlFactory.TextDark, Margin = new System.Windows.Forms.Padding(2, 3, 0, 3), Height = 24 };
        }
    }
}
