/*
 * Filters and orders frame candidates found in drawing spaces before batch printing.
 * RestoreAuthoritativeBlockSheets reconciles detected frames with authoritative block-sheet
 * candidates: it removes duplicates, repeated accessory blocks and blocks nested inside other
 * frames, then rebuilds the list so each sheet appears once.
 * DropTinyGeometryWhenAuthoritativeBlocksExist and DropEmpty remove small or contentless
 * candidates, and SortForPrinting orders the survivors by space and then by visual rows or
 * columns. The static Trace list is shared by every call, and each filter appends a count line to
 * it whenever it drops something. The remaining members are bounding-box helpers: space matching,
 * overlap ratios and containment tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AcadDb = Autodesk.AutoCAD.DatabaseServices;
using AcadGeometry = Autodesk.AutoCAD.Geometry;

namespace CadBatchPrint.Core.Frames
{
    internal static partial class FrameDetector
    {
        /// <summary>
        /// Static and process-wide. The filters append a message with a count each time they drop
        /// candidates, and nothing in these methods clears it, so entries accumulate across calls.
        /// </summary>
        public static readonly List<string> Trace = new List<string>();
        /// <summary>
        /// Shared static list of warning messages, kept alongside Trace.
        /// </summary>
        public static readonly List<string> Warnings = new List<string>();

        /// <summary>
        /// Returns frames unchanged when there are no authoritative candidates. Otherwise it
        /// deduplicates the blocks, discards chrome and accessory blocks, removes blocks nested in
        /// other frames, and then rebuilds the list. Kept frames stay in their original order and
        /// the surviving blocks are appended after them.
        /// </summary>
        private static List<FrameCandidate> RestoreAuthoritativeBlockSheets(List<FrameCandidate> frames,
            List<FrameCandidate> authoritative, FrameDetectOptions opt)
        {
            // Null or empty input returns the same list instance, not a copy.
            if (authoritative == null || authoritative.Count == 0) return frames;

            // Several authoritative entries can describe the same block sheet.
            // Keep one representative per layout, space, source and bounds.
            var blocks = authoritative.Where(IsAuthoritativeBlockSheetCandidate)
                .GroupBy(f => f.LayoutId.Handle.Value + "|" + f.SpaceName + "|" + f.SourceId.Handle.Value + "|"
                    + Math.Round(f.Bounds.MinPoint.X, 2) + "|" + Math.Round(f.Bounds.MinPoint.Y, 2) + "|"
                    + Math.Round(f.Bounds.MaxPoint.X, 2) + "|" + Math.Round(f.Bounds.MaxPoint.Y, 2))
                .Select(g => g.OrderByDescending(x => x.Confidence).ThenByDescending(x => BArea(x)).First())
                .ToList();

            // Grouping merges entries whose rounded bounds match; for example, a min X of 10.004
            // and one of 10.001 both round to 10.0. Each group keeps its highest-confidence
            // member, with ties broken by larger area.
            blocks = blocks.Where(a =>
            {
                // Name and layer are uppercased invariantly so the text tests see one casing.
                string aText = (a.Name + " " + a.Layer).ToUpperInvariant();
                // Only opaque anonymous names lacking both strong text and embedded evidence are
                // examined further; every other block passes at once.
                bool propertyNameChrome = IsOpaqueAnonymousName(a.Name)
                    && !IsStrongFrameText(aText) && !a.HasEmbeddedSheetEvidence;
                if (!propertyNameChrome) return true;
                // An opaque anonymous block without strong frame text or
                // embedded sheet evidence that overlaps a dominant non-block
                // frame of the same sheet is border art, not an authoritative sheet.
                return !frames.Any(f => f.Source != FrameSource.PaperBlock
                    && IsDominantFrameEvidence(f) && SameSheetOrStrongOverlap(a, f));
            }).ToList();

            // Built from all authoritative candidates, not the deduplicated list. Using the longer
            // and shorter side makes orientation irrelevant, so a 420×297 block and a 297×420
            // block share a key. Only groups with three or more members are kept.
            var repeatedInteriorBlocks = new HashSet<FrameCandidate>(
                authoritative.Where(IsAuthoritativeBlockSheetCandidate)
                    .GroupBy(f => f.Name + "|" + FrameLayerIdentity(f) + "|"
                        + Math.Round(Math.Max(Bw(f), Bh(f)), 1) + "|" + Math.Round(Math.Min(Bw(f), Bh(f)), 1))
                    .Where(g => g.Count() >= 3).SelectMany(g => g));

            // A block repeated at least three times with identical name, layer
            // and size, sitting as a small child inside standard-size frames
            // with embedded sheet evidence, is an accessory rather than a sheet.
            var repeatedEmbeddedAccessories = new HashSet<FrameCandidate>();
            // The same key is used again, so each group here is exactly one of the repeated groups
            // found above.
            foreach (var group in repeatedInteriorBlocks.GroupBy(f =>
                f.Name + "|" + FrameLayerIdentity(f) + "|"
                + Math.Round(Math.Max(Bw(f), Bh(f)), 1) + "|" + Math.Round(Math.Min(Bw(f), Bh(f)), 1)))
            {
                var variants = group.ToList();
                // Counts variants whose outer frame is standard-size, has embedded evidence, lies
                // in the same space, and is more than 12.5 times the variant's area (the 0.08
                // limit). With three variants, all three must be contained (9 >= 9); with four,
                // three are enough (12 >= 12).
                int contained = variants.Count(a => frames.Any(outer =>
                {
                    double outerArea = BArea(outer), innerArea = BArea(a);
                    if (outer.Source != FrameSource.StandardSize || !outer.HasEmbeddedSheetEvidence
                        || !SameSpace(a, outer) || outerArea <= 0d || innerArea <= 0d || innerArea >= outerArea * 0.08) return false;
                    // Tolerance scales with the outer frame's short side; for a 420×297 frame and
                    // a ratio of 0.01 it is 2.97 units.
                    double tol = Math.Min(Bw(outer), Bh(outer)) * opt.NestedContainTolRatio;
                    return ContainsBox(outer.Bounds, a.Bounds, tol) || OverlapAreaRatio(a, outer) >= 0.85;
                }));
                // Require at least three quarters of the variants to be
                // contained in such a standard-size outer frame.
                if (contained * 4 >= variants.Count * 3)
                    foreach (var a in variants) repeatedEmbeddedAccessories.Add(a);
            }
            if (repeatedEmbeddedAccessories.Count > 0)
            {
                // Accessory candidates are also removed from frames, so they cannot survive as
                // standalone sheets. All later steps in this method use the filtered list.
                frames = frames.Where(f => !repeatedEmbeddedAccessories.Contains(f)).ToList();
                Trace.Add($"重复强外框内图签块过滤={repeatedEmbeddedAccessories.Count}");
            }

            // Runs against the already filtered frames. A block is dropped when it is an accessory
            // or when it qualifies as a child of any frame.
            blocks = blocks.Where(a => !repeatedEmbeddedAccessories.Contains(a) && !frames.Any(outer =>
            {
                if (!SameSpace(a, outer)) return false;
                double outerArea = BArea(outer), innerArea = BArea(a);
                // A zero or negative area on either side never disqualifies the block.
                if (outerArea <= 0d || innerArea <= 0d) return false;
                // A block well inside a title-backed outer frame, or a repeated
                // small block inside a standard-size frame, is a child of that
                // frame and not a sheet of its own.
                bool container = outer.HasTitleBackedOuterEvidence && innerArea < outerArea * 0.5;
                // This route applies only to blocks from the repeated groups, and uses the same 8%
                // area limit as the accessory count.
                bool standardWrapped = repeatedInteriorBlocks.Contains(a)
                    && outer.Source == FrameSource.StandardSize && outer.HasEmbeddedSheetEvidence
                    && innerArea < outerArea * 0.08;
                if (!container && !standardWrapped) return false;
                double tol = Math.Min(Bw(outer), Bh(outer)) * opt.NestedContainTolRatio;
                return ContainsBox(outer.Bounds, a.Bounds, tol)
                    || OverlapAreaRatio(a, outer) >= 0.85;
            })).ToList();

            // If every block was discarded, the frames are returned, possibly already reduced by
            // the accessory removal.
            if (blocks.Count == 0) return frames;

            var restored = new List<FrameCandidate>();
            // Rebuilds the list in the input order, skipping every candidate that one of the
            // remaining blocks will represent.
            foreach (var f in frames)
            {
                // A block frame already represented by an authoritative block
                // is appended again below.
                if (f.Source == FrameSource.PaperBlock && blocks.Any(a => SameSourceOrSameSheet(a, f))) continue;

                string fText = (f.Name + " " + f.Layer).ToUpperInvariant();
                bool weak = IsWeakGeometryCandidate(f, opt) || IsTitleOrPubTitleCandidate(fText);
                // Uses the symmetric sheet test, so a non-block frame of any size that shares a
                // sheet with a kept block is matched.
                bool sameSheet = blocks.Any(a => SameSheetOrStrongOverlap(a, f));

                // A non-block candidate describing the same sheet as an
                // authoritative block cannot coexist with that block.
                if (f.Source != FrameSource.PaperBlock && sameSheet && weak) continue;
                if (f.Source != FrameSource.PaperBlock && sameSheet) continue;

                // Survivors are PaperBlock frames not matched by any kept block, plus non-block
                // frames that share no sheet with one.
                restored.Add(f);
            }

            // Append the authoritative blocks not yet represented, bottom-up
            // and then left to right.
            foreach (var a in blocks.OrderBy(x => x.Bounds.MinPoint.Y).ThenBy(x => x.Bounds.MinPoint.X))
                if (!restored.Any(r => SameSourceOrSameSheet(a, r))) restored.Add(a);
            // The result holds each kept block at most once, because a block already matched by a
            // restored entry is not added again.
            return restored;
        }

        /// <summary>
        /// False when either candidate is null. A null SpaceName compares as empty, so null and ""
        /// count as the same space.
        /// </summary>
        private static bool SameSpace(FrameCandidate a, FrameCandidate b)
        {
            return a != null && b != null
                && a.LayoutId == b.LayoutId
                && (a.SpaceName ?? "") == (b.SpaceName ?? "");
        }

        /// <summary>
        /// Matches on a shared non-null source id with any positive overlap. ObjectId.Null is
        /// excluded so that two sourceless candidates do not match by id alone; otherwise the
        /// geometric sheet test decides.
        /// </summary>
        private static bool SameSourceOrSameSheet(FrameCandidate a, FrameCandidate b)
        {
            if (!SameSpace(a, b)) return false;
            if (a.SourceId == b.SourceId && a.SourceId != ObjectId.Null
                && OverlapAreaRatio(a, b) > 0d) return true;
            return SameSheetOrStrongOverlap(a, b);
        }

        /// <summary>
        /// Symmetric test: two candidates match when their centers nearly coincide and their areas
        /// are similar, or when either overlap ratio reaches 0.8. For example, 400×280 and 420×297
        /// boxes with centers 5 units apart give a tolerance of 280 × 0.08 = 22.4 and an area ratio
        /// of 112000 / 124740 ≈ 0.90, so they match.
        /// </summary>
        private static bool SameSheetOrStrongOverlap(FrameCandidate a, FrameCandidate b)
        {
            if (!SameSpace(a, b)) return false;
            double za = BArea(a), zb = BArea(b);
            if (za <= 0d || zb <= 0d) return false;
            var ca = new AcadGeometry.Point2d((a.Bounds.MinPoint.X + a.Bounds.MaxPoint.X) * 0.5,
                (a.Bounds.MinPoint.Y + a.Bounds.MaxPoint.Y) * 0.5);
            var cb = new AcadGeometry.Point2d((b.Bounds.MinPoint.X + b.Bounds.MaxPoint.X) * 0.5,
                (b.Bounds.MinPoint.Y + b.Bounds.MaxPoint.Y) * 0.5);
            // The tolerance comes from the smallest side of either box, so a thin candidate
            // tightens the center test for both.
            double tol = Math.Min(Math.Min(Bw(a), Bh(a)), Math.Min(Bw(b), Bh(b))) * 0.08;
            bool centerSame = Math.Abs(ca.X - cb.X) <= tol && Math.Abs(ca.Y - cb.Y) <= tol;
            double areaRatio = Math.Min(za, zb) / Math.Max(za, zb);
            if (centerSame && areaRatio >= 0.55) return true;
            // Overlap is checked in both argument orders so the result does not depend on which
            // candidate is passed first.
            double overlapA = OverlapAreaRatio(a, b);
            double overlapB = OverlapAreaRatio(b, a);
            return overlapA >= 0.8 || overlapB >= 0.8;
        }

        /// <summary>
        /// Works per layout handle and space name; concatenating a null SpaceName yields an empty
        /// key part. Spaces without an authoritative block with positive area pass through
        /// unchanged, and fewer than two frames are returned as is.
        /// </summary>
        private static List<FrameCandidate> DropTinyGeometryWhenAuthoritativeBlocksExist(
            List<FrameCandidate> frames, FrameDetectOptions opt)
        {
            if (frames.Count < 2) return frames;
            // Small geometry that overlaps an authoritative block sheet in the
            // same space is an artifact of that sheet, not an independent one.
            var result = new List<FrameCandidate>();
            int dropped = 0;
            foreach (var g in frames.GroupBy(f => f.LayoutId.Handle.Value + "|" + f.SpaceName))
            {
                var items = g.ToList();
                var blocks = items.Where(f => f.Source == FrameSource.PaperBlock
                    && IsAuthoritativeBlockSheetCandidate(f) && BArea(f) > 0d).ToList();
                if (blocks.Count == 0) { result.AddRange(items); continue; }
                foreach (var f in items)
                {
                    // Block, layout and whole-layout candidates are never dropped here.
                    if (f.Source == FrameSource.PaperBlock || f.PlotWholeLayout || f.Source == FrameSource.Layout)
                    { result.Add(f); continue; }
                    double area = BArea(f);
                    // A candidate is dropped only when its area is under 22% of a block's area and
                    // it passes the sheet test with that block. For a 420×297 block the limit is
                    // 27442.8 square units.
                    bool inside = area > 0d && blocks.Any(b => area < BArea(b) * 0.22 && SameSheetOrStrongOverlap(b, f));
                    if (inside) { dropped++; continue; }
                    result.Add(f);
                }
            }
            if (dropped > 0) Trace.Add($"强块存在时删除小几何候选={dropped}");
            return result;
        }

        /// <summary>
        /// Keeps a frame only if enough evidence items lie inside it. Dropped candidates are
        /// mutated with IsEmpty set to true before being filtered out.
        /// </summary>
        private static List<FrameCandidate> DropEmpty(List<FrameCandidate> frames, List<FrameContentEvidence> evidence, FrameDetectOptions opt)
        {
            var dropped = 0;
            var result = frames.Where(f =>
            {
                double frameArea = BArea(f), frameShort = Math.Min(Bw(f), Bh(f));
                int count = evidence.Count(item =>
                {
                    // Evidence must come from the same layout and the same space, compared
                    // ordinally with null treated as empty.
                    if (item.LayoutId != f.LayoutId || !string.Equals(item.SpaceName ?? "", f.SpaceName ?? "", StringComparison.Ordinal)) return false;
                    // A depth-0 item whose TopId is the frame's own source is the frame entity
                    // itself and is not counted.
                    if (item.Depth == 0 && item.TopId == f.SourceId && f.SourceId != ObjectId.Null) return false;
                    // Content counts when its center lies inside the frame.
                    if (!Contains(f.Bounds, item.Center)) return false;
                    double iw = item.Bounds.MaxPoint.X - item.Bounds.MinPoint.X;
                    double ih = item.Bounds.MaxPoint.Y - item.Bounds.MinPoint.Y;
                    double area = Math.Abs(iw * ih);
                    // For a 420×297 frame, an item of at least 89812.8 square units whose center
                    // lies within 8.91 units of the frame center on each axis is skipped as the
                    // outline.
                    if (frameArea > 0d && area >= frameArea * 0.72)
                    {
                        // A large item concentric with the frame is its
                        // outline, not interior content.
                        double dx = Math.Abs(item.Center.X - f.Center.X), dy = Math.Abs(item.Center.Y - f.Center.Y);
                        if (dx <= frameShort * 0.03 && dy <= frameShort * 0.03) return false;
                    }
                    return true;
                });
                // Requires at least one item even when MinEntitiesInFrame is zero or negative.
                bool keep = count >= Math.Max(1, opt.MinEntitiesInFrame);
                if (!keep) { f.IsEmpty = true; dropped++; }
                return keep;
            }).ToList();
            if (dropped > 0) Trace.Add($"按空间递归排除空图框={dropped}");
            return result;
        }

        /// <summary>
        /// Edges count as inside; only X and Y of the box are compared.
        /// </summary>
        private static bool Contains(Extents3d box, Point2d p)
        {
            return p.X >= box.MinPoint.X && p.X <= box.MaxPoint.X && p.Y >= box.MinPoint.Y && p.Y <= box.MaxPoint.Y;
        }

        /// <summary>
        /// The tolerance widens the outer box on every side; a negative value would shrink it
        /// instead.
        /// </summary>
        private static bool ContainsBox(Extents3d outer, Extents3d inner, double tol)
        {
            return inner.MinPoint.X >= outer.MinPoint.X - tol
                && inner.MinPoint.Y >= outer.MinPoint.Y - tol
                && inner.MaxPoint.X <= outer.MaxPoint.X + tol
                && inner.MaxPoint.Y <= outer.MaxPoint.Y + tol;
        }

        /// <summary>
        /// The difference is relative to the smaller height; for heights of 297 and 310 it is 13 /
        /// 297 ≈ 0.044.
        /// </summary>
        private static bool HeightClose(FrameCandidate a, FrameCandidate b, double tolRatio)
        {
            double ah = Bh(a), bh = Bh(b);
            double min = Math.Min(ah, bh);
            if (min <= 0d) return false;
            return Math.Abs(ah - bh) / min <= tolRatio;
        }

        /// <summary>
        /// Divides by the smaller height, so a short frame lying fully within a tall frame's
        /// vertical span scores 1.
        /// </summary>
        private static double VerticalOverlapRatio(FrameCandidate a, FrameCandidate b)
        {
            double top = Math.Min(a.Bounds.MaxPoint.Y, b.Bounds.MaxPoint.Y);
            double bottom = Math.Max(a.Bounds.MinPoint.Y, b.Bounds.MinPoint.Y);
            double overlap = Math.Max(0d, top - bottom);
            double minH = Math.Min(Bh(a), Bh(b));
            return minH <= 0d ? 0d : overlap / minH;
        }

        /// <summary>
        /// Not symmetric: the overlap is measured against the width of the second argument only.
        /// </summary>
        private static double HorizontalOverlapRatio(FrameCandidate wide, FrameCandidate narrow)
        {
            double left = Math.Min(wide.Bounds.MaxPoint.X, narrow.Bounds.MaxPoint.X);
            double right = Math.Max(wide.Bounds.MinPoint.X, narrow.Bounds.MinPoint.X);
            double overlap = Math.Max(0d, left - right);
            double wNarrow = Bw(narrow);
            return wNarrow <= 0d ? 0d : overlap / wNarrow;
        }

        /// <summary>
        /// True when the left edges or the right edges align within the tolerance.
        /// </summary>
        private static bool SharesVerticalEdge(FrameCandidate a, FrameCandidate b, double tol)
        {
            return Math.Abs(a.Bounds.MinPoint.X - b.Bounds.MinPoint.X) <= tol
                || Math.Abs(a.Bounds.MaxPoint.X - b.Bounds.MaxPoint.X) <= tol;
        }

        public static List<FrameCandidate> SortForPrinting(List<FrameCandidate> frames, FrameDetectOptions opt, double mmPerUnit)
        {
            return Sort(frames, opt, mmPerUnit);
        }

        /// <summary>
        /// With a mmPerUnit of zero or less, the millimetre tolerance is used directly as drawing
        /// units. Groups ignore LayoutId, so frames from different layouts with the same space name
        /// are sorted together. Model space comes first and the other spaces follow by name. Any
        /// sort mode other than RowThenColumn uses the column order.
        /// </summary>
        private static List<FrameCandidate> Sort(List<FrameCandidate> frames, FrameDetectOptions opt, double mmPerUnit)
        {
            if (frames.Count == 0) return frames;
            // Row tolerance converted from millimetres to drawing units.
            double fixedTol = mmPerUnit > 0d ? opt.RowClusterTolMm / mmPerUnit : opt.RowClusterTolMm;
            var result = new List<FrameCandidate>(frames.Count);
            var spaces = frames.GroupBy(f => new { Order = SpaceOrder(f), Space = f.SpaceName ?? "" })
                .OrderBy(g => g.Key.Order).ThenBy(g => g.Key.Space);
            foreach (var g in spaces)
            {
                if (opt.SortMode == FrameSortMode.RowThenColumn)
                    result.AddRange(SortByVisualRows(g.ToList(), opt, fixedTol));
                else
                    result.AddRange(SortByVisualColumns(g.ToList(), opt, fixedTol));
            }
            return result;
        }

        /// <summary>
        /// Greedy clustering: frames are visited from the lowest top edge upward, and each joins
        /// the first row whose first member it matches. Comparing only with that first member keeps
        /// rows from chaining. Rows are emitted from the highest top edge down, and each row left
        /// to right.
        /// </summary>
        private static IEnumerable<FrameCandidate> SortByVisualRows(List<FrameCandidate> frames, FrameDetectOptions opt, double fixedTol)
        {
            var rows = new List<List<FrameCandidate>>();
            foreach (var f in frames.OrderBy(x => x.Bounds.MaxPoint.Y).ThenBy(x => x.Bounds.MinPoint.X))
            {
                var placed = false;
                foreach (var row in rows)
                {
                    if (AreInSameVisualRow(row[0], f, fixedTol)) { row.Add(f); placed = true; break; }
                }
                if (!placed) rows.Add(new List<FrameCandidate> { f });
            }
            foreach (var row in rows.OrderByDescending(r => r.Max(x => x.Bounds.MaxPoint.Y)))
                foreach (var f in row.OrderBy(x => x.Bounds.MinPoint.X)) yield return f;
        }

        private static bool AreInSameVisualRow(FrameCandidate a, FrameCandidate b, double fixedTol)
        {
            double minH = Math.Min(Bh(a), Bh(b));
            // A zero-height frame never shares a row, so it ends up in a row of its own.
            if (minH <= 0d) return false;
            // The tolerance is the larger of the fixed value and 10% of the smaller height. For
            // heights of 297 and 210 with a fixed value of 5, it is 21, so tops at 300 and 315 are
            // in the same row.
            double adaptiveTol = Math.Max(fixedTol, minH * 0.1);
            if (Math.Abs(a.Bounds.MaxPoint.Y - b.Bounds.MaxPoint.Y) <= adaptiveTol) return true;
            return VerticalOverlapRatio(a, b) >= 0.8;
        }

        /// <summary>
        /// Mirrors the row sort: frames are visited left to right, with ties taken top first, and
        /// each joins the first matching column. Columns are emitted by their leftmost edge, and
        /// each column from top to bottom.
        /// </summary>
        private static IEnumerable<FrameCandidate> SortByVisualColumns(List<FrameCandidate> frames, FrameDetectOptions opt, double fixedTol)
        {
            var cols = new List<List<FrameCandidate>>();
            foreach (var f in frames.OrderBy(x => x.Bounds.MinPoint.X).ThenByDescending(x => x.Bounds.MaxPoint.Y))
            {
                var placed = false;
                foreach (var col in cols)
                {
                    if (AreInSameVisualColumn(col[0], f, fixedTol)) { col.Add(f); placed = true; break; }
                }
                if (!placed) cols.Add(new List<FrameCandidate> { f });
            }
            foreach (var col in cols.OrderBy(c => c.Min(x => x.Bounds.MinPoint.X)))
                foreach (var f in col.OrderByDescending(x => x.Bounds.MaxPoint.Y)) yield return f;
        }

        private static bool AreInSameVisualColumn(FrameCandidate a, FrameCandidate b, double fixedTol)
        {
            double minW = Math.Min(Bw(a), Bw(b));
            if (minW <= 0d) return false;
            // Uses the same rule as rows: the larger of the fixed tolerance and 10% of the smaller
            // width.
            double adaptiveTol = Math.Max(fixedTol, minW * 0.1);
            if (Math.Abs(a.Bounds.MinPoint.X - b.Bounds.MinPoint.X) <= adaptiveTol) return true;
            return HorizontalOverlapRatioEither(a, b) >= 0.8;
        }

        /// <summary>
        /// Symmetric counterpart of HorizontalOverlapRatio, dividing by the smaller width of the
        /// two.
        /// </summary>
        private static double HorizontalOverlapRatioEither(FrameCandidate a, FrameCandidate b)
        {
            double left = Math.Min(a.Bounds.MaxPoint.X, b.Bounds.MaxPoint.X);
            double right = Math.Max(a.Bounds.MinPoint.X, b.Bounds.MinPoint.X);
            double overlap = Math.Max(0d, left - right);
            double minW = Math.Min(Bw(a), Bw(b));
            return minW <= 0d ? 0d : overlap / minW;
        }

        private static int SpaceOrder(FrameCandidate f)
        {
            // Only a case-insensitive "Model" gets 0; every other name, including null, gets 1.
            return string.Equals(f.SpaceName, "Model", StringComparison.OrdinalIgnoreCase) ? 0 : 1;
        }

        /// <summary>
        /// Plain mutable holder pairing an extents box with a layout id, space name and block name;
        /// it has no behavior of its own.
        /// </summary>
        private sealed class EmbeddedPaperEvidence
        {
            public AcadDb.Extents3d Bounds;
            public AcadDb.ObjectId LayoutId;
            public string SpaceName;
            public string BlockName;
        }

        /// <summary>
        /// Counters and collections with no logic of their own; code holding an instance updates
        /// them directly. The collection fields are readonly references, but their contents can
        /// change.
        /// </summary>
        private sealed class NestedScanBudget
        {
            public int TotalNested;
            public bool TotalLimitHit;
            public int UnreadableBlockCount;
            public int InvalidExtentEvidenceVisits;

            public readonly Dictionary<AcadDb.ObjectId, List<AcadDb.Extents3d>> InvalidExtentFrameChildren =
                new Dictionary<AcadDb.ObjectId, List<AcadDb.Extents3d>>();

            public readonly HashSet<string> SpaceLimitKeys = new HashSet<string>();
            public readonly HashSet<long> RootLimitIds = new HashSet<long>();
        }
    }
}
