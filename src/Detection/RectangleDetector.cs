/*
 * Finds rectangular sheet frames among the occurrences passed to Apply and appends one SheetInfo
 * per accepted frame to the caller's sheet list. Apply first narrows the occurrences against
 * sheets already in that list. It then collects keyword-classified text labels, because almost
 * every later step scores shapes by the labels lying inside them. Several independent producers
 * then append to one shared candidate list, mostly through AddCandidate: closed polylines, proxy
 * entities, labelled block references, paired lines, connected line clusters and, only when no
 * sheets were supplied, drawing extents and a packed grid split. The surviving candidates are
 * filtered, converted to SheetInfo and summarised in EntityGrouper.ReportLines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Analysis;
using BlockSizing;
using Resources;

namespace Detection
{
    /// <summary>
    /// Holds no instance state besides the Kind property. The label list and candidate list are
    /// built fresh in each Apply call and passed down to the static helpers, so calls do not share
    /// data through this class.
    /// </summary>
    internal sealed class RectangleDetector : IDrawingSheetRule
    {
        /// <summary>
        /// Shared budget for one CollectSectionLabels call. A single counter runs across every
        /// top-level block reference. Once it reaches this value, later references get no labels
        /// from inside their definitions and the cap is logged once.
        /// </summary>
        private const int MaxInlineBlockRecursionEntities = 200000;

        public EntityKind Kind => EntityKind.Paper;

        /// <summary>
        /// The sheets list is both input and output. Sheets present on entry switch Apply into the
        /// stricter "explicit" mode, and new sheets are appended at its end. A null or empty
        /// candidateFeatures returns at once and leaves sheets untouched.
        /// </summary>
        public void Apply(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, IList<BlockOccurrence> candidateFeatures, SizingOptions options, double scale, List<SheetInfo> sheets)
        {
            if (candidateFeatures == null || candidateFeatures.Count == 0)
                return;
            // Snapshot copy. The filters below must compare only against the sheets that existed
            // on entry, not the ones this call appends later.
            List<SheetInfo> existingSheets = sheets.ToList();
            // Decides the mode for the rest of the method: extents and grid producers, IsClosed
            // scoring, the strict acceptance filter and the fallback all depend on this flag.
            bool hasExplicitSheets = existingSheets.Count > 0;
            IList<BlockOccurrence> featurePool = candidateFeatures;

            if (hasExplicitSheets)
            {
                // Keys combine the entity handle value with the layout name, so the same handle in
                // another layout counts as a different sheet.
                var sheetKeys = new HashSet<string>(existingSheets.Select(SheetKey));
                // Block ids of top-level block references for which no existing sheet passes
                // HasMatchingSheet. Any feature sharing one of these BlockId values is kept in the
                // pool below, even when its own key already has a sheet.
                var unmatchedBlockIds = new HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId>(candidateFeatures
                    .Where(feature => feature.Depth == 0 && feature.Entity is Autodesk.AutoCAD.DatabaseServices.BlockReference && !HasMatchingSheet(feature, existingSheets))
                    .Select(feature => feature.BlockId));
                // A feature is dropped when its key already has a sheet and one of three things
                // holds: the input has at least 50000 features, the feature is nested, or the
                // feature is itself a block reference. The unmatched-block rule overrides the
                // drop. Example with 1000 features: a top-level line whose key matches a sheet is
                // kept, while a nested line with the same key is dropped unless its BlockId is in
                // unmatchedBlockIds.
                featurePool = candidateFeatures
                    .Where(feature => !(sheetKeys.Contains(OccurrenceKey(feature)) && (candidateFeatures.Count >= 50000 || feature.Depth != 0 || feature.Entity is Autodesk.AutoCAD.DatabaseServices.BlockReference))
                        || unmatchedBlockIds.Contains(feature.BlockId))
                    .ToList();
                // If every feature is filtered out, the method returns without adding a report
                // line.
                if (featurePool.Count == 0)
                    return;
                // This report line is written only in explicit mode and only when some features
                // survived.
                EntityGrouper.ReportLines.Add(string.Format(LazyStrings.ExplicitSheetFilterFormat(), existingSheets.Count, unmatchedBlockIds.Count));
            }

            // Counts only top-level features of the filtered pool, and among them the block
            // references.
            int blockEntityCount = 0;
            int nestedBlockCount = 0;
            foreach (BlockOccurrence feature in featurePool)
            {
                if (feature.Depth != 0)
                    continue;
                blockEntityCount++;
                if (feature.Entity is Autodesk.AutoCAD.DatabaseServices.BlockReference)
                    nestedBlockCount++;
            }
            // Heavy-drawing guard, which needs both thresholds. With 160000 top-level features of
            // which 60000 are block references, detection stops with a report line. With 160000
            // and 40000 it continues.
            if (blockEntityCount >= 150000 && nestedBlockCount >= 50000)
            {
                EntityGrouper.ReportLines.Add(string.Format(LazyStrings.HeavyDrawingSkippedFormat(), blockEntityCount, nestedBlockCount));
                return;
            }
            // Labels must exist before any producer runs, because AddCandidate,
            // ProcessClosedPolylines and the line producers read their flags.
            List<TextLabel> labels = CollectSectionLabels(transaction, featurePool);
            // Shared list that every producer appends to. Its order matters later: the
            // explicit-mode GroupBy keeps the first candidate per key, so an earlier producer wins
            // over a later duplicate.
            var candidates = new List<FrameCandidate>();
            // Each producer catches its own per-entity exceptions. One failing entity skips only
            // that entity, never the whole pass.
            ProcessClosedPolylines(transaction, featurePool, options, scale, labels, candidates);
            ProcessProxyCandidates(featurePool, options, scale, labels, candidates);
            ProcessBlockReferenceCandidates(transaction, featurePool, options, scale, labels, candidates);
            ProcessLineRectangles(featurePool, options, scale, labels, candidates);
            ProcessLineClusters(featurePool, options, scale, labels, candidates);
            // Both producers below can emit candidates that span the whole drawing or split it
            // into cells, and they run only when no sheets were supplied.
            if (!hasExplicitSheets)
            {
                AddDrawingExtentsCandidate(featurePool, options, scale, candidates);
                // Must run after the other producers, because its unlabeled-grid rule reads how
                // many candidates already exist.
                ProcessPackedSectionGrid(featurePool, options, scale, labels, candidates);
            }
            if (hasExplicitSheets)
            {
                // IsClosed is computed only in explicit mode. Otherwise it keeps its default
                // false, and acceptance rests on IsSelected or IsLayerMatch alone.
                foreach (FrameCandidate candidate in candidates)
                    candidate.IsClosed = IsOuterBorderFrame(candidate, candidates, featurePool, options);
            }

            // A candidate is first accepted if it was label- or force-selected, sits on a matching
            // layer, or was judged an outer border frame.
            List<FrameCandidate> accepted = candidates.Where(candidate => candidate.IsSelected || candidate.IsLayerMatch || candidate.IsClosed).ToList();
            if (hasExplicitSheets)
            {
                // Explicit mode keeps a candidate only when three conditions all hold. First, it
                // is nested, a block reference, has a key with no existing sheet, or is an outer
                // border. Second, IsAcceptedCandidate agrees. Third, it is not a copy of an
                // existing sheet with the same key, meaning all four extent coordinates within
                // 0.01 drawing units. Duplicates are then collapsed by CandidateKey, keeping the
                // first.
                accepted = accepted
                    .Where(candidate => (candidate.Entity.Depth != 0
                            || candidate.Entity.Entity is Autodesk.AutoCAD.DatabaseServices.BlockReference
                            || !existingSheets.Any(sheet => SheetKey(sheet) == OccurrenceKey(candidate.Entity))
                            || candidate.IsClosed)
                        && IsAcceptedCandidate(candidate, existingSheets, options)
                        && !existingSheets.Any(sheet => SheetKey(sheet) == OccurrenceKey(candidate.Entity)
                            && Math.Abs(sheet.Extents.MinPoint.X - candidate.Extents.MinPoint.X) < 0.01
                            && Math.Abs(sheet.Extents.MinPoint.Y - candidate.Extents.MinPoint.Y) < 0.01
                            && Math.Abs(sheet.Extents.MaxPoint.X - candidate.Extents.MaxPoint.X) < 0.01
                            && Math.Abs(sheet.Extents.MaxPoint.Y - candidate.Extents.MaxPoint.Y) < 0.01))
                    .GroupBy(CandidateKey)
                    .Select(group => group.First())
                    .ToList();
            }
            else if (accepted.Count == 0)
            {
                // The fallback is used only in non-explicit mode when nothing was accepted. It may
                // still return null, in which case no sheet is added.
                FrameCandidate fallback = SelectFallbackFrame(featurePool, candidates);
                if (fallback != null)
                    accepted.Add(fallback);
            }

            foreach (FrameCandidate candidate in accepted)
            {
                // Width and Height are already scaled. When no size matches, PaperSize takes
                // LazyStrings.GetString42(), and ScaleFactor and Rotation stay 0.
                SheetSize? size = ScaleResolver.MatchSheetSize(candidate.Width, candidate.Height, options);
                var sheet = new SheetInfo();
                // These fields are what later calls match against: SheetKey reads SheetId's handle
                // and LayoutName, and HasMatchingSheet compares ViewportId with a feature's
                // BlockId.
                sheet.ViewportId = candidate.Entity.BlockId;
                sheet.SheetId = candidate.Entity.EntityId;
                sheet.LayoutName = candidate.Entity.LayoutName;
                sheet.Layout = candidate.Category;
                // The category string from the producer (for example a block name) goes to Label,
                // and the candidate's Label (its layer) goes to Title.
                sheet.Label = candidate.Kind;
                sheet.Title = candidate.Label;
                sheet.Extents = candidate.Extents;
                sheet.Width = candidate.Width;
                sheet.Height = candidate.Height;
                // Every sheet created here is marked selected and printed. HasMatchingSheet reads
                // both flags on later calls.
                sheet.IsSelected = true;
                sheet.IsPrinted = true;
                sheet.PaperSize = (size.HasValue ? size.Value.Name : null) ?? LazyStrings.GetString42();
                // ScaleFactor takes the matched size's Width and Rotation its Length.
                // HasMatchingSheet treats a sheet as sized only when both are positive, which is
                // true only for sheets whose size matched here.
                sheet.ScaleFactor = size.HasValue ? size.Value.Width : 0d;
                sheet.Rotation = size.HasValue ? size.Value.Length : 0d;
                sheets.Add(sheet);
            }

            // The summary is written only when something was found: a label, a candidate or an
            // accepted frame.
            if (accepted.Count > 0 || labels.Count > 0 || candidates.Count > 0)
            {
                EntityGrouper.ReportLines.Add((hasExplicitSheets ? LazyStrings.ExplicitContextPrefix() : LazyStrings.DetectionPrefix())
                    + LazyStrings.GetString78()
                    + string.Format(LazyStrings.DetectionSummaryFormat(), candidates.Count, accepted.Count, labels.Count));
            }
        }

        /// <summary>
        /// Produces the same shape of string as OccurrenceKey, so a SheetInfo and a BlockOccurrence
        /// can be compared by plain string equality. A null layout name becomes empty.
        /// </summary>
        private static string SheetKey(SheetInfo sheet)
        {
            return sheet.SheetId.Handle.Value.ToString() + LazyStrings.LookupString959() + (sheet.LayoutName ?? string.Empty);
        }

        /// <summary>
        /// Keyed on EntityId's handle, not BlockId, so every occurrence reached through the same
        /// top-level entity in a layout shares one key.
        /// </summary>
        private static string OccurrenceKey(BlockOccurrence feature)
        {
            return feature.EntityId.Handle.Value.ToString() + LazyStrings.LookupString959() + (feature.LayoutName ?? string.Empty);
        }

        /// <summary>
        /// Adds the extents, rounded to two decimals, to the occurrence key. Candidates from
        /// different producers that describe the same rectangle of the same owner therefore
        /// collapse into one group in Apply.
        /// </summary>
        private static string CandidateKey(FrameCandidate candidate)
        {
            return OccurrenceKey(candidate.Entity)
                + LazyStrings.LookupString959() + Math.Round(candidate.Extents.MinPoint.X, 2).ToString()
                + LazyStrings.LookupString959() + Math.Round(candidate.Extents.MinPoint.Y, 2).ToString()
                + LazyStrings.LookupString959() + Math.Round(candidate.Extents.MaxPoint.X, 2).ToString()
                + LazyStrings.LookupString959() + Math.Round(candidate.Extents.MaxPoint.Y, 2).ToString();
        }

        /// <summary>
        /// Returns true only when all of these hold: the candidate is top-level and not a block
        /// reference, its short side is at least 1000 scaled units, its aspect ratio is within 3%
        /// of the square root of 2, and it matches a sheet size. It also needs a same-owner inner
        /// frame with an even margin and at least eight same-owner features centred well inside it.
        /// </summary>
        private static bool IsOuterBorderFrame(FrameCandidate candidate, IList<FrameCandidate> candidates, IList<BlockOccurrence> features, SizingOptions options)
        {
            if (candidate.Entity.Depth != 0 || candidate.Entity.Entity is Autodesk.AutoCAD.DatabaseServices.BlockReference)
                return false;
            double shortSide = Math.Min(candidate.Width, candidate.Height);
            // The floor of 1 avoids dividing by zero. Example: 1189 x 841 gives ratio 1.4138, and
            // 1.4138 / 1.4142 is about 0.9997, a deviation well under 0.03, so the candidate
            // passes.
            double ratio = Math.Max(candidate.Width, candidate.Height) / Math.Max(1d, shortSide);
            if (shortSide < 1000d || Math.Abs(ratio / Math.Sqrt(2d) - 1d) > 0.03 || !ScaleResolver.MatchSheetSize(candidate.Width, candidate.Height, options).HasValue)
                return false;
            // Extents are in drawing units while Width and Height are scaled, so the gap tests
            // below work in drawing units.
            double extentWidth = candidate.Extents.MaxPoint.X - candidate.Extents.MinPoint.X;
            double extentHeight = candidate.Extents.MaxPoint.Y - candidate.Extents.MinPoint.Y;
            double minSide = Math.Min(extentWidth, extentHeight);
            // Looks for another top-level candidate with the same key whose area is 78% to 98% of
            // this one. Its four gaps to this frame's edges, sorted ascending, must meet four
            // limits: smallest at least 0.5% of the min side, largest at most 15% of it, third at
            // most 1.35 times the smallest, and largest at most 6 times the smallest. Example: min
            // side 841 and gaps 10, 10, 12, 25 pass every limit.
            bool hasInnerFrame = candidates.Any(other =>
            {
                if (other == candidate || other.Entity.Depth != 0 || OccurrenceKey(other.Entity) != OccurrenceKey(candidate.Entity))
                    return false;
                double[] gaps = new double[]
                {
                    other.Extents.MinPoint.X - candidate.Extents.MinPoint.X,
                    other.Extents.MinPoint.Y - candidate.Extents.MinPoint.Y,
                    candidate.Extents.MaxPoint.X - other.Extents.MaxPoint.X,
                    candidate.Extents.MaxPoint.Y - other.Extents.MaxPoint.Y
                };
                // Sorting discards which side each gap belongs to, so only how even the margins
                // are matters. A negative gap (the inner frame sticking out) fails the
                // smallest-gap limit.
                Array.Sort(gaps);
                double areaRatio = other.Width * other.Height / (candidate.Width * candidate.Height);
                return areaRatio >= 0.78 && areaRatio <= 0.98
                    && gaps[0] >= minSide * 0.005 && gaps[3] <= minSide * 0.15
                    && gaps[2] <= gaps[0] * 1.35 && gaps[3] <= gaps[0] * 6d;
            });
            if (!hasInnerFrame)
                return false;
            // Features whose GeometricExtents throws are skipped and not counted.
            int insideCount = 0;
            foreach (BlockOccurrence feature in features)
            {
                if (feature.Depth != 0 || OccurrenceKey(feature) != OccurrenceKey(candidate.Entity))
                    continue;
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.Extents3d extent = feature.Entity.GeometricExtents;
                    Autodesk.AutoCAD.Geometry.Point3d center = Center(extent);
                    // Short-circuit evaluation increments insideCount only for features whose
                    // centre lies inside a 4% inset on every side. The method returns as soon as
                    // the eighth such feature is found.
                    if (center.X > candidate.Extents.MinPoint.X + extentWidth * 0.04 && center.X < candidate.Extents.MaxPoint.X - extentWidth * 0.04
                        && center.Y > candidate.Extents.MinPoint.Y + extentHeight * 0.04 && center.Y < candidate.Extents.MaxPoint.Y - extentHeight * 0.04
                        && ++insideCount >= 8)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// A feature has a matching sheet when some existing sheet shares its BlockId (as
        /// ViewportId) and its key, and SheetRules.IsAspectValid accepts the criteria built from
        /// that sheet. The first accepting sheet returns true.
        /// </summary>
        private static bool HasMatchingSheet(BlockOccurrence feature, IList<SheetInfo> sheets)
        {
            List<SheetInfo> matches = sheets.Where(sheet => sheet.ViewportId == feature.BlockId && SheetKey(sheet) == OccurrenceKey(feature)).ToList();
            if (matches.Count == 0)
                return false;
            Autodesk.AutoCAD.DatabaseServices.Extents3d extent;
            bool hasExtent = ScaleResolver.TryGetGeometricExtents(feature.Entity, out extent);
            // Extents are moved by the occurrence transform so that they compare with sheet
            // extents in the same space. If the transform throws, the feature is treated as having
            // no extents.
            if (hasExtent && !feature.IsIdentityTransform)
            {
                try
                {
                    extent.TransformBy(feature.Transform);
                }
                catch
                {
                    hasExtent = false;
                }
            }
            // Without usable extents the feature area is 0, and that value still goes into the
            // criteria.
            double featureArea = hasExtent ? Math.Abs((extent.MaxPoint.X - extent.MinPoint.X) * (extent.MaxPoint.Y - extent.MinPoint.Y)) : 0d;
            foreach (SheetInfo sheet in matches)
            {
                double sheetArea = Math.Abs((sheet.Extents.MaxPoint.X - sheet.Extents.MinPoint.X) * (sheet.Extents.MaxPoint.Y - sheet.Extents.MinPoint.Y));
                // A sheet counts as sized only when the size fields Apply sets on a match are
                // positive and the sheet is selected or laid out as a block.
                bool isSized = sheet.Rotation > 0d && sheet.ScaleFactor > 0d && (sheet.IsSelected || sheet.Layout == EntityKind.Block);
                // Starts from the default struct, so any criteria field not set here keeps its
                // default value. The fields are filled as named.
                SheetRules.AspectCriteria criteria = default(SheetRules.AspectCriteria);
                criteria.IsSquare = sheet.IsLandscape || sheet.IsPrinted || sheet.HasError;
                criteria.IsSet = isSized;
                criteria.MinRatio = featureArea;
                criteria.MaxRatio = sheetArea;
                if (SheetRules.IsAspectValid(criteria))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rejects zero-area candidates. A candidate that passed IsOuterBorderFrame and is not
        /// enclosed by a larger same-key sheet is accepted outright. Everything else is decided by
        /// SheetRules.IsLayoutValid from five flags computed here.
        /// </summary>
        private static bool IsAcceptedCandidate(FrameCandidate candidate, IList<SheetInfo> sheets, SizingOptions options)
        {
            SheetSize? size = ScaleResolver.MatchSheetSize(candidate.Width, candidate.Height, options);
            // Tests the candidate's Kind string (the producer's category or block name) against
            // CultureNameValidator's pattern, not its geometry.
            bool hasNamedSize = CultureNameValidator.MatchesCultureNamePattern(candidate.Kind);
            bool isRecognized = size.HasValue | hasNamedSize;
            double candidateArea = Math.Abs((candidate.Extents.MaxPoint.X - candidate.Extents.MinPoint.X) * (candidate.Extents.MaxPoint.Y - candidate.Extents.MinPoint.Y));
            if (candidateArea <= 0d)
                return false;
            // True when an existing same-key sheet clearly encloses this candidate; see
            // MatchesBlockOwnerRectangle.
            bool isContained = sheets.Any(sheet => MatchesBlockOwnerRectangle(sheet, candidate, candidateArea));
            double shortSide = Math.Min(candidate.Width, candidate.Height);
            if (candidate.IsClosed && !isContained)
                return true;
            // Uses the same 5000 scaled-unit short-side threshold as the polyline and nested-line
            // margin checks.
            bool isLarge = shortSide >= 5000d;
            // True when an existing same-key sheet has nearly the same outline size, whatever the
            // orientation.
            bool hasSimilarSheet = sheets.Any(sheet => HasOutlineSizeMatch(sheet, candidate));
            return SheetRules.IsLayoutValid(new SheetRules.LayoutCriteria
            {
                IsEnabled = isRecognized,
                IsLocked = isContained,
                HasMargins = isLarge,
                HasBorder = hasNamedSize,
                IsAutoFit = hasSimilarSheet
            });
        }

        /// <summary>
        /// Requires the same key and a sheet area more than 15% larger than the candidate; for a
        /// candidate area of 100 the sheet must exceed 115. The candidate's centre must lie in the
        /// sheet, with ContainsPoint's 2.5% margin, and each candidate edge may stick out by at
        /// most 1.5% of the sheet's short side.
        /// </summary>
        private static bool MatchesBlockOwnerRectangle(SheetInfo sheet, FrameCandidate candidate, double candidateArea)
        {
            if (SheetKey(sheet) != OccurrenceKey(candidate.Entity))
                return false;
            double sheetArea = Math.Abs((sheet.Extents.MaxPoint.X - sheet.Extents.MinPoint.X) * (sheet.Extents.MaxPoint.Y - sheet.Extents.MinPoint.Y));
            if (sheetArea <= candidateArea * 1.15)
                return false;
            // Example: a 1000 x 700 sheet gives a tolerance of 10.5 drawing units.
            double tolerance = Math.Min(sheet.Extents.MaxPoint.X - sheet.Extents.MinPoint.X, sheet.Extents.MaxPoint.Y - sheet.Extents.MinPoint.Y) * 0.015;
            return ContainsPoint(sheet.Extents, Center(candidate.Extents))
                && candidate.Extents.MinPoint.X >= sheet.Extents.MinPoint.X - tolerance
                && candidate.Extents.MaxPoint.X <= sheet.Extents.MaxPoint.X + tolerance
                && candidate.Extents.MinPoint.Y >= sheet.Extents.MinPoint.Y - tolerance
                && candidate.Extents.MaxPoint.Y <= sheet.Extents.MaxPoint.Y + tolerance;
        }

        /// <summary>
        /// Compares long side with long side and short side with short side, so a rotated frame
        /// still matches. Each side gets a tolerance of 4% or 2 units, whichever is larger.
        /// Example: sheet 420 x 297 and candidate 300 x 421 give differences of 3 and 1 against
        /// tolerances of 11.88 and 16.8, so they match. A zero-sized sheet never matches.
        /// </summary>
        private static bool HasOutlineSizeMatch(SheetInfo sheet, FrameCandidate candidate)
        {
            if (SheetKey(sheet) != OccurrenceKey(candidate.Entity))
                return false;
            double candidateWidth = Math.Max(candidate.Width, candidate.Height);
            double candidateHeight = Math.Min(candidate.Width, candidate.Height);
            double outlineWidth = Math.Max(sheet.Width, sheet.Height);
            double outlineHeight = Math.Min(sheet.Width, sheet.Height);
            return outlineHeight > 0d && outlineWidth > 0d
                && Math.Abs(candidateHeight - outlineHeight) <= Math.Max(2d, outlineHeight * 0.04)
                && Math.Abs(candidateWidth - outlineWidth) <= Math.Max(2d, outlineWidth * 0.04);
        }

        /// <summary>
        /// Two passes. The first turns every DBText or MText among the features, at any depth, into
        /// a label. The second walks into the definitions of top-level block references, which
        /// reaches text inside blocks that the feature list does not itself carry.
        /// </summary>
        private static List<TextLabel> CollectSectionLabels(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, IList<BlockOccurrence> candidateFeatures)
        {
            var labels = new List<TextLabel>();
            foreach (BlockOccurrence candidateFeature in candidateFeatures)
            {
                try
                {
                    // Only DBText and MText give a label here. Every other entity type is skipped
                    // through the continue.
                    string text;
                    Autodesk.AutoCAD.Geometry.Point3d location;
                    var dbText = candidateFeature.Entity as Autodesk.AutoCAD.DatabaseServices.DBText;
                    if (dbText != null)
                    {
                        text = dbText.TextString;
                        location = dbText.Position;
                    }
                    else
                    {
                        var mText = candidateFeature.Entity as Autodesk.AutoCAD.DatabaseServices.MText;
                        if (mText != null)
                        {
                            text = mText.Contents;
                            location = mText.Location;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    // A flags value of 0 means no keyword group matched, so the text is ignored.
                    int flags = ClassifyLabelText(text);
                    if (flags == 0)
                        continue;
                    // The position is moved into the occurrence's transformed space, the same
                    // space producers use for their extents, so containment tests line up.
                    if (!candidateFeature.IsIdentityTransform)
                        location = location.TransformBy(candidateFeature.Transform);
                    // Handle receives the layout name. LabelRoleFlags and ProcessLineClusters
                    // compare label.Handle with a feature's LayoutName.
                    labels.Add(new TextLabel
                    {
                        EntityId = candidateFeature.EntityId,
                        BlockId = candidateFeature.BlockId,
                        Handle = candidateFeature.LayoutName,
                        Position = location,
                        Flags = flags
                    });
                }
                catch
                {
                }
            }
            // One budget and one capped flag for all references in this call.
            int scannedEntities = 0;
            bool wasCapped = false;
            foreach (BlockOccurrence candidateFeature in candidateFeatures)
            {
                if (scannedEntities >= MaxInlineBlockRecursionEntities)
                {
                    wasCapped = true;
                    break;
                }
                // Only top-level block references start a walk. Deeper references are reached by
                // recursion inside their definitions.
                if (candidateFeature.Depth != 0)
                    continue;
                var blockReference = candidateFeature.Entity as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                if (blockReference == null)
                    continue;
                try
                {
                    // Starts with the reference's own BlockTransform and a fresh path set. Labels
                    // found inside are attributed to this top-level reference's EntityId, BlockId
                    // and layout name, not to the nested entity.
                    CollectBlockLabelEntities(transaction, blockReference, blockReference.BlockTransform, candidateFeature.BlockId, candidateFeature.EntityId, candidateFeature.LayoutName, 0, new HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId>(), labels, ref scannedEntities, ref wasCapped);
                }
                catch
                {
                }
            }
            // Logged through LogOnce, so repeated capping does not repeat the message.
            if (wasCapped)
                EntityGrouper.LogOnce(string.Format(LazyStrings.LabelScanCappedFormat(), MaxInlineBlockRecursionEntities));
            return labels;
        }

        /// <summary>
        /// Depth-limited recursive walk over block definitions: depths 0 to 2, so at most three
        /// levels. blockStack holds the definitions on the current path only, so a cycle stops, but
        /// a definition reached again along a different branch is walked again.
        /// </summary>
        private static void CollectBlockLabelEntities(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference, Autodesk.AutoCAD.Geometry.Matrix3d transform, Autodesk.AutoCAD.DatabaseServices.ObjectId rootBlockId, Autodesk.AutoCAD.DatabaseServices.ObjectId ownerEntityId, string ownerHandle, int recursionDepth, HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId> blockStack, List<TextLabel> labels, ref int scannedEntities, ref bool wasCapped)
        {
            // blockStack.Add returns false when this definition is already on the path, which
            // stops recursive block cycles.
            if (recursionDepth > 2 || blockReference.BlockTableRecord.IsNull || !blockStack.Add(blockReference.BlockTableRecord))
                return;
            // The record was just added to blockStack, and this early return bypasses the finally
            // below, so it is removed here.
            if (scannedEntities >= MaxInlineBlockRecursionEntities)
            {
                wasCapped = true;
                blockStack.Remove(blockReference.BlockTableRecord);
                return;
            }
            try
            {
                var record = transaction.GetObject(blockReference.BlockTableRecord, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                // This return runs inside the try, so the finally still removes the record from
                // blockStack.
                if (record == null)
                    return;
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId childId in record)
                {
                    // Pre-increment counts every child object, text or not. The child that brings
                    // the count to the cap is not processed: with the counter at 199999, the next
                    // child makes it 200000 and the loop breaks.
                    if (++scannedEntities >= MaxInlineBlockRecursionEntities)
                    {
                        wasCapped = true;
                        break;
                    }
                    var entity = transaction.GetObject(childId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                    if (entity == null)
                        continue;
                    try
                    {
                        // text stays null for non-text entities. ClassifyLabelText returns 0 for
                        // null, so no label is added, but a block reference still recurses below.
                        string text = null;
                        var location = Autodesk.AutoCAD.Geometry.Point3d.Origin;
                        var dbText = entity as Autodesk.AutoCAD.DatabaseServices.DBText;
                        if (dbText != null)
                        {
                            text = dbText.TextString;
                            location = dbText.Position;
                        }
                        else
                        {
                            var mText = entity as Autodesk.AutoCAD.DatabaseServices.MText;
                            if (mText != null)
                            {
                                text = mText.Contents;
                                location = mText.Location;
                            }
                        }
                        int flags = ClassifyLabelText(text);
                        if (flags != 0)
                        {
                            labels.Add(new TextLabel
                            {
                                EntityId = ownerEntityId,
                                BlockId = rootBlockId,
                                Handle = ownerHandle,
                                Position = location.TransformBy(transform),
                                Flags = flags
                            });
                        }
                        var nestedReference = entity as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                        // The outer transform is multiplied by the nested BlockTransform, so
                        // nested coordinates are mapped by the inner reference first and then by
                        // the outer ones.
                        if (nestedReference != null)
                            CollectBlockLabelEntities(transaction, nestedReference, transform * nestedReference.BlockTransform, rootBlockId, ownerEntityId, ownerHandle, recursionDepth + 1, blockStack, labels, ref scannedEntities, ref wasCapped);
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                blockStack.Remove(blockReference.BlockTableRecord);
            }
        }

        /// <summary>
        /// Returns bit flags: 1, 2 and 4 for three keyword groups. A text can set several bits at
        /// once. Null or whitespace text gives 0.
        /// </summary>
        private static int ClassifyLabelText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;
            // Two tokens are replaced with LazyStrings.GetString42() and the result is upper-cased
            // with the invariant culture before the ordinal Contains tests below.
            string normalized = text.Replace(LazyStrings.GetString78(), LazyStrings.GetString42()).Replace(LazyStrings.LabelStripToken(), LazyStrings.GetString42()).ToUpperInvariant();
            int flags = 0;
            if (normalized.Contains(LazyStrings.LoadString700()) || normalized.Contains(LazyStrings.PrimaryLabelKeyword2()) || normalized.Contains(LazyStrings.PrimaryLabelKeyword3()))
                flags |= 1;
            if (normalized.Contains(LazyStrings.LoadString729()) || normalized.Contains(LazyStrings.SecondaryLabelKeyword2()) || normalized.Contains(LazyStrings.SecondaryLabelKeyword3()))
                flags |= 2;
            if (normalized.Contains(LazyStrings.TertiaryLabelKeyword()))
                flags |= 4;
            return flags;
        }

        /// <summary>
        /// Considers polylines at any depth. The shape test, transformed extents, label flags and
        /// SheetRules.IsMarginValid are all checked before a candidate is added with the Model
        /// category and without forced selection.
        /// </summary>
        private static void ProcessClosedPolylines(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, IList<BlockOccurrence> features, SizingOptions options, double scale, IList<TextLabel> labels, List<FrameCandidate> candidates)
        {
            foreach (BlockOccurrence feature in features)
            {
                try
                {
                    var polyline = feature.Entity as Autodesk.AutoCAD.DatabaseServices.Polyline;
                    // For lightweight polylines, the result of ScaleResolver.TryGetVertices is
                    // taken as the rectangle test.
                    bool isRectangle = polyline != null && ScaleResolver.TryGetVertices(polyline);
                    var polyline2d = feature.Entity as Autodesk.AutoCAD.DatabaseServices.Polyline2d;
                    if (!isRectangle && polyline2d != null)
                        isRectangle = IsAxisAlignedRectangle(transaction, polyline2d, options.DefaultMargin);
                    Autodesk.AutoCAD.DatabaseServices.Extents3d extent;
                    // Entities that are neither polyline type still go through these steps, but
                    // they are dropped by the shape test further down because all three shape
                    // conditions are false for them.
                    if (!ScaleResolver.TryGetGeometricExtents(feature.Entity, out extent))
                        continue;
                    if (!feature.IsIdentityTransform)
                        extent.TransformBy(feature.Transform);
                    bool isClosed = (polyline != null && polyline.Closed) || (polyline2d != null && polyline2d.Closed);
                    // For nested features, labels must also share the feature's BlockId.
                    int flags = LabelRoleFlags(feature, extent, labels, feature.Depth > 0);
                    bool hasLabel = flags != 0;
                    // All sizes from here on are in scaled units.
                    double shortSide = Math.Min(Math.Abs(extent.MaxPoint.X - extent.MinPoint.X), Math.Abs(extent.MaxPoint.Y - extent.MinPoint.Y)) * scale;
                    double width = Math.Abs(extent.MaxPoint.X - extent.MinPoint.X) * scale;
                    double height = Math.Abs(extent.MaxPoint.Y - extent.MinPoint.Y) * scale;
                    bool layerMatch = ScaleResolver.AnyPatternMatches(feature.Entity.Layer, options.ExtendedPaperNames);
                    bool sizeMatch = ScaleResolver.MatchSheetSize(width, height, options).HasValue;
                    // Flag bit 1 feeds HasPrint and bits 2 or 4 feed HasPlot. SheetRules decides
                    // from these flags; a rejected shape gets no candidate.
                    if (!SheetRules.IsMarginValid(new SheetRules.MarginCriteria
                    {
                        IsValidMargin = feature.Depth > 0,
                        HasPaperSize = hasLabel,
                        HasPrint = (flags & 1) != 0,
                        HasPlot = (flags & 6) != 0,
                        IsLandscape = layerMatch,
                        HasCustom = sizeMatch,
                        IsExact = shortSide >= 5000d
                    }))
                    {
                        continue;
                    }
                    // An open lightweight polyline with at least four vertices whose ends lie
                    // within 1 scaled unit of each other is treated as closed. It qualifies only
                    // when layer, label and sheet size all match as well.
                    bool isNearlyClosed = polyline != null && !polyline.Closed && polyline.NumberOfVertices >= 4
                        && polyline.StartPoint.DistanceTo(polyline.EndPoint) * scale <= 1d
                        && layerMatch && hasLabel && sizeMatch;
                    // Keeps a shape that is a rectangle, or is closed with a label and a short
                    // side of at least 180 scaled units, or is nearly closed as defined above.
                    if (!isRectangle && !(isClosed && hasLabel && shortSide >= 180d) && !isNearlyClosed)
                        continue;
                    AddCandidate(feature, extent, feature.Entity.Layer, EntityKind.Model, LazyStrings.PolylineFrameCategory(), options, scale, labels, candidates, false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// True only for a closed 2D polyline with exactly four distinct vertices whose edges are
        /// two horizontal and two vertical within the angle tolerance. The tolerance never drops
        /// below 1 degree. Example: at 1 degree the sine is about 0.01745, and an edge with dx 100
        /// and dy 1 gives about 0.0100, so it counts as horizontal.
        /// </summary>
        private static bool IsAxisAlignedRectangle(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, Autodesk.AutoCAD.DatabaseServices.Polyline2d polyline, double angleToleranceDegrees)
        {
            if (!polyline.Closed)
                return false;
            var points = new List<Autodesk.AutoCAD.Geometry.Point2d>();
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId vertexId in polyline)
            {
                // Reads each vertex through the transaction. Objects that are not Vertex2d are
                // ignored.
                var vertex = transaction.GetObject(vertexId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Vertex2d;
                if (vertex != null)
                    points.Add(new Autodesk.AutoCAD.Geometry.Point2d(vertex.Position.X, vertex.Position.Y));
            }
            // A repeated closing vertex is dropped only when there are more than four points, so a
            // five-point closed rectangle becomes four.
            if (points.Count > 4 && points[0].GetDistanceTo(points[points.Count - 1]) < 1e-07)
                points.RemoveAt(points.Count - 1);
            if (points.Count != 4)
                return false;
            double sinTolerance = Math.Sin(Math.Max(1d, angleToleranceDegrees) * Math.PI / 180d);
            int horizontalEdges = 0;
            int verticalEdges = 0;
            for (int index = 0; index < 4; index++)
            {
                Autodesk.AutoCAD.Geometry.Point2d start = points[index];
                Autodesk.AutoCAD.Geometry.Point2d end = points[(index + 1) % 4];
                double dx = end.X - start.X;
                double dy = end.Y - start.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length edge rejects the shape, and it also prevents the division below.
                if (length <= 1e-08)
                    return false;
                if (Math.Abs(dy) / length <= sinTolerance)
                    horizontalEdges++;
                else if (Math.Abs(dx) / length <= sinTolerance)
                    verticalEdges++;
                else
                    return false;
            }
            return horizontalEdges == 2 && verticalEdges == 2;
        }

        /// <summary>
        /// Only top-level block references whose BlockId owns at least one label, from either
        /// collection pass, become candidates. They are always force-selected, so label placement
        /// inside the extent is not checked here.
        /// </summary>
        private static void ProcessBlockReferenceCandidates(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, IList<BlockOccurrence> features, SizingOptions options, double scale, IList<TextLabel> labels, List<FrameCandidate> candidates)
        {
            var labelBlockIds = new HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId>(labels.Select(label => label.BlockId));
            foreach (BlockOccurrence feature in features)
            {
                if (feature.Depth != 0 || !labelBlockIds.Contains(feature.BlockId))
                    continue;
                var blockReference = feature.Entity as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                if (blockReference == null)
                    continue;
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.Extents3d extent;
                    // If the API extents are unavailable, the extents are rebuilt from the
                    // definition's children; without either, the reference is skipped.
                    if (!ScaleResolver.TryGetGeometricExtents(blockReference, out extent) && !TryGetBlockReferenceGraphicExtents(transaction, blockReference, out extent))
                        continue;
                    string blockName = SheetSizeDetector.GetBlockName(transaction, blockReference);
                    // A blank block name falls back to a fixed category string. The Block category
                    // is what HasMatchingSheet's sized test accepts on later calls.
                    AddCandidate(feature, extent, blockReference.Layer, EntityKind.Block, string.IsNullOrWhiteSpace(blockName) ? LazyStrings.BlockFrameCategory() : blockName, options, scale, labels, candidates, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns true only if at least one visible child in the definition, or its nested blocks,
        /// gave extents. Any exception during the walk returns false and discards the partial
        /// union.
        /// </summary>
        private static bool TryGetBlockReferenceGraphicExtents(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, Autodesk.AutoCAD.DatabaseServices.BlockReference blockReference, out Autodesk.AutoCAD.DatabaseServices.Extents3d extent)
        {
            extent = new Autodesk.AutoCAD.DatabaseServices.Extents3d();
            bool foundExtent = false;
            int inspectedEntityCount = 0;
            try
            {
                CollectModelProxyBoundsExtents(transaction, blockReference.BlockTableRecord, blockReference.BlockTransform, 0, new HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId>(), ref extent, ref foundExtent, ref inspectedEntityCount);
            }
            catch
            {
                return false;
            }
            return foundExtent;
        }

        /// <summary>
        /// Unions child extents transformed into the reference's space. A child with its own
        /// extents is added directly and not recursed into. Only block references that fail
        /// TryGetGeometricExtents are descended, up to depth 3, with one shared budget of about
        /// 50000 inspected children.
        /// </summary>
        private static void CollectModelProxyBoundsExtents(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, Autodesk.AutoCAD.DatabaseServices.ObjectId entityId, Autodesk.AutoCAD.Geometry.Matrix3d transform, int recursionDepth, HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId> blockStack, ref Autodesk.AutoCAD.DatabaseServices.Extents3d extent, ref bool foundExtent, ref int inspectedEntityCount)
        {
            // Stops on depth, budget, a null id, or a definition already on the current path,
            // which is how cycles are cut.
            if (recursionDepth > 3 || inspectedEntityCount > 50000 || entityId.IsNull || !blockStack.Add(entityId))
                return;
            try
            {
                var record = transaction.GetObject(entityId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.BlockTableRecord;
                if (record == null)
                    return;
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId childId in record)
                {
                    if (++inspectedEntityCount > 50000)
                        break;
                    var child = transaction.GetObject(childId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) as Autodesk.AutoCAD.DatabaseServices.Entity;
                    if (child == null || !child.Visible)
                        continue;
                    try
                    {
                        Autodesk.AutoCAD.DatabaseServices.Extents3d childExtent;
                        if (ScaleResolver.TryGetGeometricExtents(child, out childExtent))
                        {
                            childExtent.TransformBy(transform);
                            // The first child with extents initialises the union, because a
                            // default Extents3d would wrongly include its own corner points.
                            if (!foundExtent)
                            {
                                extent = childExtent;
                                foundExtent = true;
                            }
                            else
                                extent.AddExtents(childExtent);
                            continue;
                        }
                        var nestedReference = child as Autodesk.AutoCAD.DatabaseServices.BlockReference;
                        if (nestedReference != null)
                        {
                            CollectModelProxyBoundsExtents(transaction, nestedReference.BlockTableRecord, transform * nestedReference.BlockTransform, recursionDepth + 1, blockStack, ref extent, ref foundExtent, ref inspectedEntityCount);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                blockStack.Remove(entityId);
            }
        }

        /// <summary>
        /// Top-level proxy entities become candidates when a label of the same EntityId lies inside
        /// their extents (with ContainsPoint's margin) or their layer matches a paper pattern.
        /// </summary>
        private static void ProcessProxyCandidates(IList<BlockOccurrence> features, SizingOptions options, double scale, IList<TextLabel> labels, List<FrameCandidate> candidates)
        {
            foreach (BlockOccurrence feature in features)
            {
                if (feature.Depth != 0)
                    continue;
                var proxy = feature.Entity as Autodesk.AutoCAD.DatabaseServices.ProxyEntity;
                if (proxy == null)
                    continue;
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.Extents3d extent;
                    if (!ScaleResolver.TryGetGeometricExtents(proxy, out extent))
                        continue;
                    if (!feature.IsIdentityTransform)
                        extent.TransformBy(feature.Transform);
                    // Matches on EntityId only, without comparing the layout name as
                    // LabelRoleFlags does.
                    bool hasLabel = labels.Any(label => label.EntityId == feature.EntityId && ContainsPoint(extent, label.Position));
                    bool layerMatch = ScaleResolver.AnyPatternMatches(proxy.Layer, options.ExtendedPaperNames);
                    if (!hasLabel && !layerMatch)
                        continue;
                    AddCandidate(feature, extent, proxy.Layer, EntityKind.Model, LazyStrings.ProxyFrameCategory(), options, scale, labels, candidates, false);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds rectangles from loose Line entities. Axis-aligned lines are grouped by owner,
        /// layout, layer and nesting block. Pairs of horizontal lines with matching X spans are
        /// then tried, and both ends must be confirmed by a vertical line.
        /// </summary>
        private static void ProcessLineRectangles(IList<BlockOccurrence> features, SizingOptions options, double scale, IList<TextLabel> labels, List<FrameCandidate> candidates)
        {
            // Same angle tolerance as IsAxisAlignedRectangle, with a floor of 1 degree.
            double sinTolerance = Math.Sin(Math.Max(1d, options.DefaultMargin) * Math.PI / 180d);
            var segments = new List<LineSegment>();
            foreach (BlockOccurrence feature in features)
            {
                var line = feature.Entity as Autodesk.AutoCAD.DatabaseServices.Line;
                if (line == null)
                    continue;
                try
                {
                    Autodesk.AutoCAD.Geometry.Point3d start = feature.IsIdentityTransform ? line.StartPoint : line.StartPoint.TransformBy(feature.Transform);
                    Autodesk.AutoCAD.Geometry.Point3d end = feature.IsIdentityTransform ? line.EndPoint : line.EndPoint.TransformBy(feature.Transform);
                    double dx = end.X - start.X;
                    double dy = end.Y - start.Y;
                    double length = Math.Sqrt(dx * dx + dy * dy);
                    // Lines shorter than 0.5 scaled units are skipped. This also removes
                    // zero-length lines before the division below.
                    if (length * scale < 0.5)
                        continue;
                    // If the tolerance exceeds 45 degrees a line can qualify as both; it is then
                    // stored as horizontal.
                    bool isHorizontal = Math.Abs(dy) / length <= sinTolerance;
                    bool isVertical = Math.Abs(dx) / length <= sinTolerance;
                    if (!isHorizontal && !isVertical)
                        continue;
                    segments.Add(new LineSegment
                    {
                        Source = feature,
                        MinX = Math.Min(start.X, end.X),
                        MaxX = Math.Max(start.X, end.X),
                        MinY = Math.Min(start.Y, end.Y),
                        MaxY = Math.Max(start.Y, end.Y),
                        IsHorizontal = isHorizontal,
                        Layer = line.Layer ?? LazyStrings.GetString42()
                    });
                }
                catch
                {
                }
            }
            int skippedGroups = 0;
            // Lines from different owners, layouts, layers or nesting blocks never pair with each
            // other.
            foreach (IGrouping<string, LineSegment> group in segments.GroupBy(SegmentGroupKey))
            {
                List<LineSegment> groupSegments = group.ToList();
                bool layerMatch = ScaleResolver.AnyPatternMatches(groupSegments[0].Layer, options.ExtendedPaperNames);
                // Groups over 5000 lines (layer match) or 2000 lines (otherwise) are counted and
                // skipped, to bound the pairing work.
                if (groupSegments.Count > (layerMatch ? 5000 : 2000))
                {
                    skippedGroups++;
                    continue;
                }
                // Only the 800 longest lines per direction take part, ordered longest first, so
                // large outer borders are paired earliest.
                List<LineSegment> horizontals = groupSegments.Where(segment => segment.IsHorizontal).OrderByDescending(segment => segment.Length).Take(800).ToList();
                List<LineSegment> verticals = groupSegments.Where(segment => !segment.IsHorizontal).OrderByDescending(segment => segment.Length).Take(800).ToList();
                if (horizontals.Count < 2 || verticals.Count < 2)
                    continue;
                int comparisons = 0;
                for (int first = 0; first < horizontals.Count; first++)
                {
                    for (int second = first + 1; second < horizontals.Count; second++)
                    {
                        // At most 80000 horizontal pairs are tried per group. Both loops stop once
                        // the cap is passed.
                        if (++comparisons > 80000)
                            break;
                        LineSegment lower = horizontals[first];
                        LineSegment upper = horizontals[second];
                        // Width is the mean length of the two horizontals. Height is the distance
                        // between their centre Y values.
                        double width = (lower.Length + upper.Length) * 0.5;
                        double height = Math.Abs((lower.MinY + lower.MaxY - upper.MinY - upper.MaxY) * 0.5);
                        if (width <= 0d || height <= 0d)
                            continue;
                        double shortSide = Math.Min(width, height) * scale;
                        double longSide = Math.Max(width, height) * scale;
                        // Rejects near-square shapes (ratio below 1.12), shapes wider than
                        // options.MaxAspectRatio, and shapes shorter than 1 scaled unit.
                        if (shortSide < 1d || longSide / shortSide < 1.12 || longSide / shortSide > options.MaxAspectRatio)
                            continue;
                        // The tolerance is the smaller of 0.75 scaled units expressed in drawing
                        // units and 1.5% of the short side, with a floor of 1e-05. Example: at
                        // scale 1 with 420 x 297, min(0.75, 4.455) gives 0.75.
                        double tolerance = Math.Max(1e-05, Math.Min(0.75 / Math.Max(scale, 1e-09), Math.Min(width, height) * 0.015));
                        if (Math.Abs(lower.MinX - upper.MinX) > tolerance || Math.Abs(lower.MaxX - upper.MaxX) > tolerance)
                            continue;
                        // Left and right average the two lines' ends. Bottom and top use MinY,
                        // since a horizontal line's MinY and MaxY are nearly equal.
                        double left = (lower.MinX + upper.MinX) * 0.5;
                        double right = (lower.MaxX + upper.MaxX) * 0.5;
                        double bottom = Math.Min(lower.MinY, upper.MinY);
                        double top = Math.Max(lower.MinY, upper.MinY);
                        // A vertical line must sit at each end and span from bottom to top within
                        // the tolerance.
                        if (!HasVerticalAt(verticals, left, bottom, top, tolerance) || !HasVerticalAt(verticals, right, bottom, top, tolerance))
                            continue;
                        var extent = new Autodesk.AutoCAD.DatabaseServices.Extents3d(new Autodesk.AutoCAD.Geometry.Point3d(left, bottom, 0d), new Autodesk.AutoCAD.Geometry.Point3d(right, top, 0d));
                        // Top-level sources pass directly. Nested ones must pass the same margin
                        // rule as nested polylines.
                        if (!IsNestedCandidateAccepted(lower.Source, extent, groupSegments[0].Layer, options, scale, labels))
                            continue;
                        // The candidate is attributed to the lower line's occurrence.
                        AddCandidate(lower.Source, extent, groupSegments[0].Layer, EntityKind.Sheet, LazyStrings.LinePairFrameCategory(), options, scale, labels, candidates, false);
                    }
                    if (comparisons > 80000)
                        break;
                }
            }
            if (skippedGroups > 0)
                EntityGrouper.LogOnce(string.Format(LazyStrings.LineGroupsSkippedFormat(), skippedGroups));
        }

        /// <summary>
        /// The nesting part uses the BlockId handle only for nested sources. All top-level lines of
        /// one owner, layout and layer share a single group.
        /// </summary>
        private static string SegmentGroupKey(LineSegment segment)
        {
            BlockOccurrence source = segment.Source;
            string nesting = source.Depth > 0 ? LazyStrings.NestedKeyPrefix() + source.BlockId.Handle.Value.ToString() : LazyStrings.TopLevelKeyMarker();
            return source.EntityId.Handle.Value.ToString() + LazyStrings.LookupString959() + (source.LayoutName ?? string.Empty) + LazyStrings.LookupString959() + (segment.Layer ?? string.Empty) + LazyStrings.LookupString959() + nesting;
        }

        /// <summary>
        /// Always true for top-level features. A nested feature goes through
        /// SheetRules.IsMarginValid with labels matched on its BlockId and the same flag mapping
        /// used by ProcessClosedPolylines.
        /// </summary>
        private static bool IsNestedCandidateAccepted(BlockOccurrence feature, Autodesk.AutoCAD.DatabaseServices.Extents3d extent, string layer, SizingOptions options, double scale, IList<TextLabel> labels)
        {
            if (feature.Depth == 0)
                return true;
            double width = Math.Abs(extent.MaxPoint.X - extent.MinPoint.X) * scale;
            double height = Math.Abs(extent.MaxPoint.Y - extent.MinPoint.Y) * scale;
            double shortSide = Math.Min(width, height);
            int flags = LabelRoleFlags(feature, extent, labels, true);
            return SheetRules.IsMarginValid(new SheetRules.MarginCriteria
            {
                IsValidMargin = true,
                HasPaperSize = flags != 0,
                HasPrint = (flags & 1) != 0,
                HasPlot = (flags & 6) != 0,
                IsLandscape = ScaleResolver.AnyPatternMatches(layer, options.ExtendedPaperNames),
                HasCustom = ScaleResolver.MatchSheetSize(width, height, options).HasValue,
                IsExact = shortSide >= 5000d
            });
        }

        /// <summary>
        /// Reads only MinX, because a vertical segment's MinX and MaxX are nearly equal.
        /// </summary>
        private static bool HasVerticalAt(IList<LineSegment> verticals, double x, double bottom, double top, double tolerance)
        {
            foreach (LineSegment segment in verticals)
            {
                if (Math.Abs(segment.MinX - x) <= tolerance && segment.MinY <= bottom + tolerance && segment.MaxY >= top - tolerance)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike ProcessLineRectangles, only lines on layers matching ExtendedPaperNames are used.
        /// Lines that touch are merged into connected clusters with a union-find. Each cluster with
        /// two or more lines per direction becomes the bounding box of those lines, but only if a
        /// label lies inside it.
        /// </summary>
        private static void ProcessLineClusters(IList<BlockOccurrence> features, SizingOptions options, double scale, IList<TextLabel> labels, List<FrameCandidate> candidates)
        {
            double sinTolerance = Math.Sin(Math.Max(1d, options.DefaultMargin) * Math.PI / 180d);
            var segments = new List<LineSegment>();
            foreach (BlockOccurrence feature in features)
            {
                var line = feature.Entity as Autodesk.AutoCAD.DatabaseServices.Line;
                if (line == null || !ScaleResolver.AnyPatternMatches(line.Layer, options.ExtendedPaperNames))
                    continue;
                try
                {
                    Autodesk.AutoCAD.Geometry.Point3d start = feature.IsIdentityTransform ? line.StartPoint : line.StartPoint.TransformBy(feature.Transform);
                    Autodesk.AutoCAD.Geometry.Point3d end = feature.IsIdentityTransform ? line.EndPoint : line.EndPoint.TransformBy(feature.Transform);
                    double dx = end.X - start.X;
                    double dy = end.Y - start.Y;
                    double length = Math.Sqrt(dx * dx + dy * dy);
                    // Explicit zero-length guard before dividing by length.
                    if (length <= 1e-09 || length * scale < 0.5)
                        continue;
                    bool isHorizontal = Math.Abs(dy) / length <= sinTolerance;
                    bool isVertical = Math.Abs(dx) / length <= sinTolerance;
                    if (!isHorizontal && !isVertical)
                        continue;
                    segments.Add(new LineSegment
                    {
                        Source = feature,
                        MinX = Math.Min(start.X, end.X),
                        MaxX = Math.Max(start.X, end.X),
                        MinY = Math.Min(start.Y, end.Y),
                        MaxY = Math.Max(start.Y, end.Y),
                        IsHorizontal = isHorizontal,
                        Layer = line.Layer ?? LazyStrings.GetString42()
                    });
                }
                catch
                {
                }
            }
            int skippedGroups = 0;
            foreach (IGrouping<string, LineSegment> group in segments.GroupBy(SegmentGroupKey))
            {
                List<LineSegment> groupSegments = group.ToList();
                // Fewer than four lines cannot form a frame. More than 600 are counted and
                // skipped, because the pair loop below checks every pair.
                if (groupSegments.Count < 4)
                    continue;
                if (groupSegments.Count > 600)
                {
                    skippedGroups++;
                    continue;
                }
                // 0.75 scaled units expressed in drawing units. The scale is floored at 1e-09 to
                // avoid dividing by zero.
                double tolerance = Math.Max(1e-06, 0.75 / Math.Max(scale, 1e-09));
                int[] parents = Enumerable.Range(0, groupSegments.Count).ToArray();
                Func<int, int> findRoot = null;
                // Declared null first so that the lambda can call itself. Each lookup rewrites
                // parents along the path to point at the root (path compression).
                findRoot = index => parents[index] != index ? (parents[index] = findRoot(parents[index])) : index;
                // Attaches the second root under the first. There is no rank, so the compression
                // in findRoot is what keeps the chains short.
                Action<int, int> unionSets = (first, second) =>
                {
                    int firstRoot = findRoot(first);
                    int secondRoot = findRoot(second);
                    if (firstRoot != secondRoot)
                        parents[secondRoot] = firstRoot;
                };
                for (int first = 0; first < groupSegments.Count; first++)
                {
                    for (int second = first + 1; second < groupSegments.Count; second++)
                    {
                        if (SegmentsTouch(groupSegments[first], groupSegments[second], tolerance))
                            unionSets(first, second);
                    }
                }
                // Grouping every index by its final root gives the connected components.
                List<IGrouping<int, int>> clusters = Enumerable.Range(0, groupSegments.Count).GroupBy(findRoot).ToList();
                int acceptedClusters = 0;
                foreach (IGrouping<int, int> cluster in clusters)
                {
                    List<LineSegment> clusterSegments = cluster.Select(index => groupSegments[index]).ToList();
                    // A cluster needs at least four lines, with at least two horizontal and two
                    // vertical.
                    if (clusterSegments.Count < 4
                        || clusterSegments.Count(segment => segment.IsHorizontal) < 2
                        || clusterSegments.Count(segment => !segment.IsHorizontal) < 2)
                    {
                        continue;
                    }
                    // The candidate is the cluster's bounding box. The lines do not have to close
                    // a rectangle.
                    double minX = clusterSegments.Min(segment => segment.MinX);
                    double maxX = clusterSegments.Max(segment => segment.MaxX);
                    double minY = clusterSegments.Min(segment => segment.MinY);
                    double maxY = clusterSegments.Max(segment => segment.MaxY);
                    var extent = new Autodesk.AutoCAD.DatabaseServices.Extents3d(new Autodesk.AutoCAD.Geometry.Point3d(minX, minY, 0d), new Autodesk.AutoCAD.Geometry.Point3d(maxX, maxY, 0d));
                    BlockOccurrence source = clusterSegments[0].Source;
                    if (!IsNestedCandidateAccepted(source, extent, clusterSegments[0].Layer, options, scale, labels))
                        continue;
                    // Unlike the line-pair producer, a label inside the box is required for both
                    // top-level and nested sources.
                    if (LabelRoleFlags(source, extent, labels, source.Depth > 0) == 0)
                        continue;
                    acceptedClusters++;
                    AddCandidate(source, extent, clusterSegments[0].Layer, EntityKind.Sheet, LazyStrings.LineClusterFrameCategory(), options, scale, labels, candidates, false);
                }
                // The per-group diagnostic is written only when the group's owner has a label in
                // the same layout.
                if (labels.Any(label => label.EntityId == groupSegments[0].Source.EntityId
                    && string.Equals(label.Handle ?? string.Empty, groupSegments[0].Source.LayoutName ?? string.Empty, StringComparison.Ordinal)))
                {
                    EntityGrouper.ReportLines.Add(string.Format(LazyStrings.LineClusterReportFormat(), groupSegments[0].Layer, groupSegments.Count, clusters.Count, acceptedClusters));
                }
            }
            if (skippedGroups > 0)
                EntityGrouper.LogOnce(string.Format(LazyStrings.LineClustersSkippedFormat(), skippedGroups));
        }

        /// <summary>
        /// Parallel lines touch when they lie on the same coordinate and their spans overlap, both
        /// within the tolerance. A horizontal and a vertical line touch when each line's position
        /// lies within the other's span, so L, T and cross joints all count. Example: (0,0)-(100,0)
        /// and x=100 from y 0 to 50 touch.
        /// </summary>
        private static bool SegmentsTouch(LineSegment first, LineSegment second, double tolerance)
        {
            if (first.IsHorizontal && second.IsHorizontal)
                return Math.Abs(first.MinY - second.MinY) <= tolerance && first.MinX <= second.MaxX + tolerance && second.MinX <= first.MaxX + tolerance;
            if (!first.IsHorizontal && !second.IsHorizontal)
                return Math.Abs(first.MinX - second.MinX) <= tolerance && first.MinY <= second.MaxY + tolerance && second.MinY <= first.MaxY + tolerance;
            LineSegment horizontal = first.IsHorizontal ? first : second;
            LineSegment vertical = first.IsHorizontal ? second : first;
            return vertical.MinX >= horizontal.MinX - tolerance && vertical.MinX <= horizontal.MaxX + tolerance
                && horizontal.MinY >= vertical.MinY - tolerance && horizontal.MinY <= vertical.MaxY + tolerance;
        }

        /// <summary>
        /// Adds the whole database extents as one selected Paper candidate, but only when all of
        /// these hold: there are at least 20 features, the scale is exactly 10, the database has
        /// undefined insertion units, the scaled size matches a sheet, and the matched name lacks
        /// the LookupString1169 token.
        /// </summary>
        private static void AddDrawingExtentsCandidate(IList<BlockOccurrence> features, SizingOptions options, double scale, List<FrameCandidate> candidates)
        {
            if (features == null || features.Count < 20 || Math.Abs(scale - 10d) > 1e-09)
                return;
            BlockOccurrence first = features.FirstOrDefault(feature => feature.Depth == 0);
            // When no top-level feature exists, FirstOrDefault yields a default occurrence with a
            // null Entity, and the method returns.
            if (first.Entity == null || first.Entity.Database == null || first.Entity.Database.Insunits != Autodesk.AutoCAD.DatabaseServices.UnitsValue.Undefined)
                return;
            try
            {
                Autodesk.AutoCAD.DatabaseServices.Database database = first.Entity.Database;
                var extent = new Autodesk.AutoCAD.DatabaseServices.Extents3d(database.Extmin, database.Extmax);
                double width = Math.Abs(database.Extmax.X - database.Extmin.X) * scale;
                double height = Math.Abs(database.Extmax.Y - database.Extmin.Y) * scale;
                SheetSize? size = ScaleResolver.MatchSheetSize(width, height, options);
                if (!size.HasValue || (size.Value.Name ?? string.Empty).Contains(LazyStrings.LookupString1169()))
                    return;
                // IsSelected true makes Apply accept this candidate without label checks.
                candidates.Add(new FrameCandidate
                {
                    Entity = first,
                    Extents = extent,
                    Width = width,
                    Height = height,
                    Label = string.Empty,
                    Category = EntityKind.Paper,
                    Kind = LazyStrings.DrawingExtentsCategory(),
                    IsSelected = true,
                    IsLayerMatch = false
                });
                EntityGrouper.ReportLines.Add(string.Format(LazyStrings.DrawingExtentsFormat(), Math.Round(width), Math.Round(height)));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Treats the drawing as several equal sheets packed side by side. It needs at least two
        /// labels, or no labels with at least three candidates already found. It also needs at
        /// least 20 top-level features with extents. At most one split is added.
        /// </summary>
        private static void ProcessPackedSectionGrid(IList<BlockOccurrence> features, SizingOptions options, double scale, IList<TextLabel> labels, List<FrameCandidate> candidates)
        {
            if (features == null || labels == null)
                return;
            // The candidates null check is done only here; later code uses the list without
            // checking.
            bool isUnlabeledGrid = labels.Count == 0 && candidates != null && candidates.Count >= 3;
            if (labels.Count < 2 && !isUnlabeledGrid)
                return;
            bool foundExtent = false;
            var extent = new Autodesk.AutoCAD.DatabaseServices.Extents3d();
            var centers = new List<Tuple<Autodesk.AutoCAD.DatabaseServices.ObjectId, Autodesk.AutoCAD.Geometry.Point3d>>();
            BlockOccurrence owner = default(BlockOccurrence);
            bool hasOwner = false;
            foreach (BlockOccurrence feature in features)
            {
                if (feature.Depth != 0)
                    continue;
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.Extents3d featureExtent;
                    if (!ScaleResolver.TryGetGeometricExtents(feature.Entity, out featureExtent))
                        continue;
                    if (!feature.IsIdentityTransform)
                        featureExtent.TransformBy(feature.Transform);
                    if (!foundExtent)
                    {
                        extent = featureExtent;
                        foundExtent = true;
                        // The owner is the first top-level feature with extents. Only centres and
                        // labels with its EntityId are counted per cell later.
                        owner = feature;
                        hasOwner = true;
                    }
                    else
                        extent.AddExtents(featureExtent);
                    centers.Add(Tuple.Create(feature.EntityId, Center(featureExtent)));
                }
                catch
                {
                }
            }
            if (!foundExtent || !hasOwner || centers.Count < 20)
                return;
            // Count captured before any cells are added; TrySplitGrid's unlabeled rule uses it.
            int existingCount = candidates.Count;
            try
            {
                Autodesk.AutoCAD.DatabaseServices.Database database = owner.Entity.Database;
                // Non-degenerate database extents replace the union of feature extents. The union
                // is kept if reading them throws.
                if (database != null && database.Extmax.X > database.Extmin.X && database.Extmax.Y > database.Extmin.Y)
                    extent = new Autodesk.AutoCAD.DatabaseServices.Extents3d(database.Extmin, database.Extmax);
            }
            catch
            {
            }
            double width = extent.MaxPoint.X - extent.MinPoint.X;
            double height = extent.MaxPoint.Y - extent.MinPoint.Y;
            if (width <= 0d || height <= 0d)
                return;
            EntityGrouper.ReportLines.Add(string.Format(LazyStrings.PackedGridWidthFormat(), Math.Round(width * scale, 1))
                + string.Format(LazyStrings.PackedGridHeightFormat(), Math.Round(height * scale, 1), centers.Count)
                + string.Format(LazyStrings.PackedGridCountsFormat(), labels.Count, existingCount));
            // Tries columns 2, rows 2, columns 3, rows 3 and so on up to 20. The first successful
            // split returns, so fewer divisions win.
            for (int divisions = 2; divisions <= 20; divisions++)
            {
                if (TrySplitGrid(true, divisions, extent, width, height, owner, centers, labels, options, scale, existingCount, candidates))
                    return;
                if (TrySplitGrid(false, divisions, extent, width, height, owner, centers, labels, options, scale, existingCount, candidates))
                    return;
            }
        }

        /// <summary>
        /// Succeeds when one cell matches a sheet size closely and enough centres and labels of the
        /// owner fall in each cell. On success it appends one selected Paper candidate per cell and
        /// a report line.
        /// </summary>
        private static bool TrySplitGrid(bool splitAlongX, int divisions, Autodesk.AutoCAD.DatabaseServices.Extents3d extent, double width, double height, BlockOccurrence owner, IList<Tuple<Autodesk.AutoCAD.DatabaseServices.ObjectId, Autodesk.AutoCAD.Geometry.Point3d>> centers, IList<TextLabel> labels, SizingOptions options, double scale, int existingCount, List<FrameCandidate> candidates)
        {
            double cellWidth = splitAlongX ? width / divisions : width;
            double cellHeight = splitAlongX ? height : height / divisions;
            double cellWidthScaled = cellWidth * scale;
            double cellHeightScaled = cellHeight * scale;
            SheetSize? size = ScaleResolver.MatchSheetSize(cellWidthScaled, cellHeightScaled, options);
            // A null size name is replaced with LazyStrings.GetString42() before the token test. A
            // name containing the LookupString1169 token is rejected, as in
            // AddDrawingExtentsCandidate.
            if (!size.HasValue || (size.Value.Name ?? LazyStrings.GetString42()).Contains(LazyStrings.LookupString1169()))
                return false;
            double shortSide = Math.Min(cellWidthScaled, cellHeightScaled);
            double longSide = Math.Max(cellWidthScaled, cellHeightScaled);
            // The expected sides are the matched size's Width and Length times its Multiplier.
            // Each tolerance is the larger of the absolute and relative limits. Example: expected
            // short side 297 with RatioTolerance 0.02 and AbsoluteTolerance 2 gives 5.94.
            double expectedShort = size.Value.Width * size.Value.Multiplier;
            double expectedLong = size.Value.Length * size.Value.Multiplier;
            double shortTolerance = Math.Max(options.AbsoluteTolerance, expectedShort * options.RatioTolerance);
            double longTolerance = Math.Max(options.AbsoluteTolerance, expectedLong * options.RatioTolerance);
            if (Math.Abs(shortSide - expectedShort) > shortTolerance || Math.Abs(longSide - expectedLong) > longTolerance)
                return false;
            int labeledCells = 0;
            int[] entityCounts = new int[divisions];
            int[] labelCounts = new int[divisions];
            for (int cell = 0; cell < divisions; cell++)
            {
                // Cell bounds are inclusive on both sides, so a centre exactly on a shared edge
                // counts in both cells.
                double left = splitAlongX ? extent.MinPoint.X + cellWidth * cell : extent.MinPoint.X;
                double right = splitAlongX ? left + cellWidth : extent.MaxPoint.X;
                double bottom = splitAlongX ? extent.MinPoint.Y : extent.MinPoint.Y + cellHeight * cell;
                double top = splitAlongX ? extent.MaxPoint.Y : bottom + cellHeight;
                foreach (Tuple<Autodesk.AutoCAD.DatabaseServices.ObjectId, Autodesk.AutoCAD.Geometry.Point3d> center in centers)
                {
                    if (center.Item1 == owner.EntityId && center.Item2.X >= left && center.Item2.X <= right && center.Item2.Y >= bottom && center.Item2.Y <= top)
                        entityCounts[cell]++;
                }
                foreach (TextLabel label in labels)
                {
                    if (label.EntityId == owner.EntityId && label.Position.X >= left && label.Position.X <= right && label.Position.Y >= bottom && label.Position.Y <= top)
                        labelCounts[cell]++;
                }
                if (labelCounts[cell] > 0)
                    labeledCells++;
            }
            // Without labels, a split of three or more cells is accepted only when at least three
            // candidates existed before and every cell holds at least three centres.
            bool isUnlabeledGrid = labels.Count == 0 && divisions >= 3 && existingCount >= 3 && entityCounts.All(count => count >= 3);
            // This diagnostic is written for every unlabeled attempt of three or more divisions
            // that passed the size check, whether or not it is accepted.
            if (labels.Count == 0 && divisions >= 3 && existingCount >= 3)
            {
                EntityGrouper.ReportLines.Add(string.Format(LazyStrings.GridDiagnosticFormat(), splitAlongX ? LazyStrings.GetString374() : LazyStrings.RowsLabel(), divisions)
                    + string.Format(LazyStrings.GridCellCountsFormat(), string.Join(LazyStrings.LookupString938(), entityCounts), existingCount));
            }
            // A labelled split needs labels in at least two cells and at least ten owner centres
            // in every cell.
            if (!isUnlabeledGrid && (labeledCells < 2 || entityCounts.Any(count => count < 10)))
                return false;
            for (int cell = 0; cell < divisions; cell++)
            {
                double left = splitAlongX ? extent.MinPoint.X + cellWidth * cell : extent.MinPoint.X;
                double right = splitAlongX ? left + cellWidth : extent.MaxPoint.X;
                double bottom = splitAlongX ? extent.MinPoint.Y : extent.MinPoint.Y + cellHeight * cell;
                double top = splitAlongX ? extent.MaxPoint.Y : bottom + cellHeight;
                // Cells are attributed to the owner occurrence and force-selected, so Apply
                // accepts them directly.
                candidates.Add(new FrameCandidate
                {
                    Entity = owner,
                    Extents = new Autodesk.AutoCAD.DatabaseServices.Extents3d(new Autodesk.AutoCAD.Geometry.Point3d(left, bottom, 0d), new Autodesk.AutoCAD.Geometry.Point3d(right, top, 0d)),
                    Width = cellWidthScaled,
                    Height = cellHeightScaled,
                    Label = LazyStrings.GetString42(),
                    Category = EntityKind.Paper,
                    Kind = LazyStrings.PackedGridCategory(),
                    IsSelected = true,
                    IsLayerMatch = false
                });
            }
            EntityGrouper.ReportLines.Add(string.Format(LazyStrings.GridSplitFormat(), splitAlongX ? LazyStrings.GetString374() : LazyStrings.RowsLabel(), divisions)
                + string.Format(LazyStrings.GridCellSizeFormat(), Math.Round(cellWidthScaled), Math.Round(cellHeightScaled))
                + string.Format(LazyStrings.GridLabelCoverageFormat(), labeledCells, entityCounts.Min())
                + (isUnlabeledGrid ? LazyStrings.GridWithoutLabelsSuffix() : string.Empty));
            return true;
        }

        /// <summary>
        /// Ignores Z and returns a point on the plane z = 0.
        /// </summary>
        private static Autodesk.AutoCAD.Geometry.Point3d Center(Autodesk.AutoCAD.DatabaseServices.Extents3d extent)
        {
            return new Autodesk.AutoCAD.Geometry.Point3d((extent.MinPoint.X + extent.MaxPoint.X) * 0.5, (extent.MinPoint.Y + extent.MaxPoint.Y) * 0.5, 0d);
        }

        /// <summary>
        /// Common gate for most producers. It works in scaled units and rejects a short side under
        /// 1, near-square shapes below ratio 1.12, and shapes beyond MaxAspectRatio. Example: 420 x
        /// 297 gives 1.414 and passes, while 100 x 95 gives 1.05 and is dropped. The candidate is
        /// selected when forced or when a label lies inside it.
        /// </summary>
        private static void AddCandidate(BlockOccurrence feature, Autodesk.AutoCAD.DatabaseServices.Extents3d extent, string layer, EntityKind category, string kind, SizingOptions options, double scale, IList<TextLabel> labels, List<FrameCandidate> candidates, bool forceSelected = false)
        {
            double width = Math.Abs(extent.MaxPoint.X - extent.MinPoint.X) * scale;
            double height = Math.Abs(extent.MaxPoint.Y - extent.MinPoint.Y) * scale;
            double shortSide = Math.Min(width, height);
            double longSide = Math.Max(width, height);
            if (shortSide < 1d || longSide / shortSide < 1.12 || longSide / shortSide > options.MaxAspectRatio)
                return;
            // For nested features and block references, labels must also share the BlockId.
            bool isSelected = forceSelected || LabelRoleFlags(feature, extent, labels, feature.Depth > 0 || feature.Entity is Autodesk.AutoCAD.DatabaseServices.BlockReference) != 0;
            bool layerMatch = ScaleResolver.AnyPatternMatches(layer, options.ExtendedPaperNames);
            // A layer containing the excluded token is dropped, unless it also matches a paper
            // pattern.
            if (!layerMatch && !string.IsNullOrWhiteSpace(layer) && layer.IndexOf(LazyStrings.ExcludedLayerToken(), StringComparison.OrdinalIgnoreCase) >= 0)
                return;
            candidates.Add(new FrameCandidate
            {
                Entity = feature,
                Extents = extent,
                Width = width,
                Height = height,
                Label = layer ?? LazyStrings.GetString42(),
                Category = category,
                Kind = kind,
                IsSelected = isSelected,
                IsLayerMatch = layerMatch
            });
        }

        /// <summary>
        /// The extent is grown on every side by 2.5% of its shorter side. Example: a 400 x 300
        /// extent accepts points up to 7.5 units outside each edge.
        /// </summary>
        private static bool ContainsPoint(Autodesk.AutoCAD.DatabaseServices.Extents3d extent, Autodesk.AutoCAD.Geometry.Point3d point)
        {
            const double searchWindowTolerance = 0.025d;
            double searchWindowSizeTolerance = Math.Min(extent.MaxPoint.X - extent.MinPoint.X, extent.MaxPoint.Y - extent.MinPoint.Y) * searchWindowTolerance;
            return point.X >= extent.MinPoint.X - searchWindowSizeTolerance && point.X <= extent.MaxPoint.X + searchWindowSizeTolerance && point.Y >= extent.MinPoint.Y - searchWindowSizeTolerance && point.Y <= extent.MaxPoint.Y + searchWindowSizeTolerance;
        }

        /// <summary>
        /// ORs together the flags of every label with the same EntityId and layout name (and
        /// BlockId when matchBlock is set) whose position lies inside the extent, with
        /// ContainsPoint's margin.
        /// </summary>
        private static int LabelRoleFlags(BlockOccurrence feature, Autodesk.AutoCAD.DatabaseServices.Extents3d extent, IList<TextLabel> labels, bool matchBlock)
        {
            int flags = 0;
            foreach (TextLabel label in labels)
            {
                if (label.EntityId != feature.EntityId
                    || !string.Equals(label.Handle ?? string.Empty, feature.LayoutName ?? string.Empty, StringComparison.Ordinal)
                    || (matchBlock && label.BlockId != feature.BlockId)
                    || !ContainsPoint(extent, label.Position))
                {
                    continue;
                }
                flags |= label.Flags;
            }
            return flags;
        }

        /// <summary>
        /// Sorts candidates with a short side of at least 20 scaled units by area, largest first.
        /// If the runner-up is within 25% of the largest, an inner frame must confirm the largest.
        /// Otherwise at least 60% of its owner's features must sit inside it. Example: areas 1000
        /// and 850 give 1000 &lt; 1062.5, so the inner-frame path is taken. The chosen candidate's
        /// IsSelected flag is set.
        /// </summary>
        private static FrameCandidate SelectFallbackFrame(IList<BlockOccurrence> features, IList<FrameCandidate> candidates)
        {
            List<FrameCandidate> ordered = candidates
                .Where(candidate => Math.Min(candidate.Width, candidate.Height) >= 20d)
                .OrderByDescending(candidate => candidate.Width * candidate.Height)
                .ToList();
            if (ordered.Count == 0)
                return null;
            FrameCandidate largest = ordered[0];
            double largestArea = largest.Width * largest.Height;
            double secondArea = ordered.Count > 1 ? ordered[1].Width * ordered[1].Height : 0d;
            // Computed once and passed to FindInnerFrame as its score.
            double density = ContainedEntityRatio(features, largest);
            if (secondArea > 0d && largestArea < secondArea * 1.25)
            {
                FrameCandidate inner = FindInnerFrame(ordered, largest, density);
                if (inner == null)
                    return null;
                EntityGrouper.ReportLines.Add(string.Format(LazyStrings.NestedFrameOuterFormat(), Math.Round(largest.Width), Math.Round(largest.Height))
                    + string.Format(LazyStrings.NestedFrameInnerFormat(), Math.Round(inner.Width), Math.Round(inner.Height))
                    + string.Format(LazyStrings.NestedFrameDensityFormat(), Math.Round(density * 100d)));
                largest.IsSelected = true;
                return largest;
            }
            if (density < 0.6)
                return null;
            largest.IsSelected = true;
            return largest;
        }

        /// <summary>
        /// The outer frame must be a closed polyline rectangle. The remaining candidates are
        /// scanned in the caller's descending-area order, skipping the first entry (the outer frame
        /// itself). The first closed rectangle that SheetRules.IsRatioValid accepts is returned.
        /// </summary>
        private static FrameCandidate FindInnerFrame(IList<FrameCandidate> candidates, FrameCandidate outer, double density)
        {
            if (!IsClosedRectangle(outer))
                return null;
            double outerArea = outer.Width * outer.Height;
            double outerShortSide = Math.Min(outer.Width, outer.Height);
            if (outerArea <= 0d || outerShortSide <= 0d)
                return null;
            foreach (FrameCandidate candidate in candidates.Skip(1))
            {
                if (!IsClosedRectangle(candidate))
                    continue;
                // Same owner means the same EntityId and the same layout name.
                bool sameOwner = candidate.Entity.EntityId == outer.Entity.EntityId
                    && string.Equals(candidate.Entity.LayoutName ?? string.Empty, outer.Entity.LayoutName ?? string.Empty, StringComparison.Ordinal);
                double leftGap = candidate.Extents.MinPoint.X - outer.Extents.MinPoint.X;
                double rightGap = outer.Extents.MaxPoint.X - candidate.Extents.MaxPoint.X;
                double bottomGap = candidate.Extents.MinPoint.Y - outer.Extents.MinPoint.Y;
                double topGap = outer.Extents.MaxPoint.Y - candidate.Extents.MaxPoint.Y;
                // Allows 1e-06 of rounding so that an inner frame flush with an outer edge still
                // counts as inside.
                bool isInside = leftGap >= -1e-06 && rightGap >= -1e-06 && bottomGap >= -1e-06 && topGap >= -1e-06;
                double areaRatio = candidate.Width * candidate.Height / outerArea;
                // Centre distance divided by the outer frame's short side.
                double centerOffset = Center(outer.Extents).DistanceTo(Center(candidate.Extents)) / outerShortSide;
                double horizontalGaps = Math.Max(leftGap + rightGap, 1e-09);
                double verticalGaps = Math.Max(bottomGap + topGap, 1e-09);
                // The largest relative imbalance between opposite gaps, where 0 means centred.
                // Example: left 10 and right 30 give 20 / 40 = 0.5. The gap sums are floored at
                // 1e-09 so that the division cannot fail.
                double asymmetry = Math.Max(Math.Abs(leftGap - rightGap) / horizontalGaps, Math.Abs(bottomGap - topGap) / verticalGaps);
                SheetRules.RatioCriteria criteria = default(SheetRules.RatioCriteria);
                criteria.IsReadyRatio = sameOwner;
                criteria.IsRotatedRatio = true;
                criteria.HasHeight = isInside;
                criteria.Ratio = areaRatio;
                criteria.RatioTolerance = centerOffset;
                criteria.MaxError = asymmetry;
                criteria.Limit = outerShortSide;
                criteria.Score = density;
                if (!SheetRules.IsRatioValid(criteria))
                    continue;
                return candidate;
            }
            return null;
        }

        /// <summary>
        /// A lightweight polyline must be closed and pass TryGetVertices. A 2D polyline only needs
        /// to be closed. Any other entity is false.
        /// </summary>
        private static bool IsClosedRectangle(FrameCandidate candidate)
        {
            if (candidate == null)
                return false;
            var polyline = candidate.Entity.Entity as Autodesk.AutoCAD.DatabaseServices.Polyline;
            if (polyline != null)
                return polyline.Closed && ScaleResolver.TryGetVertices(polyline);
            var polyline2d = candidate.Entity.Entity as Autodesk.AutoCAD.DatabaseServices.Polyline2d;
            return polyline2d != null && polyline2d.Closed;
        }

        /// <summary>
        /// The fraction of the frame owner's top-level features, with the same EntityId and layout,
        /// whose centres fall inside the frame with ContainsPoint's margin. Fewer than ten such
        /// features give 0. Example: 9 of 12 inside gives 0.75.
        /// </summary>
        private static double ContainedEntityRatio(IList<BlockOccurrence> features, FrameCandidate frame)
        {
            int insideCount = 0;
            int totalCount = 0;
            foreach (BlockOccurrence feature in features)
            {
                if (feature.Depth != 0 || feature.EntityId != frame.Entity.EntityId
                    || !string.Equals(feature.LayoutName ?? string.Empty, frame.Entity.LayoutName ?? string.Empty, StringComparison.Ordinal))
                {
                    continue;
                }
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.Extents3d extent;
                    if (!ScaleResolver.TryGetGeometricExtents(feature.Entity, out extent))
                        continue;
                    if (!feature.IsIdentityTransform)
                        extent.TransformBy(feature.Transform);
                    totalCount++;
                    var center = new Autodesk.AutoCAD.Geometry.Point3d((extent.MinPoint.X + extent.MaxPoint.X) * 0.5, (extent.MinPoint.Y + extent.MaxPoint.Y) * 0.5, 0d);
                    if (ContainsPoint(frame.Extents, center))
                        insideCount++;
                }
                catch
                {
                }
            }
            return totalCount < 10 ? 0d : (double)insideCount / (double)totalCount;
        }

        /// <summary>
        /// A classified text found in the features or inside block definitions, attributed to its
        /// owning occurrence. Flags holds ClassifyLabelText's bits.
        /// </summary>
        private sealed class TextLabel
        {
            public Autodesk.AutoCAD.DatabaseServices.ObjectId EntityId;
            public Autodesk.AutoCAD.DatabaseServices.ObjectId BlockId;
            /// <summary>
            /// Holds the owning occurrence's layout name, not an entity handle.
            /// </summary>
            public string Handle;
            /// <summary>
            /// Already transformed into the owner's space, so it compares directly with candidate
            /// extents.
            /// </summary>
            public Autodesk.AutoCAD.Geometry.Point3d Position;
            public int Flags;
        }

        /// <summary>
        /// Extents are in drawing units while Width and Height are scaled. Label holds the layer
        /// name, and Kind holds the producer's category string.
        /// </summary>
        private sealed class FrameCandidate
        {
            public BlockOccurrence Entity;
            public Autodesk.AutoCAD.DatabaseServices.Extents3d Extents;
            public double Width;
            public double Height;
            public string Label;
            public EntityKind Category;
            public string Kind;
            public bool IsSelected;
            public bool IsLayerMatch;
            /// <summary>
            /// Set only in explicit mode, from IsOuterBorderFrame.
            /// </summary>
            public bool IsClosed;
        }

        /// <summary>
        /// An axis-aligned line in transformed coordinates. For a horizontal line MinY and MaxY are
        /// nearly equal; for a vertical line MinX and MaxX are.
        /// </summary>
        private sealed class LineSegment
        {
            public BlockOccurrence Source;
            public double MinX;
            public double MaxX;
            public double MinY;
            public double MaxY;
            public bool IsHorizontal;
            public string Layer;

            /// <summary>
            /// Measured along the line's own axis only, ignoring the small slope that the angle
            /// tolerance allows.
            /// </summary>
            public double Length => IsHorizontal ? MaxX - MinX : MaxY - MinY;
        }
    }
}
