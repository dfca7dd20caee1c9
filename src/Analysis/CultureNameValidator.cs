/*
 * Holds two independent static checks: a case-insensitive, culture-invariant regular-expression
 * match of a name, and a test of whether two axis-aligned boxes overlap over at least 90% of the
 * smaller box's area.
 */
using System;
using System.Text.RegularExpressions;

namespace Analysis
{
    internal static class CultureNameValidator
    {
        internal static bool MatchesCultureNamePattern(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            return Regex.IsMatch(name, Resources.LazyStrings.zB(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }

    internal static class BoxOverlapTest
    {
        internal static bool IsMostlyOverlapping(double minX1, double minY1, double maxX1, double maxY1,
            double minX2, double minY2, double maxX2, double maxY2)
        {
            double width1 = Math.Max(0.0, maxX1 - minX1);
            double height1 = Math.Max(0.0, maxY1 - minY1);
            double width2 = Math.Max(0.0, maxX2 - minX2);
            double height2 = Math.Max(0.0, maxY2 - minY2);
            double smallerArea = Math.Min(width1 * height1, width2 * height2);
            // A box with no width or height never counts as overlapping, and this keeps the
            // division below off zero.
            if (smallerArea <= 1e-12) return false;
            double overlapWidth = Math.Max(0.0, Math.Min(maxX1, maxX2) - Math.Max(minX1, minX2));
            double overlapHeight = Math.Max(0.0, Math.Min(maxY1, maxY2) - Math.Max(minY1, minY2));
            // Example: squares 0..10 and 1..11 overlap 9×9 = 81 of an area of 100, a ratio of
            // 0.81, so the result is false.
            return overlapWidth * overlapHeight / smallerArea >= 0.9;
        }
    }
}
