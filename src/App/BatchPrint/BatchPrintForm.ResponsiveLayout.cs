/*
 * Rearranges the batch print form between a wide layout and a compact layout, and steps through
 * drawings one at a time for review. Small helpers add rows to TableLayoutPanels, build menu
 * buttons and keep a field's width matched to its container. ApplyLayout decides compact mode from
 * the DPI-scaled client size, shows or hides groups of controls, moves the footer action panel
 * between grid cells and re-sizes grid headers and rows. ApplySectionLayout rebuilds each recorded
 * label/field table only when the mode changes. StartBatch fills ExcludedLayouts with the drawing
 * paths to visit and calls ProcessNextEntry, which opens or reuses the document for the path at
 * SelectedPresetIndex, reloads its sheets while keeping earlier per-sheet settings, and shows the
 * review; when it fails, it offers to retry or skip and queues itself again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using CadBatchPrint.Core;
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using TabPage = System.Windows.Forms.TabPage;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Uses two rows of the table: the caption label goes in one and the text box in the next.
        /// Read-only boxes get the page background and editable ones get the card colour, so users
        /// can tell them apart.
        /// </summary>
        private static void AddLabeledTextBox(TableLayoutPanel table, string caption, TextBox textBox)
        {
            var label = ControlFactory.CreateLabel(caption, 9f, true, null);
            label.Margin = new Padding(0, 7, 0, 4);
            AddRow(table, label);
            textBox.Dock = DockStyle.Top;
            textBox.BackColor = textBox.ReadOnly ? ControlFactory.PageBackColor : ControlFactory.CardBack;
            textBox.ForeColor = ControlFactory.TextDark;
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.Margin = new Padding(0, 0, 0, 5);
            AddRow(table, textBox);
        }

        /// <summary>
        /// Appends the control in a new AutoSize row in column 0 and ignores null. Labels get
        /// AutoSize with a capped MaximumSize width so that long text wraps inside the table
        /// instead of widening it.
        /// </summary>
        private static void AddRow(TableLayoutPanel table, Control control)
        {
            if (control == null) return;
            // The post-increment returns the old count, so the new control lands in the row that
            // was just added at the bottom.
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(control, 0, row);
            control.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            if (control is Label label)
            {
                label.AutoSize = true;
                label.Margin = new Padding(0, 2, 0, 5);
                Action updateWidth = null;
                updateWidth = () =>
                {
                    // The width limit is the table's client width minus its padding, its margin
                    // and 4, with a floor of 120. For example, width 400, padding 24 and margin 6
                    // give 366. A MaximumSize height of 0 leaves the height unlimited, so the text
                    // wraps downward.
                    int maxWidth = Math.Max(120, table.ClientSize.Width - table.Padding.Horizontal - table.Margin.Horizontal - 4);
                    label.MaximumSize = new Size(maxWidth, 0);
                };
                // The width is recalculated on every resize of the table. The handler is never
                // removed, so each label added this way keeps its own subscription for as long as
                // the table exists.
                table.SizeChanged += (sender, args) => updateWidth();
                updateWidth();
            }
        }

        /// <summary>
        /// Searches depth first through the whole control tree for an exact text match and returns
        /// the first one found in Controls order. It returns null when no control matches.
        /// </summary>
        private static Button FindButtonByText(Control parent, string text)
        {
            foreach (Control child in parent.Controls)
            {
                Button button = child as Button;
                if (button != null && button.Text == text) return button;
                Button found = FindButtonByText(child, text);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Creates the compact-mode source picker: a hidden strip with a 38/62 percent split
        /// holding a caption and a combo box. ApplyLayout makes the strip visible only in compact
        /// mode. The items array must not be empty, because index 0 is selected straight away.
        /// </summary>
        private void BuildCompactPicker(string[] items)
        {
            FormGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(12, 5, 12, 5),
                BackColor = ControlFactory.CardBack,
                Visible = false
            };

            FormGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            FormGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));

            var label = ControlFactory.CreateLabel(Resources.LazyStrings.LoadString628(), 12f, true, null);
            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleLeft;
            FormGrid.Controls.Add(label, 0, 0);

            ViewportSelectCombo = ControlFactory.CreateComboBox(260);
            ViewportSelectCombo.Dock = DockStyle.Fill;
            ViewportSelectCombo.Items.AddRange(items);
            // The first item is selected before the handler is attached, so this initial selection
            // does not trigger OnSourceComboChanged.
            ViewportSelectCombo.SelectedIndex = 0;
            ViewportSelectCombo.SelectedIndexChanged += OnSourceComboChanged;
            FormGrid.Controls.Add(ViewportSelectCombo, 1, 0);

            // The combo is docked Fill, so the aligner leaves its width alone. It still sets the
            // combo's margin, its minimum height and, for popup-style combos, its drop-down width.
            KeepControlsAligned(FormGrid, ViewportSelectCombo);
            Controls.Add(FormGrid);
        }

        /// <summary>
        /// The menu is built once through the callback and reused. A left click opens it just below
        /// the button (y equals the button height), and because it is also the button's
        /// ContextMenuStrip, a right click opens it too.
        /// </summary>
        private static Button CreateMenuButton(string text, Action<ContextMenuStrip> buildMenu)
        {
            var button = CreateActionButton(text, null, false, 100);
            var menu = new ContextMenuStrip();
            buildMenu(menu);
            button.ContextMenuStrip = menu;
            void Handler(object sender, EventArgs args)
            {
                menu.Show(button, 0, button.Height);
            }
            button.Click += Handler;
            return button;
        }

        /// <summary>
        /// Creates the main action buttons. ResetButton goes straight into the footer, while the
        /// others are collected in HiddenControls and stay invisible until ApplyLayout shows that
        /// group.
        /// </summary>
        private void AddMainButtons(FlowLayoutPanel panel)
        {
            ResetButton = CreateActionButton(Resources.LazyStrings.LoadString629(), OnPrintClick, true, 88);
            ResetButton.AutoSize = false;
            ResetButton.MinimumSize = new Size(88, 32);
            toolTip.SetToolTip(ResetButton, Resources.LazyStrings.LoadString630());
            // The Contains check keeps a repeated call from adding ResetButton to the footer a
            // second time.
            if (FooterPanel != null && !FooterPanel.Controls.Contains(ResetButton))
            {
                ResetButton.Visible = true;
                FooterPanel.Controls.Add(ResetButton);
                // Moves ResetButton to the last position in the footer's child order, which sets
                // where it appears in the footer's flow.
                FooterPanel.Controls.SetChildIndex(ResetButton, Math.Max(0, FooterPanel.Controls.Count - 1));
            }

            LoadListButton = CreateActionButton(Resources.LazyStrings.LoadString631(), OnPrintClick, true, 140);
            // LoadListButton is tracked in HiddenControls but, unlike the others, it is not placed
            // in the panel by the loop below.
            HiddenControls.Add(LoadListButton);
            HiddenControls.Add(CreateMenuButton(Resources.LazyStrings.LoadString632(), BuildTabMenu));
            HiddenControls.Add(CreateActionButton(Resources.LazyStrings.LoadString633(), OnShowSummaryTab, false, 100));
            SaveListButton = CreateActionButton(Resources.LazyStrings.LoadString634(), OnToggleDetails, false, 100);
            HiddenControls.Add(SaveListButton);
            foreach (Control control in HiddenControls)
            {
                control.Visible = false;
                if (!ReferenceEquals(control, LoadListButton))
                    panel.Controls.Add(control);
            }
        }

        /// <summary>
        /// Creates five footer buttons, including one menu button, and keeps them in
        /// ReadOnlyControls. They start hidden; ApplyLayout makes the whole group visible.
        /// </summary>
        private void AddFooterButtons(FlowLayoutPanel panel)
        {
            ReadOnlyControls.Add(CreateActionButton(Resources.LazyStrings.LoadString635(), OnClearSelection, false, 125));
            ReadOnlyControls.Add(CreateActionButton(Resources.LazyStrings.LoadString636(), OnDrawWindowClick, false, 90));
            ReadOnlyControls.Add(CreateActionButton(Resources.LazyStrings.LoadString637(), OnRefreshGrid, false, 90));
            ReadOnlyControls.Add(CreateActionButton(Resources.LazyStrings.LoadString638(), OnRunCurrentClicked, false, 90));
            ReadOnlyControls.Add(CreateMenuButton(Resources.LazyStrings.LoadString639(), BuildGridMenu));
            foreach (Control control in ReadOnlyControls)
            {
                control.Visible = false;
                panel.Controls.Add(control);
            }
        }

        /// <summary>
        /// Returns the larger of the screen DPI divided by 96 and the OK button's font size divided
        /// by 9, so either a high-DPI screen or a larger UI font enlarges the layout. For example,
        /// 120 DPI gives 1.25, and an 11.25 pt font also gives 1.25. Until the handle exists, the
        /// DPI part counts as 1.
        /// </summary>
        private float GetScaleFactor()
        {
            float dpiScale = 1f;
            if (IsHandleCreated)
                using (Graphics graphics = CreateGraphics())
                    dpiScale = graphics.DpiX / 96f;
            return Math.Max(dpiScale, OkButton == null ? 1f : OkButton.Font.Size / 9f);
        }

        /// <summary>
        /// Runs only in single-tab mode. IsSilent blocks a nested call while one is in progress,
        /// because the visibility and size changes below can raise events that lead back here.
        /// </summary>
        private void ApplyLayout()
        {
            if (!IsSingleTabMode || IsSilent || IsDisposed) return;
            IsSilent = true;
            try
            {
                float dpiScale = GetScaleFactor();
                // Compact mode applies when either dimension is below the scaled threshold. At
                // scale 1.25 the thresholds become 1025 by 600, so a 1000 by 700 window is
                // compact.
                bool compact = ClientSize.Width < 820 * dpiScale || ClientSize.Height < 480 * dpiScale;
                // The compact flag is also stored in IsLoadingPresets for other code to read.
                IsLoadingPresets = compact;

                SuspendLayout();

                // The full button column and the compact picker strip replace each other, so only
                // one of them shows at a time.
                ButtonRow.Visible = !compact;
                FormGrid.Visible = compact;

                ButtonRow.Width = (int)(140 * dpiScale);

                FormGrid.Padding = new Padding(12, 4, 12, 4);

                foreach (TabPage tabPage in tabs.TabPages)
                    tabPage.Padding = new Padding(12);

                // Docking follows z-order, and the control at the front docks last. Bringing tabs
                // forward after FormGrid makes the tabs take the space left once the picker strip
                // is docked at the top.
                FormGrid.BringToFront();
                tabs.BringToFront();

                // ManagedControls and LockedControls appear only in wide mode, while
                // HiddenControls and ReadOnlyControls are shown in both modes.
                foreach (Control control in ManagedControls)
                    control.Visible = !compact;
                foreach (Control control in HiddenControls)
                    control.Visible = true;
                foreach (Control control in LockedControls)
                    control.Visible = !compact;
                foreach (Control control in ReadOnlyControls)
                    control.Visible = true;

                // Applies the same sizing to every button in the four groups and to the dialog
                // buttons, and skips any control that is not a Button. The minimum height is 32,
                // or the font height plus 10 if that is larger.
                foreach (var control in ManagedControls.Concat(HiddenControls).Concat(LockedControls).Concat(ReadOnlyControls).Concat(new Control[] { CancelButton, OkButton, HelpButton }))
                {
                    Button button = control as Button;
                    if (button == null) continue;

                    button.AutoSize = true;
                    button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                    button.MinimumSize = new Size(0, Math.Max(32, button.Font.Height + 10));
                    button.Padding = new Padding((int)(9 * dpiScale), 2, (int)(9 * dpiScale), 2);
                    button.Margin = new Padding(0, 0, 7, 4);
                }
                statusLabel.Visible = true;

                // The footer is the status label's parent and must be a TableLayoutPanel. Its
                // action panel is the first child that IsNotEmptyLabel accepts; First throws if no
                // child matches. The panel is removed and added again so that it can go into a
                // different cell.
                var footerPanel = (TableLayoutPanel)statusLabel.Parent;
                var footerActions = footerPanel.Controls.Cast<Control>().First(IsNotEmptyLabel);
                footerPanel.SuspendLayout();
                footerPanel.Controls.Remove(footerActions);

                if (compact)
                {
                    // In compact mode the second column shrinks to zero width. The status label
                    // spans both columns in row 0, and the actions take a full-width row 1,
                    // flowing right to left so the buttons sit against the right edge.
                    footerPanel.ColumnStyles[1].SizeType = SizeType.Absolute;
                    footerPanel.ColumnStyles[1].Width = 0;
                    footerPanel.SetColumnSpan(statusLabel, 2);
                    footerPanel.Controls.Add(footerActions, 0, 1);
                    footerPanel.SetColumnSpan(footerActions, 2);
                    ((FlowLayoutPanel)footerActions).FlowDirection = FlowDirection.RightToLeft;
                }
                else
                {
                    // In wide mode the second column sizes to its content again, and the actions
                    // sit beside the status label in row 0, column 1.
                    footerPanel.ColumnStyles[1].SizeType = SizeType.AutoSize;
                    footerPanel.SetColumnSpan(statusLabel, 1);
                    footerPanel.Controls.Add(footerActions, 1, 0);
                    footerPanel.SetColumnSpan(footerActions, 1);
                    ((FlowLayoutPanel)footerActions).FlowDirection = FlowDirection.LeftToRight;
                }

                footerPanel.Padding = new Padding(0, 5, 0, 0);
                footerPanel.ResumeLayout(true);

                // The action row and the preset combo replace each other in the same way as the
                // button column and the picker strip.
                ActionRow.Visible = !compact;
                PresetCombo.Visible = compact;
                // The caption still reflects IsDirty here, even though the button is hidden on the
                // next lines.
                SaveListButton.Text = IsDirty ? Resources.LazyStrings.LoadString640() : Resources.LazyStrings.LoadString634();
                sheetGrid.Visible = true;
                SaveListButton.Visible = false;
                PreviewHost.Visible = false;
                // Gives the detail grid's first column all of the width (100) and the second none,
                // to match the hidden preview host.
                DetailGrid.ColumnStyles[0].Width = 100;
                DetailGrid.ColumnStyles[1].Width = 0;
                // The grid keeps a scaled right gap only in wide mode; in compact mode it runs to
                // the edge.
                sheetGrid.Margin = new Padding(0, 0, compact ? 0 : (int)(10 * dpiScale), 0);
                sheetGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                sheetGrid.ColumnHeadersHeight = Math.Max(28, (int)(28 * dpiScale));
                sheetGrid.DefaultCellStyle.Font = sheetGrid.Font;
                // A new bold header font is created only when the sizes differ, so repeated layout
                // passes do not create a new Font each time.
                if (sheetGrid.ColumnHeadersDefaultCellStyle.Font.Size != sheetGrid.Font.Size)
                    sheetGrid.ColumnHeadersDefaultCellStyle.Font = new Font(sheetGrid.Font, FontStyle.Bold);
                sheetGrid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
                // Tabloda alan sığacak kadar kolon genişlet
                sheetGrid.Columns[Resources.LazyStrings.LoadString641()].MinimumWidth =
                    TextRenderer.MeasureText(Resources.LazyStrings.LoadString642(), sheetGrid.ColumnHeadersDefaultCellStyle.Font).Width + sheetGrid.ColumnHeadersDefaultCellStyle.Padding.Horizontal + (int)(12 * dpiScale);
                // Once the minimum width is measured, the column is set to exactly that width, so
                // it starts no wider than its header needs.
                sheetGrid.Columns[Resources.LazyStrings.LoadString641()].Width = sheetGrid.Columns[Resources.LazyStrings.LoadString641()].MinimumWidth;
                // Row height is 30 pixels scaled, never below 30. Existing rows are changed only
                // when their height differs, which avoids row-by-row re-layout when nothing
                // changed.
                int rowHeight = Math.Max(30, (int)(30 * dpiScale));
                sheetGrid.RowTemplate.Height = rowHeight;
                foreach (DataGridViewRow row in sheetGrid.Rows)
                    if (row.Height != rowHeight) row.Height = rowHeight;
                JobGrid.DefaultCellStyle.Font = JobGrid.Font;
                if (JobGrid.ColumnHeadersDefaultCellStyle.Font.Size != JobGrid.Font.Size)
                    JobGrid.ColumnHeadersDefaultCellStyle.Font = new Font(JobGrid.Font, FontStyle.Bold);
                JobGrid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
                JobGrid.ColumnHeadersHeight = Math.Max(28, (int)(28 * dpiScale));
                JobGrid.RowTemplate.Height = rowHeight;
                foreach (DataGridViewRow row in JobGrid.Rows)
                    if (row.Height != rowHeight) row.Height = rowHeight;
                // Rebuilds the sections using the same compact flag and scale. That method does
                // nothing unless the mode has changed since its last run.
                ApplySectionLayout(compact, dpiScale);
                SyncTabHighlight();
                ViewportSelectCombo.Refresh();
            }
            finally
            {
                // Layout is resumed and the guard is cleared even if a step above throws, so later
                // resizes can still run the layout.
                ResumeLayout(true);
                IsSilent = false;
            }
        }

        /// <summary>
        /// LastDialogResult holds the compact flag this method last applied, and an unchanged flag
        /// returns at once. Each table in RowControlMap is emptied and then filled again from its
        /// recorded pairs. Clearing Controls only detaches the controls, and they are added back
        /// below.
        /// </summary>
        private void ApplySectionLayout(bool compact, float scale)
        {
            if (LastDialogResult == compact) return;
            LastDialogResult = compact;
            foreach (KeyValuePair<TableLayoutPanel, List<ControlPair>> keyValuePair in RowControlMap)
            {
                TableLayoutPanel tableLayoutPanel = keyValuePair.Key;
                tableLayoutPanel.SuspendLayout();
                tableLayoutPanel.Controls.Clear();
                tableLayoutPanel.RowStyles.Clear();
                tableLayoutPanel.ColumnStyles.Clear();
                tableLayoutPanel.RowCount = 0;
                tableLayoutPanel.ColumnCount = compact ? 1 : 2;
                // In wide mode the first column has a fixed width of 145 times the scale (217.5 at
                // 1.5), and a 100 percent column takes the rest.
                if (!compact) tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145f * scale));
                tableLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                foreach (ControlPair pair in keyValuePair.Value)
                {
                    // A linked pair contributes only its secondary control, which spans the full
                    // width: one column in compact mode and two in wide mode.
                    if (pair.isLinked)
                    {
                        AddRowAt(tableLayoutPanel, pair.Secondary, 0);
                        tableLayoutPanel.SetColumnSpan(pair.Secondary, compact ? 1 : 2);
                        continue;
                    }

                    // In compact mode the primary label is stacked above its field. A label with
                    // empty text is left out, so it does not add a blank row.
                    if (compact)
                    {
                        if (!string.IsNullOrEmpty(pair.Primary.Text))
                        {
                            pair.Primary.Margin = new Padding(0, 8, 0, 0);
                            AddRowAt(tableLayoutPanel, pair.Primary, 0);
                        }
                        AddRowAt(tableLayoutPanel, pair.Secondary, 0);
                        continue;
                    }
                    // In wide mode the label and the field share one row, and the field's span is
                    // reset to a single column.
                    pair.Primary.Margin = new Padding(0, 10, 10, 8);
                    int num = tableLayoutPanel.RowCount++;
                    tableLayoutPanel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    tableLayoutPanel.Controls.Add(pair.Primary, 0, num);
                    tableLayoutPanel.Controls.Add(pair.Secondary, 1, num);
                    tableLayoutPanel.SetColumnSpan(pair.Secondary, 1);
                }
                tableLayoutPanel.ResumeLayout(true);
            }
        }

        /// <summary>
        /// Adds the control in a new AutoSize row at the bottom. The span is set to 1, and callers
        /// that want a wider span set it afterwards, as the linked-pair branch does.
        /// </summary>
        private static void AddRowAt(TableLayoutPanel table, Control control, int column)
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(control, column, row);
            table.SetColumnSpan(control, 1);
        }

        /// <summary>
        /// Wires a handler that sizes the child against the container's width. It runs at once and
        /// again on every container resize, container layout and child font change. The busy flag
        /// stops a nested run, since changing sizes inside the handler raises Layout again
        /// synchronously.
        /// </summary>
        private static void KeepControlsAligned(Control container, Control child)
        {
            bool busy = false;
            EventHandler handler = null;

            handler = (sender, args) =>
            {
                if (busy) return;
                busy = true;
                try
                {
                    int availableWidth = Math.Max(0, container.ClientSize.Width - container.Padding.Horizontal);
                    // A zero width, for example before the container has been sized, skips the
                    // pass. The return still goes through finally, so busy is cleared.
                    if (availableWidth <= 0) return;
                    int size = TextRenderer.MeasureText(
                        child.Text,
                        child.Font,
                        new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
                    // The label width is at least 185 (or the text width plus 30) and at most 38
                    // percent of the available width (never below 140). With 600 available and
                    // text 120 wide, this gives min(185, 228) = 185.
                    int labelWidth = Math.Min(Math.Max(185, size + 30), Math.Max(140, (int)(availableWidth * 0.38)));
                    // The container's DPI is read from its graphics, which Mono provides (DeviceDpi it
                    // does not).
                    float dpi;
                    using (Graphics graphics = container.CreateGraphics()) dpi = graphics.DpiX;
                    // The field gets whatever the label does not use, less a 24 pixel gap scaled
                    // by DPI, and never less than 145. At 96 DPI with 600 available, that is 600 −
                    // 185 − 24 = 391.
                    int fieldWidth = Math.Max(145, availableWidth - labelWidth - (int)(24f * dpi / 96f));
                    ComboBox combo = child as ComboBox;
                    if (combo != null && combo.FlatStyle == FlatStyle.Popup)
                    {
                        // The drop-down list is as wide as the field or as the widest item plus a
                        // scrollbar and 24 pixels, whichever is larger. An empty list measures as
                        // 0.
                        combo.DropDownWidth = Math.Max(fieldWidth,
                            combo.Items.Cast<object>()
                                .Select(item => TextRenderer.MeasureText(combo.GetItemText(item), combo.Font).Width)
                                .DefaultIfEmpty(0)
                                .Max()
                            + SystemInformation.VerticalScrollBarWidth + 24);
                    }
                    child.Margin = new Padding(0);
                    // An AutoSize or docked control keeps the size its layout gives it; WinForms
                    // ignores a width set on it. Setting it anyway makes Mono's layout size it back,
                    // which raises this handler again without end.
                    if (!child.AutoSize && child.Dock == DockStyle.None) child.Width = fieldWidth;
                    // The current height, or the preferred height when the control has no height
                    // yet, becomes the minimum, so later layout cannot shrink the control
                    // vertically.
                    child.MinimumSize = new Size(0, child.Height > 0 ? child.Height : child.PreferredSize.Height);
                }
                finally
                {
                    busy = false;
                }
            };

            container.SizeChanged += handler;
            container.Layout += (sender, args) => handler(null, EventArgs.Empty);
            child.FontChanged += handler;
            handler(null, EventArgs.Empty);
        }

        /// <summary>
        /// Ends review mode and clears the current entry. With IsPreviewVisible false,
        /// ProcessNextEntry returns immediately, and any open preview window is closed.
        /// </summary>
        private void ResetState()
        {
            IsFirstRun = true;
            IsPreviewVisible = false;
            CurrentLayout = null;
            if (previewForm != null && !previewForm.IsDisposed) previewForm.Close();
        }

        /// <summary>
        /// Saves two system variables, sets both to 0 and opens the drawing read-only. The finally
        /// block puts back the saved values even when Open throws.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Document OpenDocumentSilently(string path)
        {
            object firstValue = CadApplication.GetSystemVariable(Resources.LazyStrings.LoadString643());
            object secondValue = CadApplication.GetSystemVariable(Resources.LazyStrings.LoadString644());
            try
            {
                CadApplication.SetSystemVariable(Resources.LazyStrings.LoadString643(), 0);
                CadApplication.SetSystemVariable(Resources.LazyStrings.LoadString644(), 0);
                return CadApplication.DocumentManager.Open(path, true);
            }
            finally
            {
                CadApplication.SetSystemVariable(Resources.LazyStrings.LoadString643(), firstValue);
                CadApplication.SetSystemVariable(Resources.LazyStrings.LoadString644(), secondValue);
            }
        }

        /// <summary>
        /// Closes the document and throws away any unsaved changes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CloseDocument(Document document)
        {
            document.CloseAndDiscard();
        }

        /// <summary>
        /// Writes a header line followed by one display name per drawing, joined with the platform
        /// newline, through AtomicFileWriter. With no drawings, the file holds only the header.
        /// </summary>
        private static void ShowEntryReport(string path, IEnumerable<DrawingEntry> drawings)
        {
            List<string> lines = new List<string> { Resources.LazyStrings.LoadString645() };
            lines.AddRange(drawings.Select(entry => entry.taskSource.DisplayName));
            AtomicFileWriter.WriteAllText(path, string.Join(Environment.NewLine, lines));
        }

        /// <summary>
        /// Runs a preview of the text style fix with the preferred fonts, without applying it, and
        /// records its summary as a warning on the entry. An empty summary adds nothing.
        /// </summary>
        private void AddOutputWarning(Database database, DrawingEntry entry, BatchOutputOptions options)
        {
            AcadPlotTools.DrawingSummary summary = AcadPlotTools.TextStyleFixer.PreviewTextStyleFix(database, options.PreferredShxFont, options.PreferredBigFont);
            if (summary.Entries.Count == 0 && summary.WarningCount == 0 && summary.SkipCount == 0 && summary.FailureCount == 0) return;
            string warning = summary.BuildSummary(30);
            // The same summary text is stored only once per entry, so scanning again does not pile
            // up duplicates; the log line is written each time, though.
            if (!entry.taskSource.Warnings.Contains(warning)) entry.taskSource.Warnings.Add(warning);
            LogMessage(entry.taskSource.DisplayName + Resources.LazyStrings.LoadString646() + warning);
        }

        /// <summary>
        /// Starts a review run over every drawing, or only over drawings whose path matches target
        /// case-insensitively. When a run is already under way, it moves on with the next entry
        /// instead of starting over.
        /// </summary>
        private void StartBatch(DrawingEntry target = null)
        {
            if (isBusy || !ValidateAccess(Resources.LazyStrings.GetString17(), Resources.LazyStrings.LoadString647())) return;
            if (IsPreviewVisible)
            {
                ProcessNextEntry();
                return;
            }
            // Each path is listed once per matching entry. ProcessNextEntry later looks up the
            // entry from the path, so the queue holds only strings.
            ExcludedLayouts = entries
                .Where(entry => target == null || string.Equals(entry.taskSource.OriginalPath, target.taskSource.OriginalPath, StringComparison.OrdinalIgnoreCase))
                .Select(entry => entry.taskSource.OriginalPath)
                .ToList();
            if (ExcludedLayouts.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)this, Resources.LazyStrings.LoadString648(),
                    Resources.LazyStrings.LoadString649());
                return;
            }

            // Resets the run to position 0 and shows the first tab before the first drawing is
            // processed.
            IsFirstRun = false;
            SelectedPresetIndex = 0;
            IsPreviewVisible = true;
            CurrentLayout = null;
            tabs.SelectedIndex = 0;
            RefreshBatchGrid();
            RefreshSheetGrid();
            ProcessNextEntry();
        }

        /// <summary>
        /// Handles the drawing at SelectedPresetIndex in ExcludedLayouts. This method moves the
        /// index forward only when the user cancels after a failure, so the success path relies on
        /// other code to advance it.
        /// </summary>
        private void ProcessNextEntry()
        {
            if (!IsPreviewVisible || isBusy)
                return;
            // Once the index is past the end, the run finishes: review mode ends, the view
            // switches to the second tab and a completion message is shown.
            if (!(SelectedPresetIndex < ExcludedLayouts.Count))
            {
                IsPreviewVisible = false;
                CurrentLayout = null;
                RefreshViews();
                tabs.SelectedIndex = 1;
                System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)this, Resources.LazyStrings.LoadString650(),
                    Resources.LazyStrings.LoadString651());
                return;
            }

            try
            {
                string path = ExcludedLayouts[SelectedPresetIndex];
                DrawingEntry item = entries.FirstOrDefault(entry => string.Equals(entry.taskSource.OriginalPath, path, StringComparison.OrdinalIgnoreCase));
                if (item == null)
                    throw new InvalidOperationException(Resources.LazyStrings.LoadString652());
                CurrentLayout = item;
                PendingLayout = item;
                IsRunning = false;
                RefreshBatchGrid();
                RefreshSheetGrid();
                // Uses a document that is already open under the same name (compared
                // case-insensitively). Otherwise it opens the file for editing, since the second
                // argument false means not read-only.
                Document document = CadApplication.DocumentManager.Cast<Document>()
                    .FirstOrDefault(doc => string.Equals(doc.Name, path, StringComparison.OrdinalIgnoreCase))
                    ?? CadApplication.DocumentManager.Open(path, false);
                ActivateDocument(document);
                // A rescan is needed when a scan was deferred, when the entry was not read from an
                // open document, or when it is bound to a different document object from the one
                // now active.
                bool requiresRefresh =
                    item.taskSource.DeferredScan || !item.taskSource.ReadCurrentDocument || !ReferenceEquals(item.document, document);
                if (requiresRefresh)
                {
                    item.document = document;
                    item.taskSource.ReadCurrentDocument = true;
                    item.taskSource.SessionOnly = true;
                    item.taskSource.SessionId = sessionId;
                    // Keeps a copy of this drawing's old sheets before they are replaced, so their
                    // settings can be carried over to the freshly loaded sheets.
                    List<SheetEntry> previousSheets = sheets
                        .Where(sheet => string.Equals(sheet.drawing?.taskSource.OriginalPath, path, StringComparison.OrdinalIgnoreCase))
                        .ToList();
                    item.taskSource.Status = Resources.LazyStrings.LoadString653();
                    RefreshBatchGrid();
                    List<SheetEntry> loadedSheets = LoadSheets(item);
                    foreach (SheetEntry loaded in loadedSheets)
                    {
                        // Sheets are matched by sheet number through object.Equals, which also
                        // matches two null numbers. A loaded sheet with no match keeps its
                        // defaults.
                        SheetEntry previous = previousSheets.FirstOrDefault(sheet => Equals(GetSheetNumber(sheet), GetSheetNumber(loaded)));
                        if (previous == null) continue;
                        loaded.taskSheet = previous.taskSheet;
                        loaded.taskSheet.Selected = previous.taskSheet.Selected;
                        loaded.taskSheet.Printer = previous.taskSheet.Printer;
                        loaded.layout.SizingOverride = previous.layout.SizingOverride;
                        loaded.taskSheet.OutputOverride = previous.layout.SizingOverride;
                        loaded.layout.Category = previous.layout.Category;
                    }

                    // Every old sheet for this path is dropped before the new ones are added, so
                    // the path never appears in the sheet list twice.
                    sheets.RemoveAll(sheet => string.Equals(sheet.drawing?.taskSource.OriginalPath, path, StringComparison.OrdinalIgnoreCase));
                    sheets.AddRange(loadedSheets);
                    item.taskSource.DeferredScan = false;
                }

                CurrentLayout = item;
                item.taskSource.Status = Resources.LazyStrings.LoadString654();
                IsRunning = false;
                RefreshViews();
                SaveQuietly();
                ShowReview(document, item, true);
            }
            catch (Exception ex)
            {
                // On any failure the entry is marked and DeferredScan is set, so the next attempt
                // rescans the drawing completely.
                DrawingEntry failedEntry = entries.FirstOrDefault(MatchesCurrentPath);
                if (failedEntry != null)
                {
                    failedEntry.taskSource.Status = Resources.LazyStrings.LoadString655();
                    failedEntry.taskSource.DeferredScan = true;
                }
                RefreshBatchGrid();
                SaveQuietly();

                DialogResult result = System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)this,
                    ex.Message + Resources.LazyStrings.LoadString656(), Resources.LazyStrings.LoadString655(),
                    MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation);
                // Retry leaves the index unchanged and tries the same path again; Cancel marks the
                // entry and moves past it. A repeated failure asks the user again each time.
                if (result == DialogResult.Cancel)
                {
                    if (failedEntry != null)
                        failedEntry.taskSource.Status = Resources.LazyStrings.LoadString440();
                    SelectedPresetIndex++;
                    CurrentLayout = null;
                }
                // The next attempt is queued on the message loop instead of being called directly,
                // so it runs after this handler has finished rather than nesting inside it.
                BeginInvoke(new Action(ProcessNextEntry));
            }
        }

        /// <summary>
        /// Shows the review for the entry currently under review. Outside a run, it uses the
        /// selected sheet's drawing, or the last entry if no sheet is selected. It only uses a
        /// document that is already open and shows a message instead of opening one.
        /// </summary>
        private void OnRunCurrentClicked(object sender, EventArgs args)
        {
            DrawingEntry entry = IsPreviewVisible ? CurrentLayout : null;
            if (entry == null)
                entry = GetSelectedSheet()?.drawing ?? entries.LastOrDefault();
            if (entry == null) return;

            Document document = CadApplication.DocumentManager.Cast<Document>()
                .FirstOrDefault(doc => string.Equals(doc.Name, entry.taskSource.OriginalPath, StringComparison.OrdinalIgnoreCase));
            if (document == null)
            {
                System.Windows.Forms.MessageBox.Show((System.Windows.Forms.IWin32Window)this, Resources.LazyStrings.LoadString657(),
                    Resources.LazyStrings.LoadString658());
                return;
            }

            ActivateDocument(document);
            ShowReview(document, entry, true);
        }

        /// <summary>
        /// When selected entities belong to a different TargetDocument, the method briefly makes
        /// that document active and redraws. If entities are still selected after that, it throws,
        /// and the finally block restores the previously active document. ProcessNextEntry's catch
        /// then offers a retry.
        /// </summary>
        private void ActivateDocument(Document document)
        {
            if (SelectedEntities.Count > 0 && TargetDocument != null && !ReferenceEquals(TargetDocument, document))
            {
                Document activeDocument = CadApplication.DocumentManager.MdiActiveDocument;
                try
                {
                    if (CadApplication.DocumentManager.Cast<Document>().Any(IsActiveDocument))
                    {
                        CadApplication.DocumentManager.MdiActiveDocument = TargetDocument;
                        RedrawFrames(null, null);
                    }

                    if (SelectedEntities.Count > 0)
                        throw new InvalidOperationException(Resources.LazyStrings.LoadString659());
                }
                finally
                {
                    if (activeDocument != null)
                        CadApplication.DocumentManager.MdiActiveDocument = activeDocument;
                }
            }

            // The active document is changed only when it differs from the requested one, which
            // avoids a needless switch.
            if (!ReferenceEquals(CadApplication.DocumentManager.MdiActiveDocument, document))
                CadApplication.DocumentManager.MdiActiveDocument = document;
        }
    }
}
