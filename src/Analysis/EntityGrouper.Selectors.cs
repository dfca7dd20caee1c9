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
		[Serializable]
		private sealed class Selectors
		{
			public static readonly Selectors Instance = new Selectors();

			internal long CountObjectIds(BlockEntry au)
			{
				// Counting enumerates every ObjectId in the block, so its cost grows with the
				// block's size.
				return au.Block.Cast<ObjectId>().LongCount();
			}

			internal bool IsBlockReference(BlockOccurrence au)
			{
				// Only top-level occurrences count; a BlockReference found at a nested depth is
				// rejected.
				if (au.Depth == 0)
				{
					return au.Entity is BlockReference;
				}
				return false;
			}

			internal bool IsBlockKind(SheetInfo au)
			{
				return au.Layout == EntityKind.Block;
			}

			internal long HandleValue(SheetInfo au)
			{
				return au.SheetId.Handle.Value;
			}

			internal bool HasAtLeastTwo(IGrouping<long, SheetInfo> au)
			{
				// Only handles that appear at least twice form a group here.
				return au.Count() >= 2;
			}

			internal long GroupKey(IGrouping<long, SheetInfo> au)
			{
				return au.Key;
			}

			internal List<SheetInfo> GroupItems(IGrouping<long, SheetInfo> au)
			{
				return au.ToList();
			}

			internal double MinDimension(SheetInfo au)
			{
				return Math.Min(EntityGrouper.Width(au), EntityGrouper.Height(au));
			}

			internal bool IsPositive(double au)
			{
				return au > 0.0;
			}

			internal double Identity(double au)
			{
				return au;
			}

			internal bool IsBlockKindAfterDistinct(SheetInfo au)
			{
				return au.Layout == EntityKind.Block;
			}

			internal bool IsBlockKindAfterBestPerGroup(SheetInfo au)
			{
				return au.Layout == EntityKind.Block;
			}

			internal bool IsBlockKindAfterOverlapCollapse(SheetInfo au)
			{
				return au.Layout == EntityKind.Block;
			}

			internal bool IsBlockKindAfterIsolatedPairs(SheetInfo au)
			{
				return au.Layout == EntityKind.Block;
			}

			internal bool IsBlockKindAfterParallelConsolidation(SheetInfo au)
			{
				return au.Layout == EntityKind.Block;
			}

			internal bool IsBlockKindAfterWeakDuplicates(SheetInfo au)
			{
				return au.Layout == EntityKind.Block;
			}

			internal bool IsBlockKindAfterLayerGrouping(SheetInfo au)
			{
				return au.Layout == EntityKind.Block;
			}

			internal bool IsBlockKindAfterReferenceMerge(SheetInfo au)
			{
				return au.Layout == EntityKind.Block;
			}

			internal bool IsNamedAndLabeled(SheetInfo au)
			{
				if (au.Layout == EntityKind.Model)
				{
					return EntityGrouper.HasExcludedKeyword((au.Label + LazyStrings.GetString78() + au.Title).ToUpperInvariant());
				}
				return false;
			}

			internal bool IsNamedEntity(SheetInfo au)
			{
				return string.Equals(au.LayoutName, LazyStrings.GetString416(), StringComparison.OrdinalIgnoreCase);
			}

			internal bool IsFlagged(SheetInfo au)
			{
				return au.IsReady;
			}

			internal string BuildHandleKey(SheetInfo au)
			{
				return au.SheetId.Handle.Value + LazyStrings.LookupString959() + au.LayoutName;
			}

			internal bool IsLargeEnough(SheetInfo au)
			{
				// Rotation and ScaleFactor must both be above zero; such an entry then passes when
				// it is model or paper, or printed, and otherwise only when IsPriority holds.
				if (au.Rotation > 0.0 && au.ScaleFactor > 0.0)
				{
					if (!EntityGrouper.IsModelOrPaper(au) && !au.IsPrinted)
					{
						return EntityGrouper.IsPriority(au);
					}
					return true;
				}
				return false;
			}

			internal bool IsEligibleKind(SheetInfo au)
			{
				if (au.Layout == EntityKind.Model && !EntityGrouper.IsModelOrPaper(au))
				{
					return EntityGrouper.Area(au) > 0.0;
				}
				return false;
			}

			internal string BuildSizeLabel(SheetInfo au)
			{
				// Key joins the display key with the longer and the shorter side, each rounded to
				// one decimal, so 297.04 by 420.0 and 420.0 by 297.04 both give the same key
				// ending 420 and 297.
				return EntityGrouper.GetDisplayKey(au) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1);
			}

			internal bool HasAtLeastThree(IGrouping<string, SheetInfo> au)
			{
				return au.Count() >= 3;
			}

			internal bool IsModelKind(SheetInfo au)
			{
				return au.Layout == EntityKind.Model;
			}

			internal bool HasExtent(SheetInfo au)
			{
				if (au.Rotation > 0.0)
				{
					return au.ScaleFactor > 0.0;
				}
				return false;
			}

			internal string BuildSizeKey(SheetInfo au)
			{
				return EntityGrouper.GetDisplayKey(au) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1);
			}

			internal bool HasAtLeastFive(IGrouping<string, SheetInfo> au)
			{
				// Groups of five or more entries pass this test.
				return au.Count() >= 5;
			}

			internal IEnumerable<SheetInfo> GroupItems(IGrouping<string, SheetInfo> au)
			{
				return au;
			}

			internal bool IsUnsized(SheetInfo au)
			{
				// Both Rotation and ScaleFactor must be zero or below; a single positive value
				// already makes the entry sized.
				if (au.Rotation <= 0.0 && au.ScaleFactor <= 0.0)
				{
					return !EntityGrouper.IsModelOrPaper(au);
				}
				return false;
			}

			internal string BuildSizeKeyL(SheetInfo au)
			{
				return EntityGrouper.GetDisplayKey(au) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1);
			}

			internal bool HasAtLeastThreeB(IGrouping<string, SheetInfo> au)
			{
				return au.Count() >= 3;
			}

			internal bool IsPaperKindWithoutStatus(SheetInfo au)
			{
				if (au.Layout == EntityKind.Paper)
				{
					return !EntityGrouper.IsModelOrPaper(au);
				}
				return false;
			}

			internal string BuildSizeKeyM(SheetInfo au)
			{
				return EntityGrouper.GetDisplayKey(au) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1);
			}

			internal bool HasAtLeastThreeC(IGrouping<string, SheetInfo> au)
			{
				return au.Count() >= 3;
			}

			internal bool IsZeroKindWithSize(SheetInfo au)
			{
				if (au.Layout == EntityKind.Block && au.Rotation > 0.0)
				{
					return EntityGrouper.IsModelOrPaper(au);
				}
				return false;
			}

			internal string BuildDimensionKey(SheetInfo au)
			{
				// Rotation and ScaleFactor are rounded to whole numbers here, so 12.4 and 11.6
				// both land in the bucket 12.
				return au.Label + LazyStrings.LookupString959() + Math.Round(au.Rotation) + LazyStrings.LookupString959() + Math.Round(au.ScaleFactor);
			}

			internal bool HasAtLeastThreeD(IGrouping<string, SheetInfo> au)
			{
				return au.Count() >= 3;
			}

			internal IEnumerable<SheetInfo> GroupItemsD(IGrouping<string, SheetInfo> au)
			{
				return au;
			}

			internal bool IsSmallAndSized(SheetInfo au)
			{
				if (EntityGrouper.IsModelOrPaper(au))
				{
					return EntityGrouper.IsCandidate(au);
				}
				return false;
			}

			internal bool IsModelKindReference(SheetInfo au)
			{
				return au.Layout == EntityKind.Model;
			}

			internal string BuildSizeKeyO(SheetInfo au)
			{
				return EntityGrouper.GetDisplayKey(au) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1);
			}

			internal bool HasAtLeastThreeE(IGrouping<string, SheetInfo> au)
			{
				return au.Count() >= 3;
			}

			internal SheetInfo FirstItem(IGrouping<string, SheetInfo> au)
			{
				return au.First();
			}

			internal bool IsNotBlank(string au)
			{
				return !string.IsNullOrWhiteSpace(au);
			}

			internal bool IsMarked(SheetInfo au)
			{
				return au.IsLandscape;
			}

			internal ObjectId GetObjectId(SheetInfo au)
			{
				return au.SheetId;
			}

			internal System.Text.RegularExpressions.Regex BuildRegex(string au)
			{
				return new System.Text.RegularExpressions.Regex(au);
			}

			internal double PointXForMin(Point3d au)
			{
				return au.X;
			}

			internal double PointYForMin(Point3d au)
			{
				return au.Y;
			}

			internal double PointXForMax(Point3d au)
			{
				return au.X;
			}

			internal double PointYForMax(Point3d au)
			{
				return au.Y;
			}

			internal SheetInfo PickBest(IGrouping<string, SheetInfo> au)
			{
				// Ordering picks entries with HasError first, then among those the larger area
				// (area counts as 0 for the rest), then higher Sequence, then positive Rotation,
				// then the lowest Layout value; First throws on an empty group, which grouping
				// never yields.
				return au.OrderByDescending((SheetInfo x) => x.HasError).ThenByDescending((SheetInfo x) => x.HasError ? EntityGrouper.Area(x) : 0.0).ThenByDescending((SheetInfo x) => x.Sequence)
					.ThenByDescending((SheetInfo x) => x.Rotation > 0.0)
					.ThenBy((SheetInfo x) => (int)x.Layout)
					.First();
			}

			internal bool IsFlaggedL(SheetInfo au)
			{
				return au.HasError;
			}

			internal double AreaIfFlagged(SheetInfo au)
			{
				if (!au.HasError)
				{
					return 0.0;
				}
				return EntityGrouper.Area(au);
			}

			internal double ReadRatio(SheetInfo au)
			{
				return au.Sequence;
			}

			internal bool IsPositiveHeight(SheetInfo au)
			{
				return au.Rotation > 0.0;
			}

			internal int KindAsInt(SheetInfo au)
			{
				return (int)au.Layout;
			}

			internal bool HasHandleNotMarked(SheetInfo au)
			{
				if (!au.ViewportId.IsNull)
				{
					return !au.IsLandscape;
				}
				return false;
			}

			internal string BuildHandlePair(SheetInfo au)
			{
				return au.SheetId.Handle.Value + LazyStrings.LookupString959() + au.LayoutName + LazyStrings.LookupString959() + au.ViewportId.Handle.Value;
			}

			internal bool IsKindM(SheetInfo au)
			{
				return au.Layout == EntityKind.Block;
			}

			internal bool IsRelevantName(SheetInfo au)
			{
				// A null Label becomes the fixed fallback string before upper-casing, so the
				// keyword tests never see null.
				string text = (au.Label ?? LazyStrings.GetString42()).ToUpperInvariant();
				// Any one of these substrings or prefixes makes the name relevant; the last
				// Contains is checked only when all the others fail.
				if (!text.Contains(LazyStrings.GetString1810()) && !text.Contains(LazyStrings.GetString1811()) && !text.Contains(LazyStrings.GetString1812()) && !text.Contains(LazyStrings.GetString1813()) && !text.StartsWith(LazyStrings.GetString1814()) && !text.StartsWith(LazyStrings.GetString1815()) && !text.Contains(LazyStrings.GetString171()) && !text.Contains(LazyStrings.GetString170()) && !text.Contains(LazyStrings.GetString169()) && !text.Contains(LazyStrings.GetString168()))
				{
					return text.Contains(LazyStrings.GetString167());
				}
				return true;
			}

			internal double MinY(SheetInfo au)
			{
				return au.Extents.MinPoint.Y;
			}

			internal double MinX(SheetInfo au)
			{
				return au.Extents.MinPoint.X;
			}

			internal string GroupKeyString(IGrouping<string, SheetInfo> au)
			{
				return au.Key;
			}

			internal int CountItems(IGrouping<string, SheetInfo> au)
			{
				return au.Count();
			}

			internal bool IsFlaggedN(SheetInfo au)
			{
				if (au.IsDuplicate)
				{
					return au.Layout == EntityKind.Block;
				}
				return false;
			}

			internal string BuildFullKey(SheetInfo au)
			{
				return au.SheetId.Handle.Value + LazyStrings.LookupString959() + au.LayoutName + LazyStrings.LookupString959() + (au.Label ?? LazyStrings.GetString42()).ToUpperInvariant() + LazyStrings.LookupString959() + (au.Title ?? LazyStrings.GetString42()).ToUpperInvariant();
			}

			internal bool HasAtLeastFour(IGrouping<string, SheetInfo> au)
			{
				// Groups of four or more entries pass this test.
				return au.Count() >= 4;
			}

			internal string GroupKeyStringG(IGrouping<string, SheetInfo> au)
			{
				return au.Key;
			}

			/// <summary>
			/// Returns a pair of values taken from this group: first from the sorted smaller sides,
			/// then from the sorted areas.
			/// </summary>
			internal Tuple<double, double> ComputeRange(IGrouping<string, SheetInfo> au)
			{
				// Both lists are sorted ascending before FilterCandidates sees them; areas are
				// clamped at 0 so a negative width times height cannot enter the list.
				List<double> sizes = au.Select((SheetInfo x) => Math.Min(x.Width, x.Height)).OrderBy((double value) => value).ToList();
				List<double> areas = au.Select((SheetInfo x) => Math.Max(0.0, x.Width * x.Height)).OrderBy((double value) => value).ToList();
				return Tuple.Create(EntityGrouper.FilterCandidates(sizes), EntityGrouper.FilterCandidates(areas));
			}

			internal double MinOfPair(SheetInfo au)
			{
				return Math.Min(au.Width, au.Height);
			}

			internal double SizeSortKey(double au)
			{
				return au;
			}

			internal double MaxProduct(SheetInfo au)
			{
				return Math.Max(0.0, au.Width * au.Height);
			}

			internal double AreaSortKey(double au)
			{
				return au;
			}

			internal SheetInfo Self(SheetInfo au)
			{
				return au;
			}

			internal GridIndex DefaultValue(SheetInfo au)
			{
				return default(GridIndex);
			}

			internal bool IsBlockKindLayoutOrSheetEntry(SheetInfo au)
			{
				if (au.Layout == EntityKind.Block)
				{
					if (!EntityGrouper.IsLayoutText((au.Label + LazyStrings.GetString78() + au.Title).ToUpperInvariant()))
					{
						return EntityGrouper.IsValidSheetEntry(au);
					}
					return true;
				}
				return false;
			}

			internal bool IsFlaggedZ(SheetInfo au)
			{
				return au.HasError;
			}

			internal double ReadRatioZ(SheetInfo au)
			{
				return au.Sequence;
			}

			internal bool HasPositiveHeight(SheetInfo au)
			{
				return au.Rotation > 0.0;
			}

			internal bool HasPositiveHeightA(SheetInfo au)
			{
				return au.Rotation > 0.0;
			}

			internal double ReadRatioB(SheetInfo au)
			{
				return au.Sequence;
			}

			internal bool IsKindO(SheetInfo au)
			{
				return au.Layout == EntityKind.Block;
			}

			internal string FormatSummary(SheetInfo au)
			{
				// Area is divided by one million and rounded to a whole number before formatting.
				return string.Format(LazyStrings.GetString3058(), au.Layout, Math.Round(EntityGrouper.Area(au) / 1000000.0), au.Rotation > 0.0);
			}

			internal string NormalizeName(SheetInfo au)
			{
				// Each of Status and StatusText is stripped by the same pattern and null is read
				// as the fallback string; the joined result is trimmed and upper-cased so case and
				// outer spaces do not split names.
				return (System.Text.RegularExpressions.Regex.Replace(au.Status ?? LazyStrings.GetString42(), LazyStrings.GetString2414(), LazyStrings.GetString42()) + LazyStrings.LookupString959() + System.Text.RegularExpressions.Regex.Replace(au.StatusText ?? LazyStrings.GetString42(), LazyStrings.GetString2414(), LazyStrings.GetString42())).Trim().ToUpperInvariant();
			}

			internal bool IsNotSeparator(string au)
			{
				return au != LazyStrings.LookupString959();
			}

			internal double StartX(SheetInfo au)
			{
				return au.Center().X;
			}

			internal double StartXB(SheetInfo au)
			{
				return au.Center().X;
			}

			internal double StartY(SheetInfo au)
			{
				return au.Center().Y;
			}

			internal double StartYB(SheetInfo au)
			{
				return au.Center().Y;
			}

			internal string BuildHandleLabel(SheetInfo au)
			{
				return au.SheetId.Handle.Value + LazyStrings.LookupString959() + au.LayoutName;
			}

			internal bool IsKindPositive(SheetInfo au)
			{
				if (au.Layout == EntityKind.Model)
				{
					return au.Rotation > 0.0;
				}
				return false;
			}

			internal bool IsKindPositiveB(SheetInfo au)
			{
				if (au.Layout == EntityKind.Model)
				{
					return au.Rotation > 0.0;
				}
				return false;
			}

			internal bool IsLargeKind(SheetInfo au)
			{
				// Requires a non-Block layout, selection, positive Rotation and ScaleFactor, and a
				// positive width and height.
				if (au.Layout != EntityKind.Block && au.IsSelected && au.Rotation > 0.0 && au.ScaleFactor > 0.0 && EntityGrouper.Width(au) > 0.0)
				{
					return EntityGrouper.Height(au) > 0.0;
				}
				return false;
			}

			internal bool IsSmallKind(SheetInfo au)
			{
				// Block entries that are unprinted, free of errors, and have a positive width and
				// height.
				if (au.Layout == EntityKind.Block && !au.IsPrinted && !au.HasError && EntityGrouper.Width(au) > 0.0)
				{
					return EntityGrouper.Height(au) > 0.0;
				}
				return false;
			}

			internal string BuildLabel(SheetInfo au)
			{
				return au.Label + LazyStrings.LookupString959() + EntityGrouper.GetDisplayKey(au) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1);
			}

			internal bool HasAtLeastThreeF(IGrouping<string, SheetInfo> au)
			{
				return au.Count() >= 3;
			}

			internal IEnumerable<SheetInfo> GroupItemsI(IGrouping<string, SheetInfo> au)
			{
				return au;
			}

			internal bool IsSizedKey(SheetInfo au)
			{
				if (au.Layout == EntityKind.Block && au.Rotation > 0.0 && au.ScaleFactor > 0.0)
				{
					return EntityGrouper.IsLayoutText((au.Label + LazyStrings.GetString78() + au.Title).ToUpperInvariant());
				}
				return false;
			}

			internal bool IsSizedKindB(SheetInfo au)
			{
				if (au.Layout == EntityKind.Model && au.IsSelected && au.Rotation > 0.0 && au.ScaleFactor > 0.0)
				{
					return EntityGrouper.IsLayoutText((au.Label + LazyStrings.GetString78() + au.Title).ToUpperInvariant());
				}
				return false;
			}

			internal string BuildBoundsKey(SheetInfo au)
			{
				// Extents are rounded to two decimals, so corners that differ by less than 0.005
				// give the same key and count as one entry.
				return au.SheetId.Handle.Value + LazyStrings.LookupString959() + au.LayoutName + LazyStrings.LookupString959() + au.ViewportId.Handle.Value + LazyStrings.LookupString959() + Math.Round(au.Extents.MinPoint.X, 2) + LazyStrings.LookupString959() + Math.Round(au.Extents.MinPoint.Y, 2) + LazyStrings.LookupString959() + Math.Round(au.Extents.MaxPoint.X, 2) + LazyStrings.LookupString959() + Math.Round(au.Extents.MaxPoint.Y, 2);
			}

			internal SheetInfo PickFirstDescending(IGrouping<string, SheetInfo> au)
			{
				// Highest Sequence wins; area only breaks ties.
				return au.OrderByDescending((SheetInfo x) => x.Sequence).ThenByDescending((SheetInfo x) => EntityGrouper.Area(x)).First();
			}

			internal double ReadRatioJ(SheetInfo au)
			{
				return au.Sequence;
			}

			internal double ReadAreaK(SheetInfo au)
			{
				return EntityGrouper.Area(au);
			}

			internal string BuildLabelK(SheetInfo au)
			{
				return au.Label + LazyStrings.LookupString959() + EntityGrouper.GetDisplayKey(au) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1);
			}

			internal bool HasAtLeastThreeJ(IGrouping<string, SheetInfo> au)
			{
				return au.Count() >= 3;
			}

			internal IEnumerable<SheetInfo> GroupItemsJ(IGrouping<string, SheetInfo> au)
			{
				return au;
			}

			internal string BuildLabelL(SheetInfo au)
			{
				return au.Label + LazyStrings.LookupString959() + EntityGrouper.GetDisplayKey(au) + LazyStrings.LookupString959() + Math.Round(Math.Max(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1) + LazyStrings.LookupString959() + Math.Round(Math.Min(EntityGrouper.Width(au), EntityGrouper.Height(au)), 1);
			}

			internal double MinYB(SheetInfo au)
			{
				return au.Extents.MinPoint.Y;
			}

			internal double MinXB(SheetInfo au)
			{
				return au.Extents.MinPoint.X;
			}

			internal string BuildHandleName(SheetInfo au)
			{
				return au.SheetId.Handle.Value + LazyStrings.LookupString959() + au.LayoutName;
			}

			internal bool IsKindWithBounds(SheetInfo au)
			{
				if (au.Layout == EntityKind.Block)
				{
					return EntityGrouper.IsCandidate2(au);
				}
				return false;
			}

			internal bool HasPositiveArea(SheetInfo au)
			{
				return EntityGrouper.Area(au) > 0.0;
			}

			internal CompositeKey<int, string> BuildGroupKey(SheetInfo au)
			{
				// A null layout name takes the fallback string so groups always have a non-null
				// key.
				return new CompositeKey<int, string>(EntityGrouper.GetTypeRank(au), au.LayoutName ?? LazyStrings.GetString42());
			}

			internal int GroupOrder(IGrouping<CompositeKey<int, string>, SheetInfo> au)
			{
				return au.Key.Order;
			}

			internal string GroupKey(IGrouping<CompositeKey<int, string>, SheetInfo> au)
			{
				return au.Key.Space;
			}

			internal double MaxY(SheetInfo au)
			{
				return au.Extents.MaxPoint.Y;
			}

			internal double MinXC(SheetInfo au)
			{
				return au.Extents.MinPoint.X;
			}

			internal double MinOfMinY(List<SheetInfo> au)
			{
				return au.Min((SheetInfo x) => x.Extents.MinPoint.Y);
			}

			internal double MinYC(SheetInfo au)
			{
				return au.Extents.MinPoint.Y;
			}

			internal double MaxOfMaxY(List<SheetInfo> au)
			{
				return au.Max((SheetInfo x) => x.Extents.MaxPoint.Y);
			}

			internal double MaxYB(SheetInfo au)
			{
				return au.Extents.MaxPoint.Y;
			}

			internal double MaxX(SheetInfo au)
			{
				return au.Extents.MaxPoint.X;
			}

			internal double MinXD(SheetInfo au)
			{
				return au.Extents.MinPoint.X;
			}

			internal double MinXE(SheetInfo au)
			{
				return au.Extents.MinPoint.X;
			}

			internal double MaxYC(SheetInfo au)
			{
				return au.Extents.MaxPoint.Y;
			}

			internal double MaxOfMaxX(List<SheetInfo> au)
			{
				return au.Max((SheetInfo x) => x.Extents.MaxPoint.X);
			}

			internal double MaxXB(SheetInfo au)
			{
				return au.Extents.MaxPoint.X;
			}

			internal double MinOfMinX(List<SheetInfo> au)
			{
				return au.Min((SheetInfo x) => x.Extents.MinPoint.X);
			}

			internal double MinXF(SheetInfo au)
			{
				return au.Extents.MinPoint.X;
			}

			internal double MinYD(SheetInfo au)
			{
				return au.Extents.MinPoint.Y;
			}

			internal double MaxYD(SheetInfo au)
			{
				return au.Extents.MaxPoint.Y;
			}
		}

		private sealed class BlockFilter
		{
			public List<BlockRef> Regions;

			internal bool Overlaps(SheetInfo sheet)
			{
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
				// A region bound to a block id matches only sheets with that same id; a region
				// with a null id is tested on geometry alone.
				if (!region.BlockId.IsNull && Entity.SheetId != region.BlockId)
				{
					return false;
				}
				Extents3d bounds = region.Bounds;
				// Center of the sheet extents, for example min X 0 and max X 420 give 210.
				double centerX = (Entity.Extents.MinPoint.X + Entity.Extents.MaxPoint.X) * 0.5;
				double centerY = (Entity.Extents.MinPoint.Y + Entity.Extents.MaxPoint.Y) * 0.5;
				bool inside = centerX >= bounds.MinPoint.X && centerX <= bounds.MaxPoint.X && centerY >= bounds.MinPoint.Y && centerY <= bounds.MaxPoint.Y;
				// A region matches when it holds the sheet's extents or when the sheet's center
				// lies within its bounds, edges included; the non-short-circuit | means IsWithin
				// is evaluated even when the center test already passed.
				return EntityGrouper.IsWithin(bounds, Entity.Extents, 0.0) | inside;
			}
		}

		private sealed class ExcludedIds
		{
			public HashSet<ObjectId> Ids;

			internal bool IsExcluded(SheetInfo sheet)
			{
				// Landscape entries, and entries whose layout name equals the fixed name, always
				// count; any other entry counts only when its id is not in Ids.
				if (!sheet.IsLandscape && !(sheet.LayoutName == LazyStrings.GetString416()))
				{
					return !Ids.Contains(sheet.SheetId);
				}
				return true;
			}
		}

		private sealed class AreaCalculator
		{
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
				// Progress runs from 17 to 27: the count is capped at 320000 and scaled to 0..10
				// in long arithmetic, so 160000 maps to 17 + 5 = 22 and any count above the cap
				// stays at 27.
				EntityGrouper.ReportProgress(Context, 17 + (int)(Math.Min(count, 320000) * 10L / 320000L), LazyStrings.GetString3059(), count, 320000L);
			}

			internal bool IsEligible(SheetInfo sheet)
			{
				// Hidden or excluded entries never pass; of the rest, landscape ones always pass
				// and others need a Sequence of at least TextHeightLimit.
				if (!sheet.IsExcluded && !sheet.IsHidden)
				{
					return sheet.IsLandscape || sheet.Sequence >= Context.TextHeightLimit;
				}
				return false;
			}

			internal bool IsVisible(SheetInfo sheet)
			{
				// Landscape or HasError entries pass at once; others need a Sequence of at least
				// TextHeightLimit.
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
				// Blocked is matched by SheetId alone, so any blocked entry with the same id hides
				// this one whatever its layout.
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
				return EntityGrouper.MeasureEntityArea(Transaction, sample.Item2, Reporter.Context);
			}
		}

		private sealed class OutlierFilter
		{
			public Dictionary<long, List<SheetInfo>> EntitiesByHandle;

			internal bool IsNotOutlier(SheetInfo sheet)
			{
				// Entries with HasError are always kept, before any size test runs.
				if (sheet.HasError)
				{
					return true;
				}
				// Only entries marked IsExcluded go on to the median test; all others pass.
				if (!sheet.IsExcluded)
				{
					return true;
				}
				// An entry whose handle has no group in the dictionary is kept as is.
				if (!EntitiesByHandle.TryGetValue(sheet.SheetId.Handle.Value, out var handleGroup))
				{
					return true;
				}
				List<double> sizes = (from item in handleGroup
					select Math.Min(EntityGrouper.Width(item), EntityGrouper.Height(item)) into width
					where width > 0.0
					orderby width
					select width).ToList();
				// Fewer than two sized entries under the handle give no median to compare against,
				// so the entry is kept.
				if (sizes.Count < 2)
				{
					return true;
				}
				// Median of the positive minimum dimensions: with sizes 10, 20, 40 it is 20; with
				// 10, 20, 40, 80 it is (20 + 40) / 2 = 30.
				double median = ((sizes.Count % 2 == 1) ? sizes[sizes.Count / 2] : ((sizes[sizes.Count / 2 - 1] + sizes[sizes.Count / 2]) * 0.5));
				double smallerSide = Math.Min(EntityGrouper.Width(sheet), EntityGrouper.Height(sheet));
				// Keeps an excluded entry only when its smaller side is at least 1.5 times the
				// median of its handle group, so with a median of 30 a sheet needs a smaller side
				// of 45 or more.
				return smallerSide >= median * 1.5;
			}
		}

		private sealed class SameHandleMatcher
		{
			public SheetInfo Target;

			internal bool IsSameEntity(SheetInfo sheet)
			{
				return sheet.SheetId == Target.SheetId;
			}
		}

		private sealed class NameFilter
		{
			public HashSet<string> ExcludedNames;

			public HashSet<string> ExcludedLayers;

			internal bool PassesNameFilter(SheetInfo sheet)
			{
				// An entry matches when its Title or Comment is an excluded name, or its Notes or
				// Label is an excluded layer; null fields are read as the fallback string.
				if (ExcludedNames.Contains(sheet.Title ?? LazyStrings.GetString42()) || ExcludedNames.Contains(sheet.Comment ?? LazyStrings.GetString42()) || ExcludedLayers.Contains(sheet.Notes ?? LazyStrings.GetString42()))
				{
					return true;
				}
				return ExcludedLayers.Contains(sheet.Label ?? LazyStrings.GetString42());
			}
		}

		private sealed partial class EntityCache
		{
			public HashSet<SheetInfo> ExcludedEntities;
		}
	}
}
