/*
 * Finds drawing-sheet frames among block references and works out the paper size and scale of
 * each. Apply classifies every occurrence by its block name, its layer and the text and polylines
 * inside its definition. It measures the occurrence from its own extents, its best frame polyline
 * or its children's extents. It then tries a chain of matchers against the paper sizes and scale
 * candidates in SizingOptions and appends one SheetInfo per accepted occurrence. All helpers read
 * records through the caller's Transaction, and per-call dictionaries keep each name or content
 * test from running more than once per block definition.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Analysis;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;

namespace BlockSizing
{
    /// <summary>
    /// Sheet rule that reports its results under EntityKind.A; Apply is its only entry point, and
    /// every other member is a static helper that Apply reaches directly or through other helpers.
    /// </summary>
    internal sealed class SheetSizeDetector : IDrawingSheetRule
    {
        public EntityKind Kind => EntityKind.A;

        /// <summary>
        /// Adds to results rather than replacing them, so the caller owns the list. unitScale
        /// converts drawing units into the units that widths, heights and tolerances are compared
        /// in. The extents that are reported stay in drawing units.
        /// </summary>
        public void Apply(Transaction tr, IList<BlockOccurrence> occurrences, SizingOptions options, double unitScale, List<SheetInfo> results)
        {
            // Caches last for a single Apply call. Keying them by definition id lets many
            // references to one block share a single name lookup and a single set of pattern
            // tests.
            var blockNames = new Dictionary<ObjectId, string>();
            var drawingNameCache = new Dictionary<ObjectId, bool>();
            var standardNameCache = new Dictionary<ObjectId, bool>();
            var patternCache = new Dictionary<ObjectId, bool>();
            var prefixCache = new Dictionary<ObjectId, bool>();
            var titleTextCache = new Dictionary<ObjectId, bool>();
            // Keyed by record handle plus the absolute X and Y scale, because HasTitleBlockContent
            // measures child polylines through the reference's transform. Two scales of one
            // definition can therefore give different answers.
            var titleBlockCache = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var occurrence in occurrences)
            {
                // Any exception while handling an occurrence drops only that occurrence; the loop
                // moves on to the next one.
                try
                {
                    var blockRef = occurrence.Entity as BlockReference;
                    if (blockRef == null) continue;
                    // A dynamic block resolves to its base definition, so every variant of it
                    // shares one name and one set of cache entries.
                    var blockId = blockRef.IsDynamicBlock ? blockRef.DynamicBlockTableRecord : blockRef.BlockTableRecord;
                    string blockName;
                    if (!blockNames.TryGetValue(blockId, out blockName)) { blockName = GetBlockName(tr, blockRef); blockNames[blockId] = blockName; }
                    var onFrameLayer = ScaleResolver.AnyPatternMatches(blockRef.Layer, options.ExtendedPaperNames);
                    bool matchesPattern;
                    // A null name is replaced with the fallback string before the regex runs,
                    // because Regex.IsMatch throws on null input.
                    if (!patternCache.TryGetValue(blockId, out matchesPattern)) { matchesPattern = Regex.IsMatch(blockName ?? LazyStrings.GetString42(), LazyStrings.RY(), RegexOptions.IgnoreCase); patternCache[blockId] = matchesPattern; }
                    bool isDrawingName;
                    if (!drawingNameCache.TryGetValue(blockId, out isDrawingName)) { isDrawingName = IsDrawingName(blockName, options); drawingNameCache[blockId] = isDrawingName; }
                    bool isStandardName;
                    if (!standardNameCache.TryGetValue(blockId, out isStandardName)) { isStandardName = ScaleResolver.AnyPatternMatches(blockName, options.StandardPaperNames); standardNameCache[blockId] = isStandardName; }
                    // Frame classification: a layer match only counts together with the name
                    // pattern. A drawing-style name or a standard paper name makes the block a
                    // frame on its own.
                    var layerFrame = onFrameLayer && matchesPattern;
                    var namedFrame = isDrawingName || layerFrame;
                    var isFrame = isStandardName || namedFrame;
                    var hasTitleBlock = false;
                    // Content checks run only for blocks the name tests did not already accept.
                    // The cheap text scan is cached per record, and the costly title-block test
                    // runs only when that scan finds a marker.
                    if (!isFrame)
                    {
                        var recordId = blockRef.BlockTableRecord;
                        // This uses BlockTableRecord, not the dynamic base, because the text that
                        // matters lives in the record the reference actually draws.
                        if (!titleTextCache.TryGetValue(recordId, out bool hasTitleText)) { hasTitleText = HasTitleText(tr, recordId); titleTextCache[recordId] = hasTitleText; }
                        if (hasTitleText)
                        {
                            var scale = blockRef.ScaleFactors;
                            var key = recordId.Handle.Value.ToString(LazyStrings.QB()) + LazyStrings.LookupString959() + Math.Abs(scale.X).ToString(LazyStrings.PL(), CultureInfo.InvariantCulture) + LazyStrings.LookupString959() + Math.Abs(scale.Y).ToString(LazyStrings.PL(), CultureInfo.InvariantCulture);
                            if (!titleBlockCache.TryGetValue(key, out hasTitleBlock)) { hasTitleBlock = HasTitleBlockContent(tr, blockRef, unitScale, options); titleBlockCache[key] = hasTitleBlock; }
                        }
                    }
                    // A block whose contents look like a title block counts as a frame from here
                    // on, even if its name matched nothing.
                    isFrame = isFrame || hasTitleBlock;
                    // The prefix test folds the name to upper case, so both prefixes match
                    // whatever case is written in the name.
                    if (!prefixCache.TryGetValue(blockId, out var hasPrefix))
                    {
                        string upperName = (blockName ?? string.Empty).ToUpperInvariant();
                        hasPrefix = upperName.StartsWith(LazyStrings.RX(), StringComparison.Ordinal) || upperName.StartsWith(LazyStrings.Rx(), StringComparison.Ordinal);
                        prefixCache[blockId] = hasPrefix;
                    }
                    // Non-frames continue only when the name has the prefix and the layer is not
                    // in AllowedSheetNames. Frames pass both of these tests regardless.
                    var excludedLayer = hasPrefix && ScaleResolver.AnyPatternMatches(blockRef.Layer ?? string.Empty, options.AllowedSheetNames);
                    if (!isFrame && excludedLayer) continue;
                    if (!isFrame && !hasPrefix) continue;

                    // The best frame polyline is searched for on every occurrence. Its extents,
                    // measured size and matched size feed several of the later decisions even when
                    // the reference's own extents exist.
                    var hasFrame = TryFindFramePolyline(tr, blockRef, occurrence.Transform, unitScale, options, out var frameExtents, out var frameWidth, out var frameHeight, out var frameSize);
                    var hasExtents = ScaleResolver.TryGetGeometricExtents(blockRef, out var extents);
                    var usedChildExtents = false;
                    // Falling back to child extents is allowed only for layer frames, standard
                    // paper names or keyword names.
                    var allowChildExtents = layerFrame || ScaleResolver.AnyPatternMatches(blockName, options.StandardPaperNames) || HasSheetKeyword(blockName);
                    // The children's union is accepted only when at least two children
                    // contributed. Its extents are already in target space, which is why
                    // usedChildExtents is tracked for the transform step below.
                    if (!hasExtents && isFrame && allowChildExtents && TryGetChildExtents(tr, blockRef, occurrence.Transform, out var childExtents, out var childCount)) { extents = childExtents; hasExtents = childCount >= 2; usedChildExtents = hasExtents; }
                    // Extents source, in order of preference: the reference's own extents, then
                    // the frame polyline's extents for frames. An occurrence with neither is
                    // skipped.
                    if (hasExtents)
                    {
                        // occurrence.Transform is applied only when IsIdentityTransform is false and the
                        // extents do not come from the children, which TryGetChildExtents has already
                        // moved into the target space; applying it twice would shift the sheet.
                        if (!occurrence.IsIdentityTransform && !usedChildExtents) extents.TransformBy(occurrence.Transform);
                    }
                    else if (isFrame && hasFrame)
                    {
                        extents = frameExtents;
                    }
                    else
                    {
                        continue;
                    }
                    // The frame width and height were already multiplied by unitScale inside
                    // MeasureCorners, so only the extents-based sizes are scaled here.
                    double width = hasExtents ? (extents.MaxPoint.X - extents.MinPoint.X) * unitScale : frameWidth;
                    double height = hasExtents ? (extents.MaxPoint.Y - extents.MinPoint.Y) * unitScale : frameHeight;
                    var largeSize = default(SheetSize?);
                    // Non-frame blocks that reach this point had the prefix; they survive only if
                    // TryMatchLargeSheet accepts their name and size.
                    var isLargeSheet = !isFrame && TryMatchLargeSheet(blockName, width, height, options, out largeSize);
                    if (!isFrame && !isLargeSheet) continue;
                    var dynamicSize = default(SheetSize?);
                    var hasKeyword = HasSheetKeyword(blockName);
                    var fromDynamic = false;
                    // Zero when there is no frame, which makes ApplyScaleInfo fall back to the
                    // measured short side.
                    var frameShortSide = hasFrame ? Math.Min(frameWidth, frameHeight) : 0d;
                    // On success, extents, width and height are replaced by the size read from the
                    // dynamic property, so every later test sees the resized sheet.
                    if (options.EnableFrameDetection && blockRef.IsDynamicBlock && isFrame && TryApplyDynamicScale(blockRef, frameShortSide, ref extents, ref width, ref height, unitScale, options, out var scaledSize))
                    {
                        dynamicSize = scaledSize;
                        fromDynamic = true;
                    }
                    var nameSize = default(SheetSize?);
                    var dynamicFrame = blockRef.IsDynamicBlock && hasFrame && frameSize.HasValue;
                    // Name-based candidate matching is skipped when a title block was found, when
                    // the dynamic scale succeeded, or when a dynamic block has a sized frame
                    // polyline. Those cases are settled by the frame or dynamic branches further
                    // down.
                    var matchedByName = hasTitleBlock ? false : fromDynamic ? false : dynamicFrame ? false : isFrame || isLargeSheet ? TryMatchCandidateSize(blockName, width, height, options, out nameSize) : false;
                    SheetSize layoutSize;
                    // TryFitNamedLayout is the last attempt that may resize extents. It runs only
                    // if no earlier matcher set a size and the name carries no sheet keyword, and
                    // its result goes into dynamicSize.
                    if (!fromDynamic && !matchedByName && options.EnableFrameDetection && !hasKeyword && TryFitNamedLayout(blockName, ref extents, ref width, ref height, unitScale, options, out layoutSize))
                        dynamicSize = layoutSize;
                    // Size precedence: large sheet, name candidate, dynamic or layout fit, name
                    // scale, named size, name ratio, then plain size match. The name-ratio step is
                    // skipped for named frames whose name fails NameValidator.
                    var size = largeSize ?? nameSize ?? dynamicSize ?? (ScaleResolver.MatchSheetNameScale(blockName, width, height, options) ?? (MatchNamedSize(blockName, width, height, options) ?? ((namedFrame && !NameValidator.MatchesNamePattern(blockName) ? null : ScaleResolver.MatchSheetNameRatio(blockName, width, height, options)) ?? ScaleResolver.MatchSheetSize(width, height, options))));
                    var usedFrame = false; var keywordName = hasKeyword;
                    // With no frame polyline, frameWidth and frameHeight are zero, so this is
                    // expected to yield no size.
                    var frameNameSize = ScaleResolver.MatchSheetNameScale(blockName, frameWidth, frameHeight, options); bool hasFrameNameSize = frameNameSize.HasValue;
                    var dynamicMatchesFrame = dynamicSize.HasValue && hasFrame && MatchesScaledSize(frameWidth, frameHeight, dynamicSize.Value, options);
                    // A dynamic keyword-named block whose frame polyline has a matched size, a
                    // short side of at least MinSideLength and an aspect within MaxScaleRatio is
                    // trusted to its frame. Dividing by at least 1 keeps a tiny side from blowing
                    // up the ratio.
                    var dynamicFrameFits = !fromDynamic && blockRef.IsDynamicBlock && keywordName && hasFrame && frameSize.HasValue && Math.Min(frameWidth, frameHeight) >= options.MinSideLength && (Math.Max(frameWidth, frameHeight) / Math.Max(1d, Math.Min(frameWidth, frameHeight))) <= options.MaxScaleRatio;
                    // A frame is preferred unless the name made this a named frame and the name
                    // fails NameValidator. Keyword-dynamic fits force the preference on, and large
                    // sheets force it off.
                    var preferFrame = !namedFrame || NameValidator.MatchesNamePattern(blockName);
                    if (dynamicFrameFits) preferFrame = true;
                    if (isLargeSheet) preferFrame = false;
                    // The frame polyline replaces the measured extents only when nothing matched
                    // by name. It also needs one of four reasons: a dynamic fit, a frame matching
                    // the dynamic size, a title block with a sized frame, or a preferred frame
                    // that agrees with the extents or matches by name scale.
                    var useFrame = !matchedByName && hasFrame && (dynamicFrameFits || dynamicMatchesFrame || (hasTitleBlock && frameSize.HasValue) || (preferFrame && (ExtentsAgree(extents, frameExtents, options) || hasFrameNameSize)));
                    if (useFrame)
                    {
                        extents = frameExtents; width = frameWidth; height = frameHeight;
                        // Once the frame is used, title blocks get MatchStandardSize, dynamic fits
                        // get the frame's own size, and a matching dynamic size is kept. Otherwise
                        // the chain runs from frame name scale, through the frame size or dynamic
                        // size, down to the earlier size.
                        size = hasTitleBlock ? MatchStandardSize(frameWidth, frameHeight, options) : dynamicFrameFits ? frameSize : (dynamicMatchesFrame ? dynamicSize : (frameNameSize ?? (preferFrame ? frameSize : dynamicSize) ?? (preferFrame ? ScaleResolver.MatchSheetNameRatio(blockName, width, height, options) : dynamicSize) ?? ScaleResolver.MatchSheetSize(width, height, options) ?? size));
                        usedFrame = true;
                    }
                    var shortSide = Math.Min(width, height); var longSide = Math.Max(width, height);
                    // An occurrence with no size is kept only for keyword names whose short side
                    // is at least MinSideLength and whose aspect is within MaxScaleRatio. A zero
                    // short side is rejected before the division.
                    if (!size.HasValue)
                    {
                        if (!keywordName) continue;
                        if (shortSide < options.MinSideLength) continue;
                        if (shortSide <= 0d || longSide / shortSide > options.MaxScaleRatio) continue;
                    }
                    // For named frames whose name fails NameValidator, a dynamic or layout-fit
                    // size overrides whatever the chain chose, unless the name candidate matched.
                    if (!matchedByName && namedFrame && !NameValidator.MatchesNamePattern(blockName) && dynamicSize.HasValue) size = dynamicSize;
                    // Names listed in AllowedSheetNames are dropped at the end unless a keyword, a
                    // large-sheet match or a layer frame vouches for them.
                    if (ScaleResolver.AnyPatternMatches(blockName, options.AllowedSheetNames) && !keywordName && !isLargeSheet && !layerFrame) continue;
                    // The reported ScaleFactor is the paper short side (Width), not the scale (Multiplier),
                    // and Rotation takes the paper long side. When nothing matched, both are 0 and
                    // the paper size is the empty-name fallback.
                    results.Add(new SheetInfo { Title = blockRef.Layer, Width = width, Height = height, Extents = extents, PaperSize = size?.Name ?? LazyStrings.GetString42(), ScaleFactor = size?.Width ?? 0d, Rotation = size?.Length ?? 0d, ViewportId = occurrence.BlockId, SheetId = occurrence.EntityId, LayoutName = occurrence.LayoutName, Layout = EntityKind.A, Weight = blockRef.Rotation, Label = blockName, IsSelected = usedFrame, IsPrinted = hasTitleBlock, IsDuplicate = usedChildExtents });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Unions the extents of the visible children of the reference's record in target space. It
        /// returns true only when at least two children contributed, and count reports how many
        /// did.
        /// </summary>
        private static bool TryGetChildExtents(Transaction tr, BlockReference blockRef, Matrix3d transform, out Extents3d extents, out int count)
        {
            extents = new Extents3d();
            count = 0;
            try
            {
                var recordId = blockRef.BlockTableRecord;
                // BlockTableRecord is tried first. The dynamic base is used only when that id is
                // null.
                if (recordId.IsNull && blockRef.IsDynamicBlock) recordId = blockRef.DynamicBlockTableRecord;
                if (recordId.IsNull) return false;
                var record = tr.GetObject(recordId, OpenMode.ForRead) as BlockTableRecord;
                if (record == null || record.IsLayout) return false;
                // Applying the occurrence transform after BlockTransform takes child geometry from
                // block space straight into target space.
                var blockTransform = transform * blockRef.BlockTransform;
                var found = false;
                foreach (var childId in record)
                {
                    Entity child;
                    try { child = tr.GetObject(childId, OpenMode.ForRead) as Entity; }
                    catch { continue; }
                    // Invisible children are left out, and so are children that cannot be opened,
                    // measured or transformed, so one bad entity does not cancel the union.
                    if (child == null || !child.Visible) continue;
                    if (!ScaleResolver.TryGetGeometricExtents(child, out var childExtents)) continue;
                    try { childExtents.TransformBy(blockTransform); }
                    catch { continue; }
                    if (!found) { extents = childExtents; found = true; }
                    else extents.AddExtents(childExtents);
                    count++;
                }
                return found && count >= 2;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the name of the base definition for dynamic blocks. It gives the fallback string
        /// for a null record id, a null name or any exception, so callers never receive null from
        /// it.
        /// </summary>
        internal static string GetBlockName(Transaction tr, BlockReference blockRef)
        {
            try
            {
                var recordId = blockRef.IsDynamicBlock ? blockRef.DynamicBlockTableRecord : blockRef.BlockTableRecord;
                if (recordId.IsNull) return LazyStrings.GetString42();
                var record = (BlockTableRecord)tr.GetObject(recordId, OpenMode.ForRead);
                return record.Name ?? LazyStrings.GetString42();
            }
            catch
            {
                return LazyStrings.GetString42();
            }
        }

        /// <summary>
        /// Decides from its contents whether a block definition is a title-block sheet. External
        /// references and layouts are rejected, and any exception gives false.
        /// </summary>
        private static bool HasTitleBlockContent(Transaction tr, BlockReference blockRef, double unitScale, SizingOptions options)
        {
            try
            {
                var recordId = blockRef.IsDynamicBlock ? blockRef.BlockTableRecord : blockRef.BlockTableRecord;
                if (recordId.IsNull) return false;
                var record = tr.GetObject(recordId, OpenMode.ForRead) as BlockTableRecord;
                if (record == null || record.IsLayout || record.IsFromExternalReference) return false;

                int entityCount = 0;
                // These flags collect evidence over all children. frameLayer and sizedFrame may
                // come from different polylines.
                bool frameLayer = false, sizedFrame = false, titleMarker = false, drawingMarker = false, scaleMarker = false;
                foreach (var childId in record)
                {
                    var child = tr.GetObject(childId, OpenMode.ForRead) as Entity;
                    if (child == null) continue;
                    entityCount++;
                    // Polylines are measured through BlockTransform and unitScale only, without
                    // the occurrence transform; this is the reason the caller caches by scale.
                    if (child is Polyline polyline && ScaleResolver.TryGetVertices(polyline))
                    {
                        SheetExtractor.MeasureCorners(polyline, blockRef.BlockTransform, unitScale, out var polyWidth, out var polyHeight);
                        var polySize = ScaleResolver.MatchSheetSize(polyWidth, polyHeight, options);
                        var layer = (polyline.Layer ?? LazyStrings.GetString42()).ToUpperInvariant();
                        // A polyline counts as a frame-layer polyline if its layer matches
                        // ExtendedPaperNames or contains either of two fixed markers after
                        // upper-casing.
                        var isFrameLayer = ScaleResolver.AnyPatternMatches(polyline.Layer, options.ExtendedPaperNames) || layer.Contains(LazyStrings.aDW()) || layer.Contains(LazyStrings.aDw());
                        if (isFrameLayer) frameLayer = true;
                        if (polySize.HasValue && Math.Min(polyWidth, polyHeight) >= options.MinSideLength) sizedFrame = true;
                    }
                    // Attribute definitions contribute tag and default text joined by the
                    // separator, and single- and multi-line text contribute their content. Other
                    // entities contribute the fallback string, which the whitespace check below is
                    // expected to skip.
                    var text = child is AttributeDefinition attDef ? attDef.Tag + LazyStrings.GetString78() + attDef.TextString : child is DBText dbText ? dbText.TextString : child is MText mText ? mText.Text : LazyStrings.GetString42();
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        // The separator is removed after upper-casing, so a marker split by it in
                        // the source text can still match.
                        var upper = text.ToUpperInvariant().Replace(LazyStrings.GetString78(), LazyStrings.GetString42());
                        if (upper.Contains(LazyStrings.LoadString700()) || upper.Contains(LazyStrings.aDX()) || upper.Contains(LazyStrings.zk()) || upper.Contains(LazyStrings.aDD())) drawingMarker = true;
                        if (upper.Contains(LazyStrings.LoadString729()) || upper.Contains(LazyStrings.aAY()) || upper.Contains(LazyStrings.aAw())) scaleMarker = true;
                        if (upper.Contains(LazyStrings.LoadString700()) || upper.Contains(LazyStrings.aDX()) || upper.Contains(LazyStrings.zk()) || upper.Contains(LazyStrings.aAB()) || upper.Contains(LazyStrings.YR())) titleMarker = true;
                    }
                }
                // First route: at least 10 entities, a frame-layer polyline, a polyline of matched
                // sheet size and a title marker.
                var isTitleFrame = entityCount >= 10 && frameLayer && sizedFrame && titleMarker;
                if (isTitleFrame) return true;
                // Second route: at least 10 entities with both drawing and scale markers. It also
                // needs the reference's extents, scaled by unitScale, to have a short side of at
                // least 5000 and to match a sheet size.
                if (!(entityCount >= 10 && drawingMarker && scaleMarker)) return false;
                if (!ScaleResolver.TryGetGeometricExtents(blockRef, out var blockExtents)) return false;
                var width = Math.Abs(blockExtents.MaxPoint.X - blockExtents.MinPoint.X) * unitScale;
                var height = Math.Abs(blockExtents.MaxPoint.Y - blockExtents.MinPoint.Y) * unitScale;
                return Math.Min(width, height) >= 5000d && ScaleResolver.MatchSheetSize(width, height, options).HasValue;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Quick test that returns true at the first text child containing any of the markers
        /// HasTitleBlockContent looks for. Any exception ends the scan with false.
        /// </summary>
        private static bool HasTitleText(Transaction tr, ObjectId recordId)
        {
            try
            {
                if (recordId.IsNull) return false;
                var record = tr.GetObject(recordId, OpenMode.ForRead) as BlockTableRecord;
                if (record == null || record.IsLayout || record.IsFromExternalReference) return false;
                foreach (var childId in record)
                {
                    var child = tr.GetObject(childId, OpenMode.ForRead) as Entity;
                    var text = child is AttributeDefinition attDef ? attDef.Tag + LazyStrings.GetString78() + attDef.TextString : child is DBText dbText ? dbText.TextString : child is MText mText ? mText.Text : string.Empty;
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    var upper = text.ToUpperInvariant().Replace(LazyStrings.GetString78(), string.Empty);
                    if (upper.Contains(LazyStrings.LoadString700()) || upper.Contains(LazyStrings.LoadString729()) || upper.Contains(LazyStrings.YR()) || upper.Contains(LazyStrings.aDX()) || upper.Contains(LazyStrings.zk()) || upper.Contains(LazyStrings.aDD()) || upper.Contains(LazyStrings.aAY()) || upper.Contains(LazyStrings.aAw()) || upper.Contains(LazyStrings.aAB())) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Compares against five fixed paper sizes from largest to smallest and returns the first
        /// match with multiplier 1. Tolerance is the larger of AbsoluteTolerance and RatioTolerance
        /// times the side. For example, a RatioTolerance of 0.01 on the 297 side gives a tolerance
        /// of at least 2.97.
        /// </summary>
        private static SheetSize? MatchStandardSize(double width, double height, SizingOptions options)
        {
            double shortSide = Math.Min(width, height), longSide = Math.Max(width, height);
            var sizes = new []
            {
                new { Label = LazyStrings.GetString171(), Short = 841d, Long = 1189d },
                new { Label = LazyStrings.GetString170(), Short = 594d, Long = 841d },
                new { Label = LazyStrings.GetString169(), Short = 420d, Long = 594d },
                new { Label = LazyStrings.GetString168(), Short = 297d, Long = 420d },
                new { Label = LazyStrings.GetString167(), Short = 210d, Long = 297d }
            };
            foreach (var entry in sizes)
            {
                double shortTolerance = Math.Max(options.AbsoluteTolerance, entry.Short * options.RatioTolerance);
                double longTolerance = Math.Max(options.AbsoluteTolerance, entry.Long * options.RatioTolerance);
                if (Math.Abs(shortSide - entry.Short) <= shortTolerance && Math.Abs(longSide - entry.Long) <= longTolerance)
                    return new SheetSize { Name = entry.Label, Width = entry.Short, Length = entry.Long, Multiplier = 1d };
            }
            // When no fixed size fits, the generic matcher is used, so a scaled sheet can still
            // get a size.
            return ScaleResolver.MatchSheetSize(width, height, options);
        }

        /// <summary>
        /// True when the name contains any of a set of fixed markers, some compared as written and
        /// some after upper-casing. It is also true when the upper-cased name equals one marker or
        /// starts with another. Null or blank names are false.
        /// </summary>
        private static bool HasSheetKeyword(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var upper = name.ToUpperInvariant();
            return name.Contains(LazyStrings.RV()) || name.Contains(LazyStrings.xk()) || name.Contains(LazyStrings.xL()) || name.Contains(LazyStrings.xl()) || name.Contains(LazyStrings.xM()) || name.Contains(LazyStrings.xm()) || name.Contains(LazyStrings.aDx()) || name.Contains(LazyStrings.aDY()) || upper == LazyStrings.yH() || upper.Contains(LazyStrings.Rw()) || upper.Contains(LazyStrings.RW()) || upper.Contains(LazyStrings.Rv()) || upper.Contains(LazyStrings.xN()) || upper.Contains(LazyStrings.xn()) || upper.StartsWith(LazyStrings.aDy());
        }

        /// <summary>
        /// A drawing name matches the RY pattern, does not start with either prefix, and is not in
        /// AllowedSheetNames unless it also has a sheet keyword. In Apply, prefixed names take the
        /// hasPrefix and large-sheet path instead.
        /// </summary>
        internal static bool IsDrawingName(string name, SizingOptions options)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (ScaleResolver.AnyPatternMatches(name, options.AllowedSheetNames) && !HasSheetKeyword(name)) return false;
            var upper = name.ToUpperInvariant();
            if (upper.StartsWith(LazyStrings.RX()) || upper.StartsWith(LazyStrings.Rx())) return false;
            return Regex.IsMatch(upper, LazyStrings.RY(), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Picks the first paper pattern that the name matches, from largest size to smallest. It
        /// then returns the first scale in ScaleCandidates order that fits, not the closest one.
        /// </summary>
        private static SheetSize? MatchNamedSize(string name, double width, double height, SizingOptions options)
        {
            if (string.IsNullOrWhiteSpace(name) || (!HasSheetKeyword(name) && !IsDrawingName(name, options))) return null;
            var upper = name.ToUpperInvariant();
            string paperName; double paperShort; double paperLong;
            if (Regex.IsMatch(upper, LazyStrings.aDZ(), RegexOptions.IgnoreCase)) { paperName = LazyStrings.GetString171(); paperShort = 841d; paperLong = 1189d; }
            else if (Regex.IsMatch(upper, LazyStrings.aDz(), RegexOptions.IgnoreCase)) { paperName = LazyStrings.GetString170(); paperShort = 594d; paperLong = 841d; }
            else if (Regex.IsMatch(upper, LazyStrings.adA(), RegexOptions.IgnoreCase)) { paperName = LazyStrings.GetString169(); paperShort = 420d; paperLong = 594d; }
            else if (Regex.IsMatch(upper, LazyStrings.ada(), RegexOptions.IgnoreCase)) { paperName = LazyStrings.GetString168(); paperShort = 297d; paperLong = 420d; }
            else if (Regex.IsMatch(upper, LazyStrings.adB(), RegexOptions.IgnoreCase)) { paperName = LazyStrings.GetString167(); paperShort = 210d; paperLong = 297d; }
            else return null;

            double shortSide = Math.Min(width, height), longSide = Math.Max(width, height);
            // Zero or negative measurements yield no size.
            if (shortSide <= 0d || longSide <= 0d) return null;
            foreach (var scale in options.ScaleCandidates)
            {
                double scaledShort = paperShort * scale;
                double scaledLong = paperLong * scale;
                // The short side must agree with the scaled paper short side within the larger of
                // the absolute and relative tolerance before the long side is looked at.
                if (Math.Abs(shortSide - scaledShort) > Math.Max(options.AbsoluteTolerance, scaledShort * options.RatioTolerance)) continue;
                double ratio = scaledLong > 0d ? longSide / scaledLong : 0d;
                if (Math.Abs(longSide - scaledLong) <= Math.Max(options.AbsoluteTolerance, scaledLong * options.RatioTolerance))
                    return new SheetSize { Name = string.Format(LazyStrings.adb(), paperName, scale), Width = paperShort, Length = paperLong, Multiplier = scale };
                // An extended sheet has a long-side ratio between 1.18 and MaxScaleRatio, near a
                // standard extension. Length is the measured long side divided by scale. For
                // example, paper 420 by 594 at scale 50 measured as 21000 by 37125 gives a ratio
                // of 1.25 and a Length of 742.5.
                if (ratio >= 1.18 && ratio <= options.MaxScaleRatio && IsExtensionRatio(ratio))
                    return new SheetSize { Name = string.Format(LazyStrings.adC(), paperName, scale), Width = paperShort, Length = longSide / scale, Multiplier = scale };
            }
            return null;
        }

        /// <summary>
        /// Scores every paper size the name suggests, or all five sizes if the name suggests none,
        /// against every scale and extension factor, and keeps the lowest score.
        /// </summary>
        private static bool TryMatchCandidateSize(string name, double width, double height, SizingOptions options, out SheetSize? size)
        {
            size = null;
            double shortSide = Math.Min(width, height);
            double longSide = Math.Max(width, height);
            // The measured sheet must have a short side of at least MinSideLength and an aspect
            // within MaxScaleRatio. Dividing by at least 1 keeps sub-unit sides from inflating the
            // aspect.
            if (shortSide < options.MinSideLength || longSide <= 0d || longSide / Math.Max(1d, shortSide) > options.MaxScaleRatio) return false;
            var candidates = new List<Tuple<string, double, double>>();
            string upperName = (name ?? LazyStrings.GetString42()).ToUpperInvariant();
            bool namedMatch = false;
            void AddCandidate(string entryLabel, double entryShort, double entryLong)
            {
                candidates.Add(Tuple.Create(entryLabel, entryShort, entryLong));
            }
            // Unlike MatchNamedSize, every pattern that matches adds its size, so a name that fits
            // several patterns competes across all of them.
            if (Regex.IsMatch(upperName, LazyStrings.aDZ(), RegexOptions.IgnoreCase)) { AddCandidate(LazyStrings.GetString171(), 841d, 1189d); namedMatch = true; }
            if (Regex.IsMatch(upperName, LazyStrings.aDz(), RegexOptions.IgnoreCase)) { AddCandidate(LazyStrings.GetString170(), 594d, 841d); namedMatch = true; }
            if (Regex.IsMatch(upperName, LazyStrings.adA(), RegexOptions.IgnoreCase)) { AddCandidate(LazyStrings.GetString169(), 420d, 594d); namedMatch = true; }
            if (Regex.IsMatch(upperName, LazyStrings.ada(), RegexOptions.IgnoreCase)) { AddCandidate(LazyStrings.GetString168(), 297d, 420d); namedMatch = true; }
            if (Regex.IsMatch(upperName, LazyStrings.adB(), RegexOptions.IgnoreCase)) { AddCandidate(LazyStrings.GetString167(), 210d, 297d); namedMatch = true; }
            if (!namedMatch) { AddCandidate(LazyStrings.GetString171(), 841d, 1189d); AddCandidate(LazyStrings.GetString170(), 594d, 841d); AddCandidate(LazyStrings.GetString169(), 420d, 594d); AddCandidate(LazyStrings.GetString168(), 297d, 420d); AddCandidate(LazyStrings.GetString167(), 210d, 297d); }

            // Factor 1 is the plain sheet; the others stretch only the long side.
            var extensionFactors = new[] { 1d, 1.25d, 1.50d, 1.75d, 2.00d, 2.50d, 3.00d };
            SheetSize? best = null;
            double bestScore = double.MaxValue;
            foreach (var candidate in candidates)
            {
                string label = candidate.Item1;
                double paperShort = candidate.Item2;
                double paperLong = candidate.Item3;
                foreach (var scale in options.ScaleCandidates)
                {
                    double scaledShort = paperShort * scale;
                    // Tolerances have floors of 6 on the short side and 10 on the long side, and
                    // the ratio tolerance is never taken below 0.006.
                    double shortTolerance = Math.Max(options.AbsoluteTolerance, Math.Max(6d, scaledShort * Math.Max(options.RatioTolerance, 0.006)));
                    if (Math.Abs(shortSide - scaledShort) > shortTolerance) continue;
                    double scaledLong = paperLong * scale;
                    foreach (var factor in extensionFactors)
                    {
                        double extendedLong = scaledLong * factor;
                        double longTolerance = Math.Max(options.AbsoluteTolerance, Math.Max(10d, extendedLong * Math.Max(options.RatioTolerance, 0.006)));
                        // The score is the sum of the relative errors on both sides. For example,
                        // 2970 by 4200 against 297 by 420 at scale 10 scores 0 at factor 1, while
                        // factor 1.25 (5250) falls outside the tolerance.
                        double score = (Math.Abs(longSide - extendedLong) / Math.Max(1d, extendedLong)) + (Math.Abs(shortSide - scaledShort) / Math.Max(1d, scaledShort));
                        // A strict less-than keeps the first candidate found when two scores tie.
                        if (Math.Abs(longSide - extendedLong) <= longTolerance && score < bestScore)
                        {
                            // Factors above 1.001 take the extended label format; factor 1 takes
                            // the plain one.
                            string sizeLabel = factor > 1.001 ? string.Format(LazyStrings.adC(), label, scale) : string.Format(LazyStrings.adb(), label, scale);
                            best = new SheetSize { Name = sizeLabel, Width = paperShort, Length = paperLong * factor, Multiplier = scale };
                            bestScore = score;
                        }
                    }
                }
            }
            if (!best.HasValue) return false;
            size = best;
            return true;
        }

        /// <summary>
        /// Accepts a very large prefixed sheet: short side at least 10000, long side at least 14000
        /// and aspect between 1.32 and 1.52, which contains 1189/841, about 1.414. The generic size
        /// match must succeed and its name must not contain one fixed marker.
        /// </summary>
        private static bool TryMatchLargeSheet(string name, double width, double height, SizingOptions options, out SheetSize? size)
        {
            size = null;
            if (string.IsNullOrWhiteSpace(name)) return false;
            string upperName = name.ToUpperInvariant();
            double shortSide = Math.Min(width, height), longSide = Math.Max(width, height);
            if (shortSide < 10000 || longSide < 14000) return false;
            if (shortSide <= 0 || longSide / shortSide < 1.32 || longSide / shortSide > 1.52) return false;
            var match = ScaleResolver.MatchSheetSize(width, height, options);
            if (!match.HasValue) return false;
            string label = match.Value.Name ?? LazyStrings.GetString42();
            if (label.Contains(LazyStrings.LookupString1169())) return false;
            bool hasPrefix = upperName.StartsWith(LazyStrings.RX()) || upperName.StartsWith(LazyStrings.Rx());
            if (!hasPrefix) return false;
            size = match;
            return true;
        }

        /// <summary>
        /// True when the measured sides agree with the size's Width and Length times its
        /// Multiplier, each within the larger of the absolute and relative tolerance. Sizes with a
        /// non-positive part never match.
        /// </summary>
        private static bool MatchesScaledSize(double width, double height, SheetSize size, SizingOptions options)
        {
            if (size.Width <= 0d || size.Length <= 0d || size.Multiplier <= 0d) return false;
            double shortSide = Math.Min(width, height);
            double longSide = Math.Max(width, height);
            double scaledShort = size.Width * size.Multiplier;
            double scaledLong = size.Length * size.Multiplier;
            double shortTolerance = Math.Max(options.AbsoluteTolerance, scaledShort * options.RatioTolerance);
            double longTolerance = Math.Max(options.AbsoluteTolerance, scaledLong * options.RatioTolerance);
            return Math.Abs(shortSide - scaledShort) <= shortTolerance && Math.Abs(longSide - scaledLong) <= longTolerance;
        }

        /// <summary>
        /// Compares the extents (outer) with the frame polyline (inner) by area ratio, per-side
        /// ratio and centre offset. Degenerate boxes give false.
        /// </summary>
        private static bool ExtentsAgree(Extents3d outer, Extents3d inner, SizingOptions options)
        {
            try
            {
                double outerWidth = outer.MaxPoint.X - outer.MinPoint.X;
                double outerHeight = outer.MaxPoint.Y - outer.MinPoint.Y;
                double innerWidth = inner.MaxPoint.X - inner.MinPoint.X;
                double innerHeight = inner.MaxPoint.Y - inner.MinPoint.Y;
                if (outerWidth <= 0 || outerHeight <= 0 || innerWidth <= 0 || innerHeight <= 0) return false;
                // The area ratio can exceed 1 when the inner box is larger, so this test only
                // rejects a frame that is much smaller than the outer box.
                double areaRatio = (innerWidth * innerHeight) / (outerWidth * outerHeight);
                if (areaRatio < options.NarrowFitRatio) return false;
                double widthRatio = Math.Min(innerWidth, outerWidth) / Math.Max(innerWidth, outerWidth);
                double heightRatio = Math.Min(innerHeight, outerHeight) / Math.Max(innerHeight, outerHeight);
                // Each side must keep at least WideFitRatio of the longer one. For example, 980
                // against 1000 gives 0.98.
                if (widthRatio < options.WideFitRatio || heightRatio < options.WideFitRatio) return false;
                double outerCenterX = (outer.MinPoint.X + outer.MaxPoint.X) * 0.5;
                double outerCenterY = (outer.MinPoint.Y + outer.MaxPoint.Y) * 0.5;
                double innerCenterX = (inner.MinPoint.X + inner.MaxPoint.X) * 0.5;
                double innerCenterY = (inner.MinPoint.Y + inner.MaxPoint.Y) * 0.5;
                double distance = Math.Sqrt((outerCenterX - innerCenterX) * (outerCenterX - innerCenterX) + (outerCenterY - innerCenterY) * (outerCenterY - innerCenterY));
                double outerShort = Math.Min(outerWidth, outerHeight);
                // The centre offset is limited to Tolerance times the outer short side, so for a
                // 700-high outer box and a Tolerance of 0.05 the centres may lie up to 35 apart.
                return distance <= outerShort * options.Tolerance;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Picks the highest-scoring visible polyline in the reference's record. Its extents are
        /// returned in target space, and its width and height are multiplied by unitScale.
        /// </summary>
        private static bool TryFindFramePolyline(Transaction tr, BlockReference blockRef, Matrix3d transform, double unitScale, SizingOptions options, out Extents3d extents, out double width, out double height, out SheetSize? size)
        {
            extents = new Extents3d();
            width = height = 0d;
            size = null;
            try
            {
                var recordId = blockRef.BlockTableRecord;
                if (recordId.IsNull && blockRef.IsDynamicBlock) recordId = blockRef.DynamicBlockTableRecord;
                if (recordId.IsNull) return false;
                var record = tr.GetObject(recordId, OpenMode.ForRead) as BlockTableRecord;
                if (record == null || record.IsLayout) return false;
                var blockTransform = transform * blockRef.BlockTransform;
                double bestScore = 0d; bool found = false;
                foreach (var childId in record)
                {
                    var polyline = tr.GetObject(childId, OpenMode.ForRead) as Polyline;
                    if (polyline == null || !polyline.Visible || !ScaleResolver.TryGetVertices(polyline)) continue;
                    if (!ScaleResolver.TryGetGeometricExtents(polyline, out var polyExtents)) continue;
                    polyExtents.TransformBy(blockTransform);
                    SheetExtractor.MeasureCorners(polyline, blockTransform, unitScale, out double polyWidth, out double polyHeight);
                    double shortSide = Math.Min(polyWidth, polyHeight), longSide = Math.Max(polyWidth, polyHeight);
                    // Polylines shorter than MinSideLength on their short side, or narrower than
                    // MaxAspectRatio allows, are not frame candidates.
                    if (shortSide < options.MinSideLength || longSide / shortSide > options.MaxAspectRatio) continue;
                    var polySize = ScaleResolver.MatchSheetSize(polyWidth, polyHeight, options);
                    double area = (polyExtents.MaxPoint.X - polyExtents.MinPoint.X) * (polyExtents.MaxPoint.Y - polyExtents.MinPoint.Y);
                    bool onFrameLayer = ScaleResolver.AnyPatternMatches(polyline.Layer, options.ExtendedPaperNames);
                    // The score is area × (1 + 10 for a size match + 3 for a frame layer). A
                    // size-matched polyline of area A scores 11A and outranks an unmatched one up
                    // to eleven times its area.
                    double score = area + (polySize.HasValue ? area * 10d : 0d) + (onFrameLayer ? area * 3d : 0d);
                    if (!found || score > bestScore) { bestScore = score; extents = polyExtents; width = polyWidth; height = polyHeight; size = polySize; found = true; }
                }
                return found;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a scale label from a dynamic property and, if one parses, resizes extents, width
        /// and height through ApplyScaleInfo.
        /// </summary>
        private static bool TryApplyDynamicScale(BlockReference blockRef, double frameShortSide, ref Extents3d extents, ref double width, ref double height, double unitScale, SizingOptions options, out SheetSize size)
        {
            size = default(SheetSize);
            if (blockRef == null || !blockRef.IsDynamicBlock) return false;
            if (!TryReadScaleInfo(blockRef, out var info)) return false;
            return ApplyScaleInfo(blockRef, info, frameShortSide, ref extents, ref width, ref height, unitScale, options, out size);
        }

        /// <summary>
        /// The first pass parses each property value alone; the second parses name, separator and
        /// value together. The first success in either pass wins.
        /// </summary>
        private static bool TryReadScaleInfo(BlockReference blockRef, out ScaleInfo info)
        {
            info = default(ScaleInfo);
            try
            {
                var properties = blockRef.DynamicBlockReferencePropertyCollection;
                if (properties == null) return false;
                foreach (DynamicBlockReferenceProperty property in properties)
                {
                    string value = property.Value == null ? LazyStrings.GetString42() : property.Value.ToString();
                    if (TryParseScaleInfo(value, out info)) return true;
                }
                foreach (DynamicBlockReferenceProperty property in properties)
                {
                    string text = property.PropertyName + LazyStrings.GetString78() + (property.Value == null ? LazyStrings.GetString42() : property.Value.ToString());
                    if (TryParseScaleInfo(text, out info)) return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Parses a short scale text: the text is trimmed, must be at most 40 characters and must
        /// match the adD pattern. Label is a fixed prefix plus one captured group.
        /// </summary>
        private static bool TryParseScaleInfo(string text, out ScaleInfo info)
        {
            info = default(ScaleInfo);
            if (string.IsNullOrWhiteSpace(text)) return false;
            var trimmed = text.Trim();
            if (trimmed.Length > 40) return false;
            var match = Regex.Match(trimmed, LazyStrings.adD());
            if (!match.Success) return false;
            info.Label = LazyStrings.Ot() + match.Groups[LazyStrings.@add()].Value;
            info.Text = trimmed;
            info.Ratio = 0d;
            // The extension comes from a numerator and denominator pair when both groups captured
            // and the denominator is positive, otherwise from a percentage group. With neither, it
            // stays 0.
            if (match.Groups[LazyStrings.adE()].Success && match.Groups[LazyStrings.ade()].Success)
            {
                if (double.TryParse(match.Groups[LazyStrings.adE()].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double numerator) &&
                    double.TryParse(match.Groups[LazyStrings.ade()].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double denominator) &&
                    denominator > 0d)
                {
                    info.Ratio = numerator / denominator;
                }
            }
            else if (match.Groups[LazyStrings.adF()].Success)
            {
                if (double.TryParse(match.Groups[LazyStrings.adF()].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double percent))
                {
                    // Values above 1 and up to 100 are read as percentages, so 25 becomes 0.25. A
                    // value of 1 stays 1, a full extra length.
                    if (percent > 1d && percent <= 100d) percent = percent / 100d;
                    info.Ratio = percent;
                }
            }
            // Extensions outside 0 to 3 reject the whole text.
            if (info.Ratio < 0d || info.Ratio > 3d) return false;
            return true;
        }

        /// <summary>
        /// Rebuilds the sheet from the paper size named by the label, the nearest candidate scale
        /// and the extension ratio. The result is anchored to a corner of the current extents
        /// chosen by orientation and rotation.
        /// </summary>
        private static bool ApplyScaleInfo(BlockReference blockRef, ScaleInfo info, double frameShortSide, ref Extents3d extents, ref double width, ref double height, double unitScale, SizingOptions options, out SheetSize size)
        {
            size = default(SheetSize);
            if (unitScale <= 0d) return false;
            if (!TryGetPaperSize(info.Label, out double paperShort, out double paperLong)) return false;
            double currentWidth = width, currentHeight = height;
            if (currentWidth <= 0d || currentHeight <= 0d) return false;
            double shortSide = Math.Min(currentWidth, currentHeight);
            // The frame polyline's short side, when present, sets the scale; otherwise the
            // measured short side does.
            double referenceSide = frameShortSide > 0d ? frameShortSide : shortSide;
            double rawScale = referenceSide / paperShort;
            double scale = NearestScale(rawScale, options);
            if (scale <= 0d) return false;
            // The extension stretches only the long side. For example, 594 by 841 with ratio 0.25
            // at scale 100 gives 59400 by 105125.
            double scaledShort = paperShort * scale, scaledLong = paperLong * (1d + info.Ratio) * scale;
            // Landscape is decided from the measured box, and the long side is laid along
            // whichever axis is longer.
            bool landscape = currentWidth >= currentHeight;
            double newWidth = landscape ? scaledLong : scaledShort, newHeight = landscape ? scaledShort : scaledLong;
            // The rebuilt sheet may exceed the measured box by at most 8% per side and may not
            // shrink below 20% of it.
            if (newWidth > currentWidth * 1.08 || newHeight > currentHeight * 1.08) return false;
            if (newWidth < currentWidth * 0.2 || newHeight < currentHeight * 0.2) return false;
            double drawingWidth = newWidth / unitScale, drawingHeight = newHeight / unitScale;
            var minPoint = extents.MinPoint; var maxPoint = extents.MaxPoint;
            double rotation;
            try { rotation = blockRef == null ? 0d : blockRef.Rotation; }
            catch { rotation = 0d; }
            // Rotation in radians is brought into 0 to 360 degrees, so that for example -π/2
            // becomes 270.
            double degrees = (rotation * 180d / Math.PI) % 360d;
            if (degrees < 0d) degrees += 360d;
            // Near 270° in portrait the sheet hangs from the top-left corner, and near 180° in
            // landscape from the top-right. In all other cases it grows from the minimum corner.
            if (!landscape && degrees > 225d && degrees < 315d)
                extents = new Extents3d(new Point3d(minPoint.X, maxPoint.Y - drawingHeight, minPoint.Z), new Point3d(minPoint.X + drawingWidth, maxPoint.Y, maxPoint.Z));
            else if (landscape && degrees > 135d && degrees < 225d)
                extents = new Extents3d(new Point3d(maxPoint.X - drawingWidth, maxPoint.Y - drawingHeight, minPoint.Z), maxPoint);
            else
                extents = new Extents3d(minPoint, new Point3d(minPoint.X + drawingWidth, minPoint.Y + drawingHeight, maxPoint.Z));
            width = newWidth; height = newHeight;
            // An extended sheet is labelled with its source text minus the separator, and a plain
            // one with the paper label.
            string text = string.IsNullOrWhiteSpace(info.Text) ? info.Label : info.Text.Replace(LazyStrings.GetString78(), LazyStrings.GetString42());
            string label = info.Ratio > 0.001 ? string.Format(LazyStrings.adb(), text, scale) : string.Format(LazyStrings.adb(), info.Label, scale);
            size = new SheetSize { Name = label, Width = paperShort, Length = paperLong * (1d + info.Ratio), Multiplier = scale };
            return true;
        }

        /// <summary>
        /// Maps a trimmed, upper-cased paper label to its short and long side; any other label
        /// returns false with zeros.
        /// </summary>
        private static bool TryGetPaperSize(string name, out double shortSide, out double longSide)
        {
            shortSide = longSide = 0d;
            string upperName;
            switch (upperName = (name ?? LazyStrings.GetString42()).Trim().ToUpperInvariant())
            {
                case var s1 when s1 == LazyStrings.GetString171(): shortSide = 841d; longSide = 1189d; return true;
                case var s2 when s2 == LazyStrings.GetString170(): shortSide = 594d; longSide = 841d; return true;
                case var s3 when s3 == LazyStrings.GetString169(): shortSide = 420d; longSide = 594d; return true;
                case var s4 when s4 == LazyStrings.GetString168(): shortSide = 297d; longSide = 420d; return true;
                case var s5 when s5 == LazyStrings.GetString167(): shortSide = 210d; longSide = 297d; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Returns the candidate closest in relative terms, or 0 if even that candidate is more
        /// than 8% away. For example, 98 against 100 differs by 0.02 and yields 100.
        /// </summary>
        private static double NearestScale(double value, SizingOptions options)
        {
            if (value <= 0d) return 0d;
            double best = 0d; double bestDiff = double.MaxValue;
            foreach (double candidate in options.ScaleCandidates)
            {
                // Dividing by at least 1 makes the difference relative for large candidates and
                // absolute for candidates below 1.
                double diff = Math.Abs(value - candidate) / Math.Max(1d, candidate);
                if (diff < bestDiff) { bestDiff = diff; best = candidate; }
            }
            return bestDiff <= 0.08 ? best : 0d;
        }

        /// <summary>
        /// For drawing names, fits a whole-number scale of the named paper size inside the measured
        /// box. The named paper may be extended by a length found in the name or inferred from the
        /// geometry.
        /// </summary>
        private static bool TryFitNamedLayout(string name, ref Extents3d extents, ref double width, ref double height, double unitScale, SizingOptions options, out SheetSize size)
        {
            var builder = new ScaleCandidateBuilder();
            builder.Options = options;
            size = default(SheetSize);
            if (string.IsNullOrWhiteSpace(name)) return false;
            string upperName = name.ToUpperInvariant();
            // Prefixed names and names that fail the RY pattern are left to the other matchers.
            if (upperName.StartsWith(LazyStrings.RX()) || name.StartsWith(LazyStrings.Rx())) return false;
            if (!Regex.IsMatch(upperName, LazyStrings.RY(), RegexOptions.IgnoreCase)) return false;
            string paperName;
            if (Regex.IsMatch(upperName, LazyStrings.aDZ(), RegexOptions.IgnoreCase)) { paperName = LazyStrings.GetString171(); builder.Short = 841d; builder.Long = 1189d; }
            else if (Regex.IsMatch(upperName, LazyStrings.aDz(), RegexOptions.IgnoreCase)) { paperName = LazyStrings.GetString170(); builder.Short = 594d; builder.Long = 841d; }
            else if (Regex.IsMatch(upperName, LazyStrings.adA(), RegexOptions.IgnoreCase)) { paperName = LazyStrings.GetString169(); builder.Short = 420d; builder.Long = 594d; }
            else if (Regex.IsMatch(upperName, LazyStrings.ada(), RegexOptions.IgnoreCase)) { paperName = LazyStrings.GetString168(); builder.Short = 297d; builder.Long = 420d; }
            else if (Regex.IsMatch(upperName, LazyStrings.adB(), RegexOptions.IgnoreCase)) { paperName = LazyStrings.GetString167(); builder.Short = 210d; builder.Long = 297d; }
            else return false;
            builder.MeasuredWidth = width; builder.MeasuredHeight = height;
            if (builder.MeasuredWidth <= 0d || builder.MeasuredHeight <= 0d || unitScale <= 0d) return false;
            // Only names that pass NameValidator may carry an extra long side.
            builder.HasAdditionalLength = NameValidator.MatchesNamePattern(name); builder.ExtraLength = 0d;
            if (builder.HasAdditionalLength)
            {
                foreach (Match match in Regex.Matches(upperName, LazyStrings.adf()))
                {
                    if (!double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) continue;
                    // The first number in the name that lies between 1.05 times the paper long
                    // side and MaxScaleRatio times it is taken as the absolute extended length.
                    if (value > builder.Long * 1.05 && value < builder.Long * builder.Options.MaxScaleRatio) { builder.ExtraLength = value; break; }
                }
                // A number after '+' overrides that length. It is read up to the first character
                // that is not a digit or a point.
                int plusIndex = name.IndexOf('+');
                if (plusIndex >= 0)
                {
                    string tail = name.Substring(plusIndex + 1).Trim();
                    string digits = LazyStrings.GetString42();
                    foreach (char ch in tail)
                    {
                        if ((ch >= '0' && ch <= '9') || ch == '.') digits += ch.ToString(); else break;
                    }
                    if (double.TryParse(digits, NumberStyles.Float, CultureInfo.InvariantCulture, out double extra))
                    {
                        // As in TryParseScaleInfo, values above 1 and up to 100 are treated as
                        // percentages, so '+25' means 0.25.
                        if (extra > 1d && extra <= 100d) extra = extra / 100d;
                        // For the 594 by 841 paper at a quarter extension, the length is set to
                        // exactly 1051 rather than the computed 1051.25.
                        if (extra > 0d && extra <= 3d) { builder.ExtraLength = builder.Long * (1d + extra); if (paperName == LazyStrings.GetString170() && extra > 0.249 && extra < 0.251) builder.ExtraLength = 1051; }
                    }
                }
            }
            // When the name gave no usable length, one is inferred from the shape. For example,
            // 59400 by 105100 on 594 by 841 gives scale 100, length 1051 and extension 1.2497,
            // which lies near 1.25 and is therefore accepted.
            if (builder.HasAdditionalLength && builder.ExtraLength <= 0d)
            {
                double shortSide = Math.Min(builder.MeasuredWidth, builder.MeasuredHeight), longSide = Math.Max(builder.MeasuredWidth, builder.MeasuredHeight);
                double rawScale = shortSide / builder.Short;
                double roundedScale = Math.Round(rawScale);
                // The inferred scale must lie within 0.08 of a whole number.
                if (roundedScale > 0d && Math.Abs(rawScale - roundedScale) <= 0.08)
                {
                    double paperLong = longSide / roundedScale;
                    double extension = paperLong / builder.Long;
                    if (extension >= 1.18 && extension <= builder.Options.MaxScaleRatio && IsExtensionRatio(extension)) builder.ExtraLength = paperLong;
                }
            }
            builder.Candidates = new List<(double, double, double, double, double)>();
            // The four tries divide each measured side by each paper side and put the long side
            // along the matching axis. Each try becomes a candidate only if its rounded scale
            // fits.
            builder.TryAddCandidate(builder.MeasuredHeight / builder.Short, true);
            builder.TryAddCandidate(builder.MeasuredWidth / builder.Short, false);
            builder.TryAddCandidate(builder.MeasuredHeight / builder.Long, false);
            builder.TryAddCandidate(builder.MeasuredWidth / builder.Long, true);
            if (builder.Candidates.Count == 0) return false;
            // The highest score wins, and the standard-scale bonus in TryAddCandidate dominates
            // that score.
            var best = builder.Candidates.OrderByDescending(entry => entry.Item1).First();
            // The winning width and height are divided by unitScale back into drawing units before
            // the extents are rebuilt from the minimum corner.
            double drawingWidth = best.Item2 / unitScale, drawingHeight = best.Item3 / unitScale;
            var origin = extents.MinPoint;
            extents = new Extents3d(origin, new Point3d(origin.X + drawingWidth, origin.Y + drawingHeight, extents.MaxPoint.Z));
            width = best.Item2; height = best.Item3;
            // The size counts as extended when its paper long side is more than 1 unit past the
            // named paper's long side.
            bool extended = best.Item5 > builder.Long + 1d;
            size = new SheetSize { Name = extended ? string.Format(LazyStrings.adC(), paperName, best.Item4) : string.Format(LazyStrings.adb(), paperName, best.Item4), Width = builder.Short, Length = best.Item5, Multiplier = best.Item4 };
            return true;
        }

        /// <summary>
        /// True when the scale lies within 0.001 of one entry in a fixed list of common scales.
        /// </summary>
        private static bool IsStandardScale(double scale)
        {
            var standardScales = new double[] { 1d, 2d, 2.5d, 4d, 5d, 10d, 15d, 20d, 25d, 30d, 40d, 50d, 60d, 75d, 80d, 100d, 150d, 200d, 250d, 300d, 500d, 1000d };
            foreach (double standard in standardScales)
            {
                if (Math.Abs(scale - standard) < 0.001) return true;
            }
            return false;
        }

        /// <summary>
        /// True when the ratio lies within 0.04 of 1.25, 1.5, 2, 2.5 or 3; for example 1.27 passes
        /// and 1.3 does not.
        /// </summary>
        private static bool IsExtensionRatio(double ratio)
        {
            double[] ratios = new[] { 1.25d, 1.50d, 2d, 2.5d, 3d };
            foreach (double candidate in ratios)
            {
                if (Math.Abs(ratio - candidate) <= 0.04) return true;
            }
            return false;
        }

        /// <summary>
        /// Holds the shared state for TryFitNamedLayout. Options, paper sides, measured sides,
        /// extension settings and Candidates must all be set before TryAddCandidate runs, since it
        /// reads every one of them.
        /// </summary>
        private sealed class ScaleCandidateBuilder
        {
            public bool HasAdditionalLength;
            public double ExtraLength;
            public double Long;
            public double Short;
            public double MeasuredWidth;
            public double MeasuredHeight;
            public SizingOptions Options;
            public List<(double, double, double, double, double)> Candidates;

            /// <summary>
            /// Adds a tuple of score, width, height, scale and paper long side when the rounded
            /// scale gives a sheet that fits the measured box but does not already match it.
            /// </summary>
            internal void TryAddCandidate(double scale, bool longAlongWidth)
            {
                if (scale <= 0d) return;
                double rounded = Math.Round(scale);
                // Scales more than 0.08 away from a whole number are rejected. For example, 99.95
                // rounds to 100, while 99.5 is dropped.
                if (Math.Abs(scale - rounded) > 0.08) return;
                scale = rounded;
                if (scale <= 0d) return;
                // The extended length replaces the paper long side only when one was found.
                double paperLong = HasAdditionalLength && ExtraLength > 0d ? ExtraLength : Long;
                double scaledLong = paperLong * scale, scaledShort = Short * scale;
                double candidateWidth = longAlongWidth ? scaledLong : scaledShort, candidateHeight = longAlongWidth ? scaledShort : scaledLong;
                if (candidateWidth <= 0d || candidateHeight <= 0d) return;
                // A candidate may exceed the measured box by at most 2% per side.
                if (candidateWidth > MeasuredWidth * 1.02 || candidateHeight > MeasuredHeight * 1.02) return;
                double widthTolerance = Math.Max(Options.AbsoluteTolerance, candidateWidth * Options.RatioTolerance), heightTolerance = Math.Max(Options.AbsoluteTolerance, candidateHeight * Options.RatioTolerance);
                bool alreadyFits = Math.Abs(MeasuredWidth - candidateWidth) <= widthTolerance && Math.Abs(MeasuredHeight - candidateHeight) <= heightTolerance;
                // A candidate that already matches the measured box within tolerance is not added,
                // so a sheet that needs no refit yields no result here.
                if (alreadyFits) return;
                double area = candidateWidth * candidateHeight;
                // The bonus of 1e12 outweighs any area difference, so a standard scale always
                // outranks a non-standard one. Among equals, a larger area, and after that a
                // smaller deviation, wins.
                double standardBonus = IsStandardScale(scale) ? 1e12 : 0d;
                double deviation = Math.Abs(MeasuredWidth - candidateWidth) + Math.Abs(MeasuredHeight - candidateHeight);
                double score = standardBonus + area - deviation;
                Candidates.Add((score, candidateWidth, candidateHeight, scale, paperLong));
            }
        }

        /// <summary>
        /// Result of TryParseScaleInfo: Ratio is the long-side extension between 0 and 3, and Text
        /// is the trimmed source text.
        /// </summary>
        private struct ScaleInfo
        {
            public string Label;
            public double Ratio;
            public string Text;
        }
    }
}
