/*
 * Refines lists of detected frame candidates after drawing number, name and note text have been
 * attached, and checks whether top-level block references explicitly name a frame.
 * RefineAfterMetadata first calls DropNestedSemanticAccessoriesAfterMetadata, then works layout by
 * layout. In each layout it strips small or repeated boxes that sit inside stronger sheets, then
 * keeps or drops the remaining weak candidates based on the title evidence in that group. The
 * steps share the metadata, containment and area helpers below. They report what they removed by
 * adding counts to Trace.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadBatchPrint.Core.Plot;

namespace CadBatchPrint.Core.Frames
{
    internal static partial class FrameDetector
    {
        /// <summary>
        /// Looks only at depth-0 block references and returns true at the first one whose effective
        /// name or layer marks it as a frame. It returns false when there is none, including for an
        /// empty item list.
        /// </summary>
        private static bool HasExplicitTopLevelFrameReference(Transaction tr, IList<ScanItem> items,
            FrameDetectOptions opt)
        {
            var seen = new HashSet<ObjectId>();
            BlockReference br;
            foreach (var it in items)
            {
                if (it.Depth != 0 || (br = it.Ent as BlockReference) == null) continue;
                // Anonymous variants of one dynamic block share DynamicBlockTableRecord, so keying
                // on it tests each dynamic definition once rather than once per variant.
                var id = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                // HashSet.Add returns false for a definition already tested, so repeated
                // insertions of the same block cost nothing extra.
                if (!seen.Add(id)) continue;
                var name = BlockNameStrategy.EffectiveBlockName(tr, br) ?? string.Empty;
                // The layer route also needs a paper-size token in the name: "A3" and "a 1" match,
                // while "A10" and "A40" do not, because the lookahead rejects a following digit.
                if (FrameGeometry.AnyWildcardMatch(name, opt.BlockNamePatterns)
                    || BlockNameStrategy.LooksLikeNamedPaperBlock(name, opt)
                    || (FrameGeometry.AnyWildcardMatch(br.Layer, opt.FrameLayers)
                        && Regex.IsMatch(name, @"A\s*[0-4](?!\d)", RegexOptions.IgnoreCase)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns a null input as an empty list, and returns a list with fewer than two candidates
        /// unchanged, since every rule below compares one candidate against another.
        /// </summary>
        internal static List<FrameCandidate> RefineAfterMetadata(List<FrameCandidate> frames)
        {
            if (frames == null || frames.Count < 2) return frames ?? new List<FrameCandidate>();
            // Accessories are removed first, so a signature or table box cannot later act as an
            // outer frame or count as title evidence.
            frames = DropNestedSemanticAccessoriesAfterMetadata(frames);
            var pairedOuters = frames.Where(f => f.HasPairedLineBorderEvidence).ToList();
            // Drops a bare StandardSize candidate when it lies exactly inside a paired-line border
            // in the same space and covers under 4% of that border's area. For an 841×594 border
            // (499,554), the limit is 19,982, so a 100×100 box goes and a 210×297 box (62,370)
            // stays.
            frames = frames.Where(inner =>
                !(inner.Source == FrameSource.StandardSize && !inner.HasEmbeddedSheetEvidence
                    && !inner.HasTitleBackedOuterEvidence
                    && !HasUsefulMetadata(inner)
                    && !IsStrongFrameText((inner.Name + " " + inner.Layer).ToUpperInvariant()))
                || !pairedOuters.Any(outer => SameSpace(inner, outer)
                    && BArea(inner) < BArea(outer) * 0.04
                    && ContainsBox(outer.Bounds, inner.Bounds, 0.0))).ToList();
            // The earlier filters can leave fewer than two candidates, and then there is nothing
            // to compare.
            if (frames.Count < 2) return frames;
            var kept = new List<FrameCandidate>();
            int dropped = 0; int duplicateNested = 0;
            // Candidates are grouped by layout handle plus space name, so no rule below compares
            // frames from different layouts or spaces.
            foreach (var layoutGroup in frames.GroupBy(f => f.LayoutId.Handle.Value + "|" + f.SpaceName))
            {
                var group = layoutGroup.ToList();
                // Strong title-frame metadata is more specific than a
                // titled plot rectangle. Keep the largest metadata frame
                // for this job/group only.
                var duplicateMetadataNested = new HashSet<FrameCandidate>(group.Where(inner =>
                {
                    double innerArea = BArea(inner);
                    if (innerArea <= 0 || !HasUsefulMetadata(inner)) return false;
                    // The inner frame is treated as a duplicate when a larger frame on the same
                    // frame layer shares at least two metadata values, the inner covers under 78%
                    // of it, and it fits within a tolerance of 1% of the outer's shorter side. For
                    // a 420×297 outer, that means an inner area below 97,297 and a tolerance of
                    // 2.97.
                    return group.Any(outer => inner != outer
                        && SameFrameLayer(inner, outer) && HasSameSheetMetadata(inner, outer)
                        && BArea(outer) > 0
                        && innerArea < BArea(outer) * 0.78
                        && ContainsBox(outer.Bounds, inner.Bounds,
                            Math.Min(Bw(outer), Bh(outer)) * 0.010));
                }));
                if (duplicateMetadataNested.Count > 0)
                {
                    // Duplicates are removed before the later steps, so they can neither act as
                    // outers nor be kept.
                    group = group.Where(f => !duplicateMetadataNested.Contains(f)).ToList();
                    duplicateNested += duplicateMetadataNested.Count;
                }

                // A tiled job can contain hundreds of standard rectangles, so
                // nested checks are limited to real paper-size evidence. The
                // cap of 3 keeps tiny groups from being treated as
                // repeated schematic cells.
                var trustedStandardOuters = group
                    .Where(f => f.PaperLongMm > 0 && f.PaperShortMm > 0
                        && (HasUsefulMetadata(f) || f.HasEmbeddedSheetEvidence || IsDominantFrameEvidence(f)))
                    .ToList();
                var repeatedUntitledInteriorCells = new HashSet<FrameCandidate>();
                if (trustedStandardOuters.Count > 0)
                {
                    // Untitled layer rectangles are grouped by frame layer and by long and short
                    // side rounded to 0.1, so rotated copies share a family. Only families of
                    // three or more are considered.
                    foreach (var family in group
                        .Where(f => f.Source == FrameSource.LayerRect
                            && !HasUsefulMetadata(f)
                            && BArea(f) > 0)
                        .GroupBy(f => FrameLayerIdentity(f) + "|"
                            + Math.Round(Math.Max(Bw(f), Bh(f)), 1) + "|"
                            + Math.Round(Math.Min(Bw(f), Bh(f)), 1))
                        .Where(g => g.Count() >= 3))
                    {
                        var cells = family.ToList();
                        // A cell counts as nested when it is under 18% of a trusted outer's area,
                        // its long side is under 40% of the outer's short side, and it lies inside
                        // the outer with the 1% tolerance.
                        var nested = cells.Where(cell =>
                            trustedStandardOuters.Any(outer => outer != cell
                                && BArea(outer) > 0
                                && BArea(cell) < BArea(outer) * 0.18
                                && Math.Max(Bw(cell), Bh(cell))
                                    < Math.Min(Bw(outer), Bh(outer)) * 0.40
                                && ContainsBox(outer.Bounds, cell.Bounds,
                                    Math.Min(Bw(outer), Bh(outer)) * 0.010))).ToList();
                        // A family is removed only when at least three cells, and at least 80% of
                        // the family, are nested. In a family of 10, that needs 8 nested cells.
                        if (nested.Count >= 3 && nested.Count * 5 >= cells.Count * 4)
                            foreach (var cell in nested) repeatedUntitledInteriorCells.Add(cell);
                    }
                }
                if (repeatedUntitledInteriorCells.Count > 0)
                {
                    group = group.Where(f => !repeatedUntitledInteriorCells.Contains(f)).ToList();
                    // Trace records how many interior cells were filtered.
                    Trace.Add($"重复图签会签小格过滤={repeatedUntitledInteriorCells.Count}");
                }

                var layer = group.Where(f => f.Source == FrameSource.LayerRect).ToList();
                // The repeated-sheet cleanup runs only for groups with at least 50 layer
                // rectangles, so ordinary drawings skip it.
                if (layer.Count >= 50)
                {
                    // Repeated standard outers are layer rectangles with a recorded paper size
                    // that appear five or more times with the same frame layer and rounded
                    // dimensions.
                    var repeatedStandardOuters = layer
                        .Where(f => f.PaperLongMm > 0 && f.PaperShortMm > 0)
                        .GroupBy(f => FrameLayerIdentity(f) + "|"
                            + Math.Round(Math.Max(Bw(f), Bh(f)), 1) + "|"
                            + Math.Round(Math.Min(Bw(f), Bh(f)), 1))
                        .Where(g => g.Count() >= 5)
                        .SelectMany(g => g)
                        .ToList();
                    if (repeatedStandardOuters.Count > 0)
                    {
                        // Schematic title blocks often draw a core rectangle
                        // strictly inside a repeated standard sheet rectangle,
                        // possibly on another layer. Collect such nested
                        // families before the broader cleanup.
                        var repeatedCrossLayerNested = new HashSet<FrameCandidate>();
                        // Collects families of three or more untitled layer rectangles with no
                        // paper size, whatever their layer.
                        foreach (var family in layer
                            .Where(f => f.PaperLongMm <= 0 && f.PaperShortMm <= 0
                                && !HasUsefulMetadata(f))
                            .GroupBy(f => FrameLayerIdentity(f) + "|"
                                + Math.Round(Math.Max(Bw(f), Bh(f)), 1) + "|"
                                + Math.Round(Math.Min(Bw(f), Bh(f)), 1))
                            .Where(g => g.Count() >= 3))
                        {
                            var nested = family.Where(inner => repeatedStandardOuters.Any(outer =>
                                outer != inner
                                && BArea(inner) > 0 && BArea(inner) < BArea(outer) * 0.72
                                && ContainsBox(outer.Bounds, inner.Bounds,
                                    Math.Min(Bw(outer), Bh(outer)) * 0.010))).ToList();
                            // When at least 80% of a family sits inside a repeated outer under 72%
                            // of its area, that family is marked. The mark only waives the
                            // same-layer requirement in the removal step at 168; the geometry is
                            // checked again there.
                            if (nested.Count * 5 >= family.Count() * 4)
                                foreach (var inner in nested) repeatedCrossLayerNested.Add(inner);
                        }
                        var repeatedNestedStandardSizes = new HashSet<FrameCandidate>();
                        // Untitled StandardSize families are considered only when there are 20 or
                        // more repeated outers. They are marked when 80% of a family lies inside
                        // an outer and covers under 12% of its area.
                        if (repeatedStandardOuters.Count >= 20)
                        {
                            foreach (var family in group
                                .Where(f => f.Source == FrameSource.StandardSize
                                    && !HasUsefulMetadata(f))
                                .GroupBy(f => FrameLayerIdentity(f) + "|"
                                    + Math.Round(Math.Max(Bw(f), Bh(f)), 1) + "|"
                                    + Math.Round(Math.Min(Bw(f), Bh(f)), 1))
                                .Where(g => g.Count() >= 3))
                            {
                                var nested = family.Where(f =>
                                    repeatedStandardOuters.Any(outer =>
                                        BArea(f) > 0 && BArea(f) < BArea(outer) * 0.12
                                        && ContainsBox(outer.Bounds,
                                            f.Bounds, Math.Min(Bw(outer), Bh(outer)) * 0.010))).ToList();
                                if (nested.Count * 5 >= family.Count() * 4)
                                    foreach (var f in nested)
                                        repeatedNestedStandardSizes.Add(f);
                            }
                        }
                        int before = group.Count;
                        // Removes untitled layer rectangles without a paper size that lie inside a
                        // repeated outer on the same frame layer, or on any layer if marked above.
                        // It also removes the marked StandardSize candidates.
                        group = group.Where(f => !((f.Source == FrameSource.LayerRect
                                && f.PaperLongMm <= 0 && f.PaperShortMm <= 0
                                && !HasUsefulMetadata(f)
                                && repeatedStandardOuters.Any(outer =>
                                    outer != f && (SameFrameLayer(outer, f) || repeatedCrossLayerNested.Contains(f))
                                    && BArea(f) > 0 && BArea(f) < BArea(outer) * 0.72
                                    && ContainsBox(outer.Bounds, f.Bounds,
                                        Math.Min(Bw(outer), Bh(outer)) * 0.010)))
                            || (f.Source == FrameSource.StandardSize
                                && repeatedNestedStandardSizes.Contains(f)))).ToList();
                        // The removed count is the difference in group size, so one combined
                        // filter yields one trace number.
                        int nestedRepeatedRemoved = before - group.Count;
                        if (nestedRepeatedRemoved > 0)
                        {
                            Trace.Add($"重复标准外框内非标准表格过滤={nestedRepeatedRemoved}");
                        }
                    }
                }
                // A full repeated title-frame family is evidence by itself.
                // Do not propagate size metadata across repetitions: a
                // drawing may legitimately mix several plot sizes.
                var repeatedTitledBlocks = new HashSet<FrameCandidate>(group
                    .Where(f => f.Source == FrameSource.BlockReference
                        && f.PaperLongMm > 0 && HasUsefulMetadata(f))
                    .GroupBy(f => f.Name + "|" + Math.Round(f.PaperLongMm) + "|"
                        + Math.Round(f.PaperShortMm))
                    .Where(g => g.Count() >= 3)
                    .SelectMany(g => g));
                // Title evidence is a candidate with metadata that is either dominant frame
                // evidence or part of a block-reference family. Such a family needs three or more
                // blocks with the same name and the same rounded paper size.
                var titled = group.Where(f => HasUsefulMetadata(f)
                    && (IsDominantFrameEvidence(f) || repeatedTitledBlocks.Contains(f))).ToList();
                // Metadata-backed title layer frames count as evidence only when there are at
                // least 12 of them, so a few such rectangles do not steer the filtering.
                var strongTitled = group.Where(f => HasUsefulMetadata(f)
                    && IsMetadataBackedTitleLayerFrame(f)).ToList();
                var candidatesForLayerFamilies = titled.Concat(
                    strongTitled.Count >= 12 ? strongTitled : Enumerable.Empty<FrameCandidate>()).Distinct().ToList();
                // With fewer than three evidence candidates, the group has no reliable title
                // pattern, and everything left in it is kept.
                if (candidatesForLayerFamilies.Count < 3) { kept.AddRange(group); continue; }
                // Takes one representative per family of three or more evidence layer rectangles
                // sharing frame layer and rounded size. The representatives are seeds for matching
                // untitled rectangles.
                var titledLayerFamilies = candidatesForLayerFamilies
                    .Where(f => f.Source == FrameSource.LayerRect)
                    .GroupBy(f => FrameLayerIdentity(f) + "|"
                        + Math.Round(Math.Max(Bw(f), Bh(f)), 1) + "|"
                        + Math.Round(Math.Min(Bw(f), Bh(f)), 1))
                    .Where(g => g.Count() >= 3)
                    .Select(g => g.First())
                    .ToList();
                // Damaged sheets need not each keep enough individual text to
                // reproduce the inner title block. Preserve layer rectangles
                // dimensionally equivalent to an already proven title border.
                var untitledSizeEvidence = new HashSet<FrameCandidate>(group.Where(f =>
                    f.Source == FrameSource.LayerRect &&
                    titledLayerFamilies.Any(seed => SameFrameLayer(seed, f)
                        && SameSizeWithin(seed, f, 0.025))));
                // The full evidence set combines titled candidates with the untitled size matches;
                // Distinct removes overlap.
                var allTitled = candidatesForLayerFamilies.Concat(untitledSizeEvidence).Distinct().ToList();
                foreach (var f in group)
                {
                    // An untitled layer rectangle that is not a size match is dropped when it sits
                    // inside a larger evidence rectangle on the same frame layer. It must cover
                    // under 72% of that rectangle's area, with a 1% containment tolerance.
                    bool nestedInsideTrustedSheet =
                        f.Source == FrameSource.LayerRect
                        && !HasUsefulMetadata(f)
                        && !untitledSizeEvidence.Contains(f)
                        && allTitled.Any(outer => outer != f
                            && outer.Source == FrameSource.LayerRect
                            && SameFrameLayer(outer, f)
                            && BArea(f) > 0 && BArea(f) < BArea(outer) * 0.72
                            && ContainsBox(outer.Bounds, f.Bounds,
                                Math.Min(Bw(outer), Bh(outer)) * 0.010));
                    if (nestedInsideTrustedSheet)
                    {
                        dropped++;
                        continue;
                    }
                    // Any candidate with dominant, embedded-sheet, metadata or protected
                    // opaque-block evidence survives without further checks.
                    if (IsDominantFrameEvidence(f) || f.HasEmbeddedSheetEvidence || HasUsefulMetadata(f)
                        || IsProtectedOpaqueBlockSheet(f)) { kept.Add(f); continue; }
                    var text = (f.Name ?? "").ToUpperInvariant();
                    // Weak candidates are dropped when they are StandardSize or LineBox
                    // candidates, or non-closed block references whose uppercased name begins with
                    // "A$C" or "*". Every other weak candidate is kept.
                    bool protectedClass = f.Source == FrameSource.StandardSize ||
                        f.Source == FrameSource.LineBox ||
                        (f.Source == FrameSource.BlockReference && (text.StartsWith("A$C") || text.StartsWith("*")) && !f.IsClosedFrameShape);
                    if (protectedClass) dropped++;
                    else kept.Add(f);
                }
            }
            // Trace totals are written once, after all layout groups are processed.
            if (dropped > 0) Trace.Add($"标题证据族过滤弱候选={dropped}");
            if (duplicateNested > 0) Trace.Add($"同层重复图号图名内框过滤={duplicateNested}");
            return kept;
        }
        /// <summary>
        /// Removes title, signature and table boxes nested inside a qualifying outer frame in the
        /// same space. The final decision for each pair is delegated to
        /// FrameRefinementPolicy.ShouldDropNestedAccessory.
        /// </summary>
        private static List<FrameCandidate> DropNestedSemanticAccessoriesAfterMetadata(
            List<FrameCandidate> frames)
        {
            var drop = new HashSet<FrameCandidate>();
            foreach (var accessory in frames)
            {
                // Name and layer are joined and uppercased, so the Latin keywords match in any
                // case; Chinese words are unaffected by the case change.
                string text = (accessory.Name + " " + accessory.Layer).ToUpperInvariant();
                // Title-column signature, approval, and table groups are internal
                // sheet furniture even when their own border records A4.  Drop
                // them only when they are nested under a genuinely independent
                // trusted, embedded, or title-backed sheet.
                bool semanticAccessory =
                    IsTitleSignatureOrTableAccessory(text);
                // Boxes that plot a whole layout are never dropped here, even when their text
                // reads like an accessory.
                if (!semanticAccessory || accessory.PlotWholeLayout)
                    continue;
                double accessoryArea = BArea(accessory);
                if (accessoryArea <= 0) continue;
                // Every other frame is tried as the outer, and the first one the policy approves
                // ends the search (see the break at 302).
                foreach (var outer in frames)
                {
                    if (ReferenceEquals(accessory, outer) || !SameSpace(accessory, outer))
                        continue;
                    double outerArea = BArea(outer);
                    if (outerArea <= 0) continue;
                    // The containment tolerance is 1.2% of the outer's shorter side; for a
                    // 594-unit short side, that is about 7.13 units.
                    bool inner = ContainsBox(outer.Bounds, accessory.Bounds,
                        Math.Min(Bw(outer), Bh(outer)) * 0.012);
                    bool sameSheetMetadata = HasSameSheetMetadata(accessory, outer);
                    bool onlyHeadingMetadata = HasOnlyHeadingMetadata(accessory);
                    // Metadata counts as independent only when it is not a heading-only set and
                    // does not share two values with the outer.
                    bool independentMetadata = HasUsefulMetadata(accessory)
                        && !sameSheetMetadata && !onlyHeadingMetadata;
                    // An outer is trusted when it is dominant, embedded or title-backed, or when
                    // it has a paper size plus metadata. A closed shape with a paper size is also
                    // trusted when the accessory carries only headings or an explicit accessory
                    // word.
                    bool independentTrustedOuter = (IsDominantFrameEvidence(outer)
                        || outer.HasEmbeddedSheetEvidence || outer.HasTitleBackedOuterEvidence)
                        || (outer.PaperLongMm > 0 && outer.PaperShortMm > 0 && HasUsefulMetadata(outer))
                        || (outer.IsClosedFrameShape && outer.PaperLongMm > 0
                            && outer.PaperShortMm > 0 && (onlyHeadingMetadata
                                || IsExplicitAccessoryWord(text)));
                    // A closed box with a paper size and strong frame text may be its own sheet,
                    // unless its metadata repeats the outer's or is heading-only.
                    bool explicitIndependentSheet = accessory.IsClosedFrameShape
                        && accessory.PaperLongMm > 0 && accessory.PaperShortMm > 0
                        && IsStrongFrameText(text) && !sameSheetMetadata && !onlyHeadingMetadata;
                    // SameSpace is passed as true because frames in other spaces were already
                    // skipped above.
                    if (FrameRefinementPolicy.ShouldDropNestedAccessory(
                        new FrameRefinementPolicy.NestedAccessoryFacts
                        {
                            IsSemanticAccessory = semanticAccessory,
                            IsWholeLayout = accessory.PlotWholeLayout,
                            SameSpace = true,
                            IsContained = inner,
                            TrustedOuter = independentTrustedOuter,
                            InnerArea = accessoryArea,
                            OuterArea = outerArea,
                            HasIndependentMetadata = independentMetadata,
                            IsExplicitIndependentSheet = explicitIndependentSheet
                        }))
                    {
                        drop.Add(accessory);
                        break;
                    }
                }
            }
            if (drop.Count > 0)
                Trace.Add($"可信外框内图签/会签/签字附件过滤={drop.Count}");
            // When nothing is dropped, the same list instance is returned.
            return drop.Count == 0 ? frames
                : frames.Where(f => !drop.Contains(f)).ToList();
        }


        // True when every non-blank metadata value is only a title-field heading.
        private static bool HasOnlyHeadingMetadata(FrameCandidate frame)
        {
            // The null-conditional access lets a null frame produce three nulls, which the blank
            // filter removes.
            var values = new[] { frame?.DrawingNo, frame?.DrawingName, frame?.Note }
                .Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
            // A frame with no non-blank values returns false rather than vacuously true.
            return values.Count > 0 && values.All(IsTitleFieldHeading);
        }

        // Title, signature, approval, design and table words mark internal
        // sheet furniture.
        private static bool IsTitleSignatureOrTableAccessory(string text)
        {
            // Blank text returns false before any keyword test.
            if (string.IsNullOrWhiteSpace(text)) return false;
            return IsTitleOrPubTitleCandidate(text)
                || text.Contains("签字") || text.Contains("签名")
                || text.Contains("校审") || text.Contains("校核")
                || text.Contains("审核") || text.Contains("审定")
                || text.Contains("设计") || text.Contains("制图")
                || text.Contains("表格")
                || text.Contains("明细表") || text.Contains("材料表")
                || text.Contains("SCHEDULE")
                || text.Contains("TABLE");
        }

        /// <summary>
        /// A narrower keyword list than IsTitleSignatureOrTableAccessory: it drops the
        /// title-candidate check and the two design/drafting words, and adds one word not in that
        /// list.
        /// </summary>
        private static bool IsExplicitAccessoryWord(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            return text.Contains("签字") || text.Contains("签名")
                || text.Contains("会签") || text.Contains("校审")
                || text.Contains("校核") || text.Contains("审核")
                || text.Contains("审定")
                || text.Contains("表格") || text.Contains("明细表")
                || text.Contains("材料表") || text.Contains("SCHEDULE")
                || text.Contains("TABLE");
        }

        /// <summary>
        /// True when at least one of the three fields passes IsUsefulMetadataValue.
        /// </summary>
        private static bool HasUsefulMetadata(FrameCandidate f)
        {
            return IsUsefulMetadataValue(f?.DrawingNo)
                || IsUsefulMetadataValue(f?.DrawingName)
                || IsUsefulMetadataValue(f?.Note);
        }

        private static bool HasSameSheetMetadata(FrameCandidate a, FrameCandidate b)
        {
            // Suppression of a smaller inner/adjacent frame is limited to
            // candidates that identify the same title-block text. A
            // drawing-number/name pair is stronger than a mere note match:
            // technical drawing sets can legitimately repeat a note in adjacent
            // table/title cells while remaining separate sheets.
            int matches = 0;
            if (SameUsefulMetadataValue(a?.DrawingNo, b?.DrawingNo)) matches++;
            if (SameUsefulMetadataValue(a?.DrawingName, b?.DrawingName)) matches++;
            if (SameUsefulMetadataValue(a?.Note, b?.Note)) matches++;
            // Two of three fields must match. Equal number and name with different notes returns
            // true, while a matching note alone returns false.
            return matches >= 2;
        }

        private static bool SameUsefulMetadataValue(string first, string second)
        {
            if (!IsUsefulMetadataValue(first) || !IsUsefulMetadataValue(second)) return false;
            // Normalization strips whitespace, ASCII and full-width colons, equals signs, hyphens,
            // underscores and both slashes, then compares ignoring case. "NO-12/A" and "no 12a"
            // are equal.
            string Normalize(string value) => Regex.Replace(value,
                @"[\s:：=\-_/\\]+", string.Empty).Trim();
            return string.Equals(Normalize(first), Normalize(second),
                StringComparison.OrdinalIgnoreCase);
        }

        // Restrict metadata-backed title layers to exact standard paper sizes;
        // otherwise, ordinary local plotting rectangles, drawing legends,
        // and table sections can become misleading repeated-sheet owners.
        private static bool IsMetadataBackedTitleLayerFrame(FrameCandidate f)
        {
            // Needs both paper dimensions, which the surrounding code treats as a recorded
            // standard size.
            if (f == null || f.PaperLongMm <= 0 || f.PaperShortMm <= 0) return false;
            // Only layer rectangles and standard-size candidates qualify; block references and
            // line boxes return false.
            if (f.Source != FrameSource.LayerRect && f.Source != FrameSource.StandardSize)
                return false;
            string text = (f.Name + " " + f.Layer).ToUpperInvariant();
            return IsTitleOrPubTitleCandidate(text);
        }
        /// <summary>
        /// Rejects blank values and values that are only a title-field heading.
        /// </summary>
        private static bool IsUsefulMetadataValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || IsTitleFieldHeading(value)) return false;
            // Uses the same normalization as SameUsefulMetadataValue. "A-" becomes "A", with
            // length 1, and is rejected; "A1" is kept.
            var normalized = Regex.Replace(value, @"[\s:：=\-_/\\]+", string.Empty).Trim();
            // Single-character or tiny fragments are not useful evidence.
            return normalized.Length > 1;
        }
    }
}
