/*
 * Runs the sheet-detection pipeline over a drawing database and returns the sheet frames it finds.
 * AnalyzeDatabase opens one transaction and walks the blocks returned by CollectLayouts,
 * flattening their entities into block occurrences. Each enabled IDrawingSheetRule then receives
 * the shared sheets list, and snapshots, layout candidates, exclusion rules and block extents are
 * gathered in the same transaction. After the commit, the list goes through a fixed sequence of
 * filter, merge and deduplication passes held in reporter.Blocked, and is then sized by ApplyScale
 * and split by SplitGroups. Every call clears and refills the shared ReportLines and InfoMessages
 * collections and sends percentages to the options' progress callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using BlockSizing;
using Detection;
using Resources;
using DB = Autodesk.AutoCAD.DatabaseServices;

namespace Analysis
{
    internal static partial class EntityGrouper
    {
        /// <summary>
        /// The same figure, 320000, appears in the limit message logged after collection and as the
        /// GroupCount threshold that adds a marker to the collection summary line.
        /// </summary>
        private const int EntityLimit = 320000;
        /// <summary>
        /// The same figure, 80000, is written next to the SeenNames count in the message logged
        /// after collection.
        /// </summary>
        private const int ReportLimit = 80000;
        /// <summary>
        /// These budgets match the literals passed to CollectBlockEntities for each top-level
        /// entity: 12000 for ordinary entities and 30000 for those whose area reaches 1e18.
        /// </summary>
        private const int SmallEntityBudget = 12000;
        private const int LargeEntityBudget = 30000;

        /// <summary>
        /// ReportLines and InfoMessages are cleared before anything is added, so after the call
        /// they describe only this run.
        /// </summary>
        public static List<SheetInfo> AnalyzeDatabase(Database database, SizingOptions options)
        {
            // The reporter carries the options as Context. Its IsEligible, IsVisible and
            // IsUnblocked predicates and its Blocked list are used by the later passes.
            ProgressReporter reporter = new ProgressReporter();
            reporter.Context = options;
            Stopwatch totalWatch = Stopwatch.StartNew();
            ReportProgress(options, 1, LazyStrings.LoadString531());
            ReportLines.Clear();
            InfoMessages.Clear();
            ReportLines.Add(LazyStrings.WY());
            // The middle argument is one of two strings, chosen by IsBatchMode.
            ReportLines.Add(string.Format(LazyStrings.Wy(), options.RotationMode, options.IsBatchMode ? LazyStrings.WZ() : LazyStrings.GetString416(), options.OutputSuffix));
            // The scale is resolved once and reused for minSide, every rule, name matching,
            // snapping, quantity items and ApplyScale. A value of zero or less counts as no scale
            // in minSide and in ApplyScale.
            double drawingScale = ScaleResolver.ResolveDrawingScale(database, options);
            ReportProgress(options, 3, LazyStrings.Wz());
            // Rules run in the order they are added, and each receives the same sheets list.
            // RectangleDetector is always added last, so with every flag off it is the only rule.
            List<IDrawingSheetRule> rules = new List<IDrawingSheetRule>();
            if (options.EnableScaling)
            {
                rules.Add(new SheetSizeDetector());
            }

            if (options.AllowFractional)
            {
                rules.Add(new SheetExtractor());
            }

            if (options.SnapToStandard)
            {
                rules.Add(new RectangleFinder());
            }

            if (options.ValidateNames)
            {
                rules.Add(new SheetFinder());
            }

            // HatchPageExtractor is added when either AllowFractional or SnapToStandard is set.
            if (options.AllowFractional || options.SnapToStandard)
            {
                rules.Add(new HatchPageExtractor());
            }

            rules.Add(new RectangleDetector());
            List<SheetInfo> sheets = new List<SheetInfo>();
            List<SheetInfo> layoutSheets = new List<SheetInfo>();
            List<ExclusionRule> exclusionRules = new List<ExclusionRule>();
            List<EntitySnapshot> snapshots = new List<EntitySnapshot>();
            List<BlockExtent> blockExtents = new List<BlockExtent>();
            // Every object below is opened ForRead. Commit is reached only at the end of the try,
            // and the finally disposes the transaction either way.
            Transaction transaction = database.TransactionManager.StartTransaction();
            try
            {
                Stopwatch collectWatch = Stopwatch.StartNew();
                List<BlockOccurrence> occurrences = new List<BlockOccurrence>();
                int entityCount = 0;
                // minSide converts MinSideLength into drawing units by dividing by the scale: 5
                // with a scale of 0.01 gives 500. A scale of zero or less leaves the value
                // unchanged.
                double minSide = drawingScale > 0.0 ? options.MinSideLength / drawingScale : options.MinSideLength;
                // Rounding decimals are used only when ScaleToFit is set; otherwise zero is
                // passed.
                int decimals = options.ScaleToFit ? options.DecimalPlaces : 0;
                List<BlockEntry> blockEntries = CollectLayouts(transaction, database, options);
                long totalIds = blockEntries.Sum(Selectors.Instance.CountObjectIds);
                long processedIds = 0L;
                int processedEntities = 0;
                GroupingState groupingState = new GroupingState();
                Action<int> progress = reporter.ReportProgress;
                foreach (BlockEntry entry in blockEntries)
                {
                    // blockCounter is reset for each layout block and shared by reference across
                    // all of that block's top-level entities, while collected is reset for each
                    // entity.
                    int blockCounter = 0;
                    // Entities are buffered first so they can be sorted by area before collection.
                    // Objects that are not entities are skipped and not counted.
                    List<Tuple<ObjectId, Entity>> entities = new List<Tuple<ObjectId, Entity>>();
                    foreach (ObjectId id in entry.Block)
                    {
                        Entity entity = transaction.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null)
                        {
                            continue;
                        }

                        ++entityCount;
                        ++processedIds;
                        entities.Add(Tuple.Create(id, entity));
                        // Progress is reported every 512 entities and mapped into 4..15. For
                        // example, 512 of 2048 ids gives 4 + 5632/2048 = 6.
                        if ((processedIds & 511L) == 0L)
                        {
                            ReportProgress(options, 4 + (int)(processedIds * 11L / Math.Max(1L, totalIds)), LazyStrings.wA(), processedIds, totalIds);
                        }
                    }

                    // Largest areas are collected first. The area is measured again inside the
                    // loop to choose the budget.
                    foreach (Tuple<ObjectId, Entity> item in entities.OrderByDescending(pair => MeasureEntityArea(transaction, pair.Item2, options)))
                    {
                        ObjectId entityId = item.Item1;
                        Entity itemEntity = item.Item2;
                        double area = MeasureEntityArea(transaction, itemEntity, options);
                        // A block reference that contains an excluded block gets 1e18 added, which
                        // lifts it into the larger budget. Areas already at or above 1e18 are not
                        // raised again. The sort has already happened, so this changes only the
                        // budget, not the order.
                        if (area < 1000000000000000000.0 && itemEntity is BlockReference blockReference && ContainsExcludedBlock(transaction, blockReference, options))
                        {
                            area += 1000000000000000000.0;
                        }

                        int collected = 0;
                        // For example, an area of 2.5e6 raised to 1e18 + 2.5e6 gets 30000, while
                        // an unraised 2.5e6 gets 12000.
                        int budget = area >= 1000000000000000000.0 ? 30000 : 12000;
                        // Collection starts at the identity transform and depth 0 with the owning
                        // block's id and name. Results accumulate in occurrences, and
                        // groupingState records the limits that were hit.
                        CollectBlockEntities(transaction, itemEntity, entityId, entry.BlockId, entry.BlockName, Matrix3d.Identity, true, 0, decimals, minSide, occurrences, progress, options, groupingState, ref blockCounter, ref collected, budget);
                        processedEntities++;
                        // Every 64 entities, progress is mapped into 16..31. For example, 640 of
                        // 1280 ids gives 16 + 9600/1280 = 23.
                        if ((processedEntities & 63) == 0)
                        {
                            ReportProgress(options, 16 + (int)(processedEntities * 15L / Math.Max(1L, totalIds)), LazyStrings.wa(), processedEntities, totalIds);
                        }
                    }
                }

                collectWatch.Stop();
                // Each grouping-state condition logs its message through LogOnce.
                if (groupingState.IsDirty)
                {
                    LogOnce(string.Format(LazyStrings.wB(), 320000));
                }

                if (groupingState.SeenNames.Count > 0)
                {
                    LogOnce(string.Format(LazyStrings.wb(), groupingState.SeenNames.Count, 80000));
                }

                if (groupingState.SeenIds.Count > 0)
                {
                    LogOnce(string.Format(LazyStrings.wC(), groupingState.SeenIds.Count));
                }

                if (groupingState.Depth > 0)
                {
                    LogOnce(string.Format(LazyStrings.wc(), groupingState.Depth));
                }

                // The summary line holds entity and occurrence counts, a marker when GroupCount
                // reached 320000, the group count and the collection time.
                ReportLines.Add(string.Format(LazyStrings.wD(), entityCount, occurrences.Count) + (groupingState.GroupCount >= 320000 ? LazyStrings.wd() : LazyStrings.GetString42()) + string.Format(LazyStrings.wE(), groupingState.GroupCount) + string.Format(LazyStrings.we(), collectWatch.ElapsedMilliseconds));
                ReportProgress(options, 32, LazyStrings.wF(), occurrences.Count, occurrences.Count);
                int blockReferenceCount = occurrences.Count(Selectors.Instance.IsBlockReference);
                // SheetSizeDetector is skipped only for very large drawings, with at least 300000
                // entities and 250000 block references, and only when no top-level reference
                // passes HasBlockedReferences. Because of short-circuiting, that scan runs only
                // after both counts are met.
                bool skipSizeDetector = entityCount >= 300000 && blockReferenceCount >= 250000 && !HasBlockedReferences(transaction, occurrences, options);
                if (skipSizeDetector)
                {
                    ReportLines.Add(LazyStrings.wf() + string.Format(LazyStrings.wG(), entityCount, blockReferenceCount));
                }

                int ruleIndex = 0;
                foreach (IDrawingSheetRule rule in rules)
                {
                    if (skipSizeDetector && rule is SheetSizeDetector)
                    {
                        continue;
                    }

                    // ruleIndex counts only the rules that actually run. The third rule run
                    // reports 36 + 14 = 50.
                    ReportProgress(options, 36 + (ruleIndex * 7), GetCheckName(rule));
                    Stopwatch ruleWatch = Stopwatch.StartNew();
                    rule.Apply(transaction, occurrences, options, drawingScale, sheets);
                    ruleWatch.Stop();
                    // Each rule logs its type name, elapsed milliseconds and the running total of
                    // sheets.
                    ReportLines.Add(string.Format(LazyStrings.wg(), rule.GetType().Name, ruleWatch.ElapsedMilliseconds, sheets.Count));
                    ruleIndex++;
                }

                // In a large drawing where no sheet is of block kind, every rule result is
                // dropped. For example, 200000 entities, 60000 references and 12 such sheets
                // leaves 0, and the 12 are logged.
                if (entityCount >= 150000 && blockReferenceCount >= 50000 && sheets.Count > 0 && !sheets.Any(Selectors.Instance.IsBlockKind))
                {
                    int discarded = sheets.Count;
                    sheets.Clear();
                    ReportLines.Add(string.Format(LazyStrings.wH(), discarded) + string.Format(LazyStrings.wG(), entityCount, blockReferenceCount));
                }

                ReportProgress(options, 70, LazyStrings.wh());
                // The snapshots filled here feed BuildQuantityItems and the in-place exclusion
                // pass after the commit.
                MatchBlockNames(transaction, occurrences, options, drawingScale, snapshots);
                SnapToPolylines(snapshots, occurrences, drawingScale, options);
                if (options.EnableSheetMatching)
                {
                    // layoutSheets is filled only here. Without EnableSheetMatching it stays
                    // empty, so the later layout additions add nothing.
                    AddLayoutCandidates(transaction, database, options, layoutSheets);
                }

                // Each occurrence with geometric extents becomes an exclusion rule, with its
                // extents moved into the occurrence's transform when that is not the identity. The
                // anchor is the centre: (0,0)-(420,297) gives (210, 148.5).
                if (options.EnableLogging)
                {
                    foreach (BlockOccurrence occurrence in occurrences)
                    {
                        Extents3d extents;
                        if (ScaleResolver.TryGetGeometricExtents(occurrence.Entity, out extents))
                        {
                            if (!occurrence.IsIdentityTransform)
                            {
                                extents.TransformBy(occurrence.Transform);
                            }

                            exclusionRules.Add(new ExclusionRule
                            {
                                Bounds = extents,
                                Anchor = new Point2d((extents.MinPoint.X + extents.MaxPoint.X) * 0.5, (extents.MinPoint.Y + extents.MaxPoint.Y) * 0.5),
                                LayerId = occurrence.EntityId,
                                Text = occurrence.LayoutName,
                                StyleId = occurrence.BlockId,
                                Index = occurrence.Depth
                            });
                        }
                    }
                }

                // Block extents are read here, before the commit, while the occurrence entities
                // are still open in the transaction. They are applied later by
                // ApplyBlockSizeLabels.
                CollectBlockExtents(transaction, occurrences, blockExtents);
                transaction.Commit();
            }
            finally
            {
                if (transaction != null)
                {
                    ((IDisposable)transaction).Dispose();
                }
            }

            ReportLines.Add(string.Format(LazyStrings.wI(), sheets.Count, snapshots.Count));
            // Quantity items are appended to the rule results so that SelectMatchingItems sees the
            // combined list.
            List<SheetInfo> quantityItems = BuildQuantityItems(snapshots, drawingScale, options);
            ReportLines.Add(string.Format(LazyStrings.wi(), quantityItems.Count));
            sheets.AddRange(quantityItems);
            sheets = SelectMatchingItems(database, sheets, options, drawingScale);
            ApplyBlockSizeLabels(sheets, blockExtents);
            ReportProgress(options, 75, LazyStrings.wJ(), sheets.Count, sheets.Count);
            if (options.AutoScale)
            {
                OutlierFilter outlierFilter = new OutlierFilter();
                // countBefore is taken before scoring, so the later log line compares the input of
                // all AutoScale filters with the list after the visibility filter.
                int countBefore = sheets.Count;
                ScoreSheets(sheets, options);
                // Eligible sheets are grouped by handle, and only handles shared by at least two
                // sheets get an entry. A handle held by a single sheet is absent from
                // EntitiesByHandle.
                outlierFilter.EntitiesByHandle = sheets.Where(reporter.IsEligible).GroupBy(Selectors.Instance.HandleValue).Where(Selectors.Instance.HasAtLeastTwo).ToDictionary(Selectors.Instance.GroupKey, Selectors.Instance.GroupItems);
                int countBeforeOutliers = sheets.Count;
                sheets = sheets.Where(outlierFilter.IsNotOutlier).ToList();
                if (sheets.Count != countBeforeOutliers)
                {
                    ReportLines.Add(string.Format(LazyStrings.wj(), countBeforeOutliers - sheets.Count));
                }

                LogTopSheets(sheets, LazyStrings.wK());
                sheets = sheets.Where(reporter.IsVisible).ToList();
                ReportLines.Add(string.Format(LazyStrings.wk(), countBefore, sheets.Count, options.TextHeightLimit));
                // After the visibility filter, near duplicates, undersized sheets, matching pairs,
                // repeated copies and parallel pairs are handled in this order.
                sheets = RemoveNearDuplicates(sheets, options);
                sheets = RemoveUndersized(sheets);
                MergeMatchingPairs(sheets, options, drawingScale);
                GenerateRepeatedCopies(sheets, options, drawingScale);
                sheets = PruneParallelPairs(sheets, options);
                LogTopSheets(sheets, LazyStrings.wL());
            }

            // The detailed listing is written only for 1 to 30 sheets, with sizes and corners
            // rounded to one decimal.
            if (sheets.Count > 0 && sheets.Count <= 30)
            {
                int index = 0;
                foreach (SheetInfo sheet in sheets)
                {
                    ReportLines.Add(string.Format(
                        LazyStrings.wl(),
                        ++index,
                        sheet.Layout,
                        sheet.Label,
                        sheet.Title)
                        + string.Format(
                            LazyStrings.wM(),
                            Math.Round(Width(sheet), 1),
                            Math.Round(Height(sheet), 1))
                        + string.Format(
                            LazyStrings.wm(),
                            Math.Round(sheet.Extents.MinPoint.X, 1),
                            Math.Round(sheet.Extents.MinPoint.Y, 1))
                        + string.Format(
                            LazyStrings.wN(),
                            Math.Round(sheet.Extents.MaxPoint.X, 1),
                            Math.Round(sheet.Extents.MaxPoint.Y, 1)));
                }
            }

            // Candidates are taken from the list before the Blocked passes and merged back by
            // MergeReferenceCandidates after the layer-filter passes.
            List<SheetInfo> candidates = sheets.Where(IsCandidate2).ToList<SheetInfo>();
            if (candidates.Count > 0)
            {
                ReportLines.Add(string.Format(LazyStrings.wn(), candidates.Count));
            }

            ReportProgress(options, 82, LazyStrings.wO(), sheets.Count, sheets.Count);
            // From here on reporter.Blocked holds the working list. Each pass replaces it with a
            // new list, except the exclusion call with the snapshots, which works in place.
            reporter.Blocked = DistinctByKey(sheets);
            // Each log line below records the list size and how many entries are of block kind at
            // that stage.
            ReportLines.Add(string.Format(LazyStrings.wo(), reporter.Blocked.Count, reporter.Blocked.Count(Selectors.Instance.IsBlockKindAfterDistinct)));
            // Refined labels are assigned before the layer-filter passes run.
            LabelAssigner.AssignRefinedLabels(database, reporter.Blocked, false);
            // With UseLayerFilter, six passes run in a fixed order, each replacing the list and
            // logging its counts.
            if (options.UseLayerFilter)
            {
                reporter.Blocked = PickBestPerGroup(reporter.Blocked, options);
                ReportLines.Add(string.Format(LazyStrings.wP(), reporter.Blocked.Count, reporter.Blocked.Count(Selectors.Instance.IsBlockKindAfterBestPerGroup)));
                reporter.Blocked = CollapseOverlaps(reporter.Blocked, options);
                ReportLines.Add(string.Format(LazyStrings.wp(), reporter.Blocked.Count, reporter.Blocked.Count(Selectors.Instance.IsBlockKindAfterOverlapCollapse)));
                reporter.Blocked = RemoveIsolatedPairs(reporter.Blocked, options);
                ReportLines.Add(string.Format(LazyStrings.wQ(), reporter.Blocked.Count, reporter.Blocked.Count(Selectors.Instance.IsBlockKindAfterIsolatedPairs)));
                reporter.Blocked = ConsolidateParallel(reporter.Blocked, options);
                ReportLines.Add(string.Format(LazyStrings.wq(), reporter.Blocked.Count, reporter.Blocked.Count(Selectors.Instance.IsBlockKindAfterParallelConsolidation)));
                reporter.Blocked = RemoveWeakDuplicates(reporter.Blocked, options);
                ReportLines.Add(string.Format(LazyStrings.wR(), reporter.Blocked.Count, reporter.Blocked.Count(Selectors.Instance.IsBlockKindAfterWeakDuplicates)));
                reporter.Blocked = GroupByLayer(reporter.Blocked, options);
                ReportLines.Add(string.Format(LazyStrings.wr(), reporter.Blocked.Count, reporter.Blocked.Count(Selectors.Instance.IsBlockKindAfterLayerGrouping)));
            }

            // The merge runs even with no candidates; only its log line depends on there being
            // candidates.
            reporter.Blocked = MergeReferenceCandidates(reporter.Blocked, candidates, options);
            if (candidates.Count > 0)
            {
                ReportLines.Add(string.Format(LazyStrings.wS(), reporter.Blocked.Count, reporter.Blocked.Count(Selectors.Instance.IsBlockKindAfterReferenceMerge)));
            }

            reporter.Blocked = CollapseBySheet(reporter.Blocked, options);
            reporter.Blocked = RemoveShortRuns(reporter.Blocked);
            ApplyExclusionRules(reporter.Blocked, snapshots, options);
            // Drawing text is collected and the attribute filter applied only when at least one
            // sheet is named and labeled.
            if (reporter.Blocked.Any(Selectors.Instance.IsNamedAndLabeled))
            {
                LabelAssigner.CollectDrawingText(database, reporter.Blocked);
                int countBeforeFilter = reporter.Blocked.Count;
                reporter.Blocked = FilterByAttribute(reporter.Blocked);
                if (reporter.Blocked.Count != countBeforeFilter)
                {
                    ReportLines.Add(string.Format(LazyStrings.ws(), countBeforeFilter - reporter.Blocked.Count));
                }

                // Status, StatusText and Tag of every remaining sheet are reset to the same
                // LazyStrings.GetString42 value.
                foreach (SheetInfo item in reporter.Blocked)
                {
                    item.Status = LazyStrings.GetString42();
                    item.StatusText = LazyStrings.GetString42();
                    item.Tag = LazyStrings.GetString42();
                }
            }

            // The second exclusion pass uses the occurrence-based rules built in the transaction
            // under the same EnableLogging flag.
            if (options.EnableLogging)
            {
                reporter.Blocked = ApplyExclusionRules(reporter.Blocked, exclusionRules, options);
            }

            // In Default mode, interactive, with ClipToSheet, the list narrows to named entities
            // when any exist; otherwise it is kept unchanged and only logged.
            if (options.RotationMode == FilterMode.Default && !options.IsBatchMode && options.ClipToSheet)
            {
                List<SheetInfo> named = reporter.Blocked.Where(Selectors.Instance.IsNamedEntity).ToList();
                if (named.Count > 0)
                {
                    reporter.Blocked = named;
                    ReportLines.Add(string.Format(LazyStrings.wT(), reporter.Blocked.Count));
                }
                else if (reporter.Blocked.Count > 0)
                {
                    ReportLines.Add(string.Format(LazyStrings.wt(), reporter.Blocked.Count));
                }
            }

            // The fallback applies only in that same mode when nothing survived. For example,
            // Default, interactive, ClipToSheet and an empty list adds the unblocked layout
            // sheets. Default, interactive without ClipToSheet adds none.
            bool useLayoutFallback = options.RotationMode == FilterMode.Default && !options.IsBatchMode && options.ClipToSheet && reporter.Blocked.Count == 0;
            List<SheetInfo> layoutAdditions = ((options.RotationMode != FilterMode.Default || options.IsBatchMode) || useLayoutFallback) ? layoutSheets.Where(reporter.IsUnblocked).ToList() : new List<SheetInfo>();
            reporter.Blocked.AddRange(layoutAdditions);
            if (layoutAdditions.Count > 0)
            {
                ReportLines.Add(useLayoutFallback ? string.Format(LazyStrings.wu(), layoutAdditions.Count) : string.Format(LazyStrings.wU(), layoutAdditions.Count));
            }

            // The name filter runs only when at least one of the two name lists is non-empty.
            if ((options.CustomPaperNames != null && options.CustomPaperNames.Count > 0) || (options.PreferredPaperNames != null && options.PreferredPaperNames.Count > 0))
            {
                NameFilter nameFilter = new NameFilter();
                // A null list becomes an empty set. Matching in both sets ignores case.
                nameFilter.ExcludedNames = new HashSet<string>(options.CustomPaperNames ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                nameFilter.ExcludedLayers = new HashSet<string>(options.PreferredPaperNames ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                int countBeforeNames = reporter.Blocked.Count;
                reporter.Blocked = reporter.Blocked.Where(nameFilter.PassesNameFilter).ToList();
                ReportLines.Add(string.Format(LazyStrings.wV(), countBeforeNames, reporter.Blocked.Count) + string.Format(LazyStrings.wv(), nameFilter.ExcludedNames.Count, nameFilter.ExcludedLayers.Count));
            }

            // Scaling, defaults and splitting run on the final list whether or not AutoScale ran.
            ApplyScale(reporter.Blocked, drawingScale, options);
            ReportProgress(options, 89, LazyStrings.wW(), reporter.Blocked.Count, reporter.Blocked.Count);
            FillDefaults(reporter.Blocked);
            List<SheetInfo> result = SplitGroups(reporter.Blocked, options, drawingScale);
            totalWatch.Stop();
            ReportLines.Add(string.Format(LazyStrings.ww(), totalWatch.ElapsedMilliseconds));
            ReportProgress(options, 92, LazyStrings.wX(), result.Count, result.Count);
            return result;
        }

        /// <summary>
        /// Fills Width and Height from the extents when they are not positive, and sets Rotation,
        /// ScaleFactor and PaperSize from the best standard sheet size. A null list or a scale of
        /// zero or less leaves everything unchanged.
        /// </summary>
        private static void ApplyScale(IList<SheetInfo> sheets, double scale, SizingOptions options)
        {
            if (sheets == null || scale <= 0.0)
            {
                return;
            }

            foreach (SheetInfo sheet in sheets)
            {
                if (sheet == null)
                {
                    continue;
                }

                double width = 0.0;
                double height = 0.0;
                // Width and height stay zero unless both extent spans are strictly positive, and
                // any exception while reading the extents also leaves them zero.
                try
                {
                    if (sheet.Extents.MaxPoint.X > sheet.Extents.MinPoint.X && sheet.Extents.MaxPoint.Y > sheet.Extents.MinPoint.Y)
                    {
                        width = sheet.Extents.MaxPoint.X - sheet.Extents.MinPoint.X;
                        height = sheet.Extents.MaxPoint.Y - sheet.Extents.MinPoint.Y;
                    }
                }
                catch
                {
                }

                // For example, extents of 840 × 594 with a scale of 0.5 give 420 × 297, and a
                // marker is appended to FileName.
                if ((sheet.Width <= 0.0 || sheet.Height <= 0.0) && width > 0.0 && height > 0.0)
                {
                    sheet.Width = width * scale;
                    sheet.Height = height * scale;
                    sheet.FileName = (sheet.FileName ?? string.Empty) + LazyStrings.wx();
                }

                // A sheet that already has a positive Rotation and ScaleFactor keeps them.
                if (sheet.Rotation > 0.0 && sheet.ScaleFactor > 0.0)
                {
                    continue;
                }

                if (sheet.Width <= 0.0 || sheet.Height <= 0.0)
                {
                    continue;
                }

                // A matched size sets Rotation from Length, ScaleFactor from Width and PaperSize
                // from Name, and appends a second marker to FileName. With no match, the sheet
                // keeps its values.
                SheetSize? size = ScaleResolver.MatchSheetSize(sheet.Width, sheet.Height, options);
                if (size.HasValue)
                {
                    sheet.Rotation = size.Value.Length;
                    sheet.ScaleFactor = size.Value.Width;
                    sheet.PaperSize = size.Value.Name;
                    sheet.FileName = (sheet.FileName ?? string.Empty) + LazyStrings.wY();
                }
            }
        }

        /// <summary>
        /// Does nothing without options or a callback. Exceptions thrown by the callback are
        /// swallowed, so progress display cannot end the analysis.
        /// </summary>
        private static void ReportProgress(SizingOptions options, int percent, string message, long current = 0L, long total = 0L)
        {
            Action<PageRecord> callback = options != null ? options.ProgressCallback : null;
            if (callback == null)
            {
                return;
            }

            try
            {
                // The percent is clamped to 0..100, so 120 becomes 100 and -5 becomes 0. A null
                // message becomes empty.
                callback(new PageRecord
                {
                    Index = Math.Max(0, Math.Min(100, percent)),
                    Name = message ?? string.Empty,
                    Offset = current,
                    Length = total
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps a rule to the label used in its progress message.
        /// </summary>
        private static string GetCheckName(IDrawingSheetRule rule)
        {
            if (rule is SheetSizeDetector)
            {
                return LazyStrings.wy();
            }

            if (rule is SheetExtractor)
            {
                return LazyStrings.wZ();
            }

            if (rule is RectangleFinder)
            {
                return LazyStrings.wz();
            }

            if (rule is SheetFinder)
            {
                return LazyStrings.XA();
            }

            if (rule is RectangleDetector)
            {
                return LazyStrings.Xa();
            }

            // Rule types not tested above get the fallback label.
            return LazyStrings.XB();
        }

        /// <summary>
        /// Returns true as soon as one top-level block reference looks like a sheet block by name
        /// or layer. An empty list gives false.
        /// </summary>
        private static bool HasBlockedReferences(Transaction transaction, IList<BlockOccurrence> occurrences, SizingOptions options)
        {
            HashSet<ObjectId> seenBlocks = new HashSet<ObjectId>();
            foreach (BlockOccurrence occurrence in occurrences)
            {
                // Only references at depth 0 are examined; nested occurrences are ignored.
                if (occurrence.Depth != 0)
                {
                    continue;
                }

                BlockReference blockReference = occurrence.Entity as BlockReference;
                if (blockReference == null)
                {
                    continue;
                }

                // Dynamic references resolve to their dynamic block record, so all variants of one
                // dynamic block share a single id.
                ObjectId blockId = blockReference.IsDynamicBlock ? blockReference.DynamicBlockTableRecord : blockReference.BlockTableRecord;
                // Each block definition is checked once, however many references it has.
                if (!seenBlocks.Add(blockId))
                {
                    continue;
                }

                string blockName = SheetSizeDetector.GetBlockName(transaction, blockReference) ?? string.Empty;
                // Three tests apply: the name matches StandardPaperNames, or IsDrawingName accepts
                // it, or the layer matches ExtendedPaperNames and the name also matches the RY
                // pattern, ignoring case.
                if (ScaleResolver.AnyPatternMatches(blockName, options.StandardPaperNames) || SheetSizeDetector.IsDrawingName(blockName, options) || ((ScaleResolver.AnyPatternMatches(blockReference.Layer, options.ExtendedPaperNames) && Regex.IsMatch(blockName, LazyStrings.RY(), RegexOptions.IgnoreCase))))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
