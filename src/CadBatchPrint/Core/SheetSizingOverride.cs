/*
 * A serializable sizing override for a sheet, holding either a fixed scale denominator or a fixed
 * paper size in millimetres. It is built through two factory methods that reject zero, negative,
 * NaN or infinite inputs; fields that a factory does not set stay 0.
 */
using System;

namespace CadBatchPrint.Core
{
    [Serializable]
    public sealed class SheetSizingOverride
    {
        public SheetSizingOverrideMode Mode;
        public double ScaleDenominator;
        public double PaperLongMm;
        public double PaperShortMm;

        public static SheetSizingOverride ForScale(double denominator)
        {
            RequirePositive(denominator, Resources.LazyStrings.pQ());
            return new SheetSizingOverride { Mode = SheetSizingOverrideMode.FixedScale, ScaleDenominator = denominator };
        }

        public static SheetSizingOverride ForPaper(double firstMm, double secondMm)
        {
            RequirePositive(firstMm, Resources.LazyStrings.pq());
            RequirePositive(secondMm, Resources.LazyStrings.pR());
            // The sides are sorted by length, so ForPaper(210, 297) and ForPaper(297, 210) both
            // store 297 as the long side and 210 as the short side.
            return new SheetSizingOverride
            {
                Mode = SheetSizingOverrideMode.FixedPaper,
                PaperLongMm = Math.Max(firstMm, secondMm),
                PaperShortMm = Math.Min(firstMm, secondMm)
            };
        }

        internal static void RequirePositive(double value, string name)
        {
            // NaN makes value <= 0.0 false, so it needs its own check, and positive infinity
            // passes the comparison, so it needs one too.
            if (value <= 0.0 || double.IsNaN(value) || double.IsInfinity(value))
                throw new ArgumentOutOfRangeException(name, Resources.LazyStrings.pr());
        }
    }
}
