/*
 * Proposes paper frames from rectangular polylines whose measured size snaps to a standard sheet
 * size at some scale, and adds each accepted rectangle to the caller's list as a StandardSize
 * candidate. Detect first finds families of repeated large panels. It then builds a
 * StandardSizeIndex that measures every rectangle once and sorts them into frame-layer, top-level
 * non-frame and container lists for its evidence queries. Each rectangle is filtered by layer and
 * block hints, tested for evidence (title text, concentric borders, matching frame-layer sheets,
 * panel families), matched to a paper, trimmed to that paper's aspect and emitted. A parallel set
 * of static helpers recomputes the same evidence from the scan items and is used only when
 * IsLegacyRegressionMode returns true.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadBatchPrint.Core.Frames {
    /// <summary>
    /// 面积反推：对正方向矩形算 W×H(mm)，吸附到标准图幅尺寸(含各尺度) → 图框。
    /// </summary>
    internal sealed class StandardSizeStrategy : IFrameStrategy {
        /// <summary>
        /// Detect sets this same value on every FrameCandidate it builds.
        /// </summary>
        public FrameSource Source => FrameSource.StandardSize;

        /// <summary>
        /// Each indexed rectangle is either skipped by a continue or added once, so sink gets at
        /// most one candidate per indexed rectangle. mmPerUnit converts drawing units to
        /// millimetres for every size test. sink is appended to and never cleared.
        /// </summary>
        public void Detect(Transaction tr, IList<ScanItem> items, FrameDetectOptions opt,
                           double mmPerUnit, List<FrameCandidate> sink) {
            // Built before the loop because panel families depend on all top-level rectangles and
            // content of each layout. The result is keyed by TopId and looked up once per
            // rectangle.
            var repeatedPanels = FindRepeatedContentPanels(items, opt, mmPerUnit);
            // Measures every rectangle-like polyline once, nested ones included. The same index
            // then answers all the per-rectangle evidence queries below.
            var standardIndex = new StandardSizeIndex(tr, items, opt, mmPerUnit);
            // Returns false, so Detect uses the index's stored sizes and queries instead of the
            // static per-item helpers.
            bool legacyRegression = IsLegacyRegressionMode();
            // With 50000 or more top-level items, a 0/Defpoints paper rectangle is handled like
            // one inside a large container: it needs title-text evidence before it is accepted.
            bool massImport = items.Count(x => x.Depth == 0) >= 50000;
            foreach (var rect in standardIndex.Rectangles) {
                // Any exception while testing one rectangle is swallowed by the empty catch, so
                // that rectangle yields no candidate and the loop moves on.
                try {
                    var it = rect.Item;
                    var ent = it.Ent;
                    // 块引用不参与 StandardSize，只看矩形多段线。
                    if (ent is BlockReference) continue;

                    // wMm, hMm and name are assigned only on the Polyline path, and every other
                    // entity type reaches the else continue, so they are set before any later use.
                    double wMm, hMm;
                    string name;
                    // Stays null unless an evidence path picks a paper; a null value falls back to
                    // a fresh standard match after the Polyline block.
                    PaperMatch? detected = null;
                    bool hasEmbeddedSheetEvidence = false;
                    bool hasTitleBackedOuterEvidence = false;
                    bool hasRepeatedPanelEvidence = false;
                    if (ent is Polyline pl) {
                        if (!FrameGeometry.IsRectangleLike(pl)) continue;
                        // Title-like layers escape the block and frame-layer filters below but
                        // still count as a non-frame hint, so they survive only with strong
                        // evidence.
                        bool titleLikeLayer = IsTitleLikeFrameLayer(pl.Layer);
                        // A nested rectangle is dropped when its top block reads as non-frame: the
                        // block name or block layer matches the non-frame patterns, and neither
                        // matches the frame block patterns or frame layers.
                        if (it.Depth > 0 && TopBlockLooksNonFrame(tr, it, opt) && !titleLikeLayer) continue;
                        // Frame-layer tiles are owned by LayerRect.
                        if (FrameGeometry.AnyWildcardMatch(pl.Layer, opt.FrameLayers) &&
                            !titleLikeLayer) continue;
                        // A hinted rectangle is kept later only when repeated-frame-layer,
                        // repeated-panel or title-backed-outer evidence holds.
                        bool hasNonFrameHint = FrameGeometry.AnyWildcardMatch(pl.Layer, opt.NonFrameNamePatterns) ||
                                               titleLikeLayer;

                        // The index path reuses the edge sizes measured when the index was built;
                        // the legacyRegression path measures them again with the same EdgeSizeMm
                        // call.
                        if (legacyRegression) LayerRectStrategy.EdgeSizeMm(pl, it.Xform, mmPerUnit, out wMm, out hMm);
                        else { wMm = rect.WidthMm; hMm = rect.HeightMm; }
                        name = pl.Layer;
                        // Most thresholds below test this value; a 420×297 mm rectangle has
                        // shortEdgeMm 297.
                        double shortEdgeMm = Math.Min(wMm, hMm);
                        // The inset-peer query runs only for title-like layers; on any other layer
                        // this is false, and the wider match below is skipped.
                        bool hasConcentricInsetPeer = titleLikeLayer && standardIndex.HasConcentricInsetPeer(rect);
                        // Uses the three-argument MatchStandard form; the retry below passes
                        // opt.NamedFrameMaxAspectRatio explicitly as the aspect limit.
                        var namedPaper = FrameGeometry.MatchStandard(wMm, hMm, opt);
                        // Only a title-like rectangle that has a nested concentric inset and no
                        // plain match gets this second match with the named-frame aspect limit.
                        if (!namedPaper.HasValue && hasConcentricInsetPeer) {
                            var namedOuterPaper = FrameGeometry.MatchStandard(
                                wMm, hMm, opt, opt.NamedFrameMaxAspectRatio);
                            // UsesExactExtensionStep is true only when the wider match's label
                            // contains the lengthened-sheet step marker. The short edge is
                            // compared against a 20000 mm minimum, and AspectRatio divides by at
                            // least 1 so a zero edge cannot divide by zero.
                            if (FrameRefinementPolicy.ShouldAcceptExtendedTitleOuter(
                                new FrameRefinementPolicy.ExtendedTitleOuterFacts {
                                    IsTitleLikeLayer = titleLikeLayer,
                                    HasConcentricInset = hasConcentricInsetPeer,
                                    HasExtendedPaperMatch = namedOuterPaper.HasValue,
                                    UsesExactExtensionStep = namedOuterPaper.HasValue &&
                                        (namedOuterPaper.Value.Label ?? "").Contains("加长(+"),
                                    ShortEdge = shortEdgeMm,
                                    MinimumShortEdge = 20000.0,
                                    AspectRatio = Math.Max(wMm, hMm) /
                                        Math.Max(1.0, shortEdgeMm),
                                    MaximumAspectRatio = opt.NamedFrameMaxAspectRatio
                                })) {
                                // Replacing namedPaper here lets the title-backed-outer evidence
                                // below accept this rectangle.
                                namedPaper = namedOuterPaper;
                            }
                        }
                        PaperMatch repeatedPaper = default(PaperMatch);
                        // Panel membership is checked only for top-level rectangles; repeatedPaper
                        // is the A-series fit stored by FindRepeatedContentPanels.
                        bool inRepeatedPanel = it.Depth == 0 &&
                            repeatedPanels.TryGetValue(it.TopId, out repeatedPaper);
                        // An open outline that already matches a paper size is not taken
                        // from the repeated-panel family.
                        bool isOpenPaperOutline = !pl.Closed && namedPaper.HasValue;
                        hasRepeatedPanelEvidence = inRepeatedPanel && !isOpenPaperOutline;
                        // A top-level rectangle on layer 0 or Defpoints (case-insensitive) that
                        // matches a paper with a short edge of at least 1000 mm; 1188×1680 mm
                        // passes the edge test, 420×297 mm does not.
                        bool topLevelPaperRectangle =
                            it.Depth == 0 && (
                                string.Equals(pl.Layer, "0", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(pl.Layer, "Defpoints", StringComparison.OrdinalIgnoreCase)) &&
                            namedPaper.HasValue &&
                            shortEdgeMm >= 1000.0;
                        // Tested only for such rectangles: a much larger container-layer rectangle
                        // on the same layout encloses it.
                        bool insideMuchLargerNonFrame = topLevelPaperRectangle &&
                            (legacyRegression
                                ? IsInsideMuchLargerNonFrameRectangle(items, it, pl, opt)
                                : standardIndex.IsInsideMuchLargerNonFrameRectangle(rect));
                        // Either condition makes title evidence mandatory; without both,
                        // topLevelPaperRectangle alone is enough.
                        bool hasPaperSizedAttachedRectangle = insideMuchLargerNonFrame || massImport;
                        // 0/Defpoints rectangles inside a larger container or in a very large
                        // drawing need nearby title text as evidence before becoming frames.
                        bool topLevelPaperSizedRectangle =
                            topLevelPaperRectangle && (!hasPaperSizedAttachedRectangle ||
                            (legacyRegression
                                ? HasNearbyTitleBlockEvidence(tr, items, it, pl)
                                : standardIndex.HasNearbyTitleBlockEvidence(rect)));
                        // Needs a non-frame hint, a matched paper, a short edge of at least 20000
                        // mm and a nested concentric inset. The inset test is false off title-like
                        // layers, so this can only hold on them, and it is always false on the
                        // legacyRegression path.
                        hasTitleBackedOuterEvidence = !legacyRegression && hasNonFrameHint &&
                            namedPaper.HasValue &&
                            shortEdgeMm >= 20000.0 &&
                            hasConcentricInsetPeer;
                        // Every condition must hold: top level, a matched paper at scale 1 within
                        // 0.05, a short edge of at least 285 mm, two or more frame-layer
                        // rectangles in the drawing, a same-label frame-layer sheet nearby, and a
                        // concentric standard-size peer.
                        bool repeatedFrameLayerRectangle =
                            it.Depth == 0 &&
                            namedPaper.HasValue &&
                            Math.Abs(namedPaper.Value.Scale - 1.0) <= 0.05 &&
                            shortEdgeMm >= 285.0 &&
                            (legacyRegression
                                ? HasRepeatedFrameLayerEvidence(items, opt)
                                : standardIndex.HasRepeatedFrameLayerEvidence) &&
                            (legacyRegression
                                ? HasNearbyMatchingFrameLayerSheet(
                                    items, it, pl, mmPerUnit, opt)
                                : standardIndex.HasNearbyMatchingFrameLayerSheet(rect)) &&
                            (legacyRegression
                                ? HasConcentricStandardPeer(items, it, pl, mmPerUnit, opt)
                                : standardIndex.HasConcentricStandardPeer(rect));
                        // Any of the three strong evidences marks the candidate as an embedded
                        // sheet; the 0/Defpoints title-text route alone does not.
                        hasEmbeddedSheetEvidence = repeatedFrameLayerRectangle ||
                            hasRepeatedPanelEvidence || hasTitleBackedOuterEvidence;

                        // Hinted layers need one of the strong evidences; a 0/Defpoints paper
                        // rectangle with title text is not enough for them.
                        if (hasNonFrameHint && !repeatedFrameLayerRectangle &&
                            !hasRepeatedPanelEvidence && !hasTitleBackedOuterEvidence) continue;
                        // Rectangles with a short edge below
                        // opt.WeakStandardNoFrameEvidenceMinShortMm need some evidence; larger
                        // ones may pass with none and reach the plain match.
                        if (shortEdgeMm < opt.WeakStandardNoFrameEvidenceMinShortMm &&
                            !topLevelPaperSizedRectangle && !repeatedFrameLayerRectangle &&
                            !hasRepeatedPanelEvidence &&
                            !hasTitleBackedOuterEvidence) continue;

                        // Panel evidence wins with its A-series fit. Otherwise an evidenced
                        // rectangle keeps namedPaper, which may be the wider title-outer match.
                        if (hasRepeatedPanelEvidence) detected = repeatedPaper;
                        else if (topLevelPaperSizedRectangle || repeatedFrameLayerRectangle ||
                                 hasTitleBackedOuterEvidence)
                            detected = namedPaper;
                    } else continue;

                    // When no evidence picked a paper, the plain match is repeated, so the result
                    // can still be null here.
                    detected = detected ?? FrameGeometry.MatchStandard(wMm, hMm, opt);
                    // When not the configured standard, skip unless the user has
                    // opted into non-standard profile recognition.
                    if (!detected.HasValue && !opt.AcceptNonStandard) continue;

                    Extents3d ext;
                    // The legacyRegression path recomputes world extents; the index already stored
                    // them transformed by the item's Xform.
                    if (legacyRegression) {
                        if (!FrameGeometry.TryGetExtents(ent, out ext)) continue;
                        if (!it.IsIdentity) ext.TransformBy(it.Xform);
                    } else {
                        ext = rect.Bounds;
                    }

                    // Trim the extents to the recognised paper's aspect when it can be fitted.
                    double trimmedWMm, trimmedHMm;
                    // On success, the trimmed extents and sizes replace the measured ones; on
                    // failure the measured rectangle is emitted unchanged. detected may be null
                    // here when AcceptNonStandard let an unmatched rectangle through.
                    if (FrameGeometry.TryTrimToPaperRatio(
                            detected, ext, mmPerUnit, out var trimmedExt,
                            out trimmedWMm, out trimmedHMm)) {
                        ext = trimmedExt;
                        wMm = trimmedWMm;
                        hMm = trimmedHMm;
                    }

                    // With no detected paper, the label is empty and both paper sizes are zero.
                    // Name and Layer both hold the polyline's layer.
                    sink.Add(new FrameCandidate {
                        SourceId = it.TopId,
                        LayoutId = it.LayoutId,
                        SpaceName = it.SpaceName,
                        Source = FrameSource.StandardSize,
                        Name = name,
                        Layer = ent.Layer,
                        Bounds = ext,
                        WidthMm = wMm, HeightMm = hMm,
                        IsClosedFrameShape = ent is Polyline,
                        HasEmbeddedSheetEvidence = hasEmbeddedSheetEvidence,
                        HasTitleBackedOuterEvidence = hasTitleBackedOuterEvidence,
                        HasRepeatedPanelEvidence = hasRepeatedPanelEvidence,
                        PaperLabel = detected?.Label ?? "",
                        PaperShortMm = detected?.ShortMm ?? 0,
                        PaperLongMm = detected?.LongMm ?? 0,
                    });
                } catch { }
            }
        }

        /// <summary>
        /// Record built once per rectangle by StandardSizeIndex. Bounds are world extents in
        /// drawing units, WidthMm/HeightMm are edge lengths in millimetres from EdgeSizeMm, and
        /// Paper is the three-argument MatchStandard result for those sizes.
        /// </summary>
        private sealed class StandardRectangle {
            public ScanItem Item;
            public Polyline Polyline;
            public Extents3d Bounds;
            public double WidthMm;
            public double HeightMm;
            public PaperMatch? Paper;
            /// <summary>
            /// True only for top-level rectangles off the frame layers whose layer passes
            /// LooksLikeNonFrameContainerLayer; these feed the enclosure test.
            /// </summary>
            public bool IsNonFrameContainer;
        }

        /// <summary>
        /// Index over the rectangle-like polylines of one Detect call. Rectangles are split into
        /// lists so each evidence query scans only the relevant subset instead of every scan item.
        /// </summary>
        private sealed class StandardSizeIndex {
            public List<StandardRectangle> Rectangles { get; } = new List<StandardRectangle>();
            /// <summary>
            /// True when two or more rectangle-like polylines at any depth sit on a frame layer. It
            /// is counted before the extents check and is one drawing-wide flag, not per rectangle.
            /// </summary>
            public bool HasRepeatedFrameLayerEvidence { get; }
            private readonly Transaction _tr;
            private readonly IList<ScanItem> _items;
            /// <summary>
            /// Subset of Rectangles with IsNonFrameContainer set, searched by
            /// IsInsideMuchLargerNonFrameRectangle.
            /// </summary>
            private readonly List<StandardRectangle> _containers = new List<StandardRectangle>();
            /// <summary>
            /// Top-level rectangles not on a frame layer, used as peers by
            /// HasConcentricStandardPeer.
            /// </summary>
            private readonly List<StandardRectangle> _topNonFrameRectangles =
                new List<StandardRectangle>();
            /// <summary>
            /// Frame-layer rectangles at any depth, searched by HasNearbyMatchingFrameLayerSheet.
            /// </summary>
            private readonly List<StandardRectangle> _frameRectangles =
                new List<StandardRectangle>();
            /// <summary>
            /// Null until the first HasNearbyTitleBlockEvidence call fills it, then reused for
            /// every later rectangle.
            /// </summary>
            private List<TitleEvidence> _titleEvidence;

            /// <summary>
            /// World position of one title-like text or block, with its layout so queries compare
            /// only same-layout points.
            /// </summary>
            private struct TitleEvidence {
                public ObjectId LayoutId;
                public Point3d Point;
            }

            /// <summary>
            /// Makes one pass over the items. Items that are not rectangle-like polylines, lack
            /// extents or throw are left out of every list. Frame-layer rectangles go to
            /// _frameRectangles, other top-level ones to _topNonFrameRectangles, and nested
            /// non-frame ones appear only in Rectangles.
            /// </summary>
            public StandardSizeIndex(Transaction tr, IList<ScanItem> items,
                                     FrameDetectOptions opt, double mmPerUnit) {
                _tr = tr;
                _items = items;
                int frameRectangleCount = 0;
                foreach (var it in items) {
                    try {
                        var pl = it.Ent as Polyline;
                        if (pl == null || !FrameGeometry.IsRectangleLike(pl)) continue;
                        bool isFrameLayer = FrameGeometry.AnyWildcardMatch(pl.Layer, opt.FrameLayers);
                        if (isFrameLayer) frameRectangleCount++;
                        if (!FrameGeometry.TryGetExtents(pl, out var ext)) continue;
                        // Bounds are transformed into world coordinates here, so later queries can
                        // compare rectangles from different blocks directly.
                        if (!it.IsIdentity) ext.TransformBy(it.Xform);
                        LayerRectStrategy.EdgeSizeMm(pl, it.Xform, mmPerUnit, out double wMm, out double hMm);
                        var rect = new StandardRectangle {
                            Item = it,
                            Polyline = pl,
                            Bounds = ext,
                            WidthMm = wMm,
                            HeightMm = hMm,
                            Paper = FrameGeometry.MatchStandard(wMm, hMm, opt),
                            IsNonFrameContainer = it.Depth == 0 && !isFrameLayer &&
                                LooksLikeNonFrameContainerLayer(pl.Layer, opt)
                        };
                        Rectangles.Add(rect);
                        if (isFrameLayer) _frameRectangles.Add(rect);
                        else if (it.Depth == 0) _topNonFrameRectangles.Add(rect);
                        if (rect.IsNonFrameContainer) _containers.Add(rect);
                    } catch { }
                }
                HasRepeatedFrameLayerEvidence = frameRectangleCount >= 2;
            }

            /// <summary>
            /// A container on the same layout must be at least 1.5 times wider and taller and have
            /// 8 times the area, and must enclose the rectangle within 2% of its short side. For
            /// 100×70 units, a 150×105 container fails the area test (15750 &lt; 56000) while
            /// 300×200 passes.
            /// </summary>
            public bool IsInsideMuchLargerNonFrameRectangle(StandardRectangle current) {
                var e = current.Bounds;
                double w = e.MaxPoint.X - e.MinPoint.X, h = e.MaxPoint.Y - e.MinPoint.Y;
                double area = Math.Abs(w * h);
                // Degenerate bounds never count as inside.
                if (w <= 0 || h <= 0 || area <= 0) return false;
                double tol = Math.Min(w, h) * 0.02;
                foreach (var item in _containers) {
                    // The reference check excludes the rectangle itself, which is also in
                    // _containers when its layer looks like a container.
                    if (item.Item.LayoutId != current.Item.LayoutId ||
                        item.Polyline == current.Polyline) continue;
                    var c = item.Bounds;
                    double cw = c.MaxPoint.X - c.MinPoint.X, ch = c.MaxPoint.Y - c.MinPoint.Y;
                    double containerArea = Math.Abs(cw * ch);
                    if (cw < w * 1.5 || ch < h * 1.5 || containerArea < area * 8.0) continue;
                    bool inside = c.MinPoint.X <= e.MinPoint.X + tol &&
                                  c.MinPoint.Y <= e.MinPoint.Y + tol &&
                                  c.MaxPoint.X >= e.MaxPoint.X - tol &&
                                  c.MaxPoint.Y >= e.MaxPoint.Y - tol;
                    if (inside) return true;
                }
                return false;
            }

            /// <summary>
            /// Looks for title-like text or blocks in the right 58% and bottom 52% of the frame,
            /// widened by 5% of the short side. An 840×594 frame at the origin has tolerance 29.7
            /// and accepts points with x from 323.1 to 869.7 and y from -29.7 to 338.58.
            /// </summary>
            public bool HasNearbyTitleBlockEvidence(StandardRectangle current) {
                // Builds the shared title evidence on first use, so the transaction must still be
                // open when the first rectangle asks.
                EnsureTitleEvidence();
                var frameExt = current.Bounds;
                double frameWidth = frameExt.MaxPoint.X - frameExt.MinPoint.X;
                double frameHeight = frameExt.MaxPoint.Y - frameExt.MinPoint.Y;
                if (frameWidth <= 0 || frameHeight <= 0) return false;
                double tolerance = Math.Min(frameWidth, frameHeight) * 0.05;
                double rightRegionMinX = frameExt.MinPoint.X + frameWidth * 0.42;
                double bottomRegionMaxY = frameExt.MinPoint.Y + frameHeight * 0.52;
                foreach (var text in _titleEvidence) {
                    if (text.LayoutId != current.Item.LayoutId) continue;
                    var point = text.Point;
                    if (point.X >= rightRegionMinX - tolerance &&
                        point.X <= frameExt.MaxPoint.X + tolerance &&
                        point.Y >= frameExt.MinPoint.Y - tolerance &&
                        point.Y <= bottomRegionMaxY + tolerance) return true;
                }
                return false;
            }

            /// <summary>
            /// Looks for another top-level non-frame rectangle with a paper match whose area is at
            /// least 78% of the larger one and whose centre lies within 6% of the smallest side of
            /// the two. 1000×700 against 960×660 gives an area ratio of 0.905 and a tolerance of
            /// 39.6.
            /// </summary>
            public bool HasConcentricStandardPeer(StandardRectangle current) {
                var e = current.Bounds;
                double cx = (e.MinPoint.X + e.MaxPoint.X) * 0.5;
                double cy = (e.MinPoint.Y + e.MaxPoint.Y) * 0.5;
                double w = e.MaxPoint.X - e.MinPoint.X;
                double h = e.MaxPoint.Y - e.MinPoint.Y;
                double area = Math.Abs(w * h);
                if (area <= 0) return false;
                // Peers come from _topNonFrameRectangles, so frame-layer and nested rectangles
                // never count, and peers without a Paper match are skipped.
                foreach (var item in _topNonFrameRectangles) {
                    if (item.Item.LayoutId != current.Item.LayoutId ||
                        item.Polyline == current.Polyline || !item.Paper.HasValue) continue;
                    var p = item.Bounds;
                    double pw = p.MaxPoint.X - p.MinPoint.X;
                    double ph = p.MaxPoint.Y - p.MinPoint.Y;
                    double peerArea = Math.Abs(pw * ph);
                    if (peerArea <= 0.0) continue;
                    double areaRatio = Math.Min(area, peerArea) / Math.Max(area, peerArea);
                    // Only peers of nearly the same area count as concentric borders.
                    if (areaRatio < 0.78) continue;
                    double pcx = (p.MinPoint.X + p.MaxPoint.X) * 0.5;
                    double pcy = (p.MinPoint.Y + p.MaxPoint.Y) * 0.5;
                    double tol = Math.Min(Math.Min(Math.Abs(w), Math.Abs(h)),
                        Math.Min(Math.Abs(pw), Math.Abs(ph))) * 0.06;
                    if (Math.Abs(cx - pcx) <= tol && Math.Abs(cy - pcy) <= tol) return true;
                }
                return false;
            }

            /// <summary>
            /// The peer must be strictly smaller (78% to 98% of the area), centred within 6% of the
            /// current short side, and inside it with at most 3% of that side as slack. 1000×700
            /// with a 950×650 inner border gives ratio 0.882, tolerance 42 and slack 21.
            /// </summary>
            public bool HasConcentricInsetPeer(StandardRectangle current) {
                var e = current.Bounds;
                double w = e.MaxPoint.X - e.MinPoint.X;
                double h = e.MaxPoint.Y - e.MinPoint.Y;
                double area = Math.Abs(w * h);
                if (area <= 0.0) return false;
                double cx = (e.MinPoint.X + e.MaxPoint.X) * 0.5;
                double cy = (e.MinPoint.Y + e.MaxPoint.Y) * 0.5;
                foreach (var item in Rectangles) {
                    // Top-level rectangles compare only with top-level peers; nested ones compare
                    // only with peers under the same top block.
                    if (item.Item.LayoutId != current.Item.LayoutId ||
                        (current.Item.Depth == 0 && item.Item.Depth != 0) ||
                        (current.Item.Depth > 0 && item.Item.TopId != current.Item.TopId) ||
                        item.Polyline == current.Polyline) continue;
                    var p = item.Bounds;
                    double pw = p.MaxPoint.X - p.MinPoint.X;
                    double ph = p.MaxPoint.Y - p.MinPoint.Y;
                    double peerArea = Math.Abs(pw * ph);
                    if (peerArea <= 0.0 || peerArea >= area) continue;
                    double areaRatio = peerArea / area;
                    if (areaRatio < 0.78 || areaRatio > 0.98) continue;
                    double pcx = (p.MinPoint.X + p.MaxPoint.X) * 0.5;
                    double pcy = (p.MinPoint.Y + p.MaxPoint.Y) * 0.5;
                    double tol = Math.Min(Math.Abs(w), Math.Abs(h)) * 0.06;
                    double inset = Math.Min(Math.Abs(w), Math.Abs(h)) * 0.03;
                    bool centred = Math.Abs(cx - pcx) <= tol && Math.Abs(cy - pcy) <= tol;
                    bool nested = p.MinPoint.X >= e.MinPoint.X - inset &&
                                  p.MinPoint.Y >= e.MinPoint.Y - inset &&
                                  p.MaxPoint.X <= e.MaxPoint.X + inset &&
                                  p.MaxPoint.Y <= e.MaxPoint.Y + inset;
                    if (centred && nested) return true;
                }
                return false;
            }

            /// <summary>
            /// The current rectangle must match paper at scale 1 within 0.05, and so must a
            /// frame-layer rectangle on the same layout with the same label (case-insensitive). The
            /// Y offset is limited to 30% of the short side and the X offset to 2.5 times the long
            /// side, whatever the orientation: a 420×297 rectangle allows 89.1 in Y and 1050 in X.
            /// </summary>
            public bool HasNearbyMatchingFrameLayerSheet(StandardRectangle current) {
                var paper = current.Paper;
                if (!paper.HasValue || Math.Abs(paper.Value.Scale - 1.0) > 0.05) return false;
                var bounds = current.Bounds;
                double cx = (bounds.MinPoint.X + bounds.MaxPoint.X) * 0.5;
                double cy = (bounds.MinPoint.Y + bounds.MaxPoint.Y) * 0.5;
                double localWidth = Math.Max(bounds.MaxPoint.X - bounds.MinPoint.X,
                    bounds.MaxPoint.Y - bounds.MinPoint.Y);
                double localHeight = Math.Min(bounds.MaxPoint.X - bounds.MinPoint.X,
                    bounds.MaxPoint.Y - bounds.MinPoint.Y);
                foreach (var item in _frameRectangles) {
                    if (item.Item.LayoutId != current.Item.LayoutId || !item.Paper.HasValue ||
                        Math.Abs(item.Paper.Value.Scale - 1.0) > 0.05) continue;
                    if (!string.Equals(item.Paper.Value.Label, paper.Value.Label,
                                       StringComparison.OrdinalIgnoreCase)) continue;
                    var p = item.Bounds;
                    double pcx = (p.MinPoint.X + p.MaxPoint.X) * 0.5;
                    double pcy = (p.MinPoint.Y + p.MaxPoint.Y) * 0.5;
                    if (Math.Abs(pcy - cy) <= localHeight * 0.30 &&
                        Math.Abs(pcx - cx) <= localWidth * 2.5) return true;
                }
                return false;
            }

            /// <summary>
            /// Collects DBText, MText and block references whose text, contents or effective block
            /// name passes LooksLikeTitleBlockText, transforming nested positions to world
            /// coordinates. Entities that throw are skipped.
            /// </summary>
            private void EnsureTitleEvidence() {
                if (_titleEvidence != null) return;
                _titleEvidence = new List<TitleEvidence>();
                foreach (var item in _items) {
                    try {
                        Point3d position;
                        string text;
                        if (item.Ent is DBText dbText) {
                            text = dbText.TextString;
                            position = dbText.Position;
                        } else if (item.Ent is MText mText) {
                            text = mText.Contents;
                            position = mText.Location;
                        } else if (item.Ent is BlockReference br) {
                            text = BlockNameStrategy.EffectiveBlockName(_tr, br);
                            position = br.Position;
                        } else {
                            continue;
                        }
                        if (!LooksLikeTitleBlockText(text)) continue;
                        if (!item.IsIdentity) position = position.TransformBy(item.Xform);
                        _titleEvidence.Add(new TitleEvidence {
                            LayoutId = item.LayoutId, Point = position
                        });
                    } catch { }
                }
            }
        }

        private static bool IsLegacyRegressionMode()
        {
            return false;
        }

        /// <summary>
        /// Case-insensitive substring test against a fixed keyword list; a null layer is treated as
        /// empty and returns false.
        /// </summary>
        private static bool IsTitleLikeFrameLayer(string layer)
        {
            string upper = (layer ?? string.Empty).ToUpperInvariant();
            return upper.Contains("PUB_TITLE") || upper.Contains("TITLE") ||
                   upper.Contains("标题") || upper.Contains("图签");
        }

        /// <summary>
        /// Finds families of large, repeated top-level rectangles that spread content like sheets
        /// laid side by side, and maps each qualifying rectangle's TopId to an A-series fit.
        /// Returns an empty dictionary when no family has the right size.
        /// </summary>
        private static Dictionary<ObjectId, PaperMatch> FindRepeatedContentPanels(
            IList<ScanItem> items, FrameDetectOptions opt, double mmPerUnit) {
            var panels = new List<RepeatedPanel>();
            foreach (var item in items) {
                if (item.Depth != 0 || !(item.Ent is Polyline pl) ||
                    !FrameGeometry.IsRectangleLike(pl)) continue;
                if (!FrameGeometry.TryGetExtents(pl, out var ext)) continue;
                if (!item.IsIdentity) ext.TransformBy(item.Xform);
                // Sizes here come from the world extents, whereas the index measures edges with
                // EdgeSizeMm.
                double wMm = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X) * mmPerUnit;
                double hMm = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y) * mmPerUnit;
                double shortEdge = Math.Min(wMm, hMm);
                double longEdge = Math.Max(wMm, hMm);
                // Only large, clearly oblong rectangles within the aspect limit are panels.
                if (shortEdge < 20000.0 || longEdge / shortEdge < 1.15 ||
                    longEdge / shortEdge > opt.MaxAspectRatio) continue;
                panels.Add(new RepeatedPanel {
                    Item = item,
                    Bounds = ext,
                    WidthMm = wMm,
                    HeightMm = hMm
                });
            }

            // A panel family needs three to twenty copies of the same size on one layout.
            var groups = panels
                .GroupBy(panel => RepeatedPanelSizeKey(panel))
                .Where(group => group.Count() >= 3 && group.Count() <= 20)
                .Select(group => group.ToList())
                .ToList();
            // Family sizes are counted before the content check, so a family can leave fewer than
            // three entries in the result.
            if (groups.Count == 0) return new Dictionary<ObjectId, PaperMatch>();

            // Every top-level entity with extents contributes its extents centre; these points are
            // the content a panel must spread over.
            var contentPoints = new List<PanelContentPoint>();
            foreach (var item in items) {
                if (item.Depth != 0 || !FrameGeometry.TryGetExtents(item.Ent, out var ext)) continue;
                if (!item.IsIdentity) ext.TransformBy(item.Xform);
                contentPoints.Add(new PanelContentPoint {
                    LayoutId = item.LayoutId,
                    TopId = item.TopId,
                    X = (ext.MinPoint.X + ext.MaxPoint.X) * 0.5,
                    Y = (ext.MinPoint.Y + ext.MaxPoint.Y) * 0.5
                });
            }

            var result = new Dictionary<ObjectId, PaperMatch>();
            // Each panel is checked and fitted on its own, so members of one family can end with
            // different papers.
            foreach (var group in groups) foreach (var panel in group) {
                // Avoid borders/background rectangles that do not actually partition
                // content into multiple paper sheets.
                if (!HasDistributedPanelContent(contentPoints, panel)) continue;

                PaperMatch paper;
                if (!TryFitRepeatedPanelToPaper(panel.WidthMm, panel.HeightMm, opt,
                                                out paper)) continue;
                // A later panel with the same TopId overwrites the earlier entry.
                result[panel.Item.TopId] = paper;
            }
            return result;
        }

        /// <summary>
        /// Buckets each edge on a logarithmic scale in 1.5% steps, so nearly equal sizes share a
        /// key; a 42000 mm edge maps to bucket 715. Sizes on either side of a bucket boundary can
        /// still split, and the layout handle keeps families apart per layout.
        /// </summary>
        private static string RepeatedPanelSizeKey(RepeatedPanel panel)
        {
            double shortEdge = Math.Min(panel.WidthMm, panel.HeightMm);
            double longEdge = Math.Max(panel.WidthMm, panel.HeightMm);
            long shortBucket = (long)Math.Round(Math.Log(shortEdge) / Math.Log(1.015));
            long longBucket = (long)Math.Round(Math.Log(longEdge) / Math.Log(1.015));
            return panel.Item.LayoutId.Handle.Value + ":" + shortBucket + ":" + longBucket;
        }

        /// <summary>
        /// Counts centres of other top-level entities strictly inside the panel. At least ten are
        /// needed, and their relative positions must span 20% or more of the panel both across and
        /// up.
        /// </summary>
        private static bool HasDistributedPanelContent(
            IList<PanelContentPoint> points, RepeatedPanel panel)
        {
            double panelW = panel.Bounds.MaxPoint.X - panel.Bounds.MinPoint.X;
            double panelH = panel.Bounds.MaxPoint.Y - panel.Bounds.MinPoint.Y;
            if (panelW <= 0 || panelH <= 0) return false;

            int count = 0;
            // The start values put min above max, so the span stays negative until a point is
            // seen, and an empty panel fails.
            double minX = 1, maxX = 0, minY = 1, maxY = 0;
            foreach (var p in points) {
                if (p.LayoutId != panel.Item.LayoutId || p.TopId == panel.Item.TopId) continue;
                if (p.X <= panel.Bounds.MinPoint.X || p.X >= panel.Bounds.MaxPoint.X ||
                    p.Y <= panel.Bounds.MinPoint.Y || p.Y >= panel.Bounds.MaxPoint.Y) continue;
                double rx = (p.X - panel.Bounds.MinPoint.X) / panelW;
                double ry = (p.Y - panel.Bounds.MinPoint.Y) / panelH;
                minX = Math.Min(minX, rx); maxX = Math.Max(maxX, rx);
                minY = Math.Min(minY, ry); maxY = Math.Max(maxY, ry);
                ++count;
            }
            return count >= 10 && maxX - minX >= 0.20 && maxY - minY >= 0.20;
        }

        /// <summary>
        /// Tries each configured scale against A0 to A4 and keeps the best fill. The edges divided
        /// by the scale must fit inside the sheet and fill at least 72% of each side, and the score
        /// is the product of both fills. Scores within 0.002 prefer the smaller scale. 59400×84100
        /// mm at scale 100 is an exact A1 (score 1); A0 there fills only 70.6% of the short edge
        /// and is rejected.
        /// </summary>
        private static bool TryFitRepeatedPanelToPaper(
            double widthMm, double heightMm, FrameDetectOptions opt, out PaperMatch paper)
        {
            paper = default(PaperMatch);
            var bases = new[] {
                (Name:"A0", Short:841.0, Long:1189.0), (Name:"A1", Short:594.0, Long:841.0),
                (Name:"A2", Short:420.0, Long:594.0), (Name:"A3", Short:297.0, Long:420.0),
                (Name:"A4", Short:210.0, Long:297.0)
            };
            double shortEdge = Math.Min(widthMm, heightMm);
            double longEdge = Math.Max(widthMm, heightMm);
            double best = 0;
            double bestScale = double.MaxValue;
            foreach (double scale in opt.Scales) {
                if (scale <= 0) continue;
                double scaledShort = shortEdge / scale;
                double scaledLong = longEdge / scale;
                foreach (var b in bases) {
                    if (scaledShort > b.Short || scaledLong > b.Long) continue;
                    double fitShort = scaledShort / b.Short;
                    double fitLong = scaledLong / b.Long;
                    double ratio = fitShort * fitLong;
                    // Reject obviously partial sheets rather than inventing a huge frame.
                    if (fitShort < 0.72 || fitLong < 0.72) continue;
                    if (ratio < best - 0.002) continue;
                    if (Math.Abs(ratio - best) <= 0.002 && scale >= bestScale) continue;
                    best = ratio;
                    bestScale = scale;
                    paper = new PaperMatch {
                        Label = b.Name + "(×" + scale.ToString("g") + ")",
                        ShortMm = b.Short,
                        LongMm = b.Long,
                        Scale = scale
                    };
                }
            }
            // Non-positive scales are skipped; if nothing fits, best stays 0 and paper keeps its
            // default.
            return best > 0;
        }

        /// <summary>
        /// Static counterpart of the index query: it rescans every item and recomputes extents on
        /// each call, with the same containment rule and thresholds.
        /// </summary>
        private static bool IsInsideMuchLargerNonFrameRectangle(IList<ScanItem> items,
            ScanItem current, Polyline currentPolyline, FrameDetectOptions opt) {
            if (!FrameGeometry.TryGetExtents(currentPolyline, out var e)) return false;
            if (!current.IsIdentity) e.TransformBy(current.Xform);
            double w = e.MaxPoint.X - e.MinPoint.X;
            double h = e.MaxPoint.Y - e.MinPoint.Y;
            double area = Math.Abs(w * h);
            if (w <= 0 || h <= 0 || area <= 0) return false;
            double tol = Math.Min(w, h) * 0.02;
            foreach (var item in items) {
                if (item.LayoutId != current.LayoutId || item.Depth != 0 ||
                    item.Ent == currentPolyline) continue;
                if (!(item.Ent is Polyline pl) || !FrameGeometry.IsRectangleLike(pl) ||
                    FrameGeometry.AnyWildcardMatch(pl.Layer, opt.FrameLayers) ||
                    !LooksLikeNonFrameContainerLayer(pl.Layer, opt)) continue;
                if (!FrameGeometry.TryGetExtents(pl, out var c)) continue;
                if (!item.IsIdentity) c.TransformBy(item.Xform);
                double cw = c.MaxPoint.X - c.MinPoint.X;
                double ch = c.MaxPoint.Y - c.MinPoint.Y;
                double containerArea = Math.Abs(cw * ch);
                if (cw < w * 1.5 || ch < h * 1.5 || containerArea < area * 8.0) continue;
                bool inside = c.MinPoint.X <= e.MinPoint.X + tol &&
                              c.MinPoint.Y <= e.MinPoint.Y + tol &&
                              c.MaxPoint.X >= e.MaxPoint.X - tol &&
                              c.MaxPoint.Y >= e.MaxPoint.Y - tol;
                if (inside) return true;
            }
            return false;
        }

        /// <summary>
        /// True for a layer matching opt.NonFrameNamePatterns or containing any fixed keyword. The
        /// match is a case-insensitive substring, so any layer containing DIM counts, and blank
        /// names never count.
        /// </summary>
        private static bool LooksLikeNonFrameContainerLayer(string layer,
            FrameDetectOptions opt) {
            if (string.IsNullOrWhiteSpace(layer)) return false;
            if (FrameGeometry.AnyWildcardMatch(layer, opt.NonFrameNamePatterns)) return true;
            string upper = layer.ToUpperInvariant();
            return upper.Contains("尺寸") || upper.Contains("面积") ||
                   upper.Contains("墙体") || upper.Contains("区域") ||
                   upper.Contains("WINDOW") || upper.Contains("WALL") ||
                   upper.Contains("AXIS") || upper.Contains("DIM");
        }

        /// <summary>
        /// Static counterpart of the index's title-region test. It walks the items on each call
        /// instead of caching and returns at the first title-like text or block in the region.
        /// </summary>
        private static bool HasNearbyTitleBlockEvidence(Transaction tr, IList<ScanItem> items,
                                                        ScanItem current, Polyline currentPolyline)
        {
            if (!FrameGeometry.TryGetExtents(currentPolyline, out var frameExt)) return false;
            if (!current.IsIdentity) frameExt.TransformBy(current.Xform);
            double frameWidth = frameExt.MaxPoint.X - frameExt.MinPoint.X;
            double frameHeight = frameExt.MaxPoint.Y - frameExt.MinPoint.Y;
            if (frameWidth <= 0 || frameHeight <= 0) return false;
            double tolerance = Math.Min(frameWidth, frameHeight) * 0.05;
            double rightRegionMinX = frameExt.MinPoint.X + frameWidth * 0.42;
            double bottomRegionMaxY = frameExt.MinPoint.Y + frameHeight * 0.52;
            Func<Point3d, bool> inTitleRegion = point =>
                point.X >= rightRegionMinX - tolerance &&
                point.X <= frameExt.MaxPoint.X + tolerance &&
                point.Y >= frameExt.MinPoint.Y - tolerance &&
                point.Y <= bottomRegionMaxY + tolerance;

            foreach (var item in items) {
                if (item.LayoutId != current.LayoutId) continue;
                try {
                    if (item.Ent is DBText text) {
                        if (!LooksLikeTitleBlockText(text.TextString)) continue;
                        var p = item.IsIdentity ? text.Position :
                            text.Position.TransformBy(item.Xform);
                        if (inTitleRegion(p)) return true;
                    } else if (item.Ent is MText mtext) {
                        if (!LooksLikeTitleBlockText(mtext.Contents)) continue;
                        var p = item.IsIdentity ? mtext.Location :
                            mtext.Location.TransformBy(item.Xform);
                        if (inTitleRegion(p)) return true;
                    } else if (item.Ent is BlockReference br) {
                        string rawName = BlockNameStrategy.EffectiveBlockName(tr, br);
                        if (!LooksLikeTitleBlockText(rawName)) continue;
                        var p = item.IsIdentity ? br.Position :
                            br.Position.TransformBy(item.Xform);
                        if (inTitleRegion(p)) return true;
                    }
                } catch { }
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive substring test against a fixed list of title-block keywords in Chinese
        /// and English; null or blank text returns false.
        /// </summary>
        private static bool LooksLikeTitleBlockText(string value) {
            if (string.IsNullOrWhiteSpace(value)) return false;
            string upper = value.ToUpperInvariant();
            return upper.Contains("图签") || upper.Contains("图号") ||
                   upper.Contains("图名") || upper.Contains("TITLEBLOCK") ||
                   upper.Contains("TITLE BLOCK") || upper.Contains("SHEET NO") ||
                   upper.Contains("DRAWING NO");
        }

        /// <summary>
        /// Counts frame-layer rectangles at any depth and returns as soon as the second one is
        /// found.
        /// </summary>
        private static bool HasRepeatedFrameLayerEvidence(IList<ScanItem> items,
                                                          FrameDetectOptions opt) {
            int count = 0;
            foreach (var item in items) {
                if (!(item.Ent is Polyline pl) || !FrameGeometry.IsRectangleLike(pl)) continue;
                if (!FrameGeometry.AnyWildcardMatch(pl.Layer, opt.FrameLayers)) continue;
                if (++count >= 2) return true;
            }
            return false;
        }

        /// <summary>
        /// Static counterpart of the index peer test. Peers must be top-level, off the frame layers
        /// and match a standard paper by their edge sizes, and the same 78% area and 6% centre
        /// rules apply.
        /// </summary>
        private static bool HasConcentricStandardPeer(IList<ScanItem> items, ScanItem current,
                                                      Polyline currentPolyline, double mmPerUnit,
                                                      FrameDetectOptions opt)
        {
            if (!FrameGeometry.TryGetExtents(currentPolyline, out var e)) return false;
            if (!current.IsIdentity) e.TransformBy(current.Xform);
            double cx = (e.MinPoint.X + e.MaxPoint.X) * 0.5;
            double cy = (e.MinPoint.Y + e.MaxPoint.Y) * 0.5;
            double w = e.MaxPoint.X - e.MinPoint.X;
            double h = e.MaxPoint.Y - e.MinPoint.Y;
            double area = Math.Abs(w * h);
            if (area <= 0) return false;

            foreach (var it in items) {
                if (it.Ent == currentPolyline || it.LayoutId != current.LayoutId ||
                    it.Depth != 0 || !(it.Ent is Polyline pl) ||
                    !FrameGeometry.IsRectangleLike(pl) ||
                    FrameGeometry.AnyWildcardMatch(pl.Layer, opt.FrameLayers)) continue;
                LayerRectStrategy.EdgeSizeMm(pl, it.Xform, mmPerUnit, out double peerWidthMm, out double peerHeightMm);
                if (FrameGeometry.MatchStandard(peerWidthMm, peerHeightMm, opt) == null) continue;
                if (!FrameGeometry.TryGetExtents(pl, out var p)) continue;
                if (!it.IsIdentity) p.TransformBy(it.Xform);
                double pw = p.MaxPoint.X - p.MinPoint.X;
                double ph = p.MaxPoint.Y - p.MinPoint.Y;
                double peerArea = Math.Abs(pw * ph);
                if (peerArea <= 0.0) continue;
                // Outer/inner borders are concentric with nearly the same area.
                double areaRatio = Math.Min(area, peerArea) / Math.Max(area, peerArea);
                if (areaRatio < 0.78) continue;
                double pcx = (p.MinPoint.X + p.MaxPoint.X) * 0.5;
                double pcy = (p.MinPoint.Y + p.MaxPoint.Y) * 0.5;
                double tol = Math.Min(Math.Min(Math.Abs(w), Math.Abs(h)),
                    Math.Min(Math.Abs(pw), Math.Abs(ph))) * 0.06;
                if (Math.Abs(cx - pcx) <= tol && Math.Abs(cy - pcy) <= tol) return true;
            }
            return false;
        }

        /// <summary>
        /// Static counterpart of the index sheet test. Peers are frame-layer rectangles at any
        /// depth, matched by edge size and label, with the same 30% and 2.5-times offsets.
        /// </summary>
        private static bool HasNearbyMatchingFrameLayerSheet(IList<ScanItem> items,
            ScanItem current, Polyline currentPolyline, double mmPerUnit,
                                                             FrameDetectOptions opt)
        {
            // Requires a frame-layer rectangle with the same 1:1 paper nearby.
            LayerRectStrategy.EdgeSizeMm(currentPolyline, current.Xform, mmPerUnit,
                                         out double wMm, out double hMm);
            var paper = FrameGeometry.MatchStandard(wMm, hMm, opt);
            if (paper == null || Math.Abs(paper.Value.Scale - 1.0) > 0.05) return false;
            if (!FrameGeometry.TryGetExtents(currentPolyline, out var e)) return false;
            if (!current.IsIdentity) e.TransformBy(current.Xform);
            double cx = (e.MinPoint.X + e.MaxPoint.X) * 0.5;
            double cy = (e.MinPoint.Y + e.MaxPoint.Y) * 0.5;
            double localWidth = Math.Max(e.MaxPoint.X - e.MinPoint.X, e.MaxPoint.Y - e.MinPoint.Y);
            double localHeight = Math.Min(e.MaxPoint.X - e.MinPoint.X, e.MaxPoint.Y - e.MinPoint.Y);
            foreach (var it in items) {
                if (it.LayoutId != current.LayoutId ||
                    !(it.Ent is Polyline pl) || !FrameGeometry.IsRectangleLike(pl) ||
                    !FrameGeometry.AnyWildcardMatch(pl.Layer, opt.FrameLayers)) continue;
                LayerRectStrategy.EdgeSizeMm(pl, it.Xform, mmPerUnit, out double peerWidthMm, out double peerHeightMm);
                var peerPaper = FrameGeometry.MatchStandard(peerWidthMm, peerHeightMm, opt);
                if (peerPaper == null || Math.Abs(peerPaper.Value.Scale - 1.0) > 0.05) continue;
                if (!string.Equals(peerPaper.Value.Label, paper.Value.Label,
                                   StringComparison.OrdinalIgnoreCase)) continue;
                if (!FrameGeometry.TryGetExtents(pl, out var p)) continue;
                if (!it.IsIdentity) p.TransformBy(it.Xform);
                double pcx = (p.MinPoint.X + p.MaxPoint.X) * 0.5;
                double pcy = (p.MinPoint.Y + p.MaxPoint.Y) * 0.5;
                // Keep the evidence local: aligned on the short axis and a small gap
                // on the long axis.
                if (Math.Abs(pcy - cy) <= localHeight * 0.30 &&
                    Math.Abs(pcx - cx) <= localWidth * 2.5) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads an A0 to A4 size from a name and, when the measured outline is larger than a
        /// rounded-scale sheet of that size, shrinks the extents to that sheet from their
        /// lower-left corner. Returns false with ext and the sizes untouched when the name has no
        /// sheet size, a size is not positive, or no candidate needs trimming.
        /// </summary>
        private static bool TryTrimNamedPaperBlockToSheetSize(string name, ref Extents3d ext,
            ref double wMm, ref double hMm, double mmPerUnit, FrameDetectOptions opt,
            out PaperMatch paper)
        {
            paper = default(PaperMatch);
            if (string.IsNullOrWhiteSpace(name)) return false;
            string upper = name.ToUpperInvariant();
            // Names starting with A$C or * are rejected before any size parsing.
            if (upper.StartsWith("A$C") || name.StartsWith("*")) return false;
            // The negative lookahead keeps A1 from matching inside A10. The checks below pick the
            // first size, in A0 to A4 order, that matches.
            if (!System.Text.RegularExpressions.Regex.IsMatch(upper,
                @"A\s*[0-4](?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return false;

            string baseName;
            double baseShort, baseLong;
            if (System.Text.RegularExpressions.Regex.IsMatch(upper,
                @"A\s*0(?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
                baseName = "A0"; baseShort = 841.0; baseLong = 1189.0;
            } else if (System.Text.RegularExpressions.Regex.IsMatch(upper,
                @"A\s*1(?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
                baseName = "A1"; baseShort = 594.0; baseLong = 841.0;
            } else if (System.Text.RegularExpressions.Regex.IsMatch(upper,
                @"A\s*2(?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
                baseName = "A2"; baseShort = 420.0; baseLong = 594.0;
            } else if (System.Text.RegularExpressions.Regex.IsMatch(upper,
                @"A\s*3(?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
                baseName = "A3"; baseShort = 297.0; baseLong = 420.0;
            } else if (System.Text.RegularExpressions.Regex.IsMatch(upper,
                @"A\s*4(?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
                baseName = "A4"; baseShort = 210.0; baseLong = 297.0;
            } else {
                return false;
            }

            double curW = wMm, curH = hMm;
            if (curW <= 0 || curH <= 0 || mmPerUnit <= 0) return false;
            // Use the name only for an explicit lengthening/step (“加长”, “+40”).
            bool explicitLong = Analysis.NameValidator.MatchesNamePattern(name);
            double explicitLongMm = 0;
            if (explicitLong) {
                // Prefer a long edge stated explicitly in the name.
                foreach (System.Text.RegularExpressions.Match m in
                         System.Text.RegularExpressions.Regex.Matches(
                             upper, @"\d+(?:\.\d+)?")) {
                    if (!double.TryParse(m.Value, NumberStyles.Float,
                                         CultureInfo.InvariantCulture, out double v)) continue;
                    // The first number in the name between 5% above the base long edge and the
                    // base long edge times opt.NamedFrameMaxAspectRatio is taken as the long edge
                    // in millimetres.
                    if (v > baseLong * 1.05 && v < baseLong * opt.NamedFrameMaxAspectRatio) {
                        explicitLongMm = v;
                        break;
                    }
                }
                // A + step overrides any number found above. The digits after the first + are
                // read, and values above 1 up to 100 are treated as percentages, so +25 and +0.25
                // both give 0.25; the long edge becomes baseLong × (1 + step).
                int lengthAt = name.IndexOf('+');
                if (lengthAt >= 0) {
                    string decimalText = new string(name.Substring(lengthAt + 1).Trim()
                        .TakeWhile(c => (c >= '0' && c <= '9') || c == '.').ToArray());
                    if (double.TryParse(decimalText, NumberStyles.Float,
                            CultureInfo.InvariantCulture, out double stepDigits)) {
                        if (stepDigits > 1.0 && stepDigits <= 100.0) stepDigits /= 100.0;
                        if (stepDigits > 0.0 && stepDigits <= 3.0) {
                            explicitLongMm = baseLong * (1.0 + stepDigits);
                            // A1+0.25 is 1051.
                            if (baseName == "A1" && stepDigits > 0.249 &&
                                 stepDigits < 0.251) explicitLongMm = 1051.0;
                        }
                    }
                }
            }
            // Without a stated length, derive it from the measured edges at a near-integer scale.
            if (explicitLong && explicitLongMm <= 0) {
                double nameShort = Math.Min(curW, curH);
                double nameLong = Math.Max(curW, curH);
                double nameScale = nameShort / baseShort;
                double roundedScale = Math.Round(nameScale);
                // The short edge must be within 0.08 of an integer multiple of the base short
                // edge; 59500 mm on A1 gives 100.17, rounded to 100. The long edge divided by 100
                // is proposed only if its ratio to baseLong is at least 1.18, within the named
                // aspect limit, and within 0.04 of a known lengthening ratio.
                if (roundedScale > 0 && Math.Abs(nameScale - roundedScale) <= 0.08) {
                    double proposedLong = nameLong / roundedScale;
                    double proposedRatio = proposedLong / baseLong;
                    if (proposedRatio >= 1.18 && proposedRatio <= opt.NamedFrameMaxAspectRatio &&
                        IsPlausibleLongSheetRatioForTrim(proposedRatio))
                        explicitLongMm = proposedLong;
                }
            }
            var candidates = new List<(double Error, double W, double H, double Scale,
                                       double LongMm)>();
            // Each hypothesis derives a scale from one measured edge over one base edge and rounds
            // it to an integer within 0.08, giving a sheet in that orientation. The sheet may
            // exceed the measured size by at most 2%. A sheet that already matches within
            // tolerance adds no candidate, so only oversize outlines are trimmed.
            Action<double, bool> addScale = (scale, horizontal) => {
                if (scale <= 0) return;
                double roundedScale = Math.Round(scale);
                if (Math.Abs(scale - roundedScale) > 0.08) return;
                scale = roundedScale;
                if (scale <= 0) return;
                double longEdge = explicitLong && explicitLongMm > 0 ? explicitLongMm : baseLong;
                double longMm = longEdge * scale;
                double shortMm = baseShort * scale;
                double newW = horizontal ? longMm : shortMm;
                double newH = horizontal ? shortMm : longMm;
                if (newW <= 0 || newH <= 0) return;
                if (newW > curW * 1.02 || newH > curH * 1.02) return;
                double tol = Math.Max(opt.MinToleranceMm, newW * opt.TolerancePercent);
                double tolH = Math.Max(opt.MinToleranceMm, newH * opt.TolerancePercent);
                bool fits = Math.Abs(curW - newW) <= tol && Math.Abs(curH - newH) <= tolH;
                if (fits) return;
                double area = newW * newH;
                // The 1e12 bonus ranks every common plot scale above any other. Among those,
                // larger area scores higher and distance from the measured size counts against.
                double commonBonus = IsCommonPlotScale(scale) ? 1e12 : 0.0;
                double error = Math.Abs(curW - newW) + Math.Abs(curH - newH);
                candidates.Add((commonBonus + area - error, newW, newH, scale,
                                 longEdge));
            };
            // For A3 with curW 43000 and curH 29800, 29800/297 = 100.34 rounds to 100 and proposes
            // a horizontal 42000×29700 sheet.
            addScale(curH / baseShort, true);     // A4 横图：原高度 = A4 短边
            addScale(curW / baseShort, false);    // A4 竖图
            addScale(curH / baseLong, false);     // A4 竖图（反）
            addScale(curW / baseLong, true);      // A4 横图（反）

            if (candidates.Count == 0) return false;

            // The highest score wins; the Error field holds that score, not an error.
            var best = candidates.OrderByDescending(c => c.Error).First();
            double ux = best.W / mmPerUnit;
            double uy = best.H / mmPerUnit;
            var origin = ext.MinPoint;
            // The new extents keep the original lower-left corner and the maximum point's Z,
            // converting millimetres back to drawing units.
            ext = new Extents3d(origin, new Point3d(origin.X + ux, origin.Y + uy, ext.MaxPoint.Z));
            wMm = best.W; hMm = best.H;
            // A long edge more than 1 mm beyond the base marks a lengthened sheet in the label.
            bool longSheet = best.LongMm > baseLong + 1;
            paper = new PaperMatch {
                Label = longSheet
                    ? baseName + "加长(×" + best.Scale.ToString("g") + ")"
                    : baseName + "(×" + best.Scale.ToString("g") + ")",
                ShortMm = baseShort,
                LongMm = best.LongMm,
                Scale = best.Scale
            };
            return true;
        }

        /// <summary>
        /// Exact match within 0.001 against a fixed list of plot scales.
        /// </summary>
        private static bool IsCommonPlotScale(double scale) {
            double[] scales = {1, 2, 2.5, 4, 5, 10, 15, 20, 25, 30, 40, 50,
                               60, 75, 80, 100, 150, 200, 250, 300, 500, 1000};
            foreach (double s in scales) if (Math.Abs(scale - s) < 0.001) return true;
            return false;
        }

        /// <summary>
        /// True within 0.04 of 1.25, 1.5, 2, 2.5 or 3; 1.47 passes and 1.8 does not.
        /// </summary>
        private static bool IsPlausibleLongSheetRatioForTrim(double ratio) {
            double[] lengthened = {1.25, 1.5, 2.0, 2.5, 3.0};
            foreach (double known in lengthened)
                if (Math.Abs(ratio - known) <= 0.04) return true;
            return false;
        }

        /// <summary>
        /// Rounds, then accepts within the larger of 0.02 and 2% of the rounded value: 49.3 rounds
        /// to 49 with a 0.98 allowance and passes. Values that round to zero or below fail.
        /// </summary>
        private static bool NearInteger(double value, out double rounded) {
            rounded = Math.Round(value);
            if (rounded <= 0) return false;
            return Math.Abs(value - rounded) <= Math.Max(0.02, rounded * 0.02);
        }

        /// <summary>
        /// 所在块是否像图框块：块名匹配图框块名且不匹配非图框名称。
        /// </summary>
        private static bool TopBlockLooksFrame(Transaction tr, ScanItem it, FrameDetectOptions opt) {
            // A null top id, a top item that is not a block reference, an empty effective name or
            // any exception gives false.
            try {
                if (it.TopId.IsNull) return false;
                var br = tr.GetObject(it.TopId, OpenMode.ForRead) as BlockReference;
                if (br == null) return false;
                var raw = BlockNameStrategy.EffectiveBlockName(tr, br);
                if (string.IsNullOrEmpty(raw)) return false;
                return FrameGeometry.AnyWildcardMatch(raw, opt.BlockNamePatterns) &&
                       !FrameGeometry.AnyWildcardMatch(raw, opt.NonFrameNamePatterns);
            } catch { return false; }
        }

        /// <summary>
        /// Frame hints win: if the block name matches BlockNamePatterns or the block's layer
        /// matches FrameLayers, it returns false before checking the non-frame patterns against
        /// name and layer. A null top id, a top item that is not a block reference, or an exception
        /// also gives false.
        /// </summary>
        private static bool TopBlockLooksNonFrame(Transaction tr, ScanItem it, FrameDetectOptions opt) {
            try {
                if (it.TopId.IsNull) return false;
                var br = tr.GetObject(it.TopId, OpenMode.ForRead) as BlockReference;
                if (br == null) return false;
                string raw = BlockNameStrategy.EffectiveBlockName(tr, br) ?? string.Empty;
                string layer = br.Layer ?? string.Empty;
                bool blockMatch = FrameGeometry.AnyWildcardMatch(raw, opt.BlockNamePatterns) ||
                                  FrameGeometry.AnyWildcardMatch(layer, opt.FrameLayers);
                if (blockMatch) return false;
                return FrameGeometry.AnyWildcardMatch(raw, opt.NonFrameNamePatterns) ||
                       FrameGeometry.AnyWildcardMatch(layer, opt.NonFrameNamePatterns);
            } catch { return false; }
        }

        /// <summary>
        /// Extents centre of one top-level entity, with its layout and top id so
        /// HasDistributedPanelContent can exclude the panel itself and other layouts.
        /// </summary>
        private struct PanelContentPoint {
            public ObjectId LayoutId;
            public ObjectId TopId;
            public double X;
            public double Y;
        }

        /// <summary>
        /// Large top-level rectangle collected by FindRepeatedContentPanels; Bounds are world
        /// extents in drawing units and the sizes are in millimetres.
        /// </summary>
        private sealed class RepeatedPanel {
            public ScanItem Item;
            public Extents3d Bounds;
            public double WidthMm;
            public double HeightMm;
        }
    }
}
