/*
 * Filters and splits lists of candidate sheet frames found in a drawing, judging them by their
 * extents, sheet and layout identity, rotation, scale factor and label text. Pruning passes drop a
 * smaller frame nested in a slightly larger one, remove members covered by anchors with the same
 * handle name, apply exclusion rules, and merge designated reference frames into the list. Group
 * then partitions the survivors by a group key and sends each group to row clustering or to
 * matching. Each pass that removes entries appends a summary to the static ReportLines list, which
 * nothing here clears, so lines accumulate across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;

namespace Analysis{
internal static partial class EntityGrouper{private static List<SheetInfo> PruneParallelPairs(List<SheetInfo> candidates,SizingOptions options){if(candidates==null||candidates.Count<2)return candidates??new List<SheetInfo>();var removed=new HashSet<SheetInfo>();
// Each sized-key candidate is tested as an inner against every kind-B candidate with the same
// SheetId and LayoutName. The first outer that passes every test absorbs it, and the break means
// an inner is removed at most once, though one outer may absorb several inners. With fewer than
// two candidates the list comes back unchanged, and a null list becomes an empty one.
foreach(var inner in candidates.Where(Selectors.Instance.IsSizedKey)){
double innerW=Width(inner);double innerH=Height(inner);double innerA=Area(inner);
// Degenerate inner extents are skipped, so the area ratios below never divide against zero.
if(innerW<=0||innerH<=0||innerA<=0)continue;
foreach(var outer in candidates.Where(Selectors.Instance.IsSizedKindB)){if(ReferenceEquals(inner,outer)||!SameLayerAndStyle(inner,outer))continue;
double outerW=Width(outer);double outerH=Height(outer);double outerA=Area(outer);
// The outer must be more than 8% and less than 45% larger in area. For an inner of 1000×700
// (700,000), the outer must fall strictly between 756,000 and 1,015,000.
if(outerW<=0||outerH<=0||outerA<=innerA*1.08||outerA>=innerA*1.45)continue;
// Edge tolerance is 1.2% of the outer's shorter side, so an outer of 1100×800 gives 9.6.
double pos=Math.Min(outerW,outerH)*0.012;
if(!IsWithin(outer.Extents,inner.Extents,pos))continue;
// The sizeClose_x case means the two frames share their full width and both X edges, plus at least
// one horizontal edge, so they differ only in height. The sizeClose_y case below is the same test
// with the axes swapped.
bool sizeClose_x=Math.Abs(outerW-innerW)<=outerW*0.012&&Math.Abs(outer.Extents.MinPoint.X-inner.Extents.MinPoint.X)<=pos&&Math.Abs(outer.Extents.MaxPoint.X-inner.Extents.MaxPoint.X)<=pos&&(Math.Abs(outer.Extents.MinPoint.Y-inner.Extents.MinPoint.Y)<=pos||Math.Abs(outer.Extents.MaxPoint.Y-inner.Extents.MaxPoint.Y)<=pos);
bool sizeClose_y=Math.Abs(outerH-innerH)<=outerH*0.012&&Math.Abs(outer.Extents.MinPoint.Y-inner.Extents.MinPoint.Y)<=pos&&Math.Abs(outer.Extents.MaxPoint.Y-inner.Extents.MaxPoint.Y)<=pos&&(Math.Abs(outer.Extents.MinPoint.X-inner.Extents.MinPoint.X)<=pos||Math.Abs(outer.Extents.MaxPoint.X-inner.Extents.MaxPoint.X)<=pos);
if(!sizeClose_x&&!sizeClose_y)continue;
double innerDim=Math.Min(innerW,innerH);
double outerDim=Math.Min(outerW,outerH);
// The inner's shorter side must be 65–92% of the outer's. With an outer short side of 800, the
// inner short side must lie between 520 and 736.
if(innerDim<outerDim*0.65||innerDim>outerDim*0.92)continue;
// The threshold is the larger of 5 and 5% of the outer's value. With an outer scale of 200 the
// scales must differ by more than 10. Pairs whose rotation and scale both match are left alone.
bool differs=Math.Abs(inner.Rotation-outer.Rotation)>Math.Max(5,outer.Rotation*0.05)||Math.Abs(inner.ScaleFactor-outer.ScaleFactor)>Math.Max(5,outer.ScaleFactor*0.05);
if(!differs)continue;
outer.IsPrinted=true;
outer.Sequence=Math.Max(outer.Sequence,inner.Sequence+15);
// A blank file name is replaced outright, while a non-blank one gets a suffix appended.
outer.FileName=string.IsNullOrWhiteSpace(outer.FileName)?LazyStrings.GetString2520():outer.FileName+LazyStrings.GetString2519();
removed.Add(inner);
ReportLines.Add(LazyStrings.GetString2521()+string.Format(LazyStrings.GetString2522(),Math.Round(innerW),Math.Round(innerH))+string.Format(LazyStrings.GetString1817(),Math.Round(outerW),Math.Round(outerH)));break;}}
// When nothing is removed, the same list instance is returned. Otherwise a new list is built that
// keeps the original order.
return removed.Count==0?candidates:candidates.Where(p=>!removed.Contains(p)).ToList();}
/// <summary>
/// A value matches if it lies within 0.05 of a listed mark: 2.46 matches 2.5, but 2.44 matches
/// nothing.
/// </summary>
private static bool IsStandardSize(double value){var roundMarks=new[]{1.0,2.0,2.5,4.0,5.0,10.0,15.0,20.0,25.0,30.0,40.0,50.0,60.0,75.0,80.0,100.0,150.0,200.0,250.0,300.0,500.0,1000.0};return roundMarks.Any(m=>Math.Abs(value-m)<=0.05);}
/// <summary>
/// A null layer name is replaced before uppercasing, and uppercasing makes the prefix test
/// case-insensitive.
/// </summary>
private static bool HasReservedPrefix(string layerName){string upper=(layerName??LazyStrings.GetString42()).ToUpperInvariant();return upper.StartsWith(LazyStrings.GetString1814())||upper.StartsWith(LazyStrings.GetString1815());}
/// <summary>
/// Long sides are compared with long sides and short sides with short sides, so orientation does
/// not matter. For 1000×700 against 700×980, the long sides differ by 0.02 relative to 1000 and the
/// short sides by 0, so a tolerance of 0.03 passes.
/// </summary>
private static bool AreSimilarSize(SheetInfo a,SheetInfo b,double tolerance){double aMax=Math.Max(Width(a),Height(a));double aMin=Math.Min(Width(a),Height(a));double bMax=Math.Max(Width(b),Height(b));double bMin=Math.Min(Width(b),Height(b));
if(aMax<=0||aMin<=0||bMax<=0||bMin<=0)return false;
return Math.Abs(aMax-bMax)/Math.Max(aMax,bMax)<=tolerance&&Math.Abs(aMin-bMin)/Math.Max(aMin,bMin)<=tolerance;}
/// <summary>
/// Blank names are never noise. After the regex replacement, the checks are ordinal, case-sensitive
/// substring matches.
/// </summary>
private static bool IsNoiseText(string layerName){if(string.IsNullOrWhiteSpace(layerName))return false;var text=Regex.Replace(layerName,LazyStrings.GetString2414(),LazyStrings.GetString42()).Trim();
return text.Contains(LazyStrings.GetString2523())||text.Contains(LazyStrings.GetString2524())||text.Contains(LazyStrings.LoadString700())||text.Contains(LazyStrings.GetString2525())||text.Contains(LazyStrings.GetString2526())||text.Contains(LazyStrings.LoadString729())||text.Contains(LazyStrings.GetString1796())||text.Contains(LazyStrings.GetString2527())||text.Contains(LazyStrings.LoadString730())||text.Contains(LazyStrings.GetString2528())||text.Contains(LazyStrings.GetString2529())||text.Contains(LazyStrings.GetString2530())||text.Contains(LazyStrings.GetString2406())||text.Contains(LazyStrings.GetString2407())||text.Contains(LazyStrings.GetString2531())||text.Contains(LazyStrings.GetString2404())||text.Contains(LazyStrings.GetString2405());}
/// <summary>
/// Candidates with an error are never excluded. The key joins Label, a separator and Title, all
/// uppercased.
/// </summary>
private static bool ShouldExclude(SheetInfo candidate,SizingOptions options){if(candidate.HasError)return false;var layerKey=(candidate.Label+LazyStrings.GetString78()+candidate.Title).ToUpperInvariant();
bool layerLooksPanel=IsLayoutText(layerKey)||IsValidSheetEntry(candidate);bool layerLooksNote=HasExcludedKeyword(layerKey);
// Paper and Sheet layouts are excluded before any text is considered. The later rules exclude only
// when the text does not look like a panel.
if(candidate.Layout==EntityKind.Paper||candidate.Layout==EntityKind.Sheet)return true;
if(layerLooksNote&&!layerLooksPanel)return true;
if(!layerLooksPanel&&(IsExcludedLabel(layerKey,options)||IsNoiseText2(layerKey)))return true;
if(candidate.Layout==EntityKind.Model&&!layerLooksPanel)return true;
return false;}
/// <summary>
/// Returns true when another candidate with the same SheetId and LayoutName contains this one, or
/// is at least about 8% larger and mostly covers it.
/// </summary>
private static bool HasSimilarNeighbour(SheetInfo candidate,List<SheetInfo> others,SizingOptions options){double area=Area(candidate);if(area<=0)return false;
foreach(var dup in others){if(ReferenceEquals(candidate,dup))continue;
if(candidate.SheetId!=dup.SheetId)continue;
if((candidate.LayoutName??LazyStrings.GetString42())!=(dup.LayoutName??LazyStrings.GetString42()))continue;
double dupArea=Area(dup);if(dupArea<=0)continue;
// Slack is the neighbour's shorter side times the larger of FitEpsilon and 0.015. For a neighbour
// of 1000×800 with FitEpsilon 0.01, the slack is 12.
double pos=Math.Min(Width(dup),Height(dup))*Math.Max(options.FitEpsilon,0.015);
if(IsWithin(dup.Extents,candidate.Extents,pos))return true;
if(area<dupArea*0.92&&OverlapRatio(candidate,dup)>=0.55)return true;
// This needs 80% vertical overlap relative to the shorter height and 55% of the candidate's own
// width, because HorizontalOverlapRatio divides by its second argument's width.
if(area<dupArea*0.92&&VerticalOverlapRatio(candidate,dup)>=0.8&&HorizontalOverlapRatio(dup,candidate)>=0.55)return true;}
return false;}
/// <summary>
/// The ratio is asymmetric because it divides by a's area only, and a negative overlap clamps to
/// zero. For a spanning 0..100 and b spanning 50..150 on both axes, the result is 2500/10000 =
/// 0.25.
/// </summary>
private static double OverlapRatio(SheetInfo a,SheetInfo b){double overlapX=Math.Min(a.Extents.MaxPoint.X,b.Extents.MaxPoint.X)-Math.Max(a.Extents.MinPoint.X,b.Extents.MinPoint.X);double overlapY=Math.Min(a.Extents.MaxPoint.Y,b.Extents.MaxPoint.Y)-Math.Max(a.Extents.MinPoint.Y,b.Extents.MinPoint.Y);double width=Math.Max(0,overlapX);double height=Math.Max(0,overlapY);double area=Area(a);return area<=0?0:(width*height)/area;}
/// <summary>
/// Rules are checked in order: an error or landscape candidate is always priority, before any text
/// or layout test runs.
/// </summary>
private static bool IsPriority(SheetInfo candidate){if(candidate.HasError)return true;var layerKey=(candidate.Label+LazyStrings.GetString78()+candidate.Title).ToUpperInvariant();
if(candidate.IsLandscape)return true;
if(candidate.Layout==EntityKind.Frame&&(IsLayoutText(layerKey)||IsValidSheetEntry(candidate)))return true;
if(candidate.Layout==EntityKind.Model&&IsLayoutText(layerKey)&&candidate.Rotation>0)return true;
return false;}
/// <summary>
/// The frame must have a short side of at least 10000 and a long side of at least 14000, with a
/// long-to-short ratio from 1.32 to 1.52. For example, 14142/10000 ≈ 1.414 passes. The label prefix
/// and the paper-size text must also match.
/// </summary>
private static bool HasSheetAspect(SheetInfo candidate){if(candidate.Layout!=EntityKind.Frame)return false;if(candidate.Rotation<=0||candidate.ScaleFactor<=0)return false;
var dimMin=Math.Min(candidate.Width,candidate.Height);var dimMax=Math.Max(candidate.Width,candidate.Height);
if(dimMin<10000||dimMax<14000)return false;double ratio=dimMax/dimMin;
if(ratio<1.32||ratio>1.52)return false;
string spec=(candidate.Label??LazyStrings.GetString42()).ToUpperInvariant();string block=(candidate.PaperSize??LazyStrings.GetString42()).ToUpperInvariant();
bool specLooksPanel=spec.StartsWith(LazyStrings.GetString1814())||spec.StartsWith(LazyStrings.GetString1815());
bool blockLooksPanel=!block.Contains(LazyStrings.LookupString1169())&&!block.Contains(LazyStrings.GetString2532());
return specLooksPanel&&blockLooksPanel;}
/// <summary>
/// A valid sheet entry skips every size check. Otherwise the frame needs a short side of at least
/// 1000 and a long side of at least 1400. The HasSheetAspect fallback is stricter still, requiring
/// 10000 by 14000.
/// </summary>
private static bool IsCandidate2(SheetInfo candidate){if(candidate==null||candidate.Layout!=EntityKind.Frame)return false;if(candidate.Rotation<=0||candidate.ScaleFactor<=0)return false;if(IsValidSheetEntry(candidate))return true;
double dimMin=Math.Min(candidate.Width,candidate.Height);double dimMax=Math.Max(candidate.Width,candidate.Height);
if(dimMin<1000||dimMax<1400)return false;
string upper=(candidate.Label+LazyStrings.GetString78()+candidate.Title).ToUpperInvariant();
if(IsLayoutText(upper))return true;
if(HasSheetAspect(candidate))return true;
return false;}

/// <summary>
/// Folds designated reference frames into the candidates. Label groups that are largely matched
/// already are stripped out, candidates tied to an anchor are dropped, and each anchor is then
/// appended unless the result already holds a related entry.
/// </summary>
private static List<SheetInfo> MergeReferenceCandidates(List<SheetInfo> candidates,List<SheetInfo> designatedSet,SizingOptions options)
{
var selector=new CandidateSelector();
selector.Entities=candidates;
selector.Tolerances=options;
// With no designated entries, the candidate list instance is returned untouched.
if(designatedSet==null||designatedSet.Count==0)return selector.Entities;
// Entries sharing a bounds key collapse to a single anchor, chosen by PickFirstDescending.
var anchors=designatedSet.Where(IsCandidate2).GroupBy(Selectors.Instance.BuildBoundsKey).Select(Selectors.Instance.PickFirstDescending).ToList();
anchors=anchors.Where(selector.Accepts).ToList();
selector.Marked=new HashSet<SheetInfo>(designatedSet.Where(IsCandidate2).GroupBy(Selectors.Instance.BuildLabelK).Where(Selectors.Instance.HasAtLeastThreeJ).SelectMany(Selectors.Instance.GroupItemsJ));
selector.ExcludedEntities=new HashSet<SheetInfo>();
foreach(var group in selector.Marked.GroupBy(Selectors.Instance.BuildLabelL))
{
var members=group.ToList();
int matched=members.Count(selector.HasMatch);
// The integer test matched*4 >= count*3 means at least 75% of the group is matched, without any
// division. With 4 members, 3 matches gives 12 >= 12 and the whole group is excluded, while 2
// matches gives 8 < 12 and the group is kept.
if(matched*4>=members.Count*3)
{foreach(var member in members)selector.ExcludedEntities.Add(member);}
}
if(selector.ExcludedEntities.Count>0)
{
selector.Entities=selector.Entities.Where(selector.IsNotExcluded).ToList();
ReportLines.Add(string.Format(LazyStrings.GetString2533(),selector.ExcludedEntities.Count));
}
// Anchors that IsUnlisted rejects are dropped; if none remain, the filtered entities are returned
// as they stand.
anchors=anchors.Where(selector.IsUnlisted).ToList();
if(anchors.Count==0)return selector.Entities;
var result=new List<SheetInfo>();
foreach(var candidate in selector.Entities)
{
var expansion=new ExpansionFilter();
expansion.Candidate=candidate;
// Frames related to any anchor are dropped here, so that the anchor added below takes their place.
if(candidate.Layout==EntityKind.Frame&&anchors.Any(expansion.IsRelated))continue;
string layerKey=(candidate.Label+LazyStrings.GetString78()+candidate.Title).ToUpperInvariant();
bool excluded=ShouldExclude(candidate,selector.Tolerances)||HasExcludedKeyword(layerKey);
bool overlapping=anchors.Any(expansion.IsOverlapping);
// Non-frame candidates that overlap any anchor are dropped whatever their exclusion status. Frames
// that reach this point are kept.
if(candidate.Layout!=EntityKind.Frame&&overlapping&&excluded)continue;
if(candidate.Layout!=EntityKind.Frame&&overlapping)continue;
result.Add(candidate);
}
// Anchors are appended bottom-up by minimum Y, then left to right by minimum X, which makes their
// order in the output deterministic.
foreach(var anchor in anchors.OrderBy(Selectors.Instance.MinYB).ThenBy(Selectors.Instance.MinXB))
{
var reverse=new ReverseExpansionFilter();
reverse.Candidate=anchor;
if(!result.Any(reverse.IsRelated))result.Add(anchor);
}
return result;
}

/// <summary>
/// A null LayoutName is compared as the fallback string, so a null name equals that value.
/// </summary>
private static bool SameLayerAndStyle(SheetInfo a,SheetInfo b){return a!=null&&b!=null&&a.SheetId==b.SheetId&&(a.LayoutName??LazyStrings.GetString42())==(b.LayoutName??LazyStrings.GetString42());}
private static bool IsSameFamily(SheetInfo a,SheetInfo b){if(!SameLayerAndStyle(a,b))return false;
// A shared, non-null viewport together with any positive overlap is enough. Otherwise the
// geometric test decides.
if(a.ViewportId==b.ViewportId&&a.ViewportId!=ObjectId.Null&&OverlapRatio(a,b)>0)return true;
return IsOverlapping(a,b);}
private static bool IsOverlapping(SheetInfo a,SheetInfo b){if(!SameLayerAndStyle(a,b))return false;
double areaA=Area(a);double areaB=Area(b);if(areaA<=0||areaB<=0)return false;
double centerAX=(a.Extents.MinPoint.X+a.Extents.MaxPoint.X)*0.5;double centerAY=(a.Extents.MinPoint.Y+a.Extents.MaxPoint.Y)*0.5;
double centerBX=(b.Extents.MinPoint.X+b.Extents.MaxPoint.X)*0.5;double centerBY=(b.Extents.MinPoint.Y+b.Extents.MaxPoint.Y)*0.5;
// Centre slack is 8% of the smallest side of either frame. For frames of 1000×700 and 900×600,
// that gives 48.
double pos=Math.Min(Math.Min(Width(a),Height(a)),Math.Min(Width(b),Height(b)))*0.08;
bool sameCenter=Math.Abs(centerAX-centerBX)<=pos&&Math.Abs(centerAY-centerBY)<=pos;
double areaRatio=Math.Min(areaA,areaB)/Math.Max(areaA,areaB);
// Frames count as overlapping if they are roughly concentric with an area ratio of at least 0.55,
// or if either one covers at least 80% of the other.
if(sameCenter&&areaRatio>=0.55)return true;
return OverlapRatio(a,b)>=0.8||OverlapRatio(b,a)>=0.8;}

private static List<SheetInfo> CollapseBySheet(List<SheetInfo> candidates,SizingOptions options)
{
// Fewer than two candidates are returned as the same list.
if(candidates.Count<2)return candidates;
var result=new List<SheetInfo>();int removedCount=0;
foreach(var group in candidates.GroupBy(Selectors.Instance.BuildHandleName))
{
var members=group.ToList();
var anchors=members.Where(Selectors.Instance.IsKindWithBounds).Where(Selectors.Instance.HasPositiveArea).ToList();
// Groups without a bounded anchor of positive area pass through whole.
if(anchors.Count==0){result.AddRange(members);continue;}
foreach(var member in members)
{
var holder=new EntityHolder();holder.ReferenceEntity=member;
var wrapper=new HolderWrapper();wrapper.Context=holder;
// Frames, landscape members and Generated members are always kept. Only the remaining members can
// be removed when an anchor accepts them.
if(!(member.Layout!=EntityKind.Frame&&!member.IsLandscape)||member.Layout==EntityKind.Generated){result.Add(member);continue;}
wrapper.Threshold=Area(member);
bool covered=wrapper.Threshold>0&&anchors.Any(wrapper.Accepts);
if(covered)removedCount++;else result.Add(member);
}
}
if(removedCount>0)ReportLines.Add(string.Format(LazyStrings.GetString2534(),removedCount));
return result;
}

private static List<SheetInfo> ApplyExclusionRules(List<SheetInfo> candidates,List<ExclusionRule> rules,SizingOptions options)
{
var filter=new ClusterFilter();
filter.Clusters=rules;
filter.Tolerances=options;
// The counter is reset before filtering; if it ends nonzero, a report line is added.
filter.Count=0;
var result=candidates.Where(filter.Accepts).ToList();
if(filter.Count>0)ReportLines.Add(string.Format(LazyStrings.GetString2535(),filter.Count));
return result;
}

/// <summary>
/// Bounds are inclusive on every edge, and Z is ignored.
/// </summary>
private static bool ContainsPoint(Extents3d bounds,Point2d point){return point.X>=bounds.MinPoint.X&&point.X<=bounds.MaxPoint.X&&point.Y>=bounds.MinPoint.Y&&point.Y<=bounds.MaxPoint.Y;}
/// <summary>
/// The tolerance enlarges the outer box on every side before the containment check.
/// </summary>
private static bool IsWithin(Extents3d outer,Extents3d inner,double tolerance){return inner.MinPoint.X>=outer.MinPoint.X-tolerance&&inner.MinPoint.Y>=outer.MinPoint.Y-tolerance&&inner.MaxPoint.X<=outer.MaxPoint.X+tolerance&&inner.MaxPoint.Y<=outer.MaxPoint.Y+tolerance;}
/// <summary>
/// Only heights are compared, relative to the smaller one: heights of 100 and 110 differ by 0.1.
/// </summary>
private static bool HasSimilarSize(SheetInfo a,SheetInfo b,double tolerance){double heightA=Height(a);double heightB=Height(b);double basis=Math.Min(heightA,heightB);if(basis<=0)return false;return Math.Abs(heightA-heightB)/basis<=tolerance;}
/// <summary>
/// The ratio is relative to the shorter height, so it reaches 1.0 whenever one frame's vertical
/// span lies inside the other's.
/// </summary>
private static double VerticalOverlapRatio(SheetInfo a,SheetInfo b){double top=Math.Min(a.Extents.MaxPoint.Y,b.Extents.MaxPoint.Y);double bottom=Math.Max(a.Extents.MinPoint.Y,b.Extents.MinPoint.Y);double overlap=Math.Max(0,top-bottom);double basis=Math.Min(Height(a),Height(b));return basis<=0?0:overlap/basis;}
private static double HorizontalOverlapRatio(SheetInfo a,SheetInfo b){double right=Math.Min(a.Extents.MaxPoint.X,b.Extents.MaxPoint.X);double left=Math.Max(a.Extents.MinPoint.X,b.Extents.MinPoint.X);double overlap=Math.Max(0,right-left);double basis=Width(b);return basis<=0?0:overlap/basis;}
private static bool HasAlignedEdge(SheetInfo a,SheetInfo b,double tolerance){return Math.Abs(a.Extents.MinPoint.X-b.Extents.MinPoint.X)<=tolerance||Math.Abs(a.Extents.MaxPoint.X-b.Extents.MaxPoint.X)<=tolerance;}

public static List<SheetInfo> Group(List<SheetInfo> candidates,SizingOptions options,double scale){return SplitGroups(candidates,options,scale);}

private static List<SheetInfo> SplitGroups(List<SheetInfo> candidates,SizingOptions options,double scale){
if(candidates.Count==0)return candidates;
// The margin is converted into drawing units when the scale is positive: a margin of 10 at scale
// 0.5 gives 20. A non-positive scale uses the margin as it is.
double minDimension=scale>0?options.Margin/scale:options.Margin;var result=new List<SheetInfo>(candidates.Count);
// Groups are ordered by GroupOrder and then by key, so the output order does not depend on the
// input order.
foreach(var group in candidates.GroupBy(Selectors.Instance.BuildGroupKey).OrderBy(Selectors.Instance.GroupOrder).ThenBy(Selectors.Instance.GroupKey))
{if(options.SizingMode==PlotSizingMode.ByRow)result.AddRange(ClusterWithTolerance(group.ToList(),options,minDimension));else result.AddRange(MatchGroups(group.ToList(),options,minDimension));}
return result;}

/// <summary>
/// The limit is at least 10% of the shorter height. For heights of 200 and 300 with tolerance 5,
/// tops within 20 count as aligned, and otherwise 80% vertical overlap suffices.
/// </summary>
private static bool HasAlignedTop(SheetInfo a,SheetInfo b,double tolerance){double basis=Math.Min(Height(a),Height(b));if(basis<=0)return false;
double limit=Math.Max(tolerance,basis*0.1);
if(Math.Abs(a.Extents.MaxPoint.Y-b.Extents.MaxPoint.Y)<=limit)return true;
return VerticalOverlapRatio(a,b)>=0.8;}
private static bool HasAlignedLeft(SheetInfo a,SheetInfo b,double tolerance){double basis=Math.Min(Width(a),Width(b));if(basis<=0)return false;
double limit=Math.Max(tolerance,basis*0.1);
if(Math.Abs(a.Extents.MinPoint.X-b.Extents.MinPoint.X)<=limit)return true;
return HorizontalCoverage(a,b)>=0.8;}
/// <summary>
/// Unlike HorizontalOverlapRatio, this ratio divides by the narrower width, so swapping the
/// arguments gives the same result.
/// </summary>
private static double HorizontalCoverage(SheetInfo a,SheetInfo b){double right=Math.Min(a.Extents.MaxPoint.X,b.Extents.MaxPoint.X);double left=Math.Max(a.Extents.MinPoint.X,b.Extents.MinPoint.X);double overlap=Math.Max(0,right-left);double basis=Math.Min(Width(a),Width(b));return basis<=0?0:overlap/basis;}
/// <summary>
/// The match ignores case, and a null LayoutName ranks 1.
/// </summary>
private static int GetTypeRank(SheetInfo candidate){return string.Equals(candidate.LayoutName,LazyStrings.GetString416(),StringComparison.OrdinalIgnoreCase)?0:1;}

/// <summary>
/// The readonly modifier fixes only the list references. Their contents grow with every report line
/// the passes add.
/// </summary>
public static readonly List<string> ReportLines=new List<string>();
public static readonly List<string> InfoMessages=new List<string>();

private sealed class BlockExtent{public Extents3d Bounds;public ObjectId EntityId;public string LayerName;public string Label;}

/// <summary>
/// The readonly modifier protects only the collection references; the counters and flags remain
/// freely mutable.
/// </summary>
private sealed class GroupingState{public int GroupCount;public bool IsDirty;public int Depth;public int Total;
public readonly Dictionary<ObjectId,List<Extents3d>> ExtentsByEntity=new Dictionary<ObjectId,List<Extents3d>>();
public readonly HashSet<string> SeenNames=new HashSet<string>();
public readonly HashSet<long> SeenIds=new HashSet<long>();}
}}
