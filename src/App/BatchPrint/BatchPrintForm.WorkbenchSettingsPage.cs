/*
 * Builds the settings tab of the batch print form as a set of titled sections, only one of which
 * is shown at a time. AddSection registers each section under its title in NamedControls,
 * RowControlMap, the hidden PresetCombo and a button in ActionRow, and ShowPage later switches
 * among them by that title. AddRowField, AddFullWidthLabel, CreateCellGrid and CreateFlowPanel lay
 * out the rows, and HookChangeEvents then wires every input in the sections to OnPendingRefresh.
 * SaveSettings writes the review, printer and order choices back to Preferences. BuildOutputItems
 * turns the chosen sheets into PDF output files through a PrintPlan, and ShowConfirmDialog lists
 * those files and any sheets still without output before the user confirms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AcadPlotTools;
using CadBatchPrint.Core;
using Resources;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Rebuilds the page from scratch, so calling it again replaces the old controls rather
        /// than adding to them. The root table has three rows: the note label, the section buttons,
        /// and a scrolling panel that holds every section.
        /// </summary>
        private void BuildPageTab(TabPage page)
        {
            page.Controls.Clear();
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            ScaleNoteLabel = ControlFactory.CreateLabel(LazyStrings.LoadString775(), 11F, true, null);
            ScaleNoteLabel.Margin = new Padding(0, 0, 0, 12);
            root.Controls.Add(ScaleNoteLabel, 0, 0);
            KeepControlsAligned(root, ScaleNoteLabel);

            // ActionRow and PresetCombo must exist before the first AddSection call, because
            // AddSection adds a button to the one and an item to the other.
            ActionRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
            root.Controls.Add(ActionRow, 0, 1);

            PresetCombo = ControlFactory.CreateComboBox(260);
            PresetCombo.Dock = DockStyle.Fill;
            PresetCombo.SelectedIndexChanged += OnPageFilterChanged;
            // PresetCombo stays hidden but still drives navigation: its SelectedIndexChanged goes
            // to OnPageFilterChanged, and ShowPage keeps its selection in step with the shown
            // section.
            root.Controls.Add(PresetCombo, 0, 1);
            PresetCombo.Visible = false;
            KeepControlsAligned(root, PresetCombo);

            // Each section docks to the top of this panel, and AutoScroll lets a long section
            // scroll inside the tab.
            Panel content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ControlFactory.CardBack, Padding = new Padding(14) };
            root.Controls.Add(content, 0, 2);
            page.Controls.Add(root);

            TableLayoutPanel generalSection = AddSection(content, LazyStrings.LoadString776());
            AddFullWidthLabel(generalSection, LazyStrings.LoadString777());
            AddRowField(generalSection, LazyStrings.LoadString778(), ExcludeEmptyCheck);
            AddRowField(generalSection, LazyStrings.LoadString779(), PlotOption03);
            AddRowField(generalSection, LazyStrings.LoadString780(), DropInnerCheck);
            AddRowField(generalSection, LazyStrings.LoadString781(), DeepSearchCheck);
            AddRowField(generalSection, LazyStrings.LoadString782(), BackupAlgorithmCheck);

            TableLayoutPanel namingSection = AddSection(content, LazyStrings.LoadString783());
            AddFullWidthLabel(namingSection, LazyStrings.LoadString784());
            // The two radio buttons share this flow panel and therefore one parent, which makes
            // them a single exclusive group.
            AddRowField(namingSection, LazyStrings.LoadString785(), CreateFlowPanel(EnabledRadio, DisabledRadio, CenterPlotCheck, BottomToTopCheck));
            AddRowField(namingSection, LazyStrings.GetString316(), DrawingNumberPrefixBox);
            AddRowField(namingSection, LazyStrings.LoadString786(), FirstFilterCombo);
            AddRowField(namingSection, LazyStrings.LoadString787(), PathTextBox);
            AddFullWidthLabel(namingSection, LazyStrings.LoadString788());
            AddRowField(namingSection, LazyStrings.GetString42(), CreatePdfBookmarksCheck);

            TableLayoutPanel plotSection = AddSection(content, LazyStrings.LoadString789());
            AddFullWidthLabel(plotSection, LazyStrings.LoadString790());
            // These fifteen cells fill eight grid rows of two pairs each; the last row holds only
            // the ForceOrientation, Expand and Copies cells in its left half, since CreateCellGrid
            // advances by two cells per row.
            AddRowField(plotSection, LazyStrings.GetString42(), CreateCellGrid(Tuple.Create<string, Control>(LazyStrings.LoadString734(), FormatBox), Tuple.Create<string, Control>(LazyStrings.GetString150(), FixedScaleCombo), Tuple.Create<string, Control>(LazyStrings.GetString151(), ExtensionBox), Tuple.Create<string, Control>(LazyStrings.LoadString791(), OversizeCombo), Tuple.Create<string, Control>(LazyStrings.GetString355(), ColorFilterCombo), Tuple.Create<string, Control>(LazyStrings.LoadString792(), FirstLayerValue), Tuple.Create<string, Control>(LazyStrings.GetString42(), FirstLayerOption), Tuple.Create<string, Control>(LazyStrings.GetString42(), FourthLayerOption), Tuple.Create<string, Control>(LazyStrings.GetString42(), NoOuterFrameCheck), Tuple.Create<string, Control>(LazyStrings.GetString42(), PlotLineweightsCheck), Tuple.Create<string, Control>(LazyStrings.GetString42(), PlotOption15), Tuple.Create<string, Control>(LazyStrings.LoadString793(), CreateFlowPanel(ForceOrientationCheck, DrawingModeRadio, PortraitRadio)), Tuple.Create<string, Control>(LazyStrings.GetString42(), EnablePrecisionOption), Tuple.Create<string, Control>(LazyStrings.LoadString794(), CreateFlowPanel(ExpandLeftNumeric, ExpandRightNumeric)), Tuple.Create<string, Control>(LazyStrings.LoadString795(), CreateFlowPanel(ExpandTopNumeric, CopiesUpDown))));

            TableLayoutPanel outputSection = AddSection(content, LazyStrings.LoadString796());
            AddRowField(outputSection, LazyStrings.LoadString620(), CommandNameCombo);
            AddRowField(outputSection, LazyStrings.GetString42(), CreateFlowPanel(CreateActionButton(LazyStrings.LoadString797(), OnApplySchemeClick, false, 100), CreateActionButton(LazyStrings.LoadString798(), OnSaveSchemeClick, false, 100), CreateActionButton(LazyStrings.LoadString799(), OnDeleteSchemeClick, false, 100)));
            AddRowField(outputSection, LazyStrings.GetString42(), CreateFlowPanel(CreateActionButton(LazyStrings.GetString360(), OnImportSchemesClick, false, 100), CreateActionButton(LazyStrings.LoadString800(), OnExportSchemesClick, false, 100)));
            // The check box caption is set here, while the row label beside it comes from
            // AddRowField's caption argument.
            OutputFolderCheck.Text = LazyStrings.LoadString801();
            AddRowField(outputSection, LazyStrings.LoadString726(), OutputFolderCheck);
            AddRowField(outputSection, LazyStrings.LoadString802(), CreateFlowPanel(OutputDirectoryBox, CreateActionButton(LazyStrings.LoadString803(), OnBrowseFolder, false, 70)));
            AddRowField(outputSection, LazyStrings.GetString42(), PlotOption01);
            AddRowField(outputSection, LazyStrings.GetString42(), FifthLayerOption);
            CenterSelect = ControlFactory.CreateComboBox(260);
            CenterSelect.Items.AddRange(new object[] { LazyStrings.LoadString804(), LazyStrings.LoadString805() });
            CenterSelect.SelectedIndex = 0;
            AddFullWidthLabel(outputSection, LazyStrings.LoadString806());

            TableLayoutPanel filterSection = AddSection(content, LazyStrings.GetString30());
            AddFullWidthLabel(filterSection, LazyStrings.LoadString807());
            // Eight cells give four grid rows. The run print button also appears in the review
            // section, and both buttons share OnRunPrintCommandClick.
            AddRowField(filterSection, LazyStrings.GetString42(), CreateCellGrid(Tuple.Create<string, Control>(LazyStrings.GetString42(), PlotOption07), Tuple.Create<string, Control>(LazyStrings.LoadString808(), LinetypeCombo), Tuple.Create<string, Control>(LazyStrings.LoadString809(), PreferredBigFontCombo), Tuple.Create<string, Control>(LazyStrings.GetString42(), EnableFilterOption), Tuple.Create<string, Control>(LazyStrings.GetString42(), FirstFilterOption), Tuple.Create<string, Control>(LazyStrings.GetString42(), ForceFrozenLayersCheck), Tuple.Create<string, Control>(LazyStrings.GetString42(), ForceNonPlotLayersCheck), Tuple.Create<string, Control>(LazyStrings.LoadString810(), CreateFlowPanel(CreateActionButton(LazyStrings.LoadString811(), OnAddFilesClick, false, 100), CreateActionButton(LazyStrings.LoadString812(), OnRunPrintCommandClick, false, 100), CreateActionButton(LazyStrings.LoadString813(), OnRebuildInBackground, false, 130)))));

            TableLayoutPanel reviewSection = AddSection(content, LazyStrings.LoadString618());
            AddFullWidthLabel(reviewSection, LazyStrings.LoadString814());
            AddRowField(reviewSection, LazyStrings.GetString42(), PlotOption08);
            AddRowField(reviewSection, LazyStrings.GetString42(), OpenOutputFolderCheck);
            StyleSelect = ControlFactory.CreateComboBox(260);
            StyleSelect.Items.AddRange(new object[] { LazyStrings.LoadString804(), LazyStrings.LoadString805() });
            StyleSelect.SelectedIndex = 0;
            SchemeCombo = ControlFactory.CreateComboBox(260);
            SchemeCombo.Items.AddRange(new object[] { LazyStrings.LoadString815(), LazyStrings.LoadString816(), LazyStrings.LoadString817() });
            SchemeCombo.SelectedIndex = 0;
            // Each color button's Tag is read back as an int in SaveSettings, and CreateCellGrid
            // gives buttons with an int Tag a fixed 220 by 28 size.
            AddRowField(reviewSection, LazyStrings.GetString42(), CreateCellGrid(Tuple.Create<string, Control>(LazyStrings.LoadString818(), SchemeCombo), Tuple.Create<string, Control>(LazyStrings.LoadString819(), PreviewButton = CreateColorButton(16711680)), Tuple.Create<string, Control>(LazyStrings.LoadString820(), PrintButton = CreateColorButton(65535)), Tuple.Create<string, Control>(LazyStrings.LoadString821(), CloseButton2 = CreateColorButton(16711680))));
            // Ranges bound what SaveSettings can store: the first value lies between 0.1 and 3 in
            // steps of 0.1, and the other two are whole numbers from 0 to 100.
            OffsetXUpDown = new NumericUpDown { Minimum = 0.1M, Maximum = 3M, DecimalPlaces = 1, Increment = 0.1M, Value = 0.9M };
            OffsetYUpDown = new NumericUpDown { Minimum = 0M, Maximum = 100M, Value = 100M };
            RotationUpDown = new NumericUpDown { Minimum = 0M, Maximum = 100M, Value = 15M };
            AddRowField(reviewSection, LazyStrings.GetString42(), CreateCellGrid(Tuple.Create<string, Control>(LazyStrings.LoadString822(), OffsetXUpDown), Tuple.Create<string, Control>(LazyStrings.LoadString823(), OffsetYUpDown), Tuple.Create<string, Control>(LazyStrings.LoadString824(), RotationUpDown), Tuple.Create<string, Control>(LazyStrings.GetString42(), null)));
            // These three controls sit inside reviewSection, so the HookChangeEvents pass below
            // also attaches OnPendingRefresh to them; each change raises both handlers.
            foreach (NumericUpDown numeric in new[] { OffsetXUpDown, OffsetYUpDown, RotationUpDown }) numeric.ValueChanged += OnDirtyChanged;
            AddFullWidthLabel(reviewSection, LazyStrings.LoadString825());
            SchemeCombo.SelectedIndexChanged += OnDirtyEdited;
            AddRowField(reviewSection, LazyStrings.LoadString826(), CreateFlowPanel(CreateActionButton(LazyStrings.LoadString827(), OnRefreshAsync, false, 140), CreateActionButton(LazyStrings.LoadString812(), OnRunPrintCommandClick, false, 100)));
            // This must run after every section is filled, since it only reaches controls that are
            // already inside a section. StyleSelect is not placed in any section, so it is hooked
            // separately on the next line.
            foreach (Control section in NamedControls.Values) HookChangeEvents(section);
            StyleSelect.SelectedIndexChanged += OnMarkDirty;
            OpenOutputFolderCheck.CheckedChanged += OnUpdateStatus;
            // The page opens on the section whose title matches this string, which is the naming
            // section's title.
            ShowPage(LazyStrings.LoadString783());
        }

        /// <summary>
        /// Creates one hidden section and registers it in every lookup that navigation uses. The
        /// handler object keeps the title for its OpenPath click handler on the section button.
        /// </summary>
        private TableLayoutPanel AddSection(Panel container, string title) {
        BatchPrintForm.OpenFileHandler handler=new BatchPrintForm.OpenFileHandler();
        handler.Owner=this;
        handler.FileName=title;
            // Sections start hidden; only ShowPage makes one visible. The first column is a fixed
            // 145 pixels for captions, and the second takes the remaining width.
            TableLayoutPanel section = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Visible = false, Padding = new Padding(0, 4, 0, 12) };
            section.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
            section.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            container.Controls.Add(section);
            // The section title is the key used by NamedControls, PresetCombo and the button Tag,
            // so ShowPage must be given this exact title. Titles that read alike (the hidden
            // texts read blank) share one key, which then names the later section.
            NamedControls[handler.FileName] = section;
            // This entry has to exist before AddRowField or AddFullWidthLabel is used on the
            // section, because both index RowControlMap by the table.
            RowControlMap.Add(section, new List<ControlPair>());
            PresetCombo.Items.Add(handler.FileName);
            Button sectionButton = CreateActionButton(handler.FileName, handler.OpenPath, false, 112);
            sectionButton.Tag = handler.FileName;
            ActionRow.Controls.Add(sectionButton);
            return section;
        }

        /// <summary>
        /// Appends one caption and control row to a section table. A null control adds nothing, not
        /// even the caption. The table must come from AddSection, or the RowControlMap lookup
        /// throws.
        /// </summary>
        private void AddRowField(TableLayoutPanel table, string caption, Control control) {
            if (control == null) return;
            // The post-increment returns the old count as the new row's index: a table with 3 rows
            // places this row at index 3 and now reports 4 rows.
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = ControlFactory.CreateLabel(caption, 9f, false, ControlFactory.MutedText);
            label.Margin = new Padding(0, 10, 10, 8);
            table.Controls.Add(label, 0, row);
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(0, 6, 0, 6);
            // Auto-sizing with a 620 pixel maximum width and no height limit lets long check box
            // text wrap instead of being clipped.
            if (control is CheckBox check) { check.AutoSize = true; check.MaximumSize = new Size(620, 0); }
            table.Controls.Add(control, 1, row);
            RowControlMap[table].Add(new ControlPair { Primary = label, Secondary = control });
            KeepControlsAligned(table, label);
            KeepControlsAligned(table, control);
        }

        /// <summary>
        /// Lays out caption and control pairs two per row across four columns, with captions at 18
        /// percent and controls at 32 percent of the width. The pairs are not compacted: a null
        /// entry leaves its slot empty and the row is still counted.
        /// </summary>
        private TableLayoutPanel CreateCellGrid(params System.Tuple<string, Control>[] cells) {
            TableLayoutPanel grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 4, Margin = new Padding(0, 2, 0, 2), Padding = Padding.Empty };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            int row = 0;
            for (int start = 0; start < cells.Length; start += 2) {
                grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                for (int slot = 0; slot < 2; slot++) {
                    int index = start + slot;
                    // With an odd number of cells, the last row's right slot is skipped here. For
                    // the review grid, the null fourth cell leaves the right half of row two
                    // empty.
                    if (index >= cells.Length || cells[index] == null || cells[index].Item2 == null) continue;
                    int column = slot * 2;
                    Label label = ControlFactory.CreateLabel(cells[index].Item1 ?? string.Empty, 9f, false, ControlFactory.MutedText);
                    label.Margin = new Padding(0, 5, 8, 4);
                    label.AutoSize = true;
                    grid.Controls.Add(label, column, row);
                    Control control = cells[index].Item2;
                    control.Dock = DockStyle.Fill;
                    control.Margin = new Padding(0, 2, 10, 3);
                    // Check boxes dock left with a 280 pixel maximum width, so their text wraps
                    // inside a half-width column instead of stretching to fill it.
                    if (control is CheckBox check) { check.AutoSize = true; check.MaximumSize = new Size(280, 0); control.Dock = DockStyle.Left; }
                    // Buttons with an int Tag, or whose text starts with the given prefix, keep a
                    // fixed 220 by 28 size against the left edge instead of filling the cell.
                    if (control is Button button && (button.Tag is int || button.Text.StartsWith(LazyStrings.LoadString828()))) {
                        control.Dock = DockStyle.Left; control.Width = 220; control.Height = 28;
                    }
                    grid.Controls.Add(control, column + 1, row);
                    KeepControlsAligned(grid, label);
                    KeepControlsAligned(grid, control);
                }
                row++;
            }
            return grid;
        }

        /// <summary>
        /// Adds a note spanning both columns. It is recorded in RowControlMap with only Secondary
        /// set and isLinked true, which tells it apart from caption rows.
        /// </summary>
        private void AddFullWidthLabel(TableLayoutPanel table, string text) {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label label = ControlFactory.CreateLabel(text, 9f, false, ControlFactory.MutedText);
            // An 800 pixel maximum width with unlimited height makes long notes wrap onto several
            // lines.
            label.MaximumSize = new Size(800, 0);
            label.Dock = DockStyle.Fill;
            label.Margin = new Padding(0, 0, 0, 14);
            table.Controls.Add(label, 0, row);
            table.SetColumnSpan(label, 2);
            RowControlMap[table].Add(new ControlPair { Secondary = label, isLinked = true });
            KeepControlsAligned(table, label);
        }

        /// <summary>
        /// Groups controls side by side so they wrap as a unit in one cell. Null entries are
        /// skipped.
        /// </summary>
        private static FlowLayoutPanel CreateFlowPanel(params Control[] controls) {
            FlowLayoutPanel panel = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Dock = DockStyle.Fill };
            foreach (Control control in controls) {
                if (control == null) continue;
                // Clears any Dock set earlier, so the control keeps its own size and flows next to
                // its neighbours instead of filling the panel.
                control.Dock = DockStyle.None;
                control.Margin = new Padding(0, 3, 10, 3);
                panel.Controls.Add(control);
                KeepControlsAligned(panel, control);
            }

            return panel;
        }

        /// <summary>
        /// Walks the control tree depth first and attaches OnPendingRefresh to the change event of
        /// each input type found, so grids and flow panels nested inside a section are covered too.
        /// </summary>
        private void HookChangeEvents(Control control) {
            EventHandler handler = OnPendingRefresh;
            // An editable combo also refreshes on Leave, so typed text counts once focus moves
            // away. A drop-down list can only change through SelectedIndexChanged.
            if (control is ComboBox combo) { combo.SelectedIndexChanged += handler; if (combo.DropDownStyle != ComboBoxStyle.DropDownList) combo.Leave += handler; }
            else if (control is CheckBox check) check.CheckedChanged += handler;
            else if (control is NumericUpDown numeric) numeric.ValueChanged += handler;
            else if (control is TextBox textBox) textBox.Leave += handler;
            foreach (Control child in control.Controls) HookChangeEvents(child);
        }

        /// <summary>
        /// Switches the tab control to its third tab before showing the section, so the section is
        /// shown on a visible page.
        /// </summary>
        private void ShowPageByKey(string key) {
            tabs.SelectedIndex = 2;
            ShowPage(key);
        }

        /// <summary>
        /// The key must exactly match a section title as passed to AddSection. An unknown key hides
        /// every section and highlights no button.
        /// </summary>
        private void ShowPage(string key)
        {
            TemplatePath = key;
            // The review section's title gets its own note text; every other key restores the
            // default note.
            if (ScaleNoteLabel != null) ScaleNoteLabel.Text = key == LazyStrings.LoadString618() ? LazyStrings.LoadString829() : LazyStrings.LoadString775();
            foreach (var entry in NamedControls) entry.Value.Visible = entry.Key == key;
            foreach (Button button in ActionRow.Controls.OfType<Button>()) button.BackColor = object.Equals(button.Tag, key) ? ControlFactory.HoverSoft : ControlFactory.CardBack;
            // Setting SelectedItem raises SelectedIndexChanged, which is wired to
            // OnPageFilterChanged. The Text comparison skips that when the combo already shows
            // this key.
            if (PresetCombo != null && PresetCombo.Text != key) PresetCombo.SelectedItem = key;
        }

        /// <summary>
        /// Writes the current choices into Preferences and saves them. It returns early unless the
        /// form is in single-tab mode, not loading, and has Preferences, so values pushed into the
        /// controls while loading are not written back.
        /// </summary>
        private void SaveSettings()
        {
            if (!IsSingleTabMode || isLoading || Preferences == null) return;
            // The index is clamped to 0 through 2: no selection (-1) is stored as 0.
            Preferences.FrameReviewAppearance = Math.Max(0, Math.Min(2, SchemeCombo.SelectedIndex));
            // Unboxing with (int) throws unless each color button's Tag holds an int.
            Preferences.FrameReviewOutlineRgb = (int)PreviewButton.Tag;
            Preferences.FrameReviewTintRgb = (int)PrintButton.Tag;
            Preferences.FrameReviewArrowRgb = (int)CloseButton2.Tag;
            Preferences.FrameReviewLineWidthPercent = OffsetXUpDown.Value;
            // The numerics allow no decimals, so the int casts lose nothing; a value of 15 is
            // stored as 15.
            Preferences.FrameReviewLineOpacity = (int)OffsetYUpDown.Value;
            Preferences.FrameReviewTintOpacity = (int)RotationUpDown.Value;
            Preferences.OpenOutputFolderAfterPrint = OpenOutputFolderCheck.Checked;
            // Only index 1 maps to AllSheets; index 0 or no selection maps to IssuesFirst.
            Preferences.DefaultReviewMode = StyleSelect.SelectedIndex == 1 ? TaskReviewMode.AllSheets : TaskReviewMode.IssuesFirst;
            Preferences.HasLastPrintSettings = true;
            Preferences.LastPrinter = GetSelectedPrinter() ?? LazyStrings.GetString42();
            Preferences.LastPlotStyle = GetSelectedPlotStyle() ?? LazyStrings.GetString42();
            Preferences.LastColumnFirst = DisabledRadio.Checked;
            Preferences.LastRightToLeft = CenterPlotCheck.Checked;
            Preferences.LastBottomToTop = BottomToTopCheck.Checked;
            // A failed save is reported through ShowError and not rethrown, so the caller
            // continues as if saving had worked.
            try { PreferencesStore.Save(Preferences); } catch (System.Exception ex) { ShowError(LazyStrings.LoadString830(), ex); }
        }

        /// <summary>
        /// Builds the PDF output file list for the given sheets. The factory carries the options
        /// and this form into ResolveOptions and CreateTaskOptions.
        /// </summary>
        private List<OutputFile> BuildOutputItems(IList<SheetEntry> entries, BatchOutputOptions options) {
        BatchPrintForm.OutputOptionsFactory factory=new BatchPrintForm.OutputOptionsFactory();
        factory.OutputOptions=options;
        factory.Owner=this;
            // The document from BuildDocument goes through CloneViaJson, and the output kind,
            // split mode and selection flags below are set on that copy.
            PrintTaskDocument document = CloneViaJson<PrintTaskDocument>(BuildDocument());
            document.OutputKind = PrintTaskOutputKind.Pdf;
            // While changes are tracked, the PDF is split into one file per sheet.
            if (IsTrackingChanges) document.Settings.PdfSplitMode = (int)PdfSplitMode.PerSheet;
            // The cached delegates are created on first use and reused afterwards. Sheets whose id
            // is not among the entries are deselected on the next line.
            HashSet<string> selectedIds = new HashSet<string>(entries.Select(BatchPrintForm.CachedDelegates.PageSheetId ?? (BatchPrintForm.CachedDelegates.PageSheetId = new Func<SheetEntry, string>(BatchPrintForm.CachedDelegates.Instance.SheetIdOf))));
            foreach (PrintTaskSheet sheet in document.Sheets) sheet.Selected = selectedIds.Contains(sheet.SheetId);
            // ToDictionary throws if two entries give the same id, so the entries must be unique
            // by id. Each value is the layout that factory.ResolveOptions returns for the entry.
            Dictionary<string, SheetLayout> layouts = entries.ToDictionary(BatchPrintForm.CachedDelegates.PageSourceName ?? (BatchPrintForm.CachedDelegates.PageSourceName = new Func<SheetEntry, string>(BatchPrintForm.CachedDelegates.Instance.SheetIdOf)), factory.ResolveOptions);
            PrintPlan plan = PrintPlan.Create(document, layouts, null);
            return plan.Entries.Select(factory.CreateTaskOptions).ToList();
        }

        /// <summary>
        /// Shows a modal summary of the planned files and of sheets without output yet, and returns
        /// true only when the user presses OK. The dialog is disposed when this returns.
        /// </summary>
        private bool ShowConfirmDialog(IList<OutputFile> files, IList<SheetEntry> entries, bool showFiles, string outputFolder)
        {
            BatchPrintForm.OutputExistenceFilter filter = new BatchPrintForm.OutputExistenceFilter();
        filter.Owner=this;
        filter.OutputFolder=outputFolder;
        filter.Tasks=files;
            // Pending entries are those the filter reports as having no existing output in
            // outputFolder for the given files.
            List<SheetEntry> pending = entries.Where(filter.OutputNotExists).ToList();
            // Pending sheets change the title and the OK text only when files are shown. Their
            // rows are still added below whenever any exist.
            bool hasPending = showFiles && pending.Count > 0;
        BatchPrintForm.FolderPickerDialogContext dialogContext=new BatchPrintForm.FolderPickerDialogContext();
        dialogContext.Context=filter;
            using (dialogContext.Dialog = new Form {
                Text = hasPending ? LazyStrings.LoadString833() : (showFiles ? LazyStrings.LoadString832() : LazyStrings.LoadString831()),
                Width = 960, Height = 590, MinimumSize = new Size(600, 380),
                StartPosition = FormStartPosition.CenterParent, Font = ControlFactory.CreateFont(9f, FontStyle.Regular),
                BackColor = ControlFactory.PageBackColor, AutoScaleMode = AutoScaleMode.Dpi, AutoScaleDimensions = new SizeF(96F, 96F),
                ShowIcon = true, Icon = Icon
            })
            {
            BatchPrintForm.BrowseFolderHandler browse=new BatchPrintForm.BrowseFolderHandler();
            browse.Context=dialogContext;
                TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(16) };
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                // With files shown, the header reads the count of sheets that already have output,
                // the number of files, and then the pending count when there is one; otherwise it
                // gives only the sheet count.
                Label header = ControlFactory.CreateLabel(showFiles
                    ? (entries.Count - pending.Count) + LazyStrings.LoadString835() + dialogContext.Context.Tasks.Count + LazyStrings.LoadString836() + (hasPending ? LazyStrings.LoadString837() + pending.Count + LazyStrings.LoadString838() : LazyStrings.GetString42())
                    : entries.Count + LazyStrings.LoadString834(), 12F, true, null);
                header.Margin = new Padding(0, 0, 0, 14);
                layout.Controls.Add(header, 0, 0);
                browse.Grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect, ScrollBars = ScrollBars.Vertical };
                ControlFactory.StyleGrid(browse.Grid);
                browse.Grid.Columns.Add(LazyStrings.LoadString839(), showFiles ? LazyStrings.LoadString841() : LazyStrings.LoadString840());
                browse.Grid.Columns.Add(LazyStrings.LoadString842(), LazyStrings.LoadString843());
                // The middle column gets a fill weight of 28 against the default 100 of the
                // others, so it stays narrow.
                browse.Grid.Columns[1].FillWeight = 28F;
                browse.Grid.Columns.Add(LazyStrings.LoadString844(), LazyStrings.LoadString845());
                // Each file row shows the file name, the number of source files and the containing
                // folder.
                if (showFiles) foreach (OutputFile file in dialogContext.Context.Tasks) browse.Grid.Rows.Add(Path.GetFileName(file.FilePath), file.sourceFiles.Count, Path.GetDirectoryName(file.FilePath));
                if (pending.Count > 0) {
                    // The batch options are built once and reused for every pending row; each row
                    // shows the sheet's status, a count of 1, and the printer name with the
                    // resolved format and scale.
                    BatchOutputOptions batchOptions = BuildBatchOptions();
                    foreach (SheetEntry entry in pending) { SheetLayout resolved = batchOptions.ResolveFor(entry.layout, GetSelectedPlotStyle(), true); browse.Grid.Rows.Add(entry.layout.Status + LazyStrings.GetString78() + entry.layout.StatusText, 1, ResolvePrinterName(entry, dialogContext.Context.OutputFolder) + LazyStrings.GetString286() + resolved.FormatSize + LazyStrings.LoadString846() + resolved.ScaleLabel); }
                }
                layout.Controls.Add(browse.Grid, 0, 1);
                // Right-to-left flow puts the first added button at the right edge: Browse when
                // shown, then OK, then Cancel.
                FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = true, Padding = new Padding(0, 12, 0, 0) };
                Button okButton = CreateActionButton(hasPending ? LazyStrings.LoadString849() : (showFiles ? LazyStrings.LoadString848() : LazyStrings.LoadString847()), null, true, 150);
                okButton.DialogResult = DialogResult.OK;
                Button cancelButton = CreateActionButton(LazyStrings.LoadString850(), null, false, 110);
                cancelButton.DialogResult = DialogResult.Cancel;
                if (showFiles) {
                    Button browseButton = CreateActionButton(LazyStrings.LoadString851(), null, false, 120);
                    // The browse handler reaches the grid and the dialog through its Context and
                    // Grid fields.
                    browseButton.Click += browse.OnBrowseFolderClick;
                    buttons.Controls.Add(browseButton);
                }
                buttons.Controls.Add(okButton);
                buttons.Controls.Add(cancelButton);
                layout.Controls.Add(buttons, 0, 2);
                dialogContext.Dialog.Controls.Add(layout);
                // Accept and Cancel buttons let Enter confirm and Escape cancel the dialog.
                dialogContext.Dialog.AcceptButton = okButton;
                dialogContext.Dialog.CancelButton = cancelButton;
                System.Drawing.Rectangle workingArea = Screen.FromControl(this).WorkingArea;
                // Shrinks the dialog to fit the screen with 24 pixels to spare: on a 1280 by 600
                // working area, 960 by 590 becomes 960 by 576.
                dialogContext.Dialog.Size = new Size(Math.Min(dialogContext.Dialog.Width, workingArea.Width - 24), Math.Min(dialogContext.Dialog.Height, workingArea.Height - 24));
                return dialogContext.Dialog.ShowDialog(this) == DialogResult.OK;
            }
        }
    }
}
