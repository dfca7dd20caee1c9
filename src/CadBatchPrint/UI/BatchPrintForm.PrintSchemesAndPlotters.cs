/*
 * Connects the batch print form's controls to output options, saved print schemes and plotter
 * devices. BuildCurrentOutputOptions and ApplyAdvancedOutputOptions read the controls into a
 * BatchOutputOptions for the current drawing. CapturePrintScheme and ApplyPrintScheme move the
 * whole workbench state into and out of a PrintScheme, which the event handlers save, load,
 * delete, import and export through PrintSchemeStore. The current-drawing and batch output-folder
 * controls are kept in step by SyncOutputSettings, which a shared flag guards against re-entry.
 * The printer list is filled from the dedicated PC3 files, then the AutoCAD device list, and
 * Windows printers only when AutoCAD's list fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadBatchPrint.Core;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Copies the same-folder checkbox and the output-folder text from one control pair to the
        /// other; fromCurrent true makes the current-drawing pair the source. The assignments below
        /// can raise change events, and if these call back into this method, the
        /// _syncingOutputSettings flag makes the nested call return at once instead of copying back
        /// the other way.
        /// </summary>
        private void SyncOutputSettings(bool fromCurrent)
        {
            // Also returns early while any of the four controls is still null, so calls made
            // during form construction do nothing.
            if (_syncingOutputSettings
                || _chkCurrentSameDwgFolder == null
                || _chkSameDwgFolder == null
                || _txtCurrentOutputFolder == null
                || _txtOutputFolder == null) return;

            try
            {
                _syncingOutputSettings = true;
                if (fromCurrent)
                {
                    _chkSameDwgFolder.Checked = _chkCurrentSameDwgFolder.Checked;
                    _txtOutputFolder.Text = _txtCurrentOutputFolder.Text;
                }
                else
                {
                    _chkCurrentSameDwgFolder.Checked = _chkSameDwgFolder.Checked;
                    _txtCurrentOutputFolder.Text = _txtOutputFolder.Text;
                }

                // Each folder text box is editable only when its own same-folder box is unchecked.
                // The preserve-structure option follows only the batch checkbox.
                _txtCurrentOutputFolder.Enabled = !_chkCurrentSameDwgFolder.Checked;
                _txtOutputFolder.Enabled = !_chkSameDwgFolder.Checked;
                if (_chkPreserveDirectoryStructure != null)
                    _chkPreserveDirectoryStructure.Enabled = !_chkSameDwgFolder.Checked;
            }
            finally
            {
                // Cleared in finally so an exception during the copy cannot leave the flag set and
                // silently block every later sync.
                _syncingOutputSettings = false;
            }
        }

        // ---------- 当前图纸：参数 ----------

        private BatchOutputOptions BuildCurrentOutputOptions()
        {
            // If the current-drawing checkbox is absent, the source directory is used by default.
            // Item1 and Item2 of SelectedFixedPaper are the long and short edge in millimetres.
            var output = new BatchOutputOptions
            {
                UseSourceDirectory = _chkCurrentSameDwgFolder == null || _chkCurrentSameDwgFolder.Checked,
                OutputDirectory = _txtCurrentOutputFolder?.Text?.Trim() ?? "",
                PaperSizing = SelectedPaperSizingMode(),
                FixedPaperLongMm = SelectedFixedPaper().Item1,
                FixedPaperShortMm = SelectedFixedPaper().Item2,
                FixedScaleDenominator = SelectedFixedScaleDenominator(),
                Oversize = SelectedOversizeHandling(),
            };
            // The advanced options are applied after the basic ones so both paths share one
            // mapping of the advanced controls.
            ApplyAdvancedOutputOptions(output);

            // The text was trimmed above, so a whitespace-only folder counts as missing. The
            // method returns null rather than throwing, and callers must check for null before
            // printing.
            if (!output.UseSourceDirectory && string.IsNullOrWhiteSpace(output.OutputDirectory))
            {
                Log("请选择当前图纸 PDF 的另存目录。");
                return null;
            }
            return output;
        }

        private void ApplyAdvancedOutputOptions(BatchOutputOptions output)
        {
            if (output == null) return;
            // NumericUpDown values are decimal and are converted to double. A missing control
            // gives 0.
            output.WhiteMarginMm = (double)(_numWhiteMargin?.Value ?? 0);
            output.ScaleContentForWhiteMargin = _chkScaleWhiteMargin != null && _chkScaleWhiteMargin.Checked;
            // When the expand checkbox is off or missing, all four percentages become 0 whatever
            // the numeric boxes hold, so stale values there never widen the plot window.
            bool expand = _chkExpandPlotWindow != null && _chkExpandPlotWindow.Checked;
            output.ExpandLeftPercent = expand ? (double)(_numExpandLeft?.Value ?? 0) : 0;
            output.ExpandRightPercent = expand ? (double)(_numExpandRight?.Value ?? 0) : 0;
            output.ExpandTopPercent = expand ? (double)(_numExpandTop?.Value ?? 0) : 0;
            output.ExpandBottomPercent = expand ? (double)(_numExpandBottom?.Value ?? 0) : 0;
            // Options that default to on use "control == null || Checked", so a missing control
            // means enabled. Options that default to off use "!= null && Checked".
            output.PlotLineweights = _chkPlotLineweights == null || _chkPlotLineweights.Checked;
            output.PlotTransparency = _chkPlotTransparency == null || _chkPlotTransparency.Checked;
            output.DoNotPrintOuterFrame = _chkNoOuterFrame != null && _chkNoOuterFrame.Checked;
            output.CreatePdfBookmarks = _chkPdfBookmarks == null || _chkPdfBookmarks.Checked;
            output.KeepIndividualPdfPages = _chkKeepIndividualPdfPages == null || _chkKeepIndividualPdfPages.Checked;
            output.PadToStandardPaper = _chkStandardPaperPadding == null || _chkStandardPaperPadding.Checked;
            // Only index 1 selects ExactTarget. Index 0, -1 (nothing selected) or a missing combo
            // all give PreservePlotDevicePaper.
            output.PdfPageSize = (_cboPdfPageSizeMode?.SelectedIndex ?? 0) == 1
                ? PdfPageSizeMode.ExactTarget
                : PdfPageSizeMode.PreservePlotDevicePaper;
            // The three force flags are true only when the master checkbox and the individual
            // checkbox are both checked. For example, with the master off, a checked force-frozen
            // box still yields false.
            bool forceLayer = _chkForceLayerStates != null && _chkForceLayerStates.Checked;
            output.ForceOnOffLayers = forceLayer && _chkForceOffLayers != null && _chkForceOffLayers.Checked;
            output.ForceThawFrozenLayers = forceLayer && _chkForceFrozenLayers != null && _chkForceFrozenLayers.Checked;
            output.ForcePlotNonPlottableLayers = forceLayer && _chkForceNonPlotLayers != null && _chkForceNonPlotLayers.Checked;
            output.RepairFontsDuringPrint = _chkRepairFontsDuringPrint == null || _chkRepairFontsDuringPrint.Checked;
            output.PreferredShxFont = PreferredShxFont();
            output.PreferredBigFont = PreferredBigFont();
            output.ForceOrientation = _chkForceOrientation != null && _chkForceOrientation.Checked;
            output.LandscapeOrientation = _rdoForceLandscape != null && _rdoForceLandscape.Checked;
            // A blank template falls back to the default pattern of placeholders, and the same
            // default is repeated in CapturePrintScheme and ApplyPrintScheme.
            output.SinglePdfNameTemplate = string.IsNullOrWhiteSpace(_txtSinglePdfNameTemplate?.Text)
                ? "{dwg}_{index}_{drawingNo}_{drawingName}"
                : _txtSinglePdfNameTemplate.Text.Trim();
            output.DrawingNumberPrefixOrder = _txtDrawingPrefixOrder?.Text?.Trim() ?? "";
            // Blue-line output depends only on the selected printer name matching the blueprint
            // PC3 file name exactly, ignoring case. Any other device gives false, even one built
            // from the same settings.
            output.BlueprintBlueLines = string.Equals(SelectedPrinter(), "Zalbebex Blueprint PDF.pc3", StringComparison.OrdinalIgnoreCase);
            // Without the checkbox, the stored preference is used instead of a fixed default.
            output.OpenOutputFolderAfterPrint = _chkOpenOutputFolderAfterPrint != null
                ? _chkOpenOutputFolderAfterPrint.Checked
                : OutputFolderPreferenceStore.Load();
            // Maps the split combo index to a mode: 1 one file per frame, 2 by short edge, 3 by
            // paper, 4 by scale. 0, -1 or any other value falls back to a single combined PDF.
            switch (_cboPdfSplitMode?.SelectedIndex ?? 0)
            {
                case 1: output.PdfSplit = PdfSplitMode.OneFilePerFrame; break;
                case 2: output.PdfSplit = PdfSplitMode.GroupByShortEdge; break;
                case 3: output.PdfSplit = PdfSplitMode.GroupByPaper; break;
                case 4: output.PdfSplit = PdfSplitMode.GroupByScale; break;
                default: output.PdfSplit = PdfSplitMode.Combined; break;
            }
        }

        /// <summary>
        /// If the checkbox exists and differs from the requested value, only the checkbox is
        /// changed here. Otherwise, when the checkbox is missing or already matches, the value is
        /// written straight to OutputFolderPreferenceStore.
        /// </summary>
        private void SetOpenOutputFolderPreference(bool enabled)
        {
            if (_chkOpenOutputFolderAfterPrint != null && _chkOpenOutputFolderAfterPrint.Checked != enabled)
            {
                _chkOpenOutputFolderAfterPrint.Checked = enabled;
            }
            else
            {
                OutputFolderPreferenceStore.Save(enabled);
            }
        }

        /// <summary>
        /// Rebuilds the combo from the stored schemes. Passing null keeps whatever text the combo
        /// currently shows. Passing "" forces the fallback to the first stored scheme, or leaves
        /// the combo empty when none exist.
        /// </summary>
        private void RefreshPrintSchemeList(string selectName = null)
        {
            if (_cboPrintSchemes == null) return;
            string currentName = selectName ?? _cboPrintSchemes.Text;
            _cboPrintSchemes.Items.Clear();
            foreach (var scheme in PrintSchemeStore.Load())
                _cboPrintSchemes.Items.Add(scheme.Name);
            // Setting Text to a name that is not in the list leaves it as typed text and selects
            // no item.
            if (!string.IsNullOrWhiteSpace(currentName)) _cboPrintSchemes.Text = currentName;
            else if (_cboPrintSchemes.Items.Count > 0) _cboPrintSchemes.SelectedIndex = 0;
        }

        /// <summary>
        /// Snapshots every workbench control into a PrintScheme. Unlike ApplyAdvancedOutputOptions,
        /// most controls are used directly, so the form must be fully built before this is called.
        /// Combos are stored as raw text or indices, not as parsed paper sizes or scales.
        /// </summary>
        private PrintScheme CapturePrintScheme(string name)
        {
            // Scope encoding: 0 current drawing (also used when no radio is checked), 1 model, 2
            // layout, 3 both, 4 selected. This must match the array order in ApplyPrintScheme.
            int scopeIndex = _rdoScopeModel.Checked ? 1 :
                _rdoScopeLayout.Checked ? 2 :
                _rdoScopeBoth.Checked ? 3 :
                _rdoScopeSelected.Checked ? 4 : 0;
            // The frame layer and block lists are copied into new lists, so later changes to the
            // form's selections do not alter the saved scheme. The output folder comes from the
            // current-drawing pair, not the batch pair.
            return new PrintScheme
            {
                Name = name,
                Printer = SelectedPrinter() ?? "",
                PlotStyle = SelectedStyle() ?? "",
                ScopeIndex = scopeIndex,
                SortIndex = _rdoColFirst.Checked ? 1 : 0,
                RightToLeft = _chkRightToLeft.Checked,
                BottomToTop = _chkBottomToTop.Checked,
                ExcludeEmpty = _chkExcludeEmpty.Checked,
                LayoutFallback = _chkLayoutFallback.Checked,
                DropInner = _chkDropInner.Checked,
                DeepSearch = _chkDeepSearch.Checked,
                BackupAlgorithm = _chkBackupAlgorithm.Checked,
                GlobalMetadataSearch = _cboMetadataSearch == null || _cboMetadataSearch.SelectedIndex == 0,
                FrameLayers = new List<string>(_selectedFrameLayers),
                FrameBlockNames = new List<string>(_selectedFrameBlocks),
                MinConfidence = _numConfidence.Value,
                PaperSizingIndex = _cboPaperSizing.SelectedIndex,
                FixedPaper = _cboFixedPaper.Text,
                FixedScale = _cboFixedScale.Text,
                OversizeIndex = _cboOversizeHandling.SelectedIndex,
                UseSourceDirectory = _chkCurrentSameDwgFolder.Checked,
                OutputDirectory = _txtCurrentOutputFolder.Text,
                PreserveDirectoryStructure = _chkPreserveDirectoryStructure.Checked,
                WhiteMarginMm = _numWhiteMargin.Value,
                ScaleWhiteMargin = _chkScaleWhiteMargin.Checked,
                ExpandLeft = _numExpandLeft.Value,
                ExpandRight = _numExpandRight.Value,
                ExpandTop = _numExpandTop.Value,
                ExpandBottom = _numExpandBottom.Value,
                ExpandPlotWindow = _chkExpandPlotWindow.Checked,
                PlotLineweights = _chkPlotLineweights.Checked,
                PlotTransparency = _chkPlotTransparency.Checked,
                NoOuterFrame = _chkNoOuterFrame.Checked,
                StandardPaperPadding = _chkStandardPaperPadding.Checked,
                PdfBookmarks = _chkPdfBookmarks.Checked,
                KeepIndividualPdfPages = _chkKeepIndividualPdfPages == null || _chkKeepIndividualPdfPages.Checked,
                PdfSplitMode = _cboPdfSplitMode.SelectedIndex,
                PdfPageSizeMode = _cboPdfPageSizeMode?.SelectedIndex ?? 0,
                ForceLayerStates = _chkForceLayerStates.Checked,
                ForceOffLayers = _chkForceOffLayers.Checked,
                ForceFrozenLayers = _chkForceFrozenLayers.Checked,
                ForceNonPlotLayers = _chkForceNonPlotLayers.Checked,
                ForceOrientation = _chkForceOrientation.Checked,
                ForceLandscape = _rdoForceLandscape.Checked,
                RepairFontsDuringPrint = _chkRepairFontsDuringPrint.Checked,
                PreferredShxFont = PreferredShxFont(),
                PreferredBigFont = PreferredBigFont(),
                PickFrameLayers = _chkPickFrameLayers.Checked,
                PickFrameBlocks = _chkPickFrameBlocks.Checked,
                BatchReviewEachFile = _chkBatchReviewEachFile == null || _chkBatchReviewEachFile.Checked,
                CloseBatchDocuments = _chkCloseBatchDocuments == null || _chkCloseBatchDocuments.Checked,
                OpenOutputFolderAfterPrint = _chkOpenOutputFolderAfterPrint != null && _chkOpenOutputFolderAfterPrint.Checked,
                SinglePdfNameTemplate = string.IsNullOrWhiteSpace(_txtSinglePdfNameTemplate?.Text)
                    ? "{dwg}_{index}_{drawingNo}_{drawingName}"
                    : _txtSinglePdfNameTemplate.Text.Trim(),
                DrawingNumberPrefixOrder = _txtDrawingPrefixOrder?.Text?.Trim() ?? "",
            };
        }

        /// <summary>
        /// The scheme name is whatever is typed or selected in the scheme combo, trimmed. An
        /// existing name is found ignoring case, so "A1" and "a1" count as the same scheme and need
        /// confirmation before overwrite.
        /// </summary>
        private void OnSavePrintScheme(object sender, EventArgs e)
        {
            string name = (_cboPrintSchemes?.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("请在方案框中输入方案名称。", "保存打印方案", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (PrintSchemeStore.Load().Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                var answer = MessageBox.Show("同名方案已经存在，是否覆盖？", "保存打印方案", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (answer != DialogResult.Yes) return;
            }

            // Any failure in capturing or saving is shown to the user. The list is refreshed and
            // the save logged only after Save returns.
            try
            {
                // The scheme is captured at save time, so it reflects the controls at this moment,
                // not when the dialog opened.
                PrintSchemeStore.Save(CapturePrintScheme(name));
                RefreshPrintSchemeList(name);
                Log("已保存打印方案：" + name);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存方案失败：" + ex.Message, "保存打印方案", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnApplyPrintScheme(object sender, EventArgs e)
        {
            string name = (_cboPrintSchemes?.Text ?? "").Trim();
            // The lookup ignores case and takes the first match. An empty combo text simply finds
            // nothing and shows the not-found message.
            PrintScheme scheme = PrintSchemeStore.Load()
                .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (scheme == null)
            {
                MessageBox.Show("没有找到该打印方案。", "应用打印方案", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ApplyWorkbenchScheme(scheme);
        }

        /// <summary>
        /// A blank name returns without any prompt. The list refresh and log happen only when
        /// Delete returns true, and a false result shows nothing.
        /// </summary>
        private void OnDeletePrintScheme(object sender, EventArgs e)
        {
            string name = (_cboPrintSchemes?.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name)) return;
            if (MessageBox.Show("确定删除打印方案“" + name + "”？", "删除打印方案",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            if (PrintSchemeStore.Delete(name))
            {
                // Passing "" rather than null drops the deleted name from the combo text and moves
                // the selection to the first remaining scheme.
                RefreshPrintSchemeList("");
                Log("已删除打印方案：" + name);
            }
        }

        /// <summary>
        /// Exports every stored scheme to the chosen XML file. Cancelling the dialog returns before
        /// the store is touched.
        /// </summary>
        private void OnExportPrintSchemes(object sender, EventArgs e)
        {
            using (var dlg = new SaveFileDialog
            {
                Title = "导出全部打印方案",
                Filter = "春晖打印方案 (*.xml)|*.xml",
                DefaultExt = "xml",
                AddExtension = true,
                FileName = "春晖批打_打印方案.xml"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    PrintSchemeStore.ExportTo(dlg.FileName);
                    Log("已导出打印方案：" + dlg.FileName);
                    MessageBox.Show("打印方案已导出。", "导出打印方案", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("导出方案失败：" + ex.Message, "导出打印方案", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Before the file is read, the user picks how to treat name clashes. Yes overwrites local
        /// schemes of the same name, No keeps them, and Cancel aborts the import entirely.
        /// </summary>
        private void OnImportPrintSchemes(object sender, EventArgs e)
        {
            using (var dlg = new OpenFileDialog
            {
                Title = "导入打印方案",
                Filter = "春晖打印方案 (*.xml)|*.xml|所有文件 (*.*)|*.*",
                Multiselect = false
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                DialogResult overwrite = MessageBox.Show(
                    "导入时遇到同名方案，是否覆盖？\r\n\r\n选择“否”将保留本机同名方案。",
                    "导入打印方案",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);
                if (overwrite == DialogResult.Cancel) return;
                try
                {
                    // The count shown is exactly what ImportFrom returns, reported to the user as
                    // the number of schemes updated.
                    int count = PrintSchemeStore.ImportFrom(dlg.FileName, overwrite == DialogResult.Yes);
                    // Null keeps the current combo text, so the scheme the user was looking at
                    // stays selected if it still exists.
                    RefreshPrintSchemeList(null);
                    Log("已导入打印方案：" + count.ToString() + " 个，来源：" + dlg.FileName);
                    MessageBox.Show("导入完成，共更新 " + count.ToString() + " 个方案。", "导入打印方案", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("导入方案失败：" + ex.Message, "导入打印方案", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Informational only: it reports the device and mode and changes no setting.
        /// </summary>
        private void OnPdfLayerCapability(object sender, EventArgs e)
        {
            string printer = SelectedPrinter() ?? "（未选择）";
            // A device counts as PDF/PC3 if its name contains "PDF" anywhere or ends in ".pc3",
            // ignoring case. For example, "DWG To PDF.pc3" passes, while a Windows printer named
            // without either does not. The placeholder used when nothing is selected never passes.
            bool isPdfDevice = printer.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0
                               || printer.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase);
            bool preciseMode = _cboPdfPageSizeMode != null && _cboPdfPageSizeMode.SelectedIndex == 1;
            string layerText = isPdfDevice
                ? "当前设备属于 PDF/PC3 类设备。是否真正写入 PDF 图层，由该 PC3 的“PDF 选项/包含图层信息”决定。"
                : "当前设备不是明确的 PDF/PC3 设备，不能判断其是否支持 PDF 图层。";
            string modeText = preciseMode
                ? "当前选择“精确尺寸”模式。该模式优先保证 PDF 物理页面尺寸，后处理阶段不承诺保留可开关 PDF 图层。"
                : "当前选择“原方案”模式。若使用 AutoCAD PDF PC3 并在驱动中开启图层信息，最适合保留 PDF 图层。";
            MessageBox.Show(
                "当前打印设备：" + printer + "\r\n\r\n" +
                layerText + "\r\n\r\n" +
                modeText + "\r\n\r\n" +
                "春晖批打不会擅自修改共享 PC3。可在“当前图纸 → 管理打印机”中打开 AutoCAD 绘图仪管理器设置分辨率和 PDF 图层。",
                "PDF 图层与分辨率检查",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Writes a PrintScheme back into every control. Stored indices are clamped into range
        /// first, so a ScopeIndex of 7 checks the last radio (selected) and -2 checks the first
        /// (current).
        /// </summary>
        private void ApplyPrintScheme(PrintScheme s)
        {
            SetComboText(_cboPrinter, s.Printer);
            // A blank plot style selects the combo's "not specified" entry, so an empty value
            // replaces the previous selection instead of being skipped by SetComboText.
            SetComboText(_cboStyle, string.IsNullOrWhiteSpace(s.PlotStyle) ? "（不指定）" : s.PlotStyle);
            var scope = new[] { _rdoScopeCurrent, _rdoScopeModel, _rdoScopeLayout, _rdoScopeBoth, _rdoScopeSelected };
            scope[Math.Max(0, Math.Min(scope.Length - 1, s.ScopeIndex))].Checked = true;
            // Both sort radios are set explicitly so the result does not depend on which one was
            // checked before.
            _rdoColFirst.Checked = s.SortIndex == 1;
            _rdoRowFirst.Checked = s.SortIndex != 1;
            _chkRightToLeft.Checked = s.RightToLeft;
            _chkBottomToTop.Checked = s.BottomToTop;
            _chkExcludeEmpty.Checked = s.ExcludeEmpty;
            _chkLayoutFallback.Checked = s.LayoutFallback;
            _chkDropInner.Checked = s.DropInner;
            _chkDeepSearch.Checked = s.DeepSearch;
            _chkBackupAlgorithm.Checked = s.BackupAlgorithm;
            // true maps to index 0, the inverse of the encoding in CapturePrintScheme.
            if (_cboMetadataSearch != null)
                _cboMetadataSearch.SelectedIndex = s.GlobalMetadataSearch ? 0 : 1;
            // The selections are cleared and refilled with blank names dropped, then
            // RefreshFrameSourceList redraws the list from them.
            _selectedFrameLayers.Clear();
            _selectedFrameBlocks.Clear();
            if (s.FrameLayers != null)
                _selectedFrameLayers.AddRange(s.FrameLayers.Where(x => !string.IsNullOrWhiteSpace(x)));
            if (s.FrameBlockNames != null)
                _selectedFrameBlocks.AddRange(s.FrameBlockNames.Where(x => !string.IsNullOrWhiteSpace(x)));
            RefreshFrameSourceList();
            // NumericUpDown throws ArgumentOutOfRangeException for a Value outside
            // Minimum..Maximum, so stored numbers are clamped first. For example, 150 with a
            // maximum of 100 becomes 100.
            _numConfidence.Value = ClampDecimal(s.MinConfidence, _numConfidence.Minimum, _numConfidence.Maximum);
            _cboPaperSizing.SelectedIndex = Math.Max(0, Math.Min(_cboPaperSizing.Items.Count - 1, s.PaperSizingIndex));
            SetComboText(_cboFixedPaper, s.FixedPaper);
            // A blank fixed scale defaults to 1:100. SetComboTextOrValue lets a custom scale that
            // is not in the list stay as typed text.
            SetComboTextOrValue(_cboFixedScale, string.IsNullOrWhiteSpace(s.FixedScale) ? "1:100" : s.FixedScale);
            // Runs after the paper mode and fixed values are set so it works from the restored
            // state.
            UpdatePaperModeControls();
            _cboOversizeHandling.SelectedIndex = Math.Max(0, Math.Min(_cboOversizeHandling.Items.Count - 1, s.OversizeIndex));
            // Only the current-drawing folder pair is written here. The SyncOutputSettings(true)
            // call at the end copies it to the batch pair.
            _chkCurrentSameDwgFolder.Checked = s.UseSourceDirectory;
            _txtCurrentOutputFolder.Text = s.OutputDirectory ?? "";
            _chkPreserveDirectoryStructure.Checked = s.PreserveDirectoryStructure;
            _numWhiteMargin.Value = ClampDecimal(s.WhiteMarginMm, _numWhiteMargin.Minimum, _numWhiteMargin.Maximum);
            _chkScaleWhiteMargin.Checked = s.ScaleWhiteMargin;
            _numExpandLeft.Value = ClampDecimal(s.ExpandLeft, _numExpandLeft.Minimum, _numExpandLeft.Maximum);
            _numExpandRight.Value = ClampDecimal(s.ExpandRight, _numExpandRight.Minimum, _numExpandRight.Maximum);
            _numExpandTop.Value = ClampDecimal(s.ExpandTop, _numExpandTop.Minimum, _numExpandTop.Maximum);
            _numExpandBottom.Value = ClampDecimal(s.ExpandBottom, _numExpandBottom.Minimum, _numExpandBottom.Maximum);
            _chkExpandPlotWindow.Checked = s.ExpandPlotWindow;
            _chkPlotLineweights.Checked = s.PlotLineweights;
            _chkPlotTransparency.Checked = s.PlotTransparency;
            _chkNoOuterFrame.Checked = s.NoOuterFrame;
            _chkStandardPaperPadding.Checked = s.StandardPaperPadding;
            _chkPdfBookmarks.Checked = s.PdfBookmarks;
            if (_chkKeepIndividualPdfPages != null) _chkKeepIndividualPdfPages.Checked = s.KeepIndividualPdfPages;
            _cboPdfSplitMode.SelectedIndex = Math.Max(0, Math.Min(_cboPdfSplitMode.Items.Count - 1, s.PdfSplitMode));
            if (_cboPdfPageSizeMode != null) _cboPdfPageSizeMode.SelectedIndex = Math.Max(0, Math.Min(_cboPdfPageSizeMode.Items.Count - 1, s.PdfPageSizeMode));
            _chkForceLayerStates.Checked = s.ForceLayerStates;
            _chkForceOffLayers.Checked = s.ForceOffLayers;
            _chkForceFrozenLayers.Checked = s.ForceFrozenLayers;
            _chkForceNonPlotLayers.Checked = s.ForceNonPlotLayers;
            _chkForceOrientation.Checked = s.ForceOrientation;
            _rdoForceLandscape.Checked = s.ForceLandscape;
            _rdoForcePortrait.Checked = !s.ForceLandscape;
            _chkRepairFontsDuringPrint.Checked = s.RepairFontsDuringPrint;
            SetComboTextOrValue(_cboPreferredShx, string.IsNullOrWhiteSpace(s.PreferredShxFont) ? "自动安全选择" : s.PreferredShxFont);
            SetComboTextOrValue(_cboPreferredBigFont, string.IsNullOrWhiteSpace(s.PreferredBigFont) ? "自动安全选择" : s.PreferredBigFont);
            _chkPickFrameLayers.Checked = s.PickFrameLayers;
            _chkPickFrameBlocks.Checked = s.PickFrameBlocks;
            // The per-file review, close-documents and open-folder options are restored from a
            // scheme only while _workbenchReady is false. After that, applying a scheme leaves
            // them as they are.
            if (!_workbenchReady)
            {
                if (_chkBatchReviewEachFile != null) _chkBatchReviewEachFile.Checked = s.BatchReviewEachFile;
                if (_chkCloseBatchDocuments != null) _chkCloseBatchDocuments.Checked = s.CloseBatchDocuments;
                if (_chkOpenOutputFolderAfterPrint != null) _chkOpenOutputFolderAfterPrint.Checked = s.OpenOutputFolderAfterPrint;
            }
            if (_txtSinglePdfNameTemplate != null)
                _txtSinglePdfNameTemplate.Text = string.IsNullOrWhiteSpace(s.SinglePdfNameTemplate)
                    ? "{dwg}_{index}_{drawingNo}_{drawingName}"
                    : s.SinglePdfNameTemplate;
            if (_txtDrawingPrefixOrder != null)
                _txtDrawingPrefixOrder.Text = s.DrawingNumberPrefixOrder ?? "";
            // Enable states are recomputed last so they match the values just written, including
            // the expand and layer-force checkboxes.
            SetExpandControlsEnabled();
            SetLayerStateControlsEnabled();
            SyncOutputSettings(true);
        }

        /// <summary>
        /// A blank value leaves the current selection alone. A value not in the list is appended
        /// and selected; for example, a scheme's printer missing on this machine is still shown by
        /// name.
        /// </summary>
        private static void SetComboText(ComboBox combo, string value)
        {
            if (combo == null || string.IsNullOrWhiteSpace(value)) return;
            int idx = combo.FindStringExact(value);
            if (idx < 0) idx = combo.Items.Add(value);
            combo.SelectedIndex = idx;
        }

        /// <summary>
        /// Unlike SetComboText, an unlisted value is shown as editable text without being added to
        /// Items, and null becomes "".
        /// </summary>
        private static void SetComboTextOrValue(ComboBox combo, string value)
        {
            if (combo == null) return;
            int idx = combo.FindStringExact(value ?? "");
            if (idx >= 0) combo.SelectedIndex = idx;
            else combo.Text = value ?? "";
        }

        /// <summary>
        /// Returns min when value is below the range and max when it is above, otherwise the value
        /// itself.
        /// </summary>
        private static decimal ClampDecimal(decimal value, decimal min, decimal max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        // ---------- 数据 ----------

        private void PopulatePrinters()
        {
            // Appends to the existing items and never clears them; OnInstallDedicatedPlotters
            // clears the combo before calling again. The case-insensitive set skips duplicates, so
            // a device list entry differing only in case from a dedicated PC3 is not listed twice.
            var sw = Stopwatch.StartNew();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Action<string> add = name => { if (!string.IsNullOrWhiteSpace(name) && names.Add(name)) _cboPrinter.Items.Add(name); };
            // Creates missing dedicated PC3 files without forcing a rebuild. Any failure is
            // ignored so the list still fills from the other sources.
            try { DedicatedPlotterService.Install(false); } catch { }
            // Added first and unconditionally, so the list is never empty and SelectedIndex 0
            // below always selects this device.
            add("DWG To PDF.pc3");
            if (DedicatedPlotterService.Exists("Zalbebex Exact PDF.pc3")) add("Zalbebex Exact PDF.pc3");
            if (DedicatedPlotterService.Exists("Zalbebex Blueprint PDF.pc3")) add("Zalbebex Blueprint PDF.pc3");

            // fromAcad becomes true only if the AutoCAD device list was read without throwing.
            // Windows printers are used only as a fallback when it fails.
            bool fromAcad = false;
            try
            {
                var validator = Autodesk.AutoCAD.DatabaseServices.PlotSettingsValidator.Current;
                var devices = validator.GetPlotDeviceList();
                foreach (string d in devices) add(d);
                fromAcad = true;
            }
            catch { }
            if (!fromAcad)
            {
                try { foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) add(p); } catch { }
            }
            _cboPrinter.SelectedIndex = 0;
            // Timing goes to the visible log, or into _startupTimings while the form is not yet
            // shown.
            if (Visible) Log("读取打印设备：" + sw.ElapsedMilliseconds + " ms"); else _startupTimings.Add("读取打印设备：" + sw.ElapsedMilliseconds + " ms");
        }

        /// <summary>
        /// Install(false) creates only missing files. When neither dedicated file was newly
        /// created, the user may choose Install(true) to regenerate both.
        /// </summary>
        private void OnInstallDedicatedPlotters(object sender, EventArgs e)
        {
            try
            {
                DedicatedPlotterInstallResult result = DedicatedPlotterService.Install(false);
                if (!result.ExactCreated && !result.BlueprintCreated
                    && MessageBox.Show(
                        "两套春晖专用 PC3 已存在。是否从 AutoCAD 官方高质量 PDF 预设重新生成？\r\n\r\n这只覆盖 Zalbebex 专用文件，不修改 AutoCAD 原始 PC3。",
                        "修复专用 PC3",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    result = DedicatedPlotterService.Install(true);
                }

                string preferredName = "Zalbebex Exact PDF.pc3";
                // The combo is cleared before PopulatePrinters because that method only appends.
                // PopulatePrinters calls Install(false) again, which does not force a rebuild.
                _cboPrinter.Items.Clear();
                PopulatePrinters();
                // Selects the exact PC3 after the refresh. If it did not make it into the list,
                // SetComboText appends it so it is still selected.
                SetComboText(_cboPrinter, preferredName);
                Log("专用 PC3 已就绪：" + result.ExactPath + "；" + result.BlueprintPath);
                MessageBox.Show(
                    "专用 PC3 已就绪：\r\n\r\nZalbebex Exact PDF.pc3\r\n用于高质量精确 PDF。\r\n\r\nZalbebex Blueprint PDF.pc3\r\n在春晖批打中选择后，输出蓝色线条 PDF，原 DWG 颜色会自动恢复。\r\n\r\n来源：" +
                    Path.GetFileName(result.SourcePath) +
                    "\r\n目录：" + result.PlotterDirectory +
                    "\r\n\r\n若设备列表未立即刷新，请重新打开面板或重启 AutoCAD。",
                    "春晖专用 PC3",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("安装专用 PC3 失败：" + ex.Message, "春晖专用 PC3", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OnManagePlotters(object sender, EventArgs e)
        {
            // SendStringToExecute needs a document to run in, so the handler stops when none is
            // active.
            Document doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                MessageBox.Show("请先打开一个 AutoCAD 图纸。", "打印设备管理", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // _. 强制使用 ACAD 英文命令
                doc.SendStringToExecute("_.PLOTTERMANAGER ", true, false, false);
                Log("已打开 AutoCAD 绘图仪管理器；修改或新增 PC3 后请重新打开春晖批打刷新列表。");
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开绘图仪管理器：" + ex.Message, "打印设备管理", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
