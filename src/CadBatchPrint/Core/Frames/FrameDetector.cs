/*
 * Finds drawing-frame (sheet border) candidates in a CAD database and returns them sorted. Detect
 * opens one read transaction and walks every entity of the scan spaces into a flat list of scan
 * items, descending into block references under total, per-space and per-root budgets. It runs the
 * enabled strategies in priority order over that list and gathers encoded frames, layout-sheet
 * fallbacks, content evidence and embedded paper evidence before committing. After the
 * transaction, the candidates pass through a fixed chain of scoring, filtering, merging and
 * pruning helpers whose order matters. Layout fallbacks, the user whitelist and size repair are
 * applied last, before sorting. Trace and Warnings are cleared at the start of every call, so they
 * only hold messages from the latest run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcMatrix3d   = Autodesk.AutoCAD.Geometry.Matrix3d;

namespace CadBatchPrint.Core.Frames {
    internal static partial class FrameDetector {
        /// <summary>
        /// Caps on nested items expanded out of block references: across the whole run, per model
        /// or layout space, and per top-level root. Ordinary roots get the smaller per-root cap and
        /// strong roots the larger one. When a cap is hit, a warning is added after collection.
        /// </summary>
        private const int MaxTotalNestedScanItems = 320000;
        private const int MaxSpaceNestedScanItems = 80000;
        private const int MaxOrdinaryRootNestedScanItems = 12000;
        private const int MaxStrongRootNestedScanItems = 30000;

        /// <summary>
        /// Progress reported to opt.ProgressChanged climbs from 1 to 92 percent. The returned list
        /// is the Sort output; it may be empty if every stage drops its candidates and no layout
        /// fallback applies.
        /// </summary>
        public static List<FrameCandidate> Detect(Database db, FrameDetectOptions opt) {
            Stopwatch detectSw = Stopwatch.StartNew();
            ReportProgress(opt, 1, "准备识别图框");
            Trace.Clear();
            Warnings.Clear();
            Trace.Add("BuildTag=commercial_v27_concentric_double_line_outer_20260907; trimNamed=true; trimRatio=false");
            Trace.Add("决策 DetectScope=" + opt.DetectScope + "; CurrentSpace=" + (opt.CurrentSpaceIsLayout ? "Layout" : "Model") + "; CurrentLayout=" + opt.CurrentLayoutName);
            // Millimetres per drawing unit. It converts millimetre thresholds into drawing units
            // (see minShortUnits) and drawing units back into millimetres in
            // RepairZeroSizedCandidates.
            double mm = FrameGeometry.MmPerUnit(db, opt);
            ReportProgress(opt, 3, "读取图纸单位和识别设置");

            // 按用户开关组装策略（顺序=优先级）
            var strategies = new List<IFrameStrategy>();
            // Adding strategies in this order sets their priority. HatchBorderStrategy is only
            // added when layer-rect or line-box detection is on. The evidence-backed fallback is
            // always added and always runs last.
            if (opt.UseBlockName)    strategies.Add(new BlockNameStrategy());
            if (opt.UseLayerRect)    strategies.Add(new LayerRectStrategy());
            if (opt.UseLineBox)      strategies.Add(new LineBoxStrategy());
            if (opt.UseStandardSize)   strategies.Add(new StandardSizeStrategy());
            if (opt.UseLayerRect || opt.UseLineBox) strategies.Add(new HatchBorderStrategy());
            strategies.Add(new EvidenceBackedFallbackStrategy());

            var candidates = new List<FrameCandidate>();
            var layoutFallbacks = new List<FrameCandidate>();
            var frameContents = new List<FrameContentEvidence>();
            var encodedFrames = new List<EncodedFrame>();
            var embeddedPaperEvidence = new List<EmbeddedPaperEvidence>();
            List<FrameCandidate> encFrames;
            bool allowCurrentModel;
            List<FrameCandidate> layoutFrames;
            List<FrameCandidate> sorted;
            var AuthFrames = new List<FrameCandidate>();


            // Entities opened here are read-only and used through ScanItem.Ent. Every step that
            // reads them, including content evidence and embedded paper evidence, must stay inside
            // this using block, before the commit.
            using (Transaction tr = db.TransactionManager.StartTransaction()) {
                var collectSw = Stopwatch.StartNew();
                var items = new List<ScanItem>(); int topCnt = 0;
                // Worked example: a 100 mm minimum short edge with 1 mm per unit gives 100 units;
                // a drawing in metres (1000 mm per unit) gives 0.1 units. If mm is not positive,
                // the millimetre value is used unchanged as units.
                double minShortUnits = mm > 0 ? opt.MinShortEdgeMm / mm : opt.MinShortEdgeMm;
                // A depth of 0 means WalkInto does not descend into blocks when RecurseIntoBlocks
                // is off.
                int recDepth = opt.RecurseIntoBlocks ? opt.MaxBlockDepth : 0;
                var scanSpaces = GetScanSpaces(tr, db, opt);
                // Counts every ObjectId in the scanned spaces, not just entities. It is only used
                // as the progress denominator, and Math.Max below guards against a zero total.
                long totalTopLevel = scanSpaces.Sum(x => x.Btr.Cast<ObjectId>().LongCount());
                long collectedTop = 0;
                int processedSpaceItems = 0;
                var nestedBudget = new NestedScanBudget();
                // Maps the nested count into the 17–27 percent band. For example, 160000 nested
                // items gives 17 + 160000 × 10 / 320000 = 22; counts above the total cap are
                // clamped to 27.
                Action<int> reportNestedProgress = count => ReportProgress(opt, 17 + (int)(Math.Min(count, MaxTotalNestedScanItems) * 10.0 / MaxTotalNestedScanItems), "展开嵌套块和外部参照", count, MaxTotalNestedScanItems);
                foreach (var scanSpace in scanSpaces) {
                    int modelTopCnt = 0;
                    var modelEntities = new List<Tuple<ObjectId, Entity>>();
                    // All entities of a space are read first so the whole space can be ordered by
                    // recursion priority before any expansion begins.
                    foreach (ObjectId id in scanSpace.Btr) {
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        topCnt++;
                        collectedTop++;
                        modelEntities.Add(Tuple.Create(id, ent));
                        // Reports progress every 512 entities (mask 511), spread over 4–15
                        // percent.
                        if ((collectedTop & 511) == 0)
                            ReportProgress(opt, 4 + (int)(collectedTop * 11 / Math.Max(1L, totalTopLevel)), "读取模型和布局实体", collectedTop, totalTopLevel);
                    }
                    // Highest-priority roots are expanded first, so likely frame blocks use the
                    // shared nested budget before it runs out. RecursionPriority is evaluated
                    // again below for each entity.
                    foreach (var entityItem in modelEntities
                        .OrderByDescending(x => RecursionPriority(tr, x.Item2, opt))) {
                        var id = entityItem.Item1;
                        Entity ent = entityItem.Item2;
                        double priority = RecursionPriority(tr, ent, opt);
                        // A block reference with an explicit frame child, whose priority is still
                        // below 1e18, is lifted by 1e18. Anything at or above 1e18 counts as a
                        // strong root and gets the larger per-root limit.
                        if (priority < 1e18
                            && ent is BlockReference topReference
                            && ContainsExplicitFrameChild(tr, topReference, opt))
                            priority += 1e18;
                        // root is reset for each top-level entity and passed by ref, so WalkInto
                        // accumulates that root's nested count against rootLimit. modelTopCnt, by
                        // contrast, is reset once per space.
                        int root = 0;
                        int rootLimit = priority >= 1e18 ? MaxStrongRootNestedScanItems : MaxOrdinaryRootNestedScanItems;
                        WalkInto(tr, ent, id, scanSpace.LayoutId, scanSpace.Name, AcMatrix3d.Identity, true, 0, recDepth, minShortUnits, items, reportNestedProgress, opt, nestedBudget, ref modelTopCnt, ref root, rootLimit);
                        processedSpaceItems++;
                        // Reports progress every 64 processed top-level entities, spread over
                        // 16–31 percent.
                        if ((processedSpaceItems & 63) == 0)
                            ReportProgress(opt, 16 + (int)(processedSpaceItems * 15L / Math.Max(1L, totalTopLevel)), "分析实体并展开嵌套块", processedSpaceItems, totalTopLevel);
                    }
                }

                collectSw.Stop();
                if (nestedBudget.TotalLimitHit) AddWarning($"嵌套实体达到总扫描上限 {MaxTotalNestedScanItems:N0}，部分靠后的复杂块可能未完全展开。");
                if (nestedBudget.SpaceLimitKeys.Count > 0) AddWarning($"有 {nestedBudget.SpaceLimitKeys.Count} 个模型/布局达到每空间 {MaxSpaceNestedScanItems:N0} 项的嵌套扫描上限。");
                if (nestedBudget.RootLimitIds.Count > 0) AddWarning($"有 {nestedBudget.RootLimitIds.Count} 个复杂套块达到单块展开上限，建议重点复核这些区域。");
                if (nestedBudget.UnreadableBlockCount > 0) AddWarning($"有 {nestedBudget.UnreadableBlockCount} 个块或嵌套对象无法完整读取，已跳过并继续识别。");
                Trace.Add("扫描实体 顶层=" + topCnt + "，含嵌套=" + items.Count
                          + (nestedBudget.TotalNested >= MaxTotalNestedScanItems ? "(嵌套达总上限)" : "")
                          + "，嵌套展开=" + nestedBudget.TotalNested
                          + "，收集用时=" + collectSw.ElapsedMilliseconds + "ms");
                ReportProgress(opt, 32, "实体收集完成，开始多策略识别", items.Count, items.Count);
                // Counts only depth-0 block references, that is, top-level inserts.
                int blockCount = items.Count(x => x.Depth == 0 && x.Ent is BlockReference);
                // Very dense drawings (at least 300000 top-level entities and 250000 top-level
                // blocks) with no explicit top-level frame reference skip BlockNameStrategy in the
                // loop below.
                bool suppressNamedOnly = topCnt >= 300000 && blockCount >= 250000
                    && !HasExplicitTopLevelFrameReference(tr, items, opt);
                if (suppressNamedOnly) {
                    Trace.Add("超密规划/GIS图无明确图框块证据，跳过块名策略，" +
                              "顶层=" + topCnt + "，块=" + blockCount);
                }
                int stepIndex = 0;
                foreach (var s in strategies) {
                    if (suppressNamedOnly && s is BlockNameStrategy) continue;
                    // Each executed strategy advances the bar by 7 from 36; skipped strategies do
                    // not advance stepIndex.
                    ReportProgress(opt, 36 + stepIndex * 7, StrategyProgressText(s), 0, 0);
                    var strategySw = Stopwatch.StartNew();
                    // Every strategy receives the same candidates list, so the count traced after
                    // each step is cumulative.
                    s.Detect(tr, items, opt, mm, candidates);
                    strategySw.Stop();
                    Trace.Add("策略用时 " + s.GetType().Name + "=" + strategySw.ElapsedMilliseconds
                              + "ms，累计候选=" + candidates.Count);
                    stepIndex++;
                }
                // For dense drawings (at least 150000 top-level entities and 50000 blocks) where
                // no candidate came from a block name, all geometric candidates are discarded.
                // Only encoded frames and later fallbacks can then produce results.
                if (topCnt >= 150000 && blockCount >= 50000 && candidates.Count > 0
                    && !candidates.Any(x => x.Source == FrameSource.BlockName)) {
                    int rawCnt = candidates.Count;
                    candidates.Clear();
                    Trace.Add("超密规划/GIS图清理无块证据几何候选=" + rawCnt + "，" +
                              "顶层=" + topCnt + "，块=" + blockCount);
                }
                ReportProgress(opt, 70, "解析命名图幅和比例尺");

                // Encoded frames are gathered from the same scan items, and their bounds are then
                // refined against those items.
                ScanEncodedFrames(tr, items, opt, mm, encodedFrames);
                RefineEncodedBounds(encodedFrames, items, mm, opt);
                // Layout-sheet fallbacks are only collected here. Whether they are used is decided
                // after the scope logic near the end of Detect.
                if (opt.UseLayoutSheetFallback)
                    CollectLayoutSheetFallbacks(tr, db, opt, layoutFallbacks);
                // Builds content evidence for DropEmpty. Each item's extents are moved into
                // top-level coordinates through its Xform unless the transform is the identity,
                // and the centre is the box midpoint. Items without extents are skipped.
                if (opt.ExcludeEmpty)
                    foreach (var sc in items) {
                        Extents3d fe; if (!FrameGeometry.TryGetExtents(sc.Ent, out fe)) continue;
                        if (!sc.IsIdentity) fe.TransformBy(sc.Xform);
                        frameContents.Add(new FrameContentEvidence {
                            Bounds = fe,
                            Center = new Point2d((fe.MinPoint.X + fe.MaxPoint.X) * 0.5,
                                                 (fe.MinPoint.Y + fe.MaxPoint.Y) * 0.5),
                            LayoutId = sc.LayoutId, SpaceName = sc.SpaceName, TopId = sc.TopId,
                            Depth = sc.Depth
                        });
                    }
                CollectEmbeddedPaperEvidence(tr, items, embeddedPaperEvidence);
                tr.Commit();
            }

            Trace.Add("几何候选 raw=" + candidates.Count + ", encoded(yct)=" + encodedFrames.Count);
            // Encoded frames become candidates and are appended after the strategy results, so the
            // selected-area filter and embedded paper evidence apply to both.
            encFrames = FramesFromEncoded(encodedFrames, mm, opt);
            Trace.Add("FramesFromEncoded 产出=" + encFrames.Count);
            candidates.AddRange(encFrames);
            candidates = ApplySelectedArea(db, candidates, opt, mm);
            ApplyEmbeddedPaperEvidence(candidates, embeddedPaperEvidence);

            ReportProgress(opt, 75, "评分并筛选图框候选", candidates.Count, candidates.Count);
            if (opt.UseScoredDetection) {
                int before = candidates.Count;
                ScoreCandidates(candidates, opt);
                // Per layout, collects candidates that are not repeated-panel or indexed-line
                // additions and that either plot the whole layout or meet MinConfidence. Only
                // layouts with at least two such candidates are kept.
                var establishedByLayout = candidates
                    .Where(f => !f.HasRepeatedPanelEvidence && !f.IsIndexedLineAddition
                        && (f.PlotWholeLayout || f.Confidence >= opt.MinConfidence))
                    .GroupBy(f => f.LayoutId.Handle.Value)
                    .Where(g => g.Count() >= 2)
                    .ToDictionary(g => g.Key, g => g.ToList());
                int beforeRepeatedPanelFilter = candidates.Count;
                // A repeated-panel candidate survives only if its shorter side is at least 1.5
                // times the median shorter side of its layout's established frames (the list named
                // areas holds shorter sides). Example: sides 400, 420, 600 give a median of 420,
                // so a panel needs at least 630; sides 400 and 600 give a median of 500, so it
                // needs 750. Title-backed, non-panel and unestablished-layout candidates pass.
                candidates = candidates.Where(f => {
                    if (f.HasTitleBackedOuterEvidence) return true;
                    if (!f.HasRepeatedPanelEvidence) return true;
                    List<FrameCandidate> established;
                    if (!establishedByLayout.TryGetValue(f.LayoutId.Handle.Value, out established)) return true;
                    var areas = established
                        .Select(x => Math.Min(Bw(x), Bh(x)))
                        .Where(x => x > 0)
                        .OrderBy(x => x)
                        .ToList();
                    if (areas.Count < 2) return true;
                    double median = areas.Count % 2 == 1
                        ? areas[areas.Count / 2]
                        : (areas[areas.Count / 2 - 1] + areas[areas.Count / 2]) * 0.5;
                    double area = Math.Min(Bw(f), Bh(f));
                    return area >= median * 1.5;
                }).ToList();
                if (candidates.Count != beforeRepeatedPanelFilter)
                    Trace.Add("已有常规图框，取消重复内容面板兜底=" +
                              (beforeRepeatedPanelFilter - candidates.Count));
                TraceBlockCandidateScores(candidates, "评分前块候选");
                // 评分过滤：置信度低于阈值的候选剔除（整布局候选和有标题外框证据的候选保留）
                candidates = candidates.Where(f => f.PlotWholeLayout
                                                   || f.HasTitleBackedOuterEvidence
                                                   || f.Confidence >= opt.MinConfidence).ToList();
                Trace.Add("评分过滤 " + before + " -> " + candidates.Count + " (阈值 " + opt.MinConfidence + ")");
                // Order matters: outer candidates are preferred within a source, nested anonymous
                // accessories are dropped, missing sheets are recovered from aligned columns and
                // repeated rows, and closed standard outers then win over partial named blocks.
                candidates = PreferOuterCandidatesFromSameSource(candidates, opt);
                candidates = DropNestedAnonymousAccessories(candidates);
                RecoverOpaqueAnonymousSheetsFromAlignedColumns(candidates, opt, mm);
                RecoverMissingSheetsFromRepeatedInteriorRows(candidates, opt, mm);
                candidates = PreferClosedStandardOuterOverPartialNamedBlock(candidates, opt);
                TraceBlockCandidateScores(candidates, "评分后块候选");
            }
            // 拆解追踪
            if (candidates.Count > 0 && candidates.Count <= 30) {
                int idx = 0;
                foreach (var c in candidates) {
                    Trace.Add("  R#" + (++idx) + " " + c.Source + " " + c.Name + "/" + c.Layer + " "
                        + Math.Round(Bw(c), 1) + "x" + Math.Round(Bh(c), 1) + " "
                        + "min=(" + Math.Round(c.Bounds.MinPoint.X, 1) + "," + Math.Round(c.Bounds.MinPoint.Y, 1) + ") "
                        + "max=(" + Math.Round(c.Bounds.MaxPoint.X, 1) + "," + Math.Round(c.Bounds.MaxPoint.Y, 1) + ")");
                }
            }
            // Snapshot taken before deduplication and pruning, so RestoreAuthoritativeBlockSheets
            // can bring back any of these that the later steps removed.
            AuthFrames = candidates.Where(IsAuthoritativeBlockSheetCandidate).ToList();
            if (AuthFrames.Count > 0)
                Trace.Add("权威块图框候选=" + AuthFrames.Count +
                          "（强块/匿名标准图幅，后处理会优先恢复）");

            ReportProgress(opt, 82, "合并重复和嵌套图框", candidates.Count, candidates.Count);
            List<FrameCandidate> frames = DeduplicateBySource(candidates);
            Trace.Add("去重后=" + frames.Count + "（其中BlockName=" + frames.Count(x => x.Source == FrameSource.BlockName) + "）");
            // Title data is filled before the merge and prune chain, presumably so those steps can
            // use it.
            TitleBlockExtractor.FillForDisplay(db, frames, false);
            // The merge and prune chain only runs when DropInnerContained is set. Each step takes
            // the previous step's output and logs how many BlockName frames remain.
            if (opt.DropInnerContained) {
                frames = MergeConcentric(frames, opt);
                Trace.Add("同心合并后=" + frames.Count + "（BlockName=" + frames.Count(x => x.Source == FrameSource.BlockName) + "）");
                frames = HandleGroupingBoxes(frames, opt);
                Trace.Add("分组框处理后=" + frames.Count + "（BlockName=" + frames.Count(x => x.Source == FrameSource.BlockName) + "）");
                frames = DropSingleNestedSmallFrames(frames, opt);
                Trace.Add("内嵌小框过滤后=" + frames.Count + "（BlockName=" + frames.Count(x => x.Source == FrameSource.BlockName) + "）");
                frames = DropNestedFramesInsideBetterOuter(frames, opt);
                Trace.Add("可信外框内弱候选过滤后=" + frames.Count + "（BlockName=" + frames.Count(x => x.Source == FrameSource.BlockName) + "）");
                frames = DropOverwideRowSpanningFrames(frames, opt);
                Trace.Add("过宽跨框过滤后=" + frames.Count + "（BlockName=" + frames.Count(x => x.Source == FrameSource.BlockName) + "）");
                frames = DropWeakGeometryWhenDominantFramesExist(frames, opt);
                Trace.Add("强图框优先过滤后=" + frames.Count + "（BlockName=" + frames.Count(x => x.Source == FrameSource.BlockName) + "）");
            }
            frames = RestoreAuthoritativeBlockSheets(frames, AuthFrames, opt);
            if (AuthFrames.Count > 0)
                Trace.Add("权威块恢复后=" + frames.Count + "（BlockName=" +
                          frames.Count(x => x.Source == FrameSource.BlockName) + "）");
            frames = DropTinyGeometryWhenAuthoritativeBlocksExist(frames, opt);
            frames = DropUnsupportedOpaqueAnonymousBlocks(frames);
            ApplyEncodedPaper(frames, encodedFrames, opt);

            // Only layer-rectangle frames whose upper-cased name plus layer passes the title
            // predicate trigger this branch. The drawing number, name and note filled for the
            // self-table check are then cleared on every frame.
            bool hasTitle = frames.Any(f => f.Source == FrameSource.LayerRect &&
                IsTitleOrPubTitleCandidate((f.Name + " " + f.Layer).ToUpperInvariant()));
            if (hasTitle) {
                TitleBlockExtractor.FillLooseTopLevel(db, frames);
                int beforeSelfTable = frames.Count;
                frames = DropSelfDescribingTitleTables(frames);
                if (frames.Count != beforeSelfTable)
                    Trace.Add("标题字段表格过滤=" + (beforeSelfTable - frames.Count));
                foreach (var _f in frames) { _f.DrawingNo = ""; _f.DrawingName = ""; _f.Note = ""; }
            }
            // frameContents is only filled when ExcludeEmpty is set, which is the same flag that
            // guards this call.
            if (opt.ExcludeEmpty) frames = DropEmpty(frames, frameContents, opt);

            // Current-space detection in model space with layout fallback enabled: if any model
            // frames exist, only those are kept; otherwise the frames found in layouts stay.
            if (opt.DetectScope == FrameDetectScope.CurrentSpace && !opt.CurrentSpaceIsLayout && opt.FallbackToLayoutsWhenCurrentModelEmpty) {
                var modelFrames = frames.Where(f => string.Equals(f.SpaceName, "Model", StringComparison.OrdinalIgnoreCase)).ToList();
                if (modelFrames.Count > 0) {
                    frames = modelFrames;
                    Trace.Add("当前模型已有候选，仅保留模型图框=" + frames.Count);
                }
                else if (frames.Count > 0)
                    Trace.Add("当前模型无候选，采用布局内已识别图框=" + frames.Count);
            }

            // modelRecovery is true when the same model-space case ends with no frames.
            // allowCurrentModel then admits layout-sheet fallbacks, which are otherwise withheld
            // in current-space model mode.
            bool modelRecovery = opt.DetectScope == FrameDetectScope.CurrentSpace
                && !opt.CurrentSpaceIsLayout
                && opt.FallbackToLayoutsWhenCurrentModelEmpty
                && frames.Count == 0;
            allowCurrentModel = opt.DetectScope != FrameDetectScope.CurrentSpace
                || opt.CurrentSpaceIsLayout || modelRecovery;
            // A layout-sheet fallback is added only for layouts that have no frame yet, so a
            // layout never gets both.
            layoutFrames = allowCurrentModel
                ? layoutFallbacks.Where(l => !frames.Any(f => f.LayoutId == l.LayoutId)).ToList()
                : new List<FrameCandidate>();
            frames.AddRange(layoutFrames);
            if (layoutFrames.Count > 0)
                Trace.Add(modelRecovery
                    ? "当前模型无候选，回退到有效布局=" + layoutFrames.Count
                    : "布局纸张最终兜底=" + layoutFrames.Count);

            // 选择性识别——按图层名或块名白名单过滤
            // 一张图里多种图框共存时（如横版+纵版+双横版）用户可选只识别哪种
            // selectedLayers/selectedBlockNames 都为空时不过滤
            if ((opt.SelectedFrameLayers != null && opt.SelectedFrameLayers.Count > 0)
                || (opt.SelectedFrameBlockNames != null && opt.SelectedFrameBlockNames.Count > 0)) {
                // A missing list is treated as empty. Matching ignores case and tests Layer,
                // LayerName, BlockName and Name, with null fields compared as empty strings. With
                // only layers chosen, a frame must match a layer.
                var layerSet = new HashSet<string>(
                    opt.SelectedFrameLayers ?? new List<string>(),
                    StringComparer.OrdinalIgnoreCase);
                var blockSet = new HashSet<string>(
                    opt.SelectedFrameBlockNames ?? new List<string>(),
                    StringComparer.OrdinalIgnoreCase);
                int beforeFilter = frames.Count;
                frames = frames.Where(f =>
                    layerSet.Contains(f.Layer ?? "")
                    || layerSet.Contains(f.LayerName ?? "")
                    || blockSet.Contains(f.BlockName ?? "")
                    || blockSet.Contains(f.Name ?? "")
                ).ToList();
                Trace.Add("用户指定图层/块过滤 " + beforeFilter + " -> " + frames.Count + " "
                    + "(图层=" + layerSet.Count + ", 块=" + blockSet.Count + ")");
            }

            // 尺寸校正：WidthMm/HeightMm 为零时由图框边界恢复，并补配纸张规格
            RepairZeroSizedCandidates(frames, mm, opt);

            ReportProgress(opt, 89, "整理图框顺序和识别结果", frames.Count, frames.Count);
            ApplyCommercialMetadata(frames);

            // Final ordering depends on the options and the unit scale; the sorted list is what
            // Detect returns.
            sorted = Sort(frames, opt, mm);
            detectSw.Stop();
            Trace.Add("识别器总用时=" + detectSw.ElapsedMilliseconds + "ms");
            ReportProgress(opt, 92, "图框几何识别完成", sorted.Count, sorted.Count);
            return sorted;
        }

        /// <summary>
        /// Does nothing when the list is null or the scale is not positive. Example: bounds of 420
        /// × 297 units at 1 mm per unit give WidthMm 420 and HeightMm 297 when either stored size
        /// was zero. Paper fields are matched only if still unset and the sizes are positive. A
        /// failure while reading Bounds leaves both sizes at zero, so that frame is skipped.
        /// </summary>
        private static void RepairZeroSizedCandidates(IList<FrameCandidate> frames, double mmPerUnit, FrameDetectOptions opt) {
            if (frames == null || mmPerUnit <= 0) return;
            foreach (var f in frames) {
                if (f == null) continue;
                double bw = 0, bh = 0;
                try {
                    var e = f.Bounds;
                    if (e.MaxPoint.X > e.MinPoint.X && e.MaxPoint.Y > e.MinPoint.Y) {
                        bw = e.MaxPoint.X - e.MinPoint.X;
                        bh = e.MaxPoint.Y - e.MinPoint.Y;
                    }
                } catch { }
                if ((f.WidthMm <= 0 || f.HeightMm <= 0) && bw > 0 && bh > 0) {
                    f.WidthMm = bw * mmPerUnit;
                    f.HeightMm = bh * mmPerUnit;
                    f.DetectReason = (f.DetectReason ?? string.Empty) + "；零尺寸由图框边界恢复";
                }
                if (f.PaperLongMm > 0 && f.PaperShortMm > 0) continue;
                if (f.WidthMm <= 0 || f.HeightMm <= 0) continue;
                var pm = FrameGeometry.MatchStandard(f.WidthMm, f.HeightMm, opt);
                if (pm.HasValue) {
                    f.PaperLongMm = pm.Value.LongMm;
                    f.PaperShortMm = pm.Value.ShortMm;
                    f.PaperLabel = pm.Value.Label;
                    f.DetectReason = (f.DetectReason ?? string.Empty) + "；纸张规格由恢复尺寸匹配";
                }
            }
        }

        /// <summary>
        /// Clamps the percentage to 0–100, turns a null stage into an empty string, and swallows
        /// callback exceptions so a failing listener cannot stop detection. A null opt or callback
        /// makes this a no-op.
        /// </summary>
        private static void ReportProgress(FrameDetectOptions opt, int percent, string stage, long processed = 0, long total = 0) {
            Action<FrameDetectionProgress> callback = opt == null ? null : opt.ProgressChanged;
            if (callback == null) return;
            try {
                callback(new FrameDetectionProgress {
                    Percent = Math.Max(0, Math.Min(100, percent)),
                    Stage = stage ?? string.Empty,
                    Processed = processed,
                    Total = total
                });
            } catch { }
        }

        /// <summary>
        /// Maps each strategy type to its progress label. HatchBorderStrategy and any other type
        /// get the generic label.
        /// </summary>
        private static string StrategyProgressText(IFrameStrategy strategy) {
            if (strategy is BlockNameStrategy) return "识别图框块和命名图幅";
            if (strategy is LayerRectStrategy) return "识别图框图层闭合矩形";
            if (strategy is LineBoxStrategy) return "拼接四线图框";
            if (strategy is StandardSizeStrategy) return "匹配标准及加长图幅";
            if (strategy is EvidenceBackedFallbackStrategy) return "检查保守兜底证据";
            return "执行图框识别策略";
        }
    }
}
