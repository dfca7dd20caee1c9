/*
 * Turns the form's plot, paper and detection controls, plus layers, block names and rectangular
 * areas picked in the AutoCAD editor, into a FrameDetectOptions snapshot for frame recognition.
 * The pick handlers hide the form and prompt in the editor, adding picks to form fields that
 * BuildOptions later copies. OnSmartRecognize locks the active document and runs
 * DetectWithVisibleProgress, which disables the form while frames are found, title-block data is
 * filled and results are refined. It then passes the candidates and warnings to a modeless review
 * form. The dedicated CTB set is installed quietly when styles are listed, or on demand with an
 * optional overwrite.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.PlottingServices;
using CadBatchPrint.Core;
using CadBatchPrint.Core.Frames;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
        {
        /// <summary>
        /// Installs the dedicated CTB set without overwriting. If that creates no file, the user
        /// may choose to reinstall with overwrite. The style combo is then rebuilt with the
        /// dedicated monochrome style selected. Any exception shows an error box and leaves the
        /// combo as it was.
        /// </summary>
        private void OnInstallDedicatedPlotStyles(object sender, EventArgs e)
        {
            try
            {
                var result = DedicatedPlotStyleService.Install(false);
                // The prompt is short-circuited, so it appears only when the first install created
                // no path, meaning every file already existed.
                if (result.CreatedPaths.Count == 0 && MessageBox.Show(
                        "五套春晖 CTB 已存在。是否恢复为插件内置版本？\r\n\r\n选择“是”会覆盖对这些春晖 CTB 的手工修改，不影响其它 CTB。",
                        "修复春晖打印样式", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    result = DedicatedPlotStyleService.Install(true);
                }
                // Clearing is required because PopulateStyles only appends, including its own
                // placeholder item; without it every entry would appear twice.
                _cboStyle.Items.Clear();
                PopulateStyles();
                SetComboText(_cboStyle, "春晖黑白.ctb");
                Log("solvafen CTB 套装已就绪：" + result.PlotStyleDirectory);
                MessageBox.Show(
                    "春晖打印样式套装已就绪：\r\n\r\n春晖原色.ctb　保留对象颜色和线宽\r\n春晖彩色线宽.ctb　保留颜色，规范 ACI 1–9 线宽\r\n春晖黑白.ctb　统一黑色，保留对象线宽\r\n春晖蓝图.ctb　统一蓝色，保留对象线宽\r\n春晖黑白淡显50%.ctb　统一黑色并淡显 50%\r\n\r\n目录：" + result.PlotStyleDirectory + "\r\n\r\n如列表未立即刷新，请重新打开面板；可用 AutoCAD 样式管理器继续微调。",
                    "春晖打印样式", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("安装春晖打印样式失败：" + ex.Message, "春晖打印样式", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Appends the placeholder at index 0, installs the dedicated styles without overwrite, and
        /// refreshes AutoCAD's style list so newly written files are listed. It then appends each
        /// style sheet name. Each step swallows its own failure, so the combo ends up with at least
        /// the placeholder. Callers must clear the combo first.
        /// </summary>
        private void PopulateStyles()
        {
            var stopwatch = Stopwatch.StartNew();
            _cboStyle.Items.Add("（不指定）");
            try
            {
                DedicatedPlotStyleService.Install(false);
            }
            catch
            {
            }
            try
            {
                PlotConfigManager.RefreshList(RefreshCode.RefreshStyleList);
            }
            catch
            {
            }
            try
            {
                foreach (string ss in PlotSettingsValidator.Current.GetPlotStyleSheetList())
                {
                    _cboStyle.Items.Add(ss);
                }
            }
            catch
            {
            }

            // Default pick order: the dedicated monochrome name (case-insensitive), then an exact
            // monochrome.ctb, then the first .ctb containing monochrome/黑白/grayscale, then the
            // placeholder. The exact-name test also requires monoIdx < 0, so an earlier fuzzy
            // match wins. Example: [placeholder, acad.ctb, grayscale.ctb, monochrome.ctb] gives
            // monoIdx 2 at i=2, and i=3 no longer qualifies, so index 2 is selected.
            int dedicatedIdx = -1, monoIdx = -1;
            for (int i = 0; i < _cboStyle.Items.Count; i++)
            {
                string s = _cboStyle.Items[i].ToString();
                string lower = s.ToLowerInvariant();
                if (string.Equals(s, "春晖黑白.ctb", StringComparison.OrdinalIgnoreCase)) dedicatedIdx = i;
                if (lower == "monochrome.ctb" && monoIdx < 0) monoIdx = i;
                if (monoIdx < 0 && lower.EndsWith(".ctb") &&
                    (lower.Contains("monochrome") || lower.Contains("黑白") || lower.Contains("grayscale"))) monoIdx = i;
            }
            _cboStyle.SelectedIndex = dedicatedIdx >= 0 ? dedicatedIdx : (monoIdx >= 0 ? monoIdx : 0);
            // Before the form is shown, the timing is buffered in _startupTimings instead of the
            // log.
            if (Visible) Log("读取打印样式：" + stopwatch.ElapsedMilliseconds + " ms");
            else _startupTimings.Add("读取打印样式：" + stopwatch.ElapsedMilliseconds + " ms");
        }

        /// <summary>
        /// Null means no plot style; this covers an empty selection and the placeholder entry.
        /// </summary>
        private string SelectedStyle()
        {
            string t = _cboStyle.SelectedItem?.ToString();
            return string.IsNullOrEmpty(t) || t == "（不指定）" ? null : t;
        }

        private string SelectedPrinter()
        {
            return _cboPrinter.SelectedItem?.ToString();
        }

        /// <summary>
        /// Index 1 is FixedScale, 2 is FixedPaper, and anything else, including a missing combo, is
        /// Automatic. These indices must stay in step with UpdatePaperModeControls.
        /// </summary>
        private PaperSizingMode SelectedPaperSizingMode()
        {
            if (_cboPaperSizing == null) return PaperSizingMode.Automatic;
            if (_cboPaperSizing.SelectedIndex == 1) return PaperSizingMode.FixedScale;
            if (_cboPaperSizing.SelectedIndex == 2) return PaperSizingMode.FixedPaper;
            return PaperSizingMode.Automatic;
        }

        /// <summary>
        /// Enables only the input that matches the sizing mode: the scale combo for index 1, the
        /// paper combo for index 2.
        /// </summary>
        private void UpdatePaperModeControls()
        {
            if (_cboFixedScale != null)
                _cboFixedScale.Enabled = _cboPaperSizing != null && _cboPaperSizing.SelectedIndex == 1;
            if (_cboFixedPaper != null)
                _cboFixedPaper.Enabled = _cboPaperSizing != null && _cboPaperSizing.SelectedIndex == 2;
        }

        /// <summary>
        /// Only the text after the last colon is parsed, with invariant culture. "1:50" gives 50,
        /// "200" gives 200, and "1:12,5" fails to parse. Unparsable, zero or negative values fall
        /// back to 100.
        /// </summary>
        private double SelectedFixedScaleDenominator()
        {
            string text = (_cboFixedScale?.Text ?? "").Trim();
            int colon = text.LastIndexOf(':');
            if (colon >= 0) text = text.Substring(colon + 1).Trim();
            return double.TryParse(text, System.Globalization.NumberStyles.Float,
                                   System.Globalization.CultureInfo.InvariantCulture,
                                   out double value) && value > 0 ? value : 100.0;
        }

        /// <summary>
        /// Returns landscape width × height in millimetres. An unknown or missing selection falls
        /// back to 420 × 297.
        /// </summary>
        private (double Width, double Height) SelectedFixedPaper()
        {
            switch (_cboFixedPaper?.SelectedItem?.ToString())
            {
                case "A4": return (297.0, 210.0);
                case "A2": return (594.0, 420.0);
                case "A1": return (841.0, 594.0);
                case "A0": return (1189.0, 841.0);
                default: return (420.0, 297.0);
            }
        }

        /// <summary>
        /// Index 1 crops at the original scale and 2 stops with a warning. Anything else, including
        /// a missing combo, scales down.
        /// </summary>
        private OversizeHandling SelectedOversizeHandling()
        {
            switch (_cboOversizeHandling?.SelectedIndex ?? 0)
            {
                case 1: return OversizeHandling.CropAtOriginalScale;
                case 2: return OversizeHandling.StopWithWarning;
                default: return OversizeHandling.ScaleDown;
            }
        }

        /// <summary>
        /// Takes a fresh snapshot of the UI on each call. Where an optional control is absent, its
        /// feature defaults to on, except ExcludeEmpty (off) and MinConfidence (70).
        /// </summary>
        private FrameDetectOptions BuildOptions()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            FrameDetectOptions options = new FrameDetectOptions
            {
                SortMode = _rdoColFirst.Checked ? FrameSortMode.ColumnsFirst : FrameSortMode.RowsFirst,
                RightToLeft = _chkRightToLeft.Checked,
                BottomToTop = _chkBottomToTop.Checked,
                ExcludeEmpty = _chkExcludeEmpty != null && _chkExcludeEmpty.Checked,
                UseLayoutSheetFallback = _chkLayoutFallback == null || _chkLayoutFallback.Checked,
                DropInnerContained = _chkDropInner == null || _chkDropInner.Checked,
                RecurseIntoBlocks = _chkDeepSearch == null || _chkDeepSearch.Checked,
                UseStandardSize = _chkBackupAlgorithm == null || _chkBackupAlgorithm.Checked,
                GlobalMetadataSearch = _cboMetadataSearch == null || _cboMetadataSearch.SelectedIndex == 0,
                MinConfidence = _numConfidence == null ? 70.0 : (double)_numConfidence.Value
            };

            // The first checked radio button in this order wins; if none is checked, the scope is
            // the current space.
            if (_rdoScopeModel.Checked) options.DetectScope = FrameDetectScope.ModelSpace;
            else if (_rdoScopeLayout.Checked) options.DetectScope = FrameDetectScope.LayoutSpace;
            else if (_rdoScopeBoth.Checked) options.DetectScope = FrameDetectScope.ModelAndLayout;
            else if (_rdoScopeSelected.Checked) options.DetectScope = FrameDetectScope.SelectedArea;
            else options.DetectScope = FrameDetectScope.CurrentSpace;

            if (doc != null)
            {
                // TileMode false means a paper-space layout is active. A failure to read the
                // layout name is stored as an empty string.
                options.CurrentSpaceIsLayout = !doc.Database.TileMode;
                try { options.CurrentLayoutName = LayoutManager.Current.CurrentLayout; }
                catch { options.CurrentLayoutName = ""; }
            }
            // Layouts are excluded for ModelSpace, and for SelectedArea unless the areas were
            // picked while a layout was current. Every other scope includes them.
            options.IncludeLayouts = options.DetectScope != FrameDetectScope.ModelSpace &&
                (options.DetectScope != FrameDetectScope.SelectedArea || options.CurrentSpaceIsLayout);

            // Area state is passed only for the SelectedArea scope. The list is copied so later
            // picks do not change options already built.
            if (options.DetectScope == FrameDetectScope.SelectedArea)
            {
                options.HasSelectedArea = _hasSelectedArea;
                options.SelectedAreaBounds = _selectedAreaBounds;
                options.SelectedAreaLayoutId = _selectedAreaLayoutId;
                options.SelectedAreas = new List<SelectedPrintArea>(_selectedAreas);
            }
            // Frame-source filters apply to every scope and are copied for the same reason.
            options.SelectedFrameLayers = new List<string>(_selectedFrameLayers);
            options.SelectedFrameBlockNames = new List<string>(_selectedFrameBlocks);
            return options;
        }

        /// <summary>
        /// Hides the form and lets the user select entities. With blocks enabled, a block reference
        /// adds its block name; a dynamic block uses its dynamic definition record, so its variants
        /// map to one name. Layers are added for the other entities. Names already present are
        /// skipped case-insensitively.
        /// </summary>
        private void OnPickFrameSources(object sender, EventArgs e)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { Log("没有打开的图纸，无法选择图层/块。"); return; }
            bool pickLayers = _chkPickFrameLayers == null || _chkPickFrameLayers.Checked;
            bool pickBlocks = _chkPickFrameBlocks == null || _chkPickFrameBlocks.Checked;
            // Both options off: the user is told before the form is hidden, so no restore is
            // needed.
            if (!pickLayers && !pickBlocks)
            { MessageBox.Show("请至少勾选“层”或“块”。", "选择图框来源", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            bool wasVisible = Visible;
            try
            {
                if (wasVisible) Hide();
                // Focuses the main window so the editor prompt receives keyboard and mouse input.
                Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Focus();
                var opts = new PromptSelectionOptions { MessageForAdding = "\n请选择代表图框的实体或图框块（可多选）：" };
                var res = doc.Editor.GetSelection(opts);
                // Returning on cancel still runs the finally block, which reshows the form and
                // refreshes the list.
                if (res.Status != PromptStatus.OK || res.Value == null) return;
                // The document is locked because this runs from a form event, outside any command
                // context.
                using (doc.LockDocument())
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in res.Value.GetObjectIds())
                    {
                        // A per-entity catch keeps one unreadable entity from aborting the rest of
                        // the selection.
                        try
                        {
                            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            if (ent == null) continue;
                            var br = ent as BlockReference;
                            bool hasBlock = false;
                            if (br != null && pickBlocks)
                            {
                                ObjectId btrId = br.IsDynamicBlock && !br.DynamicBlockTableRecord.IsNull
                                    ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                                var btr = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                                string blockName = btr?.Name;
                                if (!string.IsNullOrWhiteSpace(blockName) &&
                                    !_selectedFrameBlocks.Contains(blockName, StringComparer.OrdinalIgnoreCase))
                                    _selectedFrameBlocks.Add(blockName);
                                hasBlock = !string.IsNullOrWhiteSpace(blockName);
                            }
                            // A layer is recorded only when blocks are not picked or the entity
                            // yielded no block name. Example: with both options on, a block
                            // reference on layer FRAME adds only its block name.
                            if (pickLayers && (!hasBlock || !pickBlocks) && !string.IsNullOrWhiteSpace(ent.Layer) &&
                                !_selectedFrameLayers.Contains(ent.Layer, StringComparer.OrdinalIgnoreCase))
                                _selectedFrameLayers.Add(ent.Layer);
                        }
                        catch { }
                    }
                    tr.Commit();
                }
                Log($"已限定图框来源：图层 {_selectedFrameLayers.Count} 个，块 {_selectedFrameBlocks.Count} 个。");
            }
            catch (System.Exception ex)
            {
                Log("选择图层/块失败：" + ex.Message);
            }
            finally
            {
                // The form is reshown only if it was visible before and has not been disposed
                // meanwhile.
                if (wasVisible && !IsDisposed) { Show(); Activate(); }
                RefreshFrameSourceList();
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch, showing layers first and then block names, each with its
        /// prefix.
        /// </summary>
        private void RefreshFrameSourceList()
        {
            if (_lstSelectedSources == null) return;
            _lstSelectedSources.Items.Clear();
            foreach (string layer in _selectedFrameLayers)
                _lstSelectedSources.Items.Add("图层：" + layer);
            foreach (string blockName in _selectedFrameBlocks)
                _lstSelectedSources.Items.Add("块：" + blockName);
        }

        private void ClearFrameSources()
        {
            _selectedFrameLayers.Clear();
            _selectedFrameBlocks.Clear();
            RefreshFrameSourceList();
            Log("已清空图层/块限制，恢复智能识别全部来源。");
        }

    /// <summary>
    /// Ignored while a batch runs. Areas picked in a different drawing are discarded first. The
    /// user is then prompted for corner pairs until a prompt returns non-OK, such as on Esc, and
    /// each valid rectangle is appended.
    /// </summary>
    private void OnPickPrintArea(object sender, EventArgs e)
        {
            if (_batchRunning)
                return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                Log("没有打开的图纸，无法框选识别区域。");
                return;
            }
            if (_selectedAreas.Count > 0 &&
                !string.Equals(_selectedAreaSourcePath, doc.Name, StringComparison.OrdinalIgnoreCase))
                ClearSelectedAreas();
            _selectedAreaSourcePath = doc.Name;

            bool wasVisible = Visible;

            try
            {
                if (wasVisible)
                    Hide();
                Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Focus();
                Editor ed = doc.Editor;
                ObjectId spaceId = ObjectId.Null;
                string spaceName;
                // Records the layout that owns the current space, so each area keeps the space it
                // was picked in.
                using (Transaction trx = doc.Database.TransactionManager.StartTransaction())
                {
                    BlockTableRecord currentSpace =
                        trx.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                    if (currentSpace != null)
                        spaceId = currentSpace.LayoutId;
                    trx.Commit();
                }
                // The model space is named "Model"; otherwise the name of the current layout is
                // used.
                spaceName = doc.Database.TileMode
                    ? "Model"
                    : LayoutManager.Current.CurrentLayout;

                while (true)
                {
                    // Numbering continues after existing areas: with two areas already picked, the
                    // prompt asks for area 3.
                    int areaNumber = _selectedAreas.Count + 1;
                    PromptPointResult first = ed.GetPoint(
                        $"\n选择第 {areaNumber} 个识别区域第一个角点，按 Esc 结束: ");
                    if (first.Status != PromptStatus.OK)
                        break;
                    PromptCornerOptions cornerOptions = new PromptCornerOptions(
                        "\n选择识别区域对角点: ", first.Value);
                    PromptPointResult second = ed.GetCorner(cornerOptions);
                    if (second.Status != PromptStatus.OK)
                        break;
                    Extents3d rawBounds = WorkbenchSelectionBounds(
                        first.Value, second.Value, ed.CurrentUserCoordinateSystem);
                    Point3d a = rawBounds.MinPoint;
                    Point3d b = rawBounds.MaxPoint;
                    // A rectangle with width or height at or below 1e-6 is rejected and the loop
                    // prompts again.
                    if (b.X - a.X <= 0.000001 || b.Y - a.Y <= 0.000001)
                    {
                        ed.WriteMessage("\n区域过小，已忽略。");
                        continue;
                    }
                    // The single-area fields always follow the newest area, matching what
                    // SyncSelectedAreaState derives.
                    _selectedAreaBounds = new Extents3d(a, b);
                    _selectedAreaLayoutId = spaceId;
                    _selectedAreas.Add(new SelectedPrintArea
                    {
                        Bounds = _selectedAreaBounds,
                        LayoutId = spaceId,
                        SpaceName = spaceName
                    });
                    _hasSelectedArea = true;
                    // Adding any area switches the detection scope to the selected-area option.
                    _rdoScopeSelected.Checked = true;
                    Log($"已添加识别区域 {areaNumber}：{Math.Round(b.X - a.X)} × {Math.Round(b.Y - a.Y)}；只识别区域内原有图框。");
                }

                if (sender is Button button && _selectedAreas.Count > 0)
                    button.Text = "继续框选";
            }
            catch (System.Exception ex)
            {
                Log("选择识别区域失败：" + ex.Message);
            }
            finally
            {
                if (wasVisible && !IsDisposed)
                {
                    Show();
                    Activate();
                }
                RefreshSelectedAreaList();
                SaveWorkbenchTaskQuietly();
            }
        }

        /// <summary>
        /// Keeps the previous selection, clamped to the new range. Example: index 3 with two items
        /// left becomes 1, and -1 becomes 0.
        /// </summary>
        private void RefreshSelectedAreaList()
        {
            if (_lstSelectedAreas == null)
                return;
            int selected = _lstSelectedAreas.SelectedIndex;
            _lstSelectedAreas.Items.Clear();
            for (int i = 0; i < _selectedAreas.Count; i++)
            {
                Extents3d b = _selectedAreas[i].Bounds;
                _lstSelectedAreas.Items.Add(
                    string.Format("区域 {0}   {1} × {2}",
                        i + 1, Math.Round(b.MaxPoint.X - b.MinPoint.X),
                        Math.Round(b.MaxPoint.Y - b.MinPoint.Y)));
            }
            if (_lstSelectedAreas.Items.Count > 0)
                _lstSelectedAreas.SelectedIndex =
                    Math.Max(0, Math.Min(selected, _lstSelectedAreas.Items.Count - 1));
        }

        /// <summary>
        /// Removes by list index, which relies on RefreshSelectedAreaList listing the areas in
        /// _selectedAreas order.
        /// </summary>
        private void RemoveSelectedArea()
        {
            if (_lstSelectedAreas == null || _lstSelectedAreas.SelectedIndex < 0)
                return;
            _selectedAreas.RemoveAt(_lstSelectedAreas.SelectedIndex);
            SyncSelectedAreaState();
            RefreshSelectedAreaList();
        }

        /// <summary>
        /// Also forgets the source drawing, so the next pick on any drawing does not clear again.
        /// </summary>
        private void ClearSelectedAreas()
        {
            _selectedAreas.Clear();
            _selectedAreaSourcePath = "";
            SyncSelectedAreaState();
            RefreshSelectedAreaList();
        }

        /// <summary>
        /// Rederives the single-area fields from the last area. When no area is left, the flag and
        /// layout id are reset and the old bounds stay but are unused.
        /// </summary>
        private void SyncSelectedAreaState()
        {
            _hasSelectedArea = _selectedAreas.Count > 0;
            if (!_hasSelectedArea)
            {
                _selectedAreaLayoutId = ObjectId.Null;
                return;
            }
            SelectedPrintArea last = _selectedAreas[_selectedAreas.Count - 1];
            _selectedAreaBounds = last.Bounds;
            _selectedAreaLayoutId = last.LayoutId;
        }

        /// <summary>
        /// Detects frames, fills title-block data, refines the candidates, then fills display data,
        /// reporting stages at 0, the detector's own percentages, 95 and 98. The finally block
        /// restores the caller's progress callback, closes the progress form and re-enables this
        /// form even when detection throws.
        /// </summary>
        private List<FrameCandidate> DetectWithVisibleProgress(
            Database database, FrameDetectOptions detectOptions, string drawingName,
            Action<FrameDetectionProgress> externalProgress = null)
        {
            bool wasEnabled = Enabled;
            var previousProgress = detectOptions.ProgressChanged;
            // Reset first, so a failed run leaves no warnings from the previous run.
            _lastDetectionWarnings = new List<string>();
            using (var progressForm = new FrameScanProgressForm(drawingName))
            {
                try
                {
                    progressForm.Show(this);
                    progressForm.BringToFront();
                    // The form is disabled for the scan so its buttons cannot start another run
                    // while detection is in progress.
                    Enabled = false;
                    var initial = new FrameDetectionProgress { Percent = 0, Stage = "准备识别图框" };
                    progressForm.Report(initial);
                    if (externalProgress != null) externalProgress(initial);
                    // The chained callback sends each update to the progress form, to any handler
                    // already set on the options, and to the external listener.
                    detectOptions.ProgressChanged = progress =>
                    {
                        progressForm.Report(progress);
                        if (previousProgress != null) previousProgress(progress);
                        if (externalProgress != null) externalProgress(progress);
                    };
                    var detected = FrameDetector.Detect(database, detectOptions);

                    var titleProgress = new FrameDetectionProgress
                    {
                        Percent = 95,
                        Stage = "提取图号、图名和标题栏信息",
                        Processed = detected.Count,
                        Total = detected.Count
                    };
                    progressForm.Report(titleProgress);
                    if (externalProgress != null) externalProgress(titleProgress);
                    TitleBlockExtractor.Fill(database, detected, detectOptions.GlobalMetadataSearch);

                    var finalProgress = new FrameDetectionProgress
                    {
                        Percent = 98,
                        Stage = "复核并整理最终图框",
                        Processed = detected.Count,
                        Total = detected.Count
                    };
                    progressForm.Report(finalProgress);
                    if (externalProgress != null) externalProgress(finalProgress);
                    // Refinement runs on the list filled with title-block data, and display data
                    // is filled on the refined list. Warnings are copied only after both steps.
                    detected = FrameDetector.RefineAfterMetadata(detected);
                    TitleBlockExtractor.FillForDisplay(database, detected, detectOptions.GlobalMetadataSearch);
                    _lastDetectionWarnings = new List<string>(FrameDetector.Warnings);
                    foreach (string warning in _lastDetectionWarnings)
                        Log("识别复核提示：" + warning);
                    progressForm.Finish(detected.Count, _lastDetectionWarnings.Count);
                    return detected;
                }
                finally
                {
                    detectOptions.ProgressChanged = previousProgress;
                    progressForm.CloseAfterScan();
                    Enabled = wasEnabled;
                    if (wasEnabled && Visible)
                        Activate();
                }
            }
        }

        /// <summary>
        /// Hides this form and shows the review form modelessly. When the review closes, this form
        /// is brought back. If showing fails, this form is reshown and the exception is rethrown.
        /// </summary>
        private void ShowManualReview(RecognizeResultForm review)
        {
            if (review == null)
                return;
            review.Shown += (s, e) =>
            {
                try
                {
                    review.WindowState = FormWindowState.Normal;
                    review.BringToFront();
                    review.Activate();
                    // 稍后再提升一次，确保核对窗显示在最上层。
                    review.BeginInvoke(new Action(() =>
                    {
                        // The deferred raise runs on a later message, by which time the review may
                        // already be closed.
                        if (review.IsDisposed || review.Disposing) return;
                        review.BringToFront();
                        review.Activate();
                    }));
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            };
            // Skipped if the main form is gone; otherwise the main form is restored from hidden or
            // minimized.
            review.FormClosed += (s, e) =>
            {
                if (IsDisposed || Disposing) return;
                try
                {
                    Show();
                    WindowState = FormWindowState.Normal;
                    BringToFront();
                    Activate();
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            };
            Hide();
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(review);
                review.BringToFront();
                review.Activate();
            }
            catch
            {
                Show();
                throw;
            }
        }

        /// <summary>
        /// Starts from the last detection warnings and adds font-repair notes. Each note is
        /// inserted at index 0, so the final order runs failed checks, isolated question marks,
        /// literal question text, deferred styles, then the detection warnings. Identical strings
        /// are merged.
        /// </summary>
        private List<string> BuildBatchReviewWarnings(FontRepairReport fontRepair)
        {
            var warnings = new List<string>(_lastDetectionWarnings ?? new List<string>());
            if (fontRepair == null)
                return warnings;
            if (fontRepair.DeferredCount > 0)
            {
                // At most four distinct style names that cannot be repaired automatically are
                // listed.
                string styles = string.Join("、", fontRepair.Items
                    .Where(x => !x.CanAutoRepair && !string.IsNullOrWhiteSpace(x.StyleName))
                    .Select(x => x.StyleName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(4));
                warnings.Insert(0, $"字体需人工处理 {fontRepair.DeferredCount} 项" +
                    (string.IsNullOrWhiteSpace(styles) ? "" : "（样式：" + styles + "）") + "，未自动替换");
            }
            if (fontRepair.LiteralQuestionTextCount > 0)
            {
                warnings.Insert(0, $"发现 {fontRepair.LiteralQuestionTextCount} 个连续问号/替代字符文字，原字符可能已丢失，不能自动猜测");
            }
            if (fontRepair.IsolatedQuestionCandidateTextCount > 0)
            {
                warnings.Insert(0, $"发现 {fontRepair.IsolatedQuestionCandidateTextCount} 个孤立问号候选，请确认是否为正常标点");
            }
            if (fontRepair.FailedCount > 0)
                warnings.Insert(0, $"有 {fontRepair.FailedCount} 项字体检查失败，请查看主窗口日志");
            return warnings.Distinct().ToList();
        }

    /// <summary>
    /// 识别当前图纸并打开复核窗口。
    /// </summary>
    private void OnSmartRecognize(object sender, EventArgs e)
        {
            // Stops early when the feature check fails.
            if (!EnsureFeature("cad.print", "当前图纸识别与打印"))
                return;
            Document doc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                Log("没有打开的图纸，请先在 AutoCAD 中打开要打印的图。");
                MessageBox.Show(this, "没有打开的图纸，请先在 AutoCAD 中打开要打印的图。", "无法开始识别", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The selected-area scope needs at least one picked area before detection can run.
            if (_rdoScopeSelected.Checked && !_hasSelectedArea)
            {
                Log("当前选择了“框选识别区域”，请先点击“连续框选”添加至少一个识别区域。");
                MessageBox.Show(this, "当前选择了“框选识别区域”，请先点击“连续框选”添加至少一个识别区域。", "请先框选识别区域", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            BatchOutputOptions outputOptions = BuildCurrentOutputOptions();
            // A null output configuration stops recognition here.
            if (outputOptions == null)
                return;

            try
            {
                FrameDetectOptions detectOptions = BuildOptions();
                List<FrameCandidate> candidates;
                // The document stays locked for the whole detection, because the database is read
                // from a form event.
                using (doc.LockDocument())
                {
                    candidates = DetectWithVisibleProgress(
                        doc.Database, detectOptions, System.IO.Path.GetFileName(doc.Name), null);
                }
                Log($"当前图识别到 {candidates.Count} 个图框，正在打开复核窗口……");
                // The warnings are copied so that inserting the no-frame hint does not change
                // _lastDetectionWarnings.
                var reviewWarnings = new List<string>(_lastDetectionWarnings ?? new List<string>());
                if (candidates.Count == 0)
                {
                    Log("自动识别没有找到图框。请在核对窗口右上角点击“连续补框”，在 CAD 中依次框选漏掉的图纸；按 Esc 结束补框。");
                    reviewWarnings.Insert(0, "自动识别没有找到图框。请在核对窗口右上角点击“连续补框”，在 CAD 中依次框选漏掉的图纸；按 Esc 结束补框。");
                }
                RecognizeResultForm review = new RecognizeResultForm(doc, candidates, Log, SelectedStyle(),
                    SelectedPrinter(), false, outputOptions, reviewWarnings, SetOpenOutputFolderPreference);
                ShowManualReview(review);
            }
            catch (System.Exception ex)
            {
                string message = "识别失败：" + ex.Message;
                Log(message);
                MessageBox.Show(this, message + "\r\n\r\n请保留当前图纸并把此提示发给开发人员。", "图纸识别失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

    }
}
