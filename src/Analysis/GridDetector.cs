/*
 * Tests whether eight triangles form a rectangular frame, which is the band between an outer and
 * an inner axis-aligned rectangle. IsGridShape derives four X levels and four Y levels from all
 * the vertices and builds the eight frame corners from them. It then snaps each vertex to a corner
 * and assigns each triangle to one of four trapezoidal sides. A side passes only when it has two
 * triangles whose shared corners are the ends of a diagonal and whose areas sum to the trapezoid's
 * area within 0.01%.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resources;

namespace Analysis
{
    /// <summary>
    /// 识别由八个三角形组成的矩形边框轮廓。
    /// </summary>
    internal static class GridDetector
    {
        /// <summary>
        /// Returns false at the first failed check. Null input, or any triangle without exactly
        /// three points, fails at once.
        /// </summary>
        internal static bool IsGridShape(IList<GridPoint[]> n)
        {
            if (n == null || n.Count != 8 || n.Any(b => b == null || b.Length != 3))
            {
                return false;
            }
            List<GridPoint> points = n.SelectMany(p => p).ToList();
            // NaN or infinite coordinates would corrupt the bounds and the clustering below, so
            // they fail here.
            if (points.Any(pt => double.IsNaN(pt.X) || double.IsNaN(pt.Y) || double.IsInfinity(pt.X) || double.IsInfinity(pt.Y)))
            {
                return false;
            }
            double minX = points.Min(pt => pt.X);
            double minY = points.Min(pt => pt.Y);
            double width = points.Max(pt => pt.X) - minX;
            double height = points.Max(pt => pt.Y) - minY;
            if (width <= 0 || height <= 0)
            {
                return false;
            }
            // The tolerance scales with the smaller side, so a 1000 by 500 frame gives 0.0005.
            double tolerance = Math.Min(width, height) * 0.000001;
            // A sorted value starts a new level only when it is more than the tolerance above the
            // current level's first value, not above the previous value.
            Func<IEnumerable<double>, List<double>> cluster = values =>
            {
                List<double> result = new List<double>();
                foreach (double value in values.OrderBy(z => z))
                {
                    if (result.Count == 0 || value - result[result.Count - 1] > tolerance)
                    {
                        result.Add(value);
                    }
                }
                return result;
            };
            List<double> xs = cluster(points.Select(pt => pt.X));
            List<double> ys = cluster(points.Select(pt => pt.Y));
            if (xs.Count != 4 || ys.Count != 4)
            {
                return false;
            }
            double[] gaps = new[]
            {
                xs[1] - xs[0], xs[3] - xs[2], ys[1] - ys[0], ys[3] - ys[2]
            };
            // Each band thickness must exceed twice the tolerance, be at most 1% of the smaller
            // side and be within 25% of the others. With a smaller side of 500, gaps of 4, 4, 4
            // and 5 pass, since 5 ≤ 5 and 5 ≤ 1.25×4.
            if (gaps.Min() <= tolerance * 2.0 || gaps.Max() > Math.Min(width, height) * 0.01 || gaps.Max() > gaps.Min() * 1.25)
            {
                return false;
            }
            // Corners 0–3 are outer and 4–7 are inner, both in the order (minX,minY), (maxX,minY),
            // (maxX,maxY), (minX,maxY).
            GridPoint[] corners = new[]
            {
                new GridPoint(xs[0], ys[0]), new GridPoint(xs[3], ys[0]), new GridPoint(xs[3], ys[3]), new GridPoint(xs[0], ys[3]),
                new GridPoint(xs[1], ys[1]), new GridPoint(xs[2], ys[1]), new GridPoint(xs[2], ys[2]), new GridPoint(xs[1], ys[2])
            };
            List<int>[] masks = new List<int>[4];
            for (int side = 0; side < 4; side++)
            {
                masks[side] = new List<int>();
            }
            int[] counts = new int[4];
            double[] areas = new double[4];
            HashSet<string> seen = new HashSet<string>();
            foreach (GridPoint[] triangle in n)
            {
                List<int> indices = new List<int>();
                foreach (GridPoint vertex in triangle)
                {
                    int index = Array.FindIndex(corners, c => Math.Abs(c.X - vertex.X) <= tolerance && Math.Abs(c.Y - vertex.Y) <= tolerance);
                    if (index < 0)
                    {
                        return false;
                    }
                    indices.Add(index);
                }
                // Rejects triangles with repeated corners, and duplicates of an earlier triangle
                // keyed by their sorted corner indices.
                if (indices.Distinct().Count() != 3 || !seen.Add(string.Join(LazyStrings.LookupString938(), indices.OrderBy(i => i))))
                {
                    return false;
                }
                int quadrant = -1;
                for (int i = 0; i < 4; i++)
                {
                    int next = (i + 1) % 4;
                    // Side i holds outer corners i and i+1 and inner corners i+4 and i+5, wrapping
                    // around. Two sides share at most two corners, so three distinct corners fit
                    // at most one side.
                    if (indices.All(k => k == i || k == next || k == i + 4 || k == next + 4))
                    {
                        quadrant = i;
                        break;
                    }
                }
                if (quadrant < 0) return false;
                GridPoint p0 = triangle[0], p1 = triangle[1], p2 = triangle[2];
                areas[quadrant] += Math.Abs((p1.X - p0.X) * (p2.Y - p0.Y) - (p1.Y - p0.Y) * (p2.X - p0.X)) / 2;
                counts[quadrant]++;
                masks[quadrant].Add(indices.Aggregate(0, (acc, k) => acc | (1 << k)));
            }
            double innerWidth = xs[2] - xs[1], innerHeight = ys[2] - ys[1];
            // These are trapezoid areas: the mean of the outer and inner edge lengths times the
            // band thickness, for the sides at minY, maxX, maxY and minX in that order.
            double[] expected = new[] { (width + innerWidth) * (ys[1] - ys[0]) / 2, (height + innerHeight) * (xs[3] - xs[2]) / 2, (width + innerWidth) * (ys[3] - ys[2]) / 2, (height + innerHeight) * (xs[1] - xs[0]) / 2 };
            for (int side = 0; side < 4; side++)
            {
                if (counts[side] != 2 || Math.Abs(areas[side] - expected[side]) > expected[side] * 0.0001)
                {
                    return false;
                }
                // Two triangles that split a quadrilateral share exactly the ends of one diagonal.
                // For side 0 the mask must be 33 (corners 0 and 5) or 18 (corners 1 and 4).
                int next = (side + 1) % 4, shared = masks[side][0] & masks[side][1];
                if (shared != ((1 << side) | (1 << (next + 4))) && shared != ((1 << next) | (1 << (side + 4))))
                {
                    return false;
                }
            }
            return true;
        }

        internal struct GridPoint
        {
            public double X;
            public double Y;
            public GridPoint(double n, double o) { this.X = n; this.Y = o; }
        }
    }
}
