/*
 * Finds drawing-sheet frames among block references and appends one FrameCandidate per accepted
 * reference to the caller's list. Detect does all the work: it judges the block name (cached per
 * definition), the layer and, when those fail, the title-block text inside the definition. It then
 * chooses bounds from the reference's extents, its visible content or the best rectangle inside
 * the definition. Those bounds may be trimmed to an A0–A4 sheet size read from dynamic-block
 * parameters or the name, and a paper match is resolved through an ordered fallback chain. The
 * helpers share only the FrameDetectOptions thresholds, and all caches are local to one Detect
 * call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadBatchPrint.Core.Frames
{
    /// <summary>
    /// Holds no fields, so one instance can serve any number of Detect calls; the caches live
    /// inside Detect and are dropped when it returns.
    /// </summary>
    internal sealed class BlockNameStrategy : IFrameStrategy
    {
        public FrameSource Source { get { return FrameSource.BlockName; } }

        /// <summary>
        /// Scans items in order and appends to sink without clearing it. mmPerUnit turns drawing
        /// units into millimetres, and every size compared with an option value is in millimetres.
        /// An exception on any one reference skips only that reference.
        /// </summary>
        public void Detect(Transaction tr, IList<ScanItem> items, FrameDetectOptions opt,
                           double mmPerUnit, List<FrameCandidate> sink)
        {
            // These caches are keyed by the definition id, because many references share one
            // definition and the name-based facts depend only on the name.
            var nameCache = new Dictionary<ObjectId, string>();
            var nameLooksFrameCache = new Dictionary<ObjectId, bool>();
            var nameMatchesPatternCache = new Dictionary<ObjectId, bool>();
            var homogeneousWideFrameNameCache = new Dictionary<ObjectId, bool>();
            var likelyAutoBlockCache = new Dictionary<ObjectId, bool>();
            // Keyed by the reference's own BlockTableRecord rather than the dynamic base. For a
            // dynamic block that record can be an anonymous variant whose contents differ from the
            // base.
            var sheetDefinitionCache = new Dictionary<ObjectId, bool>();
            // The content test measures transformed sizes, so its cache key must include the
            // reference's scale as well as the definition.
            var embeddedSheetReferenceCache = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var it in items)
            {
                try
                {
                    var br = it.Ent as BlockReference;
                    if (br == null) continue;
                    // For a dynamic block, BlockTableRecord can point at an anonymous variant.
                    // DynamicBlockTableRecord gives the base definition whose name the user sees,
                    // so every variant shares one cached name.
                    ObjectId defId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                    string name;
                    if (!nameCache.TryGetValue(defId, out name))
                    {
                        name = EffectiveBlockName(tr, br);
                        nameCache[defId] = name;
                    }
                    // A layer match by itself does not make a reference eligible. It only counts
                    // when combined with an A0–A4 code in the name.
                    bool layerMatches = FrameGeometry.AnyWildcardMatch(it.Ent.Layer, opt.FrameLayers);
                    bool homogeneousWideFrameName;
                    if (!homogeneousWideFrameNameCache.TryGetValue(defId, out homogeneousWideFrameName))
                    {
                        // Matches A0 to A4, with optional whitespace after the A, when no further
                        // digit follows. For example, "A3" and "a 1" match, while "A10" and "A5"
                        // do not.
                        homogeneousWideFrameName = Regex.IsMatch(name ?? "", @"A\s*[0-4](?!\d)",
                            RegexOptions.IgnoreCase);
                        homogeneousWideFrameNameCache[defId] = homogeneousWideFrameName;
                    }
                    bool nameLooksFrame;
                    if (!nameLooksFrameCache.TryGetValue(defId, out nameLooksFrame))
                    {
                        // Applies the same A0–A4 pattern, but first rejects names that hit
                        // NonFrameNamePatterns (unless they are strong frame names) and
                        // automatically named blocks.
                        nameLooksFrame = LooksLikeNamedPaperBlock(name, opt);
                        nameLooksFrameCache[defId] = nameLooksFrame;
                    }
                    bool nameMatchesPattern;
                    if (!nameMatchesPatternCache.TryGetValue(defId, out nameMatchesPattern))
                    {
                        nameMatchesPattern = FrameGeometry.AnyWildcardMatch(name, opt.BlockNamePatterns);
                        nameMatchesPatternCache[defId] = nameMatchesPattern;
                    }
                    // 图层匹配 + 名字匹配 = 高置信度（与业务语义一致）
                    bool homogeneousByLayerAndName = layerMatches && homogeneousWideFrameName;
                    // True when the name alone looks like a paper block, or when the layer matches
                    // and the name carries a paper code. Later branches treat this as stronger
                    // evidence than a layer hit.
                    bool nameLooksFrameStrongerThanLayer = nameLooksFrame || homogeneousByLayerAndName;
                    // nameOrLayer is the main eligibility flag. References without it can still
                    // pass through embedded-sheet evidence, or later as an opaque exact-size
                    // sheet.
                    bool nameOrLayer = nameMatchesPattern || nameLooksFrameStrongerThanLayer;
                    bool hasEmbeddedSheet = false;
                    // Content inspection reads every entity of the definition, so it only runs
                    // when the name and layer cues have failed.
                    if (!nameOrLayer)
                    {
                        var defId2 = br.BlockTableRecord;
                        bool defMightHold;
                        if (!sheetDefinitionCache.TryGetValue(defId2, out defMightHold))
                        {
                            // First a quick text-only scan. The costlier
                            // LooksLikeEmbeddedSheetBlock runs only when the definition holds
                            // drawing-number, title or scale text.
                            defMightHold = BlockDefinitionMayContainSheetTitle(tr, defId2);
                            sheetDefinitionCache[defId2] = defMightHold;
                        }
                        if (defMightHold)
                        {
                            var scaleForKey = br.ScaleFactors;
                            // An example key is "1A3|2|2" for definition handle 1A3 at scale (-2,
                            // 2). Absolute values let mirrored copies share a result, and the
                            // round-trip "R" format keeps close but different scales from sharing
                            // a key.
                            string key = defId2.Handle.Value.ToString("X") + "|"
                                       + Math.Abs(scaleForKey.X).ToString("R", CultureInfo.InvariantCulture) + "|"
                                       + Math.Abs(scaleForKey.Y).ToString("R", CultureInfo.InvariantCulture);
                            if (!embeddedSheetReferenceCache.TryGetValue(key, out hasEmbeddedSheet))
                            {
                                hasEmbeddedSheet = LooksLikeEmbeddedSheetBlock(tr, br, mmPerUnit, opt);
                                embeddedSheetReferenceCache[key] = hasEmbeddedSheet;
                            }
                        }
                    }
                    // Embedded title-block evidence makes the reference eligible just as a name or
                    // layer hit would.
                    nameOrLayer = nameOrLayer || hasEmbeddedSheet;
                    bool automaticFrameName;
                    if (!likelyAutoBlockCache.TryGetValue(defId, out automaticFrameName))
                    {
                        var upperName = (name ?? string.Empty).ToUpperInvariant();
                        // Names starting with "A$C" or "*" are treated as automatically generated.
                        // Such names carry no human frame hint, so these blocks are judged by size
                        // alone.
                        automaticFrameName = upperName.StartsWith("A$C", StringComparison.Ordinal)
                                          || upperName.StartsWith("*", StringComparison.Ordinal);
                        likelyAutoBlockCache[defId] = automaticFrameName;
                    }
                    // For automatically named blocks, NonFrameNamePatterns is tested against the
                    // layer name, since the block name carries no information.
                    bool layerIsNonFrame = automaticFrameName
                        && FrameGeometry.AnyWildcardMatch(it.Ent.Layer ?? string.Empty, opt.NonFrameNamePatterns);
                    // An ineligible reference survives only when it is auto-named and not on an
                    // excluded layer. It must then still pass LooksLikeOpaqueExactSheetBlock
                    // further down.
                    if (!nameOrLayer && layerIsNonFrame) continue;
                    if (!nameOrLayer && !automaticFrameName) continue;

                    Extents3d clean;
                    double cleanWMm, cleanHMm;
                    PaperMatch? bestPaper;
                    // The refined rectangle is looked up for every surviving reference. It serves
                    // as fallback bounds, as the source of dynamicShortMm, and as the replacement
                    // for over-wide outer extents.
                    bool hasRefinedRect = TryFindBestRectangleInBlock(
                        tr, br, it.Xform, mmPerUnit, opt, out clean, out cleanWMm, out cleanHMm, out bestPaper);

                    Extents3d ext;
                    // ext is in the owner's coordinate system here; it is moved to WCS below.
                    bool hasGeomExt = FrameGeometry.TryGetExtents(br, out ext);
                    bool usedVisibleContent = false;
                    // Rebuilding bounds from visible content is allowed only with explicit name
                    // evidence, so equipment blocks without extents are not turned into frames
                    // from their parts.
                    bool mayUseVisibleContent = homogeneousByLayerAndName
                        || nameMatchesPattern
                        || IsStrongFrameName(name);
                    // This runs only when the reference itself reports no extents.
                    if (!hasGeomExt && nameOrLayer && mayUseVisibleContent)
                    {
                        Extents3d visibleContent;
                        int visibleCount;
                        if (TryGetVisibleBlockContentExtents(tr, br, it.Xform, out visibleContent, out visibleCount))
                        {
                            ext = visibleContent;
                            hasGeomExt = visibleCount >= 2;
                            usedVisibleContent = hasGeomExt;
                        }
                    }
                    if (hasGeomExt)
                    {
                        // Extents from the reference are in owner space, and Xform maps them to
                        // WCS. Visible-content bounds were built with Xform already applied, so
                        // transforming them again would apply it twice.
                        if (!it.IsIdentity && !usedVisibleContent) ext.TransformBy(it.Xform);
                    }
                    else if (nameOrLayer && hasRefinedRect)
                    {
                        // The rectangle bounds were already transformed with the owner matrix
                        // inside TryFindBestRectangleInBlock, so no further transform is applied.
                        ext = clean;
                    }
                    else
                    {
                        // Neither extents nor an eligible rectangle exist, so there is nothing to
                        // measure.
                        continue;
                    }

                    // Width is the axis-aligned span times mmPerUnit. For example, 59400 units at
                    // 0.01 mm per unit gives 594 mm. When the rectangle is used instead, its edge
                    // lengths come from EdgeSizeMm.
                    double wMm = hasGeomExt
                        ? (ext.MaxPoint.X - ext.MinPoint.X) * mmPerUnit
                        : cleanWMm;
                    double hMm = hasGeomExt
                        ? (ext.MaxPoint.Y - ext.MinPoint.Y) * mmPerUnit
                        : cleanHMm;
                    PaperMatch? opaqueExactSheetPaper = null;
                    // The opaque exact-sheet test only applies to references that have no name,
                    // layer or content evidence.
                    bool isOpaqueExactSheetBlock = !nameOrLayer
                        && LooksLikeOpaqueExactSheetBlock(name, wMm, hMm, opt, out opaqueExactSheetPaper);
                    if (!nameOrLayer && !isOpaqueExactSheetBlock) continue;
                    PaperMatch? dynamicTrimmedPaper = null;
                    bool strongFrameName = IsStrongFrameName(name);
                    bool appliedDynamicPaperTrim = false;
                    // This is the short edge of the inner rectangle, used to work out the plot
                    // scale for dynamic trimming. Zero makes TryTrimByPaperSpec use the current
                    // short side instead.
                    double dynamicShortMm = hasRefinedRect ? Math.Min(cleanWMm, cleanHMm) : 0d;
                    PaperMatch dynamicPaper;
                    // On success, ext, wMm and hMm are replaced by the trimmed sheet size through
                    // the ref parameters.
                    if ((opt.TrimNamedPaperBlockToSheetSize && br.IsDynamicBlock)
                        && nameOrLayer
                        && TryTrimDynamicPaperBlockToSheetSize(
                               br, dynamicShortMm, ref ext, ref wMm, ref hMm, mmPerUnit,
                               opt, out dynamicPaper))
                    {
                        dynamicTrimmedPaper = new PaperMatch?(dynamicPaper);
                        appliedDynamicPaperTrim = true;
                    }
                    PaperMatch? currentExtentsPaper = null;
                    // A dynamic block whose inner rectangle already matched a standard paper is
                    // measured through that rectangle, so its raw extents are not read as the
                    // paper.
                    bool boundsAreExplicitDynamicPaperRepresentation =
                        br.IsDynamicBlock
                        && hasRefinedRect
                        && bestPaper.HasValue;
                    // When the current extents, as they stand, match a sheet or an elongated
                    // sheet, they are kept. The name trim and the refined-bounds branch are then
                    // both skipped.
                    bool canReadCurrentFrameExtents =
                        (!hasEmbeddedSheet)
                        && !appliedDynamicPaperTrim
                        && (!boundsAreExplicitDynamicPaperRepresentation)
                        && (nameOrLayer || isOpaqueExactSheetBlock)
                        && TryMatchCurrentFrameExtentsAsPaper(
                               name, wMm, hMm, opt, out currentExtentsPaper);
                    // Name-based trimming is the last way to shrink the bounds. Strong frame names
                    // are exempt, since their frames need not follow the paper code in the name.
                    if (!appliedDynamicPaperTrim && !canReadCurrentFrameExtents)
                    {
                        PaperMatch namedPaper;
                        if (opt.TrimNamedPaperBlockToSheetSize
                            && !strongFrameName
                            && TryTrimNamedPaperBlockToSheetSize(name, ref ext, ref wMm, ref hMm,
                                                                 mmPerUnit, opt, out namedPaper))
                        {
                            dynamicTrimmedPaper = new PaperMatch?(namedPaper);
                        }
                    }
                    // The first non-null result wins, in this order: opaque exact sheet, current
                    // extents, trimmed paper, explicit-plus paper, named long or standard paper,
                    // named paper, and finally a size-only standard match. The named-paper step is
                    // skipped when the name qualified through a paper code but fails
                    // NameValidator.MatchesNamePattern.
                    PaperMatch? pm = opaqueExactSheetPaper
                                     ?? currentExtentsPaper
                                     ?? dynamicTrimmedPaper
                                     ?? FrameGeometry.MatchExplicitPlusPaper(name, wMm, hMm, opt)
                                     ?? MatchNamedLongOrStandardPaper(name, wMm, hMm, opt)
                                     ?? (nameLooksFrameStrongerThanLayer
                                         && !Analysis.NameValidator.MatchesNamePattern(name)
                                            ? default(PaperMatch?)
                                            : FrameGeometry.MatchNamedPaper(name, wMm, hMm, opt))
                                     ?? FrameGeometry.MatchStandard(wMm, hMm, opt);
                    bool isClosedFrameShape = false;
                    bool explicitPlusName = strongFrameName;
                    // This is measured on the refined-rectangle sizes, which are 0 when no
                    // rectangle was found.
                    PaperMatch? unrefinedExplicitPlusPaper =
                        FrameGeometry.MatchExplicitPlusPaper(name, cleanWMm, cleanHMm, opt);
                    bool canTrustUnrefinedExplicitPlus = unrefinedExplicitPlusPaper.HasValue;
                    // Trimmed paper is trusted only when the inner rectangle independently has the
                    // scaled size of that paper.
                    bool canTrustNamedPaper = dynamicTrimmedPaper.HasValue
                        && hasRefinedRect
                        && CleanBoundsMatchPaper(cleanWMm, cleanHMm, dynamicTrimmedPaper.Value, opt);
                    // Dynamic blocks with a strong frame name, not already trimmed, use the inner
                    // rectangle and its paper. This requires that the rectangle is large enough
                    // and not too elongated. For example, 420 × 297 gives a ratio of 1.41, which
                    // is checked against NamedFrameMaxAspectRatio.
                    bool useDynamicPaperRepresentation =
                        !appliedDynamicPaperTrim
                        && br.IsDynamicBlock
                        && explicitPlusName
                        && hasRefinedRect
                        && bestPaper.HasValue
                        && Math.Min(cleanWMm, cleanHMm) >= opt.MinShortEdgeMm
                        && Math.Max(cleanWMm, cleanHMm) /
                           Math.Max(1.0, Math.Min(cleanWMm, cleanHMm)) <=
                           opt.NamedFrameMaxAspectRatio;
                    // Refined bounds are preferred unless the name qualified only as a paper-code
                    // name that fails NameValidator.MatchesNamePattern.
                    bool preferRefinedPlusBounds = !nameLooksFrameStrongerThanLayer
                        || Analysis.NameValidator.MatchesNamePattern(name);
                    if (useDynamicPaperRepresentation) preferRefinedPlusBounds = true;
                    // Opaque auto-named sheets are matched on their full extents, so their inner
                    // rectangles never override them.
                    if (isOpaqueExactSheetBlock) preferRefinedPlusBounds = false;
                    // The inner rectangle replaces the outer bounds only when the current extents
                    // were not already a valid paper and some evidence supports the rectangle.
                    // That evidence can be the dynamic representation, a confirmed trimmed paper,
                    // an embedded sheet with a standard rectangle, or a preferred refined
                    // rectangle that matches the outer frame or an explicit-plus paper.
                    bool useRefinedBounds = !canReadCurrentFrameExtents
                        && hasRefinedRect
                        && (useDynamicPaperRepresentation
                            || canTrustNamedPaper
                            || (hasEmbeddedSheet && bestPaper.HasValue)
                            || (preferRefinedPlusBounds
                                && (RefinedBoundsLooksLikeOuterFrame(ext, clean, opt)
                                    || canTrustUnrefinedExplicitPlus)));
                    if (useRefinedBounds)
                    {
                        // 实体 Extents 能包到装饰边、角码、装订区或外侧说明栏。
                        ext = clean;
                        wMm = cleanWMm;
                        hMm = cleanHMm;
                        // Embedded sheets favour a 1:1 A-series match first, because a title block
                        // nested inside another block is often drawn at plot size.
                        if (hasEmbeddedSheet)
                            pm = PreferOneToOneStandardPaper(cleanWMm, cleanHMm, opt);
                        else if (useDynamicPaperRepresentation)
                            pm = bestPaper;
                        else if (canTrustNamedPaper)
                            pm = dynamicTrimmedPaper;
                        else
                            pm = unrefinedExplicitPlusPaper
                                 ?? (preferRefinedPlusBounds ? bestPaper : dynamicTrimmedPaper)
                                 ?? (preferRefinedPlusBounds
                                     ? FrameGeometry.MatchNamedPaper(name, wMm, hMm, opt)
                                     : dynamicTrimmedPaper)
                                 ?? FrameGeometry.MatchStandard(wMm, hMm, opt)
                                 ?? pm;
                        // Set only on this branch, so a candidate flagged as a closed frame shape
                        // always carries rectangle-derived bounds.
                        isClosedFrameShape = true;
                    }
                    double shortSide = Math.Min(wMm, hMm);
                    double longSide = Math.Max(wMm, hMm);
                    // Without a paper match, only strong frame names are kept. They also need a
                    // short edge of at least MinShortEdgeMm and an aspect within the limit; for
                    // example, 800 × 3000 against a limit of 3 gives 3.75 and is dropped.
                    if (pm == null)
                    {
                        if (!strongFrameName) continue;
                        if (shortSide < opt.MinShortEdgeMm) continue;
                        if (shortSide <= 0 || longSide / shortSide > opt.NamedFrameMaxAspectRatio) continue;
                    }

                    // For paper-code names that fail NameValidator.MatchesNamePattern, the
                    // name-trimmed paper overrides whatever the chain picked, as long as the
                    // extents were not read directly.
                    if (!canReadCurrentFrameExtents && nameLooksFrameStrongerThanLayer
                        && !Analysis.NameValidator.MatchesNamePattern(name) && dynamicTrimmedPaper.HasValue)
                    {
                        pm = dynamicTrimmedPaper;
                    }
                    // The name exclusion is applied last, so the first three flags can still
                    // rescue a block whose name hits NonFrameNamePatterns.
                    if (FrameGeometry.AnyWildcardMatch(name, opt.NonFrameNamePatterns)
                        && !strongFrameName && !isOpaqueExactSheetBlock && !homogeneousByLayerAndName)
                        continue;

                    // SourceId and LayoutId come from the scan item, so a nested reference is
                    // reported under its top-level entity.
                    sink.Add(new FrameCandidate
                    {
                        SourceId = it.TopId,
                        LayoutId = it.LayoutId,
                        SpaceName = it.SpaceName,
                        Source = FrameSource.BlockName,
                        Name = name,
                        Layer = it.Ent.Layer,
                        Bounds = ext,
                        WidthMm = wMm,
                        HeightMm = hMm,
                        Rotation = br.Rotation,
                        PaperLabel = pm.HasValue ? (pm.Value.Label ?? "") : "",
                        PaperShortMm = pm.HasValue ? pm.Value.ShortMm : 0,
                        PaperLongMm = pm.HasValue ? pm.Value.LongMm : 0,
                        IsClosedFrameShape = isClosedFrameShape,
                        HasEmbeddedSheetEvidence = hasEmbeddedSheet,
                        RecoveredFromBlockContentExtents = usedVisibleContent
                    });
                }
                catch { /* 单个图框失败不影响整体 */ }
            }
        }

        /// <summary>
        /// 某些块的 Extents 只覆盖内嵌坐标块，而不能覆盖屏蔽外框。
        /// 合并“块内全部可见实体并变换到 WCS”的范围作为候选；
        /// 最终仍必须由 A0~A4 及其允许比例校验确认，因此不会把设备块轮廓误当成图框。
        /// </summary>
        private static bool TryGetVisibleBlockContentExtents(
            Transaction tr, BlockReference br, Matrix3d ownerToWcs,
            out Extents3d result, out int entityCount)
        {
            // The out values are defined even on failure: empty extents and a count of 0.
            result = new Extents3d();
            entityCount = 0;
            try
            {
                ObjectId defId = br.BlockTableRecord;
                // The reference's own record is preferred, because it holds the geometry actually
                // shown for a dynamic variant.
                if (defId.IsNull && br.IsDynamicBlock) defId = br.DynamicBlockTableRecord;
                if (defId.IsNull) return false;
                var def = tr.GetObject(defId, OpenMode.ForRead) as BlockTableRecord;
                if (def == null || def.IsLayout) return false;

                // Block-to-owner is applied first, then owner-to-WCS, so every entity's extents
                // land in WCS.
                Matrix3d m = ownerToWcs * br.BlockTransform;
                bool any = false;
                foreach (ObjectId entId in def)
                {
                    Entity ent;
                    // An unreadable entity is skipped rather than failing the whole union.
                    try { ent = tr.GetObject(entId, OpenMode.ForRead) as Entity; }
                    catch { continue; }
                    if (ent == null || !ent.Visible) continue;
                    Extents3d ext;
                    if (!FrameGeometry.TryGetExtents(ent, out ext)) continue;
                    try { ext.TransformBy(m); }
                    catch { continue; }
                    // The first extents seed the result, because a default Extents3d would pull
                    // the union towards the origin.
                    if (!any)
                    {
                        result = ext;
                        any = true;
                    }
                    else
                    {
                        result.AddExtents(ext);
                    }
                    entityCount++;
                }
                // 少于两个可见实体时，内容范围并不比外层 Extents 更可靠。
                return any && entityCount >= 2;
            }
            catch { return false; }
        }

        /// <summary>
        /// Gives the base dynamic-block name when there is one, otherwise the definition name. It
        /// returns "" for a null id or any failure, including an object that is not a
        /// BlockTableRecord.
        /// </summary>
        internal static string EffectiveBlockName(Transaction tr, BlockReference br)
        {
            try
            {
                ObjectId defId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                if (defId.IsNull) return "";
                var def = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead);
                return def.Name ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// 判断块内是否“含有标准化图框”——也就是说，是图纸图块、图框原型，
        /// 而不是普通设备图块。只有这种块才允许当成图框候选，否则会把机电
        /// 设备/地埋管/探头/构件等大块误识别为图框。
        ///
        /// 判定准则（满足任一即可）：
        ///   1) 块内实体 ≥ 10，含图框图层上的矩形、标准纸张尺寸矩形以及图号/比例字段；
        ///   2) 块内实体 ≥ 10，含图号与图名字段，且块整体范围短边 ≥ 5000mm 并匹配标准纸张。
        /// </summary>
        private static bool LooksLikeEmbeddedSheetBlock(
            Transaction tr, BlockReference br, double mmPerUnit, FrameDetectOptions opt)
        {
            try
            {
                ObjectId defId = br.IsDynamicBlock ? br.BlockTableRecord : br.BlockTableRecord;
                if (defId.IsNull) return false;
                var def = tr.GetObject(defId, OpenMode.ForRead) as BlockTableRecord;
                // Layouts and external-reference definitions are excluded, so only local block
                // contents count as evidence.
                if (def == null || def.IsLayout || def.IsFromExternalReference) return false;

                int entityCount = 0;
                bool hasRectOnFrameLayer = false;
                bool hasStandardRect = false;
                bool hasTitleField = false;
                bool hasDwgNoField = false;
                bool hasScaleField = false;

                foreach (ObjectId id in def)
                {
                    // This loop has no per-entity try, so one failing read makes the whole method
                    // return false.
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    entityCount++;

                    if (ent is Polyline pl && FrameGeometry.IsRectangleLike(pl))
                    {
                        double wp, hp;
                        // The polyline is sized with the block transform only, without the owner
                        // transform, so the size reflects the reference's own scale.
                        LayerRectStrategy.EdgeSizeMm(pl, br.BlockTransform, mmPerUnit, out wp, out hp);
                        PaperMatch? p = FrameGeometry.MatchStandard(wp, hp, opt);
                        var plLayer = (pl.Layer ?? "").ToUpperInvariant();
                        // Besides the configured frame layers, a layer whose upper-cased name
                        // contains either of two fixed substrings also counts.
                        bool onFrameLayer = FrameGeometry.AnyWildcardMatch(pl.Layer, opt.FrameLayers)
                                         || plLayer.Contains("TUKUANG")
                                         || plLayer.Contains("TU_KUANG");
                        if (onFrameLayer) hasRectOnFrameLayer = true;
                        if (p != null && Math.Min(wp, hp) >= opt.MinShortEdgeMm) hasStandardRect = true;
                    }

                    string txt = "";
                    // For attribute definitions, the tag and the default value are both searched.
                    if (ent is AttributeDefinition ad) txt = (ad.Tag + " " + ad.TextString);
                    else if (ent is DBText dbt) txt = dbt.TextString;
                    else if (ent is MText mt) txt = mt.Text;
                    if (string.IsNullOrWhiteSpace(txt)) continue;
                    // Spaces are removed before matching, so "DWG NO" is found as "DWGNO" and
                    // "Drawing No" as "DRAWINGNO".
                    string u = txt.ToUpperInvariant().Replace(" ", "");
                    if (u.Contains("图号") || u.Contains("DWG.NO") || u.Contains("DWGNO") || u.Contains("DRAWINGNO"))
                        hasDwgNoField = true;
                    if (u.Contains("图名") || u.Contains("DRAWINGNAME") || u.Contains("DRAWINGTITLE"))
                        hasTitleField = true;
                    // Drawing-number markers also set hasScaleField, so the first rule can be met
                    // by a drawing-number field without any scale text.
                    if (u.Contains("图号") || u.Contains("DWG.NO") || u.Contains("DWGNO") || u.Contains("SCALE") || u.Contains("比例"))
                        hasScaleField = true;
                }

                // 收紧 1：完整图框必须同时满足：
                //   - 含有符合标准纸张尺寸的矩形（hasStandardRect）
                //   - 含有图框图层上的矩形（hasRectOnFrameLayer）
                //   - 含有图号或比例字段（hasScaleField）
                if (entityCount >= 10 && hasRectOnFrameLayer && hasStandardRect && hasScaleField)
                    return true;

                // 收紧 2：如果块内图号/图名构成完整图签，
                // 但其外轮廓短边小于 5000mm（典型装饰边框、轴线标签、说明栏组），
                // 不当作“包含标准图框的整体块”——这种块大概率就是需要保护的设备块。
                if (entityCount >= 10 && hasDwgNoField && hasTitleField)
                {
                    Extents3d ext;
                    if (!FrameGeometry.TryGetExtents(br, out ext)) return false;
                    double wMm = Math.Abs(ext.MaxPoint.X - ext.MinPoint.X) * mmPerUnit;
                    double hMm = Math.Abs(ext.MaxPoint.Y - ext.MinPoint.Y) * mmPerUnit;
                    // The 5000 mm floor is on the reference's overall extents. For example, a
                    // block spanning 2970 × 4200 mm fails, while 29700 × 42000 mm is passed on to
                    // MatchStandard.
                    if (Math.Min(wMm, hMm) < 5000) return false;
                    return FrameGeometry.MatchStandard(wMm, hMm, opt) != null;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Quick pre-check for the full content test. It returns true at the first text entity
        /// containing any drawing-number, title or scale marker, and false for null ids, layouts,
        /// xrefs or read errors.
        /// </summary>
        private static bool BlockDefinitionMayContainSheetTitle(Transaction tr, ObjectId definitionId)
        {
            try
            {
                if (definitionId.IsNull) return false;
                var definition = tr.GetObject(definitionId, OpenMode.ForRead) as BlockTableRecord;
                if (definition == null || definition.IsLayout || definition.IsFromExternalReference) return false;

                foreach (ObjectId entityId in definition)
                {
                    var entity = tr.GetObject(entityId, OpenMode.ForRead) as Entity;
                    // Entities other than attribute definitions, single-line text and MText,
                    // including a null cast result, yield an empty string and are skipped.
                    string text =
                        entity is AttributeDefinition
                            ? ((AttributeDefinition)entity).Tag + " "
                              + ((AttributeDefinition)entity).TextString :
                        entity is DBText ? ((DBText)entity).TextString :
                        entity is MText ? ((MText)entity).Text
                        : string.Empty;
                    if (string.IsNullOrWhiteSpace(text)) continue;
                    string normalized = text.ToUpperInvariant().Replace(" ", string.Empty);
                    if (normalized.Contains("图号")
                        || normalized.Contains("图名")
                        || normalized.Contains("比例")
                        || normalized.Contains("DWG.NO")
                        || normalized.Contains("DWGNO")
                        || normalized.Contains("DRAWINGNO")
                        || normalized.Contains("DRAWINGNAME")
                        || normalized.Contains("DRAWINGTITLE")
                        || normalized.Contains("SCALE"))
                        return true;
                }
            }
            catch { /* 读取失败时视为不含图签 */ }
            return false;
        }

        /// <summary>
        /// Tries A0 to A4 at scale 1 before the general matcher. The first size in that order
        /// within tolerance wins.
        /// </summary>
        private static PaperMatch? PreferOneToOneStandardPaper(double wMm, double hMm,
                                                                FrameDetectOptions opt)
        {
            double shortSide = Math.Min(wMm, hMm);
            double longSide = Math.Max(wMm, hMm);
            var standard = new[]
            {
                Tuple.Create("A0", 841.0, 1189.0),
                Tuple.Create("A1", 594.0, 841.0),
                Tuple.Create("A2", 420.0, 594.0),
                Tuple.Create("A3", 297.0, 420.0),
                Tuple.Create("A4", 210.0, 297.0)
            };
            foreach (var paper in standard)
            {
                // Tolerance is the larger of a fixed floor and a percentage of the edge. With
                // MinToleranceMm 5 and TolerancePercent 0.01, A1 allows 5.94 mm on the short side
                // and 8.41 mm on the long side, so 596 × 843 matches A1.
                double tolShort = Math.Max(opt.MinToleranceMm, paper.Item2 * opt.TolerancePercent);
                double tolLong = Math.Max(opt.MinToleranceMm, paper.Item3 * opt.TolerancePercent);
                if (Math.Abs(shortSide - paper.Item2) <= tolShort &&
                    Math.Abs(longSide - paper.Item3) <= tolLong)
                {
                    return new PaperMatch
                    {
                        Label = paper.Item1,
                        ShortMm = paper.Item2,
                        LongMm = paper.Item3,
                        Scale = 1.0
                    };
                }
            }
            // With no 1:1 match, the result is whatever FrameGeometry.MatchStandard returns, which
            // may be null.
            return FrameGeometry.MatchStandard(wMm, hMm, opt);
        }

        /// <summary>
        /// Chinese frame and border terms are matched on the raw name, and Latin terms on the
        /// upper-cased name. These are substring tests, so any name containing FRAME, SHEET or PLOT
        /// counts; "TK" must be the whole name.
        /// </summary>
        private static bool IsStrongFrameName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var upper = name.ToUpperInvariant();
            return name.Contains("图框")
                || name.Contains("标准图框")
                || name.Contains("图纸边框")
                || name.Contains("外框")
                || name.Contains("内框")
                || name.Contains("边框")
                || name.Contains("横框")
                || name.Contains("竖框")
                || upper == "TK"
                || upper.Contains("TITLEBLOCK")
                || upper.Contains("BORDER")
                || upper.Contains("FRAME")
                || upper.Contains("SHEET")
                || upper.Contains("PLOT")
                || upper.StartsWith("YCT");
        }

        /// <summary>
        /// 判断块名是否狭义到“这就是一个纸张图框图块”：
        ///   - 匹配 A0/A1/A2/A3/A4（作为完整词或数字边界），且
        ///   - 名字不是 AutoCAD 自动生成的 A$C 符号块，
        ///   - 名字不命中非图框名称模式（强图框名除外）。
        /// </summary>
        internal static bool LooksLikeNamedPaperBlock(string name, FrameDetectOptions opt)
        {
            // Blank names never qualify.
            if (string.IsNullOrWhiteSpace(name)) return false;
            if (FrameGeometry.AnyWildcardMatch(name, opt.NonFrameNamePatterns)
                && !IsStrongFrameName(name)) return false;
            var u = name.ToUpperInvariant();
            // Checked after the exclusion patterns; automatically named blocks are rejected here
            // even when they carry a paper code.
            if (u.StartsWith("A$C") || u.StartsWith("*")) return false;
            return Regex.IsMatch(u, @"A\s*[0-4](?!\d)", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// 块名含 A0/1/2/3/4 纸号且测得主体尺寸匹配该标准纸张（按允许比例）或其常见加长比例时，
        /// 给 BlockNameStrategy 直接回填纸张标签。
        ///
        /// 专门服务两类外部标准图框块：
        ///   ① A3 加长（"A3 加2"、"A3 加一个A4"）：标准纸幅短边 297，
        ///     长边通常不是标准长边的整数倍；
        ///   ② A4 短图框（"COLUMN A4-通用图框"、"套装的图框A4图框02"）。
        /// </summary>
        private static PaperMatch? MatchNamedLongOrStandardPaper(
            string name, double wMm, double hMm, FrameDetectOptions opt)
        {
            // Runs only for strong frame names or names that pass LooksLikeNamedPaperBlock.
            if (string.IsNullOrWhiteSpace(name)) return null;
            if (!IsStrongFrameName(name) && !LooksLikeNamedPaperBlock(name, opt)) return null;
            var upper = name.ToUpperInvariant();
            string baseLabel = null;
            double baseShort = 0.0, baseLong = 0.0;
            // Only the first paper code in A0-to-A4 order is used, so a name containing both "A1"
            // and "A3" is judged as A1.
            if (Regex.IsMatch(upper, @"A\s*0(?!\d)", RegexOptions.IgnoreCase))
                { baseLabel = "A0"; baseShort = 841; baseLong = 1189; }
            else if (Regex.IsMatch(upper, @"A\s*1(?!\d)", RegexOptions.IgnoreCase))
                { baseLabel = "A1"; baseShort = 594; baseLong = 841; }
            else if (Regex.IsMatch(upper, @"A\s*2(?!\d)", RegexOptions.IgnoreCase))
                { baseLabel = "A2"; baseShort = 420; baseLong = 594; }
            else if (Regex.IsMatch(upper, @"A\s*3(?!\d)", RegexOptions.IgnoreCase))
                { baseLabel = "A3"; baseShort = 297; baseLong = 420; }
            else if (Regex.IsMatch(upper, @"A\s*4(?!\d)", RegexOptions.IgnoreCase))
                { baseLabel = "A4"; baseShort = 210; baseLong = 297; }
            else return null;

            double shortSide = Math.Min(wMm, hMm);
            double longSide = Math.Max(wMm, hMm);
            if (shortSide <= 0 || longSide <= 0) return null;

            // The first scale in opt.Scales whose scaled short edge fits wins, even if a later
            // scale would fit more closely.
            foreach (double s in opt.Scales)
            {
                double tolShort = Math.Max(opt.MinToleranceMm, baseShort * s * opt.TolerancePercent);
                if (Math.Abs(shortSide - baseShort * s) > tolShort) continue;
                double actualLong = baseLong * s;          // 1:N 真实抄图（plotted/real）尺寸
                // ratio is how many standard long edges the measured long side spans at this
                // scale.
                double ratio = actualLong > 0 ? longSide / actualLong : 0;
                double tolLongExact = Math.Max(opt.MinToleranceMm, actualLong * opt.TolerancePercent);
                if (Math.Abs(longSide - actualLong) <= tolLongExact)
                    return new PaperMatch
                    {
                        Label      = baseLabel + "(×" + s.ToString("g") + ")",
                        ShortMm    = baseShort,
                        LongMm     = baseLong,
                        Scale      = s
                    };
                // An elongated sheet must be at least 1.18 times the standard long edge and lie
                // within 0.04 of a listed elongation. For example, A3 at 1:100 measuring 29700 ×
                // 63000 gives a ratio of 1.5, labelled "A3加长(×100)" with LongMm 630.
                if (ratio >= 1.18 && ratio <= opt.NamedFrameMaxAspectRatio
                    && IsPlausibleLongSheetRatioForTrim(ratio))
                    return new PaperMatch
                    {
                        Label      = baseLabel + "加长(×" + s.ToString("g") + ")",
                        ShortMm    = baseShort,
                        // 加长后整体一定比标准纸更长；把实际长边放到模板中便于
                        // 下游分析/裁剪用。
                        LongMm     = longSide / s,
                        Scale      = s
                    };
            }
            return null;
        }

        /// <summary>
        /// 按当前图框范围直接匹配标准纸张（按允许比例）及其 1~3 倍加长，
        /// 返回相对误差最小的一项。块名带纸号时只在这些纸号中匹配。
        /// </summary>
        private static bool TryMatchCurrentFrameExtentsAsPaper(
            string name, double wMm, double hMm, FrameDetectOptions opt, out PaperMatch? paper)
        {
            // paper stays null on every false return.
            paper = null;

            double curShort = Math.Min(wMm, hMm);
            double curLong = Math.Max(wMm, hMm);
            // Small or needle-like bounds are rejected before any paper is tried.
            if (curShort < opt.MinShortEdgeMm || curLong <= 0) return false;
            if (curLong / Math.Max(1.0, curShort) > opt.NamedFrameMaxAspectRatio) return false;

            var paperBases = new List<Tuple<string, double, double>>();
            var upper = (name ?? "").ToUpperInvariant();
            bool hasPaperHint = false;
            Action<string, double, double> addPaper = (n, bs, bl) =>
                paperBases.Add(Tuple.Create(n, bs, bl));

            // Unlike the single-code matcher, every paper code found in the name is tried here.
            if (Regex.IsMatch(upper, @"A\s*0(?!\d)", RegexOptions.IgnoreCase))
                { addPaper("A0", 841, 1189); hasPaperHint = true; }
            if (Regex.IsMatch(upper, @"A\s*1(?!\d)", RegexOptions.IgnoreCase))
                { addPaper("A1", 594, 841); hasPaperHint = true; }
            if (Regex.IsMatch(upper, @"A\s*2(?!\d)", RegexOptions.IgnoreCase))
                { addPaper("A2", 420, 594); hasPaperHint = true; }
            if (Regex.IsMatch(upper, @"A\s*3(?!\d)", RegexOptions.IgnoreCase))
                { addPaper("A3", 297, 420); hasPaperHint = true; }
            if (Regex.IsMatch(upper, @"A\s*4(?!\d)", RegexOptions.IgnoreCase))
                { addPaper("A4", 210, 297); hasPaperHint = true; }
            // A name without any code tries all five sizes.
            if (!hasPaperHint)
            {
                addPaper("A0", 841, 1189);
                addPaper("A1", 594, 841);
                addPaper("A2", 420, 594);
                addPaper("A3", 297, 420);
                addPaper("A4", 210, 297);
            }

            // Multipliers of the base long edge that are accepted as elongated sheets; 1.0 is the
            // plain sheet.
            var multipliers = new[] { 1.0, 1.25, 1.5, 1.75, 2.0, 2.5, 3.0 };
            PaperMatch? best = null;
            double bestScore = double.MaxValue;
            foreach (var basePaper in paperBases)
            {
                string paperName = basePaper.Item1;
                double baseShort = basePaper.Item2;
                double baseLong = basePaper.Item3;
                foreach (double sc in opt.Scales)
                {
                    double scaledShort = baseShort * sc;
                    // The short-edge tolerance is at least 6 mm and at least 0.6 percent of the
                    // scaled edge. For A1 at 1:1 it is 6 mm, unless MinToleranceMm is larger.
                    double tolShort = Math.Max(opt.MinToleranceMm,
                        Math.Max(6, scaledShort * Math.Max(opt.TolerancePercent, 0.006)));
                    if (Math.Abs(curShort - scaledShort) > tolShort) continue;

                    double scaledLong = baseLong * sc;
                    foreach (double mult in multipliers)
                    {
                        double expectedLong = scaledLong * mult;
                        double tolLong = Math.Max(opt.MinToleranceMm,
                            Math.Max(10, expectedLong * Math.Max(opt.TolerancePercent, 0.006)));
                        // The score is the sum of the relative errors on both edges. The lowest
                        // score wins, and an equal score keeps the earlier paper, scale and
                        // multiplier.
                        double diff = Math.Abs(curLong - expectedLong) / Math.Max(1.0, expectedLong)
                                    + Math.Abs(curShort - scaledShort) / Math.Max(1.0, scaledShort);
                        // For example, 594 × 1262 matches A1 at 1:1 with multiplier 1.5 (expected
                        // 1261.5, tolerance 10 mm), giving "A1加长(×1)" with LongMm 1261.5.
                        if (Math.Abs(curLong - expectedLong) <= tolLong && diff < bestScore)
                        {
                            string label = mult > 1.001
                                ? paperName + "加长(×" + sc.ToString("g") + ")"
                                : paperName + "(×" + sc.ToString("g") + ")";
                            best = new PaperMatch
                            {
                                Label = label,
                                ShortMm = baseShort,
                                LongMm = baseLong * mult,
                                Scale = sc
                            };
                            bestScore = diff;
                        }
                    }
                }
            }
            if (best == null) return false;
            paper = best;
            return true;
        }

        private static bool LooksLikeOpaqueExactSheetBlock(string name, double wMm, double hMm,
                                                           FrameDetectOptions opt, out PaperMatch? paper)
        {
            // Accepts only automatically named blocks that are very large and about A-series in
            // shape. These are blocks whose size matches a standard sheet although their name
            // gives no hint.
            paper = null;
            if (string.IsNullOrWhiteSpace(name)) return false;
            var upper = name.ToUpperInvariant();
            double shortSide = Math.Min(wMm, hMm);
            double longSide = Math.Max(wMm, hMm);
            // Both edges must reach model-size thresholds, so sheets plotted 1:1 never qualify.
            // For example, 42000 × 59400 passes with a ratio of 1.414.
            if (shortSide < 10000.0 || longSide < 14000.0) return false;
            if (shortSide <= 0 || longSide / shortSide < 1.32
                || longSide / shortSide > 1.52) return false;

            PaperMatch? p = FrameGeometry.MatchStandard(wMm, hMm, opt);
            if (p == null) return false;
            var label = p.Value.Label ?? "";
            // Labels carrying the elongated marker are refused, so only plain A-series proportions
            // are accepted.
            if (label.Contains("加长")) return false;

            // The size tests run before the name test, so any blank or human-readable name ends in
            // false either way.
            bool cryptic = upper.StartsWith("A$C") || upper.StartsWith("*");
            if (!cryptic) return false;
            paper = p;
            return true;
        }

        private static bool HasExplicitPlusName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            return Regex.IsMatch(name, @"(?:\+|加长?|PLUS)[_\s\-]*\d", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The paper's per-sheet millimetres are multiplied by its scale before comparing. For
        /// example, A3 at ×50 expects 14850 × 21000, each edge within its own tolerance.
        /// </summary>
        private static bool CleanBoundsMatchPaper(double wMm, double hMm, PaperMatch pm, FrameDetectOptions opt)
        {
            // Non-positive fields cannot describe a paper, so they never confirm one.
            if (pm.ShortMm <= 0 || pm.LongMm <= 0 || pm.Scale <= 0) return false;
            double shortSide = Math.Min(wMm, hMm);
            double longSide = Math.Max(wMm, hMm);
            double expectedShort = pm.ShortMm * pm.Scale;
            double expectedLong = pm.LongMm * pm.Scale;
            double tolShort = Math.Max(opt.MinToleranceMm, expectedShort * opt.TolerancePercent);
            double tolLong = Math.Max(opt.MinToleranceMm, expectedLong * opt.TolerancePercent);
            return Math.Abs(shortSide - expectedShort) <= tolShort
                && Math.Abs(longSide - expectedLong) <= tolLong;
        }

        /// <summary>
        /// Accepts the inner rectangle as the real outer frame only when it passes three tests
        /// against the original bounds: it covers enough area, it is close enough on each axis, and
        /// its centre is close enough.
        /// </summary>
        private static bool RefinedBoundsLooksLikeOuterFrame(
            Extents3d original, Extents3d refined, FrameDetectOptions opt)
        {
            try
            {
                double originalW = original.MaxPoint.X - original.MinPoint.X;
                double originalH = original.MaxPoint.Y - original.MinPoint.Y;
                double refinedW = refined.MaxPoint.X - refined.MinPoint.X;
                double refinedH = refined.MaxPoint.Y - refined.MinPoint.Y;
                if (originalW <= 0 || originalH <= 0 || refinedW <= 0 || refinedH <= 0) return false;

                // For example, an original of 1000 × 700 with a refined rectangle of 950 × 680
                // gives an area ratio of 0.923 and edge ratios of 0.95 and 0.971, each compared
                // with its option.
                double areaRatio = (refinedW * refinedH) / (originalW * originalH);
                if (areaRatio < opt.BlockInteriorRefineMinAreaRatio) return false;

                double edgeRatioW = Math.Min(refinedW, originalW) / Math.Max(refinedW, originalW);
                double edgeRatioH = Math.Min(refinedH, originalH) / Math.Max(refinedH, originalH);
                if (edgeRatioW < opt.BlockInteriorRefineMinEdgeRatio
                    || edgeRatioH < opt.BlockInteriorRefineMinEdgeRatio) return false;

                double originalCx = (original.MinPoint.X + original.MaxPoint.X) * 0.5;
                double originalCy = (original.MinPoint.Y + original.MaxPoint.Y) * 0.5;
                double refinedCx = (refined.MinPoint.X + refined.MaxPoint.X) * 0.5;
                double refinedCy = (refined.MinPoint.Y + refined.MaxPoint.Y) * 0.5;
                // The centre offset is measured in drawing units and scaled by the original short
                // side, so the tolerance grows with frame size.
                double centerDist = Math.Sqrt((originalCx - refinedCx) * (originalCx - refinedCx)
                                            + (originalCy - refinedCy) * (originalCy - refinedCy));
                double shortSide = Math.Min(originalW, originalH);
                return centerDist <= shortSide * opt.BlockInteriorRefineCenterTolRatio;
            }
            catch { return false; }
        }

        /// <summary>
        /// 在块内所有矩形中找最像“图框内框”的一个：
        /// 优先图框图层 + 面积大 + 匹配标准纸张 + 短边 ≥ 阈值。
        /// 返回的 Extents 和 widthMm/heightMm 是已经转换成世界坐标的值。
        /// </summary>
        private static bool TryFindBestRectangleInBlock(
            Transaction tr, BlockReference br, Matrix3d ownerToWcs,
            double mmPerUnit, FrameDetectOptions opt,
            out Extents3d bestExt, out double bestWMm, out double bestHMm,
            out PaperMatch? bestPaper)
        {
            // The out values are zeroed first, so callers can read cleanWMm as 0 whenever no
            // rectangle is found.
            bestExt = new Extents3d(); bestWMm = bestHMm = 0; bestPaper = null;
            try
            {
                ObjectId defId = br.BlockTableRecord;
                if (defId.IsNull && br.IsDynamicBlock) defId = br.DynamicBlockTableRecord;
                if (defId.IsNull) return false;

                var def = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead);
                if (def == null || def.IsLayout) return false;

                // Uses the same block-then-owner composition as the visible-content scan, so
                // rectangle extents are in WCS.
                Matrix3d m = ownerToWcs * br.BlockTransform;
                double bestScore = 0;
                bool any = false;
                foreach (ObjectId id in def)
                {
                    // Only Polyline entities are considered, and hidden ones are skipped.
                    var pl = tr.GetObject(id, OpenMode.ForRead) as Polyline;
                    if (pl == null || !pl.Visible) continue;
                    if (!FrameGeometry.IsRectangleLike(pl)) continue;

                    Extents3d ext;
                    if (!FrameGeometry.TryGetExtents(pl, out ext)) continue;
                    ext.TransformBy(m);

                    double wMm, hMm;
                    // Sizes come from the polyline's edges under the full matrix, so a rotated
                    // rectangle reports its true edge lengths rather than its axis-aligned span.
                    LayerRectStrategy.EdgeSizeMm(pl, m, mmPerUnit, out wMm, out hMm);
                    double shortSide = Math.Min(wMm, hMm);
                    double longSide = Math.Max(wMm, hMm);
                    if (shortSide < opt.MinShortEdgeMm) continue;
                    if (longSide / shortSide > opt.MaxAspectRatio) continue;

                    PaperMatch? p = FrameGeometry.MatchStandard(wMm, hMm, opt);
                    double area = (ext.MaxPoint.X - ext.MinPoint.X) *
                                  (ext.MaxPoint.Y - ext.MinPoint.Y);
                    bool onFrameLayer = FrameGeometry.AnyWildcardMatch(pl.Layer, opt.FrameLayers);
                    // A standard-size rectangle scores 11 times its area, one on a frame layer 4
                    // times, and both together 14 times. A non-standard frame-layer rectangle
                    // therefore beats a standard one only if it is more than 2.75 times larger.
                    double score = area
                                 + (p != null ? area * 10 : 0)
                                 + (onFrameLayer ? area * 3 : 0);
                    // The comparison is strict, so among equal scores the first rectangle in the
                    // definition is kept.
                    if (!any || score > bestScore)
                    {
                        bestScore = score;
                        bestExt = ext; bestWMm = wMm; bestHMm = hMm;
                        bestPaper = p;
                        any = true;
                    }
                }
                return any;
            }
            catch { return false; }
        }

        /// <summary>
        /// 动态块图框常见结构：外侧图框矩形 + 右侧一排装饰短块（出图章等），
        /// 装饰块向 +X 延伸会把块的整体 Extents 撑宽。
        /// 当动态块参数给出纸张规格（A0~A4）时，回退到"纸张形状 + 可见图框短边约束"，
        /// 让包围盒回到纸张本体的比例。
        /// </summary>
        private static bool TryTrimDynamicPaperBlockToSheetSize(
            BlockReference br, double visibleFrameShortMm, ref Extents3d ext, ref double wMm, ref double hMm,
            double mmPerUnit, FrameDetectOptions opt, out PaperMatch paper)
        {
            // Only dynamic references with a parameter value that reads as a paper spec can be
            // trimmed.
            paper = default(PaperMatch);
            if (br == null || !br.IsDynamicBlock) return false;
            DynamicPaperSpec spec;
            if (!TryGetDynamicPaperSpec(br, out spec)) return false;
            return TryTrimByPaperSpec(br, spec, visibleFrameShortMm, ref ext, ref wMm, ref hMm, mmPerUnit, opt, out paper);
        }

        /// <summary>
        /// The result of parsing a parameter text. PaperName is "A0" to "A4", ExtraLongRatio is the
        /// fraction added to the long edge (0.5 means 1.5 times), and RawText is the trimmed source
        /// text.
        /// </summary>
        private struct DynamicPaperSpec
        {
            public string PaperName;
            public double ExtraLongRatio;
            public string RawText;
        }

        private static bool TryGetDynamicPaperSpec(BlockReference br, out DynamicPaperSpec spec)
        {
            spec = default(DynamicPaperSpec);
            try
            {
                // Two passes are made: values alone first, then property name plus value. The
                // first property that parses wins, and a value match always beats a name match.
                var props = br.DynamicBlockReferencePropertyCollection;
                if (props == null) return false;
                foreach (DynamicBlockReferenceProperty p in props)
                {
                    string text = p.Value == null ? "" : p.Value.ToString();
                    if (TryParseDynamicPaperSpec(text, out spec)) return true;
                }
                foreach (DynamicBlockReferenceProperty p in props)
                {
                    string text = p.PropertyName + " " + (p.Value == null ? "" : p.Value.ToString());
                    if (TryParseDynamicPaperSpec(text, out spec)) return true;
                }
            }
            catch { /* 动态块属性不可读时回退到几何匹配 */ }
            return false;
        }

        /// <summary>
        /// 从动态块参数值里抓取纸张规格，如 "A2长款图纸", "A3加长1/2",
        /// "ACad A4", "Drawing #A1+1/2"。
        ///
        /// 无法解析、文本过长或加长比例超出 0~3 时返回 false，
        /// 例如 "Frame#H255x600#N900#B400#64001" 这类编号不会被当成纸张规格。
        /// </summary>
        private static bool TryParseDynamicPaperSpec(string text, out DynamicPaperSpec spec)
        {
            // spec is reset, so a false return leaves no partial data behind.
            spec = default(DynamicPaperSpec);
            if (string.IsNullOrWhiteSpace(text)) return false;
            string t = text.Trim();
            // 真实的纸张参数 value 很短 (<= 20 个字符: "A1+1/2", "A2长款图纸"),
            // 工程编号之类碰巧会带 " A2 " 等很长的字符串。
            // 阈值设 40 覆盖公认格式, 同时拒掉噪音。
            if (t.Length > 40) return false;

            // 纸张规格形如 "A<0-4>" 加可选的加长部分 (如 "A1+1/2", "A3加0.5")。
            var m = Regex.Match(t, @"(?i)A\s*(?<n>[0-4])\s*(?:(?:[+＋]|加长?|PLUS)\s*(?:(?<num>\d+(?:\.\d+)?)\s*[/／∕]\s*(?<den>\d+(?:\.\d+)?)|(?<dec>\d+(?:\.\d+)?)))?");
            // The regex is not anchored, so the first A-digit anywhere in the text is used. The
            // extension may use an ASCII or full-width plus, 加 or 加长, or PLUS, followed by a
            // fraction or a decimal.
            if (!m.Success) return false;

            spec.PaperName = "A" + m.Groups["n"].Value;
            spec.RawText = t;
            spec.ExtraLongRatio = 0;
            // For example, "A1+1/2" parses as 1 over 2, giving 0.5. A zero denominator leaves the
            // ratio at 0.
            if (m.Groups["num"].Success && m.Groups["den"].Success)
            {
                double num, den;
                if (double.TryParse(m.Groups["num"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out num)
                    && double.TryParse(m.Groups["den"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out den)
                    && den > 0)
                {
                    spec.ExtraLongRatio = num / den;
                }
            }
            else if (m.Groups["dec"].Success)
            {
                double ratio;
                if (double.TryParse(m.Groups["dec"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out ratio))
                {
                    // Decimals above 1 up to 100 are read as percentages, so "A2+25" gives 0.25.
                    // Exactly 1 stays 1.0, and values above 100 stay as they are and fail the
                    // range check below.
                    if (ratio > 1.0 && ratio <= 100.0) ratio /= 100.0;
                    spec.ExtraLongRatio = ratio;
                }
            }
            // An elongation beyond 3 (four standard long edges) is rejected.
            if (spec.ExtraLongRatio < 0 || spec.ExtraLongRatio > 3.0) return false;
            return true;
        }

        private static bool TryTrimByPaperSpec(
            BlockReference br, DynamicPaperSpec spec, double visibleFrameShortMm,
            ref Extents3d ext, ref double wMm, ref double hMm,
            double mmPerUnit, FrameDetectOptions opt, out PaperMatch paper)
        {
            paper = default(PaperMatch);
            if (mmPerUnit <= 0) return false;

            double baseShort, baseLong;
            if (!TryGetPaperBase(spec.PaperName, out baseShort, out baseLong)) return false;

            double curW = wMm, curH = hMm;
            if (curW <= 0 || curH <= 0) return false;
            double curShort = Math.Min(curW, curH);
            // The inner rectangle's short edge is preferred over the current bounds, which
            // decorations may have widened.
            double measureShort = visibleFrameShortMm > 0 ? visibleFrameShortMm : curShort;

            // 外侧装饰常会把可见图框撑得更大。先由可见图框短边反算 1:N，
            // 再按真实纸张基准推回“只包含图纸＋加长部分”的精确矩形。
            double rawScale = measureShort / baseShort;
            // For example, A3 with a visible short edge of 29700 mm gives a raw scale of 100,
            // which is then snapped to an allowed scale.
            double scale = NearestAllowedScale(rawScale, opt);
            if (scale <= 0) return false;

            double expectedShortMm = baseShort * scale;
            // With ExtraLongRatio 0.5 at 1:100, A3 expects 29700 × 63000.
            double expectedLongMm = baseLong * (1.0 + spec.ExtraLongRatio) * scale;
            // The orientation follows the current bounds; a square counts as horizontal.
            bool horizontal = curW >= curH;
            double newW = horizontal ? expectedLongMm : expectedShortMm;
            double newH = horizontal ? expectedShortMm : expectedLongMm;

            // 可见装饰也可能指示真实纸张，因此不能要求原始宽高一定 ≤。
            // 这里允许它小幅超出真实纸张边界，再被裁小；但仍拒绝低于原范围 20% 的
            // 异常结果，防止把装饰条块裁成碎片。
            if (newW > curW * 1.08 || newH > curH * 1.08) return false;
            if (newW < curW * 0.20 || newH < curH * 0.20) return false;

            double newWUnit = newW / mmPerUnit;
            double newHUnit = newH / mmPerUnit;

            Point3d lo = ext.MinPoint;
            Point3d hi = ext.MaxPoint;
            // 装订区 / 图签在边缘时，应裁掉内侧垂直条而不是保留外侧大半张。
            double rotDeg = 0.0;
            try { rotDeg = br == null ? 0.0 : br.Rotation; } catch { rotDeg = 0.0; }
            // Rotation is in radians; it is turned into degrees and normalised into [0, 360).
            double normRot = (rotDeg * 180.0 / Math.PI) % 360.0;
            if (normRot < 0) normRot += 360.0;
            // A portrait sheet turned about 270 degrees keeps its left and top edges. A landscape
            // sheet turned about 180 degrees keeps its top-right corner. All other cases keep the
            // bottom-left corner.
            bool anchorLeftForSideStrip = !horizontal && normRot > 225.0 && normRot < 315.0;
            bool anchorRightForSideStrip = horizontal && normRot > 135.0 && normRot < 225.0;
            if (anchorLeftForSideStrip)
            {
                // 竖版装订边位于图纸左侧 → 保留左侧，裁掉右侧竖条
                ext = new Extents3d(
                    new Point3d(lo.X, hi.Y - newHUnit, lo.Z),
                    new Point3d(lo.X + newWUnit, hi.Y, hi.Z));
            }
            else if (anchorRightForSideStrip)
            {
                ext = new Extents3d(
                    new Point3d(hi.X - newWUnit, hi.Y - newHUnit, lo.Z),
                    hi);
            }
            else
            {
                ext = new Extents3d(
                    new Point3d(lo.X, lo.Y, lo.Z),
                    new Point3d(lo.X + newWUnit, lo.Y + newHUnit, hi.Z));
            }

            wMm = newW;
            hMm = newH;
            // Elongated sheets take their label from the raw text without spaces, for example
            // "A1+1/2(×100)"; plain sheets use just the paper name, for example "A1(×100)".
            string paperCode = string.IsNullOrWhiteSpace(spec.RawText) ? spec.PaperName : spec.RawText.Replace(" ", "");
            string label = spec.ExtraLongRatio > 0.001
                ? paperCode + "(×" + scale.ToString("g") + ")"
                : spec.PaperName + "(×" + scale.ToString("g") + ")";
            paper = new PaperMatch
            {
                Label = label,
                ShortMm = baseShort,
                LongMm = baseLong * (1.0 + spec.ExtraLongRatio),
                Scale = scale
            };
            return true;
        }

        /// <summary>
        /// A-series sheet sizes in millimetres; the name is trimmed and upper-cased before the
        /// lookup.
        /// </summary>
        private static bool TryGetPaperBase(string paperName, out double baseShort, out double baseLong)
        {
            baseShort = baseLong = 0.0;
            switch ((paperName ?? "").Trim().ToUpperInvariant())
            {
                case "A0": baseShort = 841.0; baseLong = 1189.0; return true;
                case "A1": baseShort = 594.0; baseLong = 841.0; return true;
                case "A2": baseShort = 420.0; baseLong = 594.0; return true;
                case "A3": baseShort = 297.0; baseLong = 420.0; return true;
                case "A4": baseShort = 210.0; baseLong = 297.0; return true;
                default: return false;
            }
        }

        /// <summary>
        /// The relative error is divided by at least 1, so small scales are judged on absolute
        /// error. The closest scale is accepted only within 8 percent; for example, a raw 96
        /// against 100 gives 0.04 and returns 100.
        /// </summary>
        private static double NearestAllowedScale(double raw, FrameDetectOptions opt)
        {
            if (raw <= 0) return 0.0;
            double best = 0.0, bestErr = double.MaxValue;
            foreach (double s in opt.Scales)
            {
                double err = Math.Abs(raw - s) / Math.Max(1.0, s);
                // The comparison is strict, so equal errors keep the earlier scale in opt.Scales.
                if (err < bestErr) { bestErr = err; best = s; }
            }
            return bestErr <= 0.08 ? best : 0.0;
        }

        private static bool TryTrimNamedPaperBlockToSheetSize(
            string name, ref Extents3d ext, ref double wMm, ref double hMm,
            double mmPerUnit, FrameDetectOptions opt, out PaperMatch paper)
        {
            paper = default(PaperMatch);
            if (string.IsNullOrWhiteSpace(name)) return false;
            string upper = name.ToUpperInvariant();
            // Automatically named blocks and names without an A0–A4 code are never trimmed by
            // name.
            if (upper.StartsWith("A$C") || name.StartsWith("*")) return false;
            if (!System.Text.RegularExpressions.Regex.IsMatch(
                    upper, @"A\s*[0-4](?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                return false;

            string baseLabel;
            double baseShort, baseLong;
            // As in the long-or-standard matcher, the first code in A0-to-A4 order decides the
            // base size.
            if (System.Text.RegularExpressions.Regex.IsMatch(
                    upper, @"A\s*0(?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            { baseLabel = "A0"; baseShort = 841.0; baseLong = 1189.0; }
            else if (System.Text.RegularExpressions.Regex.IsMatch(
                    upper, @"A\s*1(?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            { baseLabel = "A1"; baseShort = 594.0; baseLong = 841.0; }
            else if (System.Text.RegularExpressions.Regex.IsMatch(
                    upper, @"A\s*2(?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            { baseLabel = "A2"; baseShort = 420.0; baseLong = 594.0; }
            else if (System.Text.RegularExpressions.Regex.IsMatch(
                    upper, @"A\s*3(?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            { baseLabel = "A3"; baseShort = 297.0; baseLong = 420.0; }
            else if (System.Text.RegularExpressions.Regex.IsMatch(
                    upper, @"A\s*4(?!\d)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            { baseLabel = "A4"; baseShort = 210.0; baseLong = 297.0; }
            else return false;

            double curW = wMm, curH = hMm;
            if (curW <= 0 || curH <= 0 || mmPerUnit <= 0) return false;

            // 显式加长纸型需要和普通的整数倍比例分开处理：
            // A1+1/2 的短边仍应等于标准 A1，只有长边使用真实加长长度。
            // 若把长边再按整数比例推断，像 1051mm 这类显式加长尺寸会被误缩成
            // 526 × 743 之类错误的普通 A1。
            bool explicitLong = Analysis.NameValidator.MatchesNamePattern(name);
            double explicitLongMm = 0;
            if (explicitLong)
            {
                // The first number in the name that is more than 5 percent longer than the base
                // long edge, and below the aspect limit times it, is taken as the explicit long
                // edge in millimetres. For example, "1051" in an A1 name is taken.
                var nums = System.Text.RegularExpressions.Regex.Matches(upper, @"\d+(?:\.\d+)?");
                foreach (System.Text.RegularExpressions.Match m in nums)
                {
                    double d;
                    if (!double.TryParse(m.Value, System.Globalization.NumberStyles.Float,
                                         System.Globalization.CultureInfo.InvariantCulture, out d)) continue;
                    if (d > baseLong * 1.05 && d < baseLong * opt.NamedFrameMaxAspectRatio)
                    {
                        explicitLongMm = d;
                        break;
                    }
                }
                // A number right after '+' replaces any value found above. Only the digits and
                // dots directly following it are read, so "+0.5" on A1 gives 1261.5.
                int plusIdx = name.IndexOf('+');
                if (plusIdx >= 0)
                {
                    string after = name.Substring(plusIdx + 1).Trim();
                    string numB = "";
                    foreach (char ch in after)
                    {
                        if (ch >= '0' && ch <= '9' || ch == '.') numB += ch;
                        else break;
                    }
                    double extra;
                    if (double.TryParse(numB, System.Globalization.NumberStyles.Float,
                                         System.Globalization.CultureInfo.InvariantCulture, out extra))
                    {
                        // 大于 1 的数字按百分比解读（如 +25 → 0.25）。
                        if (extra > 1.0 && extra <= 100.0) extra /= 100.0;
                        // The extension must lie in (0, 3]; anything else leaves explicitLongMm as
                        // it was.
                        if (extra > 0 && extra <= 3.0)
                        {
                            explicitLongMm = baseLong * (1.0 + extra);
                            // A1 加长 0.25 在本项目规格中固定为 1051mm，其它尺寸仍按比例推导。
                            if (baseLabel == "A1" && extra > 0.249 && extra < 0.251)
                                explicitLongMm = 1051.0;
                        }
                    }
                }
            }

            if (explicitLong && explicitLongMm <= 0)
            {
                // 名字里有 "+" 但没写分数（如 "+A4"）。
                // 此时把短边除以标准短边得到整数倍、长边除以整数倍就是单个长边，
                // 配合整数比例校验仍能复原真实长边。
                double rawK = (Math.Min(curW, curH)) / baseShort;
                // For example, a name like "A3+A4" has no number after '+'. Bounds of 29700 ×
                // 63000 give k = 100 and a single long edge of 630, a ratio of 1.5, so 630 becomes
                // the long edge.
                double rounded = Math.Round(rawK);
                if (rounded > 0 && Math.Abs(rawK - rounded) <= 0.08)
                {
                    double singleLong = Math.Max(curW, curH) / rounded;
                    double r = singleLong / baseLong;
                    if (r >= 1.18 && r <= opt.NamedFrameMaxAspectRatio
                        && IsPlausibleLongSheetRatioForTrim(r))
                        explicitLongMm = singleLong;
                }
            }

            // Each tuple holds the score, new width, new height, integer scale and per-sheet long
            // edge in millimetres.
            var candidates = new List<Tuple<double, double, double, double, double>>();
            Action<double, bool> add = (scale, horizontal) =>
            {
                // Only near-integer scales are kept (within 0.08), and they are snapped to the
                // integer.
                if (scale <= 0) return;
                double rounded = Math.Round(scale);
                if (Math.Abs(scale - rounded) > 0.08) return;
                scale = rounded;
                if (scale <= 0) return;
                double longSideMm = (explicitLong && explicitLongMm > 0)
                    ? explicitLongMm : baseLong;
                double expectedLongMm = longSideMm * scale;
                double expectedShortMm = baseShort * scale;
                double newW = horizontal ? expectedLongMm : expectedShortMm;
                double newH = horizontal ? expectedShortMm : expectedLongMm;
                if (newW <= 0 || newH <= 0) return;
                // A candidate may exceed the current bounds by only 2 percent. One that already
                // fits within tolerance is dropped, so bounds that need no trim make the method
                // return false.
                if (newW > curW * 1.02 || newH > curH * 1.02) return;
                double tolW = Math.Max(opt.MinToleranceMm, newW * opt.TolerancePercent);
                double tolH = Math.Max(opt.MinToleranceMm, newH * opt.TolerancePercent);
                bool alreadyCompact = Math.Abs(curW - newW) <= tolW
                                   && Math.Abs(curH - newH) <= tolH;
                if (alreadyCompact) return;
                double area = newW * newH;
                // The bonus is far larger than any drawing area, so a common plot scale always
                // outranks an uncommon one. Within each group, a larger area wins, and the
                // dimension mismatch breaks near ties.
                double commonScaleBonus = IsCommonPlotScale(scale) ? 1e12 : 0.0;
                double dimDiff = Math.Abs(curW - newW) + Math.Abs(curH - newH);
                double score = commonScaleBonus + area - dimDiff;
                candidates.Add(Tuple.Create(score, newW, newH, scale, longSideMm));
            };

            // Four readings are tried: height or width as the short edge, and height or width as
            // the long edge. For example, A3 at 45000 × 29700 yields only 42000 × 29700 at scale
            // 100; the other three give non-integer scales.
            add(curH / baseShort, true);
            add(curW / baseShort, false);
            add(curH / baseLong, false);
            add(curW / baseLong, true);
            if (candidates.Count == 0) return false;

            var best = candidates.OrderByDescending(c => c.Item1).First();
            double newW2 = best.Item2 / mmPerUnit;
            double newH2 = best.Item3 / mmPerUnit;
            Point3d p = ext.MinPoint;
            // The trimmed box keeps the bottom-left corner and the original Z range, so trimming
            // here always cuts from the right and the top.
            ext = new Extents3d(
                new Point3d(p.X, p.Y, ext.MinPoint.Z),
                new Point3d(p.X + newW2, p.Y + newH2, ext.MaxPoint.Z));

            wMm = best.Item2;
            hMm = best.Item3;
            // The long edge counts as elongated only if it exceeds the base by more than 1 mm,
            // which allows for rounding in the parsed lengths.
            bool exceedsBase = best.Item5 > baseLong + 1.0;
            paper = new PaperMatch
            {
                Label = exceedsBase
                    ? baseLabel + "加长(×" + best.Item4.ToString("g") + ")"
                    : baseLabel + "(×" + best.Item4.ToString("g") + ")",
                ShortMm = baseShort,
                LongMm = best.Item5,
                Scale = best.Item4
            };
            return true;
        }

        /// <summary>
        /// Accepts ratios within 0.04 of the listed elongations; for example, 1.52 passes and 1.75
        /// does not.
        /// </summary>
        private static bool IsPlausibleLongSheetRatioForTrim(double ratio)
        {
            var common = new[] { 1.25, 1.5, 2.0, 2.5, 3.0 };
            foreach (double c in common)
                if (Math.Abs(ratio - c) <= 0.04) return true;
            return false;
        }

        private static bool IsCommonPlotScale(double scale)
        {
            // Only these exact values earn the scoring bonus in the name trim; 0.001 absorbs
            // floating-point noise.
            double[] common = { 1, 2, 2.5, 4, 5, 10, 15, 20, 25, 30, 40, 50, 60, 75, 80, 100, 150, 200, 250, 300, 500, 1000 };
            foreach (var c in common)
            {
                if (Math.Abs(scale - c) < 0.001) return true;
            }
            return false;
        }

        private static bool IsPlausibleLongSheetRatio(double ratio)
        {
            var common = new[] { 1.25, 1.5, 2.0, 2.5, 3.0 };
            foreach (double c in common)
                if (Math.Abs(ratio - c) <= 0.04) return true;
            return false;
        }

        private static bool NearInteger(double value, out double rounded)
        {
            rounded = Math.Round(value);
            if (rounded <= 0) return false;
            return Math.Abs(value - rounded) <= Math.Max(0.02, rounded * 0.02);
        }
    }
}
