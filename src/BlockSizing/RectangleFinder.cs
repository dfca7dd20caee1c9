/*
 * Finds rectangular sheet borders in drawing geometry. Lines, and open right-angled polylines with
 * three vertices, are taken from each block occurrence and split into near-horizontal and
 * near-vertical edges. The edges are grouped by layout and owner, and top/bottom pairs are matched
 * with left and right edges to form candidate frames. Each frame is measured in millimetres
 * through unitScale, matched to a sheet size, filtered, deduplicated and added to results. Two
 * later passes mark repeated nested frames and double borders as ready, and frozen entries that
 * were not made ready are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcadPlotTools;
using Analysis;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;

namespace BlockSizing
{
    /// <summary>
    /// A sheet rule that builds SheetInfo frames from straight edges rather than from block
    /// definitions.
    /// </summary>
    internal sealed class RectangleFinder : IDrawingSheetRule
    {
        public EntityKind Kind => EntityKind.Sheet;

        /// <summary>
        /// occurrences are read with their transforms applied, and results is appended to and then
        /// pruned in place, so entries passed in by the caller also go through the merge passes.
        /// </summary>
        public void Apply(Transaction transaction,
            IList<BlockOccurrence> occurrences,
            SizingOptions options, double unitScale,
            List<SheetInfo> results)
        {
            // Option values are in millimetres, so dividing by unitScale gives drawing units;
            // edges may be as short as 70% of the minimum sheet side.
            double minLength = Math.Max(1e-6, options.MinSideLength / unitScale * 0.7);
            double tolerance = Math.Max(1e-6, options.ViewportPadding / unitScale);
            // The angle tolerance is in degrees and never below 1; at 1 degree, maxSine is about
            // 0.0175, so a 100-unit segment with a rise of 1.5 still counts as horizontal.
            double maxSine = Math.Sin(Math.Max(1.0, options.DefaultMargin) * Math.PI / 180.0);
            var horizontals = new List<EdgeSegment>();
            var verticals = new List<EdgeSegment>();

            foreach (BlockOccurrence occurrence in occurrences)
            {
                try
                {
                    // GetSegments is lazy, so a failure while reading geometry surfaces inside
                    // this loop and the catch skips the rest of that occurrence.
                    foreach (var segment in GetSegments(occurrence, options))
                    {
                        Point3d start = segment[0];
                        Point3d end = segment[1];
                        double dx = end.X - start.X;
                        double dy = end.Y - start.Y;
                        double length = Math.Sqrt(dx * dx + dy * dy);
                        if (length < minLength) continue;

                        // An edge is included when its layer matches the extended paper name
                        // patterns; this later decides the frame's title and whether small frames
                        // survive.
                        bool included = ScaleResolver.AnyPatternMatches(occurrence.Entity.Layer, options.ExtendedPaperNames);
                        bool flagged = false;
                        var edge = new EdgeSegment
                        {
                            MinX = Math.Min(start.X, end.X),
                            MaxX = Math.Max(start.X, end.X),
                            MinY = Math.Min(start.Y, end.Y),
                            MaxY = Math.Max(start.Y, end.Y),
                            Layer = occurrence.Entity.Layer,
                            BlockId = occurrence.BlockId,
                            ObjectId = occurrence.Entity.ObjectId,
                            IsPolyline = occurrence.Entity is Polyline,
                            OwnerId = occurrence.EntityId,
                            OwnerTag = occurrence.LayoutName,
                            IsIncludedLayer = included,
                            IsFlagged = flagged
                        };
                        // A near-horizontal edge is flattened to its mean Y and a near-vertical
                        // edge to its mean X, so the later code can read MinY or MinX as the
                        // line's position; diagonal edges are dropped.
                        if (Math.Abs(dy) / length <= maxSine) { edge.MaxY = edge.MinY = (start.Y + end.Y) * 0.5; horizontals.Add(edge); }
                        else if (Math.Abs(dx) / length <= maxSine) { edge.MaxX = edge.MinX = (start.X + end.X) * 0.5; verticals.Add(edge); }
                    }
                }
                catch
                {
                    // Skip entities whose geometry cannot be read.
                }
            }

            // Edges are grouped by layout name plus owner handle, and frames are only formed from
            // edges within one group.
            var groupKeys = horizontals.Select(v => v.OwnerTag + LazyStrings.LookupString959() + v.OwnerId.Handle.Value.ToString())
                .Concat(verticals.Select(v => v.OwnerTag + LazyStrings.LookupString959() + v.OwnerId.Handle.Value.ToString()))
                .Distinct();
            var seen = new HashSet<string>();

            foreach (string groupKey in groupKeys)
            {
                var horizontal = horizontals.Where(v => v.OwnerTag + LazyStrings.LookupString959() + v.OwnerId.Handle.Value.ToString() == groupKey).ToList();
                var vertical = verticals.Where(v => v.OwnerTag + LazyStrings.LookupString959() + v.OwnerId.Handle.Value.ToString() == groupKey).ToList();
                // A rectangle needs at least two horizontal and two vertical edges.
                if (horizontal.Count < 2 || vertical.Count < 2) continue;

                // The non-polyline lists are kept apart so the wellDefined check can tell whether
                // a frame can be made from plain lines alone.
                var plainHorizontal = LimitEdges(horizontal.Where(v => !v.IsPolyline).ToList(), options.RegenTimeout);
                var plainVertical = LimitEdges(vertical.Where(v => !v.IsPolyline).ToList(), options.RegenTimeout);
                // Maps each plain horizontal edge to its position in the limited order; this
                // position feeds the pair rank computed below.
                var edgeIndexes = plainHorizontal.Select((edge, index) => new { edge, index }).ToDictionary(item => item.edge, item => item.index);
                // Candidates include polyline legs and are capped to RegenTimeout edges by
                // LimitEdges; its order decides which pairs are tried before the budget runs out.
                var candidates = LimitEdges(horizontal, options.RegenTimeout);
                // Horizontal candidates are indexed by their X span and verticals by X and bottom
                // Y, so each lookup only sees edges near the queried coordinates.
                var horizontalIndex = new GridIndex<int>(tolerance * 2.5);
                var verticalIndex = new GridIndex<EdgeSegment>(tolerance * 3.0);
                for (int index = 0; index < candidates.Count; index++) horizontalIndex.Add(candidates[index].MinX, candidates[index].MaxX, index);
                foreach (var line in vertical) verticalIndex.Add(line.MinX, line.MinY, line);

                int candidateCount = 0;
                for (int topIndex = 0; topIndex < candidates.Count; topIndex++)
                {
                    foreach (int bottomIndex in horizontalIndex.Query(candidates[topIndex].MinX, candidates[topIndex].MaxX))
                    {
                        // Skipping bottomIndex <= topIndex visits each unordered pair once and
                        // never pairs an edge with itself.
                        if (bottomIndex <= topIndex) continue;
                        // Every pair tried counts against MaxEntities; once it is exceeded, the
                        // inner loop stops here and the outer loop stops after it.
                        if (++candidateCount > options.MaxEntities) break;
                        var top = candidates[topIndex];
                        var bottom = candidates[bottomIndex];
                        if (top.OwnerId != bottom.OwnerId || top.OwnerTag != bottom.OwnerTag) continue;
                        double y1 = Math.Min(top.MinY, bottom.MinY), y2 = Math.Max(top.MinY, bottom.MinY), hDrawing = y2 - y1;
                        // The two edges must be a minimum distance apart and their right ends must
                        // line up; the left ends are averaged into x1 and checked through the left
                        // vertical edge.
                        if (hDrawing < minLength || Math.Abs(top.MaxX - bottom.MaxX) > tolerance * 2.5) continue;
                        double x1 = (top.MinX + bottom.MinX) * 0.5, x2 = (top.MaxX + bottom.MaxX) * 0.5, wDrawing = x2 - x1;
                        if (wDrawing < minLength) continue;
                        // Example: with unitScale 1, a 420 by 297 frame has a short side of 297
                        // and an aspect ratio of about 1.41, which must not exceed MaxAspectRatio.
                        double wMm = wDrawing * unitScale, hMm = hDrawing * unitScale;
                        double shortSide = Math.Min(wMm, hMm), longSide = Math.Max(wMm, hMm);
                        if (shortSide < options.MinSideLength || longSide / shortSide > options.MaxAspectRatio) continue;

                        bool included = top.IsIncludedLayer || bottom.IsIncludedLayer;
                        bool leftIncluded, rightIncluded;
                        // Both sides must have a vertical edge whose X matches and whose ends
                        // match y1 and y2, or the pair is dropped.
                        EdgeSegment left = FindVerticalEdge(verticalIndex.Query(x1, y1), x1, y1, y2, tolerance, out leftIncluded);
                        if (left == null) continue;
                        EdgeSegment right = FindVerticalEdge(verticalIndex.Query(x2, y1), x2, y1, y2, tolerance, out rightIncluded);
                        if (right == null) continue;
                        included = included | leftIncluded | rightIncluded;

                        SheetSize? size = ScaleResolver.MatchSheetSize(wMm, hMm, options);
                        if ((top.IsFlagged || bottom.IsFlagged || left.IsFlagged || right.IsFlagged) && !IsSmallSheetLabel(size)) continue;

                        EdgeSegment[] edges = { top, bottom, left, right };
                        bool pureHandles;
                        // pureHandles holds when all four edges are polyline legs on the same
                        // included layer, coming from exactly two polylines with two legs each, so
                        // two L-shaped corner pieces frame the sheet.
                        if (edges.All(e => e.IsPolyline && e.IsIncludedLayer && e.Layer == top.Layer) && edges.GroupBy(e => e.ObjectId).Count() == 2)
                            pureHandles = edges.GroupBy(e => e.ObjectId).All(g => g.Count() == 2);
                        else
                            pureHandles = false;
                        // Polyline legs are accepted only as the two-corner form; a frame that
                        // mixes them with lines is rejected.
                        if (edges.Any(e => e.IsPolyline) && !pureHandles) continue;
                        // A frame with no matching sheet size is kept only if rotation is allowed,
                        // or if it is a corner-pair frame and PrintOutline is off.
                        if (!size.HasValue && !options.AllowRotation && (!pureHandles || options.PrintOutline)) continue;
                        // Frames on no included layer must reach MaxArea on their short side in
                        // millimetres.
                        if (!included && shortSide < options.MaxArea) continue;

                        // The key combines the owner handle with the corners rounded to three
                        // decimals, so the same boundary found by another edge pair is added once.
                        string boundaryKey = top.OwnerId.Handle.Value + LazyStrings.LookupString963() + Math.Round(x1, 3) + LazyStrings.LookupString963() + Math.Round(y1, 3) + LazyStrings.LookupString963() + Math.Round(x2, 3) + LazyStrings.LookupString963() + Math.Round(y2, 3);
                        if (!seen.Add(boundaryKey)) continue;

                        int topOrder = 0, bottomOrder = 0;
                        // wellDefined requires both the top and bottom edges to be plain lines
                        // inside the limited plain list.
                        bool wellDefined = edgeIndexes.TryGetValue(top, out topOrder) && edgeIndexes.TryGetValue(bottom, out bottomOrder);
                        if (wellDefined)
                        {
                            int first = Math.Min(topOrder, bottomOrder), second = Math.Max(topOrder, bottomOrder), edgeCount = plainHorizontal.Count;
                            // This is the 1-based rank of the pair (first, second) among all
                            // unordered pairs in lexicographic order; with 5 edges, (1,3) gives
                            // 1*(10-1-1)/2 + 2 = 6.
                            long pairs = first * (2L * edgeCount - first - 1L) / 2L + (second - first);
                            bool unused;
                            wellDefined = pairs <= options.MaxEntities &&
                                FindVerticalEdge(plainVertical, x1, y1, y2, tolerance, out unused) != null &&
                                FindVerticalEdge(plainVertical, x2, y1, y2, tolerance, out unused) != null;
                        }

                        // Frames that are not well defined and not corner pairs are hidden, and
                        // they are also frozen when not on an included layer; frozen ones are
                        // removed at the end unless a merge pass marks them ready.
                        results.Add(new SheetInfo
                        {
                            IsHidden = !wellDefined && !pureHandles,
                            IsFrozen = !wellDefined && !included && !pureHandles,
                            ViewportId = top.BlockId,
                            SheetId = top.OwnerId,
                            LayoutName = top.OwnerTag,
                            Layout = pureHandles ? EntityKind.Polyline : EntityKind.Sheet,
                            Label = pureHandles ? top.Layer : LazyStrings.adG(),
                            Title = pureHandles ? top.Layer : included ? LazyStrings.adg() : LazyStrings.adG(),
                            Extents = new Extents3d(new Point3d(x1, y1, 0), new Point3d(x2, y2, 0)),
                            Width = wMm, Height = hMm,
                            IsSelected = true,
                            PaperSize = (size.HasValue ? size.Value.Name : null) ?? LazyStrings.GetString42(),
                            ScaleFactor = size.HasValue ? size.Value.Width : 0,
                            Rotation = size.HasValue ? size.Value.Length : 0
                        });
                    }
                    // Leaves the top-edge loop after the budget is exceeded, then the group is
                    // reported with the limit that was hit.
                    if (candidateCount > options.MaxEntities) break;
                }
                if (candidateCount > options.MaxEntities) EntityGrouper.ReportLines.Add(LazyStrings.adH() + options.MaxEntities.ToString());
            }

            // Nested frames are merged first, so MergeDoubleBorders sees the IsReady flags set by
            // that pass.
            MergeNestedSheets(results);
            MergeDoubleBorders(results, horizontals, verticals, unitScale, options);
            // Frames that stayed frozen and were not promoted by either pass are discarded here.
            results.RemoveAll(v => v.IsFrozen && !v.IsReady);
        }

        /// <summary>
        /// Returns two world-space points per edge; an occurrence that does not qualify yields
        /// nothing.
        /// </summary>
        private static IEnumerable<Point3d[]> GetSegments(BlockOccurrence occurrence, SizingOptions options)
        {
            Line line = occurrence.Entity as Line;
            // A Line yields one segment transformed by the occurrence's transform.
            if (line != null) { yield return new[] { line.StartPoint.TransformBy(occurrence.Transform), line.EndPoint.TransformBy(occurrence.Transform) }; yield break; }
            Polyline bent = occurrence.Entity as Polyline;
            // Polylines qualify only when open, with three vertices, on an extended paper layer
            // and not on an allowed sheet layer.
            if (bent == null || bent.Closed || bent.NumberOfVertices != 3 || !ScaleResolver.AnyPatternMatches(bent.Layer, options.ExtendedPaperNames) || ScaleResolver.AnyPatternMatches(bent.Layer, options.AllowedSheetNames)) yield break;
            // Any arc segment disqualifies the polyline.
            for (int index = 0; index < 3; index++) if (Math.Abs(bent.GetBulgeAt(index)) > 1e-10) yield break;
            Point3d p1 = bent.GetPoint3dAt(0).TransformBy(occurrence.Transform), p2 = bent.GetPoint3dAt(1).TransformBy(occurrence.Transform), p3 = bent.GetPoint3dAt(2).TransformBy(occurrence.Transform);
            Vector3d v1 = p2 - p1, v2 = p3 - p2;
            // The legs must be non-degenerate and perpendicular within a cosine of 1e-5, giving
            // the two legs of an L corner.
            if (v1.Length < 1e-9 || v2.Length < 1e-9 || Math.Abs(v1.DotProduct(v2)) > v1.Length * v2.Length * 1e-5) yield break;
            yield return new[] { p1, p2 };
            yield return new[] { p2, p3 };
        }

        /// <summary>
        /// Widens an unready frame to an outer double border when that border size repeats across
        /// ready frames on the same owner.
        /// </summary>
        private static void MergeDoubleBorders(List<SheetInfo> results, List<EdgeSegment> horizontals, List<EdgeSegment> verticals, double unitScale, SizingOptions options)
        {
            var readyFrames = results.Where(f => f.IsReady).ToList();
            // Fewer than three ready frames cannot satisfy the repetition test below.
            if (readyFrames.Count < 3) return;
            int count = 0;
            foreach (var inner in results.Where(f => f.Layout == EntityKind.Sheet && !f.IsReady).ToList())
            {
                Point3d innerMin = inner.Extents.MinPoint, innerMax = inner.Extents.MaxPoint;
                bool matched = false;
                foreach (var outer in readyFrames)
                {
                    if (matched) break;
                    if (outer.SheetId != inner.SheetId || outer.LayoutName != inner.LayoutName) continue;
                    double w = outer.Extents.MaxPoint.X - outer.Extents.MinPoint.X, h = outer.Extents.MaxPoint.Y - outer.Extents.MinPoint.Y;
                    double minSide = Math.Min(w, h), tol = minSide * 0.001;
                    // fill is the inner area over the outer area; a 400 by 280 inner inside a 420
                    // by 297 outer gives about 0.898, which is in range.
                    double fill = (innerMax.X - innerMin.X) * (innerMax.Y - innerMin.Y) / (w * h);
                    if (fill < 0.78 || fill > 0.985) continue;
                    // At least three ready frames on the same owner and layout must share this
                    // width and height within 0.1% of the short side.
                    if (readyFrames.Count(f => f.SheetId == inner.SheetId && f.LayoutName == inner.LayoutName && Math.Abs(f.Extents.MaxPoint.X - f.Extents.MinPoint.X - w) < tol && Math.Abs(f.Extents.MaxPoint.Y - f.Extents.MinPoint.Y - h) < tol) < 3) continue;
                    // Looks for an included-layer vertical just left of the inner frame, within
                    // 12% of the short side, running past it above and below with the outer
                    // height.
                    foreach (var v in verticals.Where(v =>
                        v.IsIncludedLayer && v.OwnerId == inner.SheetId && v.OwnerTag == inner.LayoutName &&
                        v.MinX < innerMin.X && innerMin.X - v.MinX <= minSide * 0.12 &&
                        v.MinY < innerMin.Y && v.MaxY > innerMax.Y && Math.Abs(v.MaxY - v.MinY - h) < tol))
                    {
                        // The partner vertical must be on the same layer, exactly one outer width
                        // to the right, with the same Y range.
                        var outerLink = verticals.FirstOrDefault(o => o.IsIncludedLayer && o.Layer == v.Layer && o.OwnerId == v.OwnerId &&
                            o.OwnerTag == v.OwnerTag && Math.Abs(o.MinX - v.MinX - w) < tol &&
                            Math.Abs(o.MinY - v.MinY) < tol && Math.Abs(o.MaxY - v.MaxY) < tol);
                        if (outerLink == null || !QuadShapeTest.IsRectangleLike(outerLink.MinX - v.MinX, v.MaxY - v.MinY, innerMin.X - v.MinX, innerMin.Y - v.MinY, outerLink.MinX - innerMax.X, v.MaxY - innerMax.Y)) continue;
                        // A horizontal edge on that layer must span the two verticals at the
                        // bottom or the top.
                        Func<double, bool> hasMatchingEdge = y => horizontals.Any(e => e.Layer == v.Layer && e.OwnerId == v.OwnerId && e.OwnerTag == v.OwnerTag &&
                            Math.Abs(e.MinY - y) <= tol && Math.Abs(e.MinX - v.MinX) <= tol && Math.Abs(e.MaxX - outerLink.MinX) <= tol);
                        if (!hasMatchingEdge(v.MinY) && !hasMatchingEdge(v.MaxY)) continue;
                        // The inner frame takes the outer border's extents and its size in
                        // millimetres, and its sheet size is matched again from the new
                        // dimensions.
                        inner.Extents = new Extents3d(new Point3d(v.MinX, v.MinY, 0), new Point3d(outerLink.MinX, v.MaxY, 0));
                        inner.Width = (outerLink.MinX - v.MinX) * unitScale; inner.Height = (v.MaxY - v.MinY) * unitScale;
                        SheetSize? fragmentLabel = ScaleResolver.MatchSheetSize(inner.Width, inner.Height, options);
                        if (fragmentLabel.HasValue) { inner.PaperSize = fragmentLabel.Value.Name; inner.Rotation = fragmentLabel.Value.Length; inner.ScaleFactor = fragmentLabel.Value.Width; }
                        inner.ViewportId = v.BlockId; inner.IsReady = inner.IsPrinted = true; inner.FileName = LazyStrings.adh();
                        count++; matched = true; break;
                    }
                }
            }
            if (count > 0) EntityGrouper.ReportLines.Add(LazyStrings.adI() + count.ToString());
        }

        /// <summary>
        /// Promotes large frames that hold other frames, when several such frames of the same shape
        /// appear on one owner, and removes the frames they hold.
        /// </summary>
        private static void MergeNestedSheets(List<SheetInfo> results)
        {
            var sheets = results.Where(s => s.Layout == EntityKind.Sheet && s.IsSelected).ToList();
            var nested = new Dictionary<SheetInfo, List<SheetInfo>>();
            foreach (var outer in sheets)
            {
                // Rotation stores the matched size's Length and is 0 when no size matched, so only
                // matched frames with a short side of at least 180 mm can be outers.
                if (outer.Rotation <= 0 || Math.Min(outer.Width, outer.Height) < 180) continue;
                Point3d min = outer.Extents.MinPoint, max = outer.Extents.MaxPoint;
                foreach (var inner in sheets)
                {
                    if (ReferenceEquals(outer, inner) || outer.SheetId != inner.SheetId || outer.LayoutName != inner.LayoutName) continue;
                    Point3d innerMin = inner.Extents.MinPoint, innerMax = inner.Extents.MaxPoint;
                    // inner counts as held when the outer size and the four margins between the
                    // two frames pass the rectangle shape test.
                    if (!QuadShapeTest.IsRectangleLike(max.X - min.X, max.Y - min.Y, innerMin.X - min.X, innerMin.Y - min.Y, max.X - innerMax.X, max.Y - innerMax.Y)) continue;
                    List<SheetInfo> contained;
                    if (!nested.TryGetValue(outer, out contained)) nested.Add(outer, contained = new List<SheetInfo>());
                    contained.Add(inner);
                }
            }
            foreach (var pair in nested)
            {
                var outer = pair.Key;
                // The count includes outer itself; aspect ratios must agree within 0.02, for
                // example 1.414 and 1.42.
                int similar = nested.Keys.Count(s => s.SheetId == outer.SheetId && s.LayoutName == outer.LayoutName &&
                    Math.Abs(Math.Max(s.Width, s.Height) / Math.Min(s.Width, s.Height) - Math.Max(outer.Width, outer.Height) / Math.Min(outer.Width, outer.Height)) < 0.02);
                if (similar < 3) continue;
                outer.IsReady = true;
                outer.IsPrinted = true;
                // A held frame may also be an outer elsewhere; removing it from results does not
                // change the nested dictionary being iterated.
                foreach (var inner in pair.Value) results.Remove(inner);
            }
        }

        /// <summary>
        /// For horizontals MinY equals MaxY and for verticals MinX equals MaxX, after flattening in
        /// Apply.
        /// </summary>
        private sealed class EdgeSegment
        {
            public double MinX, MaxX, MinY, MaxY;
            public string Layer;
            public ObjectId BlockId, ObjectId;
            public bool IsPolyline;
            public ObjectId OwnerId;
            public string OwnerTag;
            public bool IsIncludedLayer, IsFlagged;
            /// <summary>
            /// Span is the length along the edge's main axis.
            /// </summary>
            public double Span => Math.Max(Math.Abs(MaxX - MinX), Math.Abs(MaxY - MinY));
        }

        /// <summary>
        /// Holds the selection state for LimitEdges; the HashSet compares edges by reference, since
        /// EdgeSegment does not override equality.
        /// </summary>
        private sealed class EdgeSelector
        {
            public List<EdgeSegment> Selected;
            public int Limit;
            public HashSet<EdgeSegment> Seen;
            public Dictionary<long, int> CountByGroup;
            /// <summary>
            /// Adding stops once Limit is reached, so earlier calls take priority.
            /// </summary>
            public void AddUnique(IEnumerable<EdgeSegment> candidates) { foreach (var item in candidates) { if (Selected.Count >= Limit) return; if (Seen.Add(item)) Selected.Add(item); } }
            public int GetGroupCount(EdgeSegment value) => CountByGroup[GetSpanKey(value)];
        }

        /// <summary>
        /// Returns the input list itself when it is within the limit; otherwise builds a new list
        /// in priority order.
        /// </summary>
        private static List<EdgeSegment> LimitEdges(List<EdgeSegment> edges, int limit)
        {
            var selector = new EdgeSelector();
            selector.Limit = limit;
            if (edges.Count <= selector.Limit) return edges;
            selector.Selected = new List<EdgeSegment>();
            selector.Seen = new HashSet<EdgeSegment>();
            // Seeds with the longest included edges, then the longest edges overall, so main
            // borders survive the cap.
            selector.AddUnique(edges.Where(v => v.IsIncludedLayer).OrderByDescending(v => v.Span).Take(Math.Max(20, selector.Limit / 3)));
            selector.AddUnique(edges.OrderByDescending(v => v.Span).Take(Math.Max(40, selector.Limit / 2)));
            // Each span bucket then contributes up to cells edges, starting with the most crowded
            // buckets, because borders of repeated sheets share lengths.
            int cells = Math.Max(24, selector.Limit / 80);
            foreach (var group in edges.GroupBy(GetSpanKey).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Any(v => v.IsIncludedLayer)).ThenByDescending(g => g.Max(v => v.Span)))
            {
                if (selector.Selected.Count >= selector.Limit) break;
                selector.AddUnique(group.OrderByDescending(v => v.IsIncludedLayer).ThenByDescending(v => v.Span).Take(cells));
            }
            selector.AddUnique(edges.OrderByDescending(v => v.IsIncludedLayer).ThenByDescending(v => v.Span));
            selector.CountByGroup = selector.Selected.GroupBy(GetSpanKey).ToDictionary(g => g.Key, g => g.Count());
            // The final order puts edges from crowded buckets first, then included ones, then the
            // longest.
            return selector.Selected.OrderByDescending(selector.GetGroupCount).ThenByDescending(v => v.IsIncludedLayer).ThenByDescending(v => v.Span).Take(selector.Limit).ToList();
        }

        /// <summary>
        /// Buckets spans on a 3% logarithmic scale: 100 gives round(155.8) = 156 and 103 gives 157;
        /// a null or non-positive span maps to 0.
        /// </summary>
        private static long GetSpanKey(EdgeSegment value)
        {
            if (value == null || value.Span <= 0) return 0;
            // Adjacent keys differ by a factor of 1.03 in length.
            return (long)Math.Round(Math.Log(value.Span) / Math.Log(1.03));
        }

        /// <summary>
        /// Reports whether the matched size name starts with either of two prefixes, ignoring case;
        /// a frame with no match returns false.
        /// </summary>
        private static bool IsSmallSheetLabel(SheetSize? label)
        {
            if (!label.HasValue) return false;
            string drawing = label.Value.Name ?? LazyStrings.GetString42();
            return drawing.StartsWith(LazyStrings.GetString167(), StringComparison.OrdinalIgnoreCase) ||
                drawing.StartsWith(LazyStrings.GetString168(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the vertical closest to x and the Y range; included reports the winner's layer
        /// flag and stays false when nothing matches.
        /// </summary>
        private static EdgeSegment FindVerticalEdge(IEnumerable<EdgeSegment> candidates, double x, double minY, double maxY, double tol, out bool included)
        {
            included = false; EdgeSegment best = null; double bestScore = double.MaxValue;
            foreach (var v in candidates)
            {
                // X may deviate by 2.5 tolerances and each end by 3, matching the grid cell sizes
                // used in Apply.
                if (Math.Abs(v.MinX - x) > tol * 2.5) continue;
                if (Math.Abs(v.MinY - minY) > tol * 3 || Math.Abs(v.MaxY - maxY) > tol * 3) continue;
                double score = Math.Abs(v.MinX - x) + Math.Abs(v.MinY - minY) + Math.Abs(v.MaxY - maxY);
                // The score is the sum of the three deviations, and on a tie the edge met first is
                // kept.
                if (score < bestScore) { best = v; bestScore = score; included = v.IsIncludedLayer; }
            }
            return best;
        }
    }
}
