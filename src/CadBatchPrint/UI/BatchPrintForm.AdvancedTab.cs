/*
 * Builds the advanced settings tab of the batch print form as a two-by-two grid of cards:
 * detection, font repair, print and PDF, and extensions and layers. The inputs are kept in form
 * fields for the rest of the class to read. Small factory helpers create the number boxes and font
 * combo boxes. Two enable-sync methods grey out dependent controls to match their master checkbox,
 * both once after construction and on every later change. The font-repair handlers first check
 * feature access and that a document is active; the selection handler hides the form while the
 * AutoCAD editor prompts, then passes the picked object ids to DiagnoseAndRepairFonts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;
using CadBatchPrint.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using FlowDirection = System.Windows.Forms.FlowDirection;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        private void BuildAdvancedTab(TabPage page)
        {
            // The root layout has an 8-pixel absolute row above a 100% row. The empty Panel placed
            // at cell (0,0) occupies that spacer, so the card grid in row 1 starts 8 pixels below
            // the padding.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(8) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 8));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.Controls.Add(new Panel { Dock = DockStyle.Fill }, 0, 0);

            // Two 50% columns and two 50% rows, so each of the four cards gets an equal quarter of
            // the tab.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            // Detection
            var detect = CompactCard("识别质量");
            // With WrapContents and AutoScroll both off, rows that exceed the card's height are
            // clipped rather than wrapped into a new column or scrolled.
            var detectBody = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false, Padding = new Padding(2, 2, 0, 0) };
            _chkExcludeEmpty = CompactOption("自动排除空白图框");
            // Of the five detection options, only empty-frame exclusion starts unchecked; the
            // other four default to on.
            _chkLayoutFallback = CompactOption("布局无候选时按整张布局兜底"); _chkLayoutFallback.Checked = true;
            _chkDropInner = CompactOption("保留完整外图框，排除内部重复框"); _chkDropInner.Checked = true;
            _chkDeepSearch = CompactOption("深度检索嵌套图框块"); _chkDeepSearch.Checked = true;
            _chkBackupAlgorithm = CompactOption("启用标准尺寸备用识别"); _chkBackupAlgorithm.Checked = true;
            var detectChecks = CompactCheckGrid(_chkExcludeEmpty, _chkLayoutFallback, _chkDropInner, _chkDeepSearch, _chkBackupAlgorithm);

            var metaRow = new FlowLayoutPanel { Width = 400, Height = 32, WrapContents = false, Margin = new Padding(2, 0, 0, 0) };
            var metaLabel = AppTheme.Label("图号图名", 9F, false, AppTheme.Text); metaLabel.Margin = new Padding(0, 6, 12, 0);
            // Index 0, the smart global search, is the default metadata search mode.
            _cboMetadataSearch = AppTheme.ComboBox(240); _cboMetadataSearch.Items.AddRange(new object[] { "智能全局搜索", "仅明确属性/同行文字" }); _cboMetadataSearch.SelectedIndex = 0;
            metaRow.Controls.AddRange(new Control[] { metaLabel, _cboMetadataSearch });

            var confidenceRow = new FlowLayoutPanel { Width = 400, Height = 32, WrapContents = false, Margin = new Padding(2, 0, 0, 0) };
            var confidenceLabel = AppTheme.Label("最低识别置信度", 9F, false, AppTheme.Text); confidenceLabel.Margin = new Padding(0, 7, 12, 0);
            // User entry is held to the range 30–95, with 70 as the starting confidence.
            _numConfidence = new NumericUpDown { Width = 72, Minimum = 30, Maximum = 95, Value = 70, Font = AppTheme.Font(9F), Margin = new Padding(0, 3, 0, 0) };
            confidenceRow.Controls.Add(confidenceLabel); confidenceRow.Controls.Add(_numConfidence);

            var drawingOrderRow = new FlowLayoutPanel { Width = 400, Height = 32, WrapContents = false, Margin = new Padding(2, 0, 0, 0) };
            var drawingOrderLabel = AppTheme.Label("图号前缀顺序", 9F, false, AppTheme.Text);
            drawingOrderLabel.Margin = new Padding(0, 6, 12, 0);
            _txtDrawingPrefixOrder = new TextBox { Width = 250, Height = 28, Font = AppTheme.Font(8.5F), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 3, 0, 0) };
            // The tooltip documents the input format: a comma-separated priority list of
            // drawing-number prefixes, where an empty box means plain natural ordering.
            _tips.SetToolTip(_txtDrawingPrefixOrder, "用逗号分隔优先级，例如：建,结,水,暖,电。留空则只按图号自然排序。");
            drawingOrderRow.Controls.AddRange(new Control[] { drawingOrderLabel, _txtDrawingPrefixOrder });

            detectBody.Controls.AddRange(new Control[] { detectChecks, metaRow, confidenceRow, drawingOrderRow });
            detect.Controls.Add(detectBody);
            // Docking runs in reverse z-order. Bringing the Fill-docked body to the front makes it
            // dock last, so it takes only the space left by whatever the card already contains.
            detectBody.BringToFront();

            // Fonts
            var font = CompactCard("文字与字体修复");
            var fontBody = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false, Padding = new Padding(2, 2, 0, 0) };
            _chkRepairFontsDuringPrint = CompactOption("打印前临时修复缺失字体（不保存 DWG）");
            _chkRepairFontsDuringPrint.Checked = true;
            fontBody.Controls.Add(_chkRepairFontsDuringPrint);

            _chkAutoRepairFontsOnOpen = CompactOption("打开 DWG 自动问号修复");
            // The initial state comes from AutoOpenFontRepairSettingsStore, and the handler below
            // writes it back on every toggle. This option is persisted immediately rather than
            // only held in the field.
            _chkAutoRepairFontsOnOpen.Checked = AutoOpenFontRepairSettingsStore.LoadEnabled();
            _chkAutoRepairFontsOnOpen.CheckedChanged += (s, e) => AutoOpenFontRepairSettingsStore.SaveEnabled(_chkAutoRepairFontsOnOpen.Checked);
            _tips.SetToolTip(_chkAutoRepairFontsOnOpen, "勾选后，打开缺字体 DWG 时直接替换当前图纸中可安全修复的字体引用；不能替换的项目会提示。当前图会变为已修改，但不会自动保存。");
            fontBody.Controls.Add(_chkAutoRepairFontsOnOpen);

            var repairRow = new FlowLayoutPanel { Width = 400, Height = 31, WrapContents = false, Margin = new Padding(2, 1, 0, 0) };
            var selectRepair = AppTheme.Button("选择文字修复", true, 178); selectRepair.Height = 28; selectRepair.Margin = new Padding(0); selectRepair.Click += OnRepairSelectedText;
            var currentRepair = AppTheme.Button("检查全图字体", false, 168); currentRepair.Height = 28; currentRepair.Margin = new Padding(10, 0, 0, 0); currentRepair.Click += OnRepairCurrentDrawingFonts;
            repairRow.Controls.AddRange(new Control[] { selectRepair, currentRepair });
            fontBody.Controls.Add(repairRow);

            var fontButtonRow = new FlowLayoutPanel { Width = 400, Height = 31, WrapContents = false, Margin = new Padding(2, 0, 0, 0) };
            var importShx = AppTheme.Button("导入 SHX 字体（本机库）", false, 188); importShx.Height = 28; importShx.Margin = new Padding(0); importShx.Click += OnImportShxFonts;
            var advanced = AppTheme.Button("高级字体映射", false, 168); advanced.Height = 28; advanced.Margin = new Padding(10, 0, 0, 0); advanced.Click += OnAdvancedFontMapping;
            fontButtonRow.Controls.AddRange(new Control[] { importShx, advanced });
            fontBody.Controls.Add(fontButtonRow);

            // The fixed row heights of 20 px for the labels and 34 px for the combos add up to the
            // 54 px height of the grid.
            var fallbackGrid = new TableLayoutPanel { Width = 400, Height = 54, ColumnCount = 2, RowCount = 2, Margin = new Padding(2, 0, 0, 0) };
            fallbackGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            fallbackGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            fallbackGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
            fallbackGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            fallbackGrid.Controls.Add(AppTheme.Label("普通 SHX 安全兜底", 8F, false, AppTheme.Muted), 0, 0);
            fallbackGrid.Controls.Add(AppTheme.Label("中文大字体安全兜底", 8F, false, AppTheme.Muted), 1, 0);
            // The first entry is a sentinel that PreferredShxFont turns into an empty string.
            // Because QuickFontCombo uses DropDown style, any other font name can also be typed.
            _cboPreferredShx = QuickFontCombo(new[] { "自动安全选择", "txt.shx", "simplex.shx", "romans.shx" });
            _cboPreferredBigFont = QuickFontCombo(new[] { "自动安全选择", "gbcbig.shx", "hztxt.shx", "hzfs.shx", "china.shx" });
            fallbackGrid.Controls.Add(_cboPreferredShx, 0, 1);
            fallbackGrid.Controls.Add(_cboPreferredBigFont, 1, 1);
            fontBody.Controls.Add(fallbackGrid);

            var fontNote = AppTheme.Label("按缺失字体和文字样式修复，不会盲改“?”；已保存为 ?? 的原字符只能从原图或原字体恢复。", 8F, false, AppTheme.Muted);
            fontNote.MaximumSize = new Size(390, 0); fontNote.Margin = new Padding(2, 1, 0, 0);
            fontBody.Controls.Add(fontNote);
            font.Controls.Add(fontBody);
            fontBody.BringToFront();

            // Print
            var print = CompactCard("打印与 PDF");
            var printBody = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false, Padding = new Padding(2, 2, 0, 0) };
            var marginRow = new FlowLayoutPanel { Width = 400, Height = 32, WrapContents = false, Margin = new Padding(2, 0, 0, 0) };
            var marginLabel = AppTheme.Label("打印白边(mm)", 9F, false, AppTheme.Text); marginLabel.Margin = new Padding(0, 6, 10, 0);
            // Range 0–100 mm with a default of 0 and one decimal place, so the arrows step by 0.5.
            _numWhiteMargin = AdvancedNumber(0, 100, 0, 72, 1);
            _chkScaleWhiteMargin = CompactOption("加白时等比缩放内容"); _chkScaleWhiteMargin.Margin = new Padding(12, 6, 0, 0);
            marginRow.Controls.AddRange(new Control[] { marginLabel, _numWhiteMargin, _chkScaleWhiteMargin });
            _chkNoOuterFrame = CompactOption("不打印独立线/多段线外框");
            _chkPdfBookmarks = CompactOption("PDF 创建图号/图名书签"); _chkPdfBookmarks.Checked = true;
            // Keeping single-page PDFs and the delivery check is off by default; the label says
            // turning it off speeds up the final stage.
            _chkKeepIndividualPdfPages = CompactOption("保留单页 PDF和交付校验（关闭可加快收尾）"); _chkKeepIndividualPdfPages.Checked = false;
            _chkStandardPaperPadding = CompactOption("标准尺寸补白"); _chkStandardPaperPadding.Checked = true;
            _tips.SetToolTip(_chkStandardPaperPadding, "仅对 A4～A0 标准纸生效：内容未撑满纸张时居中补足标准比例；不改变加长纸、620mm 卷纸或其他自定义尺寸。打印白边会在此后叠加。");
            _chkPlotLineweights = CompactOption("打印对象线宽"); _chkPlotLineweights.Checked = true;
            _chkPlotTransparency = CompactOption("使用透明度打印"); _chkPlotTransparency.Checked = true;
            var printChecks = CompactCheckGrid(_chkNoOuterFrame, _chkPdfBookmarks, _chkKeepIndividualPdfPages, _chkStandardPaperPadding, _chkPlotLineweights, _chkPlotTransparency);

            var splitRow = new FlowLayoutPanel { Width = 400, Height = 32, WrapContents = false, Margin = new Padding(2, 0, 0, 0) };
            var splitLabel = AppTheme.Label("PDF 拆分", 9F, false, AppTheme.Text); splitLabel.Margin = new Padding(0, 6, 12, 0);
            // The order of these five entries fixes the index of each split mode; index 0, one PDF
            // per DWG, is the default.
            _cboPdfSplitMode = AppTheme.ComboBox(220); _cboPdfSplitMode.Items.AddRange(new object[] { "一个 DWG 一个 PDF", "每个图框单独 PDF", "相同短边合并", "相同尺寸合并", "相同比例合并" }); _cboPdfSplitMode.SelectedIndex = 0;
            splitRow.Controls.AddRange(new Control[] { splitLabel, _cboPdfSplitMode });

            var nameRow = new FlowLayoutPanel { Width = 400, Height = 32, WrapContents = false, Margin = new Padding(2, 0, 0, 0) };
            var nameLabel = AppTheme.Label("单框命名", 9F, false, AppTheme.Text); nameLabel.Margin = new Padding(0, 6, 12, 0);
            // The default single-frame name template combines the DWG name, frame index, drawing
            // number and drawing name. The tooltip lists the other placeholders and says duplicate
            // names get a sequence number.
            _txtSinglePdfNameTemplate = new TextBox { Width = 292, Height = 28, Text = "{dwg}_{index}_{drawingNo}_{drawingName}", Font = AppTheme.Font(8.5F), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 3, 0, 0) };
            _tips.SetToolTip(_txtSinglePdfNameTemplate, "用于“每个图框单独 PDF”。可用：{dwg}、{index}、{drawingNo}、{drawingName}、{paper}、{layout}；同名自动追加序号。\n默认：{dwg}_{index}_{drawingNo}_{drawingName}");
            nameRow.Controls.AddRange(new Control[] { nameLabel, _txtSinglePdfNameTemplate });

            var pdfPageRow = new FlowLayoutPanel { Width = 400, Height = 32, WrapContents = false, Margin = new Padding(2, 0, 0, 0) };
            var pdfPageLabel = AppTheme.Label("PDF 页面", 9F, false, AppTheme.Text); pdfPageLabel.Margin = new Padding(0, 6, 12, 0);
            _cboPdfPageSizeMode = AppTheme.ComboBox(290); _cboPdfPageSizeMode.Items.AddRange(new object[] { "原方案：由 PDF 驱动选纸", "精确尺寸：按列表打印尺寸生成" }); _cboPdfPageSizeMode.SelectedIndex = 0;
            pdfPageRow.Controls.AddRange(new Control[] { pdfPageLabel, _cboPdfPageSizeMode });

            var schemeRow = new FlowLayoutPanel { Width = 400, Height = 31, WrapContents = false, Margin = new Padding(2, 0, 0, 0) };
            _cboPrintSchemes = AppTheme.ComboBox(145);
            // DropDown style lets a new scheme name be typed before saving. SuggestAppend
            // completes the typed text from the names already in the list.
            _cboPrintSchemes.DropDownStyle = ComboBoxStyle.DropDown;
            _cboPrintSchemes.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _cboPrintSchemes.AutoCompleteSource = AutoCompleteSource.ListItems;
            var schemeSave = AppTheme.Button("保存", false, 76); schemeSave.Height = 28; schemeSave.Margin = new Padding(6, 1, 0, 0);
            var schemeApply = AppTheme.Button("应用", true, 76); schemeApply.Height = 28; schemeApply.Margin = new Padding(6, 1, 0, 0);
            var schemeDelete = AppTheme.Button("删除", false, 76); schemeDelete.Height = 28; schemeDelete.Margin = new Padding(6, 1, 0, 0);
            schemeSave.Click += OnSavePrintScheme; schemeApply.Click += OnApplyPrintScheme; schemeDelete.Click += OnDeletePrintScheme;
            schemeRow.Controls.AddRange(new Control[] { _cboPrintSchemes, schemeSave, schemeApply, schemeDelete });
            var schemeTransferRow = new FlowLayoutPanel { Width = 400, Height = 31, WrapContents = false, Margin = new Padding(2, 0, 0, 0) };
            var schemeImport = AppTheme.Button("导入方案", false, 112); schemeImport.Height = 28; schemeImport.Margin = new Padding(0);
            var schemeExport = AppTheme.Button("导出全部方案", false, 132); schemeExport.Height = 28; schemeExport.Margin = new Padding(10, 0, 0, 0);
            var layerCheck = AppTheme.Button("PDF图层检查", false, 116); layerCheck.Height = 28; layerCheck.Margin = new Padding(10, 0, 0, 0);
            schemeImport.Click += OnImportPrintSchemes; schemeExport.Click += OnExportPrintSchemes; layerCheck.Click += OnPdfLayerCapability;
            schemeTransferRow.Controls.AddRange(new Control[] { schemeImport, schemeExport, layerCheck });
            RefreshPrintSchemeList(null);

            // This AddRange, not the order of construction above, fixes the vertical order of the
            // rows. The PDF page row is built after the split and name rows but appears before
            // them.
            printBody.Controls.AddRange(new Control[] { marginRow, printChecks, pdfPageRow, splitRow, nameRow, schemeRow, schemeTransferRow });
            print.Controls.Add(printBody);
            printBody.BringToFront();

            // Extensions and layers
            var expert = CompactCard("扩展与图层");
            var expertBody = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false, Padding = new Padding(2, 2, 0, 0) };
            // Four columns sized at 25% each, added in the loop below; label row on top, numeric
            // inputs underneath.
            var expandGrid = new TableLayoutPanel { Width = 400, Height = 54, ColumnCount = 4, RowCount = 2, Margin = new Padding(2, 0, 0, 1) };
            var expandLabels = new[] { "左侧%", "右侧%", "顶部%", "底部%" };
            _numExpandLeft = AdvancedNumber(0, 100, 0, 72, 1); _numExpandRight = AdvancedNumber(0, 100, 0, 72, 1);
            _numExpandTop = AdvancedNumber(0, 100, 0, 72, 1); _numExpandBottom = AdvancedNumber(0, 100, 0, 72, 1);
            var expandInputs = new[] { _numExpandLeft, _numExpandRight, _numExpandTop, _numExpandBottom };
            // Labels and inputs are paired by index (0 left, 1 right, 2 top, 3 bottom). Each pass
            // adds a column style and places label i in row 0 and input i in row 1 of column i.
            for (int i = 0; i < 4; i++)
            {
                expandGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
                expandGrid.Controls.Add(AppTheme.Label(expandLabels[i], 8F, false, AppTheme.Muted), i, 0);
                expandGrid.Controls.Add(expandInputs[i], i, 1);
            }
            _chkExpandPlotWindow = CompactOption("按百分比扩展图框打印");
            // Each toggle of the master checkbox re-runs the sync, which enables or disables the
            // four percentage inputs together.
            _chkExpandPlotWindow.CheckedChanged += (s, e) => SetExpandControlsEnabled();
            _chkForceLayerStates = CompactOption("强制调整图层状态（打印后恢复）");
            // The three specific layer overrides below follow this master checkbox through
            // SetLayerStateControlsEnabled.
            _chkForceLayerStates.CheckedChanged += (s, e) => SetLayerStateControlsEnabled();
            _chkForceOffLayers = CompactOption("临时开启关闭图层");
            _chkForceFrozenLayers = CompactOption("临时解冻冻结图层");
            _chkForceNonPlotLayers = CompactOption("临时允许不可打印图层");
            var layerChecks = CompactCheckGrid(_chkForceLayerStates, _chkForceOffLayers, _chkForceFrozenLayers, _chkForceNonPlotLayers);
            var orientationRow = new FlowLayoutPanel { Width = 400, Height = 30, WrapContents = false, Margin = new Padding(2, 0, 0, 0) };
            _chkForceOrientation = CompactOption("统一出图方向"); _rdoForceLandscape = ScopeRadio("横向", false); _rdoForcePortrait = ScopeRadio("竖向", true);
            orientationRow.Controls.AddRange(new Control[] { _chkForceOrientation, _rdoForceLandscape, _rdoForcePortrait });
            expertBody.Controls.AddRange(new Control[] { _chkExpandPlotWindow, expandGrid, layerChecks, orientationRow });
            // CheckedChanged fires only on later changes, so these calls apply the masters'
            // starting state to the dependent controls once.
            SetExpandControlsEnabled(); SetLayerStateControlsEnabled();
            expert.Controls.Add(expertBody);
            expertBody.BringToFront();

            // Placement: detection top-left, fonts top-right, print top of the bottom row on the
            // left, and extensions bottom-right.
            grid.Controls.Add(detect, 0, 0);
            grid.Controls.Add(font, 1, 0);
            grid.Controls.Add(print, 0, 1);
            grid.Controls.Add(expert, 1, 1);
            root.Controls.Add(grid, 0, 1);
            page.Controls.Add(root);
        }

        /// <summary>
        /// Increment follows decimals: with 1 decimal the step is 0.5, with 0 it is 1. Minimum and
        /// Maximum are assigned before Value in the initializer, so the value is checked against
        /// the requested range.
        /// </summary>
        private static NumericUpDown AdvancedNumber(decimal min, decimal max, decimal value, int width, int decimals)
        {
            return new NumericUpDown
            {
                Minimum = min, Maximum = max, Value = value, Width = width,
                DecimalPlaces = decimals, Increment = decimals > 0 ? 0.5m : 1,
                Font = AppTheme.Font(8.5F), Margin = new Padding(0, 3, 8, 0)
            };
        }

        /// <summary>
        /// Each value becomes a list item and the first item is preselected. In both calls above
        /// that is the automatic sentinel, so the default is no explicit font.
        /// </summary>
        private static ComboBox QuickFontCombo(IEnumerable<string> values)
        {
            var combo = AppTheme.ComboBox(196);
            combo.DropDownStyle = ComboBoxStyle.DropDown;
            foreach (var value in values) combo.Items.Add(value);
            combo.SelectedIndex = 0;
            return combo;
        }

        private void SetExpandControlsEnabled()
        {
            // The null checks make this callable before the controls exist. A missing master
            // counts as unchecked, which disables the inputs.
            bool enabled = _chkExpandPlotWindow != null && _chkExpandPlotWindow.Checked;
            foreach (var input in new[] { _numExpandLeft, _numExpandRight, _numExpandTop, _numExpandBottom })
                if (input != null) input.Enabled = enabled;
        }

        private void SetLayerStateControlsEnabled()
        {
            bool enabled = _chkForceLayerStates != null && _chkForceLayerStates.Checked;
            foreach (var cb in new[] { _chkForceOffLayers, _chkForceFrozenLayers, _chkForceNonPlotLayers })
                if (cb != null) cb.Enabled = enabled;
        }

        private string PreferredShxFont()
        {
            // Text is read instead of SelectedItem, so typed names count. A null combo gives "",
            // surrounding spaces are trimmed (" simplex.shx " becomes "simplex.shx"), and the
            // sentinel maps to "" for no preference.
            string value = (_cboPreferredShx?.Text ?? "").Trim();
            return value == "自动安全选择" ? "" : value;
        }

        private string PreferredBigFont()
        {
            // Same mapping for the big-font combo: a null combo, empty text or the automatic
            // sentinel all yield "".
            string value = (_cboPreferredBigFont?.Text ?? "").Trim();
            return value == "自动安全选择" ? "" : value;
        }

        private void OnRepairCurrentDrawingFonts(object sender, EventArgs e)
        {
            // Returns silently when EnsureFeature reports false; the selected-text handler uses
            // the same "cad.repair" key.
            if (!EnsureFeature("cad.repair", "全图字体修复"))
                return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { MessageBox.Show("请先打开需要检查的 DWG。"); return; }
            // Passing null ids marks the whole-drawing check, unlike OnRepairSelectedText, which
            // passes the picked ids.
            DiagnoseAndRepairFonts(doc, null, "全图字体检查");
        }

        private void OnRepairSelectedText(object sender, EventArgs e)
        {
            if (!EnsureFeature("cad.repair", "选中文字修复"))
                return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { MessageBox.Show("请先打开需要修复的 DWG。"); return; }
            ObjectId[] ids = null;
            try
            {
                // The modeless form is hidden so the user can pick objects in the drawing window,
                // and doc is made the active document again before prompting.
                Hide();
                Application.DocumentManager.MdiActiveDocument = doc;
                var options = new PromptSelectionOptions
                {
                    MessageForAdding = "\n请选择需要检查/修复的文字或带属性图块：",
                    RejectObjectsOnLockedLayers = false
                };
                // A DXF OR group limits the pick to TEXT, MTEXT, ATTRIB, ATTDEF and INSERT
                // entities. INSERT lets block references be picked so their attributes can be
                // checked.
                var filter = new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Operator, "<OR"),
                    new TypedValue((int)DxfCode.Start, "TEXT"),
                    new TypedValue((int)DxfCode.Start, "MTEXT"),
                    new TypedValue((int)DxfCode.Start, "ATTRIB"),
                    new TypedValue((int)DxfCode.Start, "ATTDEF"),
                    new TypedValue((int)DxfCode.Start, "INSERT"),
                    new TypedValue((int)DxfCode.Operator, "OR>")
                });
                var res = doc.Editor.GetSelection(options, filter);
                // On cancel or an empty result, ids stays null. The finally block still restores
                // the form, and the check below skips the repair.
                if (res.Status != PromptStatus.OK || res.Value == null) return;
                ids = res.Value.GetObjectIds();
            }
            catch (System.Exception ex)
            {
                // Selection errors are logged and shown to the user. Because ids stays null, no
                // repair follows.
                Log("选择文字失败：" + ex.Message);
                MessageBox.Show("选择文字失败：" + ex.Message, "字体问号修复", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every exit from the try, including the early return, so the form always
                // reappears and regains focus.
                Show();
                BringToFront();
                Activate();
            }
            // The repair runs only after the form is back and outside the try, so its exceptions
            // are not caught here. For example, three picked objects produce the label "已选 3 个对象".
            if (ids != null && ids.Length > 0)
                DiagnoseAndRepairFonts(doc, ids, string.Format("已选 {0} 个对象", ids.Length));
        }
    }
}
