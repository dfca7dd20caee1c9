/*
 * Snaps page sizes within 3 mm of an ISO A0–A4 size to that exact size, and works out per-axis
 * stretch factors between a drawing's aspect ratio and the matched paper. Both public methods go
 * through TryMatchStandard, which puts the sides in order first, so an input that matches nothing
 * comes back unchanged or as Identity.
 */
using System;
using PaperSize = AcadPlotTools.SheetRect;

namespace AcadPlotTools
{
    /// <summary>把近似尺寸吸附到 ISO A0~A4 标准纸张，并计算图形与纸张的长宽比差异。</summary>
    public static class PaperSizeMatcher
    {
        /// <summary>
        /// Each entry is long side first, ordered A0 down to A4; the first entry within tolerance
        /// wins.
        /// </summary>
        private static readonly (double Long, double Short)[] StandardSizes =
        {
            (1189d, 841d),
            (841d, 594d),
            (594d, 420d),
            (420d, 297d),
            (297d, 210d),
        };

        public static PaperSize SnapToStandardSize(PaperSize size)
        {
            if (!TryMatchStandard(size.Width, size.Height, out double longMm, out double shortMm))
                return size;
            // The result always has the long side in Width, whatever the input orientation; e.g.
            // 296×422 matches A3 and becomes 420×297.
            return new PaperSize { Width = longMm, Height = shortMm, Name = size.Name };
        }

        public static ScaleRatio GetScaleRatio(double width, double height, PaperSize paper)
        {
            if (!IsPositiveFinite(width) || !IsPositiveFinite(height)
                || !TryMatchStandard(paper.Width, paper.Height, out double longMm, out double shortMm))
                return ScaleRatio.Identity;

            bool landscape = width >= height;
            double paperWidth = landscape ? longMm : shortMm;
            double paperHeight = landscape ? shortMm : longMm;
            double ratio = width / height;
            double paperRatio = paperWidth / paperHeight;
            if (Math.Abs(ratio - paperRatio) <= 1e-6)
                return ScaleRatio.Identity;
            // Example: a 600×300 drawing on A3 is landscape, so ratio 2 is compared with 420/297 ≈
            // 1.414; the drawing is wider, giving (1, ≈1.414).
            if (ratio > paperRatio)
                return new ScaleRatio(1d, ratio / paperRatio);
            return new ScaleRatio(paperRatio / ratio, 1d);
        }

        private static bool TryMatchStandard(double first, double second, out double longMm, out double shortMm)
        {
            longMm = 0d;
            shortMm = 0d;
            double longSide = Math.Max(first, second);
            double shortSide = Math.Min(first, second);
            if (!IsPositiveFinite(longSide) || !IsPositiveFinite(shortSide))
                return false;

            foreach (var standard in StandardSizes)
            {
                if (Math.Abs(longSide - standard.Long) <= 3d && Math.Abs(shortSide - standard.Short) <= 3d)
                {
                    longMm = standard.Long;
                    shortMm = standard.Short;
                    return true;
                }
            }
            return false;
        }

        private static bool IsPositiveFinite(double value)
        {
            return value > 0d && !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
