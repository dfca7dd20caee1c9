/*
 * Supplies the small predicates, key builders and selectors that EntityGrouper's LINQ queries use
 * to filter, group and rank SheetInfo records, plus a few holder classes that carry state into
 * those delegates. Selectors keeps no fields and exposes one shared instance; its methods test
 * Layout, Rotation, ScaleFactor and flags, join handle values, layout names and rounded sizes with
 * one shared separator string, or pick one item from a group. Each holder class (BlockFilter,
 * ExcludedIds, ProgressReporter, OutlierFilter, NameFilter and the rest) has public fields that
 * the caller must assign before its method is passed as a delegate. BlockFilter and
 * ProgressReporter build a RegionContext or SameHandleMatcher for each item they test, so matching
 * state is never shared between items.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Analysis
{
	internal static partial class EntityGrouper
	{
		/// <summary>
		/// Every method reads only its argument, so one instance can serve any number of queries at
		/// once.
		/// </summary>
		[Serializable]
		private sealed class Selectors
		{
			/// <summary>
			/// Passed around in place of lambdas; because Selectors has no fields, concurrent
			/// queries share no mutable state through it.
			/// </summary>
			public static readonly Selectors Instance = new Selectors();

			internal long CountObjectIds(BlockEntry entry)
			{
				// LongCount walks the whole block on every call and returns a long, so very large
				// blocks cannot overflow the count.
				return entry.Block.Cast<ObjectId>().LongCount();
			}

			/// <summary>
			/// Only top-level occurrences pass: an entity at depth 1 or deeper returns false even
			/// when it is a BlockReference.
			/// </summary>
			internal bool IsBlockReference(BlockOccurrence occurrence)
			{
				if (occurrence.Depth == 0)
				{
					return occurrence.Entity is BlockReference;
				}
				return false;
			}

			internal bool IsBlockKind(SheetInfo sheet)
			{
				return sheet.Layout == EntityKind.Block;
			}

			internal long HandleValue(SheetInfo sheet)
			{
				// Grouping key is the numeric handle of SheetId, so records that share the same
				// SheetId fall into one group.
				return sheet.SheetId.Handle.Value;
			}

			internal bool HasAtLeastTwo(IGrouping<long, SheetInfo> group)
			{
				// Count() enumerates the group; only handles seen at least twice pass.
				return group.Count() >= 2;
			}

			internal long GroupKey(IGrouping<long, SheetInfo> group)
			{
				return group.Key;
			}

			internal List<SheetInfo> GroupItems(IGrouping<long, SheetInfo> group)
			{
				// Copies the group into a new list so callers can index or change it without
				// enumerating the grouping again.
				return group.ToList();
			}

			internal double MinDimension(SheetInfo sheet)
			{
				// Smaller side as measured by EntityGrouper.Width and Height; 420 by 297 gives
				// 297.
				return Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet));
			}

			/// <summary>
			/// Meant to pair with Identity as Where then OrderBy over doubles; zero and negative
			/// values are dropped.
			/// </summary>
			internal bool IsPositive(double value)
			{
				return value > 0.0;
			}

			internal double Identity(double value)
			{
				return value;
			}

			/// <summary>
			/// This and the seven IsBlockKindAfter... methods below have the same Layout == Block
			/// test; each is separate, so changing one leaves the others as they are.
			/// </summary>
			internal bool IsBlockKindAfterDistinct(SheetInfo sheet)
			{
				return sheet.Layout == EntityKind.Block;
			}

			internal bool IsBlockKindAfterBestPerGroup(SheetInfo sheet)
			{
				return sheet.Layout == EntityKind.Block;
			}

			internal bool IsBlockKindAfterOverlapCollapse(SheetInfo sheet)
			{
				return sheet.Layout == EntityKind.Block;
			}

			internal bool IsBlockKindAfterIsolatedPairs(SheetInfo sheet)
			{
				return sheet.Layout == EntityKind.Block;
			}

			internal bool IsBlockKindAfterParallelConsolidation(SheetInfo sheet)
			{
				return sheet.Layout == EntityKind.Block;
			}

			internal bool IsBlockKindAfterWeakDuplicates(SheetInfo sheet)
			{
				return sheet.Layout == EntityKind.Block;
			}

			internal bool IsBlockKindAfterLayerGrouping(SheetInfo sheet)
			{
				return sheet.Layout == EntityKind.Block;
			}

			internal bool IsBlockKindAfterReferenceMerge(SheetInfo sheet)
			{
				return sheet.Layout == EntityKind.Block;
			}

			internal bool IsNamedAndLabeled(SheetInfo sheet)
			{
				// Only Model layouts are checked; Label, a separator and Title are joined and
				// upper-cased with the invariant culture, and a null Label or Title joins as empty
				// text.
				if (sheet.Layout == EntityKind.Model)
				{
					return EntityGrouper.HasExcludedKeyword((sheet.Label + LazyStrings.GetString78() + sheet.Title).ToUpperInvariant());
				}
				return false;
			}

			internal bool IsNamedEntity(SheetInfo sheet)
			{
				// Ordinal, case-insensitive match; a null LayoutName is unequal to any non-null
				// string.
				return string.Equals(sheet.LayoutName, LazyStrings.GetString416(), StringComparison.OrdinalIgnoreCase);
			}

			internal bool IsFlagged(SheetInfo sheet)
			{
				return sheet.IsReady;
			}

			internal string BuildHandleKey(SheetInfo sheet)
			{
				// The same entity in two layouts gives two keys, because LayoutName follows the
				// handle value.
				return sheet.SheetId.Handle.Value + LazyStrings.LookupString959() + sheet.LayoutName;
			}

			internal bool IsLargeEnough(SheetInfo sheet)
			{
				// A zero or negative Rotation or ScaleFactor rejects before any helper runs; after
				// that, IsModelOrPaper or IsPrinted accepts at once, and IsPriority decides only
				// when both are false.
				if (sheet.Rotation > 0.0 && sheet.ScaleFactor > 0.0)
				{
					if (!EntityGrouper.IsModelOrPaper(sheet) && !sheet.IsPrinted)
					{
						return EntityGrouper.IsPriority(sheet);
					}
					return true;
				}
				return false;
			}

			internal bool IsEligibleKind(SheetInfo sheet)
			{
				// Needs a Model layout that IsModelOrPaper rejects, with a strictly positive Area.
				if (sheet.Layout == EntityKind.Model && !EntityGrouper.IsModelOrPaper(sheet))
				{
					return EntityGrouper.Area(sheet) > 0.0;
				}
				return false;
			}

			internal string BuildSizeLabel(SheetInfo sheet)
			{
				// The larger side comes first and the smaller second, so orientation does not
				// matter: 210.04 by 297.06 and 297.06 by 210.04 both give the parts 297.1 and 210.
				// Math.Round rounds midpoints to even, and the double-to-text conversion follows
				// the current culture.
				return EntityGrouper.GetDisplayKey(sheet) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1);
			}

			internal bool HasAtLeastThree(IGrouping<string, SheetInfo> group)
			{
				// Three or more members are needed for a size group to count.
				return group.Count() >= 3;
			}

			internal bool IsModelKind(SheetInfo sheet)
			{
				return sheet.Layout == EntityKind.Model;
			}

			internal bool HasExtent(SheetInfo sheet)
			{
				if (sheet.Rotation > 0.0)
				{
					return sheet.ScaleFactor > 0.0;
				}
				return false;
			}

			internal string BuildSizeKey(SheetInfo sheet)
			{
				// Same formula as BuildSizeLabel, BuildSizeKeyL, BuildSizeKeyM and BuildSizeKeyO;
				// if the key layout changes in one, change it in all of them or the groups will
				// stop lining up.
				return EntityGrouper.GetDisplayKey(sheet) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1);
			}

			internal bool HasAtLeastFive(IGrouping<string, SheetInfo> group)
			{
				// This grouping needs five members, more than the threshold of three used by the
				// neighbouring size groups.
				return group.Count() >= 5;
			}

			internal IEnumerable<SheetInfo> GroupItems(IGrouping<string, SheetInfo> group)
			{
				// Returns the grouping itself rather than a copy, so callers enumerate it lazily.
				return group;
			}

			internal bool IsUnsized(SheetInfo sheet)
			{
				// Both Rotation and ScaleFactor must be zero or negative; one positive value
				// returns false before IsModelOrPaper is asked.
				if (sheet.Rotation <= 0.0 && sheet.ScaleFactor <= 0.0)
				{
					return !EntityGrouper.IsModelOrPaper(sheet);
				}
				return false;
			}

			internal string BuildSizeKeyL(SheetInfo sheet)
			{
				return EntityGrouper.GetDisplayKey(sheet) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1);
			}

			internal bool HasAtLeastThreeB(IGrouping<string, SheetInfo> group)
			{
				return group.Count() >= 3;
			}

			internal bool IsPaperKindWithoutStatus(SheetInfo sheet)
			{
				// Paper layouts only, and only those that IsModelOrPaper rejects.
				if (sheet.Layout == EntityKind.Paper)
				{
					return !EntityGrouper.IsModelOrPaper(sheet);
				}
				return false;
			}

			internal string BuildSizeKeyM(SheetInfo sheet)
			{
				return EntityGrouper.GetDisplayKey(sheet) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1);
			}

			internal bool HasAtLeastThreeC(IGrouping<string, SheetInfo> group)
			{
				return group.Count() >= 3;
			}

			internal bool IsZeroKindWithSize(SheetInfo sheet)
			{
				// Block layout with positive Rotation that IsModelOrPaper accepts; ScaleFactor is
				// not looked at.
				if (sheet.Layout == EntityKind.Block && sheet.Rotation > 0.0)
				{
					return EntityGrouper.IsModelOrPaper(sheet);
				}
				return false;
			}

			internal string BuildDimensionKey(SheetInfo sheet)
			{
				// Rotation and ScaleFactor are rounded to whole numbers, with midpoints going to
				// even (2.5 gives 2, 3.5 gives 4), so close values under one Label share a key.
				return sheet.Label + LazyStrings.LookupString959() + Math.Round(sheet.Rotation) + LazyStrings.LookupString959() + Math.Round(sheet.ScaleFactor);
			}

			internal bool HasAtLeastThreeD(IGrouping<string, SheetInfo> group)
			{
				return group.Count() >= 3;
			}

			internal IEnumerable<SheetInfo> GroupItemsD(IGrouping<string, SheetInfo> group)
			{
				return group;
			}

			internal bool IsSmallAndSized(SheetInfo sheet)
			{
				// Both IsModelOrPaper and IsCandidate must hold; the second runs only when the
				// first is true.
				if (EntityGrouper.IsModelOrPaper(sheet))
				{
					return EntityGrouper.IsCandidate(sheet);
				}
				return false;
			}

			internal bool IsModelKindReference(SheetInfo sheet)
			{
				return sheet.Layout == EntityKind.Model;
			}

			internal string BuildSizeKeyO(SheetInfo sheet)
			{
				return EntityGrouper.GetDisplayKey(sheet) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1);
			}

			internal bool HasAtLeastThreeE(IGrouping<string, SheetInfo> group)
			{
				return group.Count() >= 3;
			}

			internal SheetInfo FirstItem(IGrouping<string, SheetInfo> group)
			{
				// Groups produced by GroupBy are never empty, so First does not throw here; the
				// result is the first record in source order.
				return group.First();
			}

			internal bool IsNotBlank(string text)
			{
				// Null, empty and whitespace-only text are all rejected.
				return !string.IsNullOrWhiteSpace(text);
			}

			internal bool IsMarked(SheetInfo sheet)
			{
				return sheet.IsLandscape;
			}

			internal ObjectId GetObjectId(SheetInfo sheet)
			{
				return sheet.SheetId;
			}

			internal System.Text.RegularExpressions.Regex BuildRegex(string text)
			{
				// Builds a new Regex with default options on every call; an invalid pattern throws
				// ArgumentException.
				return new System.Text.RegularExpressions.Regex(text);
			}

			/// <summary>
			/// The four point accessors are identical, so the Min and Max selectors can be handed
			/// over separately.
			/// </summary>
			internal double PointXForMin(Point3d point)
			{
				return point.X;
			}

			internal double PointYForMin(Point3d point)
			{
				return point.Y;
			}

			internal double PointXForMax(Point3d point)
			{
				return point.X;
			}

			internal double PointYForMax(Point3d point)
			{
				return point.Y;
			}

			internal SheetInfo PickBest(IGrouping<string, SheetInfo> group)
			{
				// Records with HasError come first; among them the larger Area wins, while the
				// rest tie at 0. Next comes higher Sequence, then positive Rotation, then the
				// lowest Layout value. With two flagged records of area 100 and 50, the 100 wins
				// whatever their Sequence. Full ties keep group order because the sort is stable.
				return group.OrderByDescending((SheetInfo x) => x.HasError).ThenByDescending((SheetInfo x) => x.HasError ? EntityGrouper.Area(x) : 0.0).ThenByDescending((SheetInfo x) => x.Sequence)
					.ThenByDescending((SheetInfo x) => x.Rotation > 0.0)
					.ThenBy((SheetInfo x) => (int)x.Layout)
					.First();
			}

			internal bool IsFlaggedL(SheetInfo sheet)
			{
				// This method and the four below it return the same sort keys that PickBest uses,
				// for queries that build the ordering step by step.
				return sheet.HasError;
			}

			internal double AreaIfFlagged(SheetInfo sheet)
			{
				if (!sheet.HasError)
				{
					return 0.0;
				}
				return EntityGrouper.Area(sheet);
			}

			internal double ReadRatio(SheetInfo sheet)
			{
				return sheet.Sequence;
			}

			internal bool IsPositiveHeight(SheetInfo sheet)
			{
				return sheet.Rotation > 0.0;
			}

			internal int KindAsInt(SheetInfo sheet)
			{
				return (int)sheet.Layout;
			}

			internal bool HasHandleNotMarked(SheetInfo sheet)
			{
				// Needs a non-null ViewportId and IsLandscape false.
				if (!sheet.ViewportId.IsNull)
				{
					return !sheet.IsLandscape;
				}
				return false;
			}

			internal string BuildHandlePair(SheetInfo sheet)
			{
				// Adds the viewport handle to the handle and layout key, so one sheet seen through
				// different viewports gives distinct keys.
				return sheet.SheetId.Handle.Value + LazyStrings.LookupString959() + sheet.LayoutName + LazyStrings.LookupString959() + sheet.ViewportId.Handle.Value;
			}

			internal bool IsKindM(SheetInfo sheet)
			{
				return sheet.Layout == EntityKind.Block;
			}

			internal bool IsRelevantName(SheetInfo sheet)
			{
				// A null Label is replaced before upper-casing, so no null reaches Contains or
				// StartsWith.
				string text = (sheet.Label ?? LazyStrings.GetString42()).ToUpperInvariant();
				// The name is relevant as soon as any of these substring or prefix tests matches;
				// Contains compares ordinally, while StartsWith with a string argument uses the
				// current culture.
				if (!text.Contains(LazyStrings.GetString1810()) && !text.Contains(LazyStrings.GetString1811()) && !text.Contains(LazyStrings.GetString1812()) && !text.Contains(LazyStrings.GetString1813()) && !text.StartsWith(LazyStrings.GetString1814()) && !text.StartsWith(LazyStrings.GetString1815()) && !text.Contains(LazyStrings.GetString171()) && !text.Contains(LazyStrings.GetString170()) && !text.Contains(LazyStrings.GetString169()) && !text.Contains(LazyStrings.GetString168()))
				{
					// Last fallback test: a name that fails every test above is still relevant
					// when it contains this one.
					return text.Contains(LazyStrings.GetString167());
				}
				return true;
			}

			internal double MinY(SheetInfo sheet)
			{
				return sheet.Extents.MinPoint.Y;
			}

			internal double MinX(SheetInfo sheet)
			{
				return sheet.Extents.MinPoint.X;
			}

			internal string GroupKeyString(IGrouping<string, SheetInfo> group)
			{
				return group.Key;
			}

			internal int CountItems(IGrouping<string, SheetInfo> group)
			{
				return group.Count();
			}

			internal bool IsFlaggedN(SheetInfo sheet)
			{
				// Needs IsDuplicate and a Block layout.
				if (sheet.IsDuplicate)
				{
					return sheet.Layout == EntityKind.Block;
				}
				return false;
			}

			internal string BuildFullKey(SheetInfo sheet)
			{
				// Label and Title are upper-cased after null replacement, so records whose text
				// differs only in case share a key.
				return sheet.SheetId.Handle.Value + LazyStrings.LookupString959() + sheet.LayoutName + LazyStrings.LookupString959() + (sheet.Label ?? LazyStrings.GetString42()).ToUpperInvariant() + LazyStrings.LookupString959() + (sheet.Title ?? LazyStrings.GetString42()).ToUpperInvariant();
			}

			internal bool HasAtLeastFour(IGrouping<string, SheetInfo> group)
			{
				// This grouping needs four members.
				return group.Count() >= 4;
			}

			internal string GroupKeyStringG(IGrouping<string, SheetInfo> group)
			{
				return group.Key;
			}

			internal Tuple<double, double> ComputeRange(IGrouping<string, SheetInfo> group)
			{
				// Uses the raw Width and Height properties, not EntityGrouper.Width and Height;
				// the smaller sides are sorted ascending before FilterCandidates sees them.
				List<double> sizes = group.Select((SheetInfo x) => Math.Min(x.Width, x.Height)).OrderBy((double value) => value).ToList();
				// Negative products are clamped to 0, so a width of -2 and a height of 3 add an
				// area of 0 rather than -6.
				List<double> areas = group.Select((SheetInfo x) => Math.Max(0.0, x.Width * x.Height)).OrderBy((double value) => value).ToList();
				// Item1 is the result for the sizes list and Item2 the result for the areas list.
				return Tuple.Create(EntityGrouper.FilterCandidates(sizes), EntityGrouper.FilterCandidates(areas));
			}

			internal double MinOfPair(SheetInfo sheet)
			{
				// Matches the selector in ComputeRange's first list; SizeSortKey is its OrderBy
				// key.
				return Math.Min(sheet.Width, sheet.Height);
			}

			internal double SizeSortKey(double value)
			{
				return value;
			}

			internal double MaxProduct(SheetInfo sheet)
			{
				// Matches the clamped product in ComputeRange's second list; AreaSortKey is its
				// OrderBy key.
				return Math.Max(0.0, sheet.Width * sheet.Height);
			}

			internal double AreaSortKey(double value)
			{
				return value;
			}

			internal SheetInfo Self(SheetInfo sheet)
			{
				return sheet;
			}

			internal GridIndex DefaultValue(SheetInfo sheet)
			{
				// Returns the default GridIndex whatever the input is.
				return default(GridIndex);
			}

			internal bool IsBlockKindLayoutOrSheetEntry(SheetInfo sheet)
			{
				if (sheet.Layout == EntityKind.Block)
				{
					// Block records pass at once when IsLayoutText matches the joined, upper-cased
					// Label and Title; otherwise IsValidSheetEntry decides.
					if (!EntityGrouper.IsLayoutText((sheet.Label + LazyStrings.GetString78() + sheet.Title).ToUpperInvariant()))
					{
						return EntityGrouper.IsValidSheetEntry(sheet);
					}
					return true;
				}
				return false;
			}

			internal bool IsFlaggedZ(SheetInfo sheet)
			{
				return sheet.HasError;
			}

			internal double ReadRatioZ(SheetInfo sheet)
			{
				return sheet.Sequence;
			}

			internal bool HasPositiveHeight(SheetInfo sheet)
			{
				return sheet.Rotation > 0.0;
			}

			internal bool HasPositiveHeightA(SheetInfo sheet)
			{
				return sheet.Rotation > 0.0;
			}

			internal double ReadRatioB(SheetInfo sheet)
			{
				return sheet.Sequence;
			}

			internal bool IsKindO(SheetInfo sheet)
			{
				return sheet.Layout == EntityKind.Block;
			}

			internal string FormatSummary(SheetInfo sheet)
			{
				// Area is divided by 1,000,000 and rounded to even, so 2,500,000 shows as 2 and
				// 3,500,000 as 4; the last argument shows whether Rotation is positive.
				return string.Format(LazyStrings.GetString3058(), sheet.Layout, Math.Round(EntityGrouper.Area(sheet) / 1000000.0), sheet.Rotation > 0.0);
			}

			internal string NormalizeName(SheetInfo sheet)
			{
				// The pattern's matches are removed from Status and StatusText on their own before
				// they are joined; Trim works only on the ends of the joined text, then everything
				// is upper-cased.
				return (System.Text.RegularExpressions.Regex.Replace(sheet.Status ?? LazyStrings.GetString42(), LazyStrings.GetString2414(), LazyStrings.GetString42()) + LazyStrings.LookupString959() + System.Text.RegularExpressions.Regex.Replace(sheet.StatusText ?? LazyStrings.GetString42(), LazyStrings.GetString2414(), LazyStrings.GetString42())).Trim().ToUpperInvariant();
			}

			internal bool IsNotSeparator(string text)
			{
				// Drops only entries that equal the separator exactly.
				return text != LazyStrings.LookupString959();
			}

			internal double StartX(SheetInfo sheet)
			{
				// Center() is called again on each access; StartX and StartXB, and StartY and
				// StartYB, return the same values.
				return sheet.Center().X;
			}

			internal double StartXB(SheetInfo sheet)
			{
				return sheet.Center().X;
			}

			internal double StartY(SheetInfo sheet)
			{
				return sheet.Center().Y;
			}

			internal double StartYB(SheetInfo sheet)
			{
				return sheet.Center().Y;
			}

			internal string BuildHandleLabel(SheetInfo sheet)
			{
				return sheet.SheetId.Handle.Value + LazyStrings.LookupString959() + sheet.LayoutName;
			}

			internal bool IsKindPositive(SheetInfo sheet)
			{
				// Model layout with positive Rotation; IsKindPositiveB below is identical.
				if (sheet.Layout == EntityKind.Model)
				{
					return sheet.Rotation > 0.0;
				}
				return false;
			}

			internal bool IsKindPositiveB(SheetInfo sheet)
			{
				if (sheet.Layout == EntityKind.Model)
				{
					return sheet.Rotation > 0.0;
				}
				return false;
			}

			internal bool IsLargeKind(SheetInfo sheet)
			{
				// Non-Block layout, IsSelected, positive Rotation and ScaleFactor, and positive
				// Width; the checks stop at the first failure, and Height is tested last.
				if (sheet.Layout != EntityKind.Block && sheet.IsSelected && sheet.Rotation > 0.0 && sheet.ScaleFactor > 0.0 && EntityGrouper.Width(sheet) > 0.0)
				{
					return EntityGrouper.Height(sheet) > 0.0;
				}
				return false;
			}

			internal bool IsSmallKind(SheetInfo sheet)
			{
				// Block records that are not printed and not flagged, with positive Width and
				// Height.
				if (sheet.Layout == EntityKind.Block && !sheet.IsPrinted && !sheet.HasError && EntityGrouper.Width(sheet) > 0.0)
				{
					return EntityGrouper.Height(sheet) > 0.0;
				}
				return false;
			}

			internal string BuildLabel(SheetInfo sheet)
			{
				// Unlike the plain size keys, Label comes first, so records with different labels
				// never share a group.
				return sheet.Label + LazyStrings.LookupString959() + EntityGrouper.GetDisplayKey(sheet) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1);
			}

			internal bool HasAtLeastThreeF(IGrouping<string, SheetInfo> group)
			{
				return group.Count() >= 3;
			}

			internal IEnumerable<SheetInfo> GroupItemsI(IGrouping<string, SheetInfo> group)
			{
				return group;
			}

			internal bool IsSizedKey(SheetInfo sheet)
			{
				// Block layout with positive Rotation and ScaleFactor whose joined text
				// IsLayoutText accepts.
				if (sheet.Layout == EntityKind.Block && sheet.Rotation > 0.0 && sheet.ScaleFactor > 0.0)
				{
					return EntityGrouper.IsLayoutText((sheet.Label + LazyStrings.GetString78() + sheet.Title).ToUpperInvariant());
				}
				return false;
			}

			internal bool IsSizedKindB(SheetInfo sheet)
			{
				// Same as IsSizedKey but for Model records, which must also be IsSelected.
				if (sheet.Layout == EntityKind.Model && sheet.IsSelected && sheet.Rotation > 0.0 && sheet.ScaleFactor > 0.0)
				{
					return EntityGrouper.IsLayoutText((sheet.Label + LazyStrings.GetString78() + sheet.Title).ToUpperInvariant());
				}
				return false;
			}

			internal string BuildBoundsKey(SheetInfo sheet)
			{
				// Corners are rounded to two decimals, so extents that differ by less than about
				// 0.005 can share a key; it joins seven parts with the separator.
				return sheet.SheetId.Handle.Value + LazyStrings.LookupString959() + sheet.LayoutName + LazyStrings.LookupString959() + sheet.ViewportId.Handle.Value + LazyStrings.LookupString959() + Math.Round(sheet.Extents.MinPoint.X, 2) + LazyStrings.LookupString959() + Math.Round(sheet.Extents.MinPoint.Y, 2) + LazyStrings.LookupString959() + Math.Round(sheet.Extents.MaxPoint.X, 2) + LazyStrings.LookupString959() + Math.Round(sheet.Extents.MaxPoint.Y, 2);
			}

			internal SheetInfo PickFirstDescending(IGrouping<string, SheetInfo> group)
			{
				// Highest Sequence wins, then the largest Area; HasError and Layout are not
				// considered here.
				return group.OrderByDescending((SheetInfo x) => x.Sequence).ThenByDescending((SheetInfo x) => EntityGrouper.Area(x)).First();
			}

			internal double ReadRatioJ(SheetInfo sheet)
			{
				return sheet.Sequence;
			}

			internal double ReadAreaK(SheetInfo sheet)
			{
				return EntityGrouper.Area(sheet);
			}

			internal string BuildLabelK(SheetInfo sheet)
			{
				return sheet.Label + LazyStrings.LookupString959() + EntityGrouper.GetDisplayKey(sheet) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1);
			}

			internal bool HasAtLeastThreeJ(IGrouping<string, SheetInfo> group)
			{
				return group.Count() >= 3;
			}

			internal IEnumerable<SheetInfo> GroupItemsJ(IGrouping<string, SheetInfo> group)
			{
				return group;
			}

			internal string BuildLabelL(SheetInfo sheet)
			{
				return sheet.Label + LazyStrings.LookupString959() + EntityGrouper.GetDisplayKey(sheet) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet)), 1);
			}

			internal double MinYB(SheetInfo sheet)
			{
				return sheet.Extents.MinPoint.Y;
			}

			internal double MinXB(SheetInfo sheet)
			{
				return sheet.Extents.MinPoint.X;
			}

			internal string BuildHandleName(SheetInfo sheet)
			{
				return sheet.SheetId.Handle.Value + LazyStrings.LookupString959() + sheet.LayoutName;
			}

			internal bool IsKindWithBounds(SheetInfo sheet)
			{
				// Block records that IsCandidate2 accepts.
				if (sheet.Layout == EntityKind.Block)
				{
					return EntityGrouper.IsCandidate2(sheet);
				}
				return false;
			}

			internal bool HasPositiveArea(SheetInfo sheet)
			{
				return EntityGrouper.Area(sheet) > 0.0;
			}

			internal CompositeKey<int, string> BuildGroupKey(SheetInfo sheet)
			{
				// A null LayoutName becomes the replacement string, so null layouts group with
				// records that have that name.
				return new CompositeKey<int, string>(EntityGrouper.GetTypeRank(sheet), sheet.LayoutName ?? LazyStrings.GetString42());
			}

			internal int GroupOrder(IGrouping<CompositeKey<int, string>, SheetInfo> group)
			{
				// Order and Space return the two parts of the composite key, for sorting by rank
				// and then by space.
				return group.Key.Order;
			}

			internal string GroupKey(IGrouping<CompositeKey<int, string>, SheetInfo> group)
			{
				return group.Key.Space;
			}

			internal double MaxY(SheetInfo sheet)
			{
				return sheet.Extents.MaxPoint.Y;
			}

			internal double MinXC(SheetInfo sheet)
			{
				return sheet.Extents.MinPoint.X;
			}

			internal double MinOfMinY(List<SheetInfo> sheets)
			{
				// Enumerable.Min throws InvalidOperationException on an empty list, so callers
				// must pass at least one record; the same holds for MaxOfMaxY, MaxOfMaxX and
				// MinOfMinX.
				return sheets.Min((SheetInfo x) => x.Extents.MinPoint.Y);
			}

			internal double MinYC(SheetInfo sheet)
			{
				return sheet.Extents.MinPoint.Y;
			}

			internal double MaxOfMaxY(List<SheetInfo> sheets)
			{
				return sheets.Max((SheetInfo x) => x.Extents.MaxPoint.Y);
			}

			internal double MaxYB(SheetInfo sheet)
			{
				return sheet.Extents.MaxPoint.Y;
			}

			internal double MaxX(SheetInfo sheet)
			{
				return sheet.Extents.MaxPoint.X;
			}

			internal double MinXD(SheetInfo sheet)
			{
				return sheet.Extents.MinPoint.X;
			}

			internal double MinXE(SheetInfo sheet)
			{
				return sheet.Extents.MinPoint.X;
			}

			internal double MaxYC(SheetInfo sheet)
			{
				return sheet.Extents.MaxPoint.Y;
			}

			internal double MaxOfMaxX(List<SheetInfo> sheets)
			{
				return sheets.Max((SheetInfo x) => x.Extents.MaxPoint.X);
			}

			internal double MaxXB(SheetInfo sheet)
			{
				return sheet.Extents.MaxPoint.X;
			}

			internal double MinOfMinX(List<SheetInfo> sheets)
			{
				return sheets.Min((SheetInfo x) => x.Extents.MinPoint.X);
			}

			internal double MinXF(SheetInfo sheet)
			{
				return sheet.Extents.MinPoint.X;
			}

			internal double MinYD(SheetInfo sheet)
			{
				return sheet.Extents.MinPoint.Y;
			}

			internal double MaxYD(SheetInfo sheet)
			{
				return sheet.Extents.MaxPoint.Y;
			}
		}

		/// <summary>
		/// Regions must be assigned before Overlaps is used; an empty list makes Overlaps return
		/// false.
		/// </summary>
		private sealed class BlockFilter
		{
			public List<BlockRef> Regions;

			internal bool Overlaps(SheetInfo sheet)
			{
				// A fresh context for each record keeps Any's delegate bound to this record only.
				RegionContext context = new RegionContext();
				context.Entity = sheet;
				return Regions.Any(context.ContainsCenter);
			}
		}

		private sealed class RegionContext
		{
			public SheetInfo Entity;

			internal bool ContainsCenter(BlockRef region)
			{
				// A region with a non-null BlockId matches only records with that SheetId; a
				// region with a null BlockId applies to every record.
				if (!region.BlockId.IsNull && Entity.SheetId != region.BlockId)
				{
					return false;
				}
				Extents3d bounds = region.Bounds;
				double centerX = (Entity.Extents.MinPoint.X + Entity.Extents.MaxPoint.X) * 0.5;
				double centerY = (Entity.Extents.MinPoint.Y + Entity.Extents.MaxPoint.Y) * 0.5;
				// Inclusive bounds test on the record's centre: extents (0,0)-(10,4) give centre
				// (5,2), which lies inside a region from (0,0) to (6,6).
				bool inside = centerX >= bounds.MinPoint.X && centerX <= bounds.MaxPoint.X && centerY >= bounds.MinPoint.Y && centerY <= bounds.MaxPoint.Y;
				// The non-short-circuit | always runs IsWithin, and either containment of the
				// whole extents or a centre inside the region is enough.
				return EntityGrouper.IsWithin(bounds, Entity.Extents, 0.0) | inside;
			}
		}

		private sealed class ExcludedIds
		{
			public HashSet<ObjectId> Ids;

			internal bool IsExcluded(SheetInfo sheet)
			{
				// Landscape records and records whose LayoutName equals the string pass at once;
				// this is an exact, case-sensitive comparison, unlike the case-insensitive one in
				// IsNamedEntity.
				if (!sheet.IsLandscape && !(sheet.LayoutName == LazyStrings.GetString416()))
				{
					// Other records pass only when their SheetId is not in Ids.
					return !Ids.Contains(sheet.SheetId);
				}
				return true;
			}
		}

		private sealed class AreaCalculator
		{
			/// <summary>
			/// Transaction and Settings must be set before ComputeArea is used as a delegate.
			/// </summary>
			public Transaction Transaction;

			public SizingOptions Settings;

			internal double ComputeArea(Entity entity)
			{
				return EntityGrouper.MeasureEntityArea(Transaction, entity, Settings);
			}
		}

		private sealed class ProgressReporter
		{
			public SizingOptions Context;

			public List<SheetInfo> Blocked;

			internal void ReportProgress(int count)
			{
				// Maps count onto progress 17 to 27, with count capped at 320000: a count of
				// 160000 gives 17 + 1,600,000 / 320,000 = 22, and anything from 320000 upward
				// gives 27.
				EntityGrouper.ReportProgress(Context, 17 + (int)(Math.Min(count, 320000) * 10L / 320000L), LazyStrings.GetString3059(), count, 320000L);
			}

			internal bool IsEligible(SheetInfo sheet)
			{
				if (!sheet.IsExcluded && !sheet.IsHidden)
				{
					// Excluded and hidden records fail first; the rest pass when they are
					// landscape or their Sequence reaches Context.TextHeightLimit.
					return sheet.IsLandscape || sheet.Sequence >= Context.TextHeightLimit;
				}
				return false;
			}

			internal bool IsVisible(SheetInfo sheet)
			{
				// Landscape or flagged records pass without the threshold check.
				if (!sheet.IsLandscape && !sheet.HasError)
				{
					return sheet.Sequence >= Context.TextHeightLimit;
				}
				return true;
			}

			internal bool IsUnblocked(SheetInfo sheet)
			{
				SameHandleMatcher matcher = new SameHandleMatcher();
				matcher.Target = sheet;
				// Linear scan of Blocked for each record, matching by SheetId.
				return !Blocked.Any(matcher.IsSameEntity);
			}
		}

		private sealed class AreaSampler
		{
			public Transaction Transaction;

			public ProgressReporter Reporter;

			public Func<Tuple<ObjectId, Entity>, double> Selector;

			internal double ComputeSampleArea(Tuple<ObjectId, Entity> sample)
			{
				// Reads Context through Reporter, so Reporter must be set as well as Transaction.
				return EntityGrouper.MeasureEntityArea(Transaction, sample.Item2, Reporter.Context);
			}
		}

		private sealed class OutlierFilter
		{
			public Dictionary<long, List<SheetInfo>> EntitiesByHandle;

			internal bool IsNotOutlier(SheetInfo sheet)
			{
				// Records are kept unless they are unflagged, excluded, have a handle group and
				// fail the size test below.
				if (sheet.HasError)
				{
					return true;
				}
				if (!sheet.IsExcluded)
				{
					return true;
				}
				if (!EntitiesByHandle.TryGetValue(sheet.SheetId.Handle.Value, out var handleGroup))
				{
					return true;
				}
				// The smaller side of each record in the handle group, with zero and negative
				// sizes dropped; the record being tested may be part of this list.
				List<double> sizes = (from item in handleGroup
					select Math.Min(EntityGrouper.Width(item), EntityGrouper.Height(item)) into width
					where width > 0.0
					orderby width
					select width).ToList();
				// With fewer than two usable sizes there is no median to compare against, so the
				// record is kept.
				if (sizes.Count < 2)
				{
					return true;
				}
				// Odd count takes the middle value; even count averages the two middle values, so
				// 100, 200, 300 and 400 give 250.
				double median = ((sizes.Count % 2 == 1) ? sizes[sizes.Count / 2] : ((sizes[sizes.Count / 2 - 1] + sizes[sizes.Count / 2]) * 0.5));
				double smallerSide = Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet));
				// Kept only when at least 1.5 times the median: with a median of 250 the threshold
				// is 375, so a side of 380 is kept and 300 is dropped.
				return smallerSide >= median * 1.5;
			}
		}

		private sealed class SameHandleMatcher
		{
			public SheetInfo Target;

			internal bool IsSameEntity(SheetInfo sheet)
			{
				// Compares ObjectIds by value; Target must be set first.
				return sheet.SheetId == Target.SheetId;
			}
		}

		private sealed class NameFilter
		{
			public HashSet<string> ExcludedNames;

			public HashSet<string> ExcludedLayers;

			internal bool PassesNameFilter(SheetInfo sheet)
			{
				// Title and Comment are checked against ExcludedNames, and Notes and Label against
				// ExcludedLayers; null values are replaced before lookup, and matching uses
				// whatever comparer each set was built with.
				if (ExcludedNames.Contains(sheet.Title ?? LazyStrings.GetString42()) || ExcludedNames.Contains(sheet.Comment ?? LazyStrings.GetString42()) || ExcludedLayers.Contains(sheet.Notes ?? LazyStrings.GetString42()))
				{
					return true;
				}
				return ExcludedLayers.Contains(sheet.Label ?? LazyStrings.GetString42());
			}
		}

		private sealed partial class EntityCache
		{
			/// <summary>
			/// Membership uses SheetInfo's equality, which is reference equality unless SheetInfo
			/// overrides it.
			/// </summary>
			public HashSet<SheetInfo> ExcludedEntities;
		}
	}
}
