/*
 * Turns candidate sheet rectangles from a drawing into a reduced, ranked set. It matches outer
 * sizes against a fixed table of paper sizes to derive a scale factor, collapses exact and
 * enclosed duplicates, scores every candidate, and keeps one candidate per positional group.
 * Rotation and ScaleFactor are treated as the long and short paper sides. Both being positive is
 * what counts as "has scale" in scoring and selection. ScoreSheets stores its clamped score in
 * Sequence and its joined reasons in FileName, which RemoveNearDuplicates and LogTopSheets later
 * read. Progress and diagnostics go to the shared ReportLines list.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Analysis
{
    internal static partial class EntityGrouper
    {
        /// <summary>根据尺寸计算对应的图纸规格名称</summary>
        static string MatchStandardSize(double width, double height)
        {
            // The table runs from the largest size to the smallest. Each entry is a name, a long
            // side and a short side, and the first entry that fits wins.
            var sizes = new (string, double, double)[]
            {
                (LazyStrings.GetString171(), 1189, 841), (LazyStrings.GetString170(), 841, 594), (LazyStrings.GetString169(), 594, 420), (LazyStrings.GetString168(), 420, 297), (LazyStrings.GetString167(), 297, 210)
            };
            foreach (var size in sizes)
            {
                // The tolerance is 5% of the nominal side but never below 5 units. For 1189 by 841
                // that gives 59.45 and 42.05; for 297 by 210 it gives 14.85 and 10.5.
                double widthTolerance = Math.Max(5.0, size.Item2 * 0.05);
                double heightTolerance = Math.Max(5.0, size.Item3 * 0.05);
                // The short side (height) picks the entry. With these tolerances no two entries'
                // height windows overlap, so at most one entry can match.
                if (Math.Abs(height - size.Item3) <= heightTolerance)
                {
                    if (Math.Abs(width - size.Item2) <= widthTolerance)
                        return size.Item1;
                    // If the height fits but the width exceeds the nominal long side by more than
                    // the tolerance, the name gets a suffix. For example, width 1700 and height
                    // 840 returns the first name plus that suffix. A narrower width falls through
                    // to later entries.
                    if (width > size.Item2)
                        return size.Item1 + LazyStrings.LookupString1169();
                }
            }
            // Reached when no height window matches, or when a matching height comes with a width
            // shorter than the nominal minus tolerance.
            return LazyStrings.GetString1404();
        }
        /// <summary>Match 预编译正则捕获组转成双精度值。</summary>
        static bool TryReadGroupNumber(System.Text.RegularExpressions.Match match, string groupName, out double value)
        {
            // Set first so that value is 0 whenever the method returns false, including when the
            // group did not take part in the match.
            value = 0;
            System.Text.RegularExpressions.Group group = match.Groups[groupName];
            // Parsing uses the invariant culture, so a decimal point is read the same way on every
            // machine locale. A group that failed to capture short-circuits before parsing.
            return group.Success && double.TryParse(group.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// 按边长匹配标准外图框，并计算图框中的比例。
        /// </summary>
        static void ApplyExclusionRules(List<SheetInfo> sheets, List<EntitySnapshot> snapshots, SizingOptions options)
        {
            // With no snapshots nothing can match, so every sheet keeps its current size fields.
            if (snapshots.Count == 0)
                return;
            foreach (SheetInfo sheet in sheets)
            {
                double shortSide = Math.Min(sheet.Width, sheet.Height);
                double longSide = Math.Max(sheet.Width, sheet.Height);
                foreach (EntitySnapshot snapshot in snapshots)
                {
                    // MinX and MinY of each snapshot are used here as the two frame side lengths,
                    // not as coordinates. MaxX and MaxY are used below as the two paper sides.
                    double frameShort = Math.Min(snapshot.MinX, snapshot.MinY);
                    double frameLong = Math.Max(snapshot.MinX, snapshot.MinY);
                    // The frame is matched orientation-free on short and long sides. The tolerance
                    // is the larger of the absolute setting and a fraction of the frame's long
                    // side.
                    double tolerance = Math.Max(options.AbsoluteTolerance, frameLong * options.RatioTolerance);
                    if (Math.Abs(shortSide - frameShort) <= tolerance && Math.Abs(longSide - frameLong) <= tolerance)
                    {
                        // The paper long side goes into Rotation and the short side into
                        // ScaleFactor. That pair is what later "has scale" checks and
                        // MatchStandardSize read.
                        double paperLong = Math.Max(snapshot.MaxX, snapshot.MaxY);
                        double paperShort = Math.Min(snapshot.MaxX, snapshot.MaxY);
                        sheet.ScaleFactor = paperShort;
                        sheet.Rotation = paperLong;
                        // The factor is the sheet's long side over the paper's long side, rounded.
                        // For example, 42000 / 420 = 100. A zero paper side, or a ratio under 0.5,
                        // gives 0, and then the second string is appended without a number.
                        double factor = paperLong > 0 ? Math.Round(longSide / paperLong) : 0;
                        // MatchStandardSize receives the paper sides, not the sheet sides. So 420
                        // by 297 selects the fourth table entry, and the formatted factor is
                        // appended to its name.
                        sheet.PaperSize = MatchStandardSize(paperLong, paperShort) + ((factor > 0) ? string.Format(LazyStrings.GetString1466(), factor) : LazyStrings.GetString42());
                        // Only the first snapshot that fits each sheet is applied. Sheets with no
                        // fitting snapshot are left unchanged.
                        break;
                    }
                }
            }
        }

        /// <summary>去除明显重复的候选视图。</summary>
        static List<SheetInfo> DistinctByKey(List<SheetInfo> sheets)
        {
            // Sheets whose signatures are equal collapse to the first one in input order. That
            // means the same sheet handle, the same viewport handle and extents equal to 3
            // decimals.
            return sheets.GroupBy(SheetSignature).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// 去除被同组更大轮廓候选刚好包住的视图。
        /// 轮廓候选只在明显大于该视图、比例合理且刚好包住该视图时替代它。
        /// </summary>
        static List<SheetInfo> RemoveNearDuplicates(List<SheetInfo> sheets, SizingOptions options)
        {
            // The cache is created before the size check, but it is only filled and consulted when
            // there are at least two sheets.
            EntityCache cache = new EntityCache();
            // With fewer than two sheets there is nothing to compare, and the same list instance
            // is returned.
            if (sheets.Count < 2)
                return sheets;
            cache.ExcludedEntities = new HashSet<SheetInfo>();
            // Landscape sheets are left out of grouping, so they can never be excluded here. A
            // group is all non-landscape sheets with the same sheet handle, label and title.
            foreach (System.Linq.IGrouping<string, SheetInfo> group in sheets.Where(x => !x.IsLandscape).GroupBy(x => x.SheetId.Handle.Value + LazyStrings.LookupString959() + x.Label + LazyStrings.LookupString959() + x.Title))
            {
                List<SheetInfo> members = group.ToList();
                // Only groups of two or three are examined. Larger groups and singletons pass
                // through untouched.
                if (members.Count < 2 || members.Count > 3)
                {
                    continue;
                }
                foreach (SheetInfo inner in members)
                {
                    double innerArea = Area(inner);
                    // Area comes from Extents. A degenerate or inverted rectangle has no positive
                    // area and is never excluded.
                    if (innerArea <= 0)
                    {
                        continue;
                    }
                    foreach (SheetInfo outer in members)
                    {
                        if (inner == outer)
                        {
                            continue;
                        }
                        double outerArea = Area(outer);
                        // The outer candidate must have more than 1.35 times the inner area. For
                        // example, 800×600 = 480000 inside 1000×800 = 800000 gives a ratio of
                        // about 1.67, which qualifies.
                        if (((outerArea <= innerArea * 1.35)))
                        {
                            continue;
                        }
                        double outerShort = Math.Min(Width(outer), Height(outer));
                        // The containment slack is 1% (or FitEpsilon if larger) of the outer short
                        // side, with a floor of 1. For 1000×800 with FitEpsilon 0.005, that is 800
                        // × 0.01 = 8.
                        double tolerance = Math.Max(1, outerShort * Math.Max(options.FitEpsilon, 0.01));
                        if (!(IsWithin(outer.Extents, inner.Extents, tolerance)))
                        {
                            continue;
                        }
                        // The divisor is floored at 1, so a zero-height outer rectangle yields a
                        // large aspect rather than a division by zero. The threshold is the larger
                        // of the two ratio settings.
                        double aspect = Math.Max(Width(outer), Height(outer)) / Math.Max(1, Math.Min(Width(outer), Height(outer)));
                        if (((aspect > Math.Max(options.MaxScaleRatio, options.MaxAspectRatio))))
                        {
                            continue;
                        }
                        // The outer candidate replaces the inner one if it has a positive
                        // Rotation, or if its Sequence is no more than 40 below the inner's. After
                        // ScoreSheets has run, Sequence holds the clamped score.
                        bool outerQualifies = outer.Rotation > 0 || outer.Sequence >= inner.Sequence - 40;
                        if (!outerQualifies)
                        {
                            continue;
                        }
                        // One qualifying outer is enough. The inner goes into the excluded set
                        // once, and the search for that inner stops.
                        cache.ExcludedEntities.Add(inner);
                        break;
                    }
                }
            }
            if (cache.ExcludedEntities.Count > 0)
                ReportLines.Add(string.Format(LazyStrings.GetString2426(), cache.ExcludedEntities.Count));
            // When nothing was excluded, the caller gets back the very list it passed in.
            // Otherwise a new list is built by filtering through cache.Accepts, with the excluded
            // set stored on that cache.
            return cache.ExcludedEntities.Count == 0 ? sheets : sheets.Where(cache.Accepts).ToList();
        }

        /// <summary>输出补线诊断用的需求视图候选坐标。</summary>
        static void LogTopSheets(List<SheetInfo> sheets, string title)
        {
            // Any exception while selecting or formatting is swallowed. The caller carries on with
            // whatever lines were already added.
            try
            {
                // This keeps non-landscape sheets that have a paper size. They are ordered
                // bottom-to-top by minimum Y, then left-to-right by minimum X, and capped at 40.
                List<SheetInfo> candidates = sheets.Where(x => !x.IsLandscape).Where(x => !string.IsNullOrEmpty(x.PaperSize)).OrderBy(x => x.Extents.MinPoint.Y).ThenBy(x => x.Extents.MinPoint.X).Take(40).ToList();
                if (candidates.Count == 0)
                    return;
                // The header carries the title and the number of lines that follow. Nothing at all
                // is written when no candidate qualifies.
                ReportLines.Add(title + LazyStrings.LookupString943() + candidates.Count);
                int index = 1;
                foreach (SheetInfo sheet in candidates)
                {
                    // The index is 1-based. Sequence is printed as the score, and FileName as the
                    // reason text that ScoreSheets stored there.
                    ReportLines.Add(string.Format(LazyStrings.GetString2427(), index++, sheet.ViewportId.Handle, sheet.Label, Math.Round(sheet.Width), Math.Round(sheet.Height), Math.Round(sheet.Sequence), sheet.PaperSize, Math.Round(sheet.Extents.MinPoint.X), Math.Round(sheet.Extents.MinPoint.Y), Math.Round(sheet.Extents.MaxPoint.X), Math.Round(sheet.Extents.MaxPoint.Y), sheet.FileName));
                }
            }
            catch
            {
            }
        }

        #region 视图打分--------------------------------------------------------------------------------------
        static void ScoreSheets(List<SheetInfo> sheets, SizingOptions options)
        {
            // Counts how many sheets share each rounded size signature from SheetKey. The count is
            // later looked up for each sheet to reward repeated sizes.
            Dictionary<string, int> keyCounts = sheets.GroupBy(SheetKey).ToDictionary(g => g.Key, g => g.Count());
            // Groups only non-Standard sheets at least 1000 wide, keyed by sheet handle, layout
            // name and upper-cased label and title. Groups of four or more record their largest
            // and smallest width.
            Dictionary<string, Tuple<double, double>> groupSizes = sheets.Where(x => IsNotStandardKind(x) && x.Width >= 1000).GroupBy(x => x.SheetId.Handle.Value + LazyStrings.LookupString959() + x.LayoutName + LazyStrings.LookupString959() + (x.Label ?? LazyStrings.GetString42()).ToUpperInvariant() + LazyStrings.LookupString959() + (x.Title ?? LazyStrings.GetString42()).ToUpperInvariant()).Where(g => g.Count() >= 4).ToDictionary(g => g.Key, g => Tuple.Create(g.Max(x => x.Width), g.Min(x => x.Width)));
            // For each sheet, Row is how many larger same-sheet rectangles enclose it, Column is
            // how many it encloses, and Layer is filled only when an enclosing sheet exists.
            Dictionary<SheetInfo, GridIndex> neighbours = BuildNeighbourMap(sheets, options);
            foreach (SheetInfo sheet in sheets)
            {
                List<string> reasons = new List<string>();
                double score = 0;
                // Scores are summed from independent adjustments. Every adjustment also appends
                // its reason string, so the final text lists reasons in the order they are applied
                // here.
                if (sheet.IsLandscape)
                {
                    score += 100;
                    reasons.Add(LazyStrings.GetString2428());
                }
                // "Has scale" means both paper sides are positive, whether they were set by
                // ApplyExclusionRules or by ApplyBlockSizeLabels.
                bool hasScale = sheet.Rotation > 0 && sheet.ScaleFactor > 0;
                if (hasScale)
                {
                    score += 35;
                    reasons.Add(LazyStrings.GetString2429());
                }
                if (sheet.Layout == EntityKind.Standard)
                {
                    score += 10;
                    reasons.Add(LazyStrings.GetString2430());
                }
                else if (sheet.Layout == EntityKind.Model)
                {
                    score += 12;
                    reasons.Add(LazyStrings.GetString2431());
                }
                else if (sheet.Layout == EntityKind.Sheet)
                {
                    score += 14;
                    reasons.Add(LazyStrings.GetString2432());
                }
                else if (sheet.Layout == EntityKind.Paper)
                {
                    score += 5;
                    reasons.Add(LazyStrings.GetString2433());
                }
                
                string text = (sheet.Label + LazyStrings.GetString78() + sheet.Title).ToUpperInvariant();
                // The pattern check applies only to scaled Standard sheets, and matching ignores
                // case.
                bool titleMatch = hasScale && sheet.Layout == EntityKind.Standard && System.Text.RegularExpressions.Regex.IsMatch(text, LazyStrings.GetString2434(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                bool validEntry = IsValidSheetEntry(sheet);
                // A sheet counts as named if any one of four tests passes. For the reason text, a
                // valid entry takes precedence over a title match, and a title match over the
                // other cases.
                bool isNamed = IsLayoutText(text) || sheet.IsPrinted || titleMatch || validEntry;
                if (isNamed)
                {
                    score += 35;
                    reasons.Add(validEntry ? LazyStrings.GetString2437() : titleMatch ? LazyStrings.GetString2436() : LazyStrings.GetString2435());
                }
                
                // 与同组视图相比明显过小的残片扣分。
                if (sheet.IsDuplicate && sheet.Layout == EntityKind.Standard)
                {
                    // This is the same key format used to build groupSizes. So a Standard sheet is
                    // compared against the width range of non-Standard sheets that share its
                    // sheet, layout, label and title.
                    string key = sheet.SheetId.Handle.Value + LazyStrings.LookupString959() + sheet.LayoutName + LazyStrings.LookupString959() + (sheet.Label ?? LazyStrings.GetString42()).ToUpperInvariant() + LazyStrings.LookupString959() + (sheet.Title ?? LazyStrings.GetString42()).ToUpperInvariant();
                    if (groupSizes.TryGetValue(key, out System.Tuple<double, double> range))
                    {
                        double minSide = Math.Min(sheet.Width, sheet.Height);
                        double sheetArea = Math.Max(0, sheet.Width * sheet.Height);
                        // For a range of (16000, 8000), the penalty applies only when the short
                        // side is under 2000 and the area is under 125. Both recorded widths must
                        // be positive.
                        if (((range.Item1 > 0) && (range.Item2 > 0) && minSide < (range.Item1 / 8.0) && sheetArea < ((range.Item2 / 64.0))))
                        {
                            score -= 40;
                            reasons.Add(LazyStrings.GetString2438());
                        }
                    }
                }

                // Every sheet was added to the map in BuildNeighbourMap, so this lookup normally
                // finds an entry.
                neighbours.TryGetValue(sheet, out GridIndex neighbour);
                if (sheet.IsSelected)
                {
                    score += 28;
                    reasons.Add(LazyStrings.GetString2439());
                    // A selected sheet gets +20 if nothing encloses it. If it is enclosed, it gets
                    // +10 when the count stored in Layer reaches UnitPrecision, and -8 otherwise.
                    if (neighbour.Row == 0)
                    {
                        score += 20;
                        reasons.Add(LazyStrings.GetString2440());
                    }
                    else if (neighbour.Layer >= options.UnitPrecision)
                    {
                        score += 10;
                        reasons.Add(LazyStrings.GetString2441());
                    }
                    else
                    {
                        score -= 8;
                        reasons.Add(LazyStrings.GetString2442());
                    }
                }
                else if (neighbour.Column >= options.UnitPrecision && !isNamed)
                {
                    // An unselected, unnamed sheet that encloses at least UnitPrecision others is
                    // treated as a container and loses 25.
                    score -= 25;
                    reasons.Add(LazyStrings.GetString2443());
                }

                double shortSide = Math.Min(sheet.Width, sheet.Height);
                double longSide = Math.Max(sheet.Width, sheet.Height);
                // Size bands are exclusive and checked from largest down. A short side under 1000
                // earns +8 only when it is both scaled and named and at least MinSideLength;
                // otherwise it loses 25.
                if (shortSide >= 20000)
                {
                    score += 20;
                    reasons.Add(LazyStrings.GetString2444());
                }
                else if (shortSide >= 5000)
                {
                    score += 12;
                    reasons.Add(LazyStrings.GetString2445());
                }
                else if (shortSide >= 1000)
                {
                    score += 6;
                    reasons.Add(LazyStrings.GetString2446());
                }
                else if (((hasScale & isNamed) && shortSide >= options.MinSideLength))
                {
                    score += 8;
                    reasons.Add(LazyStrings.GetString2447());
                }
                else
                {
                    score -= 25;
                    reasons.Add(LazyStrings.GetString2448());
                }

                // 有比例、未被其他视图包含的小视图单独加分。
                if (hasScale && sheet.IsSelected && neighbour.Row == 0 && shortSide >= options.MinSideLength && shortSide < 1000)
                {
                    // This stacks on top of the +8 small-size band, so a small, scaled, selected,
                    // unenclosed sheet can collect both bonuses.
                    score += 18;
                    reasons.Add(LazyStrings.GetString2449());
                }

                // A zero short side gives a ratio of 999. That lands in the extreme-aspect branch
                // whenever MaxAspectRatio × 1.8 is below 999.
                double ratio = shortSide > 0 ? longSide / shortSide : 999;
                // For example, 42000 by 29700 gives 1.414 and earns +10. Ratios from 1.1 up to
                // 1.15 earn nothing, and ratios above 3.2 but not beyond MaxAspectRatio × 1.8 earn
                // nothing either.
                if (ratio >= 1.15 && ratio <= 3.2)
                {
                    score += 10;
                    reasons.Add(LazyStrings.GetString2450());
                }
                else if (ratio < 1.1)
                {
                    score -= 20;
                    reasons.Add(LazyStrings.GetString2451());
                }
                else if (ratio > options.MaxAspectRatio * 1.8)
                {
                    score -= 25;
                    reasons.Add(LazyStrings.GetString2452());
                }

                // The key always exists because keyCounts was built from this same list. The
                // fallback of 1 treats a missing key as a unique size.
                int count = keyCounts.TryGetValue(SheetKey(sheet), out int found) ? found : 1;
                bool noise = IsNoiseText2(text);
                bool excluded = IsExcludedLabel(text, options);
                bool priority = HasSheetAspect(sheet);
                if (priority)
                {
                    score += 40;
                    reasons.Add(LazyStrings.GetString2453());
                }

                // A sheet is "large" only when both sides pass their thresholds: a short side of
                // at least 20000 and a long side of at least 40000.
                bool large = shortSide >= 20000 && longSide >= 40000;
                // Every sheet except an unnamed Paper sheet gets the repeat bonus. An unnamed
                // Paper sheet qualifies only when it is large and its text is not noise.
                bool countsRepeat = !(!isNamed && sheet.Layout == EntityKind.Paper) || large && !noise;
                if (countsRepeat)
                {
                    if (count >= 10)
                    {
                        score += 25;
                        reasons.Add(string.Format(LazyStrings.GetString2454(), count));
                    }
                    else if (count >= 3)
                    {
                        score += 15;
                        reasons.Add(string.Format(LazyStrings.GetString2454(), count));
                    }
                    else if (count >= 2)
                    {
                        score += 8;
                        reasons.Add(LazyStrings.GetString2455());
                    }
                }
                // The noise penalty is skipped for named sheets and for sheets for which
                // HasSheetAspect returned true.
                if (!isNamed && noise && !priority)
                {
                    score -= 45;
                    reasons.Add(LazyStrings.GetString2456());
                }
                // IsExcludedLabel is true both for keyword hits and for matches against
                // options.AllowedSheetNames, so either one triggers this -80.
                if (excluded && !isNamed && !priority)
                {
                    score -= 80;
                    reasons.Add(LazyStrings.GetString2457());
                }
                // Unnamed Paper sheets can take several penalties at once: -45 here for being
                // under DrawingLimit, and -15 below if their size is unique.
                if (sheet.Layout == EntityKind.Paper && !isNamed && shortSide < options.DrawingLimit)
                {
                    score -= 45;
                    reasons.Add(LazyStrings.GetString2458());
                }
                // Suppose a non-landscape sheet is scaled, Standard, named, selected and
                // unenclosed, 42000 by 29700, with a unique size and HasSheetAspect false. It ends
                // at 35+10+35+28+20+20+10 = 158.
                if (sheet.Layout == EntityKind.Paper && !isNamed && count < 2)
                {
                    score -= 15;
                    reasons.Add(LazyStrings.GetString2459());
                }

                // Negative totals are clamped to 0. RemoveNearDuplicates later compares these
                // values with a margin of 40.
                sheet.Sequence = Math.Max(0, score);
                // FileName is overwritten with the joined reasons. ApplyBlockSizeLabels appends to
                // that same field.
                sheet.FileName = string.Join(LazyStrings.LoadString489(), reasons);
            }
        }
        #endregion 视图打分--------------------------------------------------------------------------------------

        #region 辅助函数
        /// <summary>生成按尺寸取整的视图签名，用于分组计数。</summary>
        static string SheetKey(SheetInfo sheet)
        {
            // Both sides are rounded to the nearest 100. Math.Round rounds midpoints to even, so
            // 29650 becomes 29600 while 29750 becomes 29800.
            double shortSide = Math.Round(Math.Min(sheet.Width, sheet.Height) / 100.0) * 100;
            double longSide = Math.Round(Math.Max(sheet.Width, sheet.Height) / 100.0) * 100;
            return string.Format(LazyStrings.GetString2460(), sheet.SheetId.Handle.Value, shortSide, longSide);
        }

        /// <summary>计算排序后集合的中位数。</summary>
        static double FilterCandidates(List<double> values)
        {
            // Null and empty input both give 0.
            if (values == null || values.Count == 0)
                return 0;
            // The list is read as already sorted, and no sorting happens here. For [2, 5, 9] the
            // result is 5; for [1, 3, 8, 10] it is (3 + 8) / 2 = 5.5.
            int middle = values.Count / 2;
            return values.Count % 2 == 1
                ? values[middle]
                : (values[middle - 1] + values[middle]) * 0.5;
        }
        
        /// <summary>
        /// 统计每个视图被同图更大视图包含的次数。
        /// </summary>
        static Dictionary<SheetInfo, GridIndex> BuildNeighbourMap(List<SheetInfo> sheets, SizingOptions options)
        {
            // One context is shared by every filter created in the loop, so all of them read the
            // same tolerances.
            NeighbourContext context = new NeighbourContext();
            context.Tolerances = options;
            // Every sheet starts with a zeroed entry, so lookups in ScoreSheets find sheets even
            // when they are never enclosed.
            Dictionary<SheetInfo, GridIndex> map = sheets.ToDictionary(x => x, x => new GridIndex());

            foreach (SheetInfo sheet in sheets)
            {
                SimilarNeighborFilter filter = new SimilarNeighborFilter();
                filter.Context = context;
                // Sheets without positive area are skipped as the inner sheet. They also never
                // pass the outer-area test for other sheets.
                double area = Area(sheet);
                if (area <= 0)
                    continue;

                // ReferenceEntity ends up as the smallest enclosing sheet. It stays null when
                // nothing encloses this one.
                filter.ReferenceEntity = null;
                double smallestArea = double.MaxValue;
                foreach (SheetInfo other in sheets)
                {
                    // Comparison is by reference.
                    if (sheet == other)
                        continue;
                    if (sheet.SheetId != other.SheetId)
                        continue;
                    // A null layout name is replaced by the same fallback string on both sides, so
                    // null and that string compare as equal.
                    if ((sheet.LayoutName ?? LazyStrings.GetString42()) != (other.LayoutName ?? LazyStrings.GetString42()))
                        continue;
                    double otherArea = Area(other);
                    // The outer sheet must be larger than StretchRatio times this sheet's area,
                    // which means equal-sized copies never enclose each other.
                    if (otherArea <= area * filter.Context.Tolerances.StretchRatio)
                        continue;
                    // The slack scales with the outer sheet's short side. For example, 30000 with
                    // a StretchTolerance of 0.01 allows 300 units.
                    double tolerance = Math.Min(Width(other), Height(other)) * filter.Context.Tolerances.StretchTolerance;
                    if (!IsWithin(other.Extents, sheet.Extents, tolerance))
                        continue;

                    // A pair is found only while iterating over its inner sheet, so each enclosing
                    // pair adds exactly 1 to the inner's Row and 1 to the outer's Column. Each
                    // entry is read, changed and written back to the dictionary.
                    GridIndex inner = map[sheet]; inner.Row++; map[sheet] = inner;
                    GridIndex outer = map[other]; outer.Column++; map[other] = outer;
                    // On equal areas the first enclosing sheet in list order is kept.
                    if (otherArea < smallestArea)
                    {
                        filter.ReferenceEntity = other;
                        smallestArea = otherArea;
                    }
                }

                if (filter.ReferenceEntity != null)
                {
                    GridIndex entry = map[sheet];
                    // Layer counts the sheets in the whole list that the filter accepts, given the
                    // smallest enclosing sheet as reference.
                    entry.Layer = sheets.Count(filter.Accepts);
                    map[sheet] = entry;
                }
            }

            return map;
        }

        /// <summary>按关键字和格式识别视图文本。</summary>
        static bool IsLayoutText(string text)
        {
            // Empty or null text is never layout text.
            if (string.IsNullOrEmpty(text))
                return false;
            bool hasPlainKeyword = text.Contains(LazyStrings.GetString2461()) || text.Contains(LazyStrings.GetString2462()) || text.Contains(LazyStrings.GetString2463()) || text.Contains(LazyStrings.GetString2464());
            bool hasViewKeyword = text.Contains(LazyStrings.GetString1810()) || text.Contains(LazyStrings.GetString2465()) || text.Contains(LazyStrings.GetString2466()) || text.Contains(LazyStrings.GetString2467()) || text.Contains(LazyStrings.GetString2468()) || text.Contains(LazyStrings.GetString2469()) || text.Contains(LazyStrings.GetString1813()) || text.Contains(LazyStrings.GetString1812()) || text.Contains(LazyStrings.GetString1811()) || text.Contains(LazyStrings.GetString2470()) || text.Contains(LazyStrings.GetString2471()) || text.Contains(LazyStrings.GetString2472()) || text.Contains(LazyStrings.GetString2473()) || System.Text.RegularExpressions.Regex.IsMatch(text, LazyStrings.GetString2474());
            // Text with only plain keywords is rejected. Any view keyword or a regex match makes
            // the result true, whether or not plain keywords are present.
            if (hasPlainKeyword && !hasViewKeyword)
                return false;
            return hasViewKeyword;
        }

        /// <summary>判断带比例的标准视图标签是否符合命名格式。</summary>
        static bool IsValidSheetEntry(SheetInfo sheet) { if (sheet == null || sheet.Layout != EntityKind.Standard) return false; if (sheet.Rotation <= 0 || sheet.ScaleFactor <= 0) return false; if (string.IsNullOrWhiteSpace(sheet.LayoutName) || string.Equals(sheet.LayoutName, LazyStrings.GetString416(), StringComparison.OrdinalIgnoreCase)) return false; return CultureNameValidator.MatchesCultureNamePattern(sheet.Label); }

        /// <summary>按前缀、关键字和格式识别不应作为视图的文本。</summary>
        static bool IsNoiseText2(string text)
        {
            // Empty or null text is never noise.
            if (string.IsNullOrEmpty(text))
                return false;
            // Callers pass text already upper-cased with ToUpperInvariant. The prefix, substring
            // and regex tests are combined with OR, so any single hit marks the text as noise.
            return text.StartsWith(LazyStrings.GetString1814()) || text.StartsWith(LazyStrings.GetString61()) || text.Contains(LazyStrings.GetString2475()) || text.Contains(LazyStrings.GetString2476()) || text.StartsWith(LazyStrings.GetString2477()) || text.Contains(LazyStrings.GetString2478()) || text.Contains(LazyStrings.GetString2479()) || text.Contains(LazyStrings.GetString2480()) || text.Contains(LazyStrings.GetString2481()) || text.Contains(LazyStrings.GetString2482()) || text.Contains(LazyStrings.GetString381()) || text.Contains(LazyStrings.GetString2483()) || text.StartsWith(LazyStrings.GetString2484()) || text.StartsWith(LazyStrings.GetString2485()) || text.Contains(LazyStrings.GetString2486()) || System.Text.RegularExpressions.Regex.IsMatch(text, LazyStrings.GetString2487()) || System.Text.RegularExpressions.Regex.IsMatch(text, LazyStrings.GetString2488());
        }

        /// <summary>判断文本是否匹配允许的图纸名称或排除关键字。</summary>
        static bool IsExcludedLabel(string text, SizingOptions options)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            // A match against the configured AllowedSheetNames returns true here. ScoreSheets
            // applies the same -80 to that result as it does to keyword hits.
            if (ScaleResolver.AnyPatternMatches(text, options.AllowedSheetNames))
                return true;

            // The result is true if any one of the listed substrings occurs.
            return text.Contains(LazyStrings.GetString2489()) || text.Contains(LazyStrings.GetString2490()) || text.Contains(LazyStrings.GetString2408()) || text.Contains(LazyStrings.GetString2491()) || text.Contains(LazyStrings.GetString2413()) || text.Contains(LazyStrings.LoadString729()) || text.Contains(LazyStrings.LoadString700()) || text.Contains(LazyStrings.GetString2492()) || text.Contains(LazyStrings.GetString2493()) || text.Contains(LazyStrings.GetString2494()) || text.Contains(LazyStrings.GetString2495()) || text.Contains(LazyStrings.GetString2496()) || text.Contains(LazyStrings.GetString2497()) || text.Contains(LazyStrings.GetString2498()) || text.Contains(LazyStrings.GetString2499()) || text.Contains(LazyStrings.GetString2500());
        }
        /// <summary>
        /// Two sheets get the same signature only if both handles match and all four extent
        /// coordinates agree after rounding to 3 decimals.
        /// </summary>
        static string SheetSignature(SheetInfo sheet) => string.Join(LazyStrings.LookupString959(), sheet.SheetId.Handle.Value, sheet.ViewportId.Handle.Value, Math.Round(sheet.Extents.MinPoint.X, 3), Math.Round(sheet.Extents.MinPoint.Y, 3), Math.Round(sheet.Extents.MaxPoint.X, 3), Math.Round(sheet.Extents.MaxPoint.Y, 3));

        /// <summary>
        /// These helpers measure Extents, which can differ from the Width and Height properties
        /// that ScoreSheets reads.
        /// </summary>
        static double Width(SheetInfo sheet) => sheet.Extents.MaxPoint.X - sheet.Extents.MinPoint.X;
        static double Height(SheetInfo sheet) => sheet.Extents.MaxPoint.Y - sheet.Extents.MinPoint.Y;
        /// <summary>
        /// Inverted extents give a negative or zero area, which is why callers test for area &lt;=
        /// 0.
        /// </summary>
        static double Area(SheetInfo sheet) => Width(sheet) * Height(sheet);
        static bool IsNotStandardKind(SheetInfo sheet) => sheet.Layout != EntityKind.Standard;

        /// <summary>收集名称含小图幅规格的图块范围。</summary>
        static void CollectBlockExtents(Autodesk.AutoCAD.DatabaseServices.Transaction transaction, IList<BlockOccurrence> occurrences, List<BlockExtent> blocks)
        {
            // Null inputs leave the target list untouched and write no report.
            if (blocks == null || occurrences == null) return;
            foreach (BlockOccurrence occurrence in occurrences)
            {
                // Only block references are considered; other entities in the occurrence list are
                // skipped.
                if (!(occurrence.Entity is BlockReference reference))
                {
                    continue;
                }
                string name;
                // A failure while resolving the name skips only that occurrence. A null name
                // becomes empty and then fails the check below.
                try { name = BlockSizing.SheetSizeDetector.GetBlockName(transaction, reference) ?? string.Empty; } catch { continue; }
                // The match is a case-insensitive substring test against the same name as the
                // smallest entry in MatchStandardSize's table.
                if (name.IndexOf(LazyStrings.GetString167(), StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                if (!(ScaleResolver.TryGetGeometricExtents(reference, out var extents)))
                {
                    continue;
                }
                // A non-identity occurrence transform is applied to the extents, so the stored
                // bounds are in the same space as the occurrence.
                if (!(occurrence.IsIdentityTransform))
                {
                    extents.TransformBy(occurrence.Transform);
                }
                double width = extents.MaxPoint.X - extents.MinPoint.X;
                double height = extents.MaxPoint.Y - extents.MinPoint.Y;
                // Degenerate boxes and boxes with area of 1 or less are dropped.
                if ((((width <= 0 || height <= 0)  || (width * height) <= 1)))
                {
                    continue;
                }
                blocks.Add(new BlockExtent { Bounds = extents, EntityId = occurrence.EntityId, LayerName = occurrence.LayoutName, Label = name });
                // Collection stops at 2000 entries. The count in the report then reflects that
                // cap.
                if ((blocks.Count >= 2000))
                {
                    break;
                }
            }
            if ((blocks.Count > 0))
            {
                ReportLines.Add(string.Format(LazyStrings.GetString2501(), blocks.Count));
            }
        }

        /// <summary>为与小图幅图块匹配的大图幅候选改写图幅标签。</summary>
        static void ApplyBlockSizeLabels(List<SheetInfo> sheets, IList<BlockExtent> blocks)
        {
            // Missing inputs, or an empty block list, leave every sheet unchanged.
            if (!(((sheets != null && blocks != null) && blocks.Count > 0)))
            {
                return;
            }
            int updated = 0;
            foreach (SheetInfo sheet in sheets)
            {
                LayerMatchFilter filter = new LayerMatchFilter();
                filter.ReferenceEntity = sheet;
                // This skips null and landscape sheets before any matching.
                if (((filter.ReferenceEntity == null || filter.ReferenceEntity.IsLandscape)))
                {
                    continue;
                }
                string paperSize = filter.ReferenceEntity.PaperSize ?? string.Empty;
                // A sheet is relabelled only if it is a Paper or Sheet layout, has a blank Status,
                // and has a PaperSize starting with the first or second name from
                // MatchStandardSize's table, compared case-insensitively.
                if ((!(((filter.ReferenceEntity.Layout == EntityKind.Paper || filter.ReferenceEntity.Layout == EntityKind.Sheet))) || (((!(string.IsNullOrWhiteSpace(filter.ReferenceEntity.Status)))  || ((!(paperSize.StartsWith(LazyStrings.GetString171(), StringComparison.OrdinalIgnoreCase))  && !(paperSize.StartsWith(LazyStrings.GetString170(), StringComparison.OrdinalIgnoreCase))))))))
                {
                    continue;
                }
                // The first block in list order that the filter matches is used.
                BlockExtent match = blocks.FirstOrDefault(filter.Matches);
                if ((match == null))
                {
                    continue;
                }
                double longSide = Math.Max(filter.ReferenceEntity.Width, filter.ReferenceEntity.Height);
                // The factor is the long side over 297, rounded and at least 1. For example, 84100
                // / 297 ≈ 283.2 gives 283.
                int factor = ((longSide > 0) ? Math.Max(1, (int)Math.Round(longSide / 297.0)) : 1);
                // The paper sides are forced to 210 by 297, the short and long sides of the
                // smallest table entry, so this sheet now counts as scaled.
                filter.ReferenceEntity.ScaleFactor = 210;
                filter.ReferenceEntity.Rotation = 297;
                filter.ReferenceEntity.PaperSize = string.Format(LazyStrings.GetString2502(), factor);
                // The extra text is appended to the reason text already in FileName, rather than
                // replacing it.
                filter.ReferenceEntity.FileName = (filter.ReferenceEntity.FileName ?? string.Empty) + LazyStrings.GetString2503();
                filter.ReferenceEntity.FilePath = LazyStrings.GetString2504();
                updated++;
            }
            if ((updated > 0))
            {
                ReportLines.Add(string.Format(LazyStrings.GetString2505(), updated));
            }
        }

        /// <summary>计算大框相对子框的实际覆盖倍数。</summary>
        static double AreaRatio(Extents3d outer, Extents3d inner)
        {
            // Negative extents are clamped to zero width or height.
            double outerWidth = Math.Max(0, outer.MaxPoint.X - outer.MinPoint.X);
            double outerHeight = Math.Max(0, outer.MaxPoint.Y - outer.MinPoint.Y);
            double innerWidth = Math.Max(0, inner.MaxPoint.X - inner.MinPoint.X);
            double innerHeight = Math.Max(0, inner.MaxPoint.Y - inner.MinPoint.Y);
            double outerArea = outerWidth * outerHeight;
            double innerArea = innerWidth * innerHeight;
            // A zero inner area returns 0. For example, an outer 2000×1000 over an inner 500×400
            // gives 2000000 / 200000 = 10.
            return innerArea > 0 ? outerArea / innerArea : 0;
        }

        /// <summary>判断两个视图是否属于同一图、中心接近且面积相近。</summary>
        static bool AreSimilarSheets(SheetInfo first, SheetInfo second, SizingOptions options)
        {
            // Sheets from different sheet ids are never similar.
            if (first.SheetId != second.SheetId)
                return false;
            // The centres must lie within MinEdgeRatio times the smallest side of either sheet.
            // For example, a smallest side of 400 with a ratio of 0.1 allows a distance of 40.
            double dx = first.Center().X - second.Center().X;
            double dy = first.Center().Y - second.Center().Y;
            double distance = Math.Sqrt(dx * dx + dy * dy);
            double shortest = Math.Min(Math.Min(Width(first), Height(first)), Math.Min(Width(second), Height(second)));
            if (distance > shortest * options.MinEdgeRatio)
                return false;
            double firstArea = Area(first);
            double secondArea = Area(second);
            // Fill is smaller area over larger area, in the range 0 to 1. If both areas are zero,
            // the result is not a number, so the test below returns false.
            double fill = Math.Min(firstArea, secondArea) / Math.Max(firstArea, secondArea);
            return fill >= options.MinFillRatio;
        }

        /// <summary>按位置分组，每组保留一个候选视图。</summary>
        static List<SheetInfo> PickBestPerGroup(List<SheetInfo> sheets, SizingOptions options)
        {
            // One context is shared by every per-sheet filter.
            GroupContext context = new GroupContext();
            context.Tolerances = options;
            List<List<SheetInfo>> groups = new List<List<SheetInfo>>();
            foreach (SheetInfo sheet in sheets)
            {
                PathOverlapFilter filter = new PathOverlapFilter();
                filter.Tolerance = context;
                filter.ReferenceEntity = sheet;
                // Grouping is greedy. Each sheet joins the first existing group that IsAligned
                // accepts, so the input order can change the groups that form.
                List<SheetInfo> target = groups.FirstOrDefault(filter.IsAligned);
                // A sheet that aligns with no existing group starts a new one. Groups are never
                // empty.
                if (target == null)
                {
                    target = new List<SheetInfo>();
                    groups.Add(target);
                }
                target.Add(filter.ReferenceEntity);
            }

            List<SheetInfo> result = new List<SheetInfo>();
            int logged = 0;
            foreach (List<SheetInfo> group in groups)
            {
                LongEntityFilter longFilter = new LongEntityFilter();
                // The largest area in the group becomes the filter's minimum for the Accepts
                // tiebreak below.
                longFilter.MinimumLength = group.Max(Area);
                List<SheetInfo> standard = group.Where(x => x.Layout == EntityKind.Standard).ToList();
                List<SheetInfo> model = group.Where(x => x.Layout == EntityKind.Model).ToList();
                // Model sheets win outright, largest first. Otherwise Standard sheets win, scaled
                // ones before larger ones. Otherwise the tiebreak order is scaled, then accepted
                // by the filter, then area, then the Width×Height property, then non-Standard
                // kind. In OrderByDescending, true sorts before false.
                SheetInfo best = model.Count > 0
                    ? model.OrderByDescending(Area).ThenByDescending(x => x.Width * x.Height).First()
                    : standard.Count > 0
                        ? standard.OrderByDescending(x => x.Rotation > 0).ThenByDescending(Area).First()
                        : group.OrderByDescending(x => x.Rotation > 0).ThenByDescending(longFilter.Accepts).ThenByDescending(Area).ThenByDescending(x => x.Width * x.Height).ThenByDescending(IsNotStandardKind).First();
                // At most four groups that contain a Paper sheet are logged. The area is divided
                // by 1,000,000 and rounded.
                if ((((group.Any(x => x.Layout == EntityKind.Paper))  && logged < 4)))
                {
                    logged++;
                    ReportLines.Add(string.Format(LazyStrings.GetString2506(), logged, string.Join(LazyStrings.GetString1822(), group.Select(x => x.Label)), best.Layout, Math.Round(Area(best) / 1000000)));
                }

                // Exactly one sheet is kept per group, and the results are in group-creation
                // order.
                result.Add(best);
            }

            return result;
        }
        #endregion 辅助函数
    }
}
