/*
 * Snaps a requested output paper size to A0–A4 when each side is within 3 mm of a standard size,
 * and computes how much a plot window must grow in one direction so a drawing's aspect ratio
 * matches that standard sheet. Both public methods share TryGetStandard, which sorts the sides so
 * orientation does not matter. Non-standard or invalid sizes pass through unchanged or give no
 * expansion.
 */
namespace CadBatchPrint.Core;

using System;

/// <summary>将接近标准 A0-A4 的目标纸张对齐到标准尺寸，并按图纸实际长边方向计算窗口膨胀比例。</summary>
public static class StandardPaperPaddingMath
{
    /// <summary>
    /// Long and short sides in millimetres, from A0 down to A4; with a 3 mm tolerance, no two
    /// entries can match the same size.
    /// </summary>
    private static readonly (double Long, double Short)[] StandardPapers =
    {
        (1189, 841), (841, 594), (594, 420), (420, 297), (297, 210)
    };

    public static OutputPaperRequest Apply(OutputPaperRequest target)
    {
        if (!TryGetStandard(target.LongMm, target.ShortMm, out double longMm, out double shortMm))
            return target;
        // The new request always puts the longer side in LongMm and copies the scale: 592×422
        // becomes 594×420.
        return new OutputPaperRequest
        {
            LongMm = longMm,
            ShortMm = shortMm,
            ScaleMmPerDrawingUnit = target.ScaleMmPerDrawingUnit
        };
    }

    /// <summary>按实际图幅长边方向选择宽高膨胀比例；非标准纸张或宽高比一致时不作处理。</summary>
    public static WindowExpansion CalculateWindowExpansion(double width, double height,
        OutputPaperRequest target)
    {
        if (!IsFinitePositive(width) || !IsFinitePositive(height)
            || !TryGetStandard(target.LongMm, target.ShortMm, out double longMm, out double shortMm))
            return WindowExpansion.None;
        // A square drawing is treated as wide.
        bool wide = width >= height;
        double standardWidth = wide ? longMm : shortMm;
        double standardHeight = wide ? shortMm : longMm;
        double sourceRatio = width / height;
        double standardRatio = standardWidth / standardHeight;
        // Ratios within 1e-6 count as equal, so near-exact fits need no expansion.
        if (Math.Abs(sourceRatio - standardRatio) <= 1e-6)
            return WindowExpansion.None;
        // Only the short direction grows. A 500×200 drawing on A3 has source ratio 2.5 against
        // about 1.414, giving height factor about 1.77 and width factor 1.
        return sourceRatio > standardRatio
            ? new WindowExpansion(1, sourceRatio / standardRatio)
            : new WindowExpansion(standardRatio / sourceRatio, 1);
    }

    private static bool TryGetStandard(double first, double second,
        out double standardLong, out double standardShort)
    {
        standardLong = 0; standardShort = 0;
        // Sorting the sides first lets portrait and landscape requests match the same entry.
        double longMm = Math.Max(first, second), shortMm = Math.Min(first, second);
        if (!IsFinitePositive(longMm) || !IsFinitePositive(shortMm)) return false;
        // 与自动识别的 3 mm 标准纸张口径一致，避免小误差改变打印倍数。
        foreach (var paper in StandardPapers)
        {
            if (Math.Abs(longMm - paper.Long) <= 3
                && Math.Abs(shortMm - paper.Short) <= 3)
            {
                standardLong = paper.Long; standardShort = paper.Short; return true;
            }
        }
        return false;
    }

    private static bool IsFinitePositive(double value)
        => value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
}

/// <summary>窗口相对视口的宽高膨胀倍数。</summary>
public struct WindowExpansion
{
    /// <summary>
    /// Set to at least 1 by CalculateWindowExpansion; 1 means no change along that axis.
    /// </summary>
    public double WidthFactor;
    public double HeightFactor;

    public WindowExpansion(double widthFactor, double heightFactor)
    {
        WidthFactor = widthFactor; HeightFactor = heightFactor;
    }

    public static readonly WindowExpansion None = new WindowExpansion(1, 1);
}
