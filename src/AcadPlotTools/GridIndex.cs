using System;
using System.Collections.Generic;
using Resources;

namespace AcadPlotTools
{
    internal sealed class GridIndex<T>
    {
        private struct CellKey : IEquatable<CellKey>
        {
            public long Column;
            public long Row;

            public bool Equals(CellKey other)
            {
                return Column == other.Column && Row == other.Row;
            }

            public override bool Equals(object obj)
            {
                return obj is CellKey && Equals((CellKey)obj);
            }

            public override int GetHashCode()
            {
                // Multiplying by 397 before the xor keeps cells such as (1,2) and (2,1) from
                // always hashing alike.
                return unchecked((Column.GetHashCode() * 397) ^ Row.GetHashCode());
            }
        }

        private sealed class CellEntry
        {
            public double X;
            public double Y;
            public T Value;
        }

        private readonly double cellSize;
        private readonly Dictionary<CellKey, List<CellEntry>> cells;

        public GridIndex(double cellSize)
        {
            cells = new Dictionary<CellKey, List<CellEntry>>();
            if (Double.IsNaN(cellSize) || Double.IsInfinity(cellSize) || cellSize <= 0)
                throw new ArgumentOutOfRangeException(LazyStrings.Wx());
            this.cellSize = cellSize;
        }

        private bool TryGetCellKey(double x, double y, out CellKey key)
        {
            key = default(CellKey);
            double column = Math.Floor(x / cellSize);
            double row = Math.Floor(y / cellSize);
            // Cells at or beyond 9e18 are refused because that is near the long range limit, so
            // casts cannot overflow; NaN or infinite coordinates are refused as well.
            if (Double.IsNaN(column) || Double.IsNaN(row) ||
                Math.Abs(column) >= 9.0E18 || Math.Abs(row) >= 9.0E18)
                return false;
            key.Column = (long)column;
            key.Row = (long)row;
            return true;
        }

        /// <summary>Adds a value at a coordinate; coordinates outside the cell range are ignored.</summary>
        public void Add(double x, double y, T value)
        {
            CellKey key;
            // Points whose cell cannot be computed are dropped without error, so later queries
            // never return them.
            if (!TryGetCellKey(x, y, out key)) return;
            List<CellEntry> entries;
            if (!cells.TryGetValue(key, out entries))
                cells.Add(key, entries = new List<CellEntry>());
            entries.Add(new CellEntry { X = x, Y = y, Value = value });
        }

        public IEnumerable<T> Query(double x, double y)
        {
            CellKey center;
            if (!TryGetCellKey(x, y, out center))
                yield break;
            // The search spans a 5 by 5 block of cells, so every point within two full cell widths
            // on each axis is returned, plus some farther points; callers must filter by real
            // distance.
            for (long columnOffset = -2; columnOffset <= 2; columnOffset++)
            {
                for (long rowOffset = -2; rowOffset <= 2; rowOffset++)
                {
                    List<CellEntry> entries;
                    // Adding offsets of up to 2 cannot overflow because cell indexes stay below
                    // 9e18 in magnitude.
                    if (!cells.TryGetValue(new CellKey { Column = center.Column + columnOffset, Row = center.Row + rowOffset }, out entries)) continue;
                    for (int index = 0; index < entries.Count; index++) yield return entries[index].Value;
                }
            }
        }
    }
}
