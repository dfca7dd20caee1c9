/*
 * Builds the About and Settings tab pages of the batch print form out of nested table and flow
 * layout panels, and holds the small helpers and handlers those pages use. BuildSettingsPage
 * creates and assigns the form's option fields (check boxes, combo boxes, numeric inputs, text
 * boxes), so those fields stay null until it has run, which is why UpdatePrecisionControls and
 * UpdateFilterControls check each one for null. Two enabling check boxes govern whether groups of
 * inputs can be edited, and GetPrimaryFilter and GetSecondaryFilter read the two editable filter
 * combos, mapping their shared first list item to a fixed resource string. ShowImagePreview shows
 * an embedded image in a modal window, and RunSelectedCommand runs an operation on the active
 * AutoCAD drawing after an access check.
 */
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System;
namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Fills the given tab page with a single card: a title, a version line, a description, a
        /// note section between two thin rules, and a row with a tip label and two buttons. Every
        /// visible string comes from Resources.LazyStrings.
        /// </summary>
        private void BuildAboutPage(TabPage page)
        {
            // A one-cell table whose 18-pixel padding keeps the card away from the page edges.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 1,
                Padding = new Padding(18)
            };

            var card = CreateGroupPanel(Resources.LazyStrings.GetString110());
            card.Margin = new Padding(6);
            card.Padding = new Padding(22, 18, 22, 18);

            // Eight rows, one per element added below; the RowStyles added next must stay in the
            // same order as the row indexes passed to Controls.Add.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 8,
                Padding = new Padding(6)
            };
            // Heights in pixels: 46 for the title, 34 for the version, 64 for the description, 1
            // for a rule, 34 for the note heading, 86 for the note body, 1 for a second rule, and
            // the last row takes all remaining height (100 percent) for the action buttons.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var title = ControlFactory.CreateLabel(Resources.LazyStrings.GetString291(), 15.0f, true, ControlFactory.TextDark);
            title.Dock = DockStyle.Fill;
            title.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            layout.Controls.Add(title, 0, 0);

            // GetName().Version can be null, so the next line substitutes a resource string
            // instead of calling ToString on null.
            var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // The label text is three resource strings around the version: a prefix, then either
            // the version number or the fallback, then a suffix.
            var version = ControlFactory.CreateLabel(Resources.LazyStrings.GetString292() + (assemblyVersion == null ? Resources.LazyStrings.GetString293() : assemblyVersion.ToString()) + Resources.LazyStrings.GetString294(), 10.0f, false, ControlFactory.PrimaryColor);
            version.Dock = DockStyle.Fill;
            version.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            layout.Controls.Add(version, 0, 1);

            var desc = ControlFactory.CreateLabel(Resources.LazyStrings.GetString295(), 10.0f, false, ControlFactory.TextDark);
            desc.Dock = DockStyle.Fill;
            // With AutoSize off the label keeps the size of its docked 64-pixel row instead of
            // resizing to its text.
            desc.AutoSize = false;
            desc.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            layout.Controls.Add(desc, 0, 2);

            // An empty panel docked into the 1-pixel row with zero margin is drawn as a thin
            // horizontal rule in the grid border colour.
            layout.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = ControlFactory.GridBorder, Margin = new Padding(0) }, 0, 3);

            var noteTitle = ControlFactory.CreateLabel(Resources.LazyStrings.GetString296(), 10.0f, true, ControlFactory.TextDark);
            noteTitle.Dock = DockStyle.Fill;
            noteTitle.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
            layout.Controls.Add(noteTitle, 0, 4);

            var rightDesc = ControlFactory.CreateLabel(Resources.LazyStrings.GetString297(), 9.5f, false, ControlFactory.TextDark);
            rightDesc.Dock = DockStyle.Fill;
            rightDesc.AutoSize = false;
            rightDesc.TextAlign = System.Drawing.ContentAlignment.TopLeft;
            rightDesc.Padding = new Padding(0, 8, 0, 0);
            layout.Controls.Add(rightDesc, 0, 5);

            layout.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = ControlFactory.GridBorder, Margin = new Padding(0) }, 0, 6);

            // WrapContents lets the buttons move to a new line below the 430-pixel tip when the
            // card is too narrow to hold all three side by side.
            var actionPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 20, 0, 0),
                WrapContents = true
            };

            var tip = ControlFactory.CreateLabel(Resources.LazyStrings.GetString298(), 11.0f, true, ControlFactory.TextDark);
            tip.Width = 430;
            tip.Margin = new Padding(0, 8, 18, 0);

            var about = ControlFactory.CreateButton(Resources.LazyStrings.GetString299(), false, 110);
            about.Height = 32;
            // The copy-version click is handled by a shared delegate from CachedDelegates.Instance
            // rather than by a method of this form.
            about.Click += CachedDelegates.Instance.OnCopyVersion;
            var changelog = ControlFactory.CreateButton(Resources.LazyStrings.GetString300(), true, 150);
            changelog.Height = 32;
            changelog.Click += OnSaveClicked;

            actionPanel.Controls.AddRange(new Control[] { tip, about, changelog });
            layout.Controls.Add(actionPanel, 0, 7);

            // Controls.Add puts the layout at the back of the card's z-order; WinForms docks
            // controls from back to front, so BringToFront on the next line makes the filled
            // layout dock last and take only the space left by any edge-docked children the group
            // panel already holds.
            card.Controls.Add(layout);
            layout.BringToFront();
            root.Controls.Add(card, 0, 0);

            page.Controls.Add(root);
        }

        /// <summary>
        /// Loads an image embedded in the executing assembly, using a resource name taken from
        /// LazyStrings, and shows it zoomed in a modal 520 by 680 window centred on this form.
        /// </summary>
        private void ShowImagePreview()
        {
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(Resources.LazyStrings.GetString301()))
            {
                // GetManifestResourceStream returns null when no embedded resource has that name;
                // the user gets a message box and nothing else happens.
                if (stream == null)
                {
                    MessageBox.Show(Resources.LazyStrings.GetString302(), Resources.LazyStrings.GetString303());
                    return;
                }

                // Image.FromStream needs its stream to stay open for as long as the image is used,
                // so the picture is copied into a separate Bitmap; both are disposed by these
                // using blocks only after the modal dialog has closed.
                using (System.Drawing.Image img = System.Drawing.Image.FromStream(stream))
                using (System.Drawing.Bitmap zoomImg = new System.Drawing.Bitmap(img))
                {
                    // A form shown with ShowDialog is not disposed when it closes, so the using
                    // block disposes it.
                    using (Form zoomForm = new Form
                    {
                        Text = Resources.LazyStrings.GetString304(),
                        Width = 520,
                        Height = 680,
                        StartPosition = FormStartPosition.CenterParent,
                        BackColor = System.Drawing.Color.White,
                        Icon = this.Icon,
                        ShowIcon = true,
                        MaximizeBox = false,
                        MinimizeBox = false
                    })
                    {
                        PictureBox pictureBox = new PictureBox
                        {
                            Dock = DockStyle.Fill,
                            Image = zoomImg,
                            SizeMode = PictureBoxSizeMode.Zoom,
                            BackColor = System.Drawing.Color.White,
                            Padding = new Padding(12)
                        };

                        // A 220-pixel button docked along the bottom edge of the preview window,
                        // 42 pixels high.
                        Button closeButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString305(), true, 220);
                        closeButton.Dock = DockStyle.Bottom;
                        closeButton.Height = 42;
                        closeButton.Click += CachedDelegates.Instance.OnCopyAll;

                        // Order matters here: the picture box is added first and the bottom-docked
                        // button last, so the button docks first, takes its 42 pixels at the
                        // bottom, and the picture fills the rest.
                        zoomForm.Controls.Add(pictureBox);
                        zoomForm.Controls.Add(closeButton);
                        // ShowDialog blocks until the preview closes, which keeps the image and
                        // bitmap alive for the whole time they are shown.
                        zoomForm.ShowDialog(this);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the settings page as a 2 by 2 grid of group panels (output top-left, selection
        /// top-right, scheme bottom-left, precision bottom-right) and assigns every option field
        /// the rest of the form reads. Default values are set here, and event handlers are attached
        /// only where listed.
        /// </summary>
        private void BuildSettingsPage(TabPage page)
        {
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                Padding = new Padding(8)
            };
            // Row 0 is a fixed 8-pixel spacer filled by an empty panel; row 1 takes the rest of
            // the height for the grid.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 8f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 0);

            // Equal 50 percent columns and rows divide the page into four equal quarters, whatever
            // the window size.
            TableLayoutPanel grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

            Panel outputPanel = CreateGroupPanel(Resources.LazyStrings.GetString306());
            FlowLayoutPanel outputFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(2, 2, 0, 0)
            };

            // ExcludeEmptyCheck keeps the default state from CreateIndentedCheckBox, while the
            // other four output options are switched on explicitly.
            ExcludeEmptyCheck = CreateIndentedCheckBox(Resources.LazyStrings.GetString307());
            PlotOption03 = CreateIndentedCheckBox(Resources.LazyStrings.GetString308());
            PlotOption03.Checked = true;
            DropInnerCheck = CreateIndentedCheckBox(Resources.LazyStrings.GetString309());
            DropInnerCheck.Checked = true;
            DeepSearchCheck = CreateIndentedCheckBox(Resources.LazyStrings.GetString310());
            DeepSearchCheck.Checked = true;
            BackupAlgorithmCheck = CreateIndentedCheckBox(Resources.LazyStrings.GetString311());
            BackupAlgorithmCheck.Checked = true;
            // CreateCheckBoxGrid arranges the five check boxes in the order given in this array.
            TableLayoutPanel outputChecks = CreateCheckBoxGrid(new CheckBox[] { ExcludeEmptyCheck, PlotOption03, DropInnerCheck, DeepSearchCheck, BackupAlgorithmCheck });

            // Each option row is a fixed 400-pixel, non-wrapping strip, so a label and its input
            // always stay on one line.
            FlowLayoutPanel metadataRow = new FlowLayoutPanel
            {
                Width = 400,
                Height = 32,
                WrapContents = false,
                Margin = new Padding(2, 0, 0, 0)
            };
            Label metadataLabel = ControlFactory.CreateLabel(Resources.LazyStrings.GetString312(), 9.0f, false, ControlFactory.TextDark);
            metadataLabel.Margin = new Padding(0, 6, 12, 0);
            GlobalMetadataSearchCombo = ControlFactory.CreateComboBox(240);
            GlobalMetadataSearchCombo.Items.AddRange(new object[] { Resources.LazyStrings.GetString313(), Resources.LazyStrings.GetString314() });
            // Selecting index 0 means the combo always starts with its first item shown.
            GlobalMetadataSearchCombo.SelectedIndex = 0;
            metadataRow.Controls.AddRange(new Control[] { metadataLabel, GlobalMetadataSearchCombo });

            FlowLayoutPanel qualityRow = new FlowLayoutPanel
            {
                Width = 400,
                Height = 32,
                WrapContents = false,
                Margin = new Padding(2, 0, 0, 0)
            };
            Label qualityLabel = ControlFactory.CreateLabel(Resources.LazyStrings.GetString315(), 9.0f, false, ControlFactory.TextDark);
            qualityLabel.Margin = new Padding(0, 7, 12, 0);
            // An integer input from 30 to 95 starting at 70; with default DecimalPlaces of 0 and
            // Increment of 1 the arrows step by whole numbers, and NumericUpDown clamps typed
            // values to the range.
            DecimalsUpDown = new NumericUpDown
            {
                Width = 72,
                Minimum = 30,
                Maximum = 95,
                Value = 70,
                Font = ControlFactory.CreateFont(9f, System.Drawing.FontStyle.Regular),
                Margin = new Padding(0, 3, 0, 0)
            };
            qualityRow.Controls.Add(qualityLabel);
            qualityRow.Controls.Add(DecimalsUpDown);

            FlowLayoutPanel prefixRow = new FlowLayoutPanel
            {
                Width = 400,
                Height = 32,
                WrapContents = false,
                Margin = new Padding(2, 0, 0, 0)
            };
            Label prefixLabel = ControlFactory.CreateLabel(Resources.LazyStrings.GetString316(), 9.0f, false, ControlFactory.TextDark);
            prefixLabel.Margin = new Padding(0, 6, 12, 0);
            DrawingNumberPrefixBox = new TextBox
            {
                Width = 250,
                Height = 28,
                Font = ControlFactory.CreateFont(8.5f, System.Drawing.FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 3, 0, 0)
            };
            toolTip.SetToolTip(DrawingNumberPrefixBox, Resources.LazyStrings.GetString317());
            prefixRow.Controls.AddRange(new Control[] { prefixLabel, DrawingNumberPrefixBox });

            // The four rows stack top to bottom in this order because outputFlow uses TopDown flow
            // without wrapping.
            outputFlow.Controls.AddRange(new Control[] { outputChecks, metadataRow, qualityRow, prefixRow });
            outputPanel.Controls.Add(outputFlow);
            // Brought to the front so that, when docking, it fills only the space left beside the
            // group panel's own edge-docked controls, as in BuildAboutPage.
            outputFlow.BringToFront();

            Panel selectionPanel = CreateGroupPanel(Resources.LazyStrings.GetString318());
            FlowLayoutPanel selectionFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(2, 2, 0, 0)
            };
            PlotOption07 = CreateIndentedCheckBox(Resources.LazyStrings.GetString319());
            PlotOption07.Checked = true;
            selectionFlow.Controls.Add(PlotOption07);
            PlotOption08 = CreateIndentedCheckBox(Resources.LazyStrings.GetString320());
            // The initial state comes from FlagStore; CheckedChanged is attached only after this
            // assignment, so setting the starting value does not invoke OnOptionChanged.
            PlotOption08.Checked = FlagStore.IsFlagSet();
            PlotOption08.CheckedChanged += OnOptionChanged;
            toolTip.SetToolTip(PlotOption08, Resources.LazyStrings.GetString321());
            selectionFlow.Controls.Add(PlotOption08);

            FlowLayoutPanel selectRow = new FlowLayoutPanel
            {
                Width = 400,
                Height = 31,
                WrapContents = false,
                Margin = new Padding(2, 1, 0, 0)
            };
            Button selectEntitiesButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString322(), true, 178);
            selectEntitiesButton.Height = 28;
            selectEntitiesButton.Margin = new Padding(0);
            // These two buttons share a row; runCommandButton calls RunSelectedCommand, defined at
            // the end of this file.
            selectEntitiesButton.Click += OnSelectEntitiesClick;
            Button runCommandButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString323(), false, 168);
            runCommandButton.Height = 28;
            runCommandButton.Margin = new Padding(10, 0, 0, 0);
            runCommandButton.Click += RunSelectedCommand;
            selectRow.Controls.AddRange(new Control[] { selectEntitiesButton, runCommandButton });
            selectionFlow.Controls.Add(selectRow);

            FlowLayoutPanel addRow = new FlowLayoutPanel
            {
                Width = 400,
                Height = 31,
                WrapContents = false,
                Margin = new Padding(2, 0, 0, 0)
            };
            Button addFilesButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString324(), false, 188);
            addFilesButton.Height = 28;
            addFilesButton.Margin = new Padding(0);
            addFilesButton.Click += OnAddFilesClick;
            Button selectSheetsButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString226(), false, 168);
            selectSheetsButton.Height = 28;
            selectSheetsButton.Margin = new Padding(10, 0, 0, 0);
            selectSheetsButton.Click += OnSelectSheetsClick;
            addRow.Controls.AddRange(new Control[] { addFilesButton, selectSheetsButton });
            selectionFlow.Controls.Add(addRow);

            // Two equal columns, each with a 20-pixel caption row above a 34-pixel combo row, for
            // a total height of 54 pixels.
            TableLayoutPanel filterTable = new TableLayoutPanel
            {
                Width = 400,
                Height = 54,
                ColumnCount = 2,
                RowCount = 2,
                Margin = new Padding(2, 0, 0, 0)
            };
            filterTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            filterTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            filterTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
            filterTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            filterTable.Controls.Add(ControlFactory.CreateLabel(Resources.LazyStrings.GetString325(), 8f, false, ControlFactory.MutedText), 0, 0);
            filterTable.Controls.Add(ControlFactory.CreateLabel(Resources.LazyStrings.GetString326(), 8f, false, ControlFactory.MutedText), 1, 0);
            // Both filter combos are built by CreateCheckBoxGroup and share GetString327 as their
            // first item, which GetPrimaryFilter and GetSecondaryFilter replace with GetString42
            // when read. Because the combos are editable, the user can also type a value that is
            // not in the list.
            LinetypeCombo = CreateCheckBoxGroup(new string[] { Resources.LazyStrings.GetString327(), Resources.LazyStrings.GetString328(), Resources.LazyStrings.GetString329(), Resources.LazyStrings.GetString330() });
            PreferredBigFontCombo = CreateCheckBoxGroup(new string[] { Resources.LazyStrings.GetString327(), Resources.LazyStrings.GetString331(), Resources.LazyStrings.GetString332(), Resources.LazyStrings.GetString333(), Resources.LazyStrings.GetString334() });
            filterTable.Controls.Add(LinetypeCombo, 0, 1);
            filterTable.Controls.Add(PreferredBigFontCombo, 1, 1);
            selectionFlow.Controls.Add(filterTable);

            Label filterHint = ControlFactory.CreateLabel(Resources.LazyStrings.GetString335(), 8f, false, ControlFactory.MutedText);
            // Caps the hint's width at 390 pixels, inside the 400-pixel rows; a height of 0 leaves
            // the height unlimited.
            filterHint.MaximumSize = new System.Drawing.Size(390, 0);
            filterHint.Margin = new Padding(2, 1, 0, 0);
            selectionFlow.Controls.Add(filterHint);
            selectionPanel.Controls.Add(selectionFlow);
            selectionFlow.BringToFront();

            Panel schemePanel = CreateGroupPanel(Resources.LazyStrings.GetString336());
            FlowLayoutPanel schemeFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(2, 2, 0, 0)
            };
            FlowLayoutPanel layerRow = new FlowLayoutPanel
            {
                Width = 400,
                Height = 32,
                WrapContents = false,
                Margin = new Padding(2, 0, 0, 0)
            };
            Label layerLabel = ControlFactory.CreateLabel(Resources.LazyStrings.GetString337(), 9.0f, false, ControlFactory.TextDark);
            layerLabel.Margin = new Padding(0, 6, 10, 0);
            // CreateNumericUpDown with one decimal place gives a 0 to 100 input that steps by 0.5
            // and starts at 0.
            FirstLayerValue = CreateNumericUpDown(0m, 100m, 0m, 72, 1);
            FirstLayerOption = CreateIndentedCheckBox(Resources.LazyStrings.GetString338());
            FirstLayerOption.Margin = new Padding(12, 6, 0, 0);
            layerRow.Controls.AddRange(new Control[] { layerLabel, FirstLayerValue, FirstLayerOption });
            NoOuterFrameCheck = CreateIndentedCheckBox(Resources.LazyStrings.GetString339());
            CreatePdfBookmarksCheck = CreateIndentedCheckBox(Resources.LazyStrings.GetString340());
            CreatePdfBookmarksCheck.Checked = true;
            // Set to false explicitly, unlike its neighbours, which are switched on.
            FifthLayerOption = CreateIndentedCheckBox(Resources.LazyStrings.GetString341());
            FifthLayerOption.Checked = false;
            FourthLayerOption = CreateIndentedCheckBox(Resources.LazyStrings.GetString342());
            FourthLayerOption.Checked = true;
            toolTip.SetToolTip(FourthLayerOption, Resources.LazyStrings.GetString343());
            PlotLineweightsCheck = CreateIndentedCheckBox(Resources.LazyStrings.GetString344());
            PlotLineweightsCheck.Checked = true;
            PlotOption15 = CreateIndentedCheckBox(Resources.LazyStrings.GetString345());
            PlotOption15.Checked = true;
            TableLayoutPanel schemeChecks = CreateCheckBoxGrid(new CheckBox[] { NoOuterFrameCheck, CreatePdfBookmarksCheck, FifthLayerOption, FourthLayerOption, PlotLineweightsCheck, PlotOption15 });

            FlowLayoutPanel filterRow = new FlowLayoutPanel
            {
                Width = 400,
                Height = 32,
                WrapContents = false,
                Margin = new Padding(2, 0, 0, 0)
            };
            Label filterLabel = ControlFactory.CreateLabel(Resources.LazyStrings.GetString346(), 9.0f, false, ControlFactory.TextDark);
            filterLabel.Margin = new Padding(0, 6, 12, 0);
            FirstFilterCombo = ControlFactory.CreateComboBox(220);
            FirstFilterCombo.Items.AddRange(new object[]
            {
                Resources.LazyStrings.GetString347(),
                Resources.LazyStrings.GetString348(),
                Resources.LazyStrings.GetString349(),
                Resources.LazyStrings.GetString350(),
                Resources.LazyStrings.GetString351()
            });
            // The first of the five filter entries is the starting selection.
            FirstFilterCombo.SelectedIndex = 0;
            filterRow.Controls.AddRange(new Control[] { filterLabel, FirstFilterCombo });

            FlowLayoutPanel pathRow = new FlowLayoutPanel
            {
                Width = 400,
                Height = 32,
                WrapContents = false,
                Margin = new Padding(2, 0, 0, 0)
            };
            Label pathLabel = ControlFactory.CreateLabel(Resources.LazyStrings.GetString352(), 9.0f, false, ControlFactory.TextDark);
            pathLabel.Margin = new Padding(0, 6, 12, 0);
            // Starts with a default text from LazyStrings that the user may edit; the tooltip set
            // below describes the field.
            PathTextBox = new TextBox
            {
                Width = 292,
                Height = 28,
                Text = Resources.LazyStrings.GetString353(),
                Font = ControlFactory.CreateFont(8.5f, System.Drawing.FontStyle.Regular),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 3, 0, 0)
            };
            toolTip.SetToolTip(PathTextBox, Resources.LazyStrings.GetString354());
            pathRow.Controls.AddRange(new Control[] { pathLabel, PathTextBox });

            FlowLayoutPanel colorRow = new FlowLayoutPanel
            {
                Width = 400,
                Height = 32,
                WrapContents = false,
                Margin = new Padding(2, 0, 0, 0)
            };
            Label colorLabel = ControlFactory.CreateLabel(Resources.LazyStrings.GetString355(), 9.0f, false, ControlFactory.TextDark);
            colorLabel.Margin = new Padding(0, 6, 12, 0);
            ColorFilterCombo = ControlFactory.CreateComboBox(290);
            ColorFilterCombo.Items.AddRange(new object[] { Resources.LazyStrings.GetString356(), Resources.LazyStrings.GetString357() });
            ColorFilterCombo.SelectedIndex = 0;
            colorRow.Controls.AddRange(new Control[] { colorLabel, ColorFilterCombo });

            FlowLayoutPanel schemeRow = new FlowLayoutPanel
            {
                Width = 400,
                Height = 31,
                WrapContents = false,
                Margin = new Padding(2, 0, 0, 0)
            };
            // An editable combo with SuggestAppend autocomplete drawn from its own items, so the
            // user can either pick an existing name or type a new one before pressing save, apply
            // or delete.
            CommandNameCombo = ControlFactory.CreateComboBox(145);
            CommandNameCombo.DropDownStyle = ComboBoxStyle.DropDown;
            CommandNameCombo.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            CommandNameCombo.AutoCompleteSource = AutoCompleteSource.ListItems;
            Button saveSchemeButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString358(), false, 76);
            saveSchemeButton.Height = 28;
            saveSchemeButton.Margin = new Padding(6, 1, 0, 0);
            Button applySchemeButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString359(), true, 76);
            applySchemeButton.Height = 28;
            applySchemeButton.Margin = new Padding(6, 1, 0, 0);
            Button deleteSchemeButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString130(), false, 76);
            deleteSchemeButton.Height = 28;
            deleteSchemeButton.Margin = new Padding(6, 1, 0, 0);
            saveSchemeButton.Click += OnSaveSchemeClick;
            applySchemeButton.Click += OnApplySchemeClick;
            deleteSchemeButton.Click += OnDeleteSchemeClick;
            schemeRow.Controls.AddRange(new Control[] { CommandNameCombo, saveSchemeButton, applySchemeButton, deleteSchemeButton });

            FlowLayoutPanel schemeIoRow = new FlowLayoutPanel
            {
                Width = 400,
                Height = 31,
                WrapContents = false,
                Margin = new Padding(2, 0, 0, 0)
            };
            Button importButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString360(), false, 112);
            importButton.Height = 28;
            importButton.Margin = new Padding(0);
            Button exportButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString361(), false, 132);
            exportButton.Height = 28;
            exportButton.Margin = new Padding(10, 0, 0, 0);
            Button deviceInfoButton = ControlFactory.CreateButton(Resources.LazyStrings.GetString362(), false, 116);
            deviceInfoButton.Height = 28;
            deviceInfoButton.Margin = new Padding(10, 0, 0, 0);
            importButton.Click += OnImportSchemesClick;
            exportButton.Click += OnExportSchemesClick;
            deviceInfoButton.Click += OnShowDeviceInfoClick;
            schemeIoRow.Controls.AddRange(new Control[] { importButton, exportButton, deviceInfoButton });

            // Runs only after CommandNameCombo and the scheme buttons have been created, with null
            // as its argument.
            RefreshSchemeList(null);
            // Stacking order from top to bottom: layer row, check grid, colour row, filter row,
            // path row, scheme buttons, import/export row. This order differs from the order in
            // which the rows were built.
            schemeFlow.Controls.AddRange(new Control[] { layerRow, schemeChecks, colorRow, filterRow, pathRow, schemeRow, schemeIoRow });
            schemePanel.Controls.Add(schemeFlow);
            schemeFlow.BringToFront();

            Panel precisionPanel = CreateGroupPanel(Resources.LazyStrings.GetString363());
            FlowLayoutPanel precisionFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(2, 2, 0, 0)
            };
            // A 4-column table with captions in row 0 and numeric inputs in row 1; its column
            // styles are added inside the loop below.
            TableLayoutPanel expandTable = new TableLayoutPanel
            {
                Width = 400,
                Height = 54,
                ColumnCount = 4,
                RowCount = 2,
                Margin = new Padding(2, 0, 0, 1)
            };
            string[] expandLabels = new string[] { Resources.LazyStrings.GetString364(), Resources.LazyStrings.GetString365(), Resources.LazyStrings.GetString366(), Resources.LazyStrings.GetString367() };
            // All four inputs share the same settings: range 0 to 100, one decimal place, 0.5
            // step, starting at 0.
            ExpandLeftNumeric = CreateNumericUpDown(0m, 100m, 0m, 72, 1);
            ExpandRightNumeric = CreateNumericUpDown(0m, 100m, 0m, 72, 1);
            ExpandTopNumeric = CreateNumericUpDown(0m, 100m, 0m, 72, 1);
            CopiesUpDown = CreateNumericUpDown(0m, 100m, 0m, 72, 1);
            NumericUpDown[] expandInputs = new NumericUpDown[] { ExpandLeftNumeric, ExpandRightNumeric, ExpandTopNumeric, CopiesUpDown };
            // Column i receives expandLabels[i] and expandInputs[i] plus a 25 percent column
            // style, so both arrays must keep exactly four entries in matching order, or indexing
            // fails or labels end up over the wrong input.
            for (int column = 0; column < 4; column++)
            {
                expandTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
                expandTable.Controls.Add(ControlFactory.CreateLabel(expandLabels[column], 8f, false, ControlFactory.MutedText), column, 0);
                expandTable.Controls.Add(expandInputs[column], column, 1);
            }

            EnablePrecisionOption = CreateIndentedCheckBox(Resources.LazyStrings.GetString368());
            // EnablePrecisionOption is added above the expand table it governs;
            // UpdatePrecisionControls sets those inputs' Enabled state from it.
            EnablePrecisionOption.CheckedChanged += OnToolbarRefresh;
            EnableFilterOption = CreateIndentedCheckBox(Resources.LazyStrings.GetString369());
            EnableFilterOption.CheckedChanged += OnReloadRequested;
            FirstFilterOption = CreateIndentedCheckBox(Resources.LazyStrings.GetString370());
            ForceFrozenLayersCheck = CreateIndentedCheckBox(Resources.LazyStrings.GetString371());
            ForceNonPlotLayersCheck = CreateIndentedCheckBox(Resources.LazyStrings.GetString372());
            // EnableFilterOption shares a grid with the three check boxes that
            // UpdateFilterControls enables or disables according to its state.
            TableLayoutPanel forceChecks = CreateCheckBoxGrid(new CheckBox[] { EnableFilterOption, FirstFilterOption, ForceFrozenLayersCheck, ForceNonPlotLayersCheck });

            FlowLayoutPanel orientationRow = new FlowLayoutPanel
            {
                Width = 400,
                Height = 30,
                WrapContents = false,
                Margin = new Padding(2, 0, 0, 0)
            };
            ForceOrientationCheck = CreateIndentedCheckBox(Resources.LazyStrings.GetString373());

            // Both radios are in orientationRow, so WinForms treats them as one mutually exclusive
            // group; PortraitRadio starts selected.
            DrawingModeRadio = CreateRadio(Resources.LazyStrings.GetString374(), false);
            PortraitRadio = CreateRadio(Resources.LazyStrings.GetString375(), true);
            orientationRow.Controls.AddRange(new Control[] { ForceOrientationCheck, DrawingModeRadio, PortraitRadio });

            precisionFlow.Controls.AddRange(new Control[] { EnablePrecisionOption, expandTable, forceChecks, orientationRow });

            // Called only after every field these helpers touch has been assigned, so the starting
            // Enabled state of the dependent inputs matches the starting state of the two enabling
            // check boxes.
            UpdatePrecisionControls();
            UpdateFilterControls();

            precisionPanel.Controls.Add(precisionFlow);
            precisionFlow.BringToFront();

            // Places the four group panels into the grid's quarters, and then the grid into the
            // second row of root, below the spacer.
            grid.Controls.Add(outputPanel, 0, 0);
            grid.Controls.Add(selectionPanel, 1, 0);
            grid.Controls.Add(schemePanel, 0, 1);
            grid.Controls.Add(precisionPanel, 1, 1);
            root.Controls.Add(grid, 0, 1);
            page.Controls.Add(root);
        }

        /// <summary>
        /// Creates a NumericUpDown for the given range, start value, width and decimal places. The
        /// increment depends on decimals: 1 or more gives 0.5 steps (0 → 0.5 → 1.0), and 0 gives
        /// whole steps. The initializer sets Minimum and Maximum before Value, so Value is checked
        /// against the new range; a value outside it throws ArgumentOutOfRangeException.
        /// </summary>
        private static NumericUpDown CreateNumericUpDown(decimal minimum, decimal maximum, decimal value, int width, int decimals)
        {
            return new NumericUpDown
            {
                Minimum = minimum,
                Maximum = maximum,
                Value = value,
                Width = width,
                DecimalPlaces = decimals,
                Increment = decimals > 0 ? 0.5m : 1m,
                Font = ControlFactory.CreateFont(8.5f, System.Drawing.FontStyle.Regular),
                Margin = new Padding(0, 3, 8, 0)
            };
        }

        /// <summary>
        /// Returns an editable ComboBox, 196 pixels wide, listing the items in order with the first
        /// one selected. An empty sequence makes SelectedIndex = 0 throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static ComboBox CreateCheckBoxGroup(IEnumerable<string> items)
        {
            ComboBox combo = ControlFactory.CreateComboBox(196);
            combo.DropDownStyle = ComboBoxStyle.DropDown;
            foreach (string item in items) combo.Items.Add(item);
            combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Enables the four expand inputs only while EnablePrecisionOption exists and is checked;
        /// before the settings page is built the check box is null, so enabled is false, and any
        /// input that is still null is skipped rather than dereferenced.
        /// </summary>
        private void UpdatePrecisionControls()
        {
            bool enabled = EnablePrecisionOption != null && EnablePrecisionOption.Checked;
            NumericUpDown[] inputs = new NumericUpDown[] { ExpandLeftNumeric, ExpandRightNumeric, ExpandTopNumeric, CopiesUpDown };
            foreach (NumericUpDown input in inputs)
                if (input != null) input.Enabled = enabled;
        }

        /// <summary>
        /// Same pattern as UpdatePrecisionControls for the three check boxes governed by
        /// EnableFilterOption, treating a null EnableFilterOption as unchecked.
        /// </summary>
        private void UpdateFilterControls()
        {
            bool enabled = EnableFilterOption != null && EnableFilterOption.Checked;
            CheckBox[] checks = new CheckBox[] { FirstFilterOption, ForceFrozenLayersCheck, ForceNonPlotLayersCheck };
            foreach (CheckBox check in checks)
                if (check != null) check.Enabled = enabled;
        }

        /// <summary>
        /// Reads the primary filter combo's text, falling back to GetString42 when the combo is
        /// null, and trims it. Text equal to the shared first list item, GetString327, is mapped to
        /// GetString42; the == test is ordinal and case-sensitive. For example, typed text "  A1 "
        /// becomes "A1".
        /// </summary>
        private string GetPrimaryFilter()
        {
            string text = (LinetypeCombo?.Text ?? Resources.LazyStrings.GetString42()).Trim();
            return text == Resources.LazyStrings.GetString327() ? Resources.LazyStrings.GetString42() : text;
        }

        /// <summary>
        /// Mirror of GetPrimaryFilter for PreferredBigFontCombo, with the same fallback, trimming
        /// and mapping of the first list item.
        /// </summary>
        private string GetSecondaryFilter()
        {
            string text = (PreferredBigFontCombo?.Text ?? Resources.LazyStrings.GetString42()).Trim();
            return text == Resources.LazyStrings.GetString327() ? Resources.LazyStrings.GetString42() : text;
        } 
        /// <summary>
        /// Click handler for the run-command button. It stops quietly if ValidateAccess returns
        /// false, shows a message if AutoCAD has no active document (MdiActiveDocument is null when
        /// no drawing is open), and otherwise passes the active document to ApplyToSelectedObjects
        /// with null as the second argument.
        /// </summary>
        private void RunSelectedCommand(object sender, EventArgs e)
        {
            if (!ValidateAccess(Resources.LazyStrings.GetString29(), Resources.LazyStrings.GetString376()))
                return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { MessageBox.Show(Resources.LazyStrings.GetString240()); return; }
            ApplyToSelectedObjects(doc, null, Resources.LazyStrings.GetString377());
        }
    }
}
