/*
 * Drives the sheet grid and the batch (job) grid of the batch print form. All sheets of every
 * drawing sit in the shared `sheets` list, each tagged with its `drawing`. The views show only the
 * sheets of the "active batch" chosen by GetActiveBatch. Reorderings write back through
 * ReplaceSheets into the slots that batch already holds, so other batches keep their positions.
 * Edit handlers change SheetEntry fields, then call RefreshViews and SaveQuietly. The `isLoading`
 * flag is raised while grids and detail controls are refilled, so the change events this triggers
 * are ignored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
#pragma warning disable 618

namespace App.BatchPrint {
    public partial class BatchPrintForm : System.Windows.Forms.Form {

        /// <summary>
        /// Picks the batch in priority order: the current layout while the preview is visible, then
        /// PendingLayout if it is still in `entries`, then the last entry for which ContainsPage is
        /// true. Returns null when none applies.
        /// </summary>
        DrawingEntry GetActiveBatch() {
            if (IsPreviewVisible) return CurrentLayout;
            if (PendingLayout != null && entries.Contains(PendingLayout)) return PendingLayout;
            return entries.LastOrDefault(ContainsPage);
        }

        /// <summary>
        /// Keeps the relative order the sheets have in the shared list. Returns a fresh empty list,
        /// never null, when there is no active batch.
        /// </summary>
        List<SheetEntry> GetSheetsForActiveBatch() {
            DrawingEntry activeBatch = GetActiveBatch();
            return activeBatch == null ? new List<SheetEntry>() : sheets.Where(delegate(SheetEntry sheet) { return sheet.drawing == activeBatch; }).ToList();
        }

        /// <summary>
        /// Gives the 1-based position of the sheet among the sheets of its own drawing, in
        /// shared-list order. For example, the third sheet of its drawing gets 3. A sheet that is
        /// not in the list gets 0, because IndexOf returns -1.
        /// </summary>
        int GetSheetNumber(SheetEntry target) {
            List<SheetEntry> batchSheets = sheets.Where(delegate(SheetEntry sheet) { return sheet.drawing == target.drawing; }).ToList();
            int num = batchSheets.IndexOf(target);
            return num + 1;
        }

        /// <summary>
        /// Overwrites, in order, each slot of the shared list that belongs to the active batch. For
        /// example, with sheets [A1,B1,A2,B2], active batch A and ordered [A2,A1], the result is
        /// [A2,B1,A1,B2]. `ordered` must hold at least as many items as the batch has slots and
        /// should be built for the same active batch; any extra items are ignored.
        /// </summary>
        void ReplaceSheets(IList<SheetEntry> ordered) {
            DrawingEntry activeBatch = GetActiveBatch();
            int num = 0;
            for (int i = 0; i < sheets.Count; i++) {
                if (sheets[i].drawing == activeBatch) {
                    sheets[i] = ordered[num];
                    num++;
                }
            }
            isDirty = true;
        }

        /// <summary>
        /// Reads the SheetEntry stored in each selected row's Tag and skips rows without one. When
        /// no row is selected, it falls back to the single sheet from GetSelectedSheet, if there is
        /// one.
        /// </summary>
        List<SheetEntry> GetSelectedSheets() {
            if (sheetGrid == null) return new List<SheetEntry>();
            List<SheetEntry> list = sheetGrid.SelectedRows.Cast<DataGridViewRow>().Select(delegate(DataGridViewRow dataGridViewRow) { return dataGridViewRow.Tag as SheetEntry; }).Where(delegate(SheetEntry sheet) { return sheet != null; }).ToList();
            if (list.Count == 0 && GetSelectedSheet() != null) list.Add(GetSelectedSheet());
            return list;
        }

        // ─── Core update ─────────────────────────────────────────────────────
        void RefreshViews() {
            // Does nothing outside single-tab mode or while loading. A SelectedLayout whose entry
            // has been removed is dropped, together with the active document, before both grids
            // are rebuilt.
            if (!IsSingleTabMode || isLoading) return;
            if (SelectedLayout != null && !entries.Contains(SelectedLayout)) { SelectedLayout = null; activeDocument = null; }
            isDirty = true;
            RefreshSheetGrid();
            RefreshBatchGrid();
        }

        /// <summary>
        /// Rebuilds all rows of the active batch. The selected sheet IDs and the current sheet ID
        /// are captured first, because Rows.Clear discards the selection. They are restored
        /// afterwards by matching SheetId.
        /// </summary>
        void RefreshSheetGrid() {
            if (sheetGrid == null || isLoading) return;
            HashSet<string> collection = EnumerableExtensions.ToHashSet(GetSelectedSheets().Select(delegate(SheetEntry selected) { return selected.taskSheet.SheetId; }));
            string activeSheetId = GetSelectedSheet()?.taskSheet.SheetId;
            // Set so that selection and cell events raised while rows are added are ignored. The
            // finally block clears it even if filling fails.
            isLoading = true;
            try {
                sheetGrid.Rows.Clear();
                CadBatchPrint.Core.BatchOutputOptions options = BuildBatchOptions();
                List<SheetEntry> list = GetSheetsForActiveBatch();
                foreach (SheetEntry sheet in list) {
                    // While a run is in progress, only sheets with an open review issue are
                    // listed.
                    if (IsRunning && !HasReviewIssue(sheet)) continue;
                    string display = Resources.LazyStrings.LookupString1133();
                    string text = Resources.LazyStrings.LookupString1134();
                    try {
                        if (options != null) {
                            // Resolves the effective page for the sheet under the current options
                            // and plot style. If this fails, the paper cell shows the exception
                            // message and the scale cell keeps its default text.
                            SheetLayout xPageTransform = options.ResolveFor(sheet.layout, GetSelectedPlotStyle(), true);
                            // When the resolved standard size equals the special paper name, which
                            // the paper list below leaves out, the cell shows a prefixed
                            // FormatSize instead of a standard name.
                            display = xPageTransform.FindStandardSize == Resources.LazyStrings.LookupString1135() ? Resources.LazyStrings.LookupString1136() + xPageTransform.FormatSize : xPageTransform.FindStandardSize;
                            text = Resources.LazyStrings.LoadString684() + xPageTransform.Scale.ToString(Resources.LazyStrings.LookupString1137(), System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                    catch (Exception ex) { display = Resources.LazyStrings.LookupString1138() + ex.Message; }
                    int rowIndex = sheetGrid.Rows.Add();
                    DataGridViewRow dataGridViewRow = sheetGrid.Rows[rowIndex];
                    dataGridViewRow.Tag = sheet;
                    dataGridViewRow.Cells[Resources.LazyStrings.LoadString641()].Value = sheet.taskSheet.Selected;
                    dataGridViewRow.Cells[Resources.LazyStrings.LoadString699()].Value = sheet.layout.Status;
                    dataGridViewRow.Cells[Resources.LazyStrings.LoadString701()].Value = GetSheetNumber(sheet);
                    // The scale cell gets the default label plus a fixed list of scale labels. The
                    // sheet's own current value is added by FillComboCell if it is not already
                    // listed.
                    FillComboCell(dataGridViewRow, Resources.LazyStrings.LoadString702(), text, new[]{Resources.LazyStrings.LookupString1134(),Resources.LazyStrings.GetString152(),Resources.LazyStrings.GetString153(),Resources.LazyStrings.GetString154(),Resources.LazyStrings.GetString155(),Resources.LazyStrings.GetString156(),Resources.LazyStrings.GetString157(),Resources.LazyStrings.GetString159(),Resources.LazyStrings.GetString160(),Resources.LazyStrings.GetString161(),Resources.LazyStrings.GetString162(),Resources.LazyStrings.GetString163(),Resources.LazyStrings.GetString164(),Resources.LazyStrings.GetString165(),Resources.LazyStrings.GetString166()});
                    // The paper list is the default label followed by every known paper name
                    // except the special one.
                    string[] options2 = new[]{Resources.LazyStrings.LookupString1134()}.Concat(global::AcadPlotTools.PaperSizeHelper.PaperNames.Where(delegate(string name) { return name != Resources.LazyStrings.LookupString1135(); })).ToArray();
                    FillComboCell(dataGridViewRow, Resources.LazyStrings.LoadString704(), display, options2);
                    // Uses the default label when the sheet has no Category. The choices are the
                    // default label followed by the items of PlotStyleCombo.
                    FillComboCell(dataGridViewRow, Resources.LazyStrings.LoadString706(), string.IsNullOrWhiteSpace(sheet.layout.Category) ? Resources.LazyStrings.LoadString739() : sheet.layout.Category, new[]{Resources.LazyStrings.LoadString739()}.Concat(PlotStyleCombo.Items.Cast<object>().Select(Convert.ToString)).ToArray());
                    // Uses the default label when the sheet's Printer is blank. The choices are
                    // that label followed by the items of PaperSizeCombo.
                    FillComboCell(dataGridViewRow, Resources.LazyStrings.LoadString707(), string.IsNullOrWhiteSpace(sheet.taskSheet.Printer) ? Resources.LazyStrings.LoadString741() : sheet.taskSheet.Printer, new[]{Resources.LazyStrings.LoadString741()}.Concat(PaperSizeCombo.Items.Cast<object>().Select(Convert.ToString)).ToArray());
                    dataGridViewRow.Cells[Resources.LazyStrings.LoadString708()].Value = GetStatusText(sheet);
                    // The tooltip shows the resolved format size. If resolving throws, including
                    // when `options` is null, the tooltip is simply left unset.
                    try { dataGridViewRow.Cells[Resources.LazyStrings.LoadString704()].ToolTipText = options.ResolveFor(sheet.layout, GetSelectedPlotStyle(), true).FormatSize; } catch { }
                    dataGridViewRow.Cells[Resources.LazyStrings.LoadString699()].ToolTipText = sheet.layout.StatusText + Resources.LazyStrings.GetString27() + sheet.drawing.DisplayPath();
                    dataGridViewRow.Cells[Resources.LazyStrings.LoadString708()].ToolTipText = sheet.taskSheet.LastError + Resources.LazyStrings.GetString27() + sheet.taskSheet.ReviewIssue;
                    // Rows with an open review issue get a brown-amber status text, which matches
                    // how GetStatusText reports them.
                    if (HasReviewIssue(sheet)) dataGridViewRow.Cells[Resources.LazyStrings.LoadString708()].Style.ForeColor = Color.FromArgb(140, 86, 8);
                    // Reselects only rows whose SheetId was selected before the rebuild. Setting
                    // CurrentCell below keeps the keyboard focus on the previously current sheet.
                    dataGridViewRow.Selected = collection.Contains(sheet.taskSheet.SheetId);
                    if (sheet.taskSheet.SheetId == activeSheetId) sheetGrid.CurrentCell = dataGridViewRow.Cells[Resources.LazyStrings.LoadString699()];
                }
                // If no earlier selection survived, the first row is selected so the detail panel
                // has a sheet to show.
                if (sheetGrid.SelectedRows.Count == 0 && sheetGrid.Rows.Count > 0) sheetGrid.Rows[0].Selected = true;
                InfoLabel2.Text = GetActiveBatch() == null ? Resources.LazyStrings.LookupString1139() : GetActiveBatch().taskSource.DisplayName + Resources.LazyStrings.GetString286() + list.Count.ToString() + Resources.LazyStrings.LookupString930();
                // The button caption carries the count of listed sheets that still have a review
                // issue.
                CancelButton.Text = Resources.LazyStrings.LookupString1140() + list.Count(HasReviewIssue).ToString();
            }
            finally { isLoading = false; }
            // Called only after `isLoading` is cleared, because RefreshSelectionDetails returns
            // early while the flag is set.
            RefreshSelectionDetails();
            RefreshSummary();
        }

        /// <summary>
        /// An issue counts only while the sheet is not yet reviewed and the issue text is not
        /// blank. MarkReviewed therefore hides it without erasing the text.
        /// </summary>
        static bool HasReviewIssue(SheetEntry sheet) {
            return !sheet.taskSheet.Reviewed && !string.IsNullOrWhiteSpace(sheet.taskSheet.ReviewIssue);
        }

        /// <summary>
        /// Precedence: a submission state comes first, then one of four explicit task statuses
        /// shown as-is, then an open review issue, then the reviewed state, and otherwise a default
        /// label.
        /// </summary>
        static string GetStatusText(SheetEntry sheet) {
            if (global::AcadPlotTools.SheetSubmission.IsAwaitingOrSubmitted(sheet.taskSheet)) return sheet.taskSheet.Status == Resources.LazyStrings.LoadString439() ? Resources.LazyStrings.LookupString1142() : Resources.LazyStrings.LookupString1141();
            if (sheet.taskSheet.Status == Resources.LazyStrings.LoadString439() || sheet.taskSheet.Status == Resources.LazyStrings.LookupString1143() || sheet.taskSheet.Status == Resources.LazyStrings.LookupString1144() || sheet.taskSheet.Status == Resources.LazyStrings.LookupString1145()) return sheet.taskSheet.Status;
            if (HasReviewIssue(sheet)) return Resources.LazyStrings.LookupString1146();
            if (sheet.taskSheet.Reviewed) return Resources.LazyStrings.LookupString940();
            return Resources.LazyStrings.LookupString1147();
        }

        /// <summary>
        /// Summarises the active batch: how many sheets are ticked for output, how many have review
        /// issues, the selected printer and the output target. It also sets the OK button's state
        /// from the same counts.
        /// </summary>
        void RefreshSummary() {
            if (statusLabel == null) return;
            List<SheetEntry> visibleSheets = GetSheetsForActiveBatch();
            int num = visibleSheets.Count(delegate(SheetEntry sheet) { return sheet.taskSheet.Selected; });
            int num2 = visibleSheets.Count(delegate(SheetEntry sheet) { return HasReviewIssue(sheet); });
            statusLabel.Text = (GetActiveBatch()?.taskSource.DisplayName ?? Resources.LazyStrings.LookupString1148()) + Resources.LazyStrings.LookupString1149() + num.ToString() + Resources.LazyStrings.LookupString1150() + (num2 > 0 ? Resources.LazyStrings.GetString286() + num2.ToString() + Resources.LazyStrings.LookupString1151() : Resources.LazyStrings.GetString42()) + Resources.LazyStrings.GetString27() + (this.GetSelectedPrinter() ?? Resources.LazyStrings.LookupString1152()) + Resources.LazyStrings.GetString286() + (OutputFolderCheck.Checked ? Resources.LazyStrings.LoadString801() : OutputDirectoryBox.Text);
            // OK is usable only when at least one listed sheet is ticked and no operation is busy.
            OkButton.Enabled = num > 0 && !isBusy;
            // With nothing ticked, or when every ticked sheet passes IsPageValid and the selected
            // printer passes ContainsFilterText, the first caption is used. Otherwise the
            // alternative caption is shown.
            OkButton.Text = num == 0 ? Resources.LazyStrings.LoadString665() : visibleSheets.Where(delegate(SheetEntry sheet) { return sheet.taskSheet.Selected; }).All(delegate(SheetEntry sheet) { return IsPageValid(sheet); }) && ContainsFilterText(this.GetSelectedPrinter()) ? Resources.LazyStrings.LoadString665() : Resources.LazyStrings.LoadString847();
            toolTip.SetToolTip(OkButton, num == 0 ? Resources.LazyStrings.LookupString1154() : Resources.LazyStrings.LookupString1153());
        }

        /// <summary>
        /// Fills the detail panel from the first selected sheet. Multi-selection only changes the
        /// header text and disables the single-sheet text fields. The whole refill runs under
        /// `isLoading`, so the control change handlers do not write the values back.
        /// </summary>
        void RefreshSelectionDetails() {
            if (isLoading || InfoLabel3 == null) return;
            List<SheetEntry> list = GetSelectedSheets();
            SheetEntry sheet = list.FirstOrDefault();
            isLoading = true;
            try {
                InfoLabel3.Text = sheet == null ? Resources.LazyStrings.LookupString1157() : (list.Count > 1 ? Resources.LazyStrings.LookupString1156() + list.Count.ToString() + Resources.LazyStrings.LookupString930() : Resources.LazyStrings.LookupString1155() + (sheet.layout.Status ?? Resources.LazyStrings.GetString93()));
                CustomWidthBox.Enabled = CustomHeightBox.Enabled = CustomNameBox.Enabled = list.Count == 1;
                CustomWidthBox.Text = (sheet != null ? sheet.layout.Status : null) ?? Resources.LazyStrings.GetString42();
                CustomHeightBox.Text = (sheet != null ? sheet.layout.StatusText : null) ?? Resources.LazyStrings.GetString42();
                CustomNameBox.Text = (sheet != null ? sheet.layout.Tag : null) ?? Resources.LazyStrings.GetString42();
                CadBatchPrint.Core.SheetSizingOverride sizeOverride = sheet != null ? sheet.layout.SizingOverride : null;
                // Maps the override to the mode combo: no override gives 0, fixed scale gives 1,
                // fixed paper gives 2, and any other mode falls back to 0.
                PaperKindCombo.SelectedIndex = sizeOverride == null ? 0 : sizeOverride.Mode == CadBatchPrint.Core.SheetSizingOverrideMode.FixedScale ? 1 : sizeOverride.Mode == CadBatchPrint.Core.SheetSizingOverrideMode.FixedPaper ? 2 : 0;
                // Clamping keeps an out-of-range denominator from making the NumericUpDown throw
                // when Value is assigned.
                if (sizeOverride != null && sizeOverride.Mode == CadBatchPrint.Core.SheetSizingOverrideMode.FixedScale) WidthUpDown.Value = ClampDecimal((decimal)sizeOverride.ScaleDenominator, WidthUpDown.Minimum, WidthUpDown.Maximum);
                if (sizeOverride != null && sizeOverride.Mode == CadBatchPrint.Core.SheetSizingOverrideMode.FixedPaper) {
                    string text = Resources.LazyStrings.LookupString1135();
                    // Looks for a paper name that reproduces the stored override, trying the
                    // combo's current text first and then each known paper. Names that
                    // ResolvePaper rejects with ArgumentException are skipped. If nothing matches,
                    // the special paper name is selected and the custom size boxes below carry the
                    // stored millimetres.
                    foreach (string text2 in new[] { UnitsCombo.Text }.Concat(global::AcadPlotTools.PaperSizeHelper.PaperNames.Where(delegate(string name) { return name != Resources.LazyStrings.LookupString1135(); }))) {
                        try {
                            if (global::AcadPlotTools.PaperSizeHelper.SamePaper(sizeOverride, global::AcadPlotTools.PaperSizeHelper.ResolvePaper(text2, sheet.layout.Width, sheet.layout.Height, (double)HeightUpDown.Value, (double)ScaleUpDown.Value))) { text = text2; break; }
                        }
                        catch (ArgumentException) { }
                    }
                    UnitsCombo.SelectedItem = text;
                    HeightUpDown.Value = ClampDecimal((decimal)sizeOverride.PaperLongMm, HeightUpDown.Minimum, HeightUpDown.Maximum);
                    ScaleUpDown.Value = ClampDecimal((decimal)sizeOverride.PaperShortMm, ScaleUpDown.Minimum, ScaleUpDown.Maximum);
                }
                WidthUpDown.Enabled = sheet != null && PaperKindCombo.SelectedIndex == 1;
                UnitsCombo.Enabled = sheet != null && PaperKindCombo.SelectedIndex == 2;
                // The custom size area is shown only when fixed-paper mode is active and the
                // special paper name is chosen.
                FooterHost.Visible = UnitsCombo.Enabled && UnitsCombo.Text == Resources.LazyStrings.LookupString1135();
                OrientationSelect.Enabled = PaperKindCombo.Enabled = sheet != null;
                // Both combos are reset to index 0, the default entry, before the sheet's own
                // value is applied.
                OrientationSelect.SelectedIndex = 0;
                ScaleSelect.Enabled = sheet != null;
                ScaleSelect.SelectedIndex = 0;
                if (!string.IsNullOrWhiteSpace(sheet != null ? sheet.taskSheet.Printer : null)) {
                    // A value missing from the combo is added first, so that SelectedItem can take
                    // it.
                    if (!ScaleSelect.Items.Contains(sheet.taskSheet.Printer)) ScaleSelect.Items.Add(sheet.taskSheet.Printer);
                    ScaleSelect.SelectedItem = sheet.taskSheet.Printer;
                }
                if (!string.IsNullOrWhiteSpace(sheet != null ? sheet.layout.Category : null)) {
                    if (!OrientationSelect.Items.Contains(sheet.layout.Category)) OrientationSelect.Items.Add(sheet.layout.Category);
                    OrientationSelect.SelectedItem = sheet.layout.Category;
                }
                InfoLabel5.Text = sheet == null
                    ? Resources.LazyStrings.LookupString1165()
                    : Resources.LazyStrings.LookupString1158() + (string.Equals(sheet.layout.Subtitle, Resources.LazyStrings.GetString416(), StringComparison.OrdinalIgnoreCase) ? Resources.LazyStrings.LookupString1159() : sheet.layout.Subtitle) + Resources.LazyStrings.LookupString1160() + sheet.layout.Sequence.ToString(Resources.LazyStrings.LookupString918()) + Resources.LazyStrings.LookupString1161() + sheet.layout.Width.ToString(Resources.LazyStrings.LookupString1162()) + Resources.LazyStrings.LookupString1163() + sheet.layout.Height.ToString(Resources.LazyStrings.LookupString1162()) + Resources.LazyStrings.LookupString1164() + sheet.taskSheet.ReviewIssue;
                // Resolves the page again and hands it to Worker.SetPage together with the
                // options. If resolving fails, or if there is no sheet or no options, the Worker
                // page is cleared and the label explains why.
                CadBatchPrint.Core.BatchOutputOptions batchOutputOptions = BuildBatchOptions();
                if (sheet != null && batchOutputOptions != null) {
                    try {
                        SheetLayout layout = batchOutputOptions.ResolveFor(sheet.layout, GetSelectedPlotStyle(), true);
                        Worker.SetPage(sheet.layout, layout, batchOutputOptions);
                        InfoLabel4.Text = layout.FormatSize + Resources.LazyStrings.GetString286() + layout.ScaleLabel + Resources.LazyStrings.GetString27() + layout.ScaledWidth.ToString(Resources.LazyStrings.LookupString1162()) + Resources.LazyStrings.LookupString1163() + layout.ScaledHeight.ToString(Resources.LazyStrings.LookupString1162()) + Resources.LazyStrings.LookupString1166();
                    }
                    catch (Exception ex) { Worker.ClearPage(); InfoLabel4.Text = Resources.LazyStrings.LookupString1167() + ex.Message; }
                }
                else { Worker.ClearPage(); InfoLabel4.Text = Resources.LazyStrings.LookupString1168(); }
            }
            finally { isLoading = false; }
        }

        /// <summary>
        /// Writes an edited grid cell back into its SheetEntry. Events raised while loading, while
        /// busy, or on header cells (negative indices) are ignored.
        /// </summary>
        void OnCellEdited(object sender, DataGridViewCellEventArgs e) {
            if (isLoading || isBusy || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            SheetEntry sheet = sheetGrid.Rows[e.RowIndex].Tag as SheetEntry;
            if (sheet == null) return;
            string text = sheetGrid.Columns[e.ColumnIndex].Name;
            string text2 = Convert.ToString(sheetGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value);
            // Values starting with the custom-size prefix, or ending with the given suffix, are
            // display text produced by RefreshSheetGrid and not selectable papers. Leaving them
            // alone keeps the existing override.
            if (text == Resources.LazyStrings.LoadString704() && (text2.StartsWith(Resources.LazyStrings.LookupString1136()) || text2.EndsWith(Resources.LazyStrings.LookupString1169()))) return;
            // The selection checkbox only flips the Selected flag. It does not trigger the
            // deferred grid rebuild used by the other columns.
            if (text == Resources.LazyStrings.LoadString641()) {
                sheet.taskSheet.Selected = Convert.ToBoolean(sheetGrid.Rows[e.RowIndex].Cells[Resources.LazyStrings.LoadString641()].Value);
            }
            else {
                try {
                    // The default label clears the override. Any other label is read as a scale
                    // denominator from the text after its first two characters, parsed with the
                    // invariant culture, so a bad label throws and is logged below.
                    if (text == Resources.LazyStrings.LoadString702()) sheet.layout.SizingOverride = text2 == Resources.LazyStrings.LookupString1134() ? null : CadBatchPrint.Core.SheetSizingOverride.ForScale(double.Parse(text2.Substring(2), System.Globalization.CultureInfo.InvariantCulture));
                    else if (text == Resources.LazyStrings.LoadString704()) sheet.layout.SizingOverride = text2 == Resources.LazyStrings.LookupString1134() ? null : global::AcadPlotTools.PaperSizeHelper.ResolvePaper(text2, sheet.layout.Width, sheet.layout.Height, 420.0, 297.0);
                    else if (text == Resources.LazyStrings.LoadString707()) sheet.taskSheet.Printer = text2 == Resources.LazyStrings.LoadString741() ? Resources.LazyStrings.GetString42() : text2;
                    else if (text == Resources.LazyStrings.LoadString706()) sheet.layout.Category = text2 == Resources.LazyStrings.LoadString739() ? null : text2;
                    else return;
                    // Copies the layout's current override into the task sheet after every handled
                    // column, so the two stay in step.
                    sheet.taskSheet.OutputOverride = sheet.layout.SizingOverride;
                }
                catch (Exception ex) { LogMessage(Resources.LazyStrings.LookupString1170() + ex.Message); }
                // The rebuild is posted with BeginInvoke so it runs after this cell event has
                // finished, instead of clearing rows from inside the grid's own handler.
                if (IsHandleCreated) BeginInvoke(new Action(RefreshIfAlive));
            }
            isDirty = true;
            RefreshSummary();
            SaveQuietly();
        }

        /// <summary>
        /// Programmatic sort mode stops the grid from sorting by itself, so header clicks reach
        /// OnHeaderClicked, which reorders the underlying list.
        /// </summary>
        void AddComboColumn(string name, string headerText, int fillWeight) {
            sheetGrid.Columns.Add(new DataGridViewComboBoxColumn {
                Name = name,
                HeaderText = headerText,
                FillWeight = fillWeight,
                FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
                SortMode = DataGridViewColumnSortMode.Programmatic
            });
        }

        /// <summary>
        /// Appends the current value to the item list, drops blank entries and removes duplicates.
        /// This way the value assigned to the combo cell is always one of its items whenever it is
        /// not blank.
        /// </summary>
        static void FillComboCell(DataGridViewRow row, string columnName, string value, IEnumerable<string> items) {
            DataGridViewComboBoxCell cell = (DataGridViewComboBoxCell)row.Cells[columnName];
            foreach (string item in items.Concat(new[]{value}).Where(delegate(string candidate) { return !string.IsNullOrWhiteSpace(candidate); }).Distinct()) cell.Items.Add(item);
            cell.Value = value;
        }

        /// <summary>
        /// Sorts the active batch by the clicked column, for four columns only. Clicking the same
        /// column again toggles to descending, and a further click goes back to ascending. Clicking
        /// a different column starts ascending.
        /// </summary>
        void OnHeaderClicked(object sender, DataGridViewCellMouseEventArgs e) {
            if (isBusy || e.ColumnIndex < 0) return;
            string columnName = sheetGrid.Columns[e.ColumnIndex].Name;
            if (columnName != Resources.LazyStrings.LoadString699() && columnName != Resources.LazyStrings.LoadString704() && columnName != Resources.LazyStrings.LoadString702() && columnName != Resources.LazyStrings.LoadString706()) return;
            IsPending = columnName == PendingName && !IsPending;
            PendingName = columnName;
            CadBatchPrint.Core.BatchOutputOptions options = BuildBatchOptions();
            try {
                Func<SheetEntry, object> keySelector = delegate(SheetEntry sheet) {
                    if (columnName == Resources.LazyStrings.LoadString704()) {
                        // Paper is sorted by resolved format size. If resolving fails, the sheet's
                        // Subtitle is used instead.
                        try { return options.ResolveFor(sheet.layout, GetSelectedPlotStyle(), true).FormatSize; } catch { return sheet.layout.Subtitle ?? string.Empty; }
                    }
                    // Each column yields one key type (strings, or doubles for scale), so the
                    // default comparer can order them. Sheets without an override get 0.0 and come
                    // first in ascending order.
                    if (columnName == Resources.LazyStrings.LoadString702()) return sheet.layout.SizingOverride == null ? 0.0 : sheet.layout.SizingOverride.ScaleDenominator;
                    if (columnName == Resources.LazyStrings.LoadString706()) return sheet.layout.Category ?? string.Empty;
                    return sheet.layout.Status ?? string.Empty;
                };
                // OrderBy and OrderByDescending are stable, so sheets with equal keys keep their
                // previous relative order.
                List<SheetEntry> items = IsPending ? GetSheetsForActiveBatch().OrderByDescending(keySelector).ToList() : GetSheetsForActiveBatch().OrderBy(keySelector).ToList();
                ReplaceSheets(items);
                RefreshViews();
                SaveQuietly();
                // Glyphs are set after RefreshViews, and only the sorted column shows a direction.
                foreach (DataGridViewColumn col in sheetGrid.Columns) col.HeaderCell.SortGlyphDirection = col.Name == columnName ? (IsPending ? System.Windows.Forms.SortOrder.Descending : System.Windows.Forms.SortOrder.Ascending) : System.Windows.Forms.SortOrder.None;
            }
            catch (Exception ex) { ShowError(Resources.LazyStrings.LookupString1171(), ex); }
        }

        /// <summary>
        /// Builds every override before assigning any of them. If CreateSizingOverride throws for
        /// one sheet, no sheet is changed, and the panel is reloaded from the unchanged data.
        /// </summary>
        void ApplySizingOverrides() {
            if (isLoading || isBusy) return;
            try {
                var selected = GetSelectedSheets();
                var sizeOverrides = selected.Select<SheetEntry, CadBatchPrint.Core.SheetSizingOverride>(CreateSizingOverride).ToList();
                for (int i = 0; i < selected.Count; i++) {
                    selected[i].layout.SizingOverride = sizeOverrides[i];
                    selected[i].taskSheet.OutputOverride = sizeOverrides[i];
                }
                RefreshViews();
                SaveQuietly();
            }
            catch (Exception ex) { ShowError(Resources.LazyStrings.LookupString1172(), ex); RefreshSelectionDetails(); }
        }

        /// <summary>
        /// Writes the OrientationSelect choice into Category for every selected sheet. Index 0, the
        /// default entry, clears it to null.
        /// </summary>
        void ApplyPrinter() {
            if (isLoading || isBusy) return;
            foreach (SheetEntry sheet in GetSelectedSheets()) sheet.layout.Category = OrientationSelect.SelectedIndex > 0 ? OrientationSelect.Text : null;
            RefreshViews();
            SaveQuietly();
        }

        /// <summary>
        /// Removes the sizing override and Category and blanks Printer on each selected sheet. The
        /// task sheet's OutputOverride is left untouched here.
        /// </summary>
        void ClearOverrides() {
            if (isBusy) return;
            foreach (SheetEntry sheet in GetSelectedSheets()) {
                sheet.layout.SizingOverride = null;
                sheet.layout.Category = null;
                sheet.taskSheet.Printer = Resources.LazyStrings.GetString42();
            }
            RefreshViews();
            SaveQuietly();
        }

        /// <summary>
        /// Applies only when exactly one sheet is selected, matching the panel, which enables these
        /// boxes only in that case. The three text boxes go into Status, StatusText and Tag.
        /// </summary>
        void ApplySheetFields() {
            if (isLoading || isBusy) return;
            List<SheetEntry> list = GetSelectedSheets();
            if (list.Count != 1) return;
            global::Analysis.SheetInfo info = list[0].layout;
            info.Status = CustomWidthBox.Text;
            info.StatusText = CustomHeightBox.Text;
            info.Tag = CustomNameBox.Text;
            RefreshViews();
            SaveQuietly();
        }

        /// <summary>
        /// Marking a sheet reviewed makes HasReviewIssue false, which removes it from the issue
        /// counts and the run-time filter.
        /// </summary>
        void MarkReviewed() {
            if (isBusy) return;
            foreach (SheetEntry sheet in GetSelectedSheets()) sheet.taskSheet.Reviewed = true;
            RefreshViews();
            SaveQuietly();
        }

        void SetSelectAll(bool selected) {
            if (isBusy) return;
            foreach (SheetEntry sheet in GetSelectedSheets()) sheet.taskSheet.Selected = selected;
            RefreshViews();
            SaveQuietly();
        }

        /// <summary>
        /// Regroups the active batch with EntityGrouper using the sizing choices on the form. The
        /// loop runs at most once, because it walks a one-item array holding the active batch and
        /// skips it when null.
        /// </summary>
        void PlanOutputs() {
            List<SheetEntry> list = new List<SheetEntry>();
            global::Analysis.SizingOptions sizingOptions = new global::Analysis.SizingOptions {
                SizingMode = DisabledRadio.Checked ? global::Analysis.PlotSizingMode.Fixed : global::Analysis.PlotSizingMode.Auto,
                ForceOrientation = CenterPlotCheck.Checked,
                SkipHidden = BottomToTopCheck.Checked
            };
            foreach (DrawingEntry entry in new[]{GetActiveBatch()}.Where(delegate(DrawingEntry candidate) { return candidate != null; })) {
                List<SheetEntry> list2 = GetSheetsForActiveBatch();
                if (list2.Count == 0) continue;
                global::Analysis.SheetInfo first = list2[0].layout;
                double num = first.Extents.MaxPoint.X - first.Extents.MinPoint.X;
                // The ratio of the first sheet's width to its extents width. For example, width
                // 420 over extents width 840 gives 0.5. It falls back to 1.0 when either value is
                // not positive.
                double dxfRatio = num > 0.0 && first.Width > 0.0 ? first.Width / num : 1.0;
                // Maps each SheetInfo back to its SheetEntry so the grouper's output order can be
                // turned into entries. ToDictionary throws if two sheets share the same layout
                // object.
                var dictionary = list2.ToDictionary(delegate(SheetEntry sheet) { return sheet.layout; });
                list.AddRange(global::Analysis.EntityGrouper.Group(list2.Select(delegate(SheetEntry sheet) { return sheet.layout; }).ToList(), sizingOptions, dxfRatio).Select(delegate(global::Analysis.SheetInfo info) { return dictionary[info]; }));
            }
            ReplaceSheets(list);
            RefreshViews();
            SaveQuietly();
        }

        /// <summary>
        /// Moves each selected sheet one step by `offset` within the active batch. The sheets are
        /// walked in the direction of travel, so a run of selected sheets moves as a block. For
        /// example, [A,B,C,D] with B and C selected and offset -1 gives [B,C,A,D]. A sheet stays
        /// put when its target is past either end or is held by another selected sheet, so a block
        /// at the edge does not move.
        /// </summary>
        void MoveSheets(int offset) {
            if (isBusy) return;
            HashSet<SheetEntry> hashSet = new HashSet<SheetEntry>(GetSelectedSheets());
            List<SheetEntry> ordered = GetSheetsForActiveBatch();
            List<SheetEntry> list = offset < 0 ? ordered.ToList() : ordered.AsEnumerable().Reverse().ToList();
            foreach (SheetEntry sheet in list.Where(delegate(SheetEntry candidate) { return hashSet.Contains(candidate); })) {
                int num = ordered.IndexOf(sheet);
                int num2 = num + offset;
                if (num2 < 0 || num2 >= ordered.Count || hashSet.Contains(ordered[num2])) continue;
                ordered.RemoveAt(num);
                ordered.Insert(num2, sheet);
            }
            ReplaceSheets(ordered);
            RefreshViews();
            SaveQuietly();
        }

        void SortSheetsByFilter() {
            if (isBusy) return;
            // Splits the prefix box with a pattern from the resources and drops blank parts. The
            // order of the remaining parts becomes the sort priority.
            string[] array = Regex.Split((DrawingNumberPrefixBox.Text ?? Resources.LazyStrings.GetString42()), Resources.LazyStrings.LookupString1173()).Where(delegate(string part) { return !string.IsNullOrWhiteSpace(part); }).ToArray();
            // Ranks a Status by the index of its first case-insensitive exact match among the
            // parts. Unmatched values get int.MaxValue and sort last.
            Func<string, int> func = delegate(string name) {
                for (int i = 0; i < array.Length; i++) {
                    if (string.Equals(name, array[i], StringComparison.OrdinalIgnoreCase)) return i;
                }
                return int.MaxValue;
            };
            // For example, parts [S2,S1] and statuses S1, S3, S2 sort as S2, S1, S3. Equal ranks,
            // including all unmatched ones, are ordered naturally by Status.
            var source = GetSheetsForActiveBatch().OrderBy(delegate(SheetEntry sheet) { return func(sheet.layout.Status); }).ThenBy(delegate(SheetEntry sheet) { return sheet.layout.Status; }, new NaturalComparer());
            List<SheetEntry> ordered = source.ToList();
            ReplaceSheets(ordered);
            RefreshViews();
            SaveQuietly();
        }

        /// <summary>
        /// Starts a fresh session. It does nothing when busy or when there are no entries, and it
        /// stops if TrySave(true) does not succeed. Preview, entries, sheets, log and region state
        /// are cleared, and a new session id and start time are assigned.
        /// </summary>
        void ResetSession() {
            if (isBusy || entries.Count == 0) return;
            if (!TrySave(true)) return;
            IsPreviewVisible = false;
            CurrentLayout = null;
            SelectedPresetIndex = 0;
            if (previewForm != null && !previewForm.IsDisposed) previewForm.Close();
            RedrawFrames(null, null);
            entries.Clear();
            sheets.Clear();
            LogLines.Clear();
            PendingLayout = null;
            IsRunning = false;
            sessionId = Guid.NewGuid().ToString();
            LogFolder = Resources.LazyStrings.GetString91();
            StartedAtUtc = DateTime.UtcNow;
            SavedPath = null;
            ClearRegions();
            ControlInfoMap.Clear();
            RefreshViews();
            LogMessage(Resources.LazyStrings.LookupString1174());
        }

        /// <summary>
        /// Rebuilds one job row per entry, counting its sheets from the shared list. The row Tag
        /// holds the entry, which RemoveSelectedBatch reads back.
        /// </summary>
        void RefreshBatchGrid() {
            if (JobGrid == null) return;
            JobGrid.Rows.Clear();
            foreach (DrawingEntry entry in entries) {
                DrawingEntry snapshot = entry;
                List<SheetEntry> entrySheets = sheets.Where(delegate(SheetEntry sheet) { return sheet.drawing == snapshot; }).ToList();
                int num = JobGrid.Rows.Add();
                JobGrid.Rows[num].Tag = entry;
                // The first cell shows a 1-based row number, which follows the order of `entries`.
                JobGrid.Rows[num].Cells[0].Value = num + 1;
                JobGrid.Rows[num].Cells[Resources.LazyStrings.GetString181()].Value = entry.taskSource.DisplayName;
                JobGrid.Rows[num].Cells[Resources.LazyStrings.GetString181()].ToolTipText = entry.DisplayPath();
                // Sheets with a sizing override are counted separately. Only sheets without one
                // contribute to the extra count and to the distinct StatusText values in the
                // tooltip.
                int num2 = entrySheets.Count(delegate(SheetEntry sheet) { return sheet.layout.SizingOverride != null; });
                List<SheetEntry> list = entrySheets.Where(delegate(SheetEntry sheet) { return sheet.layout.SizingOverride == null; }).ToList();
                List<string> list2 = list.Select(delegate(SheetEntry sheet) { return sheet.layout.StatusText; }).Distinct(StringComparer.Ordinal).ToList();
                string text = list.Count > 0 ? (Resources.LazyStrings.LookupString1175() + list.Count.ToString()) : Resources.LazyStrings.GetString42();
                // A warning marker is appended only when the source reports at least one warning.
                JobGrid.Rows[num].Cells[Resources.LazyStrings.GetString183()].Value = entry.taskSource.Status + Resources.LazyStrings.GetString286() + num2.ToString() + Resources.LazyStrings.LoadString677() + entrySheets.Count.ToString() + text + (entry.taskSource.Warnings.Count > 0 ? Resources.LazyStrings.LookupString1176() : Resources.LazyStrings.GetString42());
                JobGrid.Rows[num].Cells[Resources.LazyStrings.GetString183()].ToolTipText = string.Join(Resources.LazyStrings.GetString27(), entry.taskSource.Warnings.Concat(list2));
                JobGrid.Rows[num].Cells[Resources.LazyStrings.GetString185()].Value = entry.taskSource.SourceRoot;
                JobGrid.Rows[num].Cells[Resources.LazyStrings.GetString187()].Value = entry.taskSource.OutputPath;
                JobGrid.Rows[num].Cells[Resources.LazyStrings.GetString189()].Value = entrySheets.Count;
            }
            // Reselects the row of the active batch, so a rebuild keeps the job grid in step with
            // the sheet grid.
            DrawingEntry activeBatch = GetActiveBatch();
            if (activeBatch != null) {
                foreach (DataGridViewRow dataGridViewRow in (System.Collections.IEnumerable)JobGrid.Rows) {
                    if (!(dataGridViewRow.Tag == activeBatch)) continue;
                    JobGrid.ClearSelection();
                    dataGridViewRow.Selected = true;
                    if (dataGridViewRow.Cells[Resources.LazyStrings.GetString181()] != null) JobGrid.CurrentCell = dataGridViewRow.Cells[Resources.LazyStrings.GetString181()];
                    break;
                }
            }
        }

        /// <summary>
        /// Removes the entry of the current job row together with all of its sheets. RefreshViews
        /// then drops SelectedLayout if it pointed at the removed entry.
        /// </summary>
        void RemoveSelectedBatch() {
            if (isBusy || !(JobGrid.CurrentRow?.Tag is DrawingEntry entry)) return;
            entries.Remove(entry);
            sheets.RemoveAll(delegate(SheetEntry sheet) { return sheet.drawing == entry; });
            RefreshViews();
            SaveQuietly();
        }
    }
}
