/*
 * Turns a task's sizing defaults plus an optional per-sheet override into the final paper, scale,
 * orientation, plot window and plot style for one sheet, and formats those results as labels.
 * Resolve is the only producer. It picks the sizing mode, gets the content paper from
 * OutputSizingMath and can pad it to standard paper. It then grows the plot window by the
 * expansion percentages and chooses the orientation. Last, it spends any white margin either by
 * shrinking the content or by enlarging the page. The label properties and GetLayoutGeometry only
 * read the values Resolve stored.
 */
using System;
using System.Globalization;
using CadBatchPrint.Core.Frames;

namespace CadBatchPrint.Core
{
    public sealed class EffectiveSheetSettings
    {
        public OutputPaperRequest ContentPaper { get; private set; }
        public OutputPaperRequest PagePaper { get; private set; }
        public OutputSizingMode SizingMode { get; private set; }
        public SheetSettingSource SizingSource { get; private set; }
        /// <summary>
        /// True only when Resolve applied a FixedScale or FixedPaper override; Inherit or no
        /// override leaves it false.
        /// </summary>
        public bool HasSheetOverride { get { return SizingSource == SheetSettingSource.Sheet; } }
        public bool IsFixedScale { get { return SizingMode == OutputSizingMode.FixedScale; } }
        /// <summary>
        /// Denominator N of the effective 1:N scale after any white-margin shrink; zero means no
        /// scale could be derived, and the labels fall back to the fit-to-paper wording.
        /// </summary>
        public double ScaleDenominator { get; private set; }
        /// <summary>
        /// The 1:N scale before the white-margin shrink, used to show the before and after pair in
        /// ScaleExplanation.
        /// </summary>
        public double RequestedScaleDenominator { get; private set; }
        public double ContentScaleFactor { get; private set; }
        /// <summary>
        /// The factor comes from floating-point division, so a small tolerance keeps a factor of
        /// essentially 1.0 from counting as a shrink.
        /// </summary>
        public bool MarginChangesScale { get { return ContentScaleFactor < 0.999999999; } }
        /// <summary>
        /// Plot window corner and size are in drawing units, measured from the lower-left corner of
        /// the unexpanded window, so expanding to the left makes MinX negative.
        /// </summary>
        public double PlotWindowMinX { get; private set; }
        public double PlotWindowMinY { get; private set; }
        public double PlotWindowWidth { get; private set; }
        public double PlotWindowHeight { get; private set; }
        /// <summary>
        /// Page size follows PagePaper, which already includes any white margin added to the paper,
        /// with the sides swapped by orientation.
        /// </summary>
        public double PageWidthMm { get { return LandscapeOrientation ? PagePaper.LongMm : PagePaper.ShortMm; } }
        public double PageHeightMm { get { return LandscapeOrientation ? PagePaper.ShortMm : PagePaper.LongMm; } }
        /// <summary>
        /// Window size before expansion, padding or margin growth; GetLayoutGeometry uses it to
        /// place the actual content inside the larger plot window.
        /// </summary>
        public double OriginalWindowWidth { get; private set; }
        public double OriginalWindowHeight { get; private set; }
        public bool LandscapeOrientation { get; private set; }
        public string PlotStyle { get; private set; }
        public SheetSettingSource PlotStyleSource { get; private set; }

        public string SourceLabel
        {
            get { return SizingSource == SheetSettingSource.Sheet ? "单张设置" : SizingSource == SheetSettingSource.Task ? "任务默认" : "图框识别"; }
        }

        public string ScaleLabel
        {
            get
            {
                if (ScaleDenominator <= 0.0) return "适合纸张";
                // Fixed scale shows an exact 1:N, with a prefix when the white margin changed it;
                // fit-to-paper modes show N as an approximation because it was computed from the
                // fit.
                string base1 = IsFixedScale ? (MarginChangesScale ? "白边后 1:" : "1:") : "适合纸张，约 1:";
                return base1 + ScaleDenominator.ToString("0.###", CultureInfo.InvariantCulture);
            }
        }

        public string ScaleExplanation
        {
            get
            {
                // Example: a requested 1:100 with a content factor of 0.9 reads as original 1:100
                // and actual 1:111.111; when no shrink happened the text is empty.
                return MarginChangesScale
                    ? "加白等比缩内容：原 1:" + RequestedScaleDenominator.ToString("0.###", CultureInfo.InvariantCulture) +
                      " → 实际 1:" + ScaleDenominator.ToString("0.###", CultureInfo.InvariantCulture) +
                      "，纸张不变、内容居中"
                    : "";
            }
        }

