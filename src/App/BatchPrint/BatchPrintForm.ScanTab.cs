/*
 * Builds the batch-print form's scan tab and two option panels, then handles the folder-scan
 * command and its report dialog. BuildScanTab stacks a toolbar, the job grid and a status card,
 * and gives a shared ButtonHandlers object the controls its handlers need. It wires every click
 * after all controls exist, so no handler fires during construction. OnBrowseClick uses the
 * progressBar and progressLabel that BuildScanTab creates, so the tab must be built before a scan
 * can run. A scan runs synchronously on the UI thread, reports through ReportProgress, logs a
 * summary and then opens a modal report built from the returned BatchResult.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;
using Math = System.Math;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Builds a card with a 2x2 grid holding two radios and two check boxes, plus a
        /// NumberGridPanel preview below them. The four controls get their CheckedChanged handler
        /// only after they are created, so their starting states raise no event. UpdatePreview runs
        /// once before the panel is returned, so the preview matches those starting states.
        /// </summary>
        Panel BuildOptionsPanel()
        {
            var panel = CreateGroupPanel(Resources.LazyStrings.GetString136());
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(2, 1, 0, 0) };
            EnabledRadio = CreateRadio(Resources.LazyStrings.GetString137(), true); DisabledRadio = CreateRadio(Resources.LazyStrings.GetString138(), false);
            CenterPlotCheck = CreateCheckBox(Resources.LazyStrings.GetString139()); BottomToTopCheck = CreateCheckBox(Resources.LazyStrings.GetString140());
            // Two 50% columns and two 26-pixel rows: the radios share row 0 and the check boxes
            // share row 1, giving 52 pixels, the grid's fixed height.
            var grid = new TableLayoutPanel { Width = 174, Height = 52, ColumnCount = 2, RowCount = 2, Margin = new Padding(0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 26)); grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            foreach (var control in new Control[] { EnabledRadio, DisabledRadio, CenterPlotCheck, BottomToTopCheck }) control.Margin = new Padding(0, 1, 0, 0);
            grid.Controls.Add(EnabledRadio, 0, 0); grid.Controls.Add(DisabledRadio, 1, 0); grid.Controls.Add(CenterPlotCheck, 0, 1); grid.Controls.Add(BottomToTopCheck, 1, 1);
            PageOptionsValue = new NumberGridPanel { Width = 152, Height = 120, Margin = new Padding(2, 2, 0, 0) };
            EventHandler handler = new EventHandler(this.OnRunClicked);
            EnabledRadio.CheckedChanged += handler; DisabledRadio.CheckedChanged += handler;
            CenterPlotCheck.CheckedChanged += handler; BottomToTopCheck.CheckedChanged += handler;
            flow.Controls.AddRange(new Control[] { grid, PageOptionsValue });
            // BringToFront makes the docked flow panel the last child laid out by WinForms
            // docking, so it fills the space the other docked children of the card leave.
            UpdatePreview(); panel.Controls.Add(flow); flow.BringToFront(); return panel;
        }

        /// <summary>
        /// Copies the three option controls into the preview's flags and repaints it. A null
        /// PageOptionsValue returns at once. A null option control falls back to rowMajor true and
        /// both mirror flags false.
        /// </summary>
        void UpdatePreview()
        {
            if (PageOptionsValue == null) return;
            PageOptionsValue.rowMajor = EnabledRadio == null || EnabledRadio.Checked;
            PageOptionsValue.mirrorColumns = CenterPlotCheck != null && CenterPlotCheck.Checked;
            PageOptionsValue.mirrorRows = BottomToTopCheck != null && BottomToTopCheck.Checked; PageOptionsValue.Invalidate();
        }

        /// <summary>
        /// Builds a card with an 8-row table in which each even row holds a muted caption and the
        /// odd row after it holds that caption's controls. It covers the paper-size combo with
        /// rescan and run buttons, the plot-style combo with refresh, the format/scale/extension
        /// combos, and the oversize combo.
        /// </summary>
        Panel BuildSelectionPanel()
        {
            var panel = CreateGroupPanel(Resources.LazyStrings.GetString141());
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8, Padding = new Padding(0, 4, 0, 0) };
            // Even rows are 24 pixels for captions and odd rows 38 for controls, so the four pairs
            // total 4×24 + 4×38 = 248 pixels.
            for (var row = 0; row < 8; row++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, row % 2 == 0 ? 24 : 38));
            table.Controls.Add(ControlFactory.CreateLabel(Resources.LazyStrings.GetString142(), 8.5f, true, ControlFactory.MutedText), 0, 0);
            var printerRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            // The combo is filled by PopulatePrinterList as soon as it exists, before any button
            // that refills it is wired.
            PaperSizeCombo = ControlFactory.CreateComboBox(150); PopulatePrinterList();
            var rescanButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString143(), true, 72); rescanButton.Height = 32; rescanButton.Margin = new Padding(6, 2, 0, 0);
            var runButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString144(), false, 52); runButton.Height = 32; runButton.Margin = new Padding(6, 2, 0, 0);
            rescanButton.Click += this.OnRescanPrintersClick; runButton.Click += OnRunPrintCommandClick; printerRow.Controls.AddRange(new Control[] { PaperSizeCombo, rescanButton, runButton }); table.Controls.Add(printerRow, 0, 1);
            table.Controls.Add(ControlFactory.CreateLabel(Resources.LazyStrings.GetString145(), 8.5f, true, ControlFactory.MutedText), 0, 2);
            var styleRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            PlotStyleCombo = ControlFactory.CreateComboBox(188); PopulatePlotStyles();
            var refreshButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString146(), true, 76); refreshButton.Height = 32; refreshButton.Margin = new Padding(6, 2, 0, 0); refreshButton.Click += OnRefreshStylesClick;
            toolTip.SetToolTip(refreshButton, Resources.LazyStrings.GetString147());
            styleRow.Controls.AddRange(new Control[] { PlotStyleCombo, refreshButton }); table.Controls.Add(styleRow, 0, 3);
            table.Controls.Add(ControlFactory.CreateLabel(Resources.LazyStrings.GetString148(), 8.5f, true, ControlFactory.MutedText), 0, 4);
            var formatRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            FormatBox = ControlFactory.CreateComboBox(116); FormatBox.Items.AddRange(new[] { Resources.LazyStrings.GetString149(), Resources.LazyStrings.GetString150(), Resources.LazyStrings.GetString151() }); FormatBox.SelectedIndex = 0;
            // FixedScaleCombo lists fifteen entries. Its initial SelectedItem is one of those
            // entries. DropDown style lets a value be typed as well as picked. The combo starts
            // disabled, as does ExtensionBox.
            FixedScaleCombo = ControlFactory.CreateComboBox(92); FixedScaleCombo.Items.AddRange(new[] { Resources.LazyStrings.GetString152(), Resources.LazyStrings.GetString153(), Resources.LazyStrings.GetString154(), Resources.LazyStrings.GetString155(), Resources.LazyStrings.GetString156(), Resources.LazyStrings.GetString157(), Resources.LazyStrings.GetString158(), Resources.LazyStrings.GetString159(), Resources.LazyStrings.GetString160(), Resources.LazyStrings.GetString161(), Resources.LazyStrings.GetString162(), Resources.LazyStrings.GetString163(), Resources.LazyStrings.GetString164(), Resources.LazyStrings.GetString165(), Resources.LazyStrings.GetString166() });
            FixedScaleCombo.SelectedItem = Resources.LazyStrings.GetString161(); FixedScaleCombo.DropDownStyle = ComboBoxStyle.DropDown; FixedScaleCombo.Enabled = false;
            ExtensionBox = ControlFactory.CreateComboBox(78); ExtensionBox.Items.AddRange(new[] { Resources.LazyStrings.GetString167(), Resources.LazyStrings.GetString168(), Resources.LazyStrings.GetString169(), Resources.LazyStrings.GetString170(), Resources.LazyStrings.GetString171() }); ExtensionBox.SelectedItem = Resources.LazyStrings.GetString168(); ExtensionBox.Enabled = false;
            // Attached after SelectedIndex was set to 0, so that initial selection raises no
            // OnAddAreaClicked call.
            FormatBox.SelectedIndexChanged += OnAddAreaClicked;
            formatRow.Controls.Add(FormatBox); formatRow.Controls.Add(FixedScaleCombo); formatRow.Controls.Add(ExtensionBox); table.Controls.Add(formatRow, 0, 5);
            table.Controls.Add(ControlFactory.CreateLabel(Resources.LazyStrings.GetString172(), 8.5f, true, ControlFactory.MutedText), 0, 6);
            OversizeCombo = ControlFactory.CreateComboBox(270); OversizeCombo.Items.AddRange(new[] { Resources.LazyStrings.GetString173(), Resources.LazyStrings.GetString174(), Resources.LazyStrings.GetString175() }); OversizeCombo.SelectedIndex = 0;
            table.Controls.Add(OversizeCombo, 0, 7);
            // Brought to front so the docked table fills the card's remaining space, as in
            // BuildOptionsPanel.
            panel.Controls.Add(table); table.BringToFront(); return panel;
        }

        /// <summary>
        /// Shared check-box style: auto-sized, regular 9-point font in the dark text color. Callers
        /// override Margin where a row needs different spacing.
        /// </summary>
        static CheckBox CreateCheckBox(string text) => new CheckBox { Text = text, AutoSize = true, Font = ControlFactory.CreateFont(9f, FontStyle.Regular), ForeColor = ControlFactory.TextDark, Margin = new Padding(2, 6, 0, 3) };
        /// <summary>
        /// Same as CreateCheckBox, but with smaller vertical margins (2 above, 1 below instead of 6
        /// and 3).
        /// </summary>
        static CheckBox CreateIndentedCheckBox(string text) { var box = CreateCheckBox(text); box.Margin = new Padding(2, 2, 0, 1); return box; }
        /// <summary>
        /// Wraps ControlFactory.CreateCardPanel with fixed padding and margin. If the card already
        /// has children, Controls[0] (the frontmost child at this point) is set to 28 pixels high.
        /// </summary>
        static Panel CreateGroupPanel(string title)
        {
            var panel = ControlFactory.CreateCardPanel(title, null); panel.Padding = new Padding(10, 8, 10, 8); panel.Margin = new Padding(6);
            if (panel.Controls.Count > 0) panel.Controls[0].Height = 28; return panel;
        }
        /// <summary>
        /// Lays out check boxes two per row, filling left to right and then downward. Rows are
        /// ceil(n/2), each 22 pixels high.
        /// </summary>
        static TableLayoutPanel CreateCheckBoxGrid(params CheckBox[] options)
        {
            // With five options rows is (5+1)/2 = 3 and the grid is 66 pixels high; option 4 lands
            // in column 4%2 = 0, row 4/2 = 2. With no options the grid has zero rows and zero
            // height.
            var rows = (options.Length + 1) / 2;
            var grid = new TableLayoutPanel { Width = 400, Height = rows * 22, ColumnCount = 2, RowCount = rows, Margin = new Padding(2, 0, 0, 1) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            for (var row = 0; row < rows; row++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
            for (var index = 0; index < options.Length; index++)
            {
                options[index].Margin = new Padding(0, 1, 0, 0);
                grid.Controls.Add(options[index], index % 2, index / 2);
            }
            return grid;
        }

        /// <summary>
        /// Builds the whole scan tab as four stacked rows: an 8-pixel spacer, a 58-pixel toolbar,
        /// the job grid taking all remaining height, and a 130-pixel status card. One
        /// ButtonHandlers instance, with Owner set to this form, receives the controls and events
        /// that are not handled on the form itself.
        /// </summary>
        void BuildScanTab(TabPage page)
        {
            ButtonHandlers handlers = new ButtonHandlers(); handlers.Owner = this;
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(8) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 8)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 130));
            page.Controls.Add(layout);
            layout.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 0);
            var toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            // The toolbar's left column stretches for the five tool buttons. The right 170-pixel
            // column holds the panel with the run button.
            toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            var toolButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(0, 8, 0, 8) };
            var toolButton1 = ControlFactory.CreateButton(Resources.LazyStrings.GetString176(), false, 100); var toolButton2 = ControlFactory.CreateButton(Resources.LazyStrings.GetString177(), false, 112);
            var scanButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString19(), true, 112); var toolButton4 = ControlFactory.CreateButton(Resources.LazyStrings.GetString178(), false, 100); var toolButton5 = ControlFactory.CreateButton(Resources.LazyStrings.GetString131(), false, 78);
            toolButtons.Controls.AddRange(new Control[] { toolButton1, toolButton2, scanButton, toolButton4, toolButton5 });
            handlers.ButtonPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 8) };
            // The same button is stored on the form as RunButton and in handlers as ResetButton.
            // Its Click goes to OnRunBatchClick, wired at the end of this method.
            handlers.ResetButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString179(), true, 160); this.RunButton = handlers.ResetButton;
            // Undocked and anchored top-right at a fixed start point inside ButtonPanel.
            // ButtonPanel's Resize event goes to handlers.OnPanelResize.
            handlers.ResetButton.Dock = DockStyle.None; handlers.ResetButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            handlers.ResetButton.Location = new Point(4, 8); handlers.ButtonPanel.Resize += handlers.OnPanelResize; handlers.ButtonPanel.Controls.Add(handlers.ResetButton);
            toolbar.Controls.Add(toolButtons, 0, 0); toolbar.Controls.Add(handlers.ButtonPanel, 1, 0); layout.Controls.Add(toolbar, 0, 1);
            var gridCard = new BorderedPanel { Dock = DockStyle.Fill, BackColor = ControlFactory.CardBack, Padding = new Padding(1), Margin = new Padding(0, 8, 0, 0) };
            // Read-only, full-row-select grid with no new-row line. Columns fill the width by
            // FillWeight.
            JobGrid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ReadOnly = true };
            // The three visible columns have weights 8, 70 and 22, which sum to 100 and so split
            // the width as percentages. The five hidden columns after them carry named per-row
            // values that are not displayed.
            JobGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Resources.LazyStrings.GetString180(), FillWeight = 8f });
            JobGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.LazyStrings.GetString181(), HeaderText = Resources.LazyStrings.GetString182(), FillWeight = 70f });
            JobGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.LazyStrings.GetString183(), HeaderText = Resources.LazyStrings.GetString184(), FillWeight = 22f });
            JobGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.LazyStrings.GetString185(), HeaderText = Resources.LazyStrings.GetString186(), Visible = false });
            JobGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.LazyStrings.GetString187(), HeaderText = Resources.LazyStrings.GetString188(), Visible = false });
            JobGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.LazyStrings.GetString189(), HeaderText = Resources.LazyStrings.GetString190(), Visible = false });
            JobGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.LazyStrings.GetString191(), HeaderText = Resources.LazyStrings.GetString192(), Visible = false });
            JobGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = Resources.LazyStrings.GetString193(), HeaderText = Resources.LazyStrings.GetString194(), Visible = false });
            ControlFactory.StyleGrid(JobGrid);
            // A double-click goes to the form's OnCellClick. A mouse-down goes to the shared
            // handlers, alongside the context menu whose two items are wired just below.
            JobGrid.CellDoubleClick += this.OnCellClick; JobGrid.CellMouseDown += handlers.OnGridMouseDown;
            var menu = new ContextMenuStrip(); var menuItem1 = new ToolStripMenuItem(Resources.LazyStrings.GetString195()); var menuItem2 = new ToolStripMenuItem(Resources.LazyStrings.GetString196());
            menuItem1.Click += handlers.OnOpenClick; menuItem2.Click += handlers.OnResetStatusClick; menu.Items.Add(menuItem1); menu.Items.Add(menuItem2); JobGrid.ContextMenuStrip = menu; gridCard.Controls.Add(JobGrid); layout.Controls.Add(gridCard, 0, 2);
            var statusCard = new BorderedPanel { Dock = DockStyle.Fill, BackColor = ControlFactory.CardBack, Padding = new Padding(16, 8, 16, 8), Margin = new Padding(0, 10, 0, 0) };
            var statusLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            statusLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); statusLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); statusLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Five columns: a 78-pixel caption, a stretching text box, then fixed 132, 150 and
            // 100-pixel cells for two check boxes and the browse button.
            var filterRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 5, RowCount = 1 };
            filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78)); filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132)); filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150)); filterRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            var filterLabel = ControlFactory.CreateLabel(Resources.LazyStrings.GetString119(), 9f, true, ControlFactory.MutedText); filterLabel.Margin = new Padding(0, 10, 8, 0);
            FilterTextBox = new TextBox { Dock = DockStyle.Fill, Height = 32, Font = ControlFactory.CreateFont(9f, FontStyle.Regular), BorderStyle = BorderStyle.FixedSingle, Enabled = false, Margin = new Padding(0, 5, 10, 0) };
            // FilterCheck and PlotOption01 start checked, and FilterTextBox starts disabled.
            // FilterCheck's handler is attached only afterwards, so these starting states raise no
            // event. PlotOption01 is also created disabled.
            FilterCheck = CreateCheckBox(Resources.LazyStrings.GetString197()); FilterCheck.Checked = true; FilterCheck.Margin = new Padding(0, 10, 8, 0);
            PlotOption01 = CreateCheckBox(Resources.LazyStrings.GetString198()); PlotOption01.Checked = true; PlotOption01.Enabled = false; PlotOption01.Margin = new Padding(0, 10, 8, 0);
            var filterButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString199(), false, 90); filterButton.Height = 32; filterButton.Margin = new Padding(0, 4, 0, 0);
            FilterCheck.CheckedChanged += handlers.OnFilterCheckChanged; FilterTextBox.TextChanged += handlers.OnOutputOptionChanged; filterButton.Click += handlers.OnBrowseFolderClick;
            filterRow.Controls.Add(filterLabel, 0, 0); filterRow.Controls.Add(FilterTextBox, 1, 0); filterRow.Controls.Add(FilterCheck, 2, 0); filterRow.Controls.Add(PlotOption01, 3, 0); filterRow.Controls.Add(filterButton, 4, 0); statusLayout.Controls.Add(filterRow, 0, 0);
            var checkRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
            BatchReviewCheck = CreateCheckBox(Resources.LazyStrings.GetString200()); BatchReviewCheck.Checked = true; BatchReviewCheck.Margin = new Padding(0, 4, 22, 0);
            CloseBatchDocumentsCheck = CreateCheckBox(Resources.LazyStrings.GetString201()); CloseBatchDocumentsCheck.Checked = true; CloseBatchDocumentsCheck.Margin = new Padding(0, 4, 22, 0);
            // The starting state comes from AcadPlotTools.SettingsFlag.IsFlagSet() and is set
            // before OnOpenFolderCheckChanged is attached, so reading the setting raises no change
            // event.
            OpenOutputFolderCheck = CreateCheckBox(Resources.LazyStrings.GetString202()); OpenOutputFolderCheck.Checked = AcadPlotTools.SettingsFlag.IsFlagSet(); OpenOutputFolderCheck.Margin = new Padding(0, 4, 0, 0);
            OpenOutputFolderCheck.CheckedChanged += handlers.OnOpenFolderCheckChanged;
            this.toolTip.SetToolTip(this.BatchReviewCheck, Resources.LazyStrings.GetString203()); this.toolTip.SetToolTip(this.CloseBatchDocumentsCheck, Resources.LazyStrings.GetString204()); this.toolTip.SetToolTip(this.OpenOutputFolderCheck, Resources.LazyStrings.GetString205());
            checkRow.Controls.AddRange(new Control[] { BatchReviewCheck, CloseBatchDocumentsCheck, OpenOutputFolderCheck }); statusLayout.Controls.Add(checkRow, 0, 1);
            var progressRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0, 4, 0, 0) };
            progressRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); progressRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330));
            // The bar runs from 0 to 100. OnBrowseClick resets it to 0 before a scan and sets it
            // to 100 after success.
            progressBar = new ProgressBar { Dock = DockStyle.Fill, Height = 14, Minimum = 0, Maximum = 100, Value = 0, Margin = new Padding(0, 8, 16, 6) };
            progressLabel = new Label { Dock = DockStyle.Fill, Text = Resources.LazyStrings.GetString206(), TextAlign = ContentAlignment.MiddleLeft, Font = ControlFactory.CreateFont(8.5f, FontStyle.Bold), ForeColor = ControlFactory.PrimaryColor, AutoEllipsis = true };
            progressRow.Controls.Add(progressBar, 0, 0); progressRow.Controls.Add(progressLabel, 1, 0); statusLayout.Controls.Add(progressRow, 0, 2);
            statusCard.Controls.Add(statusLayout); layout.Controls.Add(statusCard, 0, 3);
            // Runs only after every control in the status card has been created and placed.
            this.SyncOutputControls(true);
            // Every toolbar click and the run button's click are wired here, last, so no handler
            // can run against a partly built tab.
            toolButton1.Click += handlers.OnAddFilesClick; toolButton2.Click += handlers.OnAddFolderClick; scanButton.Click += this.OnBrowseClick; toolButton4.Click += handlers.OnRemoveClick; toolButton5.Click += handlers.OnClearClick; handlers.ResetButton.Click += this.OnRunBatchClick;
            // The batch list saved by an earlier window comes back once the grid is built.
            RestoreCheckpointRows();
        }

        /// <summary>
        /// Runs a folder scan. It first checks ValidateAccess and returns if that fails, then asks
        /// for a folder and returns if the dialog is not confirmed with OK. The sending button is
        /// disabled during the scan. The scan runs on the UI thread with ReportProgress as its
        /// progress callback. On success it shows the counts, logs a summary line with the report
        /// path and opens the report dialog. On any exception it logs and shows the message
        /// instead.
        /// </summary>
        void OnBrowseClick(object sender, EventArgs e)
        {
            if (!ValidateAccess(Resources.LazyStrings.GetString18(), Resources.LazyStrings.GetString19())) return;
            var created = new FolderBrowserDialog { Description = Resources.LazyStrings.GetString21() };
            // The using block disposes the folder dialog whether the method returns early,
            // finishes or throws.
            using (var dialog = created)
            {
                if (dialog.ShowDialog() != DialogResult.OK) return;
                // wasEnabled records the button's state so that finally can restore it. If the
                // sender is not a Button, it is true and nothing is toggled.
                var button = sender as Button; var wasEnabled = button == null || button.Enabled;
                try
                {
                    if (button != null) button.Enabled = false;
                    UseWaitCursor = true; progressBar.Value = 0; progressLabel.Text = Resources.LazyStrings.GetString207();
                    var result = BatchScanner.ScanFolder(dialog.SelectedPath, new Action<int, int, string>(ReportProgress));
                    progressBar.Value = 100; progressLabel.Text = string.Format(Resources.LazyStrings.GetString208(), result.FileCount, result.DrawingCount);
                    // ShowReportDialog is modal, so the finally below only restores the cursor and
                    // button after the report window is closed.
                    LogMessage(string.Format(Resources.LazyStrings.GetString209(), result.FileCount, result.DrawingCount, result.rawTotalArea, result.ReportPath)); ShowReportDialog(result);
                }
                catch (Exception ex)
                {
                    progressLabel.Text = Resources.LazyStrings.GetString210(); LogMessage(Resources.LazyStrings.GetString211() + ex.Message);
                    // MessageBoxIcon.Hand shows the standard error icon. The box title reuses the
                    // same string as the scan button's caption.
                    MessageBox.Show(Resources.LazyStrings.GetString211() + ex.Message, Resources.LazyStrings.GetString19(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
                finally { UseWaitCursor = false; if (button != null) button.Enabled = wasEnabled; }
            }
        }

        /// <summary>
        /// Shows a modal window summarizing a BatchResult: a summary heading, one grid row per
        /// SizeBucket in Groups, the report path, and Close and Open buttons. HelpLinkHandler holds
        /// the result so its OpenReport can act on it, and CloseFormHandler holds the window so
        /// OnClose can close it. The window is built and shown inside try so finally disposes it,
        /// because a form shown with ShowDialog is not disposed when it closes.
        /// </summary>
        void ShowReportDialog(BatchResult result)
        {
            HelpLinkHandler source = new HelpLinkHandler(); source.Source = result;
            // The report window copies this form's Icon and is centered on this form because it is
            // shown with this form as owner.
            CloseFormHandler closer = new CloseFormHandler(); closer.Form = new Form { Text = Resources.LazyStrings.GetString212(), Width = 760, Height = 560, MinimumSize = new Size(700, 500), StartPosition = FormStartPosition.CenterParent, BackColor = ControlFactory.PageBackColor, Font = ControlFactory.CreateFont(9f, FontStyle.Regular), Icon = Icon };
            try
            {
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(18) };
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
                // The heading joins two formatted strings. The first takes file count, drawing
                // count and rawTotalArea. The second takes TotalArea, EmptyFileCount and
                // FailedCount.
                var summary = new Label { Dock = DockStyle.Fill, Text = string.Format(Resources.LazyStrings.GetString213(), source.Source.FileCount, source.Source.DrawingCount, source.Source.rawTotalArea) + string.Format(Resources.LazyStrings.GetString214(), source.Source.TotalArea, source.Source.EmptyFileCount, source.Source.FailedCount), Font = ControlFactory.CreateFont(12f, FontStyle.Bold), ForeColor = ControlFactory.TextDark, TextAlign = ContentAlignment.MiddleLeft };
                layout.Controls.Add(summary, 0, 0);
                var grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Resources.LazyStrings.GetString215(), FillWeight = 55f });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Resources.LazyStrings.GetString216(), FillWeight = 20f });
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = Resources.LazyStrings.GetString217(), FillWeight = 25f });
                // Each bucket adds one row of size key, count and area, with the area formatted by
                // a resource format string. An empty Groups collection leaves the grid with no
                // rows.
                foreach (SizeBucket bucket in source.Source.Groups) grid.Rows.Add(bucket.SizeKey, bucket.Count, bucket.Area.ToString(Resources.LazyStrings.GetString218()));
                ControlFactory.StyleGrid(grid); layout.Controls.Add(grid, 0, 1);
                var pathLabel = new Label { Dock = DockStyle.Fill, Text = Resources.LazyStrings.GetString219() + source.Source.ReportPath, Font = ControlFactory.CreateFont(8.5f, FontStyle.Regular), ForeColor = ControlFactory.MutedText, AutoEllipsis = true };
                layout.Controls.Add(pathLabel, 0, 2);
                // RightToLeft flow places the first-added Close button at the far right with Open
                // to its left.
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
                var closeButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString220(), true, 96); closeButton.Click += closer.OnClose;
                var openButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString221(), false, 110); openButton.Click += source.OpenReport;
                buttons.Controls.Add(closeButton); buttons.Controls.Add(openButton); layout.Controls.Add(buttons, 0, 3);
                closer.Form.Controls.Add(layout); closer.Form.ShowDialog(this);
            }
            finally { if (closer.Form != null) closer.Form.Dispose(); }
        }
    }
}
