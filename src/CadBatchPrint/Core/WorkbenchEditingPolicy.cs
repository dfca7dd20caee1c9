/*
 * Holds the workbench's sheet-editing rules: paper presets, turning a preset name into a
 * fixed-paper sizing override, comparing two such overrides, and selecting sheets with a filter.
 * Filtering makes two passes over the items. The first records the largest valid area for each
 * source and layout pair. The second tests each item against the search text and the optional
 * conditions, which combine with OR.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CadBatchPrint.Core
{
    public sealed class WorkbenchFilterItem
    {
        public string SheetId;
        public string SourceKey;
        public string LayoutKey;
        public string SearchText;
        public double WidthMm;
        public double HeightMm;
        public bool IsSuspectedEmpty;
    }

    public sealed class WorkbenchSheetFilter
    {
        public string SearchText;
        /// <summary>
        /// A percentage from 0 to 100 of the largest area in the same source and layout group; null
        /// turns the area condition off.
        /// </summary>
        public double? MaximumAreaPercent;
        public bool NearSquare;
        public bool SuspectedEmpty;
    }

    public static class WorkbenchEditingPolicy
    {
        public const string CustomPaper = "自定义";
        public static readonly string[] PaperPresets = BuildPresets();
        private static string[] BuildPresets()
        {
            // Yields 5 plain sizes, then for A3 to A0 the bare '+' and four fixed steps each, then
            // the custom entry: 26 names in all.
            var values = new List<string> { "A4", "A3", "A2", "A1", "A0" };
            foreach (var baseSize in new[] { "A3", "A2", "A1", "A0" })
            {
                values.Add(baseSize + "+");
                foreach (var step in new[] { "1/4", "1/2", "3/4", "1" }) values.Add(baseSize + "+" + step);
            }
            values.Add(CustomPaper);
            return values.ToArray();
        }

        public static SheetSizingOverride ResolvePaper(string preset,
            double frameWidth, double frameHeight, double customFirstMm, double customSecondMm)
        {
            if (preset == CustomPaper) return SheetSizingOverride.ForPaper(customFirstMm, customSecondMm);
            // Group 1 is the A-size index, group 2 the '+' marker and group 3 the optional step.
            var match = Regex.Match(preset ?? "", @"^A([0-4])(\+(1/4|1/2|3/4|1)?)?$");
            if (!match.Success) throw new ArgumentException("请选择标准图幅、加长图幅或自定义尺寸。", "preset");
            var index = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var baseLongSides = new[] { 1189.0, 841.0, 594.0, 420.0, 297.0 };
            var baseShortSides = new[] { 841.0, 594.0, 420.0, 297.0, 210.0 };
            var longSide = baseLongSides[index];
            var shortSide = baseShortSides[index];
            if (match.Groups[2].Success)
            {
                var step = match.Groups[3].Value;
                // A bare '+' stretches the long side to the frame's aspect ratio. For example, a
                // 2000 by 500 frame on A2 gives 4 × 420 = 1680 mm, while flatter ratios keep the
                // base 594 mm.
                if (step.Length == 0)
                {
                    SheetSizingOverride.RequirePositive(frameWidth, "frameWidth");
                    SheetSizingOverride.RequirePositive(frameHeight, "frameHeight");
                    // 按图框长宽比放大长边，至少保持基础长边。
                    longSide = Math.Max(longSide, Math.Max(frameWidth, frameHeight)
                        / Math.Min(frameWidth, frameHeight) * shortSide);
                }
                else
                {
                    // For example, A1+1/2 gives 841 × 1.5 = 1261.5 mm; the short side is never
                    // changed.
                    var factor = step == "1/4" ? 0.25 : step == "1/2" ? 0.5 : step == "3/4" ? 0.75 : 1.0;
                    longSide = longSide * (1.0 + factor);
                }
            }
            return SheetSizingOverride.ForPaper(longSide, shortSide);
        }

        public static bool SamePaper(SheetSizingOverride first, SheetSizingOverride second)
        {
            // Only two fixed-paper overrides can be equal, within 0.005 mm on each side; null on
            // either side gives false.
            return first != null && second != null
                && first.Mode == SheetSizingOverrideMode.FixedPaper
                && second.Mode == SheetSizingOverrideMode.FixedPaper
                && Math.Abs(first.PaperLongMm - second.PaperLongMm) < 0.005
                && Math.Abs(first.PaperShortMm - second.PaperShortMm) < 0.005;
        }

        public static List<int> FindMatchingIndices(IList<WorkbenchFilterItem> items, WorkbenchSheetFilter filter)
        {
            if (items == null) throw new ArgumentNullException("items");
            if (filter == null) throw new ArgumentNullException("filter");
            if (filter.MaximumAreaPercent.HasValue)
            {
                var percent = filter.MaximumAreaPercent.Value;
                // NaN and infinity are rejected. A threshold of 0 matches nothing by area, since
                // the area must also be positive.
                if (!IsFinite(percent) || percent < 0 || percent > 100)
                    throw new ArgumentOutOfRangeException("MaximumAreaPercent");
            }
            // Group keys ignore case, and null items are skipped in both passes.
            var largestAreaByLayout = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                if (item == null) continue;
                var key = AreaGroupKey(item);
                var area = Area(item);
                double largest;
                if (!largestAreaByLayout.TryGetValue(key, out largest) || largest < area) largestAreaByLayout[key] = area;
            }
            var search = (filter.SearchText ?? "").Trim();
            // With no condition set, every item that passes the search matches.
            var hasCondition = filter.MaximumAreaPercent.HasValue || filter.NearSquare || filter.SuspectedEmpty;
            var matches = new List<int>();
            for (var index = 0; index < items.Count; index++)
            {
                var item = items[index];
                if (item == null) continue;
                if (search.Length > 0 && (item.SearchText ?? "").IndexOf(search, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                var area = Area(item);
                var largest = largestAreaByLayout[AreaGroupKey(item)];
                // Example: with a largest area of 1000 and a 30% threshold, an item of area 300
                // passes because 300 ≤ 300.
                var byArea = filter.MaximumAreaPercent.HasValue && area > 0
                    && largest > 0 && area <= largest * filter.MaximumAreaPercent.Value / 100.0;
                // The long side over the short side must be below 1.1, so 100 by 109 counts as
                // near square and 100 by 110 does not.
                var byShape = filter.NearSquare && IsFinite(item.WidthMm) && IsFinite(item.HeightMm)
                    && Math.Min(item.WidthMm, item.HeightMm) > 0
                    && Math.Max(item.WidthMm, item.HeightMm) / Math.Min(item.WidthMm, item.HeightMm) < 1.1;
                if (!hasCondition || byArea || byShape || (filter.SuspectedEmpty && item.IsSuspectedEmpty)) matches.Add(index);
            }
            return matches;
        }
        private static string AreaGroupKey(WorkbenchFilterItem item)
        {
            // The NUL separator keeps pairs such as ('ab','c') and ('a','bc') apart.
            return item.SourceKey + "\0" + item.LayoutKey;
        }
        private static double Area(WorkbenchFilterItem item)
        {
            var area = item.WidthMm * item.HeightMm;
            // Non-positive, NaN or overflowing sizes give an area of 0, which no area test
            // accepts.
            return item.WidthMm > 0 && item.HeightMm > 0 && IsFinite(area) ? area : 0;
        }
        private static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
