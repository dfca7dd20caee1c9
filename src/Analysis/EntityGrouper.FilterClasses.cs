/*
 * Small predicate classes that each hold some captured state and expose test methods such as
 * Accepts, Matches, IsNear or IsWithin. The state is a reference sheet, a tolerance set, exclusion
 * sets, a scale or a running count. Their methods fit Func<SheetInfo, bool>, and this file uses
 * them that way, as in Entities.Any(context.Accepts). Most geometric filters test a candidate
 * SheetInfo against a ReferenceEntity in the same way: it must not be the same object, it must
 * share a SheetId or layer and style, its area ratio must fall under a threshold, and it must be
 * contained according to IsWithin or ContainsPoint. Several outer filters build a fresh inner
 * context for each candidate, run it over Entities, and in two cases add to a Count field when
 * they reject. ColumnSweepIterator is an enumerator over sheets whose fields keep its position
 * between steps and are cleared on Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Analysis
{
    internal static partial class EntityGrouper
    {
        private sealed partial class EntityCache
        {
            /// <summary>
            /// Keeps a sheet only when ExcludedEntities does not hold it, using that set's own
            /// equality comparer.
            /// </summary>
            internal bool Accepts(SheetInfo sheet)
            {
                return !ExcludedEntities.Contains(sheet);
            }
        }

        /// <summary>
        /// Carries the tolerance options that SimilarNeighborFilter reads through its Context
        /// field.
        /// </summary>
        private sealed class NeighbourContext
        {
            public SizingOptions Tolerances;
        }

        /// <summary>
        /// Finds smaller sheets that share the reference sheet's SheetId and layout and sit inside
        /// its extents.
        /// </summary>
        private sealed class SimilarNeighborFilter
        {
            public SheetInfo ReferenceEntity;
            public NeighbourContext Context;

            internal bool Accepts(SheetInfo sheet)
            {
                // Null layout names on either side are replaced by the same resource string, so
                // two nulls compare equal. Area must be positive and strictly below reference area
                // divided by StretchRatio. For example, with a reference area of 1000 and
                // StretchRatio 2, the area must lie in (0, 500). The containment slack scales with
                // the reference's shorter side. A 40 x 25 reference with StretchTolerance 0.02
                // gives a slack of 0.5.
                if (!object.ReferenceEquals(sheet, ReferenceEntity) && sheet.SheetId == ReferenceEntity.SheetId && ((sheet.LayoutName ?? Resources.LazyStrings.GetString42()) == (ReferenceEntity.LayoutName ?? Resources.LazyStrings.GetString42()) && EntityGrouper.Area(sheet) > 0d && EntityGrouper.Area(sheet) < EntityGrouper.Area(ReferenceEntity) / Context.Tolerances.StretchRatio)) return EntityGrouper.IsWithin(ReferenceEntity.Extents, sheet.Extents, Math.Min(EntityGrouper.Width(ReferenceEntity), EntityGrouper.Height(ReferenceEntity)) * Context.Tolerances.StretchTolerance); else return false;
            }
        }

        /// <summary>
        /// Tests block extents, rather than sheets, against one reference sheet.
        /// </summary>
        private sealed class LayerMatchFilter
        {
            public SheetInfo ReferenceEntity;

            internal bool Matches(BlockExtent extent)
            {
                // The extent's EntityId must equal the reference SheetId and its layer must match
                // LayoutName ignoring case. Two nulls count as equal. The midpoint of the bounds
                // must lie inside the reference extents. For bounds (0,0)-(10,4) that midpoint is
                // (5,2). AreaRatio must then be at least 0.55.
                if (extent.EntityId == ReferenceEntity.SheetId && string.Equals(extent.LayerName, ReferenceEntity.LayoutName, StringComparison.OrdinalIgnoreCase) && EntityGrouper.ContainsPoint(ReferenceEntity.Extents, new Point2d((extent.Bounds.MinPoint.X + extent.Bounds.MaxPoint.X) * 0.5, (extent.Bounds.MinPoint.Y + extent.Bounds.MaxPoint.Y) * 0.5))) return EntityGrouper.AreaRatio(extent.Bounds, ReferenceEntity.Extents) >= 0.55; else return false;
            }
        }

        /// <summary>
        /// Carries the tolerance options read by PathOverlapFilter.
        /// </summary>
        private sealed class GroupContext
        {
            public SizingOptions Tolerances;
        }

        /// <summary>
        /// Decides whether an existing group matches the reference sheet.
        /// </summary>
        private sealed class PathOverlapFilter
        {
            public SheetInfo ReferenceEntity;
            public GroupContext Tolerance;

            internal bool IsAligned(List<SheetInfo> group)
            {
                // Only the group's first member is compared, so every group passed in must be
                // non-empty. An empty list makes the List indexer throw.
                return EntityGrouper.AreSimilarSheets(group[0], ReferenceEntity, Tolerance.Tolerances);
            }
        }

        /// <summary>
        /// Keeps printed sheets whose Area result reaches the minimum, with 2 percent slack.
        /// </summary>
        private sealed class LongEntityFilter
        {
            public double MinimumLength;

            internal bool Accepts(SheetInfo sheet)
            {
                // The 0.98 factor allows a small shortfall. With MinimumLength 100, an Area of 98
                // or more passes.
                return sheet.IsPrinted && EntityGrouper.Area(sheet) >= MinimumLength * 0.98;
            }
        }

        /// <summary>
        /// Holds three sheet sets that different predicates test against.
        /// </summary>
        private sealed class ClusterState
        {
            public HashSet<SheetInfo> ExcludedEntities;
            public HashSet<SheetInfo> SecondarySet;
            public HashSet<SheetInfo> TertiarySet;

            /// <summary>
            /// Rejects sheets in ExcludedEntities.
            /// </summary>
            internal bool Accepts(SheetInfo sheet)
            {
                return !ExcludedEntities.Contains(sheet);
            }

            internal bool AcceptsUnlisted(SheetInfo sheet)
            {
                // Passes sheets absent from SecondarySet. A sheet in SecondarySet passes only if
                // TertiarySet also holds it, so membership in TertiarySet overrides SecondarySet
                // here.
                return !SecondarySet.Contains(sheet) || TertiarySet.Contains(sheet);
            }

            /// <summary>
            /// Rejects any sheet in TertiarySet, whatever SecondarySet holds.
            /// </summary>
            internal bool AcceptsUnmarked(SheetInfo sheet)
            {
                return !TertiarySet.Contains(sheet);
            }
        }

        /// <summary>
        /// Finds other sheets with the same SheetId that are clearly smaller than the reference and
        /// centred inside it.
        /// </summary>
        private sealed class ClusterMemberFilter2
        {
            public SheetInfo ReferenceEntity;

            internal bool Accepts(SheetInfo sheet)
            {
                // Area must be under 90 percent of the reference area. A reference of 200 allows
                // areas below 180. The containment test uses only the point from Center(), so the
                // candidate may extend past the reference edges.
                return !object.ReferenceEquals(sheet, ReferenceEntity) && sheet.SheetId == ReferenceEntity.SheetId && EntityGrouper.Area(sheet) < EntityGrouper.Area(ReferenceEntity) * 0.9 && EntityGrouper.ContainsPoint(ReferenceEntity.Extents, sheet.Center());
            }
        }

        /// <summary>
        /// A stricter form of ClusterMemberFilter2 that also requires the same layout and an extra
        /// state test.
        /// </summary>
        private sealed class DuplicateCandidateFilter
        {
            public SheetInfo ReferenceEntity;

            internal bool Accepts(SheetInfo sheet)
            {
                // Adds three conditions: a case-insensitive LayoutName match, IsModelOrPaper, and
                // a final clause. The final clause rejects sheets that have Rotation at or below
                // zero, are not selected and are not Block. So a sheet passes that clause if it
                // has positive Rotation, is selected, or is a Block.
                return !object.ReferenceEquals(sheet, ReferenceEntity) && sheet.SheetId == ReferenceEntity.SheetId && string.Equals(sheet.LayoutName, ReferenceEntity.LayoutName, StringComparison.OrdinalIgnoreCase) && EntityGrouper.Area(sheet) < EntityGrouper.Area(ReferenceEntity) * 0.9 && EntityGrouper.ContainsPoint(ReferenceEntity.Extents, sheet.Center()) && EntityGrouper.IsModelOrPaper(sheet) && !(sheet.Rotation <= 0d && !sheet.IsSelected && sheet.Layout != EntityKind.Block);
            }
        }

        /// <summary>
        /// Pairs tolerance options with an exclusion set; OverlapMemberFilter reaches the options
        /// through it.
        /// </summary>
        private sealed class ExcludedSetContext
        {
            public SizingOptions Tolerances;
            public HashSet<SheetInfo> ExcludedEntities;

            /// <summary>
            /// Rejects sheets in ExcludedEntities.
            /// </summary>
            internal bool Accepts(SheetInfo sheet)
            {
                return !ExcludedEntities.Contains(sheet);
            }
        }

        /// <summary>
        /// Links a reference sheet to the shared tolerance and exclusion context for
        /// OverlapPairState.
        /// </summary>
        private sealed class OverlapMemberFilter
        {
            public SheetInfo ReferenceEntity;
            public ExcludedSetContext Context;
        }

        /// <summary>
        /// Finds sheets with the reference's SheetId and layout, bounded in area, that lie inside
        /// the reference within a fixed tolerance.
        /// </summary>
        private sealed class OverlapPairState
        {
            public double MaxScale;
            public double Tolerance;
            public OverlapMemberFilter Context;

            internal bool Accepts(SheetInfo sheet)
            {
                // The area bound is inclusive, (0, MaxScale * LinearFitFactor], unlike
                // SimilarNeighborFilter's strict bound. The options are reached through two
                // Context hops, so both links must be set before calling. The containment slack is
                // the fixed Tolerance field, not a value derived from the sheet's size.
                if (!object.ReferenceEquals(sheet, Context.ReferenceEntity) && sheet.SheetId == Context.ReferenceEntity.SheetId && ((sheet.LayoutName ?? Resources.LazyStrings.GetString42()) == (Context.ReferenceEntity.LayoutName ?? Resources.LazyStrings.GetString42()) && EntityGrouper.Area(sheet) > 0d && EntityGrouper.Area(sheet) <= MaxScale * Context.Context.Tolerances.LinearFitFactor)) return EntityGrouper.IsWithin(Context.ReferenceEntity.Extents, sheet.Extents, Tolerance); else return false;
            }
        }

        /// <summary>
        /// Pairs tolerance options with an exclusion set; ReferenceContext reaches the options
        /// through it.
        /// </summary>
        private sealed class ExcludedSetHolder
        {
            public SizingOptions Tolerances;
            public HashSet<SheetInfo> ExcludedEntities;

            internal bool Accepts(SheetInfo sheet)
            {
                return !ExcludedEntities.Contains(sheet);
            }
        }

        /// <summary>
        /// Links a reference sheet to ExcludedSetHolder for OverlapFilter.
        /// </summary>
        private sealed class ReferenceContext
        {
            public SheetInfo ReferenceEntity;
            public ExcludedSetHolder Context;
        }

        /// <summary>
        /// Finds portrait sheets alongside the reference that are similar in size and overlap it
        /// strongly on both axes.
        /// </summary>
        private sealed class OverlapFilter
        {
            public double MinimumSize;
            public double Offset;
            public ReferenceContext Context;

            internal bool Accepts(SheetInfo sheet)
            {
                // Width and height must be positive. MinimumSize must be at least the candidate's
                // width times LargeSheetRatio. With MinimumSize 300 and ratio 1.5, widths up to
                // 200 pass. HasSimilarSize uses InsetRatio. Vertical overlap must reach FoldRatio
                // and horizontal overlap must reach a fixed 0.8. Because of short-circuiting, no
                // ratio is computed for zero-size sheets.
                if (!object.ReferenceEquals(sheet, Context.ReferenceEntity) && sheet.SheetId == Context.ReferenceEntity.SheetId && ((sheet.LayoutName ?? Resources.LazyStrings.GetString42()) == (Context.ReferenceEntity.LayoutName ?? Resources.LazyStrings.GetString42()) && !sheet.IsLandscape && EntityGrouper.Width(sheet) > 0d && EntityGrouper.Height(sheet) > 0d && MinimumSize >= EntityGrouper.Width(sheet) * Context.Context.Tolerances.LargeSheetRatio && EntityGrouper.HasSimilarSize(Context.ReferenceEntity, sheet, Context.Context.Tolerances.InsetRatio) && EntityGrouper.VerticalOverlapRatio(Context.ReferenceEntity, sheet) >= Context.Context.Tolerances.FoldRatio)) return EntityGrouper.HorizontalOverlapRatio(Context.ReferenceEntity, sheet) >= 0.8; else return false;
            }

            /// <summary>
            /// Despite its name, this tests edge alignment through HasAlignedEdge, not containment.
            /// </summary>
            internal bool IsWithin(SheetInfo sheet)
            {
                // The alignment tolerance is 3 percent of Offset. An Offset of 500 allows 15
                // units.
                return EntityGrouper.HasAlignedEdge(Context.ReferenceEntity, sheet, Offset * 0.03);
            }
        }

        /// <summary>
        /// Rejects sheets in ExcludedEntities.
        /// </summary>
        private sealed class ExcludedSetFilter
        {
            public HashSet<SheetInfo> ExcludedEntities;

            internal bool Accepts(SheetInfo sheet)
            {
                return !ExcludedEntities.Contains(sheet);
            }
        }

        /// <summary>
        /// Drops model sheets whose text matches an excluded keyword and carries noise text, but
        /// only when another priority sheet shares their layer and style.
        /// </summary>
        private sealed class DuplicateLabelFilter
        {
            public List<SheetInfo> Entities;

            internal bool Accepts(SheetInfo sheet)
            {
                // A new context per call holds the candidate so that its Accepts can be passed to
                // Any below.
                CandidateContext context = new CandidateContext
                {
                    Candidate = sheet
                };
                // Label and Title are joined with a resource separator and upper-cased with
                // invariant rules before the keyword check.
                string recognitionText = (context.Candidate.Label + Resources.LazyStrings.GetString78() + context.Candidate.Title).ToUpperInvariant();
                // Sheets that are not Model, or that lack an excluded keyword, are always kept.
                if (context.Candidate.Layout != EntityKind.Model || !EntityGrouper.HasExcludedKeyword(recognitionText)) return true;
                // Counts how many of the three status-like text fields IsNoiseText flags.
                int textInfoCount = 0;
                if (EntityGrouper.IsNoiseText(context.Candidate.Status)) textInfoCount++;
                if (EntityGrouper.IsNoiseText(context.Candidate.StatusText)) textInfoCount++;
                if (EntityGrouper.IsNoiseText(context.Candidate.Tag)) textInfoCount++;
                // Fewer than two flagged fields keeps the sheet. For example, Status alone flagged
                // gives 1, and the sheet passes.
                if (textInfoCount < 2) return true;
                // The final rejection needs some other sheet in Entities with the same layer and
                // style that IsPriority accepts.
                bool hasNearbyFrameText = Entities.Any(context.Accepts);
                return !hasNearbyFrameText;
            }
        }

        /// <summary>
        /// Matches other priority sheets on the candidate's layer and style for
        /// DuplicateLabelFilter.
        /// </summary>
        private sealed class CandidateContext
        {
            public SheetInfo Candidate;

            internal bool Accepts(SheetInfo sheet)
            {
                return !object.ReferenceEquals(sheet, Candidate) && EntityGrouper.SameLayerAndStyle(sheet, Candidate) && EntityGrouper.IsPriority(sheet);
            }
        }

        /// <summary>
        /// Drops unselected, unprinted Block headers that start with a header prefix and have at
        /// least two same-layer priority rows but no nearby prefixed block and no overlapping row.
        /// Count records how many it dropped.
        /// </summary>
        private sealed class IsolatedPairFilter
        {
            public List<SheetInfo> Entities;
            public int Count;

            internal bool Accepts(SheetInfo sheet)
            {
                // A fresh context holds the candidate so its three tests can be passed to Where
                // and Any.
                CandidateGroupContext context = new CandidateGroupContext
                {
                    Candidate = sheet
                };
                // A null Label falls back to a resource string before upper-casing, so the prefix
                // checks never see null.
                string ownText = (context.Candidate.Label ?? Resources.LazyStrings.GetString42()).ToUpperInvariant();
                // The candidate must be a Block, start with either of the two resource header
                // prefixes, and not be selected.
                bool isExpandedSubframeHeader = context.Candidate.Layout == EntityKind.Block && (ownText.StartsWith(Resources.LazyStrings.GetHeaderPrefix()) || ownText.StartsWith(Resources.LazyStrings.GetHeaderPrefixAlt())) && !context.Candidate.IsSelected;
                if (!isExpandedSubframeHeader) return true;
                if (context.Candidate.IsPrinted) return true;
                // Collects the other priority sheets on the same layer and style. The list is
                // reused for the overlap check below.
                List<SheetInfo> headerRows = Entities.Where(context.Accepts).ToList();
                // Fewer than two such rows keeps the candidate.
                if (headerRows.Count < 2) return true;
                // Any prefixed Block on the same layer within 3.5 percent in size keeps the
                // candidate.
                if (Entities.Any(context.IsNear)) return true;
                // Any header row overlapping the candidate also keeps it.
                if (headerRows.Any(context.IsSeparated)) return true;
                // Count rises on every rejecting call, so enumerating a Where over this filter
                // twice adds each rejection twice.
                Count++;
                return false;
            }
        }

        /// <summary>
        /// Holds one candidate for the three tests IsolatedPairFilter runs over Entities.
        /// </summary>
        private sealed class CandidateGroupContext
        {
            public SheetInfo Candidate;

            internal bool Accepts(SheetInfo sheet)
            {
                return !object.ReferenceEquals(sheet, Candidate) && EntityGrouper.SameLayerAndStyle(sheet, Candidate) && EntityGrouper.IsPriority(sheet);
            }

            /// <summary>
            /// Looks for another Block on the same layer and style whose label has a reserved
            /// prefix and whose size is within 0.035 of the candidate, as judged by AreSimilarSize.
            /// </summary>
            internal bool IsNear(SheetInfo sheet)
            {
                return !object.ReferenceEquals(sheet, Candidate) && EntityGrouper.SameLayerAndStyle(sheet, Candidate) && sheet.Layout == EntityKind.Block && EntityGrouper.HasReservedPrefix(sheet.Label) && EntityGrouper.AreSimilarSize(sheet, Candidate, 0.035);
            }

            /// <summary>
            /// True when the sheet overlaps the candidate, which makes IsolatedPairFilter keep that
            /// candidate.
            /// </summary>
            internal bool IsSeparated(SheetInfo sheet)
            {
                return EntityGrouper.IsOverlapping(sheet, Candidate);
            }
        }

        /// <summary>
        /// Rejects sheets in ExcludedEntities.
        /// </summary>
        private sealed class ExcludedGroupFilter
        {
            public HashSet<SheetInfo> ExcludedEntities;

            internal bool Accepts(SheetInfo sheet)
            {
                return !ExcludedEntities.Contains(sheet);
            }
        }

        /// <summary>
        /// Holds the reference sheet read by LargeNearbyFilter.
        /// </summary>
        private sealed class ReferenceEntityHolder
        {
            public SheetInfo ReferenceEntity;
        }

        /// <summary>
        /// Finds large, selected or rotated sheets on the reference's layer that contain or almost
        /// cover the reference.
        /// </summary>
        private sealed class LargeNearbyFilter
        {
            public double Scale;
            public ReferenceEntityHolder Context;

            internal bool Accepts(SheetInfo sheet)
            {
                // Area must reach 20 times Scale and the shorter side must be at least 10000. The
                // sheet must then be selected or have positive Rotation. IsWithin takes the
                // sheet's extents first and the reference's second, the reverse of
                // SimilarNeighborFilter, with slack of 1.5 percent of the sheet's shorter side. A
                // 42000 x 29700 sheet gives 445.5. Otherwise OverlapRatio(reference, sheet) must
                // reach 0.9.
                if (!object.ReferenceEquals(sheet, Context.ReferenceEntity) && EntityGrouper.SameLayerAndStyle(sheet, Context.ReferenceEntity) && EntityGrouper.Area(sheet) >= Scale * 20.0 && Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)) >= 10000.0) if (sheet.IsSelected || sheet.Rotation > 0d) return EntityGrouper.IsWithin(sheet.Extents, Context.ReferenceEntity.Extents, Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)) * 0.015) || EntityGrouper.OverlapRatio(Context.ReferenceEntity, sheet) >= 0.9; else return false;
                else return false;
            }
        }

        /// <summary>
        /// Accepts sheets whose size, once scaled, matches a standard sheet size whose name lacks a
        /// given resource string.
        /// </summary>
        private sealed class MatchState
        {
            public double Scale;
            public SizingOptions Tolerances;

            internal bool Accepts(SheetInfo sheet)
            {
                // Both sides are multiplied by Scale before matching. With Scale 2, a 105 x 148.5
                // sheet is looked up as 210 x 297.
                SheetSize? groupPaperRatio = ScaleResolver.MatchSheetSize(EntityGrouper.Width(sheet) * Scale, EntityGrouper.Height(sheet) * Scale, Tolerances);
                // There must be a match, its width must pass IsStandardSize, and its name must not
                // contain the resource string. A null name is replaced by a fallback string first.
                return groupPaperRatio.HasValue && EntityGrouper.IsStandardSize(groupPaperRatio.Value.Width) && !(groupPaperRatio.Value.Name ?? Resources.LazyStrings.GetString42()).Contains(Resources.LazyStrings.LookupString1169());
            }
        }

        /// <summary>
        /// Tests sheets whose longer side, scaled, is a standard size once divided by the larger of
        /// Rotation and ScaleFactor.
        /// </summary>
        private sealed class DimensionClassFilter
        {
            public double Scale;
            public HashSet<SheetInfo> SelectedSet;

            internal bool Accepts(SheetInfo sheet)
            {
                // Layout must be Model, or Paper that is printed or has an error. The sheet must
                // also be selected, with positive Rotation, ScaleFactor and dimensions. The
                // divisor is never zero because positive Rotation is checked first. For example,
                // 420 x 297 with Scale 1, Rotation 2 and ScaleFactor 1 tests 420 / 2 = 210.
                return (sheet.Layout == EntityKind.Model || sheet.Layout == EntityKind.Paper && (sheet.IsPrinted || sheet.HasError)) && (sheet.IsSelected && sheet.Rotation > 0d && sheet.ScaleFactor > 0d && EntityGrouper.Width(sheet) > 0d && EntityGrouper.Height(sheet) > 0d) && EntityGrouper.IsStandardSize(Math.Max(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)) * Scale / Math.Max(sheet.Rotation, sheet.ScaleFactor));
            }

            internal bool IsSelected(SheetInfo sheet)
            {
                // Either a selected Model sheet with Rotation and ScaleFactor both at or below
                // zero, or any member of SelectedSet. In both cases width and height must be
                // positive.
                return (sheet.Layout == EntityKind.Model && sheet.Rotation <= 0d && sheet.ScaleFactor <= 0d && sheet.IsSelected || SelectedSet.Contains(sheet)) && EntityGrouper.Width(sheet) > 0d && EntityGrouper.Height(sheet) > 0d;
            }
        }

        /// <summary>
        /// Holds the reference sheet read by ClosenessFilter and, through it, by
        /// PairedReferenceFilter.
        /// </summary>
        private sealed class BoundsReferenceHolder
        {
            public SheetInfo ReferenceEntity;
        }

        /// <summary>
        /// Finds small sheets inside the reference and near its right edge.
        /// </summary>
        private sealed class ClosenessFilter
        {
            public double Size;
            public double Width;
            public BoundsReferenceHolder Context;

            internal bool Accepts(SheetInfo sheet)
            {
                // Area must be under 8 percent of the reference. The longer side must be under 30
                // percent of Size. Containment slack is 1 percent of Size. The gap between the two
                // right edges must be under 16 percent of Width. With Size 1000 and Width 800, the
                // limits are a side below 300, slack 10 and a gap below 128. A negative gap, where
                // the sheet reaches past the right edge, also passes.
                return EntityGrouper.Area(sheet) < EntityGrouper.Area(Context.ReferenceEntity) * 0.08 && Math.Max(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)) < Size * 0.3 && EntityGrouper.IsWithin(Context.ReferenceEntity.Extents, sheet.Extents, Size * 0.01) && Context.ReferenceEntity.Extents.MaxPoint.X - sheet.Extents.MaxPoint.X < Width * 0.16;
            }
        }

        /// <summary>
        /// Compares against two references: the ClosenessFilter's reference for layer and size, and
        /// its own ReferenceEntity for mutual overlap.
        /// </summary>
        private sealed class PairedReferenceFilter
        {
            public SheetInfo ReferenceEntity;
            public ClosenessFilter Context;

            internal bool Accepts(SheetInfo sheet)
            {
                // Needs positive Rotation and a size within 0.035 of the outer reference. Overlap
                // must reach 0.88 in both argument orders, so neither sheet may mostly cover only
                // part of the other.
                return sheet.Rotation > 0d && EntityGrouper.SameLayerAndStyle(Context.Context.ReferenceEntity, sheet) && EntityGrouper.AreSimilarSize(sheet, Context.Context.ReferenceEntity, 0.035) && EntityGrouper.OverlapRatio(sheet, ReferenceEntity) >= 0.88 && EntityGrouper.OverlapRatio(ReferenceEntity, sheet) >= 0.88;
            }
        }

        /// <summary>
        /// Rejects sheets in ExcludedEntities.
        /// </summary>
        private sealed class ExcludedEntitySetFilter
        {
            public HashSet<SheetInfo> ExcludedEntities;

            internal bool Accepts(SheetInfo sheet)
            {
                return !ExcludedEntities.Contains(sheet);
            }
        }

        /// <summary>
        /// Matches a stored length against values with a small relative tolerance.
        /// </summary>
        private sealed class SizeMatcher
        {
            public double Length;

            internal bool Matches(double value)
            {
                // Tolerance is 0.1 percent of the tested value, never below 0.001. A value of 420
                // allows 0.42, and a value of 0.5 allows 0.001.
                return Math.Abs(Length - value) <= Math.Max(0.001, value * 0.001);
            }
        }

        /// <summary>
        /// Matches a stored name exactly but ignoring case with ordinal rules; a null name matches
        /// only null text.
        /// </summary>
        private sealed class KeywordMatcher
        {
            public string Name;

            internal bool Matches(string text)
            {
                return string.Equals(Name, text, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Drops unprinted, error-free Paper sheets that are not layout text and lie well inside a
        /// much larger sheet on the same layer.
        /// </summary>
        private sealed class ExclusionFilter
        {
            public List<SheetInfo> Entities;

            internal bool Accepts(SheetInfo sheet)
            {
                // A fresh context holds the candidate so its Accepts can run over Entities.
                ClosenessContext context = new ClosenessContext
                {
                    Candidate = sheet
                };
                // The candidate must be Paper, not printed, without an error, rejected by
                // IsModelOrPaper, and its upper-cased Label and Title must not be layout text.
                // Only then is it tested. Every other sheet passes.
                if (context.Candidate.Layout == EntityKind.Paper && !context.Candidate.IsPrinted && !context.Candidate.HasError && !EntityGrouper.IsModelOrPaper(context.Candidate) && !EntityGrouper.IsLayoutText((context.Candidate.Label + Resources.LazyStrings.GetString78() + context.Candidate.Title).ToUpperInvariant())) return !Entities.Any(context.Accepts);
                else return true;
            }
        }

        /// <summary>
        /// Matches sheets on the candidate's layer and style that are at least 25 times its area
        /// and fully contain it.
        /// </summary>
        private sealed class ClosenessContext
        {
            public SheetInfo Candidate;

            internal bool Accepts(SheetInfo sheet)
            {
                // A tolerance of zero gives IsWithin no slack. The area test needs Candidate under
                // 4 percent of the sheet, so a sheet with positive area never matches itself.
                return EntityGrouper.SameLayerAndStyle(Candidate, sheet) && EntityGrouper.Area(Candidate) < EntityGrouper.Area(sheet) * 0.04 && EntityGrouper.IsWithin(sheet.Extents, Candidate.Extents, 0.0);
            }
        }

        /// <summary>
        /// Matches sheets of the same identity whose size is within 0.025 of the candidate, as
        /// judged by AreSimilarSize.
        /// </summary>
        private sealed class ProximityContext
        {
            public SheetInfo Candidate;

            internal bool Accepts(SheetInfo sheet)
            {
                return EntityGrouper.SameIdentity(sheet, Candidate) && EntityGrouper.AreSimilarSize(sheet, Candidate, 0.025);
            }
        }

        /// <summary>
        /// Finds larger Model sheets of the same identity that contain the reference.
        /// </summary>
        private sealed class EntryContext
        {
            public SheetInfo ReferenceEntity;

            internal bool Accepts(SheetInfo sheet)
            {
                // The reference area must be positive and under 72 percent of the sheet's area.
                // With a sheet of 100, the reference must be under 72. Slack is 1 percent of the
                // sheet's shorter side.
                return !object.ReferenceEquals(sheet, ReferenceEntity) && sheet.Layout == EntityKind.Model && EntityGrouper.SameIdentity(sheet, ReferenceEntity) && EntityGrouper.Area(ReferenceEntity) > 0d && EntityGrouper.Area(ReferenceEntity) < EntityGrouper.Area(sheet) * 0.72 && EntityGrouper.IsWithin(sheet.Extents, ReferenceEntity.Extents, Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)) * 0.01);
            }
        }

        /// <summary>
        /// Holds the sets and lists that one grouping pass shares among several predicates.
        /// </summary>
        private sealed class GroupState
        {
            public List<SheetInfo> Entities;
            public HashSet<SheetInfo> ExcludedEntities;
            public List<SheetInfo> Group;
            public HashSet<SheetInfo> Exclusions;
            public HashSet<SheetInfo> Marked;
            public List<SheetInfo> Candidates;
            public Func<SheetInfo, bool> Predicate;

            /// <summary>
            /// Keeps a sheet when some other entity of the same identity and similar fields clearly
            /// contains it.
            /// </summary>
            internal bool Accepts(SheetInfo sheet)
            {
                ContainmentFilter filter = new ContainmentFilter
                {
                    Candidate = sheet,
                    Length = EntityGrouper.Area(sheet)
                };
                // Zero or negative area, or failing IsModelOrPaper, rejects the sheet before any
                // scan of Entities.
                if (filter.Length <= 0d || !EntityGrouper.IsModelOrPaper(filter.Candidate)) return false;
                return Entities.Any(filter.Accepts);
            }

            internal bool IsNotExcluded(SheetInfo sheet)
            {
                return !ExcludedEntities.Contains(sheet);
            }

            /// <summary>
            /// True when some member of Group contains this sheet as a small inset, per
            /// SmallBoundsFilter.
            /// </summary>
            internal bool HasGroupMatch(SheetInfo sheet)
            {
                SmallBoundsFilter filter = new SmallBoundsFilter();
                filter.Candidate = sheet;
                return Group.Any(filter.Accepts);
            }

            internal bool IsNotRejected(SheetInfo sheet)
            {
                return !Exclusions.Contains(sheet);
            }

            /// <summary>
            /// Needs IsModelOrPaper, plus either IsPriority or membership in Marked.
            /// </summary>
            internal bool IsEligible(SheetInfo sheet)
            {
                return EntityGrouper.IsModelOrPaper(sheet) && (EntityGrouper.IsPriority(sheet) || Marked.Contains(sheet));
            }

            /// <summary>
            /// Only Model sheets are compared against Candidates; other layouts return false
            /// without scanning.
            /// </summary>
            internal bool HasDirectMatch(SheetInfo sheet)
            {
                ProximityContext filter = new ProximityContext();
                filter.Candidate = sheet;
                return filter.Candidate.Layout == EntityKind.Model && Candidates.Any(filter.Accepts);
            }
        }

        /// <summary>
        /// Tests whether the candidate, whose area is preset in Length, lies inside a larger
        /// related sheet.
        /// </summary>
        private sealed class ContainmentFilter
        {
            public SheetInfo Candidate;
            public double Length;

            internal bool Accepts(SheetInfo sheet)
            {
                // The same object, a different identity or dissimilar fields end the test.
                if (object.ReferenceEquals(Candidate, sheet) || !EntityGrouper.SameIdentity(Candidate, sheet) || !EntityGrouper.ShareSimilarFields(Candidate, sheet)) return false;
                double sheetBaseArea = EntityGrouper.Area(sheet);
                // Length must stay under 78 percent of the sheet's positive area. A sheet of 100
                // accepts a candidate area under 78.
                if (sheetBaseArea <= 0d || Length >= sheetBaseArea * 0.78) return false;
                // Slack is 1 percent of the containing sheet's shorter side.
                double shapeTolerance = Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)) * 0.01;
                return EntityGrouper.IsWithin(sheet.Extents, Candidate.Extents, shapeTolerance);
            }
        }

        /// <summary>
        /// Tests whether the candidate is a small inset inside a sheet.
        /// </summary>
        private sealed class SmallBoundsFilter
        {
            public SheetInfo Candidate;

            internal bool Accepts(SheetInfo sheet)
            {
                // Area must be under 18 percent. The candidate's longer side must be under 40
                // percent of the sheet's shorter side. For a 100 x 50 sheet, that means under 20,
                // with containment slack of 0.5.
                return !object.ReferenceEquals(Candidate, sheet) && EntityGrouper.Area(sheet) > 0d && EntityGrouper.Area(Candidate) < EntityGrouper.Area(sheet) * 0.18 && Math.Max(EntityGrouper.Width(Candidate), EntityGrouper.Height(Candidate)) < Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)) * 0.40 && EntityGrouper.IsWithin(sheet.Extents, Candidate.Extents, Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)) * 0.01);
            }
        }

        /// <summary>
        /// Holds the entity list that the two containment searches scan.
        /// </summary>
        private sealed class AnyOverlapFilter
        {
            public List<SheetInfo> Entities;
            public Func<SheetInfo, bool> Predicate;
            public Func<SheetInfo, bool> SecondaryPredicate;

            /// <summary>
            /// Looks for a sheet holding this one at under 72 percent of its area.
            /// </summary>
            internal bool HasMatch(SheetInfo sheet)
            {
                SmallerRelatedFilter filter = new SmallerRelatedFilter();
                filter.Candidate = sheet;
                return Entities.Any(filter.Accepts);
            }

            /// <summary>
            /// Looks for a sheet holding this one at under 12 percent of its area. A sheet with
            /// positive area cannot match itself, since it is never below 12 percent of itself.
            /// </summary>
            internal bool HasRelatedMatch(SheetInfo sheet)
            {
                TinyRelatedFilter filter = new TinyRelatedFilter();
                filter.Candidate = sheet;
                return Entities.Any(filter.Accepts);
            }
        }

        /// <summary>
        /// Drops plain Model sheets that sit inside a larger connected sheet, and drops Paper
        /// sheets in Marked.
        /// </summary>
        private sealed class ConnectionFilter
        {
            public HashSet<SheetInfo> ExcludedEntities;
            public HashSet<SheetInfo> Marked;
            public AnyOverlapFilter Context;

            internal bool Accepts(SheetInfo sheet)
            {
                // The inner filter gets this object so it can read ExcludedEntities.
                ConnectedMatchFilter filter = new ConnectedMatchFilter();
                filter.Context = this;
                filter.Candidate = sheet;
                // The containment scan runs only for Model sheets with Rotation and ScaleFactor at
                // or below zero that fail IsModelOrPaper. Any other sheet passes the first clause
                // at once. A Paper sheet in Marked is rejected in every case.
                return (sheet.Layout != EntityKind.Model || sheet.Rotation > 0d || sheet.ScaleFactor > 0d || EntityGrouper.IsModelOrPaper(sheet) || !Context.Entities.Any(filter.Accepts)) && (sheet.Layout != EntityKind.Paper || !Marked.Contains(sheet));
            }
        }

        /// <summary>
        /// Finds a different sheet holding the candidate at under 72 percent of its area, with 1
        /// percent slack.
        /// </summary>
        private sealed class SmallerRelatedFilter
        {
            public SheetInfo Candidate;

            internal bool Accepts(SheetInfo sheet)
            {
                return !object.ReferenceEquals(Candidate, sheet) && EntityGrouper.Area(Candidate) > 0d && EntityGrouper.Area(Candidate) < EntityGrouper.Area(sheet) * 0.72 && EntityGrouper.IsWithin(sheet.Extents, Candidate.Extents, Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)) * 0.01);
            }
        }

        /// <summary>
        /// Like SmallerRelatedFilter but with a 12 percent area limit and no object identity check.
        /// </summary>
        private sealed class TinyRelatedFilter
        {
            public SheetInfo Candidate;

            internal bool Accepts(SheetInfo sheet)
            {
                return EntityGrouper.Area(Candidate) > 0d && EntityGrouper.Area(Candidate) < EntityGrouper.Area(sheet) * 0.12 && EntityGrouper.IsWithin(sheet.Extents, Candidate.Extents, Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)) * 0.01);
            }
        }

        /// <summary>
        /// Finds a sheet containing the candidate that shares its identity. When the candidate is
        /// in ExcludedEntities, the identity requirement is dropped.
        /// </summary>
        private sealed class ConnectedMatchFilter
        {
            public SheetInfo Candidate;
            public ConnectionFilter Context;

            internal bool Accepts(SheetInfo sheet)
            {
                // Area must be positive and under 72 percent of the container's area, with slack
                // of 1 percent of the container's shorter side.
                return !object.ReferenceEquals(sheet, Candidate) && (EntityGrouper.SameIdentity(sheet, Candidate) || Context.ExcludedEntities.Contains(Candidate)) && (EntityGrouper.Area(Candidate) > 0d && EntityGrouper.Area(Candidate) < EntityGrouper.Area(sheet) * 0.72) && EntityGrouper.IsWithin(sheet.Extents, Candidate.Extents, Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)) * 0.01);
            }
        }

        /// <summary>
        /// Holds the shared state for the title-row and header checks that run over Entities.
        /// </summary>
        private sealed class CandidateSelector
        {
            public List<SheetInfo> Entities;
            public SizingOptions Tolerances;
            public HashSet<SheetInfo> ExcludedEntities;
            public HashSet<SheetInfo> Marked;
            public Func<SheetInfo, bool> Predicate;

            /// <summary>
            /// A fresh RelatedPairFilter holds the candidate for the scan below.
            /// </summary>
            internal bool Accepts(SheetInfo sheet)
            {
                RelatedPairFilter filter = new RelatedPairFilter();
                filter.Candidate = sheet;
                string recognitionText = (filter.Candidate.Label + Resources.LazyStrings.GetString78() + filter.Candidate.Title).ToUpperInvariant();
                // A title row has a reserved-prefix label, is not layout text and is not printed.
                bool isTitleRowText = EntityGrouper.HasReservedPrefix(filter.Candidate.Label) && !EntityGrouper.IsLayoutText(recognitionText) && !filter.Candidate.IsPrinted;
                // Sheets that are not title rows pass unchecked.
                if (!isTitleRowText) return true;
                // A title row is dropped when any non-Block priority sheet overlaps it.
                return !Entities.Any(filter.Accepts);
            }

            /// <summary>
            /// True when a printed Paper sheet on the same layer holds this sheet as a small
            /// header, per AlignmentFilter.
            /// </summary>
            internal bool HasMatch(SheetInfo sheet)
            {
                AlignmentFilter filter = new AlignmentFilter();
                filter.Context = this;
                filter.Candidate = sheet;
                return Entities.Any(filter.Accepts);
            }

            internal bool IsNotExcluded(SheetInfo sheet)
            {
                return !ExcludedEntities.Contains(sheet);
            }

            /// <summary>
            /// True when the sheet is not excluded and no sheet holds it as a header, per
            /// PairAlignmentFilter.
            /// </summary>
            internal bool IsUnlisted(SheetInfo sheet)
            {
                PairAlignmentFilter filter = new PairAlignmentFilter();
                filter.Context = this;
                filter.Candidate = sheet;
                return !ExcludedEntities.Contains(filter.Candidate) && !Entities.Any(filter.Accepts);
            }
        }

        /// <summary>
        /// Matches non-Block priority sheets that overlap the candidate.
        /// </summary>
        private sealed class RelatedPairFilter
        {
            public SheetInfo Candidate;

            internal bool Accepts(SheetInfo sheet)
            {
                return sheet.Layout != EntityKind.Block && EntityGrouper.IsPriority(sheet) && EntityGrouper.IsOverlapping(Candidate, sheet);
            }
        }

        /// <summary>
        /// Tests whether the candidate is a small header on a printed Paper sheet.
        /// </summary>
        private sealed class AlignmentFilter
        {
            public SheetInfo Candidate;
            public CandidateSelector Context;

            internal bool Accepts(SheetInfo sheet)
            {
                double sourceBaseArea = EntityGrouper.Area(sheet);
                double headerBaseArea = EntityGrouper.Area(Candidate);
                // Both areas must be positive and the candidate must be under 8 percent of the
                // sheet. A sheet of 1000 allows candidate areas below 80.
                if (!(sheet.Layout == EntityKind.Paper && sheet.IsPrinted && EntityGrouper.SameLayerAndStyle(Candidate, sheet) && sourceBaseArea > 0d && headerBaseArea > 0d) || headerBaseArea >= sourceBaseArea * 0.08) return false;
                // Slack scales with the sheet's shorter side. With 400 x 300 and FitEpsilon 0.01,
                // the slack is 3.
                double scaledHeaderTolerance = Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)) * Context.Tolerances.FitEpsilon;
                // Either containment within that slack or at least 85 percent overlap of the
                // candidate is enough.
                return EntityGrouper.IsWithin(sheet.Extents, Candidate.Extents, scaledHeaderTolerance) || EntityGrouper.OverlapRatio(Candidate, sheet) >= 0.85;
            }
        }

        /// <summary>
        /// Like AlignmentFilter but with two separate routes to a header match.
        /// </summary>
        private sealed class PairAlignmentFilter
        {
            public SheetInfo Candidate;
            public CandidateSelector Context;

            internal bool Accepts(SheetInfo sheet)
            {
                if (!EntityGrouper.SameLayerAndStyle(Candidate, sheet)) return false;
                double sourceBaseArea = EntityGrouper.Area(sheet);
                double headerBaseArea = EntityGrouper.Area(Candidate);
                if (sourceBaseArea <= 0d || headerBaseArea <= 0d) return false;
                // On a sheet with an error, the candidate may take up to half the area.
                bool isContainedScaledHeader = sheet.HasError && headerBaseArea < sourceBaseArea * 0.50;
                // A candidate in Marked must be under 8 percent of a printed Paper sheet.
                bool isExpandedCornerHeader = Context.Marked.Contains(Candidate) && sheet.Layout == EntityKind.Paper && sheet.IsPrinted && headerBaseArea < sourceBaseArea * 0.08;
                // Failing both routes rejects the sheet before any geometry is computed.
                if (!isContainedScaledHeader && !isExpandedCornerHeader) return false;
                double scaledHeaderTolerance = Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)) * Context.Tolerances.FitEpsilon;
                return EntityGrouper.IsWithin(sheet.Extents, Candidate.Extents, scaledHeaderTolerance) || EntityGrouper.OverlapRatio(Candidate, sheet) >= 0.85;
            }
        }

        /// <summary>
        /// Holds one candidate for family and overlap tests.
        /// </summary>
        private sealed class ExpansionFilter
        {
            public SheetInfo Candidate;

            internal bool IsRelated(SheetInfo sheet)
            {
                // Passes the sheet first and the candidate second, the reverse of
                // ReverseExpansionFilter.IsRelated.
                return EntityGrouper.IsSameFamily(sheet, Candidate);
            }

            internal bool IsOverlapping(SheetInfo sheet)
            {
                return EntityGrouper.IsOverlapping(sheet, Candidate);
            }
        }

        /// <summary>
        /// Holds a candidate for the reversed family test.
        /// </summary>
        private sealed class ReverseExpansionFilter
        {
            public SheetInfo Candidate;

            internal bool IsRelated(SheetInfo sheet)
            {
                // Passes the candidate first.
                return EntityGrouper.IsSameFamily(Candidate, sheet);
            }
        }

        /// <summary>
        /// Holds the reference sheet read by HolderWrapper.
        /// </summary>
        private sealed class EntityHolder
        {
            public SheetInfo ReferenceEntity;
        }

        /// <summary>
        /// Finds sheets overlapping the reference that are large compared with Threshold.
        /// </summary>
        private sealed class HolderWrapper
        {
            public double Threshold;
            public EntityHolder Context;

            internal bool Accepts(SheetInfo sheet)
            {
                // Needs Threshold under 22 percent of the sheet's area. A threshold of 50 needs an
                // area above about 227.3.
                return Threshold < EntityGrouper.Area(sheet) * 0.22 && EntityGrouper.IsOverlapping(sheet, Context.ReferenceEntity);
            }
        }

        /// <summary>
        /// Keeps sheets that contain enough matching exclusion rules. It marks and counts those
        /// that do not.
        /// </summary>
        private sealed class ClusterFilter
        {
            public List<ExclusionRule> Clusters;
            public SizingOptions Tolerances;
            public int Count;

            internal bool Accepts(SheetInfo sheet)
            {
                // A fresh filter carries the candidate, its area and its shorter side for the rule
                // scan.
                ClusterMemberFilter filter = new ClusterMemberFilter();
                filter.Candidate = sheet;
                filter.Area = EntityGrouper.Area(filter.Candidate);
                filter.Tolerance = Math.Min(EntityGrouper.Width(filter.Candidate), EntityGrouper.Height(filter.Candidate));
                int containedChildCount = Clusters.Count(filter.Accepts);
                // At least one rule is always required. A ThreadCount of 0 or 1 needs 1, and 3
                // needs 3.
                bool hasEnoughChildren = containedChildCount >= Math.Max(1, Tolerances.ThreadCount);
                if (!hasEnoughChildren)
                {
                    // A rejected sheet is flagged through IsChecked and counted, so this predicate
                    // changes sheets as it runs.
                    filter.Candidate.IsChecked = true;
                    Count++;
                }
                return hasEnoughChildren;
            }
        }

        /// <summary>
        /// Tests whether one exclusion rule falls inside the candidate sheet.
        /// </summary>
        private sealed class ClusterMemberFilter
        {
            public SheetInfo Candidate;
            public double Area;
            public double Tolerance;

            internal bool Accepts(ExclusionRule rule)
            {
                // LayerId must equal SheetId. Text must equal LayoutName under ordinal,
                // case-sensitive rules, with nulls replaced by a fallback string.
                if (rule.LayerId != Candidate.SheetId || !string.Equals(rule.Text ?? Resources.LazyStrings.GetString42(), Candidate.LayoutName ?? Resources.LazyStrings.GetString42(), StringComparison.Ordinal)) return false;
                // A first rule, Index 0, whose StyleId equals the candidate's non-null ViewportId
                // is skipped.
                if (rule.Index == 0 && rule.StyleId == Candidate.ViewportId && Candidate.ViewportId != ObjectId.Null) return false;
                // The rule's Anchor must lie inside the candidate's extents.
                if (!EntityGrouper.ContainsPoint(Candidate.Extents, rule.Anchor)) return false;
                double childWidth = rule.Bounds.MaxPoint.X - rule.Bounds.MinPoint.X;
                double childHeight = rule.Bounds.MaxPoint.Y - rule.Bounds.MinPoint.Y;
                // Abs keeps the area positive even if Bounds has reversed corners.
                double childArea = Math.Abs(childWidth * childHeight);
                // A rule covering at least 72 percent of the candidate, with its anchor near the
                // candidate's center, is not counted.
                if (Area > 0 && childArea >= Area * 0.72)
                {
                    double centerX = Math.Abs(rule.Anchor.X - Candidate.Center().X);
                    double centerY = Math.Abs(rule.Anchor.Y - Candidate.Center().Y);
                    // Tolerance holds the shorter side, so the window is 3 percent of it on each
                    // axis. A 200 x 100 candidate allows 3 units.
                    if (centerX <= Tolerance * 0.03d && centerY <= Tolerance * 0.03d) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Rejects sheets in ExcludedEntities.
        /// </summary>
        private sealed class DedupState
        {
            public HashSet<SheetInfo> ExcludedEntities;

            internal bool Accepts(SheetInfo sheet)
            {
                return !ExcludedEntities.Contains(sheet);
            }
        }

        private sealed partial class ColumnSweepIterator : IEnumerable<SheetInfo>, IEnumerable, IEnumerator<SheetInfo>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Enumeration position. Dispose treats -4, -3 and 1 as states holding open enumerators
            /// and leaves -2 when done.
            /// </summary>
            private int state;

            private SheetInfo current;

            /// <summary>
            /// Thread that built the iterator, captured in the constructor.
            /// </summary>
            private int initialThreadId;

            private List<SheetInfo> entities;

            public List<SheetInfo> Entities;

            private SizingOptions options;

            public SizingOptions Options;

            private double tolerance;

            public double Threshold;

            private List<List<SheetInfo>> groups;

            private IOrderedEnumerable<List<SheetInfo>> orderedGroups;

            private IEnumerator<SheetInfo> columnEnumerator;

            private SheetInfo entity;

            private List<SheetInfo> nearestGroup;

            private double bestDistance;

            /// <summary>
            /// A struct enumerator, so Dispose resets it with default rather than null.
            /// </summary>
            private List<List<SheetInfo>>.Enumerator groupEnumerator;

            private List<SheetInfo> group;

            private SheetInfo groupHead;

            private double distance;

            private IEnumerator<List<SheetInfo>> groupSource;

            private List<SheetInfo> group2;

            private IOrderedEnumerable<SheetInfo> orderedEntities;

            private IEnumerator<SheetInfo> entityEnumerator;

            private SheetInfo entityCurrent;

            [DebuggerHidden]
            public ColumnSweepIterator(int initialState)
            {
                // The start state comes from the caller.
                state = initialState;
                initialThreadId = Environment.CurrentManagedThreadId;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // The state is read once so that both branches test the same value.
                int currentState = state;
                if (currentState == -4 || currentState == -3 || currentState == 1)
                {
                    // Putting the inner release in try makes DisposeRowEnumerator in finally run
                    // even if DisposeEntityEnumerator throws.
                    try
                    {
                        // State -3 releases only the row enumerator; -4 and 1 release both.
                        if (currentState == -4 || currentState == 1)
                        {
                            DisposeEntityEnumerator();
                        }
                    }
                    finally
                    {
                        DisposeRowEnumerator();
                    }
                }
                // Clears every cached sheet, group and enumerator so the iterator holds no
                // references after disposal.
                groups = null;
                orderedGroups = null;
                columnEnumerator = null;
                entity = null;
                nearestGroup = null;
                groupEnumerator = default(List<List<SheetInfo>>.Enumerator);
                group = null;
                groupHead = null;
                groupSource = null;
                group2 = null;
                orderedEntities = null;
                entityEnumerator = null;
                entityCurrent = null;
                // -2 marks the iterator as finished.
                state = -2;
            }
        }
    }
}
