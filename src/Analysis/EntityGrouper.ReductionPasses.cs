/*
 * Reduction passes that take a list of SheetInfo candidates and either return a filtered list or
 * edit the list in place. Most passes first collect exclusions into a set while testing each item
 * against the full input list, then filter once at the end, so no decision depends on an earlier
 * removal in the same pass. The filtering passes drop items that overlap, sit inside, or duplicate
 * a stronger candidate, judged by geometry, Layout kind, label text and flags. Most of them return
 * the input unchanged when a SizingOptions flag is off or the list is too short.
 * MergeMatchingPairs and GenerateRepeatedCopies rewrite or add entries from repeated geometry, and
 * several passes append counts to the shared ReportLines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;

namespace Analysis
{
    internal static partial class EntityGrouper
    {
        /// <summary>
        /// Works in two phases. First, a sheet becomes a seed when its overlap neighbourhood
        /// reaches settings.UnitPrecision members, and every member of such a neighbourhood goes
        /// into dense. Second, a seed without an error is discarded as junk when its neighbourhood
        /// carries at least two distinct non-blank labels and the neighbourhood centres spread
        /// widely relative to the seed's size. ScaleUnits then decides what survives.
        /// </summary>
        private static List<SheetInfo> CollapseOverlaps(List<SheetInfo> all, SizingOptions settings)
        {
            if (all.Count < 2) return all;

            HashSet<SheetInfo> seeds = new HashSet<SheetInfo>();
            HashSet<SheetInfo> dense = new HashSet<SheetInfo>();
            foreach (SheetInfo sheet in all)
            {
                SheetInfo seed = sheet;
                // The count includes the seed itself, so a threshold of 3 means the seed plus at
                // least two overlapping sheets.
                List<SheetInfo> near = all.Where(x => ReferenceEquals(x, seed) || IsOverlapping(seed, x)).ToList();
                if (near.Count >= settings.UnitPrecision)
                {
                    seeds.Add(seed);
                    foreach (SheetInfo x in near) dense.Add(x);
                }
            }
            if (seeds.Count == 0) return all;

            HashSet<SheetInfo> junk = new HashSet<SheetInfo>();
            foreach (SheetInfo seed in seeds)
            {
                if (seed.HasError) continue;
                List<SheetInfo> batch = all.Where(x => ReferenceEquals(x, seed) || IsOverlapping(seed, x)).ToList();
                // Labels are trimmed and upper-cased before Distinct, so case and padding never
                // create a second label; blank labels are dropped, so unlabelled overlaps cannot
                // make a seed junk.
                List<string> texts = batch.Select(x => (x.Label ?? string.Empty).Trim().ToUpperInvariant())
                                       .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
                if (texts.Count < 2) continue;
                double width = batch.Max(x => x.Center().X) - batch.Min(x => x.Center().X);
                double height = batch.Max(x => x.Center().Y) - batch.Min(x => x.Center().Y);
                // The seed is kept only when both spreads are small. Example: a seed 1000 wide
                // with centres spread 150 in X gives 150 ≥ 120, so the check fails and the seed
                // becomes junk even if the Y spread is zero.
                if (width < Width(seed) * 0.12 && height < Height(seed) * 0.12) continue;
                junk.Add(seed);
            }
            if (junk.Count > 0)
            {
                ReportLines.Add(string.Format(LazyStrings.OverlapsCollapsedFormat(), junk.Count));
                all = all.Where(x => !junk.Contains(x)).ToList();
                seeds.RemoveWhere(junk.Contains);
            }

            // KeepClustered returns only members of some dense neighbourhood and KeepAll returns
            // everything left. The default removes clustered non-seeds, leaving seeds plus every
            // sheet that was never in a cluster. Junk is already gone from all, so its presence in
            // dense has no effect here.
            switch (settings.ScaleUnits)
            {
                case MeasureUnit.KeepClustered:
                    return all.Where(x => dense.Contains(x)).ToList();
                case MeasureUnit.KeepAll:
                    return all;
                default:
                    return all.Where(c => !dense.Contains(c) || seeds.Contains(c)).ToList();
            }
        }

        /// <summary>
        /// For each non-landscape item with positive area, this looks for other candidates at least
        /// as large that pass the IsWithin test against it. The tolerance is the item's short side
        /// times FitEpsilon; for example, a short side of 200 and FitEpsilon 0.01 give 2 units. The
        /// larger match is excluded, not the inner item.
        /// </summary>
        private static List<SheetInfo> RemoveIsolatedPairs(List<SheetInfo> all, SizingOptions settings)
        {
            if (!settings.IncludeBorders || all.Count < 2) return all;

            HashSet<SheetInfo> excluded = new HashSet<SheetInfo>();
            foreach (SheetInfo item in all)
            {
                if (item.IsLandscape) continue;
                double area = Area(item);
                if (area <= 0) continue;
                double tolerance = Math.Min(Width(item), Height(item)) * settings.FitEpsilon;
                List<SheetInfo> matches = all.Where(x => !ReferenceEquals(x, item) && Area(x) >= area &&
                                                         IsWithin(item.Extents, x.Extents, tolerance)).ToList();
                // Only a single unambiguous match is removed; zero or several matches leave
                // everything, and a superseded match is protected.
                if (matches.Count == 1 && !IsSuperseded(matches[0], settings))
                {
                    excluded.Add(matches[0]);
                }
            }
            return excluded.Count == 0 ? all : all.Where(x => !excluded.Contains(x)).ToList();
        }

        /// <summary>
        /// Returns true only for a non-null, selected item with positive Rotation. Printed items of
        /// that kind qualify at once; others qualify only when their combined text passes both
        /// exclusion checks.
        /// </summary>
        private static bool IsSuperseded(SheetInfo item, SizingOptions settings)
        {
            if (item == null || !item.IsSelected || item.Rotation <= 0) return false;
            if (item.IsPrinted) return true;
            // Label and Title are joined by a fixed resource string and upper-cased; the same
            // combined-text pattern is reused by the other passes.
            string text = (item.Label + LazyStrings.GetString78() + item.Title).ToUpperInvariant();
            return !IsExcludedLabel(text, settings) && !IsNoiseText2(text);
        }

        /// <summary>
        /// Drops a non-landscape item that overlaps two or more others, or one other that is at
        /// least as wide and at least as tall. Frames whose text or entry passes the layout checks
        /// are always kept, and zero-size items are skipped.
        /// </summary>
        private static List<SheetInfo> RemoveWeakDuplicates(List<SheetInfo> all, SizingOptions settings)
        {
            if (!settings.MergeViewports || all.Count < 2) return all;

            HashSet<SheetInfo> excluded = new HashSet<SheetInfo>();
            foreach (SheetInfo item in all)
            {
                if (item.IsLandscape) continue;
                string text = (item.Label + LazyStrings.GetString78() + item.Title).ToUpperInvariant();
                if (item.Layout == EntityKind.Frame && (IsLayoutText(text) || IsValidSheetEntry(item))) continue;
                double width = Width(item);
                double height = Height(item);
                if (width <= 0 || height <= 0) continue;
                List<SheetInfo> overlaps = all.Where(x => !ReferenceEquals(x, item) && IsOverlapping(item, x)).ToList();
                if (overlaps.Count == 0) continue;
                // Example: an item 100×50 with a single overlap of 120×40 survives, because the
                // overlap is wider but not taller.
                if (overlaps.Count >= 2 || overlaps.Any(x => Width(x) >= width && Height(x) >= height))
                {
                    excluded.Add(item);
                }
            }
            return excluded.Count == 0 ? all : all.Where(x => !excluded.Contains(x)).ToList();
        }

        /// <summary>
        /// Compares each usable item against every other candidate on the same SheetId and layout
        /// name. An item is excluded when a clearly larger candidate contains or mostly covers it
        /// and one of three rules applies: same-model containment, paper inside model, or a
        /// stronger similar or replaceable match. The inner loop stops at the first rule that
        /// excludes the item.
        /// </summary>
        private static List<SheetInfo> ConsolidateParallel(List<SheetInfo> all, SizingOptions settings)
        {
            if (!settings.CollapseLayers || all.Count < 2) return all;

            HashSet<SheetInfo> excluded = new HashSet<SheetInfo>();
            // Text-like frames are taken once from the full list, so later exclusions in this pass
            // do not change the neighbour set.
            List<SheetInfo> textLike = all.Where(IsTextLike).ToList();
            foreach (SheetInfo item in all)
            {
                if (item.IsLandscape || item.HasError) continue;
                double area = Area(item);
                if (area <= 0) continue;

                string text = (item.Label + LazyStrings.GetString78() + item.Title).ToUpperInvariant();
                bool layoutEntry = IsLayoutText(text) || IsValidSheetEntry(item);
                bool frameEntry = item.Layout == EntityKind.Frame && layoutEntry;
                bool excludedLabel = !frameEntry && (IsExcludedLabel(text, settings) || IsNoiseText2(text));
                bool superseded = IsSuperseded(item, settings);
                bool keyword = HasExcludedKeyword(text);

                // Items flagged by ShouldExclude that resemble a text-like frame are dropped
                // before any container search.
                if (!frameEntry && textLike.Count > 0 && ShouldExclude(item, settings) && HasSimilarNeighbour(item, textLike, settings))
                {
                    excluded.Add(item);
                    continue;
                }

                // A weak item is any non-frame, non-superseded item that is Paper or Sheet, lacks
                // layout text, or carries an excluded label or keyword; weak items lose to any
                // stronger container.
                bool weak = !frameEntry && !superseded &&
                            (item.Layout == EntityKind.Paper || item.Layout == EntityKind.Sheet || !layoutEntry || excludedLabel || keyword);
                foreach (SheetInfo other in all)
                {
                    if (ReferenceEquals(item, other) || other.IsLandscape) continue;
                    if (item.SheetId != other.SheetId) continue;
                    // Null layout names are replaced by the same resource string on both sides, so
                    // two nulls compare equal.
                    if ((item.LayoutName ?? LazyStrings.GetString42()) != (other.LayoutName ?? LazyStrings.GetString42())) continue;
                    double otherArea = Area(other);
                    // The other must be strictly larger by CompactRatio. Example: with a ratio of
                    // 0.9 and an other of area 1000, an item of area 950 is skipped while one of
                    // 850 is tested.
                    if (otherArea <= 0 || area >= otherArea * settings.CompactRatio) continue;

                    double tolerance = Math.Min(Width(other), Height(other)) * settings.FitEpsilon;
                    bool inside = IsWithin(other.Extents, item.Extents, tolerance);
                    bool mostlyCovered = OverlapRatio(item, other) >= 0.85;
                    if (!inside && !mostlyCovered) continue;

                    // Same-model removal needs both containment tests, the container at least 8%
                    // larger in area, and an item short side of at least 20000.
                    bool sameModel = SameIdentity(item, other) && item.Layout == EntityKind.Model && other.Layout == EntityKind.Model &&
                                     inside && mostlyCovered && otherArea >= area * 1.08 &&
                                     Math.Min(Width(item), Height(item)) >= 20000 && !IsModelOrPaper(item);
                    // Paper inside model needs a container at least four times the item's area and
                    // an item that is neither printed nor in error.
                    bool paperInModel = other.Layout == EntityKind.Model && item.Layout == EntityKind.Paper && inside &&
                                        otherArea >= area * 4 && !IsModelOrPaper(item) && !item.IsPrinted && !item.HasError;
                    if (sameModel || paperInModel)
                    {
                        excluded.Add(item);
                        break;
                    }

                    string otherText = (other.Label + LazyStrings.GetString78() + other.Title).ToUpperInvariant();
                    bool otherFrame = other.Layout == EntityKind.Frame && (IsLayoutText(otherText) || IsValidSheetEntry(other));
                    bool otherLayout = IsLayoutText(otherText) || IsValidSheetEntry(other) || other.Layout == EntityKind.Frame ||
                                       other.Layout == EntityKind.Model || other.Layout == EntityKind.Sheet;
                    // The other counts as stronger when it is a layout-like entry of any
                    // qualifying kind, has a Sequence at least 10 higher, or has a positive
                    // Rotation.
                    bool stronger = otherFrame || otherLayout || other.Sequence >= item.Sequence + 10 || other.Rotation > 0;
                    bool similar = SameIdentity(item, other) && ShareSimilarFields(item, other);
                    if (similar && stronger)
                    {
                        excluded.Add(item);
                        break;
                    }

                    // Because && binds tighter than ||, this reads as weak, or other in error, or
                    // (other is a frame and the item is flagged by ShouldExclude).
                    bool replaceable = weak || other.HasError || otherFrame && ShouldExclude(item, settings);
                    if (replaceable && stronger)
                    {
                        excluded.Add(item);
                        break;
                    }
                }
            }
            return excluded.Count == 0 ? all : all.Where(x => !excluded.Contains(x)).ToList();
        }

        /// <summary>
        /// Groups by SheetId and layout name joined with "|", with a null name treated as empty.
        /// Groups containing no text-like frame and no priority member pass through whole. In other
        /// groups each member is kept or dropped by the rules below, tried in order, and the first
        /// rule that matches decides.
        /// </summary>
        private static List<SheetInfo> GroupByLayer(List<SheetInfo> all, SizingOptions settings)
        {
            if (all.Count < 2) return all;

            List<SheetInfo> result = new List<SheetInfo>();
            foreach (IGrouping<string, SheetInfo> group in all.GroupBy(x => x.SheetId + "|" + (x.LayoutName ?? string.Empty)))
            {
                List<SheetInfo> members = group.ToList();
                List<SheetInfo> textLike = members.Where(IsTextLike).ToList();
                bool hasPreferred = textLike.Count > 0 || members.Any(IsPriority);
                if (!hasPreferred)
                {
                    result.AddRange(members);
                    continue;
                }

                foreach (SheetInfo item in members)
                {
                    // Priority items and items with a sheet aspect are always kept.
                    if (IsPriority(item) || HasSheetAspect(item))
                    {
                        result.Add(item);
                        continue;
                    }

                    string paper = item.PaperSize ?? string.Empty;
                    // A paper size counts as generic when it starts with either of two resource
                    // prefixes, ignoring case.
                    bool genericPaper = paper.StartsWith(LazyStrings.GetString171(), StringComparison.OrdinalIgnoreCase) ||
                                        paper.StartsWith(LazyStrings.GetString170(), StringComparison.OrdinalIgnoreCase);
                    // An unready Sheet with no status and generic paper is dropped only when some
                    // member of a different Layout has a positive Rotation; the Paper rule below
                    // mirrors this without the readiness check.
                    if (item.Layout == EntityKind.Sheet && !item.IsReady && string.IsNullOrWhiteSpace(item.Status) && genericPaper &&
                        members.Any(x => x.Layout != EntityKind.Sheet && x.Rotation > 0))
                    {
                        continue;
                    }
                    if (item.Layout == EntityKind.Paper && string.IsNullOrWhiteSpace(item.Status) && genericPaper &&
                        members.Any(x => x.Layout != EntityKind.Paper && x.Rotation > 0))
                    {
                        continue;
                    }

                    // Superseded items survive unless a similar text-like frame exists in the
                    // group.
                    if (IsSuperseded(item, settings) && (textLike.Count == 0 || !HasSimilarNeighbour(item, textLike, settings)))
                    {
                        result.Add(item);
                        continue;
                    }

                    string text = (item.Label + LazyStrings.GetString78() + item.Title).ToUpperInvariant();
                    bool layoutEntry = IsLayoutText(text) || IsValidSheetEntry(item);
                    bool excludedItem = ShouldExclude(item, settings);
                    // Excluded items resembling a text-like frame are dropped, and excluded items
                    // lacking layout text are dropped too; everything else is kept.
                    if (textLike.Count > 0 && excludedItem && HasSimilarNeighbour(item, textLike, settings)) continue;
                    if (excludedItem && !layoutEntry) continue;
                    result.Add(item);
                }
            }
            return result;
        }

        /// <summary>
        /// Same test as frameEntry in ConsolidateParallel: a Frame whose combined text or entry
        /// passes the layout checks.
        /// </summary>
        private static bool IsTextLike(SheetInfo item)
        {
            string text = (item.Label + LazyStrings.GetString78() + item.Title).ToUpperInvariant();
            return item.Layout == EntityKind.Frame && (IsLayoutText(text) || IsValidSheetEntry(item));
        }

        /// <summary>
        /// Uses case-sensitive substring matching against seven resource keywords, so callers pass
        /// the upper-cased combined text; null or empty text returns false.
        /// </summary>
        private static bool HasExcludedKeyword(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.Contains(LazyStrings.ExcludedKeyword1()) ||
                   text.Contains(LazyStrings.ExcludedKeyword2()) ||
                   text.Contains(LazyStrings.ExcludedKeyword3()) ||
                   text.Contains(LazyStrings.LoadString729()) ||
                   text.Contains(LazyStrings.LoadString700()) ||
                   text.Contains(LazyStrings.ExcludedKeyword4()) ||
                   text.Contains(LazyStrings.ExcludedKeyword5());
        }

        /// <summary>
        /// Keeps an entry only when no other entry with the same identity has a strictly higher
        /// Sequence. Equal sequences keep both entries, and the check is quadratic in the list
        /// size.
        /// </summary>
        private static List<SheetInfo> FilterByAttribute(List<SheetInfo> entries)
        {
            return entries.Where(x => !entries.Any(other => !ReferenceEquals(other, x) && SameIdentity(x, other) && other.Sequence > x.Sequence)).ToList();
        }

        /// <summary>
        /// Drops Frame entries that have no other entry of the same kind, leaving lists under three
        /// untouched. The counter is updated inside the Where lambda, and ToList enumerates once,
        /// so each removal is counted once.
        /// </summary>
        private static List<SheetInfo> RemoveShortRuns(List<SheetInfo> entries)
        {
            if (entries.Count < 3) return entries;

            int removed = 0;
            List<SheetInfo> result = entries.Where(x =>
            {
                if (x.Layout == EntityKind.Frame && !entries.Any(other => !ReferenceEquals(other, x) && AreSameKind(x, other)))
                {
                    removed++;
                    return false;
                }
                return true;
            }).ToList();
            if (removed > 0) ReportLines.Add(string.Format(LazyStrings.ShortRunsRemovedFormat(), removed));
            return result;
        }

        /// <summary>
        /// Removes small Frames that are not selected or printed, whose upper-cased label starts
        /// with either frame prefix, whose short side is below 5000, and that overlap a candidate
        /// of larger area. A null list yields a new empty list.
        /// </summary>
        private static List<SheetInfo> RemoveUndersized(List<SheetInfo> entries)
        {
            if (entries == null || entries.Count < 2) return entries ?? new List<SheetInfo>();

            HashSet<SheetInfo> excluded = new HashSet<SheetInfo>();
            foreach (SheetInfo item in entries)
            {
                if (item.Layout != EntityKind.Frame || item.IsSelected || item.IsPrinted) continue;
                string label = (item.Label ?? LazyStrings.GetString42()).ToUpperInvariant();
                if (!label.StartsWith(LazyStrings.FrameLabelPrefix()) && !label.StartsWith(LazyStrings.FrameLabelPrefixAlt())) continue;
                double size = Math.Min(Width(item), Height(item));
                double area = Area(item);
                if (size <= 0 || size >= 5000 || area <= 0) continue;
                bool covered = entries.Any(other => !ReferenceEquals(other, item) && Area(other) > area && IsOverlapping(item, other));
                if (covered) excluded.Add(item);
            }
            if (excluded.Count > 0) ReportLines.Add(string.Format(LazyStrings.UndersizedRemovedFormat(), excluded.Count));
            return excluded.Count == 0 ? entries : entries.Where(x => !excluded.Contains(x)).ToList();
        }

        /// <summary>
        /// Edits matching Frames in place rather than filtering. References are superseded Model
        /// entries, and at least two are needed. For each large prefixed Frame, it searches pairs
        /// of references, upper and lower, that share layer and style, differ in size by at most
        /// 2.5%, align in X and repeat vertically. It then predicts the row the Frame should occupy
        /// and keeps the pair whose predicted row lies closest to the Frame.
        /// </summary>
        private static void MergeMatchingPairs(List<SheetInfo> entries, SizingOptions settings, double scale)
        {
            if (entries == null || entries.Count < 3 || scale <= 0) return;

            List<SheetInfo> references = entries.Where(x => x.Layout == EntityKind.Model).Where(x => IsSuperseded(x, settings)).ToList();
            if (references.Count < 2) return;

            int merged = 0;
            foreach (SheetInfo item in entries)
            {
                if (item.Layout != EntityKind.Frame || item.IsSelected || item.IsPrinted) continue;
                string label = (item.Label ?? LazyStrings.GetString42()).ToUpperInvariant();
                if (!label.StartsWith(LazyStrings.FrameLabelPrefix()) && !label.StartsWith(LazyStrings.FrameLabelPrefixAlt())) continue;

                double width = Width(item);
                double height = Height(item);
                double shortSide = Math.Min(width, height);
                double longSide = Math.Max(width, height);
                // Frames need a short side of at least 20000 and a long side of at least 40000.
                if (shortSide < 20000 || longSide < 40000) continue;

                SheetInfo first = null;
                SheetInfo second = null;
                Extents3d bestExtents = new Extents3d();
                double bestOffset = double.MaxValue;
                for (int i = 0; i < references.Count; i++)
                {
                    SheetInfo upper = references[i];
                    if (!SameLayerAndStyle(upper, item)) continue;
                    double refWidth = Width(upper);
                    double refHeight = Height(upper);
                    if (refWidth <= 0 || refHeight <= 0) continue;
                    // The Frame must be 68% to 98% of the upper reference in both width and
                    // height, and centred within 8% of its width in X.
                    if (width < refWidth * 0.68 || width > refWidth * 0.98 || height < refHeight * 0.68 || height > refHeight * 0.98) continue;
                    if (Math.Abs(item.Center().X - upper.Center().X) > refWidth * 0.08) continue;

                    for (int j = i + 1; j < references.Count; j++)
                    {
                        SheetInfo lower = references[j];
                        if (!SameLayerAndStyle(lower, item) || !AreSimilarSize(upper, lower, 0.025)) continue;
                        if (Math.Abs(upper.Center().X - lower.Center().X) > refWidth * 0.025) continue;
                        double pitch = Math.Abs(upper.Center().Y - lower.Center().Y);
                        // The pitch is the vertical distance between the two reference centres and
                        // must lie between 1.03 and 2.5 reference heights.
                        if (pitch < refHeight * 1.03 || pitch > refHeight * 2.5) continue;
                        double baseY = upper.Center().Y;
                        // Example: baseY 0, pitch 1000 and a Frame centred at Y 2030 give steps 2,
                        // expectedY 2000 and offset 30, which is accepted when refHeight is at
                        // least 375 and 30 beats the best offset so far.
                        double steps = Math.Round((item.Center().Y - baseY) / pitch);
                        // A step count of zero means the Frame sits on the upper reference's own
                        // row, which is not treated as a repeat.
                        if (Math.Abs(steps) < 0.5) continue;
                        double expectedY = baseY + steps * pitch;
                        double offset = Math.Abs(item.Center().Y - expectedY);
                        if (offset > refHeight * 0.08 || offset >= bestOffset) continue;

                        // The candidate box averages the pair's X extents and heights and is
                        // centred on the predicted row, keeping the Frame's Z range.
                        double minX = (upper.Extents.MinPoint.X + lower.Extents.MinPoint.X) * 0.5;
                        double maxX = (upper.Extents.MaxPoint.X + lower.Extents.MaxPoint.X) * 0.5;
                        double rowHeight = (Height(upper) + Height(lower)) * 0.5;
                        Extents3d candidate = new Extents3d(
                            new Point3d(minX, expectedY - rowHeight * 0.5, item.Extents.MinPoint.Z),
                            new Point3d(maxX, expectedY + rowHeight * 0.5, item.Extents.MaxPoint.Z));
                        double tolerance = Math.Min(maxX - minX, rowHeight) * 0.015;
                        if (!IsWithin(candidate, item.Extents, tolerance)) continue;

                        first = upper;
                        second = lower;
                        bestExtents = candidate;
                        bestOffset = offset;
                    }
                }
                if (first == null || second == null) continue;

                // The extents must be replaced first, because Width and Height on the next lines
                // read the new extents before scaling to sheet units.
                item.Extents = bestExtents;
                item.Width = Width(item) * scale;
                item.Height = Height(item) * scale;
                // When a standard size matches, its name and dimensions are copied into PaperSize,
                // ScaleFactor and Rotation as written.
                SheetSize? size = ScaleResolver.MatchSheetSize(item.Width, item.Height, settings);
                if (size.HasValue)
                {
                    item.PaperSize = size.Value.Name;
                    item.ScaleFactor = size.Value.Width;
                    item.Rotation = size.Value.Length;
                }
                item.IsPrinted = true;
                // Sequence is raised to at least TextHeightLimit + 25 and never lowered.
                item.Sequence = Math.Max(item.Sequence, settings.TextHeightLimit + 25);
                item.FileName = string.IsNullOrWhiteSpace(item.FileName) ? LazyStrings.MergedPairNote() : item.FileName + LazyStrings.MergedPairSuffix();
                merged++;
            }
            if (merged > 0) ReportLines.Add(string.Format(LazyStrings.PairsMergedFormat(), merged));
        }

        /// <summary>
        /// Adds Paper entries by repeating a Paper template along a row of matching Frame markers.
        /// Markers are Frames whose upper-cased label occurs at least three times. Markers fitting
        /// a template act as anchors, and markers level with an anchor at whole multiples of the
        /// template width become columns. Each non-zero column whose shifted template fits its
        /// marker yields a new entry.
        /// </summary>
        private static void GenerateRepeatedCopies(List<SheetInfo> entries, SizingOptions settings, double scale)
        {
            if (entries == null || entries.Count < 4 || scale <= 0) return;

            List<SheetInfo> templates = entries.Where(x => x.Layout == EntityKind.Paper && !x.HasError).ToList();
            HashSet<SheetInfo> selected = new HashSet<SheetInfo>(entries.Where(x => x.Layout == EntityKind.Frame)
                .GroupBy(x => (x.Label ?? string.Empty).ToUpperInvariant())
                .Where(g => g.Count() >= 3)
                .SelectMany(g => g));
            List<SheetInfo> markers = entries.Where(x => selected.Contains(x)).ToList();
            if (templates.Count == 0 || markers.Count < 3) return;

            List<SheetInfo> added = new List<SheetInfo>();
            foreach (SheetInfo template in templates)
            {
                double width = Width(template);
                double height = Height(template);
                if (width <= 0 || height <= 0) continue;
                double aspect = Math.Max(width, height) / Math.Min(width, height);
                // Templates with sides differing by more than a factor of 3 are skipped.
                if (aspect > 3) continue;

                List<SheetInfo> nearby = markers.Where(x => IsWithin(x.Extents, template.Extents, height * 0.012)).ToList();
                foreach (SheetInfo anchor in nearby)
                {
                    Dictionary<int, SheetInfo> columns = new Dictionary<int, SheetInfo>();
                    foreach (SheetInfo other in markers)
                    {
                        if (!(SameLayerAndStyle(anchor, other) && AreSameKind(anchor, other)) || !AreSimilarSize(anchor, other, 0.025)) continue;
                        if (Math.Abs(other.Center().Y - anchor.Center().Y) > height * 0.012) continue;
                        // Example: a width of 1000 and a marker 2010 to the right give index 2
                        // with a deviation of 10, within the allowed 12, so it fills column 2.
                        // Indices beyond ±10 are ignored.
                        double steps = (other.Center().X - anchor.Center().X) / width;
                        int index = (int)Math.Round(steps);
                        if (Math.Abs(index) > 10 || Math.Abs(other.Center().X - anchor.Center().X - index * width) > width * 0.012) continue;
                        // The first marker found for an index wins; later markers at the same
                        // index are ignored.
                        if (!columns.ContainsKey(index)) columns[index] = other;
                    }
                    // A row needs at least three columns, including column 0 at the anchor
                    // position.
                    if (columns.Count < 3 || !columns.ContainsKey(0)) continue;

                    foreach (KeyValuePair<int, SheetInfo> pair in columns)
                    {
                        if (pair.Key == 0) continue;
                        double shift = pair.Key * width;
                        Extents3d copy = new Extents3d(
                            new Point3d(template.Extents.MinPoint.X + shift, template.Extents.MinPoint.Y, template.Extents.MinPoint.Z),
                            new Point3d(template.Extents.MaxPoint.X + shift, template.Extents.MaxPoint.Y, template.Extents.MaxPoint.Z));
                        if (!IsWithin(copy, pair.Value.Extents, height * 0.012)) continue;

                        SheetInfo probe = new SheetInfo { Extents = copy };
                        // The probe is checked against both the original entries and the copies
                        // already added in this call, so the same spot is not filled twice.
                        SheetInfo existing = entries.Concat(added).FirstOrDefault(x => IsOverlapping(x, probe));
                        if (existing != null)
                        {
                            // A copy is added only where nothing overlaps, or where the
                            // overlapping entry is unprinted Paper; that existing entry stays in
                            // the list alongside the new one.
                            if (existing.Layout == EntityKind.Paper && !existing.IsPrinted)
                            {
                                added.Add(new SheetInfo
                                {
                                    ViewportId = pair.Value.ViewportId,
                                    SheetId = template.SheetId,
                                    LayoutName = template.LayoutName,
                                    Layout = EntityKind.Paper,
                                    Label = LazyStrings.RepeatedCopyLabel(),
                                    Title = template.Title,
                                    Extents = copy,
                                    Width = width * scale,
                                    Height = height * scale,
                                    PaperSize = template.PaperSize,
                                    ScaleFactor = template.ScaleFactor,
                                    Rotation = template.Rotation,
                                    IsPrinted = true,
                                    Sequence = Math.Max(existing.Sequence, settings.TextHeightLimit + 25),
                                    FileName = LazyStrings.RepeatedCopyReplacedNote()
                                });
                            }
                        }
                        else
                        {
                            added.Add(new SheetInfo
                            {
                                ViewportId = pair.Value.ViewportId,
                                SheetId = template.SheetId,
                                LayoutName = template.LayoutName,
                                Layout = EntityKind.Paper,
                                Label = LazyStrings.RepeatedCopyLabel(),
                                Title = template.Title,
                                Extents = copy,
                                Width = width * scale,
                                Height = height * scale,
                                PaperSize = template.PaperSize,
                                ScaleFactor = template.ScaleFactor,
                                Rotation = template.Rotation,
                                IsPrinted = true,
                                Sequence = Math.Max(template.Sequence, settings.TextHeightLimit + 25),
                                FileName = LazyStrings.RepeatedCopyNote()
                            });
                        }
                    }
                    // Because added accumulates across templates, once any copy exists every later
                    // template stops after its first anchor.
                    if (added.Count > 0) break;
                }
            }
            // New entries are appended only after all loops finish, so the entries being iterated
            // are never modified mid-loop.
            if (added.Count > 0) entries.AddRange(added);
            if (added.Count > 0) ReportLines.Add(string.Format(LazyStrings.RepeatedCopiesFormat(), added.Count));
        }

        /// <summary>
        /// Null inputs or different Layout values are never the same kind. Frames match on label
        /// (null mapped to a resource string) and display key, both ignoring case; other kinds
        /// defer to SameIdentity.
        /// </summary>
        private static bool AreSameKind(SheetInfo first, SheetInfo second)
        {
            if (first == null || second == null || first.Layout != second.Layout) return false;
            if (first.Layout == EntityKind.Frame)
            {
                return string.Equals(first.Label ?? LazyStrings.GetString42(), second.Label ?? LazyStrings.GetString42(), StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(GetDisplayKey(first), GetDisplayKey(second), StringComparison.OrdinalIgnoreCase);
            }
            return SameIdentity(first, second);
        }
    }
}
