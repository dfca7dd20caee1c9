/*
 * Repairs the detected frame candidate list where sheet outlines are missing or only partly drawn,
 * and supplies size, scale, name and overlap predicates used to classify candidates. One pass
 * enlarges anonymous block candidates in place onto a slot of a vertical column of two matching
 * standard sheets. A second pass creates new standard-size candidates by shifting an anchor sheet
 * sideways to wherever copies of a small repeated marker recur at whole sheet widths, and appends
 * them to the list. A third pass marks a closed, strongly named outer rectangle as the sheet and
 * drops the partial named block inside it, returning a filtered list. The first and third passes
 * edit existing candidates directly, and all three record what they changed through Trace.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadBatchPrint.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CadBatchPrint.Core.Frames
{
    internal static partial class FrameDetector
    {
        /// <summary>
        /// Snaps an anonymous block candidate that lacks a closed outline onto a slot in a vertical
        /// column of same-size standard sheets, editing the candidate in place rather than adding
        /// one. Two reference sheets with aligned X centres set a row pitch, and the block must sit
        /// a non-zero whole number of pitches from the first. Among all qualifying pairs, the one
        /// with the smallest Y residual wins. The block's bounds, millimetre size, paper match,
        /// evidence flag, confidence and reason are then rewritten.
        /// </summary>
        private static
            void RecoverOpaqueAnonymousSheetsFromAlignedColumns(
                List<FrameCandidate> frames,
                FrameDetectOptions opt,
                double mmPerUnit)
        {
            // Needs at least three candidates: two reference sheets plus the block being
            // recovered. A non-positive unit scale would make every millimetre size meaningless.
            if (frames == null ||
                frames.Count < 3 ||
                mmPerUnit <= 0)
                return;

            // Reference sheets are closed, non-block outlines whose millimetre size matches a
            // standard paper at a common drawing scale, excluding matches whose label contains 加长.
            var strongSheets = frames
                .Where(f =>
                    f.Source
                    != FrameSource.BlockName &&
                    f.IsClosedFrameShape &&
                    f.PaperLongMm > 0 &&
                    f.PaperShortMm > 0 &&
                    Bw(f) > 0 &&
                    Bh(f) > 0 &&
                    FrameGeometry.MatchStandard(
                        Bw(f) * mmPerUnit,
                        Bh(f) * mmPerUnit,
                        opt) is PaperMatch paper &&
                    IsCommonSheetScale(paper.Scale) &&
                    !(paper.Label ?? "").Contains("加长"))
                .ToList();

            // A column needs two reference sheets to establish a pitch.
            if (strongSheets.Count < 2)
                return;

            int recovered = 0;

            foreach (var opaque in frames)
            {
                // Only block candidates without a closed shape and without embedded evidence are
                // considered. Because recovery sets that evidence flag, a block is not recovered
                // twice.
                if (opaque.Source != FrameSource.BlockName ||
                    opaque.IsClosedFrameShape ||
                    opaque.HasEmbeddedSheetEvidence)
                    continue;

                // A null name becomes empty, and the prefix test runs on an upper-cased copy, so a
                // lower-case a$c prefix also counts.
                string opaqueName =
                    (opaque.Name ?? "")
                    .ToUpperInvariant();

                bool anonymousSheetBlock =
                    opaqueName.StartsWith("A$C") ||
                    opaqueName.StartsWith("*");

                if (!anonymousSheetBlock)
                    continue;

                double ow = Bw(opaque);
                double oh = Bh(opaque);

                double shortSide =
                    Math.Min(ow, oh);

                double longSide =
                    Math.Max(ow, oh);

                // This size floor is in drawing units, not millimetres: a block with a short side
                // of 19999 is skipped whatever the unit scale.
                if (shortSide < 20000 ||
                    longSide < 40000)
                    continue;

                // leftRef and rightRef stay null unless some pair passes every test, and bounds is
                // only read after that check.
                FrameCandidate leftRef = null;
                FrameCandidate rightRef = null;

                Extents3d bounds =
                    new Extents3d();

                // Holds the smallest Y residual found so far across all pairs, so a later pair
                // replaces an earlier one only when it fits strictly better.
                double bestCrossDelta =
                    double.MaxValue;

                for (int i = 0;
                     i < strongSheets.Count;
                     i++)
                {
                    var left =
                        strongSheets[i];

                    if (!SameSpace(left, opaque))
                        continue;

                    double lw = Bw(left);
                    double lh = Bh(left);

                    if (lw <= 0 || lh <= 0)
                        continue;

                    // The block must be 68% to 98% of the reference sheet on each axis. For
                    // example, with lw 84100 the block width must lie between 57188 and 82418, so
                    // a block as large as the sheet or larger is rejected.
                    if (
                        ow <
                        lw * 0.68 ||
                        ow >
                        lw * 0.98 ||
                        oh <
                        lh * 0.68 ||
                        oh >
                        lh * 0.98)
                        continue;

                    // The block's X centre must lie within 8% of the reference width from the
                    // reference's centre, i.e. in the same column.
                    if (
                        Math.Abs(
                            opaque.Center.X -
                            left.Center.X)
                        > lw * 0.08)
                        continue;

                    // Each pair is tried once, with j after i. The second sheet is checked against
                    // the first, not against the block, for size and column alignment.
                    for (int j = i + 1;
                         j < strongSheets.Count;
                         j++)
                    {
                        var right =
                            strongSheets[j];

                        if (!SameSpace(right, opaque) ||
                            !SameSizeWithin(
                                left,
                                right,
                                0.025))
                            continue;

                        // The two references must share a column, with X centres within 2.5% of
                        // the first reference's width.
                        if (
                            Math.Abs(
                                left.Center.X -
                                right.Center.X)
                            > lw * 0.025)
                            continue;

                        double pitch =
                            Math.Abs(
                                left.Center.Y -
                                right.Center.Y);

                        // The gap between the two references must exceed their height by at least
                        // 3% and stay under 2.5 heights. This keeps overlapping or touching copies
                        // from defining a pitch.
                        if (pitch < lh * 1.03 ||
                            pitch > lh * 2.5)
                            continue;

                        double row0 =
                            left.Center.Y;

                        // Counts whole pitches from the first reference to the block; Math.Round
                        // rounds halves to even. Example: with pitch 45000, the first reference at
                        // Y 0 and the block at Y 90500, the quotient is 2.011 and rounds to 2.
                        // That gives a derived centre of 90000 and a residual of 500.
                        double rounded =
                            Math.Round(
                                (opaque.Center.Y - row0)
                                / pitch);

                        // A zero step means the block sits on the first reference's own row, so
                        // there is no missing slot to recover.
                        if (Math.Abs(rounded) < 0.5)
                            continue;

                        double derivedCrossCenter =
                            row0 +
                            rounded *
                            pitch;

                        double crossDelta =
                            Math.Abs(
                                opaque.Center.Y -
                                derivedCrossCenter);

                        // The residual must stay within 8% of the reference height; in the example
                        // above, with lh 42000, the limit is 3360.
                        if (crossDelta >
                            lh * 0.08 ||
                            crossDelta >=
                            bestCrossDelta)
                            continue;

                        // The recovered box takes the average X extents and the average height of
                        // the two references, centred on the derived row; Z is kept from the
                        // block.
                        double x1 =
                            (left.Bounds.MinPoint.X +
                             right.Bounds.MinPoint.X)
                            * 0.5;

                        double x2 =
                            (left.Bounds.MaxPoint.X +
                             right.Bounds.MaxPoint.X)
                            * 0.5;

                        double h =
                            (Bh(left) + Bh(right))
                            * 0.5;

                        var derivedBounds =
                            new Extents3d(
                                new Point3d(
                                    x1,
                                    derivedCrossCenter - h * 0.5,
                                    opaque.Bounds.MinPoint.Z),
                                new Point3d(
                                    x2,
                                    derivedCrossCenter + h * 0.5,
                                    opaque.Bounds.MaxPoint.Z));

                        // The tolerance is 1.5% of the derived box's smaller side. The block's
                        // current bounds must fit inside the derived box within it, so the block
                        // is expanded to the slot it already occupies rather than moved.
                        double tol =
                            Math.Min(x2 - x1, h)
                            * 0.015;

                        if (!ContainsBox(
                                derivedBounds,
                                opaque.Bounds,
                                tol))
                            continue;

                        leftRef = left;
                        rightRef = right;
                        bounds = derivedBounds;

                        bestCrossDelta = crossDelta;
                    }
                }

                // When no pair qualified, the block is left untouched.
                if (leftRef == null ||
                    rightRef == null)
                {
                    continue;
                }

                opaque.Bounds = bounds;

                // The millimetre sizes are computed after the new bounds are assigned, so they
                // follow the recovered box.
                opaque.WidthMm =
                    Bw(opaque) *
                    mmPerUnit;

                opaque.HeightMm =
                    Bh(opaque) *
                    mmPerUnit;

                var paperAfter =
                    FrameGeometry.MatchStandard(
                        opaque.WidthMm,
                        opaque.HeightMm,
                        opt);

                // When the new size matches no standard paper, the previous paper label and sides
                // remain.
                if (paperAfter.HasValue)
                {
                    opaque.PaperLabel =
                        paperAfter.Value.Label;

                    opaque.PaperShortMm =
                        paperAfter.Value.ShortMm;

                    opaque.PaperLongMm =
                        paperAfter.Value.LongMm;
                }

                opaque.HasEmbeddedSheetEvidence =
                    true;

                // Confidence is raised to at least 25 above the configured minimum and is never
                // lowered.
                opaque.Confidence =
                    Math.Max(
                        opaque.Confidence,
                        opt.MinConfidence + 25);

                // Reasons accumulate, separated by a full-width semicolon.
                opaque.DetectReason =
                    string.IsNullOrWhiteSpace(
                        opaque.DetectReason)
                        ? "同列标准图框序列恢复"
                        : opaque.DetectReason +
                          "；同列标准图框序列恢复";

                recovered++;
            }

            if (recovered > 0)
            {
                Trace.Add(
                    string.Format(
                        "同列标准图框序列恢复匿名缺损纸张={0}",
                        recovered));
            }
        }


        /// <summary>
        /// Synthesizes missing sheets along a horizontal row. Inside an anchor sheet it finds a
        /// small repeated marker near the right edge, then finds copies of that marker at whole
        /// multiples of the sheet width to either side. At each such offset it places a copy of the
        /// anchor box. New candidates collect in a separate list and are appended only at the end,
        /// so the anchors and cells scanned here never include them.
        /// </summary>
        private static void RecoverMissingSheetsFromRepeatedInteriorRows(
            List<FrameCandidate> frames,
            FrameDetectOptions opt,
            double mmPerUnit)
        {
            // Four candidates are the least that can hold one anchor and three markers.
            if (frames == null || frames.Count < 4 || mmPerUnit <= 0) return;

            // Anchors are closed layer rectangles, or standard-size outlines backed by embedded or
            // title evidence. Their scale (the long box side in millimetres over the longer paper
            // side) must be common. For example, a long side of 84100 units at 1 mm per unit over
            // 841 mm paper gives 100.
            List<FrameCandidate> sheets = frames.Where(f =>
                (f.Source == FrameSource.LayerRect || (f.Source == FrameSource.StandardSize && (f.HasEmbeddedSheetEvidence || f.HasTitleBackedOuterEvidence))) &&
                f.IsClosedFrameShape && f.PaperLongMm > 0 && f.PaperShortMm > 0 && Bw(f) > 0 && Bh(f) > 0 &&
                IsCommonSheetScale(Math.Max(Bw(f), Bh(f)) * mmPerUnit / Math.Max(f.PaperLongMm, f.PaperShortMm))).ToList();
            // Block markers are blocks without sheet evidence that occur at least three times with
            // the same name, layer identity and sides rounded to one decimal; a block that appears
            // only twice is not a marker.
            HashSet<FrameCandidate> repeatedBlockMarkers = new HashSet<FrameCandidate>(frames.Where(f => f.Source == FrameSource.BlockName && !f.HasEmbeddedSheetEvidence && !f.HasTitleBackedOuterEvidence && Bw(f) > 0 && Bh(f) > 0)
                .GroupBy(f => f.Name + "|" + FrameLayerIdentity(f) + "|" + Math.Round(Math.Max(Bw(f), Bh(f)), 1) + "|" + Math.Round(Math.Min(Bw(f), Bh(f)), 1))
                .Where(g => g.Count() >= 3).SelectMany(g => g));
            // Cells form the marker pool: closed layer rectangles that matched no paper size, plus
            // the repeated blocks.
            List<FrameCandidate> cells = frames.Where(f =>
                ((f.Source == FrameSource.LayerRect && f.PaperLongMm <= 0 && f.PaperShortMm <= 0 && f.IsClosedFrameShape) ||
                 repeatedBlockMarkers.Contains(f)) &&
                Bw(f) > 0 && Bh(f) > 0).ToList();
            if (sheets.Count == 0 || cells.Count < 3) return;

            List<FrameCandidate> synthesized = new List<FrameCandidate>();
            foreach (FrameCandidate anchor in sheets)
            {
                // Records the list size so the loop can tell whether this anchor produced
                // anything.
                int synthesizedBefore = synthesized.Count;
                double sheetW = Bw(anchor);
                double sheetH = Bh(anchor);
                if (sheetW <= 0 || sheetH <= 0) continue;
                // Ratio of the long side to the short side; a 1189 x 841 sheet gives about 1.41.
                double span = Math.Max(sheetW, sheetH) / Math.Min(sheetW, sheetH);
                if (span > 3.0) continue; // planning tables also contain long rectangles and must not become sheets

                // A peer marker must be small: under 8% of the anchor's area, with its long side
                // under 30% of the anchor's height. It must also lie inside the anchor, with its
                // right edge within 16% of the sheet width of the anchor's right edge.
                List<FrameCandidate> peers = cells.Where(cell => BArea(cell) < BArea(anchor) * 0.08 && Math.Max(Bw(cell), Bh(cell)) < sheetH * 0.30 &&
                    ContainsBox(anchor.Bounds, cell.Bounds, sheetH * 0.01) &&
                    anchor.Bounds.MaxPoint.X - cell.Bounds.MaxPoint.X < sheetW * 0.16).ToList();
                foreach (FrameCandidate marker in peers)
                {
                    // Maps a column offset, counted in sheet widths, to the first matching copy
                    // found there. Slot 0 is the copy at the peer's own position.
                    Dictionary<int, FrameCandidate> slotToMarker = new Dictionary<int, FrameCandidate>();
                    foreach (FrameCandidate candidate in cells)
                    {
                        // A copy must be in the same space, be the same kind of marker, be within
                        // 2.5% in size and sit on the same row within 1.2% of the sheet height.
                        if (!SameSpace(marker, candidate) || !SameRepeatedInteriorMarker(marker, candidate) || !SameSizeWithin(marker, candidate, 0.025)) continue;
                        if (Math.Abs(candidate.Center.Y - marker.Center.Y) > sheetH * 0.012) continue;
                        // Example: with sheetW 84100, a peer at X 80000 and a copy at X 248500,
                        // raw is 2.0036 and slot is 2. The residual of 300 is under the 1009.2
                        // limit, so the copy is accepted. Slots beyond ten widths are ignored.
                        double raw = (candidate.Center.X - marker.Center.X) / sheetW;
                        int slot = (int)Math.Round(raw);
                        if (Math.Abs(slot) > 10 || Math.Abs(candidate.Center.X - marker.Center.X - slot * sheetW) > sheetW * 0.012) continue;
                        // When two copies fall in one slot, the first in cells order is kept.
                        if (!slotToMarker.ContainsKey(slot)) slotToMarker[slot] = candidate;
                    }
                    // At least three slots, including the peer's own, are required, so a single
                    // neighbouring copy does not create a sheet.
                    if (slotToMarker.Count < 3 || !slotToMarker.ContainsKey(0)) continue;

                    foreach (var kv in slotToMarker)
                    {
                        if (kv.Key == 0) continue;
                        double dx = kv.Key * sheetW;
                        // The proposed sheet is the anchor box shifted horizontally by the slot
                        // number times the sheet width, with Y and Z unchanged.
                        Extents3d bounds = new Extents3d(new Point3d(anchor.Bounds.MinPoint.X + dx, anchor.Bounds.MinPoint.Y, anchor.Bounds.MinPoint.Z),
                            new Point3d(anchor.Bounds.MaxPoint.X + dx, anchor.Bounds.MaxPoint.Y, anchor.Bounds.MaxPoint.Z));
                        // The copy in that slot must lie inside the shifted box, which rejects
                        // markers that line up but sit outside the anchor's vertical extent.
                        if (!ContainsBox(bounds, kv.Value.Bounds, sheetH * 0.012)) continue;
                        var proposed = new FrameCandidate { Bounds = bounds };
                        // Searches for a paper-matched frame in the same space as the anchor,
                        // within 3.5% in size, that overlaps the proposed box by at least 88% in
                        // both directions. Boxes already synthesized in this call are searched
                        // too.
                        FrameCandidate existing = frames.Concat(synthesized).FirstOrDefault(f =>
                            f.PaperLongMm > 0 && SameSpace(anchor, f) && SameSizeWithin(f, anchor, 0.035) &&
                            OverlapAreaRatio(f, proposed) >= 0.88 && OverlapAreaRatio(proposed, f) >= 0.88);
                        if (existing != null)
                        {
                            // An existing standard-size frame without embedded evidence gets a
                            // twin that carries evidence and at least its confidence; the existing
                            // frame itself stays in the list. Any other match adds nothing.
                            if (existing.Source == FrameSource.StandardSize && !existing.HasEmbeddedSheetEvidence)
                            {
                                synthesized.Add(new FrameCandidate { SourceId = kv.Value.SourceId, LayoutId = anchor.LayoutId, SpaceName = anchor.SpaceName, Source = FrameSource.StandardSize,
                                    Name = "重复图签定位恢复图框", Layer = anchor.Layer, Bounds = bounds,
                                    WidthMm = sheetW * mmPerUnit, HeightMm = sheetH * mmPerUnit, PaperLabel = anchor.PaperLabel, PaperShortMm = anchor.PaperShortMm,
                                    PaperLongMm = anchor.PaperLongMm, HasEmbeddedSheetEvidence = true, Confidence = Math.Max(existing.Confidence, opt.MinConfidence + 25),
                                    DetectReason = "同排重复图签等节距确认缺损外框" });
                            }
                            continue;
                        }
                        // The new sheet copies the anchor's paper data, layer and space, and takes
                        // its source id from the slot's marker.
                        synthesized.Add(new FrameCandidate { SourceId = kv.Value.SourceId, LayoutId = anchor.LayoutId, SpaceName = anchor.SpaceName, Source = FrameSource.StandardSize,
                            Name = "重复图签定位恢复图框", Layer = anchor.Layer, Bounds = bounds,
                            WidthMm = sheetW * mmPerUnit, HeightMm = sheetH * mmPerUnit, PaperLabel = anchor.PaperLabel, PaperShortMm = anchor.PaperShortMm,
                            PaperLongMm = anchor.PaperLongMm, HasEmbeddedSheetEvidence = true, Confidence = Math.Max(anchor.Confidence, opt.MinConfidence + 25),
                            DetectReason = "同排重复图签等节距恢复缺损外框" });
                    }
                    // Once one peer has produced sheets, the remaining peers of this anchor are
                    // skipped.
                    if (synthesized.Count > synthesizedBefore) break;
                }
            }
            // Appending to the caller's list means the new candidates appear in the same list
            // instance.
            if (synthesized.Count > 0)
            {
                frames.AddRange(synthesized);
                Trace.Add(string.Format("同排重复图签定位恢复缺损纸张={0}", synthesized.Count));
            }
        }

        /// <summary>
        /// Two markers match only when their sources match. Blocks must also match in name and
        /// layer identity, ignoring case; other sources are compared with SameFrameLayer.
        /// </summary>
        private static bool SameRepeatedInteriorMarker(FrameCandidate a, FrameCandidate b)
        {
            if (a == null || b == null || a.Source != b.Source) return false;
            return a.Source == FrameSource.BlockName
                ? string.Equals(a.Name ?? "", b.Name ?? "", StringComparison.OrdinalIgnoreCase) &&
                  string.Equals(FrameLayerIdentity(a), FrameLayerIdentity(b), StringComparison.OrdinalIgnoreCase)
                : SameFrameLayer(a, b);
        }

        /// <summary>
        /// A closed, strongly named standard outer frame that shares its edges
        /// with a smaller strongly named block of a different paper size
        /// replaces that block.
        /// </summary>
        private static
            List<FrameCandidate>
            PreferClosedStandardOuterOverPartialNamedBlock(
                List<FrameCandidate> frames,
                FrameDetectOptions opt)
        {
            // With fewer than two candidates nothing can be replaced. A null input returns a new
            // empty list, so callers must use the return value.
            if (frames == null ||
                frames.Count < 2)
                return frames ??
                       new List<FrameCandidate>();

            var drop =
                new HashSet<FrameCandidate>();

            // Replacements come only from closed layer rectangles with a paper match and strong
            // frame text in their name or layer.
            var closedOuters =
                frames.Where(f =>
                        f.Source ==
                            FrameSource.LayerRect &&
                        f.IsClosedFrameShape &&
                        f.PaperLongMm > 0 &&
                        f.PaperShortMm > 0 &&
                        IsStrongFrameText(
                            (f.Name + " " + f.Layer)
                            .ToUpperInvariant()))
                    .ToList();

            foreach (
                var partial
                in frames.Where(f =>
                    f.Source ==
                        FrameSource.BlockName &&
                    f.PaperLongMm > 0 &&
                    f.PaperShortMm > 0 &&
                    IsStrongFrameText(
                        (f.Name + " " + f.Layer)
                        .ToUpperInvariant())))
            {
                double pw = Bw(partial);
                double ph = Bh(partial);
                double pArea = BArea(partial);

                if (pw <= 0 ||
                    ph <= 0 ||
                    pArea <= 0)
                    continue;

                foreach (var outer in closedOuters)
                {
                    if (ReferenceEquals(partial, outer) ||
                        !SameSpace(
                            partial,
                            outer))
                        continue;

                    double ow = Bw(outer);
                    double oh = Bh(outer);
                    double oArea = BArea(outer);

                    // The outer must be 8% to 45% larger in area than the block, which excludes
                    // both near-duplicates and much larger enclosing boxes.
                    if (ow <= 0 ||
                        oh <= 0 ||
                        oArea <= pArea * 1.08 ||
                        oArea >= pArea * 1.45)
                        continue;

                    // Edge tolerance is 1.2% of the outer's short side.
                    double tol =
                        Math.Min(ow, oh) * 0.012;

                    if (!ContainsBox(
                            outer.Bounds,
                            partial.Bounds,
                            tol))
                        continue;

                    // sameSize holds when the widths agree, both vertical edges line up and either
                    // the top or the bottom edge lines up, so the outer extends the block along Y
                    // only. sameHeight is the same test with the axes swapped.
                    bool sameSize =
                        Math.Abs(ow - pw) <=
                            ow * 0.012 &&
                        Math.Abs(
                            outer.Bounds.MinPoint.X -
                            partial.Bounds.MinPoint.X)
                            <= tol &&
                        Math.Abs(
                            outer.Bounds.MaxPoint.X -
                            partial.Bounds.MaxPoint.X)
                            <= tol &&
                        (
                            Math.Abs(
                                outer.Bounds.MinPoint.Y -
                                partial.Bounds.MinPoint.Y)
                                <= tol ||
                            Math.Abs(
                                outer.Bounds.MaxPoint.Y -
                                partial.Bounds.MaxPoint.Y)
                                <= tol
                        );

                    bool sameHeight =
                        Math.Abs(oh - ph) <=
                            oh * 0.012 &&
                        Math.Abs(
                            outer.Bounds.MinPoint.Y -
                            partial.Bounds.MinPoint.Y)
                            <= tol &&
                        Math.Abs(
                            outer.Bounds.MaxPoint.Y -
                            partial.Bounds.MaxPoint.Y)
                            <= tol &&
                        (
                            Math.Abs(
                                outer.Bounds.MinPoint.X -
                                partial.Bounds.MinPoint.X)
                                <= tol ||
                            Math.Abs(
                                outer.Bounds.MaxPoint.X -
                                partial.Bounds.MaxPoint.X)
                                <= tol
                        );

                    if (!sameSize &&
                        !sameHeight)
                        continue;

                    double pShort =
                        Math.Min(pw, ph);

                    double oShort =
                        Math.Min(ow, oh);

                    // The short sides must differ clearly: the block's short side must be 65% to
                    // 92% of the outer's. Example: a 594 x 420 block inside a 594 x 500 outer
                    // gives 0.84 and an area ratio of about 1.19, both in range.
                    if (pShort < oShort * 0.65 ||
                        pShort > oShort * 0.92)
                        continue;

                    // True when the two paper matches differ by more than 5 mm or 5%, whichever is
                    // larger, on either side; equal paper sizes never lead to a replacement.
                    bool outerIsPaperScale =
                        Math.Abs(
                            partial.PaperLongMm -
                            outer.PaperLongMm)
                        >
                        Math.Max(
                            5,
                            outer.PaperLongMm *
                            0.05) ||
                        Math.Abs(
                            partial.PaperShortMm -
                            outer.PaperShortMm)
                        >
                        Math.Max(
                            5,
                            outer.PaperShortMm *
                            0.05);

                    if (!outerIsPaperScale)
                        continue;

                    // The outer takes over the evidence flag and gets a confidence at least 15
                    // above the block's.
                    outer.HasEmbeddedSheetEvidence =
                        true;

                    outer.Confidence =
                        Math.Max(
                            outer.Confidence,
                            partial.Confidence +
                            15);

                    outer.DetectReason =
                        string.IsNullOrWhiteSpace(
                            outer.DetectReason)
                            ? "标准闭合外框覆盖局部命名图框块"
                            : outer.DetectReason +
                              "；标准闭合外框覆盖局部命名图框块";

                    // Removal is deferred to a set because frames is still being enumerated.
                    drop.Add(partial);

                    Trace.Add(
                        "局部命名图框块替换为标准闭合外框 " +
                        string.Format(
                            "{0}x{1} -> ",
                            Math.Round(pw),
                            Math.Round(ph)) +
                        string.Format(
                            "{0}x{1}",
                            Math.Round(ow),
                            Math.Round(oh)));

                    // Each block is replaced by the first qualifying outer only.
                    break;
                }
            }

            // The same list instance is returned when nothing was dropped; otherwise a new
            // filtered list is returned.
            return drop.Count == 0
                ? frames
                : frames
                    .Where(f => !drop.Contains(f))
                    .ToList();
        }

        /// <summary>
        /// Accepts a scale within 0.1% of a listed value, with a floor of 0.001. For example, 99.95
        /// matches 100 but 99.8 does not, and zero or negative scales match nothing.
        /// </summary>
        private static bool IsCommonSheetScale(double scale)
        {
            double[] commonScales =
            {
                1, 2, 2.5, 4, 5, 10, 15, 20, 25,
                30, 40, 50, 60, 75, 80, 100,
                150, 200, 250, 300, 500, 1000
            };

            return commonScales.Any(value =>
                Math.Abs(scale - value) <=
                Math.Max(0.001, value * 0.001));
        }


        /// <summary>
        /// True for names starting with A$C or *, compared upper-cased with null treated as empty;
        /// the same test also appears inline in this file.
        /// </summary>
        private static bool IsOpaqueAnonymousName(string name)
        {
            string upper = (name ?? "").ToUpperInvariant();
            return upper.StartsWith("A$C") ||
                   upper.StartsWith("*");
        }

        /// <summary>
        /// Compares sorted long and short sides, so orientation does not matter, and measures each
        /// difference relative to the larger value. Example: 1000 x 700 against 700 x 980 gives
        /// 0.02 and 0, both within 0.025. Any non-positive side gives false.
        /// </summary>
        private static bool SameSizeWithin(FrameCandidate a, FrameCandidate b, double ratio)
        {
            double aLong = Math.Max(Bw(a), Bh(a));
            double aShort = Math.Min(Bw(a), Bh(a));
            double bLong = Math.Max(Bw(b), Bh(b));
            double bShort = Math.Min(Bw(b), Bh(b));
            if (aLong <= 0 || aShort <= 0 || bLong <= 0 || bShort <= 0) return false;
            return Math.Abs(aLong - bLong) / Math.Max(aLong, bLong) <= ratio &&
                   Math.Abs(aShort - bShort) / Math.Max(aShort, bShort) <= ratio;
        }


        private static bool IsTitleFieldHeading(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Strips whitespace, ASCII and full-width colons, equals signs, hyphens, underscores
            // and both slash kinds before comparing.
            string normalized =
                Regex
                .Replace(
                    value,
                   @"[\s:：=\-_/\\]+",
                    "")
                .Trim();

            string[] headings =
            {
                "版次",
                "版本",
                "图号",
                "图纸编号",
                "图纸号",
                "图名",
                "图纸名称",
                "图纸名",
                "备注",
                "附注",
                "日期",
                "比例",
                "设计",
                "制图",
                "校对",
                "审核",
                "审定"
            };

            // The match must be exact, so 图 号： matches 图号, but a heading followed by a value does
            // not.
            return headings.Any(h =>
                string.Equals(
                    normalized,
                    h,
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Standard-size and line-box candidates, title-like, non-frame or
        /// symbol names and unprotected layer rectangles are weak evidence.
        /// Title-backed outers and strongly named or explicit layout paper
        /// blocks are not.
        /// </summary>
        private static bool IsWeakGeometryCandidate(FrameCandidate f, FrameDetectOptions opt)
        {
            // Title-backed evidence is checked first and overrides every rule below, including the
            // source rule.
            if (f.HasTitleBackedOuterEvidence)
                return false;
            string text = (f.Name + " " + f.Layer).ToUpperInvariant();
            bool protectedName = IsStrongFrameText(text) || IsExplicitLayoutPaperBlock(f);
            bool titleName = IsTitleOrPubTitleCandidate(text);
            // Standard-size and line-box candidates are weak even when they have a strong name.
            if (f.Source == FrameSource.StandardSize || f.Source == FrameSource.LineBox) return true;
            if (titleName && !protectedName) return true;
            if (!protectedName && (IsLikelyNonFrameName(text, opt) || IsLikelySymbolName(text))) return true;
            // Any remaining unprotected layer rectangle is weak; protected candidates and
            // unflagged block candidates are not.
            return f.Source == FrameSource.LayerRect && !protectedName;
        }

        /// <summary>
        /// Reports whether f lies on any dominant block other than itself in the same layout and
        /// space. It counts either containment within a tolerance or, for candidates under 92% of
        /// the block's area, enough overlap.
        /// </summary>
        private static bool TouchesDominantBlock(FrameCandidate f, List<FrameCandidate> dominantBlocks, FrameDetectOptions opt)
        {
            double area = BArea(f);
            if (area <= 0) return false;
            foreach (var block in dominantBlocks)
            {
                if (ReferenceEquals(f, block)) continue;
                if (f.LayoutId != block.LayoutId) continue;
                if ((f.SpaceName ?? "") != (block.SpaceName ?? "")) continue;
                double blockArea = BArea(block); if (blockArea <= 0) continue;
                // Tolerance is the block's short side times the configured nesting ratio, never
                // less than 1.5%.
                double tol = Math.Min(Bw(block), Bh(block)) * Math.Max(opt.NestedContainTolRatio, 0.015);
                if (ContainsBox(block.Bounds, f.Bounds, tol)) return true;
                // More than 55% of f's own area lying inside the block counts as touching.
                if (area < blockArea * 0.92 && OverlapAreaRatio(f, block) >= 0.55) return true;
                // A candidate also touches when VerticalOverlapRatio(f, block) reaches 0.80 and
                // HorizontalOverlapRatio(block, f) reaches 0.55, even if its area share is lower.
                if (area < blockArea * 0.92 &&
                    VerticalOverlapRatio(f, block) >= 0.80 &&
                    HorizontalOverlapRatio(block, f) >= 0.55) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the fraction of inner's area that outer covers, so the result is not symmetric.
        /// Example: inner (0,0)-(10,10) against outer (5,0)-(20,10) gives 50/100 = 0.5, while
        /// swapping them gives 50/150, about 0.33. Disjoint boxes, or an inner without area, give
        /// 0.
        /// </summary>
        private static double OverlapAreaRatio(FrameCandidate inner, FrameCandidate outer)
        {
            double l = Math.Max(inner.Bounds.MinPoint.X, outer.Bounds.MinPoint.X);
            double r = Math.Min(inner.Bounds.MaxPoint.X, outer.Bounds.MaxPoint.X);
            double b = Math.Max(inner.Bounds.MinPoint.Y, outer.Bounds.MinPoint.Y);
            double t = Math.Min(inner.Bounds.MaxPoint.Y, outer.Bounds.MaxPoint.Y);
            double iw = Math.Max(0, r - l), ih = Math.Max(0, t - b);
            double area = BArea(inner);
            return area <= 0 ? 0 : (iw * ih) / area;
        }

        /// <summary>
        /// Dominant evidence is title backing, a whole-layout plot flag, a block with strong text
        /// or an explicit layout paper block, or a paper-matched layer rectangle with strong text.
        /// </summary>
        private static bool IsDominantFrameEvidence(FrameCandidate f)
        {
            if (f.HasTitleBackedOuterEvidence) return true;
            string text = (f.Name + " " + f.Layer).ToUpperInvariant();
            if (f.PlotWholeLayout) return true;
            if (f.Source == FrameSource.BlockName && (IsStrongFrameText(text) || IsExplicitLayoutPaperBlock(f))) return true;
            return f.Source == FrameSource.LayerRect && IsStrongFrameText(text) && f.PaperLongMm > 0;
        }

        /// <summary>
        /// Protects large anonymous blocks of at least 10000 x 14000 mm with a long-to-short ratio
        /// of 1.32 to 1.52, a window that contains the √2 proportion of ISO A sheets. Their paper
        /// label must contain neither 加长 nor PLUS.
        /// </summary>
        private static bool IsProtectedOpaqueBlockSheet(FrameCandidate f)
        {
            if (f.Source != FrameSource.BlockName) return false;
            if (f.PaperLongMm <= 0 || f.PaperShortMm <= 0) return false;
            double shortSide = Math.Min(f.WidthMm, f.HeightMm);
            double longSide = Math.Max(f.WidthMm, f.HeightMm);
            if (shortSide < 10000 || longSide < 14000) return false;
            double ratio = longSide / shortSide;
            if (ratio < 1.32 || ratio > 1.52) return false;
            string name = (f.Name ?? "").ToUpperInvariant();
            string label = (f.PaperLabel ?? "").ToUpperInvariant();
            bool anonymousBlock = name.StartsWith("A$C") || name.StartsWith("*");
            bool notExtended = !label.Contains("加长") && !label.Contains("PLUS");
            return anonymousBlock && notExtended;
        }

        /// <summary>
        /// Accepts block candidates with a paper match that are explicit layout paper blocks,
        /// whatever their size. Otherwise they must be at least 1000 x 1400 mm and either carry
        /// strong frame text or qualify as protected opaque sheets.
        /// </summary>
        private static bool IsAuthoritativeBlockSheetCandidate(FrameCandidate f)
        {
            if (f == null) return false;
            if (f.Source != FrameSource.BlockName) return false;
            if (f.PaperLongMm <= 0 || f.PaperShortMm <= 0) return false;

            if (IsExplicitLayoutPaperBlock(f))
                return true;

            double shortSide =
                Math.Min(f.WidthMm, f.HeightMm);
            double longSide =
                Math.Max(f.WidthMm, f.HeightMm);

            if (shortSide < 1000 ||
                longSide < 1400)
                return false;

            string text =
                (f.Name + " " + f.Layer)
                .ToUpperInvariant();

            if (IsStrongFrameText(text))
                return true;

            if (IsProtectedOpaqueBlockSheet(f))
                return true;

            return false;
        }
    }
}
