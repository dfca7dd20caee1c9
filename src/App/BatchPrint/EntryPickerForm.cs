/*
 * Shows a list of drawing entries in a grid so the user can tick rows, choose a font name or font
 * file for each, and optionally open an entry through a caller-supplied callback. The constructor
 * builds all controls and fills one grid row per entry, tagging each row with its DrawingEntry.
 * The cell-click handler reads that tag to open an entry or pick a font. On OK the ticked rows are
 * checked and turned into BlockInfo items in Selections. After processing, ShowResult can switch
 * the same form into a read-only summary whose OK button only closes it.
 */
namespace App.BatchPrint
{
    internal sealed class EntryPickerForm : System.Windows.Forms.Form
    {
        private readonly System.Windows.Forms.DataGridView entryGrid;
        /// <summary>
        /// Optional callback that opens an entry and reports success; when it is null the
        /// open-button column is hidden and clicks on it do nothing.
        /// </summary>
        private readonly System.Func<global::AcadPlotTools.DrawingEntry, bool> openEntry;
        private readonly System.Windows.Forms.Label statusLabel;
        private readonly System.Windows.Forms.Button okButton;
        private readonly System.Windows.Forms.Button cancelButton;
        /// <summary>
        /// Set by ShowResult; once true, font-pick clicks are ignored and OK closes the dialog
        /// without building selections.
        /// </summary>
        private bool resultMode;

        /// <summary>
        /// Starts as an empty list and is replaced only when OnOkClick passes validation, so a
        /// cancelled dialog leaves it empty.
        /// </summary>
        public System.Collections.Generic.List<global::AcadPlotTools.BlockInfo> Selections { get; private set; } = new System.Collections.Generic.List<global::AcadPlotTools.BlockInfo>();

