/*
 * Accepts a box whose four margins are positive and finite, leave 78–98.5% of its area inside, and
 * are small and nearly even.
 */
using System;

namespace Analysis
{
    internal static class QuadShapeTest
    {
        internal static bool IsRectangleLike(double width, double height, double left, double top, double right, double bottom)
        {
            double[] margins = new[] { left, top, right, bottom };
            foreach (double margin in margins) if (double.IsNaN(margin) || double.IsInfinity(margin) || margin <= 0) return false;
            if (width <= 0 || height <= 0) return false;
            // Example: a 100×100 box with every margin 2 gives 96×96 / 10000 = 0.9216, which is
            // inside the range.
            double innerRatio = (width - left - right) * (height - bottom - top) / (width * height);
            if (innerRatio < 0.78 || innerRatio > 0.985) return false;
            Array.Sort(margins);
            double minSide = Math.Min(width, height), epsilon = minSide * 1e-8;
            // After sorting, the third margin may exceed the smallest by 25%, and the largest may
            // exceed it fivefold.
            return margins[2] <= margins[0] * 1.25 + epsilon && margins[3] <= margins[0] * 5 + epsilon && margins[3] <= minSide * 0.12 + epsilon
                && Math.Abs(left - right) <= minSide * 0.12 + epsilon && Math.Abs(bottom - top) <= minSide * 0.12 + epsilon;
        }
    }
}
