/*
 * Prunes a list of detected sheet frames and gathers the drawing spaces and layout-based frames
 * that feed that detection. FilterCandidates first removes frames that RemoveRedundant finds
 * nested inside a comparable frame, then applies a flagged-set exclusion filter, then splits the
 * rest by handle key and, within each group, drops size clusters that mostly match other
 * candidates before deciding keep or remove per frame. Removal counts are appended to ReportLines
 * as formatted messages. CollectLayouts and AddLayoutCandidates read the block table and layout
 * dictionary through the caller's transaction, so both must run while it is open; the text helpers
 * below are shared predicates over Status, StatusText, Tag, Label and Title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;

namespace Analysis
{
    internal static partial class EntityGrouper
    {
        /// <summary>
        /// A null input yields a new empty list and a list under two items comes back as is,
        /// because every pass below compares frames against each other. The input list is never
        /// edited in place; each pass builds a new list with ToList.
        /// </summary>
        internal static List<SheetInfo> FilterCandidates(List<SheetInfo> candidates)
        {
            // Its Entities are filled only after deduplication, with the candidates that IsFlagged
            // selects, so Accepts judges each candidate against that flagged set.
            var exclusionFilter = new ExclusionFilter();

            if (candidates == null || candidates.Count < 2)
            {
                return candidates ?? new List<SheetInfo>();
            }

            // Deduplication runs first so that nested duplicates cannot enter the flagged set or
            // inflate the cluster sizes counted below.
            candidates = RemoveRedundant(candidates);
            exclusionFilter.Entities = candidates.Where(Selectors.Instance.IsFlagged).ToList();
            candidates = candidates.Where(exclusionFilter.Accepts).ToList();

            // The exclusion filter may have left fewer than two frames; these are returned without
            // the per-group passes.
            if (candidates.Count < 2)
            {
                return candidates;
            }

            // result and the two counters are the only values carried across handle groups; the
            // counters are reported once, after every group is done.
            var result = new List<SheetInfo>();
            var removedCount = 0;
            var excludedCount = 0;

            // Each handle-key group gets a fresh GroupState, so exclusions, marks and references
            // found in one group never affect another.
            foreach (var handleGroup in candidates.GroupBy(Selectors.Instance.BuildHandleKey))
            {
                var state = new GroupState();
                state.Entities = handleGroup.ToList();
                // Entities for which state.Accepts returns true become ExcludedEntities; they are
                // taken out of Entities and added to excludedCount.
                state.ExcludedEntities = new HashSet<SheetInfo>(state.Entities.Where(state.Accepts));

                if (state.ExcludedEntities.Count > 0)
                {
                    state.Entities = state.Entities.Where(state.IsNotExcluded).ToList();
                    excludedCount += state.ExcludedEntities.Count;
                }

                // Group is assigned before HasGroupMatch is called below, and the size-label
                // clustering runs only when at least one entity passes IsLargeEnough.
                state.Group = state.Entities.Where(Selectors.Instance.IsLargeEnough).ToList();
                state.Exclusions = new HashSet<SheetInfo>();

                if (state.Group.Count > 0)
                {
                    foreach (var sizeGroup in state.Entities
                                 .Where(Selectors.Instance.IsEligibleKind)
                                 .GroupBy(Selectors.Instance.BuildSizeLabel)
                                 .Where(Selectors.Instance.HasAtLeastThree))
                    {
                        var members = sizeGroup.ToList();

                        var matched = members.Where(state.HasGroupMatch).ToList();
                        // A cluster is excluded only when at least three members match and matches
                        // make up at least 80%: with 5 members, 4 matches gives 20 >= 20 and
                        // passes, while 3 matches gives 15 < 20 and fails.
                        if (matched.Count >= 3 && matched.Count * 5 >= members.Count * 4)
                        {
                            foreach (var item in matched)
                            {
                                state.Exclusions.Add(item);
                            }
                        }
                    }
                }

                // Exclusions gathered from all clusters are removed in one pass and their count is
                // reported once per group.
                if (state.Exclusions.Count > 0)
                {
                    state.Entities = state.Entities.Where(state.IsNotRejected).ToList();
                    ReportLines.Add(string.Format(LazyStrings.Xb(), state.Exclusions.Count));
                }

                var kindMatches = state.Entities.Where(Selectors.Instance.IsModelKind).ToList();
                // The connection pass runs only in large groups, with at least 50 model-kind
                // entities after the earlier removals.
                if (kindMatches.Count >= 50)
                {
                    var overlapFilter = new AnyOverlapFilter();
                    // The overlap context holds model-kind entities with extents, taken from
                    // size-key clusters that pass HasAtLeastFive; if none qualify, the whole
                    // connection pass is skipped.
                    overlapFilter.Entities = kindMatches
                        .Where(Selectors.Instance.HasExtent)
                        .GroupBy(Selectors.Instance.BuildSizeKey)
                        .Where(Selectors.Instance.HasAtLeastFive)
                        .SelectMany(Selectors.Instance.GroupItems)
                        .ToList();

                    if (overlapFilter.Entities.Count > 0)
                    {
                        var connectionFilter = new ConnectionFilter();
                        connectionFilter.Context = overlapFilter;
                        connectionFilter.ExcludedEntities = new HashSet<SheetInfo>();

                        foreach (var unsizedGroup in kindMatches
                                     .Where(Selectors.Instance.IsUnsized)
                                     .GroupBy(Selectors.Instance.BuildSizeKeyL)
                                     .Where(Selectors.Instance.HasAtLeastThreeB))
                        {
                            var members = unsizedGroup.ToList();
                            var matched = members.Where(connectionFilter.Context.HasMatch).ToList();
                            // Unlike the size-label rule above, no minimum of three matches
                            // applies here, only the 80% share: 3 members with 3 matches gives 15
                            // >= 12 and all three are excluded.
                            if (matched.Count * 5 >= members.Count * 4)
                            {
                                foreach (var item in matched)
                                {
                                    connectionFilter.ExcludedEntities.Add(item);
                                }
                            }
                        }

                        // Marked starts empty and is filled only when the overlap context holds at
                        // least 20 entities.
                        connectionFilter.Marked = new HashSet<SheetInfo>();

                        if (connectionFilter.Context.Entities.Count >= 20)
                        {
                            foreach (var kindGroup in state.Entities
                                         .Where(Selectors.Instance.IsPaperKindWithoutStatus)
                                         .GroupBy(Selectors.Instance.BuildSizeKeyM)
                                         .Where(Selectors.Instance.HasAtLeastThreeC))
                            {
                                var members = kindGroup.ToList();
                                // Paper-kind members without status are tested with
                                // HasRelatedMatch against the same overlap context, under the same
                                // 80% rule.
                                var matched = members.Where(connectionFilter.Context.HasRelatedMatch).ToList();

                                if (matched.Count * 5 >= members.Count * 4)
                                {
                                    foreach (var item in matched)
                                    {
                                        connectionFilter.Marked.Add(item);
                                    }
                                }
                            }
                        }

                        // The removal is measured as the count difference before and after
                        // filtering, and it is reported only when positive.
                        var countBefore = state.Entities.Count;
                        state.Entities = state.Entities.Where(connectionFilter.Accepts).ToList();
                        var removedByConnection = countBefore - state.Entities.Count;

                        if (removedByConnection > 0)
                        {
                            ReportLines.Add(string.Format(LazyStrings.XC(), removedByConnection));
                        }
                    }
                }

                // state.Marked is rebuilt for every group after the connection pass, from sized
                // zero-kind entities grouped by dimension key, and is assigned before IsEligible
                // and HasDirectMatch are called below.
                state.Marked = new HashSet<SheetInfo>(state.Entities
                    .Where(Selectors.Instance.IsZeroKindWithSize)
                    .GroupBy(Selectors.Instance.BuildDimensionKey)
                    .Where(Selectors.Instance.HasAtLeastThreeD)
                    .SelectMany(Selectors.Instance.GroupItemsD));

                var eligible = state.Entities.Where(state.IsEligible).ToList();
                var smallSized = state.Entities.Where(Selectors.Instance.IsSmallAndSized).ToList();
                // Small sized entities join the references only when there are at least 12 of
                // them; with 11, only the eligible ones count. Distinct drops entities that appear
                // in both lists.
                var references = eligible
                    .Concat(smallSized.Count < 12 ? Enumerable.Empty<SheetInfo>() : smallSized)
                    .Distinct()
                    .ToList();

                // With fewer than three references no derivation check is made, and every
                // remaining entity of the group is kept.
                if (references.Count < 3)
                {
                    result.AddRange(state.Entities);
                    continue;
                }

                // Candidates holds the first item of each model-kind reference cluster that passes
                // HasAtLeastThreeE; it is set before HasDirectMatch runs on the group.
                state.Candidates = references
                    .Where(Selectors.Instance.IsModelKindReference)
                    .GroupBy(Selectors.Instance.BuildSizeKeyO)
                    .Where(Selectors.Instance.HasAtLeastThreeE)
                    .Select(Selectors.Instance.FirstItem)
                    .ToList();
                var directMatches = new HashSet<SheetInfo>(state.Entities.Where(state.HasDirectMatch));
                // related merges the references with the direct matches, so entry.Accepts below is
                // tried against both.
                var related = references.Concat(directMatches)
                    .Distinct()
                    .ToList();

                // Each entity is decided in a fixed order: the derived check first, then the keep
                // rules, then the drop rules, and otherwise it is kept.
                foreach (var candidate in state.Entities)
                {
                    var entry = new EntryContext();
                    entry.ReferenceEntity = candidate;

                    // A model-layout frame with no meaningful status text that is not itself a
                    // direct match is removed when any related entity passes entry.Accepts with
                    // this frame set as ReferenceEntity.
                    var isDerived = candidate.Layout == EntityKind.Model &&
                                    !IsModelOrPaper(candidate) &&
                                    !directMatches.Contains(candidate) &&
                                    related.Any(entry.Accepts);

                    if (isDerived)
                    {
                        removedCount++;
                        continue;
                    }

                    // Priority, printed, texted or sheet-aspect frames are kept here, so the
                    // Paper, Sheet and prefix drops below never reach them.
                    if (IsPriority(candidate) || candidate.IsPrinted || IsModelOrPaper(candidate) || HasSheetAspect(candidate))
                    {
                        result.Add(candidate);
                        continue;
                    }

                    // The label is upper-cased, with a fallback when it is null, so the two prefix
                    // tests do not depend on letter case.
                    var label = (candidate.Label ?? LazyStrings.GetString42()).ToUpperInvariant();
                    var isPaperOrSheet = candidate.Layout == EntityKind.Paper || candidate.Layout == EntityKind.Sheet;
                    // The prefix drop applies only to frames with the default layout kind that are
                    // not selected.
                    var isPrefixed = candidate.Layout == default(EntityKind) &&
                                     (label.StartsWith(LazyStrings.RX()) || label.StartsWith(LazyStrings.Rx())) &&
                                     !candidate.IsSelected;
                    if (isPaperOrSheet || isPrefixed)
                    {
                        removedCount++;
                    }
                    else
                    {
                        result.Add(candidate);
                    }
                }
            }

            // Both totals cover all handle groups and are reported only when nonzero.
            if (removedCount > 0)
            {
                ReportLines.Add(string.Format(LazyStrings.Xc(), removedCount));
            }

            if (excludedCount > 0)
            {
                ReportLines.Add(string.Format(LazyStrings.XD(), excludedCount));
            }

            return result;
        }

        /// <summary>
        /// A frame is redundant when its label-and-title key passes IsGenericName, it is not
        /// landscape, and some other frame with the same layer and style, both having positive
        /// area, satisfies SheetRules.IsFitValid. Every frame is compared with every other, and the
        /// inner loop stops at the first qualifying partner.
        /// </summary>
        private static List<SheetInfo> RemoveRedundant(List<SheetInfo> candidates)
        {
            var state = new DedupState();
            state.ExcludedEntities = new HashSet<SheetInfo>();

            foreach (var current in candidates)
            {
                // The key is Label, a separator and Title upper-cased, the same form IsCandidate
                // builds.
                var key = (current.Label + LazyStrings.GetString78() + current.Title).ToUpperInvariant();
                var isGeneric = IsGenericName(key);
                // Landscape frames are skipped, so the layout frames from AddLayoutCandidates,
                // which set IsLandscape, are never removed here as the contained frame.
                if (!isGeneric || current.IsLandscape)
                {
                    continue;
                }

                var currentArea = Area(current);
                if (currentArea <= 0)
                {
                    continue;
                }

                foreach (var other in candidates)
                {
                    // Only the same instance is skipped; a distinct object with identical data is
                    // still compared.
                    if (ReferenceEquals(current, other))
                    {
                        continue;
                    }

                    var sameStyle = SameLayerAndStyle(current, other);
                    if (!sameStyle)
                    {
                        continue;
                    }

                    var otherArea = Area(other);
                    if (otherArea <= 0)
                    {
                        continue;
                    }

                    var similarFields = ShareSimilarFields(current, other);
                    var sizedName = HasSizedName(current);
                    // isScaled holds when the current frame has meaningful text whose fields do
                    // not match the other frame's and are not all noise text.
                    var isScaled = IsModelOrPaper(current) && !similarFields && !sizedName;
                    // isNeedDel needs the other frame to be selected with positive Rotation and
                    // ScaleFactor, and the current frame either to have all-noise text or a key
                    // that passes IsTemplateName.
                    var isNeedDel = other.IsSelected && other.Rotation > 0 && other.ScaleFactor > 0 && (sizedName || IsTemplateName(key));
                    var hasScale = IsPriority(other) || other.IsPrinted || other.HasError || (other.Rotation > 0 && other.ScaleFactor > 0 && IsModelOrPaper(other)) || isNeedDel;
                    // The tolerance scales with the other frame's shorter side: for 420 by 297 it
                    // is 297 * 0.012 = 3.564 drawing units.
                    var tolerance = Math.Min(Width(other), Height(other)) * 0.012;
                    var isWithin = IsWithin(other.Extents, current.Extents, tolerance);
                    var isRotated = current.IsSelected && current.Rotation > 0 && current.ScaleFactor > 0 && IsLayoutText(key) && !similarFields && !sizedName;
                    // MinSide receives the current frame's area and MaxSide the other frame's
                    // area; the remaining fields map the flags computed above.
                    var criteria = new SheetRules.FitCriteria
                    {
                        HasLayout = isGeneric,
                        IsFixed = current.IsLandscape,
                        HasBounds = sameStyle,
                        IsValid = isWithin,
                        HasScale = hasScale,
                        MinSide = currentArea,
                        MaxSide = otherArea,
                        IsScaled = isScaled,
                        IsRotated = isRotated
                    };
                    if (SheetRules.IsFitValid(criteria))
                    {
                        state.ExcludedEntities.Add(current);
                        break;
                    }
                }
            }

            if (state.ExcludedEntities.Count > 0)
            {
                ReportLines.Add(string.Format(LazyStrings.Xd(), state.ExcludedEntities.Count));
            }

            // When nothing was excluded the same list instance is returned, so the caller may get
            // back the very list it passed in.
            return state.ExcludedEntities.Count == 0
                ? candidates
                : candidates.Where(state.Accepts).ToList();
        }

        /// <summary>
        /// True only when at least one of Status, StatusText and Tag is non-blank and every
        /// non-blank one is noise text; when all three are blank, the result is false.
        /// </summary>
        private static bool HasSizedName(SheetInfo sheet)
        {
            var texts = new List<string>
                {
                    sheet?.Status,
                    sheet?.StatusText,
                    sheet?.Tag
                }
                .Where(Selectors.Instance.IsNotBlank)
                .ToList();

            return texts.Count > 0 && texts.All(IsNoiseText);
        }

        /// <summary>
        /// string.Contains is ordinal and case-sensitive; callers pass keys that are already
        /// upper-cased.
        /// </summary>
        private static bool IsGenericName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var containValue = HasExcludedKeyword(text) || text.Contains(LazyStrings.XE()) || text.Contains(LazyStrings.Xe()) ||
                               text.Contains(LazyStrings.XF()) || text.Contains(LazyStrings.Xf()) ||
                               text.Contains(LazyStrings.XG()) || text.Contains(LazyStrings.Xg()) ||
                               text.Contains(LazyStrings.XH()) || text.Contains(LazyStrings.Xh()) ||
                               text.Contains(LazyStrings.XI()) || text.Contains(LazyStrings.Xi()) ||
                               text.Contains(LazyStrings.XJ()) || text.Contains(LazyStrings.Xj()) ||
                               text.Contains(LazyStrings.XK());
            return containValue;
        }

        /// <summary>
        /// The substring set differs from IsGenericName: HasExcludedKeyword is not checked, and Xk
        /// appears where IsGenericName tests XH and Xh.
        /// </summary>
        private static bool IsTemplateName(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            return text.Contains(LazyStrings.XE()) || text.Contains(LazyStrings.Xe()) ||
                   text.Contains(LazyStrings.Xk()) || text.Contains(LazyStrings.XF()) || text.Contains(LazyStrings.Xf()) ||
                   text.Contains(LazyStrings.XG()) || text.Contains(LazyStrings.Xg()) ||
                   text.Contains(LazyStrings.XI()) || text.Contains(LazyStrings.Xi()) ||
                   text.Contains(LazyStrings.XJ()) || text.Contains(LazyStrings.Xj()) ||
                   text.Contains(LazyStrings.XK());
        }

        /// <summary>
        /// Only the three text fields decide the result, not the Layout value; any one meaningful
        /// field is enough.
        /// </summary>
        private static bool IsModelOrPaper(SheetInfo sheet)
        {
            return HasMeaningfulText(sheet?.Status) || HasMeaningfulText(sheet?.StatusText) || HasMeaningfulText(sheet?.Tag);
        }

        /// <summary>
        /// 判断两个候选框的核心文本信息是否足够相似：
        /// 会对文本进行标准化（去除多余空白、忽略大小写），至少两项一致即视为相似。
        /// </summary>
        private static bool ShareSimilarFields(SheetInfo first, SheetInfo second)
        {
            // Example: matching Status and Tag with a blank StatusText gives 2 matches and counts
            // as similar, since a blank field never matches.
            var matches = 0;
            if (NamesMatch(first?.Status, second?.Status)) matches++;
            if (NamesMatch(first?.StatusText, second?.StatusText)) matches++;
            if (NamesMatch(first?.Tag, second?.Tag)) matches++;
            return matches >= 2;
        }

        /// <summary>
        /// Both texts must be meaningful; each then has the XL pattern replaced and is trimmed
        /// before a case-insensitive ordinal comparison.
        /// </summary>
        private static bool NamesMatch(string first, string second)
        {
            if (!HasMeaningfulText(first) || !HasMeaningfulText(second))
            {
                return false;
            }

            var normalizedFirst = Regex.Replace(first, LazyStrings.XL(), LazyStrings.GetString42()).Trim();
            var normalizedSecond = Regex.Replace(second, LazyStrings.XL(), LazyStrings.GetString42()).Trim();
            return string.Equals(normalizedFirst, normalizedSecond, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Requires a non-null frame with positive Rotation and ScaleFactor, a Model or Paper
        /// layout, and an excluded keyword in its label-and-title key.
        /// </summary>
        private static bool IsCandidate(SheetInfo sheet)
        {
            if (sheet == null || sheet.Rotation <= 0 || sheet.ScaleFactor <= 0)
            {
                return false;
            }

            if (sheet.Layout != EntityKind.Model && sheet.Layout != EntityKind.Paper)
            {
                return false;
            }

            var key = (sheet.Label + LazyStrings.GetString78() + sheet.Title).ToUpperInvariant();
            return HasExcludedKeyword(key);
        }

        /// <summary>
        /// Text fails when it is blank, is noise, or has at most one character after the XL
        /// replacement and trimming; a lone letter, for instance, returns false.
        /// </summary>
        private static bool HasMeaningfulText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            if (IsNoiseText(text))
            {
                return false;
            }

            var trimmed = Regex.Replace(text, LazyStrings.XL(), LazyStrings.GetString42())
                .Trim();
            var res = trimmed.Length > 1;
            return res;
        }

        /// <summary>
        /// The trimmed title wins when non-blank; otherwise the trimmed label is used, both
        /// upper-cased, with fallbacks so a null sheet does not throw.
        /// </summary>
        private static string GetDisplayKey(SheetInfo sheet)
        {
            var title = (sheet?.Title ?? LazyStrings.GetString42()).Trim();
            var label = (sheet?.Label ?? LazyStrings.GetString42()).Trim();
            return !string.IsNullOrWhiteSpace(title)
                ? title.ToUpperInvariant()
                : label.ToUpperInvariant();
        }

        /// <summary>
        /// Blank titles or labels never match, so two frames with no text are not treated as the
        /// same drawing.
        /// </summary>
        private static bool SameIdentity(SheetInfo first, SheetInfo second)
        {
            // 1) 比标题（Title）：完全一样，直接判定为同一份图纸
            var firstTitle = (first?.Title ?? LazyStrings.GetString42()).Trim();
            var secondTitle = (second?.Title ?? LazyStrings.GetString42()).Trim();
            if (!string.IsNullOrWhiteSpace(firstTitle) &&
                !string.IsNullOrWhiteSpace(secondTitle) &&
                string.Equals(firstTitle, secondTitle, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // 2) 比标签（Label）：完全一样，也可以认为是同一份图纸
            var firstLabel = (first?.Label ?? LazyStrings.GetString42()).Trim();
            var secondLabel = (second?.Label ?? LazyStrings.GetString42()).Trim();
            return !string.IsNullOrWhiteSpace(firstLabel) &&
                   !string.IsNullOrWhiteSpace(secondLabel) &&
                   string.Equals(firstLabel, secondLabel, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 在指定的事务和请求配置下，收集模型空间和满足条件的布局，生成待扫描的空间列表。
        /// 只负责扫描，不做打印计划与绑定。
        /// </summary>
        private static List<BlockEntry> CollectLayouts(Transaction tr, Database database, SizingOptions options)
        {
            var entries = new List<BlockEntry>();

            var blockTable = (BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);

            // Model space is scanned in Unknown or Model mode, and in Any2 or default mode only
            // outside batch mode.
            var modelSpace1 =
                options.RotationMode == FilterMode.Unknown ||
                options.RotationMode == FilterMode.Model ||
                (options.RotationMode == FilterMode.Any2 && !options.IsBatchMode) ||
                (options.RotationMode == default(FilterMode) && !options.IsBatchMode);

            var isNeedModelSpace = modelSpace1;

            // Paper space always needs UseScaleCache; in default mode it also needs batch mode or
            // ClipToSheet, so default mode outside batch with ClipToSheet scans both spaces.
            var modelSpace2 = options.UseScaleCache &&
                              (options.RotationMode == FilterMode.Layout2 ||
                               options.RotationMode == FilterMode.Model ||
                               (options.RotationMode == FilterMode.Any2 && options.IsBatchMode) ||
                               (options.RotationMode == default(FilterMode) && (options.IsBatchMode || options.ClipToSheet)));

            var isNeedPaperSpace = modelSpace2;

            if (isNeedModelSpace)
            {
                // The model-space entry stores its LayoutId, so every BlockId in the list refers
                // to a Layout object, matching the layout entries below.
                entries.Add(new BlockEntry
                {
                    Block = modelSpace,
                    BlockId = modelSpace.LayoutId,
                    BlockName = LazyStrings.GetString416()
                });
            }

            if (!isNeedPaperSpace)
            {
                return entries;
            }

            try
            {
                var layoutDictionary = (DBDictionary)tr.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry dictionaryEntry in layoutDictionary)
                {
                    var entry = dictionaryEntry;
                    var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                    // The model layout is skipped because model space was already added above when
                    // requested.
                    if (layout.ModelType)
                    {
                        continue;
                    }

                    // In default batch mode a non-blank OutputSuffix limits the scan to the layout
                    // with that name, compared without regard to case.
                    if (options.RotationMode == default(FilterMode) &&
                        options.IsBatchMode &&
                        !string.IsNullOrWhiteSpace(options.OutputSuffix) &&
                        !string.Equals(layout.LayoutName, options.OutputSuffix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var layoutBlock = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    entries.Add(new BlockEntry
                    {
                        Block = layoutBlock,
                        BlockId = layout.ObjectId,
                        BlockName = layout.LayoutName
                    });
                }
            }
            catch
            {
                // 忽略布局字典读取异常，已收集的空间仍然返回
            }

            return entries;
        }

        /// <summary>
        /// 基于每个布局的 PlotSettings 构造逻辑图框（SheetInfo 类型）。
        /// </summary>
        private static void AddLayoutCandidates(Transaction tr, Database database, SizingOptions options, List<SheetInfo> sheets)
        {
            // Frames are built only when UseScaleCache is on and the mode is neither Unknown nor
            // Any2; default mode also needs batch mode or ClipToSheet, while Model and Layout2
            // pass.
            if (!options.UseScaleCache)
            {
                return;
            }

            var usePlotSettings =
                options.RotationMode != FilterMode.Unknown &&
                options.RotationMode != FilterMode.Any2 &&
                !(options.RotationMode == default(FilterMode) && !options.IsBatchMode && !options.ClipToSheet);

            if (!usePlotSettings)
            {
                return;
            }

            try
            {
                var layoutDictionary = (DBDictionary)tr.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry dictionaryEntry in layoutDictionary)
                {
                    var entry = dictionaryEntry;
                    var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                    if (layout.ModelType)
                    {
                        continue;
                    }

                    // 按照请求中的布局范围进行过滤
                    if (options.RotationMode == default(FilterMode) &&
                        options.IsBatchMode &&
                        !string.IsNullOrWhiteSpace(options.OutputSuffix) &&
                        !string.Equals(layout.LayoutName, options.OutputSuffix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var layoutBlock = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);

                    var entities = 0;
                    var graphicsEntities = 0;

                    // Viewports are counted but not as graphics, so a layout that holds only
                    // viewports yields no frame.
                    foreach (var objectId in layoutBlock)
                    {
                        entities++;

                        var entity = tr.GetObject(objectId, OpenMode.ForRead) as Entity;
                        if (entity is Viewport)
                        {
                            continue;
                        }

                        graphicsEntities++;
                    }
                    if (entities == 0 || graphicsEntities == 0)
                    {
                        continue;
                    }

                    // When either paper side is 1 or less, the size falls back to the layout
                    // block's geometric extents, clamped to at least 1; without any extents the
                    // layout is skipped.
                    var layoutWidth = layout.PlotPaperSize.X;
                    var layoutHeight = layout.PlotPaperSize.Y;

                    if (layoutWidth <= 1 || layoutHeight <= 1)
                    {
                        if (!GetExtents(tr, layoutBlock, out var bounds))
                        {
                            continue;
                        }

                        layoutWidth = Math.Max(1, bounds.MaxPoint.X - bounds.MinPoint.X);
                        layoutHeight = Math.Max(1, bounds.MaxPoint.Y - bounds.MinPoint.Y);
                    }

                    // The long and short sides go into Rotation and ScaleFactor: a 420 by 297 page
                    // gives 420 and 297, which meet the positive-value checks applied to frames
                    // elsewhere.
                    var pageLong = Math.Max(layoutWidth, layoutHeight);
                    var pageShort = Math.Min(layoutWidth, layoutHeight);

                    // Extents start at the origin and span the page size rather than the layout's
                    // drawn position; IsLandscape is set, which keeps RemoveRedundant from
                    // removing this frame as the contained one.
                    sheets.Add(new SheetInfo
                    {
                        ViewportId = layout.ObjectId,
                        SheetId = layout.ObjectId,
                        LayoutName = layout.LayoutName,
                        Layout = EntityKind.Generated,
                        Info = DrawingInfo.A,
                        Label = LazyStrings.WZ(),
                        Title = LazyStrings.GetString42(),
                        Subtitle = layout.LayoutName,
                        Description = layout.Handle.ToString(),
                        Extents = new Extents3d(Point3d.Origin, new Point3d(layoutWidth, layoutHeight, 0)),
                        Width = layoutWidth,
                        Height = layoutHeight,
                        Rotation = pageLong,
                        ScaleFactor = pageShort,
                        PaperSize = MatchStandardSize(pageLong, pageShort),
                        IsLandscape = true
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// 遍历空间中的所有图元，计算整张图纸内容的总包围框（集合边界盒）。
        /// </summary>
        private static bool GetExtents(Transaction tr, BlockTableRecord block, out Extents3d extents)
        {
            // The first entity's extents are copied and each later one is merged with AddExtents;
            // when no entity yields extents, found stays false and extents keeps its default
            // value.
            extents = new Extents3d();
            var found = false;

            foreach (var objectId in block)
            {
                try
                {
                    // 这里不过滤视口。
                    var entity = tr.GetObject(objectId, OpenMode.ForRead) as Entity;
                    if (entity == null)
                    {
                        continue;
                    }

                    if (!ScaleResolver.TryGetGeometricExtents(entity, out var entityExtents))
                    {
                        continue;
                    }

                    if (!found)
                    {
                        extents = entityExtents;
                        found = true;
                    }
                    else
                    {
                        extents.AddExtents(entityExtents);
                    }
                }
                catch
                {
                    // 忽略单个对象读取异常，防止整个布局尺寸计算失败
                }
            }

            return found;
        }
    }
}
