/*
 * Holds per-drawing plot entries and run counters, and renders them into a multi-line text
 * summary. The complete and incomplete counts are recomputed from Entries on every read, while
 * callers set the warning, skip and failure counts directly. PlotRules adds a separate check that
 * a sheet carries none of five flags and has a positive count.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Resources;

namespace AcadPlotTools
{
    public static class PlotRules
    {
        /// <summary>
        /// True only when all five flags are false and count is above zero, so a count of zero or
        /// less gives false whatever the flags are.
        /// </summary>
        public static bool IsPlainSheet(bool flagA, bool flagB, bool flagC, int count, bool flagD, bool flagE)
        {
            return !flagA && !flagB && !flagC && count > 0 && !flagD && !flagE;
        }
    }

    public sealed class DrawingEntry
    {
        public string FileName;
        public string Layout;
        public string Plotter;
        public string Device;
        public bool IsComplete;
        public bool HasSheetNote;
        public int Quantity;
        public string Title;
        public bool IsBlocked;
    }

    public sealed class DrawingSummary
    {
        public int WarningCount;
        public int SkipCount;
        public int FailureCount;
        /// <summary>
        /// Both counts walk the whole list on each access, so together they always add up to
        /// Entries.Count.
        /// </summary>
        public int CompleteCount { get { return Entries.Count(e => e.IsComplete); } }
        public int IncompleteCount { get { return Entries.Count(e => !e.IsComplete); } }
        public readonly List<DrawingEntry> Entries = new List<DrawingEntry>();

        /// <summary>
        /// Lists at most limit entries after a header line. With 35 entries and the default 30,
        /// five are left out and the overflow line reports 5. The warning and skip lines appear
        /// only when their counters are positive.
        /// </summary>
        public string BuildSummary(int limit = 30)
        {
            var b = new StringBuilder();
            b.AppendLine(string.Format(LazyStrings.GetString1686(), Entries.Count, CompleteCount, IncompleteCount, FailureCount));
            foreach (DrawingEntry entry in Entries.Take(limit))
            {
                // The quantity part is added only for a positive Quantity, and the title only when
                // HasSheetNote is set and Title is not blank.
                string quantity = entry.Quantity > 0 ? string.Format(LazyStrings.GetString1687(), entry.Quantity) : LazyStrings.GetString42();
                string note = entry.HasSheetNote ? LazyStrings.GetString1688() + (string.IsNullOrWhiteSpace(entry.Title) ? LazyStrings.GetString42() : LazyStrings.GetString78() + entry.Title) : LazyStrings.GetString42();
                b.AppendLine(LazyStrings.GetString1689() + entry.FileName + LazyStrings.GetString1690() + entry.Layout + LazyStrings.GetString1691() + entry.Plotter + LazyStrings.GetString1692() + entry.Device + quantity + note + LazyStrings.LoadString538());
            }
            if (Entries.Count > limit) b.AppendLine(string.Format(LazyStrings.GetString1693(), Entries.Count - limit));
            if (WarningCount > 0) b.AppendLine(string.Format(LazyStrings.GetString1694(), WarningCount));
            if (SkipCount > 0) b.AppendLine(string.Format(LazyStrings.GetString1695(), SkipCount));
            return b.ToString();
        }
    }

    public sealed class BlockInfo
    {
        public string Key;
        public string Value;
        public string Description;
        public bool IsEnabled;
        public bool IsLocked;
    }
}
