/*
 * Decides whether a path of indexed points with bulges is a straight-sided quadrilateral close to
 * a rectangle, and if so returns its four corners. TryFindQuad checks counts and finiteness and
 * derives a distance tolerance from the bounding extent. It then merges consecutive
 * near-duplicates and a closing repeat of the first point. Finally it requires every corner to be
 * within 7° of a right angle, one turning direction throughout, and both pairs of opposite sides
 * near parallel, using AreClose and AreParallel for the distance and direction tests.
 */
using System;
using System.Collections.Generic;

namespace Analysis
{
    /// <summary>
    /// Index is carried through untouched, so each returned corner still names its position in the
    /// input.
    /// </summary>
    internal struct IndexedPoint
    {
        public int Index;
        public double X;
        public double Y;
        public IndexedPoint(int index, double x, double y) { this.Index = index; this.X = x; this.Y = y; }
    }

    internal static class QuadDetector
    {
        private const int MaxPoints = 64;
        private const double MinTolerance = 1e-12;

        public static bool TryFindQuad(IList<IndexedPoint> points, IList<double> bulges, bool allowOpen, out IndexedPoint[] quad)
        {
            quad = null;
            if (points == null || bulges == null || points.Count != bulges.Count || points.Count < 4 || points.Count > MaxPoints) return false;

            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int index = 0; index < points.Count; index++)
            {
                if (!IsFinite(points[index].X) || !IsFinite(points[index].Y) || !IsFinite(bulges[index])) return false;
                minX = Math.Min(minX, points[index].X); minY = Math.Min(minY, points[index].Y);
                maxX = Math.Max(maxX, points[index].X); maxY = Math.Max(maxY, points[index].Y);
            }
            double extent = Math.Max(maxX - minX, maxY - minY);
            if (!IsFinite(extent) || extent <= 0) return false;
            // Tolerance scales with the shape: an extent of 1000 gives 1e-6, and very small shapes
            // are floored at 1e-12.
            double tolerance = Math.Max(MinTolerance, extent * 1e-9);

            List<IndexedPoint> unique = new List<IndexedPoint>(points.Count);
            for (int index = 0; index < points.Count; index++)
            {
                if (Math.Abs(bulges[index]) > 1e-8) return false; // bulge weryfikowany WSZĘDZIE, nie tylko final 4 wierzchołki
                IndexedPoint point = points[index];
                // Only neighbouring duplicates are merged; a point repeated further along stays
                // and pushes the count past four.
                if (unique.Count > 0 && AreClose(unique[unique.Count - 1], point, tolerance)) continue;
                unique.Add(point);
            }
            // A five-point closed rectangle loses its repeated last point here; an open path is
            // still tested as if its last point joined the first.
            bool closed = unique.Count > 1 && AreClose(unique[0], unique[unique.Count - 1], tolerance);
            if (closed) unique.RemoveAt(unique.Count - 1);
            else if (!allowOpen) return false;

            if (unique.Count < 4) return false;
            if (unique.Count != 4) return false; // większe kształty traktuj jako nie-prostokąt.

            double maxSin = Math.Sin(0.12217304763960307); // 7°
            int turn = 0;
            for (int corner = 0; corner < 4; corner++)
            {
                IndexedPoint current = unique[corner], next = unique[(corner + 1) % 4], afterNext = unique[(corner + 2) % 4];
                double dx1 = next.X - current.X, dy1 = next.Y - current.Y, dx2 = afterNext.X - next.X, dy2 = afterNext.Y - next.Y;
                double length1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1), length2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
                if (length1 <= 1e-9 || length2 <= 1e-9) return false;
                // Example: a 95° corner gives |cos| ≈ 0.087, under sin 7° ≈ 0.122, so it passes;
                // an 80° corner gives 0.174 and fails.
                double cosine = Math.Abs((dx1 * dx2 + dy1 * dy2) / (length1 * length2));
                if (cosine > maxSin) return false;
                double cross = dx1 * dy2 - dy1 * dx2;
                int sign = cross > 0 ? 1 : -1;
                // All four turns must bend the same way, so a zigzag outline is rejected.
                if (turn == 0) turn = sign; else if (sign != turn) return false;
            }

            // AreParallel uses the sine of the angle between sides, so oppositely directed sides
            // still count as parallel.
            if (!AreParallel(unique[0], unique[1], unique[2], unique[3], maxSin)) return false;
            if (!AreParallel(unique[1], unique[2], unique[3], unique[0], maxSin)) return false;

            quad = unique.ToArray();
            return true;
        }

        private static bool AreParallel(IndexedPoint a, IndexedPoint b, IndexedPoint c, IndexedPoint d, double maxSin)
        {
            double dx1 = b.X - a.X, dy1 = b.Y - a.Y, dx2 = d.X - c.X, dy2 = d.Y - c.Y;
            double length1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1), length2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);
            if (length1 <= 1e-9 || length2 <= 1e-9) return false;
            double sine = Math.Abs((dx1 * dy2 - dy1 * dx2) / (length1 * length2));
            return sine <= maxSin;
        }

        private static bool AreClose(IndexedPoint a, IndexedPoint b, double tolerance)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return dx * dx + dy * dy <= tolerance * tolerance;
        }

        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
