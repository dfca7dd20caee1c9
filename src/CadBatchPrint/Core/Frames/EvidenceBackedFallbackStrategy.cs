/*
 * Finds sheet-border rectangles as a last-resort detector and appends them as FrameCandidate
 * objects to the shared sink. Detect reads the sink first: if earlier strategies already produced
 * frames, it runs in partial-recovery mode and narrows the scan to uncovered spaces and uncovered
 * top-level blocks; otherwise it runs in zero-detection mode. Title-marker text points are
 * collected once and then consulted by most box collectors, which turn polylines, proxies,
 * title-bearing blocks, four-line boxes and connected frame-layer lines into Box records. Boxes
 * must then show title, frame-layer or inset-border evidence, are deduplicated against existing
 * frames in partial mode, and are matched to standard paper sizes before being emitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ADB = Autodesk.AutoCAD.DatabaseServices;
using AG = Autodesk.AutoCAD.Geometry;

namespace CadBatchPrint.Core.Frames
{
    /// <summary>
    /// Experimental, evidence-backed fallback for sparse drawings that contain
    /// true border geometry but no title block, title text, or standard paper token.
    /// It is intentionally last-resort and requires precise rectangle + border-layer evidence.
    /// </summary>
    internal sealed class EvidenceBackedFallbackStrategy : IFrameStrategy
    {
        /// <summary>
        /// Shared budget for the marker pass over block definitions: one counter, passed by ref, is
        /// incremented for every definition entity visited across all top-level blocks, so the
        /// total is bounded per Detect call rather than per block.
        /// </summary>
        private const int MaxShallowMarkerScanItems = 200000;
        /// <summary>
        /// Reports StandardSize as the strategy's source, while each emitted candidate carries the
        /// Source of the Box that produced it.
        /// </summary>
        public FrameSource Source { get { return FrameSource.StandardSize; } }

        /// <summary>
        /// The sink is both input and output: its contents on entry choose the mode and serve as
        /// the existing frames, and this method only appends to it, never removes.
        /// </summary>
        public void Detect(ADB.Transaction tr, IList<ScanItem> items, FrameDetectOptions opt,
            double mmPerUnit, List<FrameCandidate> sink)
        {
            if (items == null || items.Count == 0) return;
            // Snapshot taken before anything is appended, so every later comparison against
            // existing frames sees only the candidates from earlier strategies, not the boxes this
            // call adds.
            var existing = sink.ToList();
            var partialRecoveryMode = existing.Count > 0;
            var scanItems = items;
            if (partialRecoveryMode)
            {
                // Keys of spaces (layout handle plus space name) that already hold at least one
                // frame.
                var spacesWithCandidate = new HashSet<string>(
                    existing.Select(SpaceKey));
                // Top-level block references whose extents are not covered by an existing frame
                // built from the same root; every scan item under such a root stays in the scan
                // even in a covered space.
                var eligibleBlockRoots = new HashSet<ADB.ObjectId>(items
                    .Where(x => x.Depth == 0 && x.Ent is ADB.BlockReference && !TopBlockHasSheetCoverage(x, existing))
                    .Select(x => x.TopId));
                // An item is dropped only when its space already has a frame and it is nested, is
                // a block reference, or the drawing has 50000 or more items; an eligible root
                // overrides the drop. Example: in a covered space of a 1000-item drawing, a
                // top-level line is kept, a nested line under a covered block is dropped, and a
                // nested line under an uncovered block is kept.
                scanItems = items.Where(x =>
                    !(spacesWithCandidate.Contains(SpaceKey(x))
                      && (items.Count >= 50000 || x.Depth != 0 || x.Ent is ADB.BlockReference))
                    || eligibleBlockRoots.Contains(x.TopId)).ToList();
                if (scanItems.Count == 0) return;
                FrameDetector.Trace.Add($"部分识别证据补漏：已有={existing.Count}，待检查顶层块={eligibleBlockRoots.Count}");
            }
            // Density is measured on the narrowed set, so partial recovery on a huge drawing can
            // still pass this gate when most items were filtered out.
            var topLevelCount = 0;
            var topLevelBlockCount = 0;
            foreach (var item in scanItems)
            {
                if (item.Depth != 0) continue;
                topLevelCount++;
                if (item.Ent is ADB.BlockReference) topLevelBlockCount++;
            }
            // Both counts must be high: 150000 top-level items of which 50000 are block
            // references. A drawing with 200000 top-level lines but few blocks still goes on to
            // the evidence scan.
            if (topLevelCount >= 150000 && topLevelBlockCount >= 50000)
            {
                // A GIS/master plan can hold hundreds of thousands of top-level
                // linework, vertex and field entities; marker indexing and
                // geometric evidence queries would cost too much there.
                FrameDetector.Trace.Add(
                    $"超密规划/GIS图跳过零识别证据兜底 顶层={topLevelCount}，块={topLevelBlockCount}");
                return;
            }
            // Markers are gathered before any box collector runs, because every collector except
            // the unitless-extents one uses them to decide titles or acceptance.
            var markers = CollectMarkers(tr, scanItems);
            // Collectors append to this list in call order; the later stable sort in
            // FindDominantOuterBox and the GroupBy/First deduplication both keep that order for
            // ties.
            var boxes = new List<Box>();
            CollectPolylineBoxes(tr, scanItems, opt, mmPerUnit, markers, boxes);
            CollectProxyBoxes(scanItems, opt, mmPerUnit, markers, boxes);
            CollectTitleBearingBlockBoxes(tr, scanItems, opt, mmPerUnit, markers, boxes);
            CollectLineBoxes(scanItems, opt, mmPerUnit, markers, boxes);
            CollectConnectedFrameLayerBoxes(scanItems, opt, mmPerUnit, markers, boxes);
            // The whole-model and tiled-grid collectors invent boxes from extents rather than from
            // border geometry, so they run only when no frame exists yet.
            if (!partialRecoveryMode)
            {
                // A synthetic page canvas is a property of an exactly unitless model.
                CollectExactUnitlessModelExtentsSheet(scanItems, opt, mmPerUnit, boxes);
                // Evidence-backed companion: only contiguous same-size outputs,
                // with neighboring contents, may recover a missing full grid.
                CollectStandardTiledContentExtents(
                    scanItems, opt, mmPerUnit, markers, boxes);
            }
            // Runs after all collectors because the inset check searches the complete box list for
            // a matching inner border.
            if (partialRecoveryMode)
            {
                // A frame with no marker is only a 'layer rectangle'. If it is a
                // recognized standard sheet with an independent inset/layer border,
                // promote that border. Differently sized annotation rectangles and
                // unemphasized decorative outlines are deliberately skipped.
                foreach (var box in boxes)
                    box.HasInsetSheetBorder = HasInsetSheetBorder(box, boxes, scanItems, opt);
            }
            // A box survives if it contains a marker, lies on a configured frame layer, or has a
            // confirmed inset border; in zero-detection mode the last flag is always false.
            var plausible = boxes.Where(x => x.HasTitle || x.StrongLayer || x.HasInsetSheetBorder).ToList();
            // The first filter drops top-level non-block boxes in a space that already has a frame
            // unless they carry an inset border, then asks IsSupportedPartialRecovery. The second
            // drops boxes whose bounds equal an existing frame within 0.01 drawing units, and the
            // grouping keeps one box per space and bounds rounded to two decimals.
            if (partialRecoveryMode)
            {
                // Drop rectangles that repeat an existing frame exactly and
                // collapse duplicates of the same rectangle into one.
                plausible = plausible.Where(box =>
                    !(box.Item.Depth == 0 && !(box.Item.Ent is ADB.BlockReference) && existing.Any(frame => SpaceKey(frame) == SpaceKey(box.Item)) && !box.HasInsetSheetBorder)
                    && IsSupportedPartialRecovery(box, existing, opt))
                    .Where(box => !existing.Any(frame =>
                        SpaceKey(frame) == SpaceKey(box.Item)
                        && Math.Abs(frame.Bounds.MinPoint.X - box.Bounds.MinPoint.X) < 0.01
                        && Math.Abs(frame.Bounds.MinPoint.Y - box.Bounds.MinPoint.Y) < 0.01
                        && Math.Abs(frame.Bounds.MaxPoint.X - box.Bounds.MaxPoint.X) < 0.01
                        && Math.Abs(frame.Bounds.MaxPoint.Y - box.Bounds.MaxPoint.Y) < 0.01))
                    .GroupBy(box => SpaceKey(box.Item) + "|" +
                        Math.Round(box.Bounds.MinPoint.X, 2) + "|" +
                        Math.Round(box.Bounds.MinPoint.Y, 2) + "|" +
                        Math.Round(box.Bounds.MaxPoint.X, 2) + "|" +
                        Math.Round(box.Bounds.MaxPoint.Y, 2))
                    .Select(group => group.First())
                    .ToList();
            }
            else if (plausible.Count == 0)
            {
                // Only reached in zero-detection mode when no box had any evidence; the single
                // largest box may still be accepted on coverage or double-border grounds.
                var outer = FindDominantOuterBox(scanItems, boxes);
                if (outer != null) plausible.Add(outer);
            }
            foreach (var box in plausible)
            {
                // A box that matches no standard still becomes a candidate, with an empty label
                // and zero paper dimensions.
                var match = FrameGeometry.MatchStandard(box.WidthMm, box.HeightMm, opt);
                // Each candidate is marked as a closed frame shape with embedded sheet evidence;
                // TopBlockHasSheetCoverage reads these flags on frames already in the sink when
                // deciding coverage.
                sink.Add(new FrameCandidate
                {
                    SourceId = box.Item.TopId,
                    LayoutId = box.Item.LayoutId,
                    SpaceName = box.Item.SpaceName,
                    Source = box.Source,
                    Name = box.Name,
                    Layer = box.Layer,
                    Bounds = box.Bounds,
                    WidthMm = box.WidthMm,
                    HeightMm = box.HeightMm,
                    PaperLabel = (match != null ? match.Value.Label : null) ?? "",
                    PaperShortMm = match != null ? match.Value.ShortMm : 0,
                    PaperLongMm = match != null ? match.Value.LongMm : 0,
                    IsClosedFrameShape = true,
                    HasEmbeddedSheetEvidence = true
                });
            }
            // The summary trace is skipped when nothing at all was found, keeping traces quiet on
            // drawings with no evidence.
            if (plausible.Count > 0 || markers.Count > 0 || boxes.Count > 0)
            {
                FrameDetector.Trace.Add((partialRecoveryMode ? "部分识别证据补漏" : "零识别证据兜底") +
                    $" 候选={boxes.Count}，放行={plausible.Count}，图签={markers.Count}");
            }
        }

        /// <summary>
        /// Must produce exactly the same format as the ScanItem overload below, since keys from
        /// frames and from items are compared with string equality; a null space name becomes
        /// empty.
        /// </summary>
        private static string SpaceKey(FrameCandidate frame)
        {
            return frame.LayoutId.Handle.Value + "|" + (frame.SpaceName ?? string.Empty);
        }

        /// <summary>
        /// Confirms a large top-level non-block rectangle as a sheet outline when a nested border
        /// sits just inside it and real content fills it. The outer short edge must be at least
        /// 1000 mm and its aspect within 3% of the square root of two, for example 1682x1189 gives
        /// 1.4146, about 0.03% off, and it must match a standard size.
        /// </summary>
        private static bool HasInsetSheetBorder(Box outer, IList<Box> boxes, IList<ScanItem> items, FrameDetectOptions opt)
        {
            if (outer.Item.Depth != 0 || outer.Item.Ent is ADB.BlockReference) return false;
            var outerShort = Math.Min(outer.WidthMm, outer.HeightMm);
            var ratio = Math.Max(outer.WidthMm, outer.HeightMm) / Math.Max(1, outerShort);
            if (outerShort < 1000 || Math.Abs(ratio / Math.Sqrt(2) - 1) > 0.03 ||
                !FrameGeometry.MatchStandard(outer.WidthMm, outer.HeightMm, opt).HasValue)
                return false;
            // Gaps are compared in drawing units against this short edge, while the area ratio
            // below uses millimetre sizes; both ratios are unit-free.
            var width = outer.Bounds.MaxPoint.X - outer.Bounds.MinPoint.X;
            var height = outer.Bounds.MaxPoint.Y - outer.Bounds.MinPoint.Y;
            var shortEdge = Math.Min(width, height);
            var hasInner = boxes.Any(inner =>
            {
                // The inner border must be a different top-level box in the same space; it may
                // come from any collector.
                if (inner == outer || inner.Item.Depth != 0 ||
                    SpaceKey(inner.Item) != SpaceKey(outer.Item)) return false;
                var gaps = new[]
                {
                    inner.Bounds.MinPoint.X - outer.Bounds.MinPoint.X,
                    inner.Bounds.MinPoint.Y - outer.Bounds.MinPoint.Y,
                    outer.Bounds.MaxPoint.X - inner.Bounds.MaxPoint.X,
                    outer.Bounds.MaxPoint.Y - inner.Bounds.MaxPoint.Y
                };
                // Sorting lets the rules speak of the smallest and largest gap regardless of side.
                // Example with short edge 1000: gaps 10,10,10,40 pass, since 10 >= 5, 40 <= 150,
                // the third gap 10 <= 13.5 and 40 <= 60, so one wider side is allowed for a title
                // margin.
                Array.Sort(gaps);
                var areaRatio = inner.WidthMm * inner.HeightMm / (outer.WidthMm * outer.HeightMm);
                // Up to 15% of the shorter edge may be a title-block margin; a
                // larger size difference is more likely an unrelated annotation.
                return areaRatio >= 0.78 && areaRatio <= 0.98 &&
                    gaps[0] >= shortEdge * .005 && gaps[3] <= shortEdge * .15 &&
                    gaps[2] <= gaps[0] * 1.35 && gaps[3] <= gaps[0] * 6;
            });
            if (!hasInner) return false;
            // At least eight top-level items in the same space must have centres more than 4%
            // inside each outer edge; items whose extents throw are skipped.
            var interiorCount = 0;
            foreach (var item in items)
            {
                if (item.Depth != 0 || SpaceKey(item) != SpaceKey(outer.Item)) continue;
                try
                {
                    var ext = item.Ent.GeometricExtents;
                    var center = Center(ext);
                    // The counter is only incremented when the centre is inside, thanks to
                    // short-circuit evaluation, and the method returns as soon as the eighth such
                    // item is seen.
                    if (center.X > outer.Bounds.MinPoint.X + width * .04 &&
                        center.X < outer.Bounds.MaxPoint.X - width * .04 &&
                        center.Y > outer.Bounds.MinPoint.Y + height * .04 &&
                        center.Y < outer.Bounds.MaxPoint.Y - height * .04 &&
                        ++interiorCount >= 8) return true;
                }
                catch { }
            }
            return false;
        }

        private static string SpaceKey(ScanItem item)
        {
            return item.LayoutId.Handle.Value + "|" + (item.SpaceName ?? string.Empty);
        }

        /// <summary>
        /// Decides whether an existing frame built from this top-level block already accounts for
        /// it, so partial recovery need not rescan its contents. Only frames with the same source
        /// id and space are considered.
        /// </summary>
        private static bool TopBlockHasSheetCoverage(ScanItem root, IList<FrameCandidate> existing)
        {
            var covering = existing.Where(frame => frame.SourceId == root.TopId && SpaceKey(frame) == SpaceKey(root)).ToList();
            if (covering.Count == 0) return false;
            ADB.Extents3d ext;
            // The block's extents are moved into the scan's coordinate space; if that transform
            // throws, the root area is treated as zero rather than aborting.
            var hasExt = FrameGeometry.TryGetExtents(root.Ent, out ext);
            if (hasExt && !root.IsIdentity)
            {
                try { ext.TransformBy(root.Xform); }
                catch { hasExt = false; }
            }
            var rootArea = hasExt ? Math.Abs((ext.MaxPoint.X - ext.MinPoint.X) *
                (ext.MaxPoint.Y - ext.MinPoint.Y)) : 0;
            foreach (var existingFrame in covering)
            {
                var candidateArea = Math.Abs((existingFrame.Bounds.MaxPoint.X - existingFrame.Bounds.MinPoint.X) *
                    (existingFrame.Bounds.MaxPoint.Y - existingFrame.Bounds.MinPoint.Y));
                // Paper geometry counts only when the frame has matched paper dimensions and is
                // either a closed shape or came from the block-name strategy.
                var hasSheetGeometry = existingFrame.PaperLongMm > 0 && existingFrame.PaperShortMm > 0 &&
                    (existingFrame.IsClosedFrameShape ||
                     existingFrame.Source == FrameSource.BlockName);
                // The actual coverage rule lives in FrameRefinementPolicy; the first frame that
                // satisfies it is enough.
                if (FrameRefinementPolicy.IsTopBlockCoveredByCandidate(
                    new FrameRefinementPolicy.RootCoverageFacts
                    {
                        HasStrongSheetEvidence = existingFrame.PlotWholeLayout || existingFrame.HasEmbeddedSheetEvidence ||
                            existingFrame.HasTitleBackedOuterEvidence,
                        HasSheetGeometryEvidence = hasSheetGeometry,
                        RootArea = rootArea,
                        CandidateArea = candidateArea
                    })) return true;
            }
            return false;
        }

        /// <summary>
        /// Gates a partial-recovery box by combining paper evidence, containment in an existing
        /// frame, scale and a same-size peer, then lets FrameRefinementPolicy decide.
        /// </summary>
        private static bool IsSupportedPartialRecovery(Box box, IList<FrameCandidate> existing, FrameDetectOptions opt)
        {
            var match = FrameGeometry.MatchStandard(box.WidthMm, box.HeightMm, opt);
            // An explicit paper token in the box name counts as paper evidence even when the
            // measured size matches no standard.
            var explicitToken = LayoutPaperBlockEvidence.HasExplicitPaperToken(box.Name);
            var hasPaperEvidence = match.HasValue || explicitToken;
            var area = Math.Abs((box.Bounds.MaxPoint.X - box.Bounds.MinPoint.X) *
                (box.Bounds.MaxPoint.Y - box.Bounds.MinPoint.Y));
            // Degenerate boxes with zero area are rejected before any ratio is formed.
            if (area <= 0) return false;
            // A box is inside a frame when the frame is more than 1.15 times its area, its centre
            // lies in the frame (with the 2.5% tolerance of Contains), and its edges stay within
            // 1.5% of the frame's short side. Example: a 1000x700 frame allows edges to overhang
            // by 10.5 units.
            var isInsideExistingFrame = existing.Any(frame =>
            {
                if (SpaceKey(frame) != SpaceKey(box.Item)) return false;
                var containerArea = Math.Abs((frame.Bounds.MaxPoint.X - frame.Bounds.MinPoint.X) *
                    (frame.Bounds.MaxPoint.Y - frame.Bounds.MinPoint.Y));
                if (containerArea <= area * 1.15) return false;
                var margin = Math.Min(frame.Bounds.MaxPoint.X - frame.Bounds.MinPoint.X,
                    frame.Bounds.MaxPoint.Y - frame.Bounds.MinPoint.Y) * .015;
                return Contains(frame.Bounds, Center(box.Bounds)) &&
                    box.Bounds.MinPoint.X >= frame.Bounds.MinPoint.X - margin &&
                    box.Bounds.MaxPoint.X <= frame.Bounds.MaxPoint.X + margin &&
                    box.Bounds.MinPoint.Y >= frame.Bounds.MinPoint.Y - margin &&
                    box.Bounds.MaxPoint.Y <= frame.Bounds.MaxPoint.Y + margin;
            });
            // Short side in millimetres; at 5000 mm or more the box is treated as drawing-scale
            // rather than sheet-scale.
            var scale = Math.Min(box.WidthMm, box.HeightMm);
            // An inset sheet border outside every existing frame is
            // independent evidence on its own.
            if (box.HasInsetSheetBorder && !isInsideExistingFrame)
                return true;
            var isWholeDrawingScale = scale >= 5000;
            // Peer sides must agree within 4% or 2 mm, whichever is larger, orientation ignored.
            // Example: a 600x420 box against a 594x420 frame differs by 6 on the long side, within
            // max(2, 23.76).
            var hasSameSizePeer = existing.Any(frame =>
            {
                if (SpaceKey(frame) != SpaceKey(box.Item)) return false;
                var a = Math.Max(box.WidthMm, box.HeightMm);
                var b = Math.Min(box.WidthMm, box.HeightMm);
                var c = Math.Max(frame.WidthMm, frame.HeightMm);
                var d = Math.Min(frame.WidthMm, frame.HeightMm);
                return d > 0 && c > 0 && Math.Abs(b - d) <= Math.Max(2, d * .04) && Math.Abs(a - c) <= Math.Max(2, c * .04);
            });
            return FrameRefinementPolicy.ShouldAcceptPartialRecovery(
                new FrameRefinementPolicy.PartialRecoveryFacts
                {
                    HasStandardOrExplicitPaper = hasPaperEvidence,
                    IsInsideExistingFrame = isInsideExistingFrame,
                    IsWholeDrawingScale = isWholeDrawingScale,
                    HasExplicitPaperToken = explicitToken,
                    HasSameSizePeer = hasSameSizePeer
                });
        }

        /// <summary>
        /// Builds the list of title markers from text whose content holds drawing-number, title or
        /// project tokens, with insertion points in scan coordinates. A first pass reads text items
        /// directly; a second pass walks definitions of top-level block references.
        /// </summary>
        private static List<Marker> CollectMarkers(ADB.Transaction tr, IList<ScanItem> items)
        {
            var result = new List<Marker>();
            foreach (var item in items)
            {
                try
                {
                    string text;
                    AG.Point3d point;
                    // Only single-line and multi-line text are considered; other entity types are
                    // skipped without further work.
                    if (item.Ent is ADB.DBText dbText) { text = dbText.TextString; point = dbText.Position; }
                    else if (item.Ent is ADB.MText mText) { text = mText.Contents; point = mText.Location; }
                    else continue;
                    var kind = TitleMarkerKind(text);
                    if (kind == 0) continue;
                    // The item transform maps the text from its definition into the coordinate
                    // space used by all box extents.
                    if (!item.IsIdentity) point = point.TransformBy(item.Xform);
                    result.Add(new Marker { LayoutId = item.LayoutId, TopId = item.TopId, SpaceName = item.SpaceName, Point = point, KindMask = kind });
                }
                catch { }
            }

            // Marker text can also sit inside top-level block references.
            // Keep this pass shallow and bounded: zero-detection overview
            // drawings can contain hundreds of thousands of runtime rows, and
            // a per-row nested walk costs minutes.
            var shallowScanned = 0;
            var shallowTruncated = false;
            // Once the shared budget is reached, remaining top-level blocks are skipped and the
            // warning below records the truncation.
            for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
            {
                var item = items[itemIndex];
                if (shallowScanned >= MaxShallowMarkerScanItems)
                {
                    shallowTruncated = true;
                    break;
                }
                if (item.Depth != 0 || !(item.Ent is ADB.BlockReference block)) continue;
                try
                {
                    // Each top-level block starts with a fresh cycle stack and identity-free
                    // transform equal to its own BlockTransform, while the visit counter and
                    // truncation flag are shared across blocks.
                    CollectBlockMarkers(tr, block, block.BlockTransform, item.TopId, item.LayoutId,
                        item.SpaceName, 0, new HashSet<ADB.ObjectId>(), result,
                        ref shallowScanned,
                        ref shallowTruncated);
                }
                catch { }
            }
            if (shallowTruncated)
                FrameDetector.AddWarning(
                    $"图签文字浅层扫描达到 {MaxShallowMarkerScanItems:N0} 项上限，部分复杂套块的标题证据可能不完整。");
            return result;
        }

        /// <summary>
        /// Recursively reads text inside a block definition and records markers attributed to the
        /// top-level root. Depth runs from 0 at the top block to 2, so at most three definition
        /// levels are read.
        /// </summary>
        private static void CollectBlockMarkers(
            ADB.Transaction tr, ADB.BlockReference block, AG.Matrix3d xform,
            ADB.ObjectId topId, ADB.ObjectId layoutId, string spaceName,
            int depth, HashSet<ADB.ObjectId> stack, List<Marker> sink,
            ref int collected, ref bool truncated)
        {
            // A definition already on the stack is a cycle and is skipped; when Add fails nothing
            // was added, so nothing needs removing.
            if (depth > 2 || block.BlockTableRecord.IsNull || !stack.Add(block.BlockTableRecord)) return;
            // This early exit happens before the try/finally, so the definition just added must be
            // removed here explicitly.
            if (collected >= MaxShallowMarkerScanItems) { truncated = true; stack.Remove(block.BlockTableRecord); return; }
            try
            {
                // GetObject errors inside the loop are not caught here; they propagate to the
                // caller's catch, which abandons the rest of this definition.
                if (!(tr.GetObject(block.BlockTableRecord, ADB.OpenMode.ForRead) is ADB.BlockTableRecord definition)) return;
                foreach (ADB.ObjectId id in definition)
                {
                    // Every visited definition entity counts toward the budget, text or not.
                    if (++collected >= MaxShallowMarkerScanItems) { truncated = true; break; }
                    if (!(tr.GetObject(id, ADB.OpenMode.ForRead) is ADB.Entity child)) continue;
                    try
                    {
                        string text = null;
                        AG.Point3d point = AG.Point3d.Origin;
                        if (child is ADB.DBText dbText) { text = dbText.TextString; point = dbText.Position; }
                        else if (child is ADB.MText mText) { text = mText.Contents; point = mText.Location; }
                        // Non-text children leave text null, which TitleMarkerKind maps to zero,
                        // so no marker is added for them.
                        var kind = TitleMarkerKind(text);
                        if (kind != 0) sink.Add(new Marker
                        {
                            LayoutId = layoutId,
                            TopId = topId,
                            SpaceName = spaceName,
                            Point = point.TransformBy(xform),
                            KindMask = kind
                        });
                        // The composed transform maps the nested definition first through the
                        // nested reference and then through the parent chain, keeping marker
                        // points in top-level coordinates.
                        if (child is ADB.BlockReference nested)
                            CollectBlockMarkers(tr, nested, xform * nested.BlockTransform,
                                topId, layoutId, spaceName, depth + 1, stack, sink,
                                ref collected, ref truncated);
                    }
                    catch { }
                }
            }
            finally { stack.Remove(block.BlockTableRecord); }
        }

        /// <summary>
        /// Returns a bit mask: 1 for drawing-number tokens, 2 for drawing-title tokens, 4 for the
        /// project-name token; callers test bit 1 alone and bits 2 and 4 together. Both space
        /// characters are removed before upper-casing, so "Drawing No.: A-101" becomes
        /// "DRAWINGNO.:A-101" and yields 1.
        /// </summary>
        private static int TitleMarkerKind(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0;
            var text = value.Replace(" ", "").Replace("　", "").ToUpperInvariant();
            int kind = 0;
            if (text.Contains("图号") || text.Contains("DRAWINGNO") || text.Contains("SHEETNO")) kind |= 1;
            if (text.Contains("图名") || text.Contains("图纸名称") || text.Contains("DRAWINGTITLE")) kind |= 2;
            if (text.Contains("工程名称")) kind |= 4;
            return kind;
        }

        /// <summary>
        /// Turns polylines into boxes when they form a rectangle, are closed and titled, or are
        /// nearly closed frame-layer outlines. The local polylineIsClosed means rectangle-like, not
        /// the entity's Closed flag.
        /// </summary>
        private static void CollectPolylineBoxes(ADB.Transaction tr, IList<ScanItem> items,
            FrameDetectOptions opt, double mmPerUnit, IList<Marker> markers, List<Box> sink)
        {
            foreach (var item in items)
            {
                try
                {
                    var polyline = item.Ent as ADB.Polyline;
                    var polylineIsClosed = polyline != null && FrameGeometry.IsRectangleLike(polyline);
                    if (!polylineIsClosed && item.Ent is ADB.Polyline2d legacy)
                        polylineIsClosed = IsLegacyRectangle(tr, legacy, opt.RectAngleToleranceDeg);
                    if (!FrameGeometry.TryGetExtents(item.Ent, out ADB.Extents3d extents)) continue;
                    // Extents are transformed into scan coordinates before any size or marker
                    // test, so nested outlines are measured as they appear in the drawing.
                    if (!item.IsIdentity) extents.TransformBy(item.Xform);
                    var isClosed = item.Ent is ADB.Polyline p && p.Closed ||
                        item.Ent is ADB.Polyline2d p2 && p2.Closed;
                    // Nested outlines only count markers from their own top-level root, so one
                    // block's title cannot vouch for an outline inside another block.
                    var markerMask = MarkerMaskInside(item, extents, markers, item.Depth > 0);
                    var hasTitle = markerMask != 0;
                    var shortEdge = Math.Min(Math.Abs(extents.MaxPoint.X - extents.MinPoint.X),
                        Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y)) * mmPerUnit;
                    var width = Math.Abs(extents.MaxPoint.X - extents.MinPoint.X) * mmPerUnit;
                    var height = Math.Abs(extents.MaxPoint.Y - extents.MinPoint.Y) * mmPerUnit;
                    var strongFrameLayer = FrameGeometry.AnyWildcardMatch(item.Ent.Layer, opt.FrameLayers);
                    var matchesPaper = FrameGeometry.MatchStandard(width, height, opt).HasValue;
                    // The policy receives every polyline, with IsNested false for top-level ones;
                    // its result gates both cases.
                    if (!FrameRefinementPolicy.ShouldAcceptNestedFallbackOutline(
                        new FrameRefinementPolicy.NestedFallbackOutlineFacts
                        {
                            IsNested = item.Depth > 0,
                            HasAnySameRootTitle = hasTitle,
                            HasDrawingNumber = (markerMask & 1) != 0,
                            HasDrawingTitleOrProject = (markerMask & 6) != 0,
                            StrongFrameLayer = strongFrameLayer,
                            MatchesPaper = matchesPaper,
                            IsWholeDrawingScale = shortEdge >= 5000
                        })) continue;
                    // Accepts an open lightweight polyline of at least four vertices whose ends
                    // meet within 1 mm, but only when it is on a frame layer, contains a title and
                    // matches a standard paper size.
                    var narrowLineBackedFrame =
                        item.Ent is ADB.Polyline narrow && !narrow.Closed &&
                        narrow.NumberOfVertices >= 4 &&
                        narrow.StartPoint.DistanceTo(narrow.EndPoint) * mmPerUnit <= 1 &&
                        strongFrameLayer && hasTitle && matchesPaper;
                    // Closed but non-rectangular outlines need a title and a short edge of at
                    // least 180 mm.
                    if (!polylineIsClosed && !(isClosed && hasTitle && shortEdge >= 180)
                        && !narrowLineBackedFrame)
                        continue;
                    AddGeometricBox(item, extents, item.Ent.Layer, FrameSource.LayerRect,
                        "EvidencePolyline", opt, mmPerUnit, markers, sink);
                }
                catch { }
            }
        }

        /// <summary>
        /// Tests a closed legacy 2D polyline for exactly four axis-aligned edges, two horizontal
        /// and two vertical, reading its vertex sub-entities through the transaction.
        /// </summary>
        private static bool IsLegacyRectangle(ADB.Transaction tr, ADB.Polyline2d polyline, double angleToleranceDeg)
        {
            if (!polyline.Closed) return false;
            var vertices = new List<AG.Point2d>();
            foreach (ADB.ObjectId id in polyline)
            {
                if (!(tr.GetObject(id, ADB.OpenMode.ForRead) is ADB.Vertex2d vertex)) continue;
                vertices.Add(new AG.Point2d(vertex.Position.X, vertex.Position.Y));
            }
            // A repeated closing vertex is dropped, so five stored vertices with the last equal to
            // the first still count as four.
            if (vertices.Count > 4 && vertices[0].GetDistanceTo(vertices[vertices.Count - 1]) < .0000001)
                vertices.RemoveAt(vertices.Count - 1);
            if (vertices.Count != 4) return false;
            // The tolerance is the sine of the allowed angle with a floor of one degree. At 1
            // degree, sin is 0.01745; an edge with dx 100 and dy 1 gives 1/100.005, about 0.0100,
            // and counts as horizontal.
            var tolerance = Math.Sin(Math.Max(1, angleToleranceDeg) * Math.PI / 180.0);
            int horizontal = 0, vertical = 0;
            for (int i = 0; i < 4; i++)
            {
                var a = vertices[i];
                var b = vertices[(i + 1) % 4];
                var dx = b.X - a.X;
                var dy = b.Y - a.Y;
                var length = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length edge would make the ratios undefined, so it disqualifies the
                // rectangle.
                if (length <= .00000001) return false;
                if (Math.Abs(dy) / length <= tolerance) horizontal++;
                else if (Math.Abs(dx) / length <= tolerance) vertical++;
                else return false;
            }
            return horizontal == 2 && vertical == 2;
        }

        /// <summary>
        /// Adds a box for each top-level block reference whose root carries at least one marker,
        /// using the block name when available. The box is marked titled directly, even if the
        /// marker lies outside the measured extents.
        /// </summary>
        private static void CollectTitleBearingBlockBoxes(ADB.Transaction tr, IList<ScanItem> items,
            FrameDetectOptions opt, double mmPerUnit, IList<Marker> markers, List<Box> sink)
        {
            var titleRoots = new HashSet<ADB.ObjectId>(markers.Select(x => x.TopId));
            foreach (var item in items)
            {
                if (item.Depth != 0 || !titleRoots.Contains(item.TopId) || !(item.Ent is ADB.BlockReference block)) continue;
                try
                {
                    ADB.Extents3d extents;
                    // When the reference reports no extents, the union of its definition's visible
                    // contents is used instead.
                    if (!FrameGeometry.TryGetExtents(block, out extents) &&
                        !TryGetBlockContentExtents(tr, block, out extents)) continue;
                    var name = BlockNameStrategy.EffectiveBlockName(tr, block);
                    AddGeometricBox(item, extents, block.Layer, FrameSource.BlockName,
                        string.IsNullOrWhiteSpace(name) ? "EvidenceTitleBlock" : name,
                        opt, mmPerUnit, markers, sink, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Computes the union of visible child extents of a block definition, mapped by the
        /// reference's transform. Returns false when nothing had extents or when the walk throws.
        /// </summary>
        private static bool TryGetBlockContentExtents(
            ADB.Transaction tr, ADB.BlockReference block, out ADB.Extents3d result)
        {
            result = new ADB.Extents3d();
            var has = false; var visited = 0;
            try
            {
                AccumulateBlockContentExtents(
                    tr, block.BlockTableRecord, block.BlockTransform,
                    0, new HashSet<ADB.ObjectId>(), ref result, ref has, ref visited);
            }
            catch { return false; }
            return has;
        }

        private static void AccumulateBlockContentExtents(
            ADB.Transaction tr, ADB.ObjectId definitionId, AG.Matrix3d xform,
            int depth, HashSet<ADB.ObjectId> stack,
            ref ADB.Extents3d result, ref bool has, ref int visited)
        {
            // The walk stops below depth 3, after 50000 visited entities in total, at null ids and
            // at definitions already on the stack.
            if (depth > 3 || visited > 50000 || definitionId.IsNull || !stack.Add(definitionId)) return;
            try
            {
                if (!(tr.GetObject(definitionId, ADB.OpenMode.ForRead) is ADB.BlockTableRecord block)) return;
                foreach (ADB.ObjectId id in block)
                {
                    if (++visited > 50000) break;
                    if (!(tr.GetObject(id, ADB.OpenMode.ForRead) is ADB.Entity child) || !child.Visible) continue;
                    try
                    {
                        // A child with its own extents is added directly; only block references
                        // without usable extents are descended into.
                        if (FrameGeometry.TryGetExtents(child, out ADB.Extents3d extents))
                        {
                            extents.TransformBy(xform);
                            if (!has) { result = extents; has = true; }
                            else result.AddExtents(extents);
                        }
                        else if (child is ADB.BlockReference childRef)
                        {
                            AccumulateBlockContentExtents(
                                tr, childRef.BlockTableRecord, xform * childRef.BlockTransform,
                                depth + 1, stack, ref result, ref has, ref visited);
                        }
                    }
                    catch { }
                }
            }
            finally { stack.Remove(definitionId); }
        }

        /// <summary>
        /// Adds boxes for top-level proxy entities that either contain a marker point in the same
        /// layout or sit on a frame layer.
        /// </summary>
        private static void CollectProxyBoxes(IList<ScanItem> items, FrameDetectOptions opt, double mmPerUnit,
            IList<Marker> markers, List<Box> sink)
        {
            foreach (var item in items)
            {
                if (item.Depth != 0 || !(item.Ent is ADB.ProxyEntity proxy)) continue;
                try
                {
                    if (!FrameGeometry.TryGetExtents(proxy, out ADB.Extents3d ext)) continue;
                    if (!item.IsIdentity) ext.TransformBy(item.Xform);
                    // This pre-check compares layouts only; AddGeometricBox recomputes the title
                    // flag with the stricter same-space comparison.
                    bool hasTitle = markers.Any(x => x.LayoutId == item.LayoutId && Contains(ext, x.Point));
                    bool frameLayer = FrameGeometry.AnyWildcardMatch(proxy.Layer, opt.FrameLayers);
                    if (!hasTitle && !frameLayer) continue;
                    AddGeometricBox(item, ext, proxy.Layer, FrameSource.LayerRect,
                        "EvidenceProxy", opt, mmPerUnit, markers, sink);
                }
                catch { }
            }
        }

        /// <summary>
        /// Finds rectangles formed by four separate Line entities. Axis-aligned lines of at least
        /// 0.5 mm at any depth are grouped by layout, space, layer and owner, then pairs from one
        /// list are closed by two segments from the other.
        /// </summary>
        private static void CollectLineBoxes(IList<ScanItem> items, FrameDetectOptions opt, double mmPerUnit,
            IList<Marker> markers, List<Box> sink)
        {
            var angleTol = Math.Sin(Math.Max(1, opt.RectAngleToleranceDeg) * Math.PI / 180.0);
            var segments = new List<Seg>();
            foreach (var item in items)
            {
                if (!(item.Ent is ADB.Line ln)) continue;
                try
                {
                    // Endpoints are mapped into scan coordinates so nested lines can be combined
                    // with the same coordinate rules as top-level ones.
                    var a = item.IsIdentity ? ln.StartPoint : ln.StartPoint.TransformBy(item.Xform);
                    var b = item.IsIdentity ? ln.EndPoint : ln.EndPoint.TransformBy(item.Xform);
                    var dx = b.X - a.X;
                    var dy = b.Y - a.Y;
                    var len = Math.Sqrt(dx * dx + dy * dy);
                    if (len * mmPerUnit < 0.5) continue;
                    // A segment is classified horizontal or vertical when its off-axis component
                    // is within the sine tolerance of its length.
                    bool horizontal = Math.Abs(dy) / len <= angleTol;
                    bool vertical = Math.Abs(dx) / len <= angleTol;
                    if (!horizontal && !vertical) continue;
                    segments.Add(new Seg
                    {
                        Item = item,
                        X1 = Math.Min(a.X, b.X), X2 = Math.Max(a.X, b.X),
                        Y1 = Math.Min(a.Y, b.Y), Y2 = Math.Max(a.Y, b.Y),
                        Horizontal = horizontal, Layer = ln.Layer ?? ""
                    });
                }
                catch { }
            }

            var groupsOverLimit = 0;
            foreach (var group in segments.GroupBy(SegmentGroupKey))
            {
                var list = group.ToList();
                // Groups larger than 5000 segments on a frame layer, or 2000 elsewhere, are
                // skipped and counted for the warning.
                if (list.Count > ((FrameGeometry.AnyWildcardMatch(list[0].Layer, opt.FrameLayers)) ? 5000 : 2000))
                {
                    groupsOverLimit++;
                    continue;
                }
                // Each list keeps its 800 longest segments; with 800 entries there would be 319600
                // pairs, so the 80000-pair cap below ends the search earlier.
                var verticalsAll = list.Where(x => x.Horizontal).OrderByDescending(x => x.Length).Take(800).ToList();
                var horizontalsAll = list.Where(x => !x.Horizontal).OrderByDescending(x => x.Length).Take(800).ToList();
                if (verticalsAll.Count < 2 || horizontalsAll.Count < 2) continue;
                const int maxPairsPerEntityGroup = 80000;
                var checkedPairs = 0;
                for (int i = 0; i < verticalsAll.Count; i++)
                {
                    for (int j = i + 1; j < verticalsAll.Count; j++)
                    {
                        if (++checkedPairs > maxPairsPerEntityGroup) break;
                        var left = verticalsAll[i]; var right = verticalsAll[j];
                        var avgVerticalLength = (left.Length + right.Length) * .5;
                        // Pair members must share X1 and X2 within tol; their separation and
                        // average length give the two sides of the candidate, whose aspect must
                        // lie between 1.12 and MaxAspectRatio.
                        var horizontalGap = Math.Abs((left.Y1 + left.Y2 - right.Y1 - right.Y2) * .5);
                        if (avgVerticalLength <= 0 || horizontalGap <= 0) continue;
                        var shorter = Math.Min(avgVerticalLength, horizontalGap) * mmPerUnit;
                        var longer = Math.Max(avgVerticalLength, horizontalGap) * mmPerUnit;
                        if (shorter < 1.0 || longer / shorter < 1.12 || longer / shorter > opt.MaxAspectRatio) continue;
                        // Tolerance is the smaller of 0.75 mm in drawing units and 1.5% of the
                        // shorter side, with a floor of 1e-5. Example: at 1 mm per unit and a
                        // 420-unit side, min(0.75, 6.3) gives 0.75 units.
                        var tol = Math.Max(1e-5, Math.Min(0.75 / Math.Max(mmPerUnit, 1e-9),
                            Math.Min(avgVerticalLength, horizontalGap) * .015));
                        if (Math.Abs(left.X1 - right.X1) > tol || Math.Abs(left.X2 - right.X2) > tol) continue;
                        var xLeft = (left.X1 + right.X1) * .5;
                        var xRight = (left.X2 + right.X2) * .5;
                        var yMin = Math.Min(left.Y1, right.Y1);
                        var yMax = Math.Max(left.Y1, right.Y1);
                        // Both ends of the pair need a segment from the second list at that x that
                        // spans the pair's y-range within tol.
                        if (!HasVertical(horizontalsAll, xLeft, yMin, yMax, tol)
                            || !HasVertical(horizontalsAll, xRight, yMin, yMax, tol)) continue;
                        var ext = new ADB.Extents3d(new AG.Point3d(xLeft, yMin, 0), new AG.Point3d(xRight, yMax, 0));
                        // Nested outlines go through the same policy as nested polylines;
                        // top-level ones pass straight through.
                        if (!AcceptNestedLineOutline(left.Item, ext, list[0].Layer, opt, mmPerUnit, markers))
                            continue;
                        // The box is attributed to the first segment of the pair, which decides
                        // its layout, space and root for later checks.
                        AddGeometricBox(left.Item, ext, list[0].Layer, FrameSource.LineBox, "EvidenceLineBox", opt, mmPerUnit, markers, sink);
                    }
                    if (checkedPairs > maxPairsPerEntityGroup) break;
                }
            }
            if (groupsOverLimit > 0)
                FrameDetector.AddWarning($"有 {groupsOverLimit} 个线段组过密，四线图框兜底为防止组合爆炸已跳过。");
        }

        /// <summary>
        /// Builds the grouping key as layout handle, space name, layer and owner, where owner is
        /// the root handle for nested lines and a shared token for top-level ones.
        /// </summary>
        private static string SegmentGroupKey(Seg segment)
        {
            var item = segment.Item;
            // Line entities exactly shared by a nested block definition appear once per
            // reference. Keep those references separate so a repeated title block cannot
            // suppress itself; group literal top-level duplicates together.
            var owner = item.Depth > 0 ? "R" + item.TopId.Handle.Value : "TOP";
            return item.LayoutId.Handle.Value + "|" + (item.SpaceName ?? string.Empty) +
                "|" + (segment.Layer ?? string.Empty) + "|" + owner;
        }

        /// <summary>
        /// Applies the nested-outline policy to a box built from line segments, using only markers
        /// from the item's own root; top-level items are always accepted.
        /// </summary>
        private static bool AcceptNestedLineOutline(ScanItem item, ADB.Extents3d ext,
            string layer, FrameDetectOptions opt, double mmPerUnit, IList<Marker> markers)
        {
            if (item.Depth == 0) return true;
            var width = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X) * mmPerUnit;
            var height = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y) * mmPerUnit;
            var shortEdge = Math.Min(width, height);
            var markerMask = MarkerMaskInside(item, ext, markers, true);
            return FrameRefinementPolicy.ShouldAcceptNestedFallbackOutline(
                new FrameRefinementPolicy.NestedFallbackOutlineFacts
                {
                    IsNested = true,
                    HasAnySameRootTitle = markerMask != 0,
                    HasDrawingNumber = (markerMask & 1) != 0,
                    HasDrawingTitleOrProject = (markerMask & 6) != 0,
                    StrongFrameLayer = FrameGeometry.AnyWildcardMatch(layer, opt.FrameLayers),
                    MatchesPaper = FrameGeometry.MatchStandard(width, height, opt).HasValue,
                    IsWholeDrawingScale = shortEdge >= 5000
                });
        }

        /// <summary>
        /// Searches the given list for one segment at x (within tolerance) that covers bottom to
        /// top, also within tolerance at each end.
        /// </summary>
        private static bool HasVertical(IList<Seg> verticals, double x, double bottom, double top, double tolerance)
        {
            foreach (var vertical in verticals)
                if (Math.Abs(vertical.X1 - x) <= tolerance &&
                    vertical.Y1 <= bottom + tolerance && vertical.Y2 >= top - tolerance) return true;
            return false;
        }

        private static bool SameSize(Box a, Box b, double tolerance)
        {
            var al = Math.Max(a.WidthMm, a.HeightMm);
            var as_ = Math.Min(a.WidthMm, a.HeightMm);
            var bl = Math.Max(b.WidthMm, b.HeightMm);
            var bs = Math.Min(b.WidthMm, b.HeightMm);
            return Math.Abs(al - bl) <= Math.Max(al, bl) * tolerance &&
                   Math.Abs(as_ - bs) <= Math.Max(as_, bs) * tolerance;
        }

        /// <summary>
        /// Builds boxes from lines on frame layers by joining touching segments into connected
        /// components, each of which becomes the bounding box of its lines. A component is kept
        /// only when it holds a marker, so isolated decorative line work is ignored.
        /// </summary>
        private static void CollectConnectedFrameLayerBoxes(IList<ScanItem> items, FrameDetectOptions opt,
            double mmPerUnit, IList<Marker> markers, List<Box> sink)
        {
            var angleTolerance = Math.Sin(Math.Max(1, opt.RectAngleToleranceDeg) * Math.PI / 180.0);
            var segments = new List<Seg>();
            foreach (var item in items)
            {
                if (!(item.Ent is ADB.Line lineItem)) continue;
                if (!FrameGeometry.AnyWildcardMatch(lineItem.Layer, opt.FrameLayers)) continue;
                try
                {
                    var from = item.IsIdentity ? lineItem.StartPoint : lineItem.StartPoint.TransformBy(item.Xform);
                    var to = item.IsIdentity ? lineItem.EndPoint : lineItem.EndPoint.TransformBy(item.Xform);
                    var dx = to.X - from.X; var dy = to.Y - from.Y;
                    var length = Math.Sqrt(dx * dx + dy * dy);
                    if (length <= 1e-9 || length * mmPerUnit < 0.5) continue;
                    var horizontal = Math.Abs(dy) / length <= angleTolerance;
                    var vertical = Math.Abs(dx) / length <= angleTolerance;
                    if (!horizontal && !vertical) continue;
                    segments.Add(new Seg
                    {
                        Item = item, X1 = Math.Min(from.X, to.X), X2 = Math.Max(from.X, to.X),
                        Y1 = Math.Min(from.Y, to.Y), Y2 = Math.Max(from.Y, to.Y),
                        Horizontal = horizontal, Layer = lineItem.Layer ?? ""
                    });
                }
                catch { }
            }
            var componentsOverLimit = 0;
            foreach (var layerGroup in segments.GroupBy(SegmentGroupKey))
            {
                var layerSegments = layerGroup.ToList();
                if (layerSegments.Count < 4) continue;
                // The pairwise touch test is quadratic; 600 segments already mean 179700
                // comparisons, so larger groups are skipped and counted for the warning.
                if (layerSegments.Count > 600) { componentsOverLimit++; continue; }
                // Polylines are split at the vertices from which they were
                // selected. Endpoint contacts therefore belong to one frame;
                // two genuinely separate printed sheets do not connect.
                var tolerance = Math.Max(1e-6, 0.75 / Math.Max(mmPerUnit, 1e-9));
                // Union-find over segment indexes: root follows parents to the representative and
                // rewrites each visited parent to point at it, and union hangs one root under the
                // other.
                var parent = Enumerable.Range(0, layerSegments.Count).ToArray();
                Func<int, int> root = null;
                root = i => parent[i] == i ? i : (parent[i] = root(parent[i]));
                Action<int, int> union = (a, b) => { var ra = root(a); var rb = root(b); if (ra != rb) parent[rb] = ra; };
                for (int a = 0; a < layerSegments.Count; a++)
                    for (int b = a + 1; b < layerSegments.Count; b++)
                        if (SegmentsTouch(layerSegments[a], layerSegments[b], tolerance)) union(a, b);
                var components = Enumerable.Range(0, layerSegments.Count).GroupBy(root).ToList();
                var acceptedComponents = 0;
                foreach (var component in components)
                {
                    var componentSegments = component.Select(i => layerSegments[i]).ToList();
                    // A component needs at least four segments with at least two in each direction
                    // before its bounding box is considered.
                    if (componentSegments.Count < 4 ||
                        componentSegments.Count(x => x.Horizontal) < 2 ||
                        componentSegments.Count(x => !x.Horizontal) < 2) continue;
                    var minX = componentSegments.Min(x => x.X1);
                    var maxX = componentSegments.Max(x => x.X2);
                    var minY = componentSegments.Min(x => x.Y1);
                    var maxY = componentSegments.Max(x => x.Y2);
                    var ext = new ADB.Extents3d(
                        new AG.Point3d(minX, minY, 0), new AG.Point3d(maxX, maxY, 0));
                    var item = componentSegments[0].Item;
                    if (!AcceptNestedLineOutline(item, ext, componentSegments[0].Layer,
                        opt, mmPerUnit, markers)) continue;
                    // For nested lines only markers of the same root count; for top-level lines
                    // any marker in the same space counts.
                    if (MarkerMaskInside(item, ext, markers, item.Depth > 0) == 0) continue;
                    acceptedComponents++;
                    AddGeometricBox(item, ext, componentSegments[0].Layer, FrameSource.LineBox,
                        "EvidenceConnectedLineFrame", opt, mmPerUnit, markers, sink);
                }
                // The diagnostic trace is written only for spaces that have markers, so drawings
                // without titles do not flood the trace.
                if (markers.Any(x => x.LayoutId == layerSegments[0].Item.LayoutId &&
                    string.Equals(x.SpaceName ?? string.Empty,
                        layerSegments[0].Item.SpaceName ?? string.Empty, StringComparison.Ordinal)))
                    FrameDetector.Trace.Add($"连通图框层 {layerSegments[0].Layer} 线={layerSegments.Count} 分量={components.Count} 命中图签={acceptedComponents}");
            }
            if (componentsOverLimit > 0)
                FrameDetector.AddWarning($"有 {componentsOverLimit} 个图框层线段组过密，连通边界兜底已跳过。");
        }

        /// <summary>
        /// Reports whether two axis-aligned segments touch within tolerance: collinear segments
        /// must overlap or meet end to end, and a horizontal and a vertical must cross or meet at a
        /// corner or T. Example: a horizontal from x 0 to 100 at y 0 and a vertical at x 100 from y
        /// 0 to 50 touch.
        /// </summary>
        private static bool SegmentsTouch(Seg a, Seg b, double tolerance)
        {
            if (a.Horizontal && b.Horizontal)
                return Math.Abs(a.Y1 - b.Y1) <= tolerance && a.X1 <= b.X2 + tolerance &&
                    b.X1 <= a.X2 + tolerance;
            if (!a.Horizontal && !b.Horizontal)
                return Math.Abs(a.X1 - b.X1) <= tolerance && a.Y1 <= b.Y2 + tolerance &&
                    b.Y1 <= a.Y2 + tolerance;
            var h = a.Horizontal ? a : b;
            var v = a.Horizontal ? b : a;
            return v.X1 >= h.X1 - tolerance && v.X1 <= h.X2 + tolerance &&
                   h.Y1 >= v.Y1 - tolerance && h.Y1 <= v.Y2 + tolerance;
        }

        /// <summary>
        /// Adds a page box equal to the whole database extents when the drawing has no insertion
        /// units and the caller's scale is exactly 10 mm per unit. Requires at least 20 scan items
        /// and a standard-size match whose label lacks the escaped text in the check.
        /// </summary>
        private static void CollectExactUnitlessModelExtentsSheet(
            IList<ScanItem> items, FrameDetectOptions opt, double mmPerUnit, List<Box> sink)
        {
            if (items == null || items.Count < 20 ||
                Math.Abs(mmPerUnit - 10.0) > 1e-9) return;
            // When no top-level item exists, FirstOrDefault returns the default ScanItem, whose
            // null entity ends the method.
            var first = items.FirstOrDefault(x => x.Depth == 0);
            if (first.Ent == null || first.Ent.Database == null ||
                first.Ent.Database.Insunits != ADB.UnitsValue.Undefined) return;
            try
            {
                var db = first.Ent.Database;
                var bounds = new ADB.Extents3d(db.Extmin, db.Extmax);
                var w = Math.Abs(db.Extmax.X - db.Extmin.X) * mmPerUnit;
                var h = Math.Abs(db.Extmax.Y - db.Extmin.Y) * mmPerUnit;
                var match = FrameGeometry.MatchStandard(w, h, opt);
                if (!match.HasValue || (match.Value.Label ?? string.Empty).Contains("\u52a0\u957f")) return;
                // The box is marked titled so it survives the plausible filter in Detect without
                // any marker.
                sink.Add(new Box { Item = first, Bounds = bounds, WidthMm = w, HeightMm = h,
                    Layer = string.Empty, Source = FrameSource.StandardSize,
                    Name = "EvidenceExactUnitlessModelExtents", HasTitle = true, StrongLayer = false });
                FrameDetector.Trace.Add($"无单位整图精确图幅兜底={Math.Round(w)}x{Math.Round(h)}mm");
            }
            catch { }
        }

        /// <summary>
        /// Tries to explain the whole drawing as a row or column of equal standard-size sheets.
        /// Needs at least two markers, or no markers with at least three boxes already collected,
        /// and at least 20 top-level items with extents.
        /// </summary>
        private static void CollectStandardTiledContentExtents(
            IList<ScanItem> items, FrameDetectOptions opt, double mmPerUnit,
            IList<Marker> markers, List<Box> sink)
        {
            if (items == null || markers == null) return;
            // 无图签时，至少三个已有几何证据才允许按网格独立恢复。
            bool geometricOnly = markers.Count == 0 && sink != null && sink.Count >= 3;
            if (markers.Count < 2 && !geometricOnly) return;
            var hasBounds = false;
            var all = new ADB.Extents3d();
            var centers = new List<Tuple<ADB.ObjectId, AG.Point3d>>();
            ScanItem representative = default(ScanItem);
            bool hasRepresentative = false;
            foreach (var item in items)
            {
                if (item.Depth != 0) continue;
                try
                {
                    if (!FrameGeometry.TryGetExtents(item.Ent, out ADB.Extents3d bounds)) continue;
                    if (!item.IsIdentity) bounds.TransformBy(item.Xform);
                    // The first item with extents becomes the representative; its layout limits
                    // which centres and markers are counted, and it becomes the Item of every grid
                    // box.
                    if (!hasBounds) { all = bounds; hasBounds = true; representative = item; hasRepresentative = true; }
                    else all.AddExtents(bounds);
                    centers.Add(Tuple.Create(item.LayoutId, Center(bounds)));
                }
                catch { }
            }
            if (!hasBounds || !hasRepresentative || centers.Count < 20) return;
            var priorGeometricEvidence = sink.Count;
            // Prefer the database extents as the grid bounds when they are valid.
            try
            {
                var db = representative.Ent.Database;
                if (db != null && db.Extmax.X > db.Extmin.X && db.Extmax.Y > db.Extmin.Y)
                    all = new ADB.Extents3d(db.Extmin, db.Extmax);
            }
            catch { }
            var width = all.MaxPoint.X - all.MinPoint.X;
            var height = all.MaxPoint.Y - all.MinPoint.Y;
            if (width <= 0 || height <= 0) return;
            FrameDetector.Trace.Add($"连续标准网格准备 范围={Math.Round(width*mmPerUnit,1)}x" +
                $"{Math.Round(height*mmPerUnit,1)}mm，中心={centers.Count}，" +
                $"图签={markers.Count}，几何证据={priorGeometricEvidence}");
            // Counts from 2 to 20 are tried in increasing order, columns before rows at each
            // count, and the first accepted split ends the search.
            for (int count = 2; count <= 20; count++)
            {
                if (TryAcceptTiledGrid(true, count, all, width, height, representative,
                    centers, markers, opt, mmPerUnit, priorGeometricEvidence, sink)) return;
                if (TryAcceptTiledGrid(false, count, all, width, height, representative,
                    centers, markers, opt, mmPerUnit, priorGeometricEvidence, sink)) return;
            }
        }

        /// <summary>
        /// Splits the extents into count equal cells in one direction and accepts them when each
        /// cell matches a standard sheet and holds enough content. Example: a 2378x841 mm extent
        /// split in two columns gives 1189x841 mm cells, accepted only if the options' table
        /// matches that size within its tolerance.
        /// </summary>
        private static bool TryAcceptTiledGrid(
            bool horizontal, int count, ADB.Extents3d all, double totalWidth, double totalHeight,
            ScanItem representative, IList<Tuple<ADB.ObjectId, AG.Point3d>> centers,
            IList<Marker> markers, FrameDetectOptions opt, double mmPerUnit,
            int priorGeometricEvidence, List<Box> sink)
        {
            var cellWidth = horizontal ? totalWidth / count : totalWidth;
            var cellHeight = horizontal ? totalHeight : totalHeight / count;
            var cellWidthMm = cellWidth * mmPerUnit;
            var cellHeightMm = cellHeight * mmPerUnit;
            var match = FrameGeometry.MatchStandard(cellWidthMm, cellHeightMm, opt);
            // Matches whose label contains that text are rejected before the size check.
            if (!match.HasValue || (match.Value.Label ?? "").Contains("加长")) return false;
            var short1 = Math.Min(cellWidthMm, cellHeightMm);
            var long1 = Math.Max(cellWidthMm, cellHeightMm);
            // Scaled specification sizes; each side may differ by the larger of the minimum
            // tolerance and the percentage tolerance of that side.
            var shortSpec = match.Value.ShortMm * match.Value.Scale;
            var longSpec = match.Value.LongMm * match.Value.Scale;
            var shortTolerance = Math.Max(opt.MinToleranceMm, shortSpec * opt.TolerancePercent);
            var longTolerance = Math.Max(opt.MinToleranceMm, longSpec * opt.TolerancePercent);
            if (Math.Abs(short1 - shortSpec) > shortTolerance || Math.Abs(long1 - longSpec) > longTolerance)
                return false;
            int titled = 0;
            var cellCenterCounts = new int[count];
            var cellMarkerCounts = new int[count];
            for (int index = 0; index < count; index++)
            {
                var left = horizontal ? all.MinPoint.X + cellWidth * index : all.MinPoint.X;
                var right = horizontal ? left + cellWidth : all.MaxPoint.X;
                var bottom = horizontal ? all.MinPoint.Y : all.MinPoint.Y + cellHeight * index;
                var top = horizontal ? all.MaxPoint.Y : bottom + cellHeight;
                // Edges are inclusive, so a centre or marker lying exactly on a shared cell edge
                // is counted in both cells.
                foreach (var center in centers)
                    if (center.Item1 == representative.LayoutId && center.Item2.X >= left &&
                        center.Item2.X <= right && center.Item2.Y >= bottom && center.Item2.Y <= top)
                        cellCenterCounts[index]++;
                foreach (var marker in markers)
                    if (marker.LayoutId == representative.LayoutId && marker.Point.X >= left && marker.Point.X <= right &&
                        marker.Point.Y >= bottom && marker.Point.Y <= top)
                        cellMarkerCounts[index]++;
                if (cellMarkerCounts[index] > 0) titled++;
            }
            // The marker-free case requires at least three cells, three prior boxes and three item
            // centres in every cell.
            var geometricOnly = markers.Count == 0 && count >= 3 &&
                priorGeometricEvidence >= 3 && cellCenterCounts.All(x => x >= 3);
            if (markers.Count == 0 && count >= 3 && priorGeometricEvidence >= 3)
                FrameDetector.Trace.Add(
                    $"无图签标准网格探测 {(horizontal ? "横向" : "纵向")}={count}，" +
                    $"内容=[{string.Join(",", cellCenterCounts)}]，几何证据={priorGeometricEvidence}");
            // Otherwise at least two cells must contain a marker and every cell must hold at least
            // ten item centres.
            if (!geometricOnly && (titled < 2 || cellCenterCounts.Any(x => x < 10))) return false;
            for (int index = 0; index < count; index++)
            {
                var left = horizontal ? all.MinPoint.X + cellWidth * index : all.MinPoint.X;
                var right = horizontal ? left + cellWidth : all.MaxPoint.X;
                var bottom = horizontal ? all.MinPoint.Y : all.MinPoint.Y + cellHeight * index;
                var top = horizontal ? all.MaxPoint.Y : bottom + cellHeight;
                // Every cell becomes a titled box on no layer, so it passes the plausible filter
                // in Detect.
                sink.Add(new Box {
                    Item = representative, Bounds = new ADB.Extents3d(
                        new AG.Point3d(left, bottom, 0), new AG.Point3d(right, top, 0)),
                    WidthMm = cellWidthMm, HeightMm = cellHeightMm, Layer = "",
                    Source = FrameSource.StandardSize, Name = "EvidenceStandardTiledGrid",
                    HasTitle = true, StrongLayer = false
                });
            }
            FrameDetector.Trace.Add(
                $"标准图幅连续网格 {(horizontal ? "横向" : "纵向")}={count}，" +
                $"单格={Math.Round(cellWidthMm)}x{Math.Round(cellHeightMm)}mm，" +
                $"含图签格={titled}，最少实体={cellCenterCounts.Min()}" +
                (geometricOnly ? "，无图签精确重复网格" : string.Empty));
            return true;
        }

        private static void CollectFragmentedLineSheetFamilies(IList<ScanItem> items,
            FrameDetectOptions opt, double mmPerUnit, IList<Marker> markers, List<Box> sink)
        {
            if (markers == null || markers.Count < 2) return;
            var angleTol = Math.Sin(Math.Max(1, opt.RectAngleToleranceDeg) * Math.PI / 180.0);
            var tol = Math.Max(1e-6, 0.75 / Math.Max(mmPerUnit, 1e-9));
            var byLayout = new Dictionary<long, List<Seg>>();
            foreach (var item in items)
            {
                if (item.Depth != 0) continue;
                try
                {
                    var primitives = new List<Tuple<AG.Point3d, AG.Point3d>>();
                    if (item.Ent is ADB.Line l)
                        primitives.Add(Tuple.Create(l.StartPoint, l.EndPoint));
                    else if (item.Ent is ADB.Polyline pl && pl.NumberOfVertices >= 2)
                    {
                        int segmentCount = pl.Closed ? pl.NumberOfVertices : pl.NumberOfVertices - 1;
                        for (int i = 0; i < segmentCount; i++)
                            primitives.Add(Tuple.Create(pl.GetPoint3dAt(i),
                                pl.GetPoint3dAt((i + 1) % pl.NumberOfVertices)));
                    }
                    else if (item.Ent is ADB.Spline sp && FrameGeometry.TryGetExtents(sp, out ADB.Extents3d se))
                    {
                        var width = Math.Abs(se.MaxPoint.X - se.MinPoint.X);
                        var height = Math.Abs(se.MaxPoint.Y - se.MinPoint.Y);
                        if (Math.Min(width, height) <= Math.Max(width, height) * angleTol)
                            primitives.Add(Tuple.Create(sp.StartPoint, sp.EndPoint));
                    }
                    else continue;
                    foreach (var pair in primitives)
                    {
                        var from = item.IsIdentity ? pair.Item1 : pair.Item1.TransformBy(item.Xform);
                        var to = item.IsIdentity ? pair.Item2 : pair.Item2.TransformBy(item.Xform);
                        var dx = to.X - from.X; var dy = to.Y - from.Y;
                        var len = Math.Sqrt(dx * dx + dy * dy);
                        if (len <= 1e-9 || len * mmPerUnit < 2) continue;
                        var horizontal = Math.Abs(dy) / len <= angleTol;
                        var vertical = Math.Abs(dx) / len <= angleTol;
                        if (!horizontal && !vertical) continue;
                        List<Seg> layoutSegments;
                        var key = item.LayoutId.Handle.Value;
                        if (!byLayout.TryGetValue(key, out layoutSegments))
                            byLayout[key] = layoutSegments = new List<Seg>();
                        layoutSegments.Add(new Seg { Item = item,
                            X1 = Math.Min(from.X, to.X), X2 = Math.Max(from.X, to.X),
                            Y1 = Math.Min(from.Y, to.Y), Y2 = Math.Max(from.Y, to.Y),
                            Horizontal = horizontal, Layer = item.Ent.Layer ?? "" });
                    }
                }
                catch { }
            }
            var proposals = new List<Box>();
            foreach (var layoutGroup in byLayout)
            {
                var segments = layoutGroup.Value;
                if (segments.Count < 8 || segments.Count > 5000) continue;
                var verticals = BuildBoundaries(segments.Where(x => !x.Horizontal), tol, false, 50.0 / Math.Max(mmPerUnit, 1e-9));
                var horizontals = BuildBoundaries(segments.Where(x => x.Horizontal), tol, true, 50.0 / Math.Max(mmPerUnit, 1e-9));
                FrameDetector.Trace.Add($"碎线边界诊断 线={segments.Count}，竖边={verticals.Count}，横边={horizontals.Count}，图签={markers.Count(x => x.LayoutId == segments[0].Item.LayoutId)}");
                if (verticals.Count <= 12 && horizontals.Count <= 40) FrameDetector.Trace.Add("  碎线竖边=" + string.Join(",", verticals.Select(x => Math.Round(x.Coord, 2))) + " 横边=" + string.Join(",", horizontals.Select(x => Math.Round(x.Coord, 2))));
                if (verticals.Count <= 12 && horizontals.Count <= 40) FrameDetector.Trace.Add("  碎线图签点=" + string.Join(";", markers.Where(x => x.LayoutId == segments[0].Item.LayoutId).Select(x => string.Format("({0},{1})", Math.Round(x.Point.X, 2), Math.Round(x.Point.Y, 2)))));
                if (verticals.Count < 2 || horizontals.Count < 2 || verticals.Count > 100 || horizontals.Count > 100) continue;
                int geometricPairs = 0; int coveredPairs = 0; int markedPairs = 0;
                for (int i = 0; i < verticals.Count; i++) for (int j = i + 1; j < verticals.Count; j++)
                {
                    var x1 = verticals[i].Coord; var x2 = verticals[j].Coord;
                    var horizontalMm = (x2 - x1) * mmPerUnit;
                    if (horizontalMm < 100) continue;
                    for (int k = 0; k < horizontals.Count; k++) for (int l = k + 1; l < horizontals.Count; l++)
                    {
                        var y1 = horizontals[k].Coord; var y2 = horizontals[l].Coord;
                        var verticalMm = (y2 - y1) * mmPerUnit;
                        var shorter = Math.Min(horizontalMm, verticalMm); var longer = Math.Max(horizontalMm, verticalMm);
                        if (shorter < 100 || longer / Math.Max(shorter, 1e-9) < 1.12 || longer / shorter > 2.5) continue;
                        geometricPairs++;
                        if (CoveredLength(verticals[i], y1, y2, tol) < (y2-y1)*0.3 ||
                            CoveredLength(verticals[j], y1, y2, tol) < (y2-y1)*0.3 ||
                            CoveredLength(horizontals[k], x1, x2, tol) < (x2-x1)*0.3 ||
                            CoveredLength(horizontals[l], x1, x2, tol) < (x2-x1)*0.3) continue;
                        coveredPairs++;
                        var ext = new ADB.Extents3d(new AG.Point3d(x1,y1,0), new AG.Point3d(x2,y2,0));
                        if (!markers.Any(x => x.LayoutId == segments[0].Item.LayoutId && Contains(ext, x.Point))) continue;
                        markedPairs++;
                        AddGeometricBox(segments[0].Item, ext, "FragmentedLineSheets", FrameSource.LineBox,
                            "EvidenceFragmentedLineFrame", opt, mmPerUnit, markers, proposals);
                    }
                }
                FrameDetector.Trace.Add($"碎线边界筛选 几何={geometricPairs}，覆盖={coveredPairs}，含图签={markedPairs}");
            }
            // Accept only a repeated drawing family, never an isolated
            // geometric accident with no independent border evidence.
            // Keep only boxes that hold no smaller repeated box.
            var repeated = proposals.Where(candidate => proposals.Count(other =>
                other.Item.LayoutId == candidate.Item.LayoutId && SameSize(candidate, other, .03)) >= 2).ToList();
            var roots = repeated.Where(candidate => !repeated.Any(other =>
                other != candidate && other.Item.LayoutId == candidate.Item.LayoutId &&
                Contains(candidate.Bounds, Center(other.Bounds)) &&
                other.WidthMm * other.HeightMm < candidate.WidthMm * candidate.HeightMm * .82)).ToList();
            sink.AddRange(roots);
            if (proposals.Count > 0)
                FrameDetector.Trace.Add($"碎线边界重复图纸族 候选={proposals.Count}，重复={repeated.Count}，放行={roots.Count}");
        }

        private static List<AxisBoundary> BuildBoundaries(IEnumerable<Seg> source, double tolerance,
            bool horizontal, double minSpan)
        {
            var result = new List<AxisBoundary>();
            foreach (var levelGroup in source.GroupBy(x => Math.Round((horizontal ? x.Y1 : x.X1) / tolerance)))
            {
                var boundary = new AxisBoundary { Coord = levelGroup.Average(x => horizontal ? x.Y1 : x.X1) };
                foreach (var segment in levelGroup)
                    boundary.Intervals.Add(Tuple.Create(horizontal ? segment.X1 : segment.Y1, horizontal ? segment.X2 : segment.Y2));
                var min = boundary.Intervals.Min(x => x.Item1); var max = boundary.Intervals.Max(x => x.Item2);
                if (max - min >= minSpan) result.Add(boundary);
            }
            return result.OrderBy(x => x.Coord).ToList();
        }

        private static double CoveredLength(AxisBoundary boundary, double start, double end, double tolerance)
        {
            var intervals = boundary.Intervals.Select(x => Tuple.Create(Math.Max(start, x.Item1), Math.Min(end, x.Item2))).Where(x => x.Item2 > x.Item1).OrderBy(x=>x.Item1).ToList();
            if (intervals.Count == 0) return 0;
            double total = 0, a = intervals[0].Item1, b = intervals[0].Item2;
            for (int i = 1; i < intervals.Count; i++)
            {
                if (intervals[i].Item1 <= b + tolerance) b = Math.Max(b, intervals[i].Item2);
                else { total += b - a; a = intervals[i].Item1; b = intervals[i].Item2; }
            }
            return total + b - a;
        }

        /// <summary>
        /// Midpoint of the extents in X and Y; Z is always set to zero, so Z differences never
        /// affect distances measured from it.
        /// </summary>
        private static AG.Point3d Center(ADB.Extents3d bounds)
        {
            return new AG.Point3d((bounds.MinPoint.X + bounds.MaxPoint.X) * .5,
                (bounds.MinPoint.Y + bounds.MaxPoint.Y) * .5, 0);
        }

        /// <summary>
        /// Converts extents to millimetres and appends a Box unless the shape is too small, too
        /// square or too elongated. Example: 420x297 mm has aspect 1.414 and passes, while 500x480
        /// mm has 1.04 and is dropped.
        /// </summary>
        private static void AddGeometricBox(ScanItem item, ADB.Extents3d ext, string layer,
            FrameSource source, string name, FrameDetectOptions opt, double mmPerUnit,
            IList<Marker> markers, List<Box> sink, bool directTitle = false)
        {
            var width = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X) * mmPerUnit;
            var height = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y) * mmPerUnit;
            var short1 = Math.Min(width, height); var long1 = Math.Max(width, height);
            if (short1 < 1.0 || long1 / short1 < 1.12 || long1 / short1 > opt.MaxAspectRatio) return;
            // A title text/block is an internal annotation. Do not expand it to
            // unrelated model-level markers in the same layout space.
            bool hasTitle = directTitle || MarkerMaskInside(
                item, ext, markers, item.Depth > 0 || item.Ent is ADB.BlockReference) != 0;
            bool strongLayer = FrameGeometry.AnyWildcardMatch(layer, opt.FrameLayers);
            // Boxes on non-frame layers whose name contains the substring in this check are
            // dropped; a frame-layer match overrides it.
            if (!strongLayer && !string.IsNullOrWhiteSpace(layer) &&
                layer.IndexOf("水泥路", StringComparison.OrdinalIgnoreCase) >= 0)
                return;
            sink.Add(new Box
            {
                Item = item, Bounds = ext, WidthMm = width, HeightMm = height,
                Layer = layer ?? "", Source = source, Name = name,
                HasTitle = hasTitle, StrongLayer = strongLayer
            });
        }

        /// <summary>
        /// Containment with a margin of 2.5% of the shorter side on every edge. Example: for a
        /// 1000x700 box the margin is 17.5, so a point at x = -10 still counts as inside.
        /// </summary>
        private static bool Contains(ADB.Extents3d bounds, AG.Point3d point)
        {
            var tol = Math.Min(bounds.MaxPoint.X - bounds.MinPoint.X,
                bounds.MaxPoint.Y - bounds.MinPoint.Y) * .025;
            return point.X >= bounds.MinPoint.X - tol && point.X <= bounds.MaxPoint.X + tol &&
                   point.Y >= bounds.MinPoint.Y - tol && point.Y <= bounds.MaxPoint.Y + tol;
        }

        /// <summary>
        /// Returns the OR of kind bits from all markers in the same layout and space whose point
        /// lies inside the bounds; with requireSameRoot, markers from other top-level roots are
        /// ignored.
        /// </summary>
        private static int MarkerMaskInside(ScanItem item, ADB.Extents3d bounds,
            IList<Marker> markers, bool requireSameRoot)
        {
            var mask = 0;
            foreach (var marker in markers)
            {
                if (marker.LayoutId != item.LayoutId ||
                    !string.Equals(marker.SpaceName ?? string.Empty,
                        item.SpaceName ?? string.Empty, StringComparison.Ordinal) ||
                    (requireSameRoot && marker.TopId != item.TopId) ||
                    !Contains(bounds, marker.Point)) continue;
                mask |= marker.KindMask;
            }
            return mask;
        }

        /// <summary>
        /// Picks the largest box with a short side of at least 20 mm as the sheet when no other box
        /// has evidence. Example: areas of 700000 and 600000 are ambiguous because 700000 is below
        /// 1.25 times 600000, so a concentric inner border must confirm.
        /// </summary>
        private static Box FindDominantOuterBox(IList<ScanItem> items, IList<Box> boxes)
        {
            var ordered = boxes
                .Where(x => Math.Min(x.WidthMm, x.HeightMm) >= 20)
                .OrderByDescending(x => x.WidthMm * x.HeightMm)
                .ToList();
            if (ordered.Count == 0) return null;
            var outer = ordered[0]; var area = outer.WidthMm * outer.HeightMm;
            var second = ordered.Count > 1 ? ordered[1].WidthMm * ordered[1].HeightMm : 0;
            var coverage = ContentCoverageRatio(items, outer);
            if (second > 0 && area < second * 1.25)
            {
                // Two similarly sized largest boxes are ambiguous; the outer one
                // is accepted only when a concentric closed inner border confirms
                // a double-line sheet frame.
                var inner = FindConcentricDoubleLineOuter(ordered, outer, coverage);
                if (inner == null) return null;
                FrameDetector.Trace.Add(
                    $"同心双线外框兜底 外框={Math.Round(outer.WidthMm)}x{Math.Round(outer.HeightMm)}mm，" +
                    $"内框={Math.Round(inner.WidthMm)}x{Math.Round(inner.HeightMm)}mm，" +
                    $"内容覆盖={Math.Round(coverage * 100)}%");
                // The returned box is the same object stored in boxes; setting HasTitle also
                // changes that shared entry.
                outer.HasTitle = true;
                return outer;
            }
            // An unambiguous largest box still needs at least 60% of top-level item centres in its
            // space to fall inside it.
            if (coverage < .6) return null;
            outer.HasTitle = true;
            return outer;
        }

        /// <summary>
        /// Looks for a closed rectangular border inside a closed rectangular outer border and
        /// returns the first one the policy accepts. The list starts with the outer box, so Skip(1)
        /// leaves it out.
        /// </summary>
        private static Box FindConcentricDoubleLineOuter(IList<Box> plausible, Box outer, double contentCoverage)
        {
            if (!IsClosedPolylineRectangle(outer)) return null;
            var outerArea = outer.WidthMm * outer.HeightMm;
            var outerShort = Math.Min(outer.WidthMm, outer.HeightMm);
            if (outerArea <= 0 || outerShort <= 0) return null;
            foreach (var inner in plausible.Skip(1))
            {
                if (!IsClosedPolylineRectangle(inner)) continue;
                var sameSpace = inner.Item.LayoutId == outer.Item.LayoutId &&
                    string.Equals(inner.Item.SpaceName ?? string.Empty,
                        outer.Item.SpaceName ?? string.Empty, StringComparison.Ordinal);
                // Insets are measured in drawing units from each outer edge; a negative inset
                // means the inner box pokes out on that side.
                var left = inner.Bounds.MinPoint.X - outer.Bounds.MinPoint.X;
                var right = outer.Bounds.MaxPoint.X - inner.Bounds.MaxPoint.X;
                var bottom = inner.Bounds.MinPoint.Y - outer.Bounds.MinPoint.Y;
                var top = outer.Bounds.MaxPoint.Y - inner.Bounds.MaxPoint.Y;
                var contains = left >= -1e-6 && right >= -1e-6 &&
                    bottom >= -1e-6 && top >= -1e-6;
                var innerArea = inner.WidthMm * inner.HeightMm;
                var innerRatio = innerArea / outerArea;
                var centerOffset = Center(outer.Bounds).DistanceTo(Center(inner.Bounds));
                var centerOffsetRatio = centerOffset / outerShort;
                var horizontalInsetSum = Math.Max(left + right, 1e-9);
                var verticalInsetSum = Math.Max(bottom + top, 1e-9);
                // The larger of the two left-right and bottom-top imbalances. Example: insets of
                // 10 on the left and 30 on the right give 20 / 40 = 0.5.
                var oppositeInsetImbalance = Math.Max(
                    Math.Abs(left - right) / horizontalInsetSum,
                    Math.Abs(bottom - top) / verticalInsetSum);
                if (!FrameRefinementPolicy.ShouldAcceptConcentricDoubleLineOuter(
                    new FrameRefinementPolicy.ConcentricDoubleLineOuterFacts
                    {
                        SameSpace = sameSpace,
                        BothClosedRectangles = true,
                        OuterContainsInner = contains,
                        InnerOuterAreaRatio = innerRatio,
                        CenterOffsetRatio = centerOffsetRatio,
                        OppositeInsetImbalanceRatio = oppositeInsetImbalance,
                        OuterShortEdgeMm = outerShort,
                        ContentCoverageRatio = contentCoverage
                    })) continue;
                return inner;
            }
            return null;
        }

        /// <summary>
        /// Only the source entity counts: a lightweight polyline must be closed and rectangle-like,
        /// a legacy polyline only closed; line boxes, blocks and other sources return false.
        /// </summary>
        private static bool IsClosedPolylineRectangle(Box box)
        {
            if (box == null) return false;
            if (box.Item.Ent is ADB.Polyline polyline)
                return polyline.Closed && FrameGeometry.IsRectangleLike(polyline);
            if (box.Item.Ent is ADB.Polyline2d polyline2d)
                return polyline2d.Closed;
            return false;
        }

        /// <summary>
        /// Fraction of top-level items in the outer box's space whose extent centre falls inside
        /// it, using Contains with its margin. Fewer than ten measurable items yield zero, which
        /// the 0.6 threshold then rejects.
        /// </summary>
        private static double ContentCoverageRatio(IList<ScanItem> items, Box outer)
        {
            int inside = 0, total = 0;
            foreach (var item in items)
            {
                if (item.Depth != 0 || item.LayoutId != outer.Item.LayoutId ||
                    !string.Equals(item.SpaceName ?? string.Empty, outer.Item.SpaceName ?? string.Empty, StringComparison.Ordinal)) continue;
                try
                {
                    if (!FrameGeometry.TryGetExtents(item.Ent, out ADB.Extents3d ext)) continue;
                    if (!item.IsIdentity) ext.TransformBy(item.Xform);
                    total++;
                    var c = new AG.Point3d((ext.MinPoint.X + ext.MaxPoint.X) * .5, (ext.MinPoint.Y + ext.MaxPoint.Y) * .5, 0);
                    if (Contains(outer.Bounds, c)) inside++;
                }
                catch { }
            }
            return total < 10 ? 0 : (double)inside / total;
        }

        /// <summary>
        /// A title marker: text location in scan coordinates, the top-level root it came from, and
        /// the kind bits from TitleMarkerKind.
        /// </summary>
        private sealed class Marker
        {
            public ADB.ObjectId LayoutId, TopId;
            public string SpaceName;
            public AG.Point3d Point;
            public int KindMask;
        }

        /// <summary>
        /// A candidate rectangle; Bounds are in drawing units and the sizes in millimetres.
        /// HasTitle and HasInsetSheetBorder can be changed after creation by Detect and
        /// FindDominantOuterBox.
        /// </summary>
        private sealed class Box
        {
            public ScanItem Item;
            public ADB.Extents3d Bounds;
            public double WidthMm, HeightMm; public string Layer;
            public FrameSource Source; public string Name;
            public bool HasTitle, StrongLayer, HasInsetSheetBorder;
        }

        /// <summary>
        /// An axis-aligned segment stored with ordered coordinates, so X1 &lt;= X2 and Y1 &lt;= Y2;
        /// Length is measured along the axis named by Horizontal.
        /// </summary>
        private sealed class Seg
        {
            public ScanItem Item;
            public double X1, X2, Y1, Y2;
            public bool Horizontal;
            public string Layer;
            public double Length { get { return Horizontal ? X2 - X1 : Y2 - Y1; } }
        }

        private sealed class AxisBoundary
        {
            public double Coord;
            public readonly List<Tuple<double,double>> Intervals = new List<Tuple<double,double>>();
        }
    }
}