        public string PaperLabel
        {
            get
            {
                // Uses FormatPaper's 0.01 mm match, so a 420.5 by 297 page is shown as dimensions
                // here, while PaperName still calls it A3.
                return FormatPaper(PagePaper.LongMm, PagePaper.ShortMm);
            }
        }

        public string PaperName
        {
            get
            {
                // Long and short sides of A0 to A4 in millimetres, indexed so that index i names
                // paper Ai.
                double[] longs = new double[] { 1189d, 841d, 594d, 420d, 297d };
                double[] shorts = new double[] { 841d, 594d, 420d, 297d, 210d };
                // First try an exact size, within 1 mm on both sides.
                for (int i = 0; i < longs.Length; i++)
                    if (Math.Abs(PagePaper.LongMm - longs[i]) <= 1d && Math.Abs(PagePaper.ShortMm - shorts[i]) <= 1d)
                        return "A" + i;
                string[] suffixes = new[] { "+1/4", "+1/2", "+3/4", "+1" };
                // Then, for A0 to A3 only, a matching short side with a long side at 1.25, 1.5,
                // 1.75 or 2 times the base gets a suffix; for example, 297 by 630 matches A3 (420
                // × 1.5) and returns A3+1/2.
                for (int i = 0; i < 4; i++)
                {
                    if (Math.Abs(PagePaper.ShortMm - shorts[i]) <= 1d)
                    {
                        for (int k = 1; k <= 4; k++)
                            if (Math.Abs(PagePaper.LongMm - longs[i] * (1d + k * .25d)) <= 1d)
                                return "A" + i + suffixes[k - 1];
                        // A longer long side that hits none of the steps is reported as an
                        // extended sheet of that base size; a shorter one falls through to the
                        // next base size.
                        if (PagePaper.LongMm > longs[i]) return "A" + i + "加长";
                    }
                }
                return "自定义";
            }
        }

        /// <summary>
        /// Lays the sheet out on the page in millimetres: the plot window is centred on the page,
        /// and the original content window keeps its offset inside it.
        /// </summary>
        public SheetLayoutGeometry GetLayoutGeometry()
        {
            // ScaleDenominator N becomes 1/N mm per drawing unit; with no scale, every rectangle
            // collapses to zero size.
            double scale = ScaleDenominator > 0.0 ? 1.0 / ScaleDenominator : 0.0;
            double contentCenterX = PlotWindowMinX + PlotWindowWidth * 0.5;
            double contentCenterY = PlotWindowMinY + PlotWindowHeight * 0.5;
            // Example: a page 420 wide at scale 1 with an original width of 100 and 10% left
            // expansion has a window centre of 45. The content starts at 210 − 45 = 165 and ends
            // at 265, while the 110-wide plot window spans 155 to 265. The right edges coincide
            // because nothing was added on the right.
            return new SheetLayoutGeometry
            {
                PageWidthMm = PageWidthMm,
                PageHeightMm = PageHeightMm,
                ScaleMmPerDrawingUnit = scale,
                IsScaleEstimate = !IsFixedScale,
                ContentBounds = new SheetLayoutRectangle
                {
                    LeftMm = PageWidthMm * 0.5 - contentCenterX * scale,
                    BottomMm = PageHeightMm * 0.5 - contentCenterY * scale,
                    WidthMm = OriginalWindowWidth * scale,
                    HeightMm = OriginalWindowHeight * scale
                },
                PlotWindowBounds = new SheetLayoutRectangle
                {
                    LeftMm = (PageWidthMm - PlotWindowWidth * scale) * 0.5,
                    BottomMm = (PageHeightMm - PlotWindowHeight * scale) * 0.5,
                    WidthMm = PlotWindowWidth * scale,
                    HeightMm = PlotWindowHeight * scale
                }
            };
        }

