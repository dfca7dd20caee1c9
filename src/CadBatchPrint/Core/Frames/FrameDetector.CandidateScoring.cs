/*
 * Rates frame candidates and then thins them out. ScoreCandidates gives each candidate fixed
 * points, added or taken away, for: a paper match, its source kind and the text of its name and
 * layer. It also scores nesting among other candidates, size magnitude, aspect ratio, and how many
 * candidates in the same layout share its rounded size. It stores the total, floored at zero, in
 * Confidence and the joined reason labels in DetectReason. BuildContainmentInfo supplies the
 * nesting counts that scoring reads. A4-named block references are collected and used to relabel
 * A0/A1 candidates whose bounds hold one, and MergeConcentric keeps one winner per group of
 * near-coincident candidates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadBatchPrint.Core.Frames
{
    internal static partial class FrameDetector
    {
        // ---------------- 打分 ----------------

        private static void ScoreCandidates(List<FrameCandidate> candidates, FrameDetectOptions opt)
        {
            // 1) 版面内的尺寸分布：每个候选在自己版面里的量级排位
            var sizeFreq = candidates
                .GroupBy(SizeBucket)
                .ToDictionary(g => g.Key, g => g.Count());

            // Baselines exist only for block-name candidates recovered from block content extents,
            // grouped by layout handle, space, upper-cased name and upper-cased layer. Groups of
            // fewer than four members get no entry, so the outlier penalty below never applies to
            // them.
            var groupBaselines = candidates
                .Where(x => x.RecoveredFromBlockContentExtents && x.Source == FrameSource.BlockName)
                .GroupBy(x =>
                    x.LayoutId.Handle.Value + "|" +
                    x.SpaceName + "|" +
                    (x.Name ?? "").ToUpperInvariant() + "|" +
                    (x.Layer ?? "").ToUpperInvariant())
                .Where(g => g.Count() >= 4)
                .ToDictionary(
                    g => g.Key,
                    g =>
                    {
                        // Median short side and median area per group; for example, short sides
                        // 10, 400, 420 and 430 give a median of (400 + 420) / 2 = 410.
                        var sides = g.Select(x => Math.Min(x.WidthMm, x.HeightMm)).OrderBy(x => x).ToList();
                        var areas = g.Select(x => Math.Max(0d, x.WidthMm * x.HeightMm)).OrderBy(x => x).ToList();
                        return Tuple.Create(Median(sides), Median(areas));
                    });

            // Built once before the loop because it compares every pair of candidates; scoring
            // only reads it.
            var containment = BuildContainmentInfo(candidates, opt);

            foreach (var f in candidates)
            {
                var reasons = new List<string>();
                double score = 0;
                if (f.PlotWholeLayout)
                {
                    score += 100;
                    reasons.Add("布局整页");
                }

                // True only when an earlier step set both paper dimensions to positive values;
                // several later bonuses depend on it.
                bool paperMatch = f.PaperLongMm > 0 && f.PaperShortMm > 0;
                if (paperMatch)
                {
                    score += 35;
                    reasons.Add("匹配图幅");
                }

                // The source bonuses exclude each other, and any other source gets nothing here.
                if (f.Source == FrameSource.BlockName) { score += 10; reasons.Add("块候选"); }
                else if (f.Source == FrameSource.LayerRect) { score += 12; reasons.Add("图层矩形"); }
                else if (f.Source == FrameSource.LineBox) { score += 14; reasons.Add("四线拼框"); }
                else if (f.Source == FrameSource.StandardSize) { score += 5; reasons.Add("标准尺寸"); }

                string upper = (f.Name + " " + f.Layer).ToUpperInvariant();
                // Needs a paper match and a block source; the pattern finds A0 to A4 before or
                // after FORMAT, allowing spaces between the letter and digit, e.g. "A1 FORMAT" or
                // "FORMAT_A 3".
                bool standardFormatName = paperMatch && f.Source == FrameSource.BlockName &&
                    Regex.IsMatch(upper, @"(?:A\s*[0-4].*FORMAT|FORMAT.*A\s*[0-4])", RegexOptions.IgnoreCase);
                bool explicitLayoutPaperBlock = IsExplicitLayoutPaperBlock(f);
                bool frameLikeName = IsStrongFrameText(upper) || f.HasEmbeddedSheetEvidence ||
                    standardFormatName || explicitLayoutPaperBlock;
                // Only one +35 is given even when several signals hold; the label shows the first
                // true signal in this order: explicit layout block, FORMAT name, general name.
                if (frameLikeName) { score += 35; reasons.Add(explicitLayoutPaperBlock ? "布局显式图幅块" : standardFormatName ? "标准图幅FORMAT块" : "名称/图层像图框"); }

                if (f.RecoveredFromBlockContentExtents && f.Source == FrameSource.BlockName)
                {
                    // This key must be built exactly like the grouping key above, or the lookup
                    // never finds a baseline.
                    string groupKey = f.LayoutId.Handle.Value + "|" + f.SpaceName + "|" +
                        (f.Name ?? "").ToUpperInvariant() + "|" + (f.Layer ?? "").ToUpperInvariant();
                    Tuple<double, double> baseline;
                    if (groupBaselines.TryGetValue(groupKey, out baseline))
                    {
                        double side = Math.Min(f.WidthMm, f.HeightMm);
                        double area = Math.Max(0d, f.WidthMm * f.HeightMm);
                        // Both limits must hold: a short side under one eighth of the median and
                        // an area under one sixty-fourth. With a median side of 400 and a median
                        // area of 120000, a 30 × 60 block (30 < 50, 1800 < 1875) is penalised, but
                        // a 40 × 60 block (area 2400) is not.
                        if (baseline.Item1 > 0d && baseline.Item2 > 0d &&
                            side < baseline.Item1 / 8d && area < baseline.Item2 / 64d)
                        {
                            score -= 40;
                            reasons.Add("代理图框组中的极端缩略离群项");
                        }
                    }
                }

                ContainmentInfo info;
                // Every candidate is a key, because the map is built from this same list.
                containment.TryGetValue(f, out info);
                // A closed shape with no outer candidate gets +20. One inside an outer that holds
                // at least GroupingMinChildren candidates gets +10. Otherwise it gets −8.
                if (f.IsClosedFrameShape)
                {
                    score += 28;
                    reasons.Add("闭合四边形");
                    if (info.OuterCount == 0)
                    {
                        score += 20;
                        reasons.Add("外侧无遮挡");
                    }
                    else if (info.SmallestOuterChildren >= opt.GroupingMinChildren)
                    {
                        score += 10;
                        reasons.Add("位于分组大框内");
                    }
                    else
                    {
                        score -= 8;
                        reasons.Add("被单个外框包住");
                    }
                }
                else if (info.InnerCount >= opt.GroupingMinChildren && !frameLikeName)
                {
                    score -= 25;
                    reasons.Add("像分组外框");
                }

                // Tiers use the short side in mm. A 594 × 841 sheet falls below 1000, so it gets
                // +8 only with a paper match, a frame-like name and min ≥ MinShortEdgeMm;
                // otherwise it gets −25.
                double min = Math.Min(f.WidthMm, f.HeightMm);
                double max = Math.Max(f.WidthMm, f.HeightMm);
                if (min >= 20000) { score += 20; reasons.Add("尺寸量级大"); }
                else if (min >= 5000) { score += 12; reasons.Add("尺寸量级中"); }
                else if (min >= 1000) { score += 6; reasons.Add("尺寸可疑但够大"); }
                else if (paperMatch && frameLikeName && min >= opt.MinShortEdgeMm)
                    { score += 8; reasons.Add("明确命名的1:1小图幅"); }
                else
                    { score -= 25; reasons.Add("尺寸太小"); }

                // Stacks with the tier result above, so a closed, top-level, paper-matched 1:1
                // sheet can collect both bonuses.
                if (paperMatch && f.IsClosedFrameShape && info.OuterCount == 0 &&
                    min >= opt.MinShortEdgeMm && min < 1000)
                { score += 18; reasons.Add("1:1小图幅外框"); }

                // A zero short side gives an aspect of 999, so it lands in the too-slender branch
                // whenever 999 exceeds MaxAspectRatio × 1.8. For example, 841 / 594 ≈ 1.42 earns
                // +10, while ratios from 1.1 to under 1.15 get no change.
                double aspect = min > 0 ? max / min : 999;
                if (aspect >= 1.15 && aspect <= 3.2) { score += 10; reasons.Add("长宽比合理"); }
                else if (aspect < 1.1) { score -= 20; reasons.Add("近正方形"); }
                else if (aspect > opt.MaxAspectRatio * 1.8) { score -= 25; reasons.Add("过细长"); }

                int size;
                var bk = SizeBucket(f);
                // The bucket count includes the candidate itself, so a size found only once gives
                // 1 and no duplicate bonus.
                size = sizeFreq.TryGetValue(bk, out size) ? size : 1;
                bool symbol = IsLikelySymbolName(upper);
                bool nonFrame = IsLikelyNonFrameName(upper, opt);
                bool protectedOpaqueSheet = IsProtectedOpaqueBlockSheet(f);
                if (protectedOpaqueSheet) { score += 40; reasons.Add("匿名块精确命中大图幅"); }
                bool large = min >= 20000 && max >= 40000;
                // Every source other than StandardSize takes part in the duplicate bonus;
                // StandardSize does so only with a frame-like name or when large and not
                // symbol-like.
                bool uniqueDuplicateRequired = frameLikeName ||
                    f.Source != FrameSource.StandardSize || (large && !symbol);
                if (uniqueDuplicateRequired)
                {
                    if (size >= 10) { score += 25; reasons.Add("同尺寸重复" + size + "次"); }
                    else if (size >= 3) { score += 15; reasons.Add("同尺寸重复" + size + "次"); }
                    else if (size >= 2) { score += 8; reasons.Add("同尺寸重复"); }
                }
                // A frame-like name cancels every name penalty, and a protected anonymous-block
                // sheet cancels the symbol and non-frame penalties but not the two StandardSize
                // ones below.
                if (!frameLikeName && symbol && !protectedOpaqueSheet) { score -= 45; reasons.Add("名称像构件/符号"); }
                if (nonFrame && !frameLikeName && !protectedOpaqueSheet) { score -= 80; reasons.Add("名称像说明/表格/材料/设备，不是图框"); }
                if (f.Source == FrameSource.StandardSize && !frameLikeName &&
                    min < opt.WeakStandardMinShortMm) { score -= 45; reasons.Add("无图框名且尺寸偏小"); }
                if (f.Source == FrameSource.StandardSize && !frameLikeName && size < 2)
                    { score -= 15; reasons.Add("孤立标准尺寸候选"); }

                // Negative totals become 0, so a heavily penalised candidate and one with no
                // signals both end at zero confidence.
                f.Confidence = Math.Max(0, score);
                f.DetectReason = string.Join("；", reasons);
            }
        }

        private static string SizeBucket(FrameCandidate f)
        {
            // Each side is rounded to the nearest 100 and the layout handle is kept in the key, so
            // 594 × 841 and 610 × 846 share bucket 600:800 within one layout. Math.Round rounds
            // halves to even, so 850 maps to 800.
            double s = Math.Round(Math.Min(f.WidthMm, f.HeightMm) / 100) * 100;
            double l = Math.Round(Math.Max(f.WidthMm, f.HeightMm) / 100) * 100;
            return f.LayoutId.Handle.Value + ":" + s + ":" + l;
        }

        private static double Median(List<double> sorted)
        {
            // Expects an already sorted list. Returning 0 for an empty list disables the outlier
            // test, which needs both medians above zero.
            if (sorted == null || sorted.Count == 0) return 0;
            int mid = sorted.Count / 2;
            return sorted.Count % 2 == 1
                ? sorted[mid]
                : (sorted[mid - 1] + sorted[mid]) * 0.5;
        }

        /// <summary>
        /// Compares every ordered pair, so cost grows with the square of the candidate count.
        /// Candidates in different layouts or spaces never nest.
        /// </summary>
        private static Dictionary<FrameCandidate, ContainmentInfo> BuildContainmentInfo(
            List<FrameCandidate> candidates, FrameDetectOptions opt)
        {
            var info = candidates.ToDictionary(frame => frame, _ => new ContainmentInfo());
            foreach (var inner in candidates)
            {
                double innerArea = BArea(inner);
                // A candidate with no positive area is never counted as contained.
                if (innerArea <= 0) continue;
                FrameCandidate bestOuter = null;
                double bestOuterArea = double.MaxValue;
                foreach (var outer in candidates)
                {
                    if (ReferenceEquals(inner, outer)) continue;
                    if (inner.LayoutId != outer.LayoutId) continue;
                    if ((inner.SpaceName ?? "") != (outer.SpaceName ?? "")) continue;
                    double outerArea = BArea(outer);
                    // The outer must be larger than the inner by OuterContainerAreaRatio, and the
                    // edge tolerance scales with the outer's shorter side.
                    if (outerArea <= innerArea * opt.OuterContainerAreaRatio) continue;
                    double tol = Math.Min(Bw(outer), Bh(outer)) * opt.OuterContainerContainTolRatio;
                    if (!ContainsBox(outer.Bounds, inner.Bounds, tol)) continue;
                    var innerInfo = info[inner];
                    // Counts rise on both sides for each qualifying pair, so one inner adds to
                    // every outer that holds it.
                    innerInfo.OuterCount++;
                    info[inner] = innerInfo;
                    var outerInfo = info[outer];
                    outerInfo.InnerCount++;
                    info[outer] = outerInfo;
                    // Keeps the smallest containing outer, whose contents decide between the
                    // grouped and single-outer cases in scoring.
                    if (outerArea < bestOuterArea)
                    {
                        bestOuter = outer;
                        bestOuterArea = outerArea;
                    }
                }
                if (bestOuter != null)
                {
                    var outerInfo = info[inner];
                    // Counts candidates held by that smallest outer, using the same area and
                    // tolerance tests; the inner being processed passes the same tests, so it is
                    // counted too.
                    outerInfo.SmallestOuterChildren = candidates.Count(child =>
                        !ReferenceEquals(child, bestOuter) &&
                        child.LayoutId == bestOuter.LayoutId &&
                        (child.SpaceName ?? "") == (bestOuter.SpaceName ?? "") &&
                        BArea(child) > 0 &&
                        BArea(child) < BArea(bestOuter) / opt.OuterContainerAreaRatio &&
                        ContainsBox(
                            bestOuter.Bounds,
                            child.Bounds,
                            Math.Min(Bw(bestOuter), Bh(bestOuter)) * opt.OuterContainerContainTolRatio));
                    info[inner] = outerInfo;
                }
            }
            return info;
        }

        private static bool IsStrongFrameText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            bool titleBlock = text.Contains("PUB_TITLE") || text.Contains("T0-BOUNDARY") ||
                              text.Contains("T0_BOUNDARY") || text.Contains("T0 BOUNDARY");
            // Callers pass upper-cased text, so the Latin tokens are matched in capitals. The TK
            // pattern wants TK with optional digits, bounded by start, end, whitespace,
            // underscore, hyphen or dollar; "TK1_A" matches, "TKX" does not.
            bool sheetName = text.Contains("图框") || text.Contains("标准图框") || text.Contains("图纸边框") ||
                             text.Contains("外框") || text.Contains("内框") ||
                             text.Contains("边框") ||
                             text.Contains("TITLEBLOCK") || text.Contains("BORDER") ||
                             text.Contains("FRAME") || text.Contains("SHEET") ||
                             text.Contains("PLOT") || text.Contains("PRINTBLOCK") ||
                             text.Contains("PRINT_BLOCK") ||
                             Regex.IsMatch(text, @"(?:^|[\s_\-$])TK\d*(?:$|[\s_\-$])");
            if (titleBlock && !sheetName)
                return false;
            return sheetName;
        }

        private static bool IsExplicitLayoutPaperBlock(FrameCandidate f)
        {
            // Qualifies only block candidates with a paper size in a named space other than Model;
            // the final test is left to LayoutPaperBlockEvidence on the raw name.
            if (f == null || f.Source != FrameSource.BlockName) return false;
            if (f.PaperLongMm <= 0 || f.PaperShortMm <= 0) return false;
            if (string.IsNullOrWhiteSpace(f.SpaceName) ||
                string.Equals(f.SpaceName, "Model", StringComparison.OrdinalIgnoreCase))
                return false;
            return LayoutPaperBlockEvidence.HasExplicitPaperToken(f.Name);
        }

        private static bool IsLikelySymbolName(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // The last pattern wants one to four letters, an optional hyphen or underscore, then
            // four or more digits as a whole word, e.g. "KZ-1234".
            return
                // 构件 / 符号 / 块名模式
                text.StartsWith("A$C") || text.StartsWith("_") ||
                text.Contains("ARCHTICK") || text.Contains("AXISO") ||
                text.StartsWith("GZ") || text.Contains("REIN") || text.Contains("COLU") ||
                text.Contains("WALL") || text.Contains("BEAM") || text.Contains("DIM") ||
                text.Contains("TEXT") || text.Contains("$0$") ||
                text.StartsWith("BW-") || text.StartsWith("FT-") ||
                text.Contains("_M") ||
                // 设备编号（B20 开头的长编号）
                Regex.IsMatch(text, @"\bB20\d{8,}\b") ||
                // 型号 / 编号（字母 + 数字）
                Regex.IsMatch(text, @"\b[A-Z]{1,4}[-_]?\d{4,}\b");
        }

        private static bool IsLikelyNonFrameName(string text, FrameDetectOptions opt)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // Configured wildcard patterns are tried before the fixed keyword list.
            if (FrameGeometry.AnyWildcardMatch(text, opt.NonFrameNamePatterns)) return true;
            return text.Contains("设计说明") || text.Contains("材料") || text.Contains("表格") ||
                   text.Contains("图签") || text.Contains("会签") || text.Contains("图名") ||
                   text.Contains("图号") || text.Contains("明细") || text.Contains("图例") ||
                   text.Contains("系统元件") || text.Contains("断路器") || text.Contains("开关") ||
                   text.Contains("插座") || text.Contains("筒灯") || text.Contains("应急灯") ||
                   text.Contains("接地极");
        }

        private static string DedupKey(FrameCandidate f)
        {
            // Two candidates from the same source entity whose bounds differ only beyond three
            // decimals get the same key.
            return string.Join("|", new object[] {
                f.LayoutId.Handle.Value,
                f.SourceId.Handle.Value,
                Math.Round(f.Bounds.MinPoint.X, 3),
                Math.Round(f.Bounds.MinPoint.Y, 3),
                Math.Round(f.Bounds.MaxPoint.X, 3),
                Math.Round(f.Bounds.MaxPoint.Y, 3)
            });
        }

        private static double Bw(FrameCandidate f) => f.Bounds.MaxPoint.X - f.Bounds.MinPoint.X;
        private static double Bh(FrameCandidate f) => f.Bounds.MaxPoint.Y - f.Bounds.MinPoint.Y;
        private static double BArea(FrameCandidate f) => Bw(f) * Bh(f);
        /// <summary>
        /// True for every non-block source; MergeConcentric uses it as the last tie-break.
        /// </summary>
        private static bool IsRect(FrameCandidate f) => f.Source != FrameSource.BlockName;

        private static void CollectEmbeddedPaperEvidence(
            Transaction tr,
            IList<ScanItem> items,
            List<EmbeddedPaperEvidence> sink)
        {
            // The sink may already hold entries, and the 2000 cap counts them as well.
            if (sink == null || items == null) return;
            foreach (var item in items)
            {
                var br = item.Ent as BlockReference;
                if (br == null) continue;
                string name;
                // A block whose name lookup throws is skipped, not reported.
                try { name = BlockNameStrategy.EffectiveBlockName(tr, br) ?? string.Empty; }
                catch { continue; }
                // Any name containing "A4" in any case qualifies, e.g. "TITLE_a4_H".
                if (name.IndexOf("A4", StringComparison.OrdinalIgnoreCase) < 0) continue;
                Extents3d bounds;
                if (!FrameGeometry.TryGetExtents(br, out bounds)) continue;
                // Bounds are moved by the item's transform so they share coordinates with the
                // candidates they are later compared against.
                if (!item.IsIdentity) bounds.TransformBy(item.Xform);
                double width = bounds.MaxPoint.X - bounds.MinPoint.X;
                double height = bounds.MaxPoint.Y - bounds.MinPoint.Y;
                // Skips flat or tiny references whose area is 1 or less.
                if (width <= 0 || height <= 0 || width * height <= 1)
                    continue;
                sink.Add(new EmbeddedPaperEvidence
                {
                    Bounds = bounds,
                    LayoutId = item.LayoutId,
                    SpaceName = item.SpaceName,
                    BlockName = name
                });
                if (sink.Count >= 2000) break;
            }
            if (sink.Count > 0)
                Trace.Add("图内纸张证据 A4 块=" + sink.Count);
        }

        private static void ApplyEmbeddedPaperEvidence(
            List<FrameCandidate> frames,
            IList<EmbeddedPaperEvidence> evidence)
        {
            if (frames == null || evidence == null || evidence.Count == 0) return;
            int applied = 0;
            foreach (var frame in frames)
            {
                if (frame == null || frame.PlotWholeLayout) continue;
                string currentPaper = frame.PaperLabel ?? string.Empty;
                bool targetCatalogPaper = currentPaper.StartsWith("A0", StringComparison.OrdinalIgnoreCase) ||
                                          currentPaper.StartsWith("A1", StringComparison.OrdinalIgnoreCase);
                // Only StandardSize or LineBox candidates labelled A0 or A1 with no drawing number
                // are relabelled; whole-layout candidates were skipped above.
                if ((frame.Source != FrameSource.StandardSize && frame.Source != FrameSource.LineBox) ||
                    !targetCatalogPaper ||
                    !string.IsNullOrWhiteSpace(frame.DrawingNo))
                    continue;
                // Takes the first evidence in the same layout and space, matched
                // case-insensitively, whose centre lies in the frame and whose area is at least
                // 55% of the frame. A 1189 × 841 frame (about 1,000,000) needs evidence of at
                // least about 550,000.
                var match = evidence.FirstOrDefault(e =>
                    e.LayoutId == frame.LayoutId &&
                    string.Equals(e.SpaceName, frame.SpaceName, StringComparison.OrdinalIgnoreCase) &&
                    Contains(frame.Bounds, new Point2d(
                        (e.Bounds.MinPoint.X + e.Bounds.MaxPoint.X) * 0.5,
                        (e.Bounds.MinPoint.Y + e.Bounds.MaxPoint.Y) * 0.5)) &&
                    PaperEvidenceCoverage(e.Bounds, frame.Bounds) >= 0.55);
                if (match == null) continue;
                double longSide = Math.Max(frame.WidthMm, frame.HeightMm);
                // The multiplier is the long side over 297, rounded, at least 1; a long side of
                // 1189 gives 4.003, so the label becomes "A4(×4)".
                int multiplier = longSide > 0
                    ? Math.Max(1, (int)Math.Round(longSide / 297d))
                    : 1;
                frame.PaperShortMm = 210d;
                frame.PaperLongMm = 297d;
                frame.PaperLabel = "A4(×" + multiplier + ")";
                // The reason is appended, so scoring must run before this step or ScoreCandidates
                // would overwrite it.
                frame.DetectReason = (frame.DetectReason ?? string.Empty) + ";图内块名含A4";
                frame.DecisionReason = "图内A4目录证据优先于外层几何尺寸";
                applied++;
            }
            if (applied > 0) Trace.Add("按图内 A4 证据修正候选=" + applied);
        }

        private static double PaperEvidenceCoverage(Extents3d evidence, Extents3d frame)
        {
            double evidenceWidth = Math.Max(0, evidence.MaxPoint.X - evidence.MinPoint.X);
            double evidenceHeight = Math.Max(0, evidence.MaxPoint.Y - evidence.MinPoint.Y);
            double frameWidth = Math.Max(0, frame.MaxPoint.X - frame.MinPoint.X);
            double frameHeight = Math.Max(0, frame.MaxPoint.Y - frame.MinPoint.Y);
            double evidenceArea = evidenceWidth * evidenceHeight;
            double frameArea = frameWidth * frameHeight;
            // The ratio of the two areas with no overlap test, so it can exceed 1; an empty frame
            // gives 0.
            return frameArea > 0 ? evidenceArea / frameArea : 0;
        }

        private static bool AreConcentric(FrameCandidate a, FrameCandidate b, FrameDetectOptions opt)
        {
            if (a.LayoutId != b.LayoutId) return false;
            double dx = a.Center.X - b.Center.X, dy = a.Center.Y - b.Center.Y;
            double dist = Math.Sqrt(dx * dx + dy * dy);
            // 同心判据随框越大允许的偏移越大，
            // 避免大图框两侧标线内容量被误判为两个相互嵌套的独立候选
            double minSide = Math.Min(Math.Min(Bw(a), Bh(a)), Math.Min(Bw(b), Bh(b)));
            // The centre tolerance comes from the smaller short side of the two boxes, so larger
            // frames allow larger offsets.
            if (dist > minSide * opt.ConcentricCenterTolRatio) return false;
            double aa = BArea(a), ba = BArea(b);
            // When both areas are zero the ratio is NaN, and the comparison below returns false.
            double areaRatio = Math.Min(aa, ba) / Math.Max(aa, ba);
            return areaRatio >= opt.ConcentricAreaRatio;
        }

        private static List<FrameCandidate> MergeConcentric(List<FrameCandidate> frames, FrameDetectOptions opt)
        {
            var clusters = new List<List<FrameCandidate>>();
            foreach (var f in frames)
            {
                // Each new candidate is compared only with a cluster's first member, so membership
                // depends on input order and is not transitive.
                var cl = clusters.FirstOrDefault(c => AreConcentric(c[0], f, opt));
                if (cl == null) { cl = new List<FrameCandidate>(); clusters.Add(cl); }
                cl.Add(f);
            }
            var result = new List<FrameCandidate>();
            int reported = 0;
            foreach (var c in clusters)
            {
                double clusterMaxArea = c.Max(BArea);
                var strongRect = c.Where(f => f.Source == FrameSource.BlockName &&
                    (IsStrongFrameText((f.Name + " " + f.Layer).ToUpperInvariant()) || IsExplicitLayoutPaperBlock(f))).ToList();
                var titleCore = c.Where(f => f.HasTitleBackedOuterEvidence).ToList();
                // Priority order: candidates with title-backed outer evidence, largest area then
                // confidence. Next come strong-named or explicit-paper blocks, paper-matched first
                // then largest. Last come all members ordered by paper match, embedded evidence at
                // 98% or more of the cluster's largest area, then area, confidence and non-block
                // source.
                var winner = titleCore.Count > 0
                    ? titleCore.OrderByDescending(BArea).ThenByDescending(f => f.Confidence).First()
                    : (strongRect.Count > 0
                        ? strongRect.OrderByDescending(f => f.PaperLongMm > 0).ThenByDescending(BArea).First()
                        : (c.OrderByDescending(f => f.PaperLongMm > 0)
                            .ThenByDescending(f => f.HasEmbeddedSheetEvidence && BArea(f) >= clusterMaxArea * 0.98)
                            .ThenByDescending(BArea)
                            .ThenByDescending(f => f.Confidence)
                            .ThenByDescending(IsRect).First()));
                // Traces at most four clusters that contain a block candidate, with areas shown in
                // millions of square units.
                if (c.Any(x => x.Source == FrameSource.BlockName) && reported < 4)
                {
                    reported++;
                    Trace.Add("  簇#" + reported + " 成员:[" + string.Join(" | ", c.Select(x =>
                        x.Source + " " + Math.Round(BArea(x) / 1e6) + "M paper=" + (x.PaperLongMm > 0)
                    )) + "] " + "→ 胜者 " + winner.Source + " " + Math.Round(BArea(winner) / 1e6) + "M");
                }
                // Only the winner of each cluster is kept, so the result has one entry per
                // cluster.
                result.Add(winner);
            }
            return result;
        }
    }

}
