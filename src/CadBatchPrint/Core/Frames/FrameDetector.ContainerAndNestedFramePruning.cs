/*
 * Prunes a list of frame candidates in several separate passes. Each pass takes a list and returns
 * either the same list, when nothing is removed, or a new filtered list. Candidates are compared
 * pairwise only within the same LayoutId, and most passes also require the same SpaceName. The
 * comparisons use bounding-box areas, containment with a tolerance, overlap ratios, and Name plus
 * Layer text upper-cased before keyword checks. Grouping boxes, lone nested frames, overwide row
 * boxes, nested duplicates, weak geometry, title tables and anonymous wrapper blocks are each
 * removed only when a stronger candidate in the same space justifies it. Several passes log their
 * removal counts through Trace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadBatchPrint.Core.Geometry;
using acadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadBatchPrint.Core.Frames
{
    /// <summary>
    /// 纯 .NET 图框检测（设计文档 ACAD-UTILS-DLL-SPEC §3）。
    ///
    /// 职责：判定候选矩形/块是否为“真实图框”（QC-3）。
    /// 桥接当前插件的 Entity/Candidate：输入是 AcadBatchPrint.Entity.AcadCandidateBound
    /// （或已转换好的 double[8]），输出 FrameCandidate 列表 + 含 audit 的
    /// PrecheckReport。
    ///
    /// 分类：A+visible / A+hidden / B / C / Invalid（与设计文档 §3.2 一致）。
    /// </summary>
    internal static partial class FrameDetector
    {
        /// <summary>处理图框分组外框（设计文档 P2-I）。</summary>
        private static List<FrameCandidate> HandleGroupingBoxes(List<FrameCandidate> frames,
            FrameDetectOptions opt)
        {
            // Fewer than two candidates cannot contain one another, so the list is returned as is.
            if (frames.Count < 2) return frames;

            // containers collects every candidate holding at least GroupingMinChildren smaller
            // candidates. childrenOfContainer collects all of those held candidates, so one
            // candidate can be in both sets when containers nest.
            var containers = new HashSet<FrameCandidate>();
            var childrenOfContainer = new HashSet<FrameCandidate>();
            foreach (var c in frames)
            {
                // A child must have less than 90% of the container's BArea and its Center inside
                // the container's Bounds. For a container of area 100, a candidate of area 85
                // counts (85 < 90) and one of area 95 does not.
                var kids = frames.Where(o => !object.ReferenceEquals(o, c)
                    && o.LayoutId == c.LayoutId
                    && BArea(o) < BArea(c) * 0.9
                    && Contains(c.Bounds, o.Center)).ToList();
                if (kids.Count >= opt.GroupingMinChildren)
                {
                    containers.Add(c);
                    foreach (var k in kids) childrenOfContainer.Add(k);
                }
            }
            if (containers.Count == 0) return frames;

            // A container is withdrawn, rather than resolved by policy, when it encloses at least
            // two differently titled sheets that are spread across it.
            var titledContainers = new HashSet<FrameCandidate>();
            foreach (var container in containers)
            {
                // Containers already backed by title evidence of their own are kept as containers.
                if (container.HasTitleBackedOuterEvidence) continue;

                // Variants must also share SpaceName case-insensitively, carry useful metadata,
                // and show frame evidence: a paper size, a closed frame shape or a block-name
                // source.
                var titledVariants = frames.Where(k => !object.ReferenceEquals(k, container)
                    && k.LayoutId == container.LayoutId
                    && string.Equals(k.SpaceName, container.SpaceName, StringComparison.OrdinalIgnoreCase)
                    && BArea(k) < BArea(container) * 0.9
                    && Contains(container.Bounds, k.Center)
                    && HasUsefulMetadata(k)
                    && (k.PaperLongMm > 0 || k.IsClosedFrameShape || k.Source == FrameSource.BlockName)).ToList();
                // Each key strips whitespace and the listed separators from DrawingNo and
                // DrawingName, joins them with "|", and upper-cases the result. For example,
                // "A-01" and "Plan" give "A01|PLAN". A bare "|" means both fields were empty, so
                // it is discarded.
                var titleKeys = titledVariants
                    .Select(k => (System.Text.RegularExpressions.Regex.Replace(k.DrawingNo ?? "", @"[\s:：=\-_/\\]+", "") + "|" +
                        System.Text.RegularExpressions.Regex.Replace(k.DrawingName ?? "", @"[\s:：=\-_/\\]+", ""))
                        .Trim().ToUpperInvariant())
                    .Where(x => x != "|").Distinct().ToList();
                // Two or more distinct keys are required; repeats of a single title do not count
                // as multiple sheets.
                if (titleKeys.Count < 2) continue;
                // titleLeft and titleBottom hold the X and Y spread of the variant centers, not
                // edge positions.
                double titleLeft = titledVariants.Max(k => k.Center.X) - titledVariants.Min(k => k.Center.X);
                double titleBottom = titledVariants.Max(k => k.Center.Y) - titledVariants.Min(k => k.Center.Y);
                // Both spreads must not be small. With Bw(container) 1000 and Bh(container) 800,
                // spreads of 100 and 80 fall under both limits (120 and 96), so the container is
                // kept.
                if (titleLeft < Bw(container) * 0.12 && titleBottom < Bh(container) * 0.12) continue;
                titledContainers.Add(container);
            }
            if (titledContainers.Count > 0)
            {
                Trace.Add(string.Format("多图标题证据移除容器={0}", titledContainers.Count));
                // Titled containers are removed outright, whatever GroupingPolicy says.
                frames = frames.Where(f => !titledContainers.Contains(f)).ToList();
                containers.RemoveWhere(titledContainers.Contains);
                // Children are recomputed so that only candidates still inside a surviving
                // container stay marked as children, using the same 90% area and center test.
                childrenOfContainer.RemoveWhere(k => !containers.Any(c => !object.ReferenceEquals(c, k)
                    && k.LayoutId == c.LayoutId
                    && BArea(k) < BArea(c) * 0.9
                    && Contains(c.Bounds, k.Center)));
            }

            switch (opt.GroupingPolicy)
            {
                case GroupingBoxPolicy.KeepContainer:
                    // KeepContainer drops children but keeps any child that is itself a container,
                    // so nested groupings keep their inner level.
                    return frames.Where(f => !childrenOfContainer.Contains(f) || containers.Contains(f)).ToList();
                case GroupingBoxPolicy.KeepBoth:
                    return frames;
                default:
                    // The default policy removes every container and keeps the children.
                    return frames.Where(f => !containers.Contains(f)).ToList();
            }
        }

        /// <summary>单个小图框被大图框包围 → 优先按大图框导出（设计文档 P3-H）。</summary>
        private static List<FrameCandidate> DropSingleNestedSmallFrames(List<FrameCandidate> frames,
            FrameDetectOptions opt)
        {
            // The pass runs only when enabled by opt.DropSingleNestedSmallFrame.
            if (!opt.DropSingleNestedSmallFrame || frames.Count < 2) return frames;
            var nested = new HashSet<FrameCandidate>();
            foreach (var outer in frames)
            {
                // Outers that plot the whole layout never cause an inner frame to be dropped.
                if (outer.PlotWholeLayout) continue; // 动态当前图层外框优先
                double outerArea = BArea(outer);
                if (outerArea <= 0) continue;
                // The containment tolerance scales the smaller of Bw and Bh of the outer by
                // NestedContainTolRatio.
                double tol = Math.Min(Bw(outer), Bh(outer)) * opt.NestedContainTolRatio;
                var inners = frames.Where(inner => !object.ReferenceEquals(inner, outer)
                    && inner.LayoutId == outer.LayoutId
                    && (inner.SpaceName ?? "") == (outer.SpaceName ?? "")
                    && BArea(inner) > 0
                    && BArea(inner) <= outerArea * opt.NestedSmallMaxAreaRatio
                    && ContainsBox(outer.Bounds, inner.Bounds, tol)).ToList();
                // The inner is dropped only when it is the sole small frame inside this outer and
                // is not protected closed paper. An outer holding two or more small frames drops
                // none of them here.
                if (inners.Count == 1 && !IsProtectedClosedPaper(inners[0], opt)) nested.Add(inners[0]);
            }
            return nested.Count == 0 ? frames : frames.Where(f => !nested.Contains(f)).ToList();
        }

        /// <summary>
        /// Protects a closed frame with a positive paper size: it is protected when it has embedded
        /// sheet evidence, or when its Name and Layer read neither as non-frame nor as a symbol.
        /// </summary>
        private static bool IsProtectedClosedPaper(FrameCandidate f, FrameDetectOptions opt)
        {
            // A null candidate, an open shape or a missing paper size is never protected.
            if (f == null || !f.IsClosedFrameShape || f.PaperLongMm <= 0) return false;
            if (f.HasEmbeddedSheetEvidence) return true;
            string u = (f.Name + " " + f.Layer).ToUpperInvariant();
            return !IsLikelyNonFrameName(u, opt) && !IsLikelySymbolName(u);
        }

        /// <summary>横向已知图幅带同方向附件块过滤（设计文档 P3-I）。
        /// 典型场景：框带内既有真实图框矩形，也有同高、大致同 Y 范围、
        /// 水平延伸到最左/最右真实框之外的草图、标注或样板块。
        /// 用 opt.OverwideMinWidthRatio 和 opt.OverwideHeightTolRatio
        /// 触发，需要有更窄的同方向框作为基准证据。</summary>
        private static List<FrameCandidate> DropOverwideRowSpanningFrames(List<FrameCandidate> frames,
            FrameDetectOptions opt)
        {
            if (!opt.DropOverwideRowSpanningFrame || frames.Count < 2) return frames;
            var drop = new HashSet<FrameCandidate>();
            foreach (var wide in frames)
            {
                // Block-name candidates with strong frame text or an explicit layout paper block
                // are exempt, so known long sheet blocks survive.
                if (wide.PlotWholeLayout) continue; // 当前图层动态框不适用
                // 已知 A0_H 横向长条是正式图框结构（设计文档 §3.5.3），
                // 不能当作误检横向溢出框丢弃。
                string wideNameU = (wide.Name + " " + wide.Layer).ToUpperInvariant();
                if (wide.Source == FrameSource.BlockName
                    && (IsStrongFrameText(wideNameU) || IsExplicitLayoutPaperBlock(wide))) continue;
                double wideW = Bw(wide), wideH = Bh(wide);
                if (wideW <= 0 || wideH <= 0) continue;
                // A narrow peer is evidence only when it shares layout and space and is not
                // whole-layout. The wide box must also be at least OverwideMinWidthRatio times the
                // peer's width, with close height, enough vertical overlap, and at least 80%
                // horizontal overlap.
                var narrows = frames.Where(narrow => !object.ReferenceEquals(narrow, wide)
                    && narrow.LayoutId == wide.LayoutId
                    && (narrow.SpaceName ?? "") == (wide.SpaceName ?? "")
                    && !narrow.PlotWholeLayout && Bw(narrow) > 0 && Bh(narrow) > 0
                    && wideW >= Bw(narrow) * opt.OverwideMinWidthRatio
                    // 高度足够接近（±overwideHeightTol）
                    && HeightClose(wide, narrow, opt.OverwideHeightTolRatio)
                    // Y 范围基本重叠
                    && VerticalOverlapRatio(wide, narrow) >= opt.OverwideVerticalOverlapRatio
                    // 水平方向基本被宽框覆盖
                    && HorizontalOverlapRatio(wide, narrow) >= 0.8).ToList();
                if (narrows.Count == 0) continue;
                // One narrow peer is enough only if it shares a vertical edge with the wide box
                // within 3% of its height; with wideH 600 that tolerance is 18. Two or more peers
                // drop it unconditionally.
                if (narrows.Count >= 2 || narrows.Any(peer => SharesVerticalEdge(wide, peer, wideH * 0.03)))
                    drop.Add(wide);
            }
            return drop.Count == 0 ? frames : frames.Where(f => !drop.Contains(f)).ToList();
        }

        /// <summary>丢弃被更可信、同图层外框包住的内部重复框（设计文档 P3-I）。</summary>
        private static List<FrameCandidate> DropNestedFramesInsideBetterOuter(List<FrameCandidate> frames,
            FrameDetectOptions opt)
        {
            if (!opt.DropNestedFramesInsideBetterOuter || frames.Count < 2) return frames;
            var drop = new HashSet<FrameCandidate>();

            // Dominant block frames are taken from the whole input once, so a block dropped later
            // in this pass still counts as dominant.
            var dominantBlocks = frames.Where(IsDominantBlockFrame).ToList();

            foreach (var inner in frames)
            {
                // Whole-layout frames and frames backed by title evidence are never treated as
                // inner duplicates.
                if (inner.PlotWholeLayout) continue;
                if (inner.HasTitleBackedOuterEvidence) continue;
                double iArea = BArea(inner);
                if (iArea <= 0) continue;
                var innerName = (inner.Name + " " + inner.Layer).ToUpperInvariant();
                bool innerExplicitPaper = IsStrongFrameText(innerName) || IsExplicitLayoutPaperBlock(inner);
                bool protectedBlockSheet = inner.Source == FrameSource.BlockName && innerExplicitPaper;
                bool innerLikelyNonFrame = !protectedBlockSheet
                    && (IsLikelyNonFrameName(innerName, opt) || IsLikelySymbolName(innerName));
                bool protectedPaper = IsProtectedClosedPaper(inner, opt);
                bool titleCandidate = IsTitleOrPubTitleCandidate(innerName);
                // Weak geometry touching a dominant block is dropped at once, before any outer is
                // examined, unless the inner is a protected block sheet.
                if (!protectedBlockSheet && dominantBlocks.Count > 0 && IsWeakGeometryCandidate(inner, opt)
                    && TouchesDominantBlock(inner, dominantBlocks, opt))
                {
                    drop.Add(inner);
                    continue;
                }
                // Any candidate without explicit paper text counts as weak, and so does one from a
                // StandardSize or LineBox source even when it has explicit paper. Protected block
                // sheets and protected closed paper are never weak.
                bool weakGeometry =
                    !protectedBlockSheet && !protectedPaper
                    && ((inner.Source == FrameSource.StandardSize || inner.Source == FrameSource.LineBox || !innerExplicitPaper)
                        || innerLikelyNonFrame || titleCandidate);

                foreach (var outer in frames)
                {
                    if (object.ReferenceEquals(inner, outer)) continue;
                    if (outer.PlotWholeLayout) continue;
                    if (inner.LayoutId != outer.LayoutId) continue;
                    if ((inner.SpaceName ?? "") != (outer.SpaceName ?? "")) continue;
                    double oArea = BArea(outer);
                    // The outer must be clearly larger: the inner's area has to stay below
                    // NestedBetterOuterMaxAreaRatio times the outer's area.
                    if (oArea <= 0 || iArea >= oArea * opt.NestedBetterOuterMaxAreaRatio) continue;
                    double tol = Math.Min(Bw(outer), Bh(outer)) * opt.NestedContainTolRatio;
                    bool contained = ContainsBox(outer.Bounds, inner.Bounds, tol);
                    // Overlap of at least 85% substitutes for strict containment, so a slightly
                    // protruding inner still qualifies.
                    bool overlap = OverlapAreaRatio(inner, outer) >= 0.85;
                    if (!contained && !overlap) continue;

                    // Two same-layer LayerRect boxes nested with at least 8% more outer area, an
                    // inner whose smaller side is at least 20000, and an inner without metadata
                    // are treated as a duplicate border.
                    bool sameLayerNesting = SameFrameLayer(inner, outer)
                        && inner.Source == FrameSource.LayerRect
                        && outer.Source == FrameSource.LayerRect
                        && contained && overlap
                        && oArea >= iArea * 1.08
                        && Math.Min(Bw(inner), Bh(inner)) >= 20000
                        && !HasUsefulMetadata(inner);
                    // A metadata-free StandardSize guess inside a LayerRect outer at least four
                    // times its area is dropped.
                    bool titleBackedStandard =
                        outer.Source == FrameSource.LayerRect
                        && inner.Source == FrameSource.StandardSize
                        && contained
                        && oArea >= iArea * 4
                        && !HasUsefulMetadata(inner)
                        && !inner.HasEmbeddedSheetEvidence
                        && !inner.HasTitleBackedOuterEvidence;
                    if (sameLayerNesting || titleBackedStandard)
                    {
                        drop.Add(inner);
                        break;
                    }

                    string outerName = (outer.Name + " " + outer.Layer).ToUpperInvariant();
                    bool outerBlock = outer.Source == FrameSource.BlockName
                        && (IsStrongFrameText(outerName) || IsExplicitLayoutPaperBlock(outer));
                    // outerTitle is true for any BlockName, LayerRect or LineBox outer. So only
                    // outers from other sources depend on a confidence lead of 10 or a paper size
                    // to become outerBetter.
                    bool outerTitle = IsStrongFrameText(outerName) || IsExplicitLayoutPaperBlock(outer)
                        || outer.Source == FrameSource.BlockName
                        || outer.Source == FrameSource.LayerRect
                        || outer.Source == FrameSource.LineBox;

                    bool outerBetter = outerBlock || outerTitle
                        || outer.Confidence >= inner.Confidence + 10
                        || outer.PaperLongMm > 0;

                    // A same-layer inner that carries the same sheet metadata as a better outer is
                    // a duplicate of that sheet.
                    if (SameFrameLayer(inner, outer) && HasSameSheetMetadata(inner, outer) && outerBetter)
                    {
                        drop.Add(inner);
                        break;
                    }

                    bool nestedWeakUnderBetter = weakGeometry || outer.HasTitleBackedOuterEvidence
                        || (outerBlock && IsWeakGeometryCandidate(inner, opt));
                    // The first matching outer decides the drop, and the break stops further
                    // outers from being checked.
                    if (nestedWeakUnderBetter && outerBetter)
                    {
                        drop.Add(inner);
                        break;
                    }
                }
            }
            return drop.Count == 0 ? frames : frames.Where(f => !drop.Contains(f)).ToList();
        }

        private static List<FrameCandidate> DropWeakGeometryWhenDominantFramesExist(List<FrameCandidate> frames,
            FrameDetectOptions opt)
        {
            if (frames.Count < 2) return frames;
            var result = new List<FrameCandidate>();
            // Candidates are grouped by layout handle and space name, and results are appended
            // group by group. The output order can therefore differ from the input order.
            foreach (var group in frames.GroupBy(f => f.LayoutId.Handle.Value + "|" + f.SpaceName))
            {
                var items = group.ToList();
                var dominantBlocks = items.Where(IsDominantBlockFrame).ToList();
                bool anyDominant = dominantBlocks.Count > 0 || items.Any(IsDominantFrameEvidence);
                // Groups without any dominant evidence pass through untouched.
                if (!anyDominant)
                {
                    result.AddRange(items);
                    continue;
                }
                foreach (var cand in items)
                {
                    // Dominant candidates and protected opaque block sheets are always kept.
                    if (IsDominantFrameEvidence(cand) || IsProtectedOpaqueBlockSheet(cand))
                    {
                        result.Add(cand);
                        continue;
                    }
                    // An A0 or A1 LineBox with no paired border evidence and no drawing number is
                    // discarded when the group has a sized LayerRect frame.
                    if (cand.Source == FrameSource.LineBox && !cand.HasPairedLineBorderEvidence
                        && string.IsNullOrWhiteSpace(cand.DrawingNo)
                        && ((cand.PaperLabel ?? string.Empty).StartsWith("A0", StringComparison.OrdinalIgnoreCase)
                            || (cand.PaperLabel ?? string.Empty).StartsWith("A1", StringComparison.OrdinalIgnoreCase))
                        && items.Any(x => x.Source == FrameSource.LayerRect && x.PaperLongMm > 0))
                    {
                        continue;
                    }
                    // The same rule applies to StandardSize guesses labelled A0 or A1 without a
                    // drawing number.
                    if (cand.Source == FrameSource.StandardSize
                        && string.IsNullOrWhiteSpace(cand.DrawingNo)
                        && ((cand.PaperLabel ?? string.Empty).StartsWith("A0", StringComparison.OrdinalIgnoreCase)
                            || (cand.PaperLabel ?? string.Empty).StartsWith("A1", StringComparison.OrdinalIgnoreCase))
                        && items.Any(x => x.Source == FrameSource.LayerRect && x.PaperLongMm > 0))
                    {
                        continue;
                    }
                    // Protected closed paper survives unless it touches a dominant block.
                    if (IsProtectedClosedPaper(cand, opt)
                        && (dominantBlocks.Count == 0 || !TouchesDominantBlock(cand, dominantBlocks, opt)))
                    {
                        result.Add(cand);
                        continue;
                    }
                    string name = (cand.Name + " " + cand.Layer).ToUpperInvariant();
                    bool explicitPaper = IsStrongFrameText(name) || IsExplicitLayoutPaperBlock(cand);
                    bool weak = IsWeakGeometryCandidate(cand, opt);
                    // Weak candidates are dropped when they touch a dominant block, or when they
                    // lack explicit paper text; explicit paper keeps the rest.
                    if (dominantBlocks.Count > 0 && weak && TouchesDominantBlock(cand, dominantBlocks, opt)) continue;
                    if (weak && !explicitPaper) continue;
                    result.Add(cand);
                }
            }
            return result;
        }

        /// <summary>
        /// Dominant means a BlockName source with strong frame text or an explicit layout paper
        /// block.
        /// </summary>
        private static bool IsDominantBlockFrame(FrameCandidate f)
        {
            string name = (f.Name + " " + f.Layer).ToUpperInvariant();
            return f.Source == FrameSource.BlockName && (IsStrongFrameText(name) || IsExplicitLayoutPaperBlock(f));
        }

        private static bool IsTitleOrPubTitleCandidate(string text)
        {
            // Callers pass upper-cased text, and Contains is a case-sensitive ordinal check, so
            // the Latin markers must be in upper case.
            if (string.IsNullOrEmpty(text)) return false;
            return text.Contains("PUB_TITLE") || text.Contains("TITLE") || text.Contains("图签")
                || text.Contains("图名") || text.Contains("图号") || text.Contains("会签") || text.Contains("目录");
        }

        /// <summary>过滤块内明细/标题小矩形自描述图幅候选。
        /// 条件：图幅名称像图签/图号/图名，并且该候选自身文本字段里有 ≥ 2 个
        /// 表头标记（图号/图名/备注），即它是一张表格而不是边框。</summary>
        private static List<FrameCandidate> DropSelfDescribingTitleTables(List<FrameCandidate> frames)
        {
            return frames.Where(f =>
            {
                string nameU = (f.Name + " " + f.Layer).ToUpperInvariant();
                // Only LayerRect candidates whose name reads as a title are tested; all others are
                // kept.
                if (f.Source != FrameSource.LayerRect || !IsTitleOrPubTitleCandidate(nameU)) return true;
                int headerHits = 0;
                if (IsTitleFieldHeading(f.DrawingNo)) headerHits++;
                if (IsTitleFieldHeading(f.DrawingName)) headerHits++;
                if (IsTitleFieldHeading(f.Note)) headerHits++;
                // At least two of DrawingNo, DrawingName and Note must look like field headings,
                // which marks the rectangle as a table rather than a border.
                if (headerHits < 2) return true;
                bool hasBetterSameSpace = frames.Any(x => !object.ReferenceEquals(x, f)
                    && SameSpace(x, f)
                    && IsDominantFrameEvidence(x));
                // Even then, the table is dropped only when dominant frame evidence exists in the
                // same space.
                if (hasBetterSameSpace) return false;
                return true;
            }).ToList();
        }

        private static List<FrameCandidate> DropUnsupportedOpaqueAnonymousBlocks(List<FrameCandidate> frames)
        {
            // With fewer than three candidates there cannot be two dominant frames besides the
            // wrapper, so nothing is filtered.
            if (frames.Count < 3) return frames;
            int dropped = 0;
            var kept = frames.Where(f =>
            {
                string name = (f.Name ?? "").ToUpperInvariant();
                // Wrappers are open block-name candidates whose name starts with "A$C" or "*".
                bool anonymousWrapper = f.Source == FrameSource.BlockName
                    && (name.StartsWith("A$C") || name.StartsWith("*"))
                    && !f.IsClosedFrameShape;
                if (!anonymousWrapper) return true;
                if (f.HasEmbeddedSheetEvidence) return true;

                var dominant = frames.Where(x => !object.ReferenceEquals(x, f)
                    && SameSpace(x, f)
                    && IsDominantFrameEvidence(x)).ToList();
                // At least two other dominant frames in the same space are required before a
                // wrapper can be dropped.
                if (dominant.Count < 2) return true;

                bool equalSiblingExists = frames.Any(x => !object.ReferenceEquals(x, f)
                    && SameSpace(x, f)
                    && x.Source == FrameSource.BlockName
                    && IsOpaqueAnonymousName(x.Name)
                    && SameSizeWithin(x, f, 0.035));
                if (equalSiblingExists) return true;

                if (dominant.Any(x => SameSheetOrStrongOverlap(x, f))) return true;

                // The counter is incremented inside the lambda; ToList runs it exactly once per
                // candidate, so the trace count matches the removals.
                dropped++;
                return false;
            }).ToList();
            if (dropped > 0) Trace.Add(string.Format("孤立匿名标准尺寸块过滤={0}", dropped));
            return kept;
        }

        /// <summary>
        /// 过滤 AcadBatchPrint 如“塔形”中包在真实强制矩形框内部的匿名签名/参数附件块。
        /// 该场景同时存在一个更大的强制矩形，并且 A$C591dfba9 / A$C979c9f38 与 A$C80a83e8a
        /// 三者几乎完全同心。它们不是独立图框，不能继续独立导出。
        /// </summary>
        private static List<FrameCandidate> DropNestedAnonymousAccessories(List<FrameCandidate> frames)
        {
            // A null list yields a new empty list instead of null.
            if (frames == null || frames.Count < 2) return frames ?? new List<FrameCandidate>();
            var drop = new HashSet<FrameCandidate>();
            foreach (var f in frames)
            {
                if (f.Source != FrameSource.BlockName || f.IsClosedFrameShape || f.HasEmbeddedSheetEvidence) continue;
                string u = (f.Name ?? "").ToUpperInvariant();
                if (!u.StartsWith("A$C") && !u.StartsWith("*")) continue;

                double smallest = Math.Min(Bw(f), Bh(f));
                double area = BArea(f);
                // Only small pieces qualify: the smaller of Bw and Bh must be positive and below
                // 5000, and BArea must be positive.
                if (smallest <= 0 || smallest >= 5000 || area <= 0) continue;
                bool insideLargeRectangle = frames.Any(outer =>
                {
                    if (object.ReferenceEquals(outer, f) || !SameSpace(outer, f)) return false;
                    // The outer needs at least 20 times the accessory's area and a smaller side of
                    // 10000. For a 2000 by 3000 accessory (6,000,000), that means at least
                    // 120,000,000, such as a 12000 by 10000 frame.
                    if (BArea(outer) < area * 20 || Math.Min(Bw(outer), Bh(outer)) < 10000) return false;
                    // Only closed or paper-sized outers count. Containment uses a tolerance of
                    // 1.5% of the smaller of Bw and Bh, with 90% overlap as the alternative.
                    return outer.IsClosedFrameShape || outer.PaperLongMm > 0
                        ? (ContainsBox(outer.Bounds, f.Bounds, Math.Min(Bw(outer), Bh(outer)) * 0.015)
                            || OverlapAreaRatio(f, outer) >= 0.90)
                        : false;
                });
                if (!insideLargeRectangle) continue;

                drop.Add(f);
            }
            if (drop.Count > 0) Trace.Add(string.Format("同源图纸内匿名签名附件过滤={0}", drop.Count));
            return drop.Count == 0 ? frames : frames.Where(f => !drop.Contains(f)).ToList();
        }
    }
}