        /// <summary>
        /// Throws on a null request, on a non-positive override value, or on an override mode other
        /// than Inherit, FixedScale or FixedPaper. The order matters: padding needs the unpadded
        /// content paper, orientation needs the expanded and padded window, and the white margin
        /// needs both the orientation and the requested scale.
        /// </summary>
        public static EffectiveSheetSettings Resolve(EffectiveSheetRequest request)
        {
            if (request == null) throw new ArgumentNullException("request");
            OutputSizingMode mode = request.TaskSizingMode;
            // Without an override, fit-to-paper sizing counts as detected from the frame, and any
            // other task mode counts as a task default.
            SheetSettingSource source = mode == OutputSizingMode.FitPaper ? SheetSettingSource.Detected : SheetSettingSource.Task;
            double longMm = request.TaskPaperLongMm;
            double shortMm = request.TaskPaperShortMm;
            double scale = request.TaskScaleDenominator;
            SheetSizingOverride ov = request.Override;
            // A null override, or Inherit, leaves the task defaults in place.
            if (ov != null && ov.Mode != SheetSizingOverrideMode.Inherit)
            {
                source = SheetSettingSource.Sheet;
                // Fixed scale replaces only the scale, and fixed paper only the paper sides; the
                // other task value stays as it was.
                if (ov.Mode == SheetSizingOverrideMode.FixedScale)
                {
                    SheetSizingOverride.RequirePositive(ov.ScaleDenominator, "ScaleDenominator");
                    mode = OutputSizingMode.FixedScale;
                    scale = ov.ScaleDenominator;
                }
                else if (ov.Mode == SheetSizingOverrideMode.FixedPaper)
                {
                    SheetSizingOverride.RequirePositive(ov.PaperLongMm, "PaperLongMm");
                    SheetSizingOverride.RequirePositive(ov.PaperShortMm, "PaperShortMm");
                    mode = OutputSizingMode.FixedPaper;
                    longMm = ov.PaperLongMm;
                    shortMm = ov.PaperShortMm;
                }
                else throw new ArgumentOutOfRangeException("Mode", "无法识别单张图纸的规格覆盖方式。");
            }

            // Gives the content paper and, when the mode fixes a scale, its mm per drawing unit; a
            // zero scale there means the sheet is fitted to the paper.
            OutputPaperRequest content = OutputSizingMath.Calculate(
                mode, request.FrameWidth, request.FrameHeight,
                request.DetectedPaperLongMm, request.DetectedPaperShortMm,
                longMm, shortMm, scale);
            // Kept because CalculateWindowExpansion below works from the paper before padding.
            OutputPaperRequest unpaddedContent = content;
            if (request.PadToStandardPaper) content = StandardPaperPaddingMath.Apply(content);
            // A missing plot window (zero or negative) falls back to the frame size.
            double pageContentWidth = request.PlotWindowWidth > 0.0 ? request.PlotWindowWidth : request.FrameWidth;
            double pageContentHeight = request.PlotWindowHeight > 0.0 ? request.PlotWindowHeight : request.FrameHeight;
            double originalWindowWidth = pageContentWidth;
            double originalWindowHeight = pageContentHeight;
            // 先确定参与方向判断的内容矩形（含四方向扩边），再决定横竖版。
            double leftExpansion = pageContentWidth * Math.Max(0.0, request.ExpandLeftPercent) / 100.0;
            double rightExpansion = pageContentWidth * Math.Max(0.0, request.ExpandRightPercent) / 100.0;
            double topExpansion = pageContentHeight * Math.Max(0.0, request.ExpandTopPercent) / 100.0;
            double bottomExpansion = pageContentHeight * Math.Max(0.0, request.ExpandBottomPercent) / 100.0;
            // 扩边后的窗口中心随左右、上下扩展量偏移。
            double plotWindowCenterX = (pageContentWidth + rightExpansion - leftExpansion) * 0.5;
            double plotWindowCenterY = (pageContentHeight + topExpansion - bottomExpansion) * 0.5;
            pageContentWidth += leftExpansion + rightExpansion;
            pageContentHeight += topExpansion + bottomExpansion;
            if (request.PadToStandardPaper)
            {
                WindowExpansion aspectPadding = StandardPaperPaddingMath.CalculateWindowExpansion(
                    pageContentWidth, pageContentHeight, unpaddedContent);
                // Both axes are multiplied by the returned factors, while the centre computed
                // above stays where it is.
                pageContentWidth *= aspectPadding.WidthFactor;
                pageContentHeight *= aspectPadding.HeightFactor;
            }
            // Unless forced, orientation follows the final window shape, and a square window goes
            // landscape because the test is >=.
            bool landscape = request.ForceOrientation ? request.LandscapeOrientation : pageContentWidth >= pageContentHeight;
            double paperWidth = landscape ? content.LongMm : content.ShortMm;
            double paperHeight = landscape ? content.ShortMm : content.LongMm;
            // Largest mm per unit that fits both axes, and any zero dimension yields 0. Example:
            // 420 by 297 paper and an 840 by 500 window give min(0.5, 0.594) = 0.5.
            double fitScale = pageContentWidth > 0.0 && pageContentHeight > 0.0 && paperWidth > 0.0 && paperHeight > 0.0
                ? Math.Min(paperWidth / pageContentWidth, paperHeight / pageContentHeight)
                : 0.0;
            // A scale fixed by Calculate wins; otherwise the fit scale serves as the requested
            // scale for the margin maths and for display.
            double requestedScale = content.ScaleMmPerDrawingUnit > 0.0
                ? content.ScaleMmPerDrawingUnit
                : fitScale;

            // 白边：要求缩内容时，纸张不变、内容按比例缩小；否则把白边加到纸张尺寸上。
            double contentScaleFactor = 1.0;
            if (request.WhiteMarginMm > 0.0 && request.ScaleContentForWhiteMargin)
            {
                contentScaleFactor = OutputSizingMath.WhiteMarginScaleFactor(
                    paperWidth, paperHeight,
                    pageContentWidth * requestedScale,
                    pageContentHeight * requestedScale,
                    request.WhiteMarginMm);
                // Fixed scale multiplies the mm per unit by the factor. Fit modes instead enlarge
                // the window by dividing by the factor, so fitting the same paper shrinks the
                // content by that factor.
                if (content.ScaleMmPerDrawingUnit > 0.0)
                {
                    content.ScaleMmPerDrawingUnit *= contentScaleFactor;
                }
                else
                {
                    pageContentWidth /= contentScaleFactor;
                    pageContentHeight /= contentScaleFactor;
                }
            }
            OutputPaperRequest physicalPage = content;
            // Example: a 420 by 297 page with a 10 mm margin that does not shrink the content
            // becomes a 440 by 317 physical page.
            if (request.WhiteMarginMm > 0.0 && !request.ScaleContentForWhiteMargin)
            {
                physicalPage.LongMm += 2.0 * request.WhiteMarginMm;
                physicalPage.ShortMm += 2.0 * request.WhiteMarginMm;
            }

            // ScaleDenominator folds in the margin factor: 0.01 mm per unit with a factor of 0.9
            // gives 1/0.009 ≈ 111.11. The window minimum is taken from the expanded centre, so
            // padding and margin growth spread evenly on both sides. With blueprint blue lines the
            // plot style is null; otherwise a non-blank sheet style wins over the task style.
            return new EffectiveSheetSettings
            {
                SizingMode = mode,
                SizingSource = source,
                ContentPaper = content,
                PagePaper = physicalPage,
                RequestedScaleDenominator = requestedScale > 0.0 ? 1.0 / requestedScale : 0.0,
                ScaleDenominator = requestedScale > 0.0 ? 1.0 / (requestedScale * contentScaleFactor) : 0.0,
                ContentScaleFactor = contentScaleFactor,
                PlotWindowMinX = plotWindowCenterX - pageContentWidth * 0.5,
                PlotWindowMinY = plotWindowCenterY - pageContentHeight * 0.5,
                PlotWindowWidth = pageContentWidth,
                PlotWindowHeight = pageContentHeight,
                OriginalWindowWidth = originalWindowWidth,
                OriginalWindowHeight = originalWindowHeight,
                LandscapeOrientation = landscape,
                PlotStyle = request.BlueprintBlueLines ? null : (string.IsNullOrWhiteSpace(request.SheetPlotStyle) ? request.TaskPlotStyle : request.SheetPlotStyle),
                PlotStyleSource = request.BlueprintBlueLines ? SheetSettingSource.Task
                    : !string.IsNullOrWhiteSpace(request.SheetPlotStyle) ? SheetSettingSource.Sheet : SheetSettingSource.Task
            };
        }

        /// <summary>
        /// Uses a 0.01 mm comparison, unlike PaperName's 1 mm, so only exact A0 to A4 sizes get a
        /// name; anything else prints long×short in invariant culture with up to three decimals.
        /// </summary>
        static string FormatPaper(double longMm, double shortMm)
        {
            double[] longs = new double[] { 1189d, 841d, 594d, 420d, 297d };
            double[] shorts = new double[] { 841d, 594d, 420d, 297d, 210d };
            for (int i = 0; i < longs.Length; i++)
                if (Math.Abs(longMm - longs[i]) < 0.01 && Math.Abs(shortMm - shorts[i]) < 0.01)
                    return "A" + i;
            return longMm.ToString("0.###", CultureInfo.InvariantCulture) + "×" +
                shortMm.ToString("0.###", CultureInfo.InvariantCulture) + "mm";
        }
    }
}