        public EntryPickerForm(global::AcadPlotTools.DrawingSummary summary, System.Func<global::AcadPlotTools.DrawingEntry, bool> openEntry = null)
        {
            // Holds the header labels and the two panels so the SizeChanged handlers can reach
            // them after the constructor returns.
            EntryPickerForm.LayoutContext layout = new EntryPickerForm.LayoutContext();
            layout.owner = this;
            this.openEntry = openEntry;
            this.Text = Resources.LazyStrings.LookupString1277();
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.MinimumSize = new System.Drawing.Size(900, 520);
            this.Size = new System.Drawing.Size(1080, 650);
            this.BackColor = ControlFactory.PageBackColor;
            this.Font = ControlFactory.CreateFont(9f, System.Drawing.FontStyle.Regular);
            this.AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            // Layout sizes are given at 96 DPI and scaled by the ratio of the actual DPI to 96 on
            // high-DPI displays.
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;

            System.Windows.Forms.TableLayoutPanel root = new System.Windows.Forms.TableLayoutPanel()
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new System.Windows.Forms.Padding(16, 14, 16, 12),
            };
            // Header row and button row size to their content, and the grid row takes all the
            // remaining height.
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            root.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));

            layout.labelPanel = new System.Windows.Forms.TableLayoutPanel()
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 3,
                Margin = new System.Windows.Forms.Padding(0, 0, 0, 10),
            };
            layout.labelPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            layout.titleLabel = ControlFactory.CreateLabel(Resources.LazyStrings.LookupString1278(), 14f, true, default(System.Nullable<System.Drawing.Color>));
            // The summary text embeds the number of entries, such as 12 for a summary with twelve
            // entries.
            layout.summaryLabel = ControlFactory.CreateLabel(Resources.LazyStrings.LookupString1279() + summary.Entries.Count.ToString() + Resources.LazyStrings.LookupString1280(), 9f, true, new System.Nullable<System.Drawing.Color>(ControlFactory.PrimaryColor));
            layout.hintLabel = ControlFactory.CreateLabel(Resources.LazyStrings.LookupString1281(), 9f, false, new System.Nullable<System.Drawing.Color>(ControlFactory.MutedText));
            foreach (System.Windows.Forms.Label label in new System.Windows.Forms.Label[] { layout.titleLabel, layout.summaryLabel, layout.hintLabel })
            {
                label.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
                label.Margin = new System.Windows.Forms.Padding(0, 0, 0, 5);
                layout.labelPanel.Controls.Add(label);
            }
            // The labels' wrap width follows the panel width whenever the panel is resized.
            layout.labelPanel.SizeChanged += new System.EventHandler(layout.OnLabelsSizeChanged);
            root.Controls.Add(layout.labelPanel, 0, 0);

            entryGrid = new System.Windows.Forms.DataGridView();
            ControlFactory.StyleGrid(entryGrid);
            entryGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            entryGrid.AllowUserToAddRows = false;
            entryGrid.AllowUserToDeleteRows = false;
            entryGrid.MultiSelect = false;
            entryGrid.RowHeadersVisible = false;
            entryGrid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            entryGrid.AllowUserToResizeRows = false;
            entryGrid.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            entryGrid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            entryGrid.AutoGenerateColumns = false;
            // Tick column; a ticked row is what OnOkClick turns into a selection, and its initial
            // value comes from the entry's IsComplete flag.
            entryGrid.Columns.Add(new System.Windows.Forms.DataGridViewCheckBoxColumn()
            {
                Name = Resources.LazyStrings.LookupString1282(),
                HeaderText = Resources.LazyStrings.LookupString1283(),
                FillWeight = 40F,
                MinimumWidth = 24,
                FalseValue = false,
                TrueValue = true
            });
            entryGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn()
            {
                Name = Resources.LazyStrings.LoadString706(),
                HeaderText = Resources.LazyStrings.LookupString1284(),
                FillWeight = 115F,
                MinimumWidth = 50,
                ReadOnly = true
            });
            entryGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn()
            {
                Name = Resources.LazyStrings.LookupString958(),
                HeaderText = Resources.LazyStrings.LookupString1285(),
                FillWeight = 135F,
                MinimumWidth = 50,
                ReadOnly = true
            });
            entryGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn()
            {
                Name = Resources.LazyStrings.LookupString1286(),
                HeaderText = Resources.LazyStrings.LookupString1287(),
                FillWeight = 135F,
                MinimumWidth = 50,
                ReadOnly = true
            });
            // The only column left editable: it holds a font name or font file path, filled either
            // by typing or by the pick button in the next column.
            entryGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn()
            {
                Name = Resources.LazyStrings.LookupString1288(),
                HeaderText = Resources.LazyStrings.LookupString1289(),
                FillWeight = 205F,
                MinimumWidth = 90
            });
            // Pick-button column; because UseColumnTextForButtonValue is false, each row's button
            // caption is the cell value set when the row is added.
            entryGrid.Columns.Add(new System.Windows.Forms.DataGridViewButtonColumn()
            {
                Name = Resources.LazyStrings.LookupString1290(),
                HeaderText = Resources.LazyStrings.LookupString1291(),
                FillWeight = 85F,
                MinimumWidth = 50,
                ReadOnly = true,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                UseColumnTextForButtonValue = false
            });
            // Open-button column; every row shows the same column text, and the column is shown
            // only when an open callback was supplied.
            entryGrid.Columns.Add(new System.Windows.Forms.DataGridViewButtonColumn()
            {
                Name = Resources.LazyStrings.LookupString1292(),
                HeaderText = Resources.LazyStrings.LookupString1293(),
                FillWeight = 85F,
                MinimumWidth = 50,
                ReadOnly = true,
                FlatStyle = System.Windows.Forms.FlatStyle.Flat,
                Text = Resources.LazyStrings.LookupString1294(),
                UseColumnTextForButtonValue = true,
                Visible = this.openEntry != null
            });
            entryGrid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn()
            {
                Name = Resources.LazyStrings.LookupString1295(),
                HeaderText = Resources.LazyStrings.LookupString1296(),
                FillWeight = 65F,
                MinimumWidth = 40,
                ReadOnly = true
            });

            foreach (global::AcadPlotTools.DrawingEntry entry in summary.Entries)
            {
                // The plotter value is pre-filled only for complete entries whose Plotter differs
                // from a reserved resource value. Otherwise a resource default is used.
                string fontValue = entry.IsComplete && entry.Plotter != Resources.LazyStrings.LookupString1297() ? entry.Plotter : Resources.LazyStrings.GetString42();
                // Values are positional and must follow the column order: tick, file name, layout,
                // device (with a suffix when the entry has a sheet note), font, pick caption, open
                // button (null so the column text shows), quantity.
                int rowIndex = entryGrid.Rows.Add(entry.IsComplete, entry.FileName, entry.Layout, entry.Device + (entry.HasSheetNote ? Resources.LazyStrings.LookupString1298() : Resources.LazyStrings.GetString42()), fontValue,
                    entry.IsBlocked ? Resources.LazyStrings.LookupString1301() : NeedsFontFile(entry) ? Resources.LazyStrings.LookupString1300() : Resources.LazyStrings.LookupString1299(), null, entry.Quantity);
                // The row keeps its entry in Tag; the click and OK handlers read it back from
                // there.
                entryGrid.Rows[rowIndex].Tag = entry;
                if (entry.IsBlocked)
                    entryGrid.Rows[rowIndex].Cells[Resources.LazyStrings.LookupString1288()].ReadOnly = true;
                if (entry.HasSheetNote)
                    entryGrid.Rows[rowIndex].DefaultCellStyle.ForeColor = System.Drawing.Color.FromArgb(180, 76, 45);
            }
            entryGrid.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.OnGridCellContentClick);
            root.Controls.Add(entryGrid, 0, 1);

            layout.buttonPanel = new System.Windows.Forms.TableLayoutPanel()
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new System.Windows.Forms.Padding(0, 8, 0, 0),
            };
            layout.buttonPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            statusLabel = ControlFactory.CreateLabel(Resources.LazyStrings.LookupString1302(), 8.5f, false, new System.Nullable<System.Drawing.Color>(ControlFactory.MutedText));
            statusLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            statusLabel.Margin = new System.Windows.Forms.Padding(0, 0, 0, 8);

            cancelButton = ControlFactory.CreateButton(Resources.LazyStrings.LookupString900(), false, 100);
            cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            okButton = ControlFactory.CreateButton(Resources.LazyStrings.LookupString1303(), true, 130);
            okButton.Click += new System.EventHandler(this.OnOkClick);

            System.Windows.Forms.FlowLayoutPanel buttonFlow = new System.Windows.Forms.FlowLayoutPanel()
            {
                Dock = System.Windows.Forms.DockStyle.Top,
                AutoSize = true,
                FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft,
                WrapContents = true,
                Margin = System.Windows.Forms.Padding.Empty
            };
            foreach (System.Windows.Forms.Button button in new System.Windows.Forms.Button[] { okButton, cancelButton })
            {
                button.AutoSize = true;
                button.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
                button.Padding = new System.Windows.Forms.Padding(12, 6, 12, 6);
                button.Margin = new System.Windows.Forms.Padding(8, 0, 0, 0);
                buttonFlow.Controls.Add(button);
            }
            layout.buttonPanel.Controls.Add(statusLabel, 0, 0);
            layout.buttonPanel.Controls.Add(buttonFlow, 0, 1);
            layout.buttonPanel.SizeChanged += new System.EventHandler(layout.OnButtonsSizeChanged);
            root.Controls.Add(layout.buttonPanel, 0, 2);
            this.Controls.Add(root);
            // Rows and header heights are recomputed whenever the grid font changes, including
            // inherited font changes from DPI scaling.
            entryGrid.FontChanged += new System.EventHandler(this.OnGridFontChanged);
            this.UpdateGridMetrics();
            // Enter triggers OnOkClick, while Esc or Cancel closes with DialogResult.Cancel and
            // never runs the OK validation.
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        /// <summary>
        /// Sizes headers and rows from the grid font. For example, a font Height of 15 gives a
        /// header of max(40, 42) = 42 and rows of max(32, 29) = 32.
        /// </summary>
        private void UpdateGridMetrics()
        {
            entryGrid.DefaultCellStyle.Font = entryGrid.Font;
            // A bold header font is created only when the sizes differ, so repeated calls at the
            // same size keep the existing header font.
            if (entryGrid.ColumnHeadersDefaultCellStyle.Font.Size != entryGrid.Font.Size)
                entryGrid.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font(entryGrid.Font, System.Drawing.FontStyle.Bold);
            entryGrid.ColumnHeadersHeight = System.Math.Max(40, entryGrid.Font.Height * 2 + 12);
            int rowHeight = System.Math.Max(32, entryGrid.Font.Height + 14);
            entryGrid.RowTemplate.Height = rowHeight;
            // RowTemplate affects only rows added later, so rows that already exist are resized
            // one by one.
            foreach (System.Windows.Forms.DataGridViewRow row in entryGrid.Rows)
                row.Height = rowHeight;
        }

        /// <summary>
        /// Handles button and checkbox clicks in the grid, dispatching on the clicked column's
        /// Name.
        /// </summary>
        private void OnGridCellContentClick(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
        {
            // Header clicks arrive with RowIndex -1 and are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            System.Windows.Forms.DataGridViewRow row = entryGrid.Rows[e.RowIndex];
            global::AcadPlotTools.DrawingEntry entry = row.Tag as global::AcadPlotTools.DrawingEntry;
            if (entry == null)
                return;
            string columnName = entryGrid.Columns[e.ColumnIndex].Name;
            // Open button. The form is minimized while the callback runs and is shown in the
            // taskbar so it can still be restored.
            if (columnName == Resources.LazyStrings.LookupString1292())
            {
                if (openEntry == null) return;
                ShowInTaskbar = true;
                WindowState = System.Windows.Forms.FormWindowState.Minimized;
                bool opened = false;
                // An exception from the callback is treated as a failed open.
                try { opened = openEntry(entry); } catch { opened = false; }
                // On success the form stays minimized with a status message; on failure it is
                // restored and brought to the front.
                if (opened)
                    statusLabel.Text = Resources.LazyStrings.LookupString1304() + entry.FileName + Resources.LazyStrings.LookupString1305();
                else { WindowState = System.Windows.Forms.FormWindowState.Normal; Activate(); }
            }
            else if (columnName == Resources.LazyStrings.LookupString1290())
            {
                // Picking is disabled after ShowResult and for blocked entries.
                if (resultMode) return;
                if (entry.IsBlocked) return;
                // Entries that NeedsFontFile flags get a file browser; all others get the system
                // font picker.
                if (NeedsFontFile(entry))
                {
                    using (System.Windows.Forms.OpenFileDialog fileDialog = new System.Windows.Forms.OpenFileDialog()
                    {
                        Title = Resources.LazyStrings.LookupString1306(),
                        Multiselect = false,
                        CheckFileExists = true
                    })
                    {
                        // The dialog starts in the folder of the current cell value when that
                        // value is an existing absolute file path, otherwise in the font store
                        // folder if it exists.
                        string currentPath = System.Convert.ToString(row.Cells[Resources.LazyStrings.LookupString1288()].Value)?.Trim();
                        if (!string.IsNullOrWhiteSpace(currentPath) && System.IO.Path.IsPathRooted(currentPath) && System.IO.File.Exists(currentPath))
                            fileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(currentPath);
                        else if (System.IO.Directory.Exists(global::AcadPlotTools.TextStyleFixer.GetFontStoreFolder()))
                            fileDialog.InitialDirectory = global::AcadPlotTools.TextStyleFixer.GetFontStoreFolder();
                        // Cancelling either dialog returns before the row is changed or ticked.
                        if (fileDialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
                            return;
                        row.Cells[Resources.LazyStrings.LookupString1288()].Value = fileDialog.FileName;
                    }
                }
                else
                {
                    using (System.Windows.Forms.FontDialog fontDialog = new System.Windows.Forms.FontDialog()
                    {
                        ShowApply = false,
                        ShowColor = false,
                        ShowEffects = false,
                        FontMustExist = true
                    })
                    {
                        if (fontDialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
                            return;
                        // Only the font family name is stored; size and style from the dialog are
                        // discarded.
                        row.Cells[Resources.LazyStrings.LookupString1288()].Value = fontDialog.Font.Name;
                    }
                }
                // A successful pick ticks the row so it is included on OK, and moves the grid's
                // current cell to the updated value.
                row.Cells[Resources.LazyStrings.LookupString1282()].Value = true;
                entryGrid.CurrentCell = row.Cells[Resources.LazyStrings.LookupString1288()];
            }
        }

        /// <summary>
        /// Switches the dialog to a read-only view that only confirms the result.
        /// </summary>
        public void ShowResult(int first, int second)
        {
            // Along with hiding the cancel button and relabelling OK, this flag makes OnOkClick
            // close the dialog directly.
            resultMode = true;
            // Resets DialogResult so the form does not close with an earlier value; the OK button
            // then sets OK to close it.
            DialogResult = System.Windows.Forms.DialogResult.None;
            Text = Resources.LazyStrings.LookupString1307();
            // Tick and pick columns are hidden and the font column locked, so the grid can no
            // longer be edited.
            entryGrid.Columns[Resources.LazyStrings.LookupString1282()].Visible = false;
            entryGrid.Columns[Resources.LazyStrings.LookupString1290()].Visible = false;
            entryGrid.Columns[Resources.LazyStrings.LookupString1288()].ReadOnly = true;
            cancelButton.Visible = false;
            okButton.Text = Resources.LazyStrings.LookupString1308();
            // The two counts are placed into a resource format string for the status line.
            statusLabel.Text = string.Format(Resources.LazyStrings.LookupString1309(), first, second);
            WindowState = System.Windows.Forms.FormWindowState.Normal;
        }

        /// <summary>
        /// Decides whether an entry's font must be a file path rather than an installed font name.
        /// Null and blocked entries never need one, and entries with a sheet note always do.
        /// Otherwise a layout ending with a resource suffix, or a device containing either of two
        /// resource substrings (case-insensitive), requires a file.
        /// </summary>
        private static bool NeedsFontFile(global::AcadPlotTools.DrawingEntry entry)
        {
            if (entry == null)
                return false;
            if (entry.IsBlocked) return false;
            if (entry.HasSheetNote) return true;
            if (!string.IsNullOrWhiteSpace(entry.Layout) && entry.Layout.EndsWith(Resources.LazyStrings.LookupString1310(), System.StringComparison.OrdinalIgnoreCase))
                return true;
            return !string.IsNullOrWhiteSpace(entry.Device) &&
                (entry.Device.IndexOf(Resources.LazyStrings.LookupString1311(), System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                 entry.Device.IndexOf(Resources.LazyStrings.LookupString1312(), System.StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Validates the ticked rows and publishes them. Any ticked, non-blocked row with an empty
        /// font cell aborts with a message and leaves Selections unchanged.
        /// </summary>
        private void OnOkClick(object sender, System.EventArgs e)
        {
            if (resultMode)
            {
                DialogResult = System.Windows.Forms.DialogResult.OK;
                return;
            }

            // Commits a pending cell edit, such as a checkbox just clicked or text still being
            // typed, so cell values read below are current.
            entryGrid.EndEdit();
            System.Collections.Generic.List<global::AcadPlotTools.BlockInfo> selections = new System.Collections.Generic.List<global::AcadPlotTools.BlockInfo>();
            foreach (System.Windows.Forms.DataGridViewRow row in entryGrid.Rows)
            {
                // A null checkbox value counts as unticked.
                if (!System.Convert.ToBoolean(row.Cells[Resources.LazyStrings.LookupString1282()].Value ?? false))
                    continue;
                global::AcadPlotTools.DrawingEntry entry = row.Tag as global::AcadPlotTools.DrawingEntry;
                string fontValue = System.Convert.ToString(row.Cells[Resources.LazyStrings.LookupString1288()].Value)?.Trim();
                // Blocked rows may have an empty font; for all other ticked rows it is required.
                if (string.IsNullOrWhiteSpace(fontValue) && !(entry?.IsBlocked ?? false))
                {
                    System.Windows.Forms.MessageBox.Show(
                        Resources.LazyStrings.LookupString1313(),
                        Resources.LazyStrings.GetString226(),
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Asterisk);
                    return;
                }
                // Key and Value come from the file-name and layout cells. IsEnabled is true for
                // blocked entries or devices containing the second device substring used in
                // NeedsFontFile.
                selections.Add(new global::AcadPlotTools.BlockInfo
                {
                    Key = System.Convert.ToString(row.Cells[Resources.LazyStrings.LoadString706()].Value),
                    Value = System.Convert.ToString(row.Cells[Resources.LazyStrings.LookupString958()].Value),
                    Description = fontValue,
                    IsEnabled = entry != null && (entry.IsBlocked || entry.Device.IndexOf(Resources.LazyStrings.LookupString1312(), System.StringComparison.OrdinalIgnoreCase) >= 0),
                    IsLocked = entry?.IsBlocked ?? false
                });
            }
            // With nothing ticked the dialog stays open after a message.
            if (selections.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    Resources.LazyStrings.LookupString1314(),
                    Resources.LazyStrings.GetString226(),
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }
            // Selections is assigned before DialogResult, which closes the modal form, so callers
            // reading it afterwards see the new list.
            Selections = selections;
            DialogResult = System.Windows.Forms.DialogResult.OK;
        }

        private void OnGridFontChanged(object sender, System.EventArgs e) => UpdateGridMetrics();

        /// <summary>
        /// Carries state that the constructor's resize handlers need, with owner giving access to
        /// the outer form's status label.
        /// </summary>
        private sealed class LayoutContext
        {
            public System.Windows.Forms.Label titleLabel;
            public System.Windows.Forms.Label summaryLabel;
            public System.Windows.Forms.Label hintLabel;

            public System.Windows.Forms.TableLayoutPanel labelPanel;

            public System.Windows.Forms.TableLayoutPanel buttonPanel;

            public EntryPickerForm owner;

            public LayoutContext()
            {
            }

            /// <summary>
            /// Sets each label's maximum width to the panel width (at least 100). A height of 0
            /// leaves the height free, so auto-sized labels wrap instead of widening the panel.
            /// </summary>
            internal void OnLabelsSizeChanged(object sender, System.EventArgs e)
            {
                foreach (System.Windows.Forms.Label label in new System.Windows.Forms.Label[] { titleLabel, summaryLabel, hintLabel })
                    label.MaximumSize = new System.Drawing.Size(System.Math.Max(100, labelPanel.ClientSize.Width), 0);
            }

            /// <summary>
            /// Same wrapping rule for the status label, based on the button panel width.
            /// </summary>
            internal void OnButtonsSizeChanged(object sender, System.EventArgs e) =>
                owner.statusLabel.MaximumSize = new System.Drawing.Size(System.Math.Max(100, buttonPanel.ClientSize.Width), 0);
        }
    }
}
