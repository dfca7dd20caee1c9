/*
 * Supplies paper presets and item filtering for plotting. ResolvePaper turns any label in
 * PaperNames into a SheetSizingOverride built by ForPaper, and reads the drawing's size only for
 * the bare 加长 form. SamePaper compares two overrides by their resolved millimetres. SelectIndices
 * makes two passes over a PrintItem list: it first records the largest area in each
 * sheet-and-paper group, then keeps the items that pass the Description keyword and at least one
 * enabled SelectionOptions criterion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CadBatchPrint.Core;
using Newtonsoft.Json;

namespace AcadPlotTools {
    public sealed class PrintItem {
        public string SheetName;
        public string PaperName;
        public string Description;
        public double WidthMm;
        public double HeightMm;
        public bool IsPreferred;
    }

    /// <summary>
    /// MaxDifferencePercent must be null or a finite value from 0 to 100. The three criteria are
    /// combined by OR once any of them is set.
    /// </summary>
    public sealed class SelectionOptions {
        public string NameFilter;
        public double? MaxDifferencePercent;
        public bool MatchAspectRatio;
        public bool IncludeFlagged;
    }

    public static class PaperSizeHelper {
        public const string CustomSizeLabel = "自定义";

        /// <summary>
        /// Built once when the type initialises, with 26 entries: 5 base labels, then a plain 加长
        /// label and four suffixed labels for each of the four A1/A2 forms, then CustomSizeLabel.
        /// ResolvePaper accepts every entry, and it also accepts labels that are not listed here,
        /// such as A3.
        /// </summary>
        public static readonly string[] PaperNames = BuildPaperNames();

        static string[] BuildPaperNames() {
            var names = new List<string> {
                "A0",
                "A1横版",
                "A1",
                "A2横版",
                "A2"
            };
            foreach (string baseName in new[] { "A1横版", "A1", "A2横版", "A2" }) {
                names.Add(baseName + "加长");
                foreach (string suffix in new[] { "50%", "25%", "75%", "加长一倍" })
                    names.Add(baseName + "加长" + suffix);
            }
            names.Add(CustomSizeLabel);
            return names.ToArray();
        }

        /// <summary>
        /// For CustomSizeLabel the two custom values are passed through unchanged. Otherwise the
        /// sizes come from the label, and drawingWidth and drawingHeight are read only in the bare
        /// 加长 case.
        /// </summary>
        public static CadBatchPrint.Core.SheetSizingOverride ResolvePaper(string aa, double drawingWidth, double drawingHeight, double customFirstMm, double customSecondMm) {
            if (aa == CustomSizeLabel) return CadBatchPrint.Core.SheetSizingOverride.ForPaper(customFirstMm, customSecondMm);
            // 匹配自身的下拉选项；横版不改变尺寸。
            var match = System.Text.RegularExpressions.Regex.Match(
                aa ?? string.Empty, @"^A([0-3])(?:横版)?(加长(50%|25%|75%|加长一倍)?)?$");
            // A null label becomes empty, fails the pattern, and throws here like any other
            // unmatched label.
            if (!match.Success) throw new ArgumentException("不支持的版式预设。", nameof(aa));

            // The digit indexes both tables, so A0 gives 1189 x 841 and A3 gives 420 x 297.
            int baseIndex = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            double[] longSides = { 1189, 841, 594, 420, 297 };
            double[] shortSides = { 841, 594, 420, 297, 210 };
            double longMm = longSides[baseIndex];
            double shortMm = shortSides[baseIndex];

            if (match.Groups[2].Success) {
                string extension = match.Groups[3].Value;
                // A bare 加长 stretches the long side to the drawing's aspect ratio times the
                // standard short side, but never below the standard long side. For example, A1
                // with a 2000 x 500 drawing has ratio 4, and 4 x 594 = 2376, giving 2376 x 594.
                if (extension.Length == 0) {
                    CadBatchPrint.Core.SheetSizingOverride.RequirePositive(drawingWidth, "drawing width");
                    CadBatchPrint.Core.SheetSizingOverride.RequirePositive(drawingHeight, "drawing height");
                    longMm = Math.Max(longMm, Math.Max(drawingWidth, drawingHeight) / Math.Min(drawingWidth, drawingHeight) * shortMm);
                } else {
                    // Each label adds its own share: "25%" adds 0.25 and "50%" adds 0.5. So
                    // A1加长25% gives 841 x 1.25 = 1051.25.
                    double extra = extension == "50%" ? 0.5 :
                        extension == "25%" ? 0.25 :
                        extension == "75%" ? 0.75 : 1.0;
                    // 加长一倍 matches none of the percentages and takes 1.0, so A2's 594 becomes
                    // 1188.
                    longMm *= (1.0 + extra);
                }
            }
            return CadBatchPrint.Core.SheetSizingOverride.ForPaper(longMm, shortMm);
        }

        /// <summary>用已解析数值判断尺寸覆盖是否在 0.005mm 内相等。null 与非 FixedPaper 永不相等，
        /// NaN 同样。</summary>
        public static bool SamePaper(CadBatchPrint.Core.SheetSizingOverride first, CadBatchPrint.Core.SheetSizingOverride second) {
            // With the 0.005 tolerance, 1051.25 and 1051.254 match, but 1051.25 and 1051.26 do
            // not.
            return first != null && second != null
                && first.Mode == CadBatchPrint.Core.SheetSizingOverrideMode.FixedPaper
                && second.Mode == CadBatchPrint.Core.SheetSizingOverrideMode.FixedPaper
                && Math.Abs(first.PaperLongMm - second.PaperLongMm) < 0.005
                && Math.Abs(first.PaperShortMm - second.PaperShortMm) < 0.005;
        }

        /// <summary>返回满足过滤条件的 items 下标（保持原顺序）。
        /// 关键词：按 Description 匹配，大小写不敏感。
        /// 任一筛选开启时，只保留面积不超过同组最大面积×比例%、长短边比 &lt; 1.1 或被标记优选的项。
        /// </summary>
        public static List<int> SelectIndices(IList<PrintItem> aa, SelectionOptions ab) {
            if (aa == null) throw new ArgumentNullException(nameof(aa));
            if (ab == null) throw new ArgumentNullException(nameof(ab));
            // A bad percent is rejected before any item is read. A value of 0 is allowed but can
            // never pass, because the area test also needs area > 0.
            if (ab.MaxDifferencePercent.HasValue) {
                if (!(IsFinite(ab.MaxDifferencePercent.Value) && ab.MaxDifferencePercent.Value >= 0 && ab.MaxDifferencePercent.Value <= 100))
                    throw new ArgumentOutOfRangeException(nameof(ab));
            }

            // Keys compare case-insensitively, so 'S1'/'A1' and 's1'/'a1' share a group. Null
            // items are skipped in both passes.
            var maxAreaByGroup = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (PrintItem item in aa) {
                if (item == null) continue;
                string key = GroupKey(item);
                double area = Area(item);
                double currentMax;
                if (!maxAreaByGroup.TryGetValue(key, out currentMax) || currentMax < area) maxAreaByGroup[key] = area;
            }

            string nameFilter = (ab.NameFilter ?? string.Empty).Trim();
            // When all three criteria are off, only the keyword filters. Otherwise an item needs
            // at least one criterion to hold.
            bool anyCriterion = ab.MaxDifferencePercent.HasValue || ab.MatchAspectRatio || ab.IncludeFlagged;
            var result = new List<int>();
            for (int index = 0; index < aa.Count; index++) {
                PrintItem item = aa[index];
                if (item == null) continue;
                if (nameFilter.Length > 0 && (item.Description ?? string.Empty).IndexOf(nameFilter, StringComparison.CurrentCultureIgnoreCase) < 0) continue;

                double area = Area(item);
                // This lookup cannot miss, because the first pass added a key for every non-null
                // item.
                double groupMax = maxAreaByGroup[GroupKey(item)];
                // With a group maximum of 1000 at 50%, the limit is 500, so an area of 400 passes
                // and 600 fails. The group's largest item passes only at 100%.
                bool withinDifference = ab.MaxDifferencePercent.HasValue && area > 0 && groupMax > 0 && area <= groupMax * ab.MaxDifferencePercent.Value / 100.0;
                // 100 x 105 has ratio 1.05 and passes. 100 x 110 gives exactly 1.1 and fails,
                // because the bound is strict.
                bool nearlySquare = ab.MatchAspectRatio
                    && IsFinite(item.WidthMm) && IsFinite(item.HeightMm)
                    && Math.Min(item.WidthMm, item.HeightMm) > 0
                    && (Math.Max(item.WidthMm, item.HeightMm) / Math.Min(item.WidthMm, item.HeightMm)) < 1.1;
                if (anyCriterion && !withinDifference && !nearlySquare && !(ab.IncludeFlagged && item.IsPreferred)) continue;
                result.Add(index);
            }
            return result;
        }

        /// <summary>图纸名 + 纸张名 的分组键。</summary>
        static string GroupKey(PrintItem item) {
            // The 0x1F separator keeps pairs such as ('ab','c') and ('a','bc') apart. A null part
            // concatenates as empty.
            return item.SheetName + "\x1F" + item.PaperName;
        }

        /// <summary>面积 = WidthMm*HeightMm；尺寸非正或结果非有限时返回 0。</summary>
        static double Area(PrintItem item) {
            double area = item.WidthMm * item.HeightMm;
            // A non-positive or overflowing product counts as 0, so such an item never passes the
            // percentage test.
            return (item.WidthMm > 0 && item.HeightMm > 0 && IsFinite(area)) ? area : 0;
        }

        static bool IsFinite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
