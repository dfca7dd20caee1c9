/*
 * Builds the batch print form's workbench pages in code. The sheet page holds a toolbar, a grid
 * beside an inspector, footer actions and a progress bar. Quick print settings and a recognition
 * strip are placed above it, and the queue page holds an action strip, the job grid and the log
 * box. The builders store controls in form fields that other handlers read, and BuildTabs expects
 * the first page to already hold one root control, such as the one BuildGridTab adds. After the
 * layout code come the run helpers: starting the load state machine, splitting a merged PDF into
 * per-sheet files, and the review bar's restore, pick, skip and pause actions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using AcadPlotTools;
using Autodesk.AutoCAD.ApplicationServices;
using CadBatchPrint.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Resources;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Builds the first workbench page: toolbar, sheet grid with the inspector beside it,
        /// footer actions and the progress bar. Anything already on the page is discarded.
        /// </summary>
        private void BuildGridTab(TabPage page)
        {
            page.Controls.Clear();
            // Rows are the toolbar, the grid with its inspector, the footer and the progress bar.
            // Only the grid row takes the spare height, and the fourth row's style is added after
            // the footer.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = new Padding(0) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            page.Controls.Add(root);
            FlowLayoutPanel toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 5) };
            InfoLabel2 = ControlFactory.CreateLabel(LazyStrings.LoadString697(), 9f, true);
            InfoLabel2.Margin = new Padding(0, 7, 12, 0);
            toolbar.Controls.Add(InfoLabel2);
            CancelButton = CreateActionButton(LazyStrings.LoadString698(), OnForcedReload, false, 100);
            toolbar.Controls.Add(CancelButton);
            AddFooterButtons(toolbar);
            root.Controls.Add(toolbar, 0, 0);
            // The grid takes 64% of the width and the inspector 36%.
            DetailGrid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
            DetailGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64));
            DetailGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36));
            DetailGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            sheetGrid = new DataGridView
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
            ControlFactory.StyleGrid(sheetGrid);
            // AutoSizeMode None keeps this check column at 68 px after the grid switches to Fill;
            // the other columns share the remaining width.
            sheetGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = LazyStrings.LoadString641(), HeaderText = LazyStrings.LoadString642(), AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 68 });
            // The width argument of AddTextColumn becomes a fill weight, not a pixel size.
            AddTextColumn(LazyStrings.LoadString699(), LazyStrings.LoadString700(), 78);
            AddTextColumn(LazyStrings.LoadString701(), LazyStrings.GetString180(), 45);
            // Shown second although added third, so the sequence sits between the check and the
            // number.
            sheetGrid.Columns[LazyStrings.LoadString701()].DisplayIndex = 1;
            AddComboColumn(LazyStrings.LoadString702(), LazyStrings.LoadString703(), 90);
            AddComboColumn(LazyStrings.LoadString704(), LazyStrings.LoadString705(), 120);
            AddComboColumn(LazyStrings.LoadString706(), LazyStrings.GetString145(), 120);
            AddComboColumn(LazyStrings.LoadString707(), LazyStrings.GetString142(), 130);
            AddTextColumn(LazyStrings.LoadString708(), LazyStrings.LoadString709(), 102);
            // Fill is set only after all columns exist, so the widths above act as fill weights.
            sheetGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            sheetGrid.CurrentCellDirtyStateChanged += OnGridCellDirtyChanged;
            sheetGrid.CellValueChanged += OnCellEdited;
            sheetGrid.SelectionChanged += OnGridRefresh;
            sheetGrid.CellDoubleClick += OnGridCellClicked;
            sheetGrid.ColumnHeaderMouseDoubleClick += OnHeaderClicked;
            // A combo value missing from its items would raise the default error dialog.
            sheetGrid.DataError += (sender, e) => e.ThrowException = false;
            // Fourteen actions. Each menu item calls its handler with the menu item as the sender.
            ContextMenuStrip sheetMenu = new ContextMenuStrip();
            sheetMenu.Items.Add(LazyStrings.LoadString710(), null, OnCheckAllRows);
            sheetMenu.Items.Add(LazyStrings.LoadString711(), null, OnUncheckAllRows);
            sheetMenu.Items.Add(LazyStrings.LoadString712(), null, OnMoveUp);
            sheetMenu.Items.Add(LazyStrings.LoadString713(), null, OnMoveDown);
            sheetMenu.Items.Add(LazyStrings.LoadString714(), null, OnIncludeSheet);
            sheetMenu.Items.Add(LazyStrings.LoadString715(), null, OnExcludeSheet);
            sheetMenu.Items.Add(LazyStrings.LoadString716(), null, OnReviewClick);
            sheetMenu.Items.Add(LazyStrings.LoadString717(), null, OnExportDwgClick);
            sheetMenu.Items.Add(LazyStrings.LoadString718(), null, ShowFilterDialog);
            sheetMenu.Items.Add(LazyStrings.LoadString719(), null, OnResetSelection);
            sheetMenu.Items.Add(LazyStrings.LoadString720(), null, OnSelectSheets);
            sheetMenu.Items.Add(LazyStrings.LoadString721(), null, OnDeselectSheets);
            sheetMenu.Items.Add(LazyStrings.LoadString722(), null, OnToggleAll);
            sheetMenu.Items.Add(LazyStrings.LoadString723(), null, OnOpenFolder);
            sheetGrid.ContextMenuStrip = sheetMenu;
            sheetGrid.CellMouseDown += OnGridMouseDown;
            DetailGrid.Controls.Add(sheetGrid, 0, 0);
            // The inspector fills the right-hand column beside the grid.
            PreviewHost = BuildSheetInspector();
            DetailGrid.Controls.Add(PreviewHost, 1, 0);
            root.Controls.Add(DetailGrid, 0, 1);
            TableLayoutPanel footer = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Padding = new Padding(0, 9, 0, 0) };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            statusLabel = ControlFactory.CreateLabel(LazyStrings.LoadString724(), 9f, false);
            statusLabel.Dock = DockStyle.Fill;
            // A height of 0 in MaximumSize leaves the height unlimited, so only the width is
            // capped at 680 px.
            statusLabel.MaximumSize = new Size(680, 0);
            KeepControlsAligned(footer, statusLabel);
            footer.Controls.Add(statusLabel, 0, 0);
            FlowLayoutPanel printActions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = false };
            FooterPanel = printActions;
            HelpButton = CreateActionButton(LazyStrings.LoadString725(), OnMarkChanged, false, 92);
            HelpButton.Visible = false;
            // Created before the other footer buttons but added last, so it sits at the right end
            // after the check box and the optional reset button.
            OkButton = CreateActionButton(LazyStrings.LoadString665(), ExportButtonClickAsync, true, 140);
            printActions.Controls.Add(HelpButton);
            ExportButton = CreateActionButton(LazyStrings.LoadString726(), OnBrowseFolder, false, 90);
            printActions.Controls.Add(ExportButton);
            // Starts with OutputFolderCheck's state, so OutputFolderCheck must already exist when
            // this page is built or this line throws.
            OverwriteCheck = new CheckBox
            {
                Text = LazyStrings.GetString120(), AutoSize = true, Checked = OutputFolderCheck.Checked,
                Font = ControlFactory.CreateFont(9f, FontStyle.Bold), ForeColor = ControlFactory.TextDark, Margin = new Padding(0, 7, 7, 4), Cursor = Cursors.Hand
            };
            OverwriteCheck.CheckedChanged += OnShowAllCheckChanged;
            printActions.Controls.Add(OverwriteCheck);
            // The recognise button may not exist yet; when it does it moves into the footer, before
            // the output button.
            if (ResetButton != null)
            {
                ResetButton.Visible = true;
                ResetButton.Margin = new Padding(0, 0, 7, 4);
                printActions.Controls.Add(ResetButton);
            }
            printActions.Controls.Add(OkButton);
            footer.Controls.Add(printActions, 1, 0);
            root.Controls.Add(footer, 0, 2);
            // The style for the progress bar row; root was declared with four rows, but only three
            // styles existed until this line.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // A continuous bar from 0 to 100, empty at start.
            TaskProgress = new ProgressBar { Dock = DockStyle.Fill, Height = 14, Minimum = 0, Maximum = 100, Value = 0, Style = ProgressBarStyle.Continuous, Margin = new Padding(0, 4, 0, 2) };
            root.Controls.Add(TaskProgress, 0, 3);
        }

        /// <summary>
        /// The width only matters relative to the other columns once Fill is on. Columns are
        /// read-only and are sorted only when code sorts them.
        /// </summary>
        private void AddTextColumn(string name, string header, float width)
        {
            sheetGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, FillWeight = width, ReadOnly = true, SortMode = DataGridViewColumnSortMode.Programmatic });
        }

        /// <summary>
        /// The inspector for the selected sheets. Controls in the summary table are always shown;
        /// those in the details table start hidden and are toggled by the details button.
        /// </summary>
        private Control BuildSheetInspector()
        {
            // AutoScroll lets the inspector scroll when its rows are taller than the panel.
            Panel panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ControlFactory.CardBack, Padding = new Padding(10), Margin = new Padding(0) };
            TableLayoutPanel summary = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = new Padding(0) };
            summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.Controls.Add(summary);
            // One handler object receives the inspector's events, and its Panel field holds the
            // details table so those handlers can reach it.
            PanelEventHandlers handlers = new PanelEventHandlers();
            handlers.Owner = this;
            handlers.Panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Visible = false };
            TableLayoutPanel details = handlers.Panel;
            details.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            InfoLabel3 = ControlFactory.CreateLabel(LazyStrings.LoadString727(), 10f, true);
            AddInspectorControl(summary, InfoLabel3);
            // A 100 px preview area placed in the details table.
            Worker = new PagePreviewPanel { Height = 100, Dock = DockStyle.Fill, Margin = new Padding(0, 7, 0, 7) };
            AddInspectorControl(details, Worker);
            InfoLabel4 = ControlFactory.CreateLabel(LazyStrings.LoadString728(), 8.5f, false, ControlFactory.MutedText);
            InfoLabel4.Dock = DockStyle.Fill;
            AddInspectorControl(summary, InfoLabel4);
            CustomWidthBox = new TextBox();
            CustomHeightBox = new TextBox();
            CustomNameBox = new TextBox();
            AddInspectorField(details, LazyStrings.LoadString700(), CustomWidthBox);
            AddInspectorField(details, LazyStrings.LoadString729(), CustomHeightBox);
            AddInspectorField(details, LazyStrings.LoadString730(), CustomNameBox);
            AddInspectorControl(details, CreateActionButton(LazyStrings.LoadString716(), OnReviewClick, false, 174));
            // Number, title and note are applied when each box loses focus.
            CustomWidthBox.Leave += handlers.OnFieldChanged;
            CustomHeightBox.Leave += handlers.OnFieldChanged2;
            CustomNameBox.Leave += handlers.OnFieldChanged3;
            // Three fixed choices with the first one selected.
            PaperKindCombo = ControlFactory.CreateComboBox(260);
            PaperKindCombo.Items.AddRange(new object[] { LazyStrings.LoadString731(), LazyStrings.LoadString732(), LazyStrings.LoadString733() });
            PaperKindCombo.SelectedIndex = 0;
            AddInspectorCompactField(summary, LazyStrings.LoadString734(), PaperKindCombo);
            // The lowest value is 0.01 and the starting value is 100.
            WidthUpDown = new NumericUpDown { Minimum = 0.01m, Maximum = 1000000, DecimalPlaces = 2, Value = 100, ThousandsSeparator = true };
            AddInspectorCompactField(summary, LazyStrings.LoadString735(), WidthUpDown);
            UnitsCombo = ControlFactory.CreateComboBox(260);
            // Lists PaperSizeHelper.PaperNames and preselects index 1, which throws if fewer than
            // two names exist.
            UnitsCombo.Items.AddRange(PaperSizeHelper.PaperNames.Cast<object>().ToArray());
            UnitsCombo.SelectedIndex = 1;
            AddInspectorCompactField(summary, LazyStrings.LoadString736(), UnitsCombo);
            // 420 × 297 mm are the long and short edges of A3.
            HeightUpDown = new NumericUpDown { Minimum = 1, Maximum = 1000000, DecimalPlaces = 2, Value = 420, ThousandsSeparator = true, Dock = DockStyle.Fill };
            ScaleUpDown = new NumericUpDown { Minimum = 1, Maximum = 1000000, DecimalPlaces = 2, Value = 297, ThousandsSeparator = true, Dock = DockStyle.Fill };
            // Two 50% columns: labels on the first row, the two inputs below them.
            TableLayoutPanel paperSize = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
            paperSize.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            paperSize.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            paperSize.Controls.Add(ControlFactory.CreateLabel(LazyStrings.LoadString737(), 8.5f, false, ControlFactory.MutedText), 0, 0);
            paperSize.Controls.Add(ControlFactory.CreateLabel(LazyStrings.LoadString738(), 8.5f, false, ControlFactory.MutedText), 1, 0);
            paperSize.Controls.Add(HeightUpDown, 0, 1);
            paperSize.Controls.Add(ScaleUpDown, 1, 1);
            // FooterHost keeps a reference to this two-by-two table.
            FooterHost = paperSize;
            AddInspectorControl(summary, paperSize);
            OrientationSelect = ControlFactory.CreateComboBox(260);
            // Index 0 inherits the task style, so the styles of the main combo follow from index 1.
            OrientationSelect.Items.Add(LazyStrings.LoadString739());
            // Items are copied once, so styles added to PlotStyleCombo later appear here only
            // after a rebuild. Item i of the main combo is item i + 1 here.
            foreach (object item in PlotStyleCombo.Items) OrientationSelect.Items.Add(item);
            OrientationSelect.SelectedIndex = 0;
            AddInspectorCompactField(summary, LazyStrings.LoadString740(), OrientationSelect);
            ScaleSelect = ControlFactory.CreateComboBox(260);
            ScaleSelect.Items.Add(LazyStrings.LoadString741());
            // The same copy-and-offset scheme as the style list, taken from PaperSizeCombo.
            foreach (object item in PaperSizeCombo.Items) ScaleSelect.Items.Add(item);
            ScaleSelect.SelectedIndex = 0;
            AddInspectorCompactField(summary, LazyStrings.LoadString742(), ScaleSelect);
            // Each sizing control has its own handler method on the shared handler object.
            ScaleSelect.SelectedIndexChanged += handlers.OnScaleChanged;
            PaperKindCombo.SelectedIndexChanged += handlers.OnSizingChanged;
            WidthUpDown.ValueChanged += handlers.OnSizingChanged2;
            UnitsCombo.SelectedIndexChanged += handlers.OnSizingChanged3;
            HeightUpDown.ValueChanged += handlers.OnSizingChanged4;
            ScaleUpDown.ValueChanged += handlers.OnSizingChanged5;
            OrientationSelect.SelectedIndexChanged += handlers.OnPrinterChanged;
            FlowLayoutPanel sizeButtons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 6, 0, 0) };
            sizeButtons.Controls.Add(CreateActionButton(LazyStrings.LoadString743(), handlers.OnClearClick, false, 96));
            AddInspectorControl(summary, sizeButtons);
            AddInspectorControl(summary, CreateActionButton(LazyStrings.LoadString744(), handlers.OnToggleClick, false, 210));
            // Starts with the GetString42 text.
            InfoLabel5 = ControlFactory.CreateLabel(LazyStrings.GetString42(), 8.5f, false, ControlFactory.MutedText);
            InfoLabel5.Dock = DockStyle.Fill;
            AddInspectorControl(details, InfoLabel5);
            AddInspectorControl(details, CreateActionButton(LazyStrings.LoadString745(), OnExportDwgClick, false, 100));
            // The details table becomes the last summary row, so it sits below every summary
            // control.
            AddInspectorControl(summary, details);
            // Sheets that inherit the task device or style show the new effective values.
            PaperSizeCombo.SelectedIndexChanged += handlers.OnRefreshClick;
            PlotStyleCombo.SelectedIndexChanged += handlers.OnRefreshClick2;
            return panel;
        }

        /// <summary>
        /// Appends a row: RowCount++ returns the old count as the new row index, so a table with 3
        /// rows puts the control at row 3 and then has 4. The control's margin is overwritten here.
        /// </summary>
        private static void AddInspectorControl(TableLayoutPanel parent, Control control)
        {
            int row = parent.RowCount++;
            parent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Margin = new Padding(0, 3, 0, 5);
            parent.Controls.Add(control, 0, row);
            KeepControlsAligned(parent, control);
        }

        private static void AddInspectorField(TableLayoutPanel parent, string name, Control control)
        {
            // Each field uses two rows: the muted label and then the control stretched to full
            // width.
            AddInspectorControl(parent, ControlFactory.CreateLabel(name, 8.5f, false, ControlFactory.MutedText));
            control.Dock = DockStyle.Fill;
            control.Font = ControlFactory.CreateFont(9f);
            AddInspectorControl(parent, control);
        }

        /// <summary>
        /// Places the label and the control side by side in a nested two-column table, which then
        /// takes a single row of the parent.
        /// </summary>
        private static void AddInspectorCompactField(TableLayoutPanel parent, string name, Control control)
        {
            TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, Margin = Padding.Empty };
            // 30% label, 70% control; the 26 px minimum keeps the control usable when squeezed.
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70F));
            Label label = ControlFactory.CreateLabel(name, 9f);
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            control.Dock = DockStyle.Fill;
            control.MinimumSize = new Size(0, 26);
            row.Controls.Add(label, 0, 0);
            row.Controls.Add(control, 1, 0);
            AddInspectorControl(parent, row);
            KeepControlsAligned(row, control);
        }

        /// <summary>
        /// Puts the quick print settings and the recognition panel above the first page's content.
        /// The first page must already hold its single root control.
        /// </summary>
        private void BuildTabs()
        {
            // The builder gets its owner and panel before any field is added to it.
            FlowRowBuilder builder = new FlowRowBuilder();
            builder.Owner = this;
            builder.Panel = new FlowLayoutPanel { Name = LazyStrings.LoadString746(), Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = Padding.Empty, Padding = new Padding(0, 0, 0, 3) };
            builder.AddField(LazyStrings.LoadString740(), PlotStyleCombo);
            builder.AddField(LazyStrings.GetString142(), PaperSizeCombo);
            FlowLayoutPanel flow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            EnabledRadio.Text = LazyStrings.LoadString747();
            DisabledRadio.Text = LazyStrings.LoadString748();
            CenterPlotCheck.Text = LazyStrings.LoadString749();
            BottomToTopCheck.Text = LazyStrings.LoadString750();
            // AutoSize with no maximum size lets each control grow to fit the text set above.
            foreach (Control control in new Control[] { EnabledRadio, DisabledRadio, CenterPlotCheck, BottomToTopCheck })
            {
                control.MaximumSize = Size.Empty;
                control.AutoSize = true;
            }
            flow.Controls.AddRange(new Control[] { EnabledRadio, DisabledRadio });
            builder.AddField(LazyStrings.GetString136(), flow);
            // The page's first control is the content to keep; it moves to the bottom row of the
            // new table.
            TabPage selection = tabs.TabPages[0];
            Control old = selection.Controls[0];
            // Detached from the page, then re-added below the settings and recognition rows.
            selection.Controls.Remove(old);
            TableLayoutPanel top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The third row takes all remaining height, so the kept content fills the page.
            top.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            // Switched from Top to Fill now that the panel sits in a table cell.
            builder.Panel.Dock = DockStyle.Fill;
            top.Controls.Add(builder.Panel, 0, 0);
            top.Controls.Add(BuildRecognitionPanel(), 0, 1);
            top.Controls.Add(old, 0, 2);
            selection.Controls.Add(top);
            PaperSizeCombo.SelectedIndexChanged += builder.OnValueChanged;
            PlotStyleCombo.SelectedIndexChanged += builder.OnTextChanged;
            // One handler for both radios and both check boxes: each allowed change re-plans the
            // outputs and saves the settings.
            EventHandler orderChanged = (s, e) =>
            {
                // Skipped during setup, programmatic updates and batches, and while neither radio
                // is checked during a radio switch.
                if (!IsSingleTabMode || isLoading || isBusy) return;
                if (!EnabledRadio.Checked && !DisabledRadio.Checked) return;
                PlanOutputs();
                SaveSettings();
            };
            EnabledRadio.CheckedChanged += orderChanged;
            DisabledRadio.CheckedChanged += orderChanged;
            CenterPlotCheck.CheckedChanged += orderChanged;
            BottomToTopCheck.CheckedChanged += orderChanged;
        }

        /// <summary>
        /// The recognition strip: a scope row with the radios, the details toggle and the main
        /// buttons, then a details area that opens to 160 px. AutoSize is off, and the height is
        /// recomputed in the Layout handler.
        /// </summary>
        private Control BuildRecognitionPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Name = LazyStrings.LoadString751(), Dock = DockStyle.Top, AutoSize = false, Height = 38, ColumnCount = 1, RowCount = 0,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 3), Padding = new Padding(4), BackColor = ControlFactory.CardBack
            };
            // ContentHost refers to this panel.
            ContentHost = panel;
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Appends a control as a new auto-sized full-width row, using the same RowCount++
            // pattern as AddInspectorControl.
            Action<Control> addFullWidth = control =>
            {
                int index = panel.RowCount++;
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.Controls.Add(control, 0, index);
            };
            // A bold label followed by the five scope radios in one flow row.
            FlowLayoutPanel scope = CreateFlowPanel(ControlFactory.CreateLabel(LazyStrings.LoadString752(), 9f, true), ScopeAllRadio, ScopeCurrentRadio, ScopeSecondRadio, ScopeNamedRadio, ScopeCustomRadio);
            foreach (Control control in scope.Controls)
            {
                control.AutoSize = true;
                control.MaximumSize = Size.Empty;
            }
            addFullWidth(scope);
            Panel detailHost = new Panel { Name = LazyStrings.LoadString753(), Dock = DockStyle.Fill, Height = 160, AutoScroll = true, Visible = false };
            TableLayoutPanel detail = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
            detail.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
            detail.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            detailHost.Controls.Add(detail);
            // The details table is registered in RowControlMap with an empty list before any
            // AddRowField call on it.
            RowControlMap.Add(detail, new List<ControlPair>());
            AddRowField(detail, LazyStrings.LoadString754(), CreateFlowPanel(CreateActionButton(LazyStrings.GetString129(), PickRegions), CreateActionButton(LazyStrings.LoadString755(), OnSettingsClicked), CreateActionButton(LazyStrings.LoadString756(), OnResetClicked)));
            SourceList.Height = 54;
            AddRowField(detail, LazyStrings.LoadString757(), SourceList);
            AddRowField(detail, LazyStrings.LoadString758(), CreateFlowPanel(IncludeModelCheck, IncludeLayoutCheck, CreateActionButton(LazyStrings.LoadString759(), ScanSelectedEntities)));
            SavedRangeList.Height = 54;
            AddRowField(detail, LazyStrings.LoadString760(), SavedRangeList);
            AddRowField(detail, LazyStrings.LoadString761(), GlobalMetadataSearchCombo);
            AddRowField(detail, LazyStrings.LoadString762(), DecimalsUpDown);
            // Created with no click handler; its click is wired below to the expand action.
            Button toggle = CreateActionButton(LazyStrings.LoadString763(), null, false, 126);
            // Captured by the expand action, the toggle and the Layout handler, so all three share
            // one flag.
            bool expanded = false;
            // An absolute height of 0 hides the details row until it is opened.
            RowStyle detailStyle = new RowStyle(SizeType.Absolute, 0F);
            // Sets the flag, row height, visibility and button text together. expand(true) gives a
            // 160 px row and shows the host, and expand(false) gives 0 and hides it.
            Action<bool> expand = value =>
            {
                expanded = value;
                detailStyle.Height = value ? 160F : 0F;
                detailHost.Visible = value;
                toggle.Text = value ? LazyStrings.LoadString764() : LazyStrings.LoadString763();
            };
            toggle.Click += (s, e) => expand(!expanded);
            // The picked-area scope opens the details so area picking is visible.
            ScopeCustomRadio.CheckedChanged += (s, e) => { if (ScopeCustomRadio.Checked) expand(true); };
            scope.Controls.Add(toggle);
            AddMainButtons(scope);
            addFullWidth(detailHost);
            // Replaces the AutoSize style that addFullWidth gave the details row. Because
            // detailStyle is a shared object, expand resizes the row by changing its Height.
            panel.RowStyles[panel.RowCount - 1] = detailStyle;
            panel.Layout += (s, e) =>
            {
                // AutoSize is off, so the height is summed here; the hidden details count only as
                // their fixed 160 when opened.
                int height = panel.Padding.Vertical;
                foreach (Control child in panel.Controls)
                {
                    if (child == detailHost)
                    {
                        // Example: with padding 4, a scope row 30 px high with margin 6, and the
                        // details open with margin 6, the total is 8 + 36 + 166 = 210.
                        if (expanded) height += 160 + child.Margin.Vertical;
                    }
                    else height += child.GetPreferredSize(new Size(Math.Max(100, panel.ClientSize.Width - panel.Padding.Horizontal), 0)).Height + child.Margin.Vertical;
                }
                // Height is set only when it changes, because setting it raises another layout
                // pass that runs this handler again.
                if (panel.Height != height) panel.Height = height;
            };
            HookChangeEvents(panel);
            return panel;
        }

        /// <summary>
        /// The second workbench page: the file queue actions, the file grid and the log.
        /// </summary>
        private void BuildRecordsTab(TabPage page)
        {
            page.Controls.Clear();
            // The third row is the log; its 76 px height is reset by arrangeActions.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));
            FlowLayoutPanel actions = new FlowLayoutPanel { Height = 38, Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, Margin = Padding.Empty };
            // The two browse buttons switch to the second tab after their handler runs.
            actions.Controls.Add(CreateActionButton(LazyStrings.GetString176(), (s, e) => { OnBrowseFilesClick(s, e); tabs.SelectedIndex = 1; }));
            actions.Controls.Add(CreateActionButton(LazyStrings.GetString177(), (s, e) => { OnBrowseFolderClick(s, e); tabs.SelectedIndex = 1; }));
            actions.Controls.Add(CreateActionButton(LazyStrings.LoadString765(), OnTabRefresh, true, 140));
            // A null source starts the batch without a specific drawing, whereas the grid menu
            // below passes the row's drawing.
            actions.Controls.Add(CreateActionButton(LazyStrings.LoadString647(), (s, e) => StartBatch(null), false, 150));
            actions.Controls.Add(CreateActionButton(LazyStrings.LoadString766(), (s, e) => { IsPreviewVisible = false; CurrentLayout = null; RefreshViews(); }));
            actions.Controls.Add(CreateActionButton(LazyStrings.LoadString767(), OnExportClicked));
            actions.Controls.Add(CreateActionButton(LazyStrings.LoadString768(), OnLoadClicked));
            actions.Controls.Add(CreateActionButton(LazyStrings.LoadString769(), RefreshButtonClickAsync, true, 140));
            actions.Controls.Add(CreateActionButton(LazyStrings.LoadString770(), (s, e) => ResetSession()));
            // Sizes each button to its text width plus 14 px and gives all buttons one height: the
            // font height plus 14, at least 30. A 15 px font gives max(30, 29) = 30.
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
                // The strip scrolls instead of wrapping, so it grows by the scrollbar height when
                // the buttons are wider than it.
                int desiredHeight = height + 4 + (needed > actions.ClientSize.Width ? SystemInformation.HorizontalScrollBarHeight : 0);
                if (actions.Height != desiredHeight) actions.Height = desiredHeight;
                // The log row is at least 60 px, or four text lines plus 12: a 15 px font gives
                // 72.
                root.RowStyles[2].Height = Math.Max(60, SummaryBox.Font.Height * 4 + 12);
            };
            // Rerun on resize and on font change, so button sizes and the strip height follow
            // both.
            actions.SizeChanged += (s, e) => arrangeActions();
            actions.FontChanged += (s, e) => arrangeActions();
            root.Controls.Add(actions, 0, 0);
            JobGrid.Dock = DockStyle.Fill;
            // Any previous menu is disposed before a new one is attached.
            JobGrid.ContextMenuStrip?.Dispose();
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(LazyStrings.LoadString771(), null, (s, e) =>
            {
                // Does nothing when there is no current row or its Tag is not a DrawingEntry.
                DrawingEntry source = JobGrid.CurrentRow?.Tag as DrawingEntry;
                if (source != null) StartBatch(source);
            });
            menu.Items.Add(LazyStrings.LoadString772(), null, (s, e) => OpenSelectedDrawing());
            menu.Items.Add(LazyStrings.LoadString773(), null, RefreshButtonClickAsync);
            menu.Items.Add(LazyStrings.LoadString774(), null, (s, e) => RemoveSelectedBatch());
            JobGrid.ContextMenuStrip = menu;
            root.Controls.Add(JobGrid, 0, 1);
            SummaryBox.Dock = DockStyle.Fill;
            root.Controls.Add(SummaryBox, 0, 2);
            page.Controls.Add(root);
            // Called once here, so the strip is sized before the first resize event.
            arrangeActions();
        }

        /// <summary>
        /// The automatic batch over the queued drawings, behind the same licence checks as its
        /// handler.
        /// </summary>
        private void StartBackgroundWork()
        {
            HandleClickAsync(this, EventArgs.Empty);
        }

        /// <summary>
        /// Continues the remaining files: runs LoadTasksStateMachine, started the way the compiler
        /// starts an async method.
        /// </summary>
        private Task InitializeAsync()
        {
            // State -1 marks the machine as not started. Start runs it on this thread up to its
            // first incomplete await, and Builder.Task completes when the machine finishes.
            LoadTasksStateMachine stateMachine = new LoadTasksStateMachine();
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Owner = this;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        private async void RefreshButtonClickAsync(object sender, EventArgs e)
        {
            // async void: an exception from the load is raised on the UI synchronization context
            // instead of being returned to the caller.
            await InitializeAsync();
        }

        /// <summary>
        /// Splits the merged PDF into one file per sheet, in list order, and returns the file of
        /// each sheet by SheetId. The merged file must hold exactly one page per sheet.
        /// </summary>
        private Dictionary<string, string> SplitMergedPdf(List<SheetEntry> list, string directory, string mergedPdfPath, DrawingBatchPrinter printer, BatchOutputOptions options, string plotStyle)
        {
            // Keyed by SheetId; Dictionary.Add throws if two sheets share one id.
            Dictionary<string, string> paths = new Dictionary<string, string>();
            // Import mode is what lets PdfSharp copy the pages into another document.
            using (PdfDocument merged = PdfReader.Open(mergedPdfPath, PdfDocumentOpenMode.Import))
            {
                // Checked before any file is written, so a count mismatch leaves nothing on disk.
                if (merged.PageCount != list.Count)
                    throw new InvalidDataException(LazyStrings.abp());
                for (int i = 0; i < list.Count; i++)
                {
                    // Page i goes to the sheet at list[i], named by its SheetId plus the
                    // LoadString855 extension; for example, the third page goes to list[2].
                    string path = Path.Combine(directory, list[i].taskSheet.SheetId + LazyStrings.LoadString855());
                    using (PdfDocument page = new PdfDocument())
                    {
                        page.AddPage(merged.Pages[i]);
                        page.Save(path);
                    }
                    paths.Add(list[i].taskSheet.SheetId, path);
                }
            }
            return paths;
        }

        /// <summary>
        /// Review bar: puts the last left-out sheet back in.
        /// </summary>
        private void RestoreLastExcludedSheet()
        {
            // An empty stack does nothing.
            if (SheetStack.Count == 0) return;
            // Pops the most recently pushed sheet, so repeated clicks restore sheets in reverse
            // order.
            SheetStack.Pop().taskSheet.Selected = true;
            // Marks the state dirty, then refreshes the views, then saves.
            isDirty = true;
            RefreshViews();
            SaveQuietly();
        }

        /// <summary>
        /// Review bar: picks a missing frame in the drawing under review, with the bar hidden
        /// meanwhile.
        /// </summary>
        private void PickMissingFrame()
        {
            Form dialog = previewForm;
            if (dialog == null) return;
            // Picking is refused unless the active drawing is the one under review.
            if (!ReferenceEquals(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, activeDocument))
            {
                MessageBox.Show(dialog, LazyStrings.aaq(), LazyStrings.LoadString636());
                return;
            }
            // The review bar is hidden so the drawing can be picked in.
            dialog.Hide();
            try
            {
                OnDrawWindowClick(dialog, EventArgs.Empty);
            }
            finally
            {
                // Runs even if picking throws: the form stays hidden, the bar returns unless it
                // was closed meanwhile, and the state is marked dirty.
                Hide();
                if (!dialog.IsDisposed)
                {
                    dialog.Show();
                    dialog.Activate();
                }
                isDirty = true;
            }
        }

        /// <summary>
        /// Review bar in a folder review: 1 skips the drawing and opens the next, any other value
        /// pauses the review.
        /// </summary>
        private void SkipOrPauseReview(int step)
        {
            // A positive step marks the current drawing with the LoadString440 status, closes the
            // review and moves on to the next entry.
            if (step > 0)
            {
                if (SelectedLayout != null) SelectedLayout.taskSource.Status = LazyStrings.LoadString440();
                previewForm?.Close();
                // SelectedPresetIndex is advanced before ProcessNextEntry runs.
                SelectedPresetIndex++;
                CurrentLayout = null;
                ProcessNextEntry();
                return;
            }
            // Pausing clears the preview flag and the current layout before the dialog closes.
            IsPreviewVisible = false;
            CurrentLayout = null;
            previewForm?.Close();
        }

        /// <summary>
        /// The queued drawing that holds this document, or null when none does.
        /// </summary>
        private DrawingEntry FindEntryForDocument(Document document)
        {
            // Matching is by reference. A null document returns null instead of matching an entry
            // whose document is also null.
            return entries.FirstOrDefault(entry => document != null && ReferenceEquals(entry.document, document));
        }
    }
}
