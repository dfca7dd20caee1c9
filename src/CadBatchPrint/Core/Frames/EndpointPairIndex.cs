/*
 * Indexes values by 2D point in a grid of square cells, each one tolerance wide, so a lookup only
 * scans the 3×3 block of cells around the query point. Add files a point under its cell, and Find
 * returns every stored value whose X and Y each lie within the tolerance of the query, in a fixed
 * order.
 */
using System;
using System.Collections.Generic;

namespace CadBatchPrint.Core.Frames
{
    /// <summary>按坐标相邻网格确定性地查找容差范围内的端点。</summary>
    internal sealed class EndpointPairIndex<T>
    {
        private readonly double tolerance;
        private readonly Dictionary<Key, List<Entry>> cells = new Dictionary<Key, List<Entry>>();
        public EndpointPairIndex(double tolerance)
        {
            // The tolerance is also the cell size, so it must be finite and above zero.
            if (double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance <= 0) throw new ArgumentOutOfRangeException("tolerance");
            this.tolerance = tolerance;
        }

        /// <summary>
        /// The cell index is floor(coordinate / tolerance); for example, tolerance 0.5 and x = 1.2
        /// give cell 2. NaN, or a magnitude near the limit of long, fails, so such a point is never
        /// stored and a query at it finds nothing.
        /// </summary>
        private bool TryKey(double x, double y, out Key key)
        {
            key = default(Key);
            double rx = Math.Floor(x / tolerance), ry = Math.Floor(y / tolerance);
            if (double.IsNaN(rx) || double.IsNaN(ry) || Math.Abs(rx) >= 9e18 || Math.Abs(ry) >= 9e18) return false;
            key.X = (long)rx; key.Y = (long)ry; return true;
        }
        public void Add(double x, double y, T value)
        {
            Key key;
            if (!TryKey(x, y, out key)) return;
            List<Entry> entries;
            if (!cells.TryGetValue(key, out entries)) cells.Add(key, entries = new List<Entry>());
            entries.Add(new Entry { X = x, Y = y, Value = value });
        }
        public IEnumerable<T> Find(double x, double y)
        {
            Key center;
            if (!TryKey(x, y, out center)) yield break;
            // Cells are one tolerance wide, so any match lies in the query's cell or a direct
            // neighbour. Scanning dx then dy, and each list in insertion order, keeps the order of
            // results deterministic.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dy = -1; dy <= 1; dy++)
                {
                    Key key = default(Key); key.X = center.X + dx; key.Y = center.Y + dy;
                    List<Entry> entries;
                    if (!cells.TryGetValue(key, out entries)) continue;
                    foreach (var entry in entries)
                    {
                        // This is a per-axis square test, not Euclidean distance, so a diagonal
                        // point up to tolerance×√2 away still matches.
                        if (Math.Abs(entry.X - x) <= tolerance && Math.Abs(entry.Y - y) <= tolerance)
                            yield return entry.Value;
                    }
                }
            }
        }
        private struct Key : IEquatable<Key> { public long X, Y; public bool Equals(Key other) => X == other.X && Y == other.Y; public override bool Equals(object obj) => obj is Key && Equals((Key)obj); public override int GetHashCode() => X.GetHashCode() * 397 ^ Y.GetHashCode(); }
        private sealed class Entry { public double X, Y; public T Value; }
    }
}
