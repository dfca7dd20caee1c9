/*
 * Moves print settings between the dialog's controls, saved print schemes and the option objects
 * that drive a print run. CopyOptionsFromForm fills a BatchOutputOptions for one job, and
 * BuildSchemeFromForm and LoadSchemeIntoForm convert between the controls and a PrintScheme. The
 * scheme button handlers save, look up, delete, import and export schemes through
 * PrintSchemeStore, then rebuild the scheme combo with RefreshSchemeList. PopulatePrinterList and
 * PopulatePlotStyles append to their combos without clearing them, so the rescan and refresh
 * handlers clear first. BuildPlotRequest packs the frame-search and scope settings, plus the
 * active document's layout state, into SizingOptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.PlottingServices;
using CadBatchPrint.Core;
using AcadPlotTools;
using Analysis;
using Resources;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using PrintSchemeStore = AcadPlotTools.PrintSchemeStore;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>把对话框上的参数写入打印选项（方案配置 + 本次任务）。</summary>
        private void CopyOptionsFromForm(BatchOutputOptions options)
        {
            // A null options object is ignored, so callers need not check for it first.
            if (options == null) return;
            // Every control here is null-checked: a missing numeric control gives 0, and `is {
            // Checked: true }` gives false for a missing checkbox.
            options.WhiteMarginMm = (double)(FirstLayerValue?.Value ?? 0);
            options.ScaleContentForWhiteMargin = FirstLayerOption is { Checked: true };
            // The four expansion percentages are copied only when the precision option is checked.
            // Otherwise each is forced to 0, so values left in the numerics cannot widen the plot
            // window.
            var expand = EnablePrecisionOption is { Checked: true };
            options.ExpandLeftPercent = expand ? (double)(ExpandLeftNumeric?.Value ?? 0) : 0;
            options.ExpandRightPercent = expand ? (double)(ExpandRightNumeric?.Value ?? 0) : 0;
            options.ExpandTopPercent = expand ? (double)(ExpandTopNumeric?.Value ?? 0) : 0;
            // The bottom percentage comes from CopiesUpDown. BuildSchemeFromForm stores the same
            // control as ExpandBottom, and LoadSchemeIntoForm fills it back from there, so all
            // three paths agree.
            options.ExpandBottomPercent = expand ? (double)(CopiesUpDown?.Value ?? 0) : 0;
            // `is not { Checked: false }` is true when the checkbox is checked or absent, so these
            // options default to on. Options tested with `is { Checked: true }` default to off.
            options.PlotLineweights = PlotLineweightsCheck is not { Checked: false };
            options.PlotTransparency = PlotOption15 is not { Checked: false };
            options.DoNotPrintOuterFrame = NoOuterFrameCheck is { Checked: true };
            options.CreatePdfBookmarks = CreatePdfBookmarksCheck is not { Checked: false };
            options.KeepIndividualPdfPages = FifthLayerOption is not { Checked: false };
            options.PadToStandardPaper = FourthLayerOption is not { Checked: false };
            // Only index 1 selects Compact. Index 0, index -1 (no selection), any other index and
            // a null combo all give Standard.
            options.PdfPageSize = (ColorFilterCombo?.SelectedIndex ?? 0) == 1 ? PdfPageSizeMode.Compact : PdfPageSizeMode.Standard;
            // Each of the three force-layer options needs both the master EnableFilterOption and
            // its own box. For example, with the master unchecked and the frozen box checked,
            // ForceThawFrozenLayers is still false.
            var forceLayers = EnableFilterOption is { Checked: true };
            options.ForceOnOffLayers = forceLayers && FirstFilterOption is { Checked: true };
            options.ForceThawFrozenLayers = forceLayers && ForceFrozenLayersCheck is { Checked: true };
            options.ForcePlotNonPlottableLayers = forceLayers && ForceNonPlotLayersCheck is { Checked: true };
            options.RepairFontsDuringPrint = PlotOption07 is not { Checked: false };
            options.PreferredShxFont = GetPrimaryFilter();
            options.PreferredBigFont = GetSecondaryFilter();
            options.ForceOrientation = ForceOrientationCheck is { Checked: true };
            options.LandscapeOrientation = DrawingModeRadio is { Checked: true };
            // A null, empty or whitespace template falls back to the GetString353 default, and
            // anything else is trimmed. The `!` holds because IsNullOrWhiteSpace returned false,
            // so the box and its text are non-null.
            options.SinglePdfNameTemplate = string.IsNullOrWhiteSpace(PathTextBox?.Text)
                ? LazyStrings.GetString353() : PathTextBox!.Text.Trim();
            // Unlike the name template, blank text is kept here as a trimmed string. The
            // GetString42 fallback applies only when the box or its text is null.
            options.DrawingNumberPrefixOrder = DrawingNumberPrefixBox?.Text?.Trim() ?? LazyStrings.GetString42();
            // Blue-line mode turns on only when the selected printer name equals, ignoring case,
            // the LoadString443 device that PopulatePrinterList adds when that plotter file
            // exists.
            options.BlueprintBlueLines = string.Equals(GetSelectedPrinter(), LazyStrings.LoadString443(), StringComparison.OrdinalIgnoreCase);
            // When the checkbox is absent, the value comes from the stored SettingsFlag.
            options.OpenOutputFolderAfterPrint = OpenOutputFolderCheck is not null ? OpenOutputFolderCheck!.Checked : SettingsFlag.IsFlagSet();
            // Combo index 1 to 4 maps to per-size, per-layout, per-printed-page and per-drawing
            // splitting. Index 0, -1, higher indexes and a null combo all give None.
            switch (FirstFilterCombo?.SelectedIndex ?? 0)
            {
                case 1: options.PdfSplit = PdfSplitMode.PerSize; break;
                case 2: options.PdfSplit = PdfSplitMode.PerLayout; break;
                case 3: options.PdfSplit = PdfSplitMode.PerPrintedPage; break;
                case 4: options.PdfSplit = PdfSplitMode.PerDrawing; break;
                default: options.PdfSplit = PdfSplitMode.None; break;
            }
        }

        /// <summary>写入打印后打开文件夹开关；复选框不存在或已是该值时写入设置。</summary>
        private void SetOpenOutputFolderChecked(bool value)
        {
            // The checkbox is written only when it exists and differs from value. When it is
            // missing, or already equals value, the value is written to SettingsFlag instead.
            if (OpenOutputFolderCheck is not null && OpenOutputFolderCheck.Checked != value) OpenOutputFolderCheck.Checked = value;
            else SettingsFlag.SetFlag(value);
        }

        /// <summary>刷新方案下拉。</summary>
        private void RefreshSchemeList(string schemeName = null)
        {
            // Without the scheme combo there is nothing to refresh.
            if (CommandNameCombo == null) return;
            // The text is captured before the items are cleared. Passing null keeps what the user
            // had typed, and a blank result selects the first scheme when any exist.
            var selected = schemeName ?? CommandNameCombo.Text;
            CommandNameCombo.Items.Clear();
            // Schemes are reloaded from the store on every call, so the item order follows
            // LoadSchemes.
            foreach (var scheme in PrintSchemeStore.LoadSchemes()) CommandNameCombo.Items.Add(scheme.Name);
            // Text is set rather than an index, so a name that is not in the list still shows in
            // the combo.
            if (!string.IsNullOrWhiteSpace(selected)) CommandNameCombo.Text = selected;
            else if (CommandNameCombo.Items.Count > 0) CommandNameCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Builds a new PrintScheme from the current controls. Most controls are read directly
        /// without null checks, so they must exist. The expansion values are stored raw whatever
        /// the precision checkbox says, and ExpandPlotWindow records that checkbox separately.
        /// </summary>
        private PrintScheme BuildSchemeFromForm(string name)
        {
            // The scope radios map in order (current, second, named, custom) to 1 to 4. No checked
            // radio gives 0, which is ScopeAllRadio's slot in LoadSchemeIntoForm's array.
            int scope = ScopeCurrentRadio.Checked ? 1 : ScopeSecondRadio.Checked ? 2 : ScopeNamedRadio.Checked ? 3 : ScopeCustomRadio.Checked ? 4 : 0;
            // The frame layer and block lists are copied, so later edits to the form's lists do
            // not change this scheme. GlobalMetadataSearch is true when its combo is missing or at
            // index 0. OpenOutputFolderAfterPrint is false when its checkbox is absent, whereas
            // CopyOptionsFromForm falls back to SettingsFlag in that case.
            return new PrintScheme
            {
                Name = name,
                Printer = GetSelectedPrinter() ?? LazyStrings.GetString42(),
                PlotStyle = GetSelectedPlotStyle() ?? LazyStrings.GetString42(),
                ScopeIndex = scope,
                SortIndex = DisabledRadio.Checked ? 1 : 0,
                RightToLeft = CenterPlotCheck.Checked,
                BottomToTop = BottomToTopCheck.Checked,
                ExcludeEmpty = ExcludeEmptyCheck.Checked,
                LayoutFallback = PlotOption03.Checked,
                DropInner = DropInnerCheck.Checked,
                DeepSearch = DeepSearchCheck.Checked,
                BackupAlgorithm = BackupAlgorithmCheck.Checked,
                GlobalMetadataSearch = GlobalMetadataSearchCombo is null || GlobalMetadataSearchCombo.SelectedIndex == 0,
                FrameLayers = new List<string>(FrameLayerNames),
                FrameBlockNames = new List<string>(this.FrameBlockNames),
                MinConfidence = DecimalsUpDown.Value,
                PaperSizingIndex = FormatBox.SelectedIndex,
                FixedPaper = ExtensionBox.Text,
                FixedScale = FixedScaleCombo.Text,
                OversizeIndex = OversizeCombo.SelectedIndex,
                UseSourceDirectory = OutputFolderCheck.Checked,
                OutputDirectory = OutputDirectoryBox.Text,
                PreserveDirectoryStructure = PlotOption01.Checked,
                WhiteMarginMm = FirstLayerValue.Value,
                ScaleWhiteMargin = FirstLayerOption.Checked,
                ExpandLeft = ExpandLeftNumeric.Value, ExpandRight = ExpandRightNumeric.Value,
                ExpandTop = ExpandTopNumeric.Value, ExpandBottom = CopiesUpDown.Value,
                ExpandPlotWindow = EnablePrecisionOption.Checked,
                PlotLineweights = PlotLineweightsCheck.Checked,
                PlotTransparency = PlotOption15.Checked,
                NoOuterFrame = NoOuterFrameCheck.Checked,
                StandardPaperPadding = FourthLayerOption.Checked,
                PdfBookmarks = CreatePdfBookmarksCheck.Checked,
                KeepIndividualPdfPages = FifthLayerOption is not { Checked: false },
                PdfSplitMode = FirstFilterCombo.SelectedIndex,
                PdfPageSizeMode = ColorFilterCombo?.SelectedIndex ?? 0,
                ForceLayerStates = EnableFilterOption.Checked,
                ForceOffLayers = FirstFilterOption.Checked,
                ForceFrozenLayers = ForceFrozenLayersCheck.Checked,
                ForceNonPlotLayers = ForceNonPlotLayersCheck.Checked,
                ForceOrientation = ForceOrientationCheck.Checked,
                ForceLandscape = DrawingModeRadio.Checked,
                RepairFontsDuringPrint = PlotOption07.Checked,
                PreferredShxFont = GetPrimaryFilter(),
                PreferredBigFont = GetSecondaryFilter(),
                PickFrameLayers = IncludeModelCheck.Checked,
                PickFrameBlocks = IncludeLayoutCheck.Checked,
                BatchReviewEachFile = BatchReviewCheck is not { Checked: false },
                CloseBatchDocuments = CloseBatchDocumentsCheck is not { Checked: false },
                OpenOutputFolderAfterPrint = OpenOutputFolderCheck is not null && OpenOutputFolderCheck.Checked,
                SinglePdfNameTemplate = string.IsNullOrWhiteSpace(PathTextBox?.Text)
                    ? LazyStrings.GetString353() : PathTextBox!.Text.Trim(),
                DrawingNumberPrefixOrder = DrawingNumberPrefixBox?.Text?.Trim() ?? LazyStrings.GetString42()
            };
        }

        /// <summary>
        /// The scheme name is the trimmed combo text. A blank name shows a notice and stops. The
        /// save then goes through, the combo is rebuilt with the saved name selected, and the
        /// result is logged.
        /// </summary>
        private void OnSaveSchemeClick(object sender, EventArgs e)
        {
            var name = (CommandNameCombo?.Text ?? LazyStrings.GetString42()).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show(LazyStrings.LoadString444(), LazyStrings.LoadString445(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk); return;
            }
            // Duplicate names are matched ignoring case. Any answer other than Yes to the
            // overwrite prompt cancels the save.
            if (PrintSchemeStore.LoadSchemes().Any(scheme => string.Equals(scheme.Name, name, StringComparison.OrdinalIgnoreCase))
                && MessageBox.Show(LazyStrings.LoadString446(), LazyStrings.LoadString445(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Any exception from building or saving the scheme is shown in an error box, so it
            // does not escape the click handler.
            try
            {
                PrintSchemeStore.SaveScheme(BuildSchemeFromForm(name));
                RefreshSchemeList(name);
                LogMessage(LazyStrings.LoadString447() + name);
            }
            catch (Exception ex) { MessageBox.Show(LazyStrings.LoadString448() + ex.Message, LazyStrings.LoadString445(), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Looks up the combo's name ignoring case and passes the matching scheme to
        /// ShowSchemeDialog. When no scheme matches, only a notice is shown.
        /// </summary>
        private void OnApplySchemeClick(object sender, EventArgs e)
        {
            var name = (CommandNameCombo?.Text ?? LazyStrings.GetString42()).Trim();
            var found = PrintSchemeStore.LoadSchemes().FirstOrDefault(scheme => string.Equals(scheme.Name, name, StringComparison.OrdinalIgnoreCase));
            if (found is null)
            {
                MessageBox.Show(LazyStrings.LoadString449(), LazyStrings.LoadString450(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk); return;
            }
            ShowSchemeDialog(found);
        }

        /// <summary>
        /// Asks for confirmation with the name in the message. The combo is refreshed and the
        /// deletion logged only when RemoveScheme returns true.
        /// </summary>
        private void OnDeleteSchemeClick(object sender, EventArgs e)
        {
            var name = (CommandNameCombo?.Text ?? LazyStrings.GetString42()).Trim();
            if (string.IsNullOrWhiteSpace(name)) return;
            if (MessageBox.Show(LazyStrings.LoadString451() + name + LazyStrings.LoadString452(),
                    LazyStrings.LoadString453(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            if (PrintSchemeStore.RemoveScheme(name))
            {
                // GetString42 is passed instead of null, so the deleted name left in the combo
                // text is not kept as the selection.
                RefreshSchemeList(LazyStrings.GetString42());
                LogMessage(LazyStrings.LoadString454() + name);
            }
        }

        /// <summary>
        /// Writes the schemes to the path the user chose through RefreshSchemesFile. Cancelling the
        /// dialog does nothing.
        /// </summary>
        private void OnExportSchemesClick(object sender, EventArgs e)
        {
            // `using var` disposes the dialog when the method returns, whichever path it takes.
            using var dialog = new SaveFileDialog
            {
                Title = LazyStrings.LoadString455(),
                DefaultExt = LazyStrings.LoadString457(),
                AddExtension = true,
                FileName = LazyStrings.LoadString458()
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                PrintSchemeStore.RefreshSchemesFile(dialog.FileName);
                LogMessage(LazyStrings.LoadString459() + dialog.FileName);
                MessageBox.Show(LazyStrings.LoadString460(), LazyStrings.LoadString461(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex) { MessageBox.Show(LazyStrings.LoadString462() + ex.Message, LazyStrings.LoadString461(), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void OnImportSchemesClick(object sender, EventArgs e)
        {
            using var dialog = new OpenFileDialog
            {
                Title = LazyStrings.LoadString463(),
                Multiselect = false
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Yes and No both import, and the choice reaches ImportSchemes as a boolean that is
            // true only for Yes. Cancel stops before any file is read.
            var answer = MessageBox.Show(LazyStrings.LoadString465(),
                LazyStrings.LoadString463(), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel) return;
            try
            {
                // The count returned is shown in both the log and the message box.
                // RefreshSchemeList is called with no name, so the combo keeps its current text.
                var count = PrintSchemeStore.ImportSchemes(dialog.FileName, answer == DialogResult.Yes);
                RefreshSchemeList();
                LogMessage(LazyStrings.LoadString466() + count + LazyStrings.LoadString467() + dialog.FileName);
                MessageBox.Show(LazyStrings.LoadString468() + count + LazyStrings.LoadString469(), LazyStrings.LoadString463(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex) { MessageBox.Show(LazyStrings.LoadString470() + ex.Message, LazyStrings.LoadString463(), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Only reports the selected device and page-size mode; nothing is changed. When no printer
        /// is selected, the LoadString471 text stands in for the name.
        /// </summary>
        private void OnShowDeviceInfoClick(object sender, EventArgs e)
        {
            var printer = GetSelectedPrinter() ?? LazyStrings.LoadString471();
            // A device counts as PDF if its name contains one marker string or ends with another,
            // both matched ignoring case.
            var isPdfDevice = printer.IndexOf(LazyStrings.LoadString472(), StringComparison.OrdinalIgnoreCase) >= 0
                     || printer.EndsWith(LazyStrings.LoadString473(), StringComparison.OrdinalIgnoreCase);
            // Compact means index 1, the same test CopyOptionsFromForm uses for PdfPageSize.
            var compact = ColorFilterCombo is { SelectedIndex: 1 };
            var deviceText = isPdfDevice ? LazyStrings.LoadString475() : LazyStrings.LoadString474();
            var sizeText = compact ? LazyStrings.LoadString477() : LazyStrings.LoadString476();
            MessageBox.Show(LazyStrings.LoadString478() + printer + LazyStrings.LoadString479() + deviceText + LazyStrings.LoadString479() + sizeText + LazyStrings.LoadString480(),
                LazyStrings.LoadString481(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>把方案参数填充到对话框控件。</summary>
        private void LoadSchemeIntoForm(PrintScheme scheme)
        {
            // The printer list lives in PaperSizeCombo. A scheme printer that is missing from the
            // list is appended and selected, and a blank printer leaves the selection unchanged.
            SelectComboItem(PaperSizeCombo, scheme.Printer);
            // A blank style maps to the LoadString482 entry, which GetSelectedPlotStyle turns back
            // into null. Saving and then loading a scheme with no style therefore ends on the same
            // entry.
            SelectComboItem(PlotStyleCombo, string.IsNullOrWhiteSpace(scheme.PlotStyle) ? LazyStrings.LoadString482() : scheme.PlotStyle);
            RadioButton[] scopeRadios = { ScopeAllRadio, ScopeCurrentRadio, ScopeSecondRadio, ScopeNamedRadio, ScopeCustomRadio };
            // The index is clamped to 0 to 4. For example, ScopeIndex 7 checks ScopeCustomRadio
            // and -1 checks ScopeAllRadio.
            scopeRadios[Math.Max(0, Math.Min(scopeRadios.Length - 1, scheme.ScopeIndex))].Checked = true;
            // Both sort radios are set explicitly, and any SortIndex other than 1 checks
            // EnabledRadio.
            DisabledRadio.Checked = scheme.SortIndex == 1;
            EnabledRadio.Checked = scheme.SortIndex != 1;
            CenterPlotCheck.Checked = scheme.RightToLeft;
            BottomToTopCheck.Checked = scheme.BottomToTop;
            ExcludeEmptyCheck.Checked = scheme.ExcludeEmpty;
            PlotOption03.Checked = scheme.LayoutFallback;
            DropInnerCheck.Checked = scheme.DropInner;
            DeepSearchCheck.Checked = scheme.DeepSearch;
            BackupAlgorithmCheck.Checked = scheme.BackupAlgorithm;
            // True maps to index 0 and false to index 1, the reverse of the test in
            // BuildSchemeFromForm.
            if (GlobalMetadataSearchCombo is not null)
                GlobalMetadataSearchCombo.SelectedIndex = scheme.GlobalMetadataSearch ? 0 : 1;
            // Both lists are cleared and refilled in place, dropping null and empty names.
            // RefreshOutputList runs only after both are updated.
            FrameLayerNames.Clear(); FrameBlockNames.Clear();
            if (scheme.FrameLayers != null) FrameLayerNames.AddRange(scheme.FrameLayers.Where(name => !string.IsNullOrEmpty(name)));
            if (scheme.FrameBlockNames != null) FrameBlockNames.AddRange(scheme.FrameBlockNames.Where(name => !string.IsNullOrEmpty(name)));
            RefreshOutputList();
            // Clamping is needed because assigning NumericUpDown.Value outside Minimum..Maximum
            // throws. For example, with a range of 0 to 100, a stored 150 becomes 100.
            DecimalsUpDown.Value = ClampDecimal(scheme.MinConfidence, DecimalsUpDown.Minimum, DecimalsUpDown.Maximum);
            // Stored indexes are clamped to the item count. For example, index 5 with three items
            // selects index 2.
            FormatBox.SelectedIndex = Math.Max(0, Math.Min(FormatBox.Items.Count - 1, scheme.PaperSizingIndex));
            SelectComboItem(ExtensionBox, scheme.FixedPaper);
            // A blank scale falls back to GetString161. SelectComboItemOrText writes the value as
            // text when it is not an item.
            SelectComboItemOrText(FixedScaleCombo, string.IsNullOrWhiteSpace(scheme.FixedScale) ? LazyStrings.GetString161() : scheme.FixedScale);
            // Runs after FormatBox is set, so the fixed scale and paper combos are enabled to
            // match the loaded sizing mode.
            UpdateFixedControls();
            OversizeCombo.SelectedIndex = Math.Max(0, Math.Min(OversizeCombo.Items.Count - 1, scheme.OversizeIndex));
            OutputFolderCheck.Checked = scheme.UseSourceDirectory;
            OutputDirectoryBox.Text = scheme.OutputDirectory ?? LazyStrings.GetString42();
            PlotOption01.Checked = scheme.PreserveDirectoryStructure;
            FirstLayerValue.Value = ClampDecimal(scheme.WhiteMarginMm, FirstLayerValue.Minimum, FirstLayerValue.Maximum);
            FirstLayerOption.Checked = scheme.ScaleWhiteMargin;
            ExpandLeftNumeric.Value = ClampDecimal(scheme.ExpandLeft, ExpandLeftNumeric.Minimum, ExpandLeftNumeric.Maximum);
            ExpandRightNumeric.Value = ClampDecimal(scheme.ExpandRight, ExpandRightNumeric.Minimum, ExpandRightNumeric.Maximum);
            ExpandTopNumeric.Value = ClampDecimal(scheme.ExpandTop, ExpandTopNumeric.Minimum, ExpandTopNumeric.Maximum);
            CopiesUpDown.Value = ClampDecimal(scheme.ExpandBottom, CopiesUpDown.Minimum, CopiesUpDown.Maximum);
            EnablePrecisionOption.Checked = scheme.ExpandPlotWindow;
            PlotLineweightsCheck.Checked = scheme.PlotLineweights;
            PlotOption15.Checked = scheme.PlotTransparency;
            NoOuterFrameCheck.Checked = scheme.NoOuterFrame;
            FourthLayerOption.Checked = scheme.StandardPaperPadding;
            CreatePdfBookmarksCheck.Checked = scheme.PdfBookmarks;
            // FifthLayerOption and ColorFilterCombo are null-checked here, while FirstFilterCombo
            // and the other controls are used directly.
            if (FifthLayerOption is not null)
                FifthLayerOption.Checked = scheme.KeepIndividualPdfPages;
            FirstFilterCombo.SelectedIndex = Math.Max(0, Math.Min(FirstFilterCombo.Items.Count - 1, scheme.PdfSplitMode));
            if (ColorFilterCombo is not null)
                ColorFilterCombo.SelectedIndex = Math.Max(0, Math.Min(ColorFilterCombo.Items.Count - 1, scheme.PdfPageSizeMode));
            EnableFilterOption.Checked = scheme.ForceLayerStates;
            FirstFilterOption.Checked = scheme.ForceOffLayers;
            ForceFrozenLayersCheck.Checked = scheme.ForceFrozenLayers;
            ForceNonPlotLayersCheck.Checked = scheme.ForceNonPlotLayers;
            ForceOrientationCheck.Checked = scheme.ForceOrientation;
            // Both orientation radios are set, so exactly one of them reflects ForceLandscape.
            DrawingModeRadio.Checked = scheme.ForceLandscape;
            PortraitRadio.Checked = !scheme.ForceLandscape;
            PlotOption07.Checked = scheme.RepairFontsDuringPrint;
            // Blank font names fall back to GetString327, and names not in the list are kept as
            // combo text.
            SelectComboItemOrText(LinetypeCombo, string.IsNullOrWhiteSpace(scheme.PreferredShxFont) ? LazyStrings.GetString327() : scheme.PreferredShxFont);
            SelectComboItemOrText(PreferredBigFontCombo, string.IsNullOrWhiteSpace(scheme.PreferredBigFont) ? LazyStrings.GetString327() : scheme.PreferredBigFont);
            IncludeModelCheck.Checked = scheme.PickFrameLayers;
            IncludeLayoutCheck.Checked = scheme.PickFrameBlocks;
            // In single-tab mode the three batch checkboxes keep their current state whatever the
            // scheme holds.
            if (!IsSingleTabMode)
            {
                if (BatchReviewCheck is not null) BatchReviewCheck.Checked = scheme.BatchReviewEachFile;
                if (CloseBatchDocumentsCheck is not null) CloseBatchDocumentsCheck.Checked = scheme.CloseBatchDocuments;
                if (OpenOutputFolderCheck is not null) OpenOutputFolderCheck.Checked = scheme.OpenOutputFolderAfterPrint;
            }
            if (PathTextBox is not null)
                PathTextBox.Text = string.IsNullOrWhiteSpace(scheme.SinglePdfNameTemplate)
                    ? LazyStrings.GetString353() : scheme.SinglePdfNameTemplate;
            if (DrawingNumberPrefixBox is not null)
                DrawingNumberPrefixBox.Text = scheme.DrawingNumberPrefixOrder ?? LazyStrings.GetString42();
            // These refresh calls come last, so enabled states and output controls reflect every
            // value loaded above.
            UpdatePrecisionControls();
            UpdateFilterControls();
            SyncOutputControls(true);
        }

        /// <summary>
        /// A null combo or a blank value leaves the selection alone. FindStringExact ignores case.
        /// When there is no match, the value is appended and selected through the index that
        /// Items.Add returns.
        /// </summary>
        private static void SelectComboItem(ComboBox combo, string value)
        {
            if (combo == null || string.IsNullOrWhiteSpace(value)) return;
            var index = combo.FindStringExact(value);
            if (index < 0) index = combo.Items.Add(value);   // 选中项不在列表里时补进去
            combo.SelectedIndex = index;
        }

        /// <summary>
        /// Unlike SelectComboItem, this never adds an item. An unmatched value is assigned to Text,
        /// and a null value is searched for as GetString42.
        /// </summary>
        private static void SelectComboItemOrText(ComboBox combo, string value)
        {
            if (combo == null) return;
            var index = combo.FindStringExact(value ?? LazyStrings.GetString42());
            if (index >= 0) combo.SelectedIndex = index;
            else combo.Text = value ?? LazyStrings.GetString42();
        }

        /// <summary>
        /// Clamps to the range. For example, (150, 0, 100) gives 100 and (-5, 0, 100) gives 0.
        /// </summary>
        private static decimal ClampDecimal(decimal value, decimal min, decimal max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Installs the plotters silently, adds fixed entries first, then adds AutoCAD's plot
        /// device list. Windows printers are used only if reading that list throws. Duplicates are
        /// dropped ignoring case, so the fixed entries keep their place at the top.
        /// </summary>
        private void PopulatePrinterList()
        {
            var watch = Stopwatch.StartNew();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // 去重用的集合
            // The seen set is local, so duplicates are caught only within one call. The combo is
            // not cleared here, which is why OnRescanPrintersClick clears it before calling.
            Action<string> addPrinter = delegate (string name)   // 添加项
            {
                if (!string.IsNullOrEmpty(name) && seen.Add(name)) this.PaperSizeCombo.Items.Add(name);
            };
            // Installation failures are swallowed so the list still fills.
            try { PlotterConfigInstaller.InstallPlotters(false); } catch { }
            addPrinter(LazyStrings.LoadString483());
            if (PlotterConfigInstaller.PlotterFileExists(LazyStrings.LoadString484())) addPrinter(LazyStrings.LoadString484());
            if (PlotterConfigInstaller.PlotterFileExists(LazyStrings.LoadString443())) addPrinter(LazyStrings.LoadString443());
            // listed stays false only when getting or walking the AutoCAD device list throws. An
            // empty list still counts as listed and skips the Windows fallback.
            var listed = false;
            try
            {
                foreach (string device in AcDb.PlotSettingsValidator.Current.GetPlotDeviceList()) addPrinter(device);
                listed = true;
            }
            catch { }
            if (!listed)
            {
                try
                {
                    foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters) addPrinter(printer);
                }
                catch { }
            }
            // Selects index 0, which is the LoadString483 entry when the combo started empty.
            PaperSizeCombo.SelectedIndex = 0;
            // The timing goes straight to the log when the form is visible; otherwise it is queued
            // in DeferredLog.
            if (this.Visible) this.LogMessage(LazyStrings.LoadString485() + watch.ElapsedMilliseconds.ToString() + LazyStrings.GetString107());
            else this.DeferredLog.Add(LazyStrings.LoadString485() + watch.ElapsedMilliseconds.ToString() + LazyStrings.GetString107());
        }

        /// <summary>
        /// Installs plotters without forcing. If neither plotter is reported installed, it asks and
        /// retries with force. It then clears and rebuilds the printer list, selects the preferred
        /// device, and reports the paths from the last install result.
        /// </summary>
        private void OnRescanPrintersClick(object sender, EventArgs e)
        {
            try
            {
                var setup = PlotterConfigInstaller.InstallPlotters(false);
                if (!setup.ExactInstalled && !setup.BlueprintInstalled)
                {
                    if (MessageBox.Show(LazyStrings.LoadString486(),
                        LazyStrings.LoadString487(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        setup = PlotterConfigInstaller.InstallPlotters(true);
                }
                var preferred = LazyStrings.LoadString484();
                PaperSizeCombo.Items.Clear();
                PopulatePrinterList();
                // SelectComboItem appends the preferred name if the rebuilt list lacks it, so it
                // is selected even when its plotter file was not found.
                SelectComboItem(PaperSizeCombo, preferred);
                LogMessage(LazyStrings.LoadString488() + setup.ExactPlotterPath + LazyStrings.LoadString489() + setup.BlueprintPlotterPath);
                MessageBox.Show(LazyStrings.LoadString490() + Path.GetFileName(setup.SourcePlotter) + LazyStrings.LoadString491() + setup.Folder + LazyStrings.LoadString492(),
                    LazyStrings.LoadString493(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex) { MessageBox.Show(LazyStrings.LoadString494() + ex.Message, LazyStrings.LoadString493(), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Needs an active document; without one it shows a notice and returns.
        /// </summary>
        private void OnRunPrintCommandClick(object sender, EventArgs e)
        {
            Document document = AcApp.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                MessageBox.Show(LazyStrings.LoadString495(), LazyStrings.LoadString496(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            try
            {
                // The string is queued to the command line with activation on, no wrap-up of
                // inactive documents and no echo. The log line therefore records the request, not
                // the command's completion.
                document.SendStringToExecute(LazyStrings.LoadString497(), true, false, false);
                LogMessage(LazyStrings.LoadString498());
            }
            catch (Exception ex) { MessageBox.Show(LazyStrings.LoadString499() + ex.Message, LazyStrings.LoadString496(), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Installs plot styles without forcing. When no files were copied, it asks and retries
        /// with force, then rebuilds the style list and reports the style folder.
        /// </summary>
        private void OnRefreshStylesClick(object sender, EventArgs e)
        {
            try
            {
                var result = PlotStyleInstaller.InstallPlotStyles(false);
                if (result.CopiedFiles.Count == 0)
                {
                    if (MessageBox.Show(LazyStrings.LoadString500(),
                        LazyStrings.LoadString501(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        result = PlotStyleInstaller.InstallPlotStyles(true);
                }
                // Cleared first because PopulatePlotStyles appends without clearing.
                PlotStyleCombo.Items.Clear();
                PopulatePlotStyles();
                // Reselects the LoadString502 style after the rebuild, appending it if it is
                // missing.
                SelectComboItem(PlotStyleCombo, LazyStrings.LoadString502());
                LogMessage(LazyStrings.LoadString503() + result.Folder);
                MessageBox.Show(LazyStrings.LoadString504() + result.Folder + LazyStrings.LoadString505(),
                    LazyStrings.LoadString506(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            catch (Exception ex) { MessageBox.Show(LazyStrings.LoadString507() + ex.Message, LazyStrings.LoadString506(), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>填充打印样式表下拉：优先选中指定的样式表，否则选中首个匹配项。</summary>
        private void PopulatePlotStyles()
        {
            var watch = Stopwatch.StartNew();
            // The placeholder goes in at index 0, so it becomes the selection when neither search
            // below finds a match.
            PlotStyleCombo.Items.Add(LazyStrings.LoadString482());
            try { PlotStyleInstaller.InstallPlotStyles(false); } catch { }
            // The style list is refreshed before it is read, so files copied by the install just
            // above are included.
            try { PlotConfigManager.RefreshList(RefreshCode.RefreshStyleList); } catch { }
            try
            {
                foreach (string styleSheet in AcDb.PlotSettingsValidator.Current.GetPlotStyleSheetList()) PlotStyleCombo.Items.Add(styleSheet);
            }
            catch { }

            // preferredIndex ends on the last item that exactly matches LoadString502 ignoring
            // case. fallbackIndex keeps the first item that equals LoadString508, or ends with
            // LoadString509 and contains one of three markers. For example, with a preferred match
            // at 2 and a fallback at 1, index 2 is selected.
            var preferredIndex = -1;
            var fallbackIndex = -1;
            for (var i = 0; i < PlotStyleCombo.Items.Count; i++)
            {
                var lower = PlotStyleCombo.Items[i].ToString().ToLowerInvariant();
                if (string.Equals(PlotStyleCombo.Items[i].ToString(), LazyStrings.LoadString502(), StringComparison.OrdinalIgnoreCase)) preferredIndex = i;
                if (lower == LazyStrings.LoadString508() && fallbackIndex < 0) fallbackIndex = i;
                if (fallbackIndex < 0 && lower.EndsWith(LazyStrings.LoadString509())
                    && (lower.Contains(LazyStrings.LoadString510()) || lower.Contains(LazyStrings.LoadString511()) || lower.Contains(LazyStrings.LoadString512())))
                    fallbackIndex = i;
            }
            // Picks the preferred match, else the fallback, else the placeholder at 0.
            PlotStyleCombo.SelectedIndex = preferredIndex >= 0 ? preferredIndex : fallbackIndex >= 0 ? fallbackIndex : 0;

            if (this.Visible) this.LogMessage(LazyStrings.LoadString513() + watch.ElapsedMilliseconds.ToString() + LazyStrings.GetString107());
            else this.DeferredLog.Add(LazyStrings.LoadString513() + watch.ElapsedMilliseconds.ToString() + LazyStrings.GetString107());
        }

        private string GetSelectedPlotStyle()
        {
            // The placeholder and an empty selection both become null, and BuildSchemeFromForm
            // then stores GetString42.
            var selected = PlotStyleCombo.SelectedItem?.ToString();
            return !string.IsNullOrEmpty(selected) && selected != LazyStrings.LoadString482() ? selected : null;
        }

        /// <summary>
        /// Returns null when nothing is selected.
        /// </summary>
        private string GetSelectedPrinter() => PaperSizeCombo.SelectedItem?.ToString();

        private PaperSizingMode GetPaperSizingMode()
        {
            // Index 1 gives FixedScale, index 2 gives FixedPaper, and anything else, including a
            // missing box, gives Original. These are the same indexes UpdateFixedControls tests.
            if (this.FormatBox is null) return PaperSizingMode.Original;
            if (this.FormatBox.SelectedIndex == 1) return PaperSizingMode.FixedScale;
            if (this.FormatBox.SelectedIndex == 2) return PaperSizingMode.FixedPaper;
            return PaperSizingMode.Original;
        }

        /// <summary>按图纸尺寸模式切换固定比值 / 纸张下拉框的启用状态。</summary>
        private void UpdateFixedControls()
        {
            // Each combo is enabled only in its own mode, and a missing FormatBox disables both.
            if (this.FixedScaleCombo is not null) this.FixedScaleCombo.Enabled = this.FormatBox is not null && this.FormatBox.SelectedIndex == 1;
            if (this.ExtensionBox is not null) this.ExtensionBox.Enabled = this.FormatBox is not null && this.FormatBox.SelectedIndex == 2;
        }

        /// <summary>固定比值：取最后一个冒号后的数值，无效时为 100。</summary>
        private double GetFixedScale()
        {
            // For example, "1:50" gives 50 and "1:2:25" gives 25. Parsing uses the invariant
            // culture without thousands separators, so "1,5", "abc" or "0" all give 100.
            var text = (this.FixedScaleCombo?.Text ?? LazyStrings.GetString42()).Trim();
            var colon = text.LastIndexOf(':');
            if (colon >= 0) text = text.Substring(colon + 1).Trim();
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : 100;
        }

        /// <summary>按纸张下拉返回横向图纸尺寸（mm）。</summary>
        private (double width, double height) GetFixedPaperSize()
        {
            // A null or unmatched selection falls to the default branch. Every pair is (width,
            // height), with width the larger side.
            var selected = ExtensionBox?.SelectedItem?.ToString();
            return selected switch
            {
                var paper when paper == LazyStrings.GetString167() => (297d, 210d),  // A4 横
                var paper when paper == LazyStrings.GetString169() => (594d, 420d),  // A2 横
                var paper when paper == LazyStrings.GetString170() => (841d, 594d),  // A1 横
                var paper when paper == LazyStrings.GetString171() => (1189d, 841d), // A0 横
                _ => (420d, 297d)                        // A3 横
            };
        }

        /// <summary>按大图框处理下拉返回对应策略。</summary>
        private OversizeMode GetOversizeMode()
        {
            // A null combo yields a null index, which reaches the default Off; index 1 gives Fit
            // and 2 gives Drop.
            return OversizeCombo?.SelectedIndex switch
            {
                1 => OversizeMode.Fit,
                2 => OversizeMode.Drop,
                _ => OversizeMode.Off
            };
        }

        /// <summary>把对话框当前的图框筛选 + 布局扫描参数装进 SizingOptions。</summary>
        private SizingOptions BuildPlotRequest()
        {
            var document = AcApp.DocumentManager.MdiActiveDocument;
            // Optional checkboxes that are missing default the option to true, except
            // EnableLogging, which defaults to false. TextHeightLimit is 70 when DecimalsUpDown is
            // missing.
            var options = new SizingOptions
            {
                SizingMode = DisabledRadio.Checked ? PlotSizingMode.LeftToRight : PlotSizingMode.TopToBottom,
                ForceOrientation = CenterPlotCheck.Checked,
                SkipHidden = BottomToTopCheck.Checked,
                EnableLogging = ExcludeEmptyCheck is not null && ExcludeEmptyCheck.Checked,
                EnableSheetMatching = PlotOption03 is null || PlotOption03.Checked,
                UseLayerFilter = DropInnerCheck is null || DropInnerCheck.Checked,
                ScaleToFit = DeepSearchCheck is null || DeepSearchCheck.Checked,
                ValidateNames = BackupAlgorithmCheck is null || BackupAlgorithmCheck.Checked,
                PreferLandscape = GlobalMetadataSearchCombo is null || GlobalMetadataSearchCombo.SelectedIndex == 0,
                TextHeightLimit = DecimalsUpDown is null ? 70 : (double)DecimalsUpDown.Value
            };
            // The scope radios map to FilterMode in the same order as ScopeIndex 1 to 4, and no
            // checked radio gives Auto.
            if (ScopeCurrentRadio.Checked) options.RotationMode = FilterMode.Unknown;
            else if (ScopeSecondRadio.Checked) options.RotationMode = FilterMode.Layout2;
            else if (ScopeNamedRadio.Checked) options.RotationMode = FilterMode.Model;
            else if (ScopeCustomRadio.Checked) options.RotationMode = FilterMode.Any2;
            else options.RotationMode = FilterMode.Auto;
            // With no active document, IsBatchMode and OutputSuffix keep their defaults.
            if (document != null)
            {
                // TileMode is false while a paper-space layout is current, so IsBatchMode is true
                // on layout tabs.
                options.IsBatchMode = !document.Database.TileMode;
                // The current layout name is used, with GetString42 when the lookup throws.
                try { options.OutputSuffix = AcDb.LayoutManager.Current.CurrentLayout; }
                catch { options.OutputSuffix = LazyStrings.GetString42(); }
            }
            // For example, the current scope gives false, the custom scope in model space gives
            // false, the custom scope on a layout gives true, and Auto gives true.
            options.UseScaleCache = options.RotationMode != FilterMode.Unknown
                && (options.RotationMode != FilterMode.Any2 || options.IsBatchMode);
            // Only the custom scope copies the form's selection state. Entries is a new list, so
            // later changes to PlotItems do not reach it.
            if (options.RotationMode == FilterMode.Any2)
            {
                options.ReportOnly = this.IsSelectionScope;
                options.Bounds = this.PlotExtents;
                options.TemplateId = this.LayoutObjectId;
                options.Entries = new List<BlockRef>(this.PlotItems);
            }
            // Both lists are copied, so the request is unaffected by later edits to the form's
            // frame layer and block lists.
            options.CustomPaperNames = new List<string>(this.FrameLayerNames);
            options.PreferredPaperNames = new List<string>(this.FrameBlockNames);
            return options;
        }
    }
}
