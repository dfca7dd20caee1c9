/*
 * Collects drawing-frame candidates from closed, rectangle-like polylines whose layer matches the
 * configured frame-layer wildcards. Each scan item carries a transform into world space, so
 * extents and edge lengths are measured after that transform. Sizes are converted to millimetres
 * and matched against standard paper sizes. Rectangles that also sit on a non-frame layer survive
 * only as A4/A3 sheets. Other non-standard rectangles pass only if the options allow them and
 * their short edge and aspect ratio are in range. A separate helper can shrink an oversized block
 * outline down to the A-series sheet and print scale suggested by the block's name.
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
    /// 图框识别策略 LayerRect：「图框层」上的矩形 Polyline（含块内展开）。
    /// </summary>
    internal sealed class LayerRectStrategy : IFrameStrategy
    {
        /// <summary>
        /// Reports LayerRect, the same source tag Detect stamps on every candidate it adds.
        /// </summary>
        public FrameSource Source
        {
            get { return FrameSource.LayerRect; }
        }

        /// <summary>
        /// 把图框层上的矩形 Polyline 作为图框候选。
        ///
        /// 同时兼顾「图框被放进图块」的情况：若矩形位于 INSERT（含嵌套块）内部，
        /// 在展开后的世界坐标里参与匹配。
        ///
        /// 若矩形所在图层同时命中非图框名称模式：只有解析为 A4/A3 小标准纸时才保留。
        /// </summary>
        public void Detect(Transaction tr, IList<ScanItem> items, FrameDetectOptions opt,
                           double mmPerUnit, List<FrameCandidate> sink)
        {
            foreach (ScanItem it in items)
            {
                try
                {
                    // Checks run from cheapest to dearest: type, then rectangle shape, then the
                    // layer wildcard match.
                    var pl = it.Ent as Polyline;
                    if (pl == null) continue;
                    if (!FrameGeometry.IsRectangleLike(pl)) continue;
                    if (!FrameGeometry.AnyWildcardMatch(pl.Layer, opt.FrameLayers)) continue;

                    Extents3d ext;
                    double w, h;
                    if (FrameGeometry.AnyWildcardMatch(pl.Layer, opt.NonFrameNamePatterns))
                    {
                        // 已知非图框图层：只在解析为 A4/A3 小图时保留。
                        double nw, nh;
                        // Edge lengths rather than extents are used for matching, so a rotated
                        // sheet is still measured by its own sides.
                        EdgeSizeMm(pl, it.Xform, mmPerUnit, out nw, out nh);
                        var nonFrameMatched = FrameGeometry.MatchStandard(nw, nh, opt);
                        // A non-frame rectangle that is not A4/A3 is dropped here, before its
                        // extents are computed.
                        if (!IsNestedSmallSheet(nonFrameMatched)) continue;

                        Extents3d nonFrameExt;
                        if (!FrameGeometry.TryGetExtents(pl, out nonFrameExt)) continue;
                        // Extents are read in the polyline's own space and moved to world space by
                        // the item transform; the identity case skips the matrix work.
                        if (!it.IsIdentity) nonFrameExt.TransformBy(it.Xform);
                        sink.Add(new FrameCandidate
                        {
                            SourceId = it.TopId, LayoutId = it.LayoutId, SpaceName = it.SpaceName,
                            Source = FrameSource.LayerRect, Name = pl.Layer, Layer = pl.Layer,
                            Bounds = nonFrameExt, BoundaryXY = FrameBoundary.Read(pl, it.Xform),
                            WidthMm = nw, HeightMm = nh,
                            PaperLabel = (nonFrameMatched.HasValue ? nonFrameMatched.Value.Label : null) ?? "",
                            PaperShortMm = nonFrameMatched.HasValue ? nonFrameMatched.Value.ShortMm : 0,
                            PaperLongMm = nonFrameMatched.HasValue ? nonFrameMatched.Value.LongMm : 0,
                            IsClosedFrameShape = true
                        });
                        // Without this continue, a kept non-frame rectangle would fall through and
                        // be added a second time by the general path.
                        continue;
                    }

                    if (!FrameGeometry.TryGetExtents(pl, out ext)) continue;
                    if (!it.IsIdentity) ext.TransformBy(it.Xform);
                    EdgeSizeMm(pl, it.Xform, mmPerUnit, out w, out h);

                    var pm = FrameGeometry.MatchStandard(w, h, opt);
                    if (!pm.HasValue)
                    {
                        // 非标准尺寸：按配置决定是否接受，并校验短边与长宽比。
                        if (opt.RequireStandardForLayerRect && !opt.AcceptNonStandard) continue;
                        double shortMm = Math.Min(w, h), longMm = Math.Max(w, h);
                        // Example: a 100 × 500 mm rectangle has aspect ratio 5, so it is dropped
                        // when MaxAspectRatio is below 5 or MinShortEdgeMm exceeds 100.
                        if (shortMm < opt.MinShortEdgeMm || longMm / shortMm > opt.MaxAspectRatio) continue;
                    }

                    // A non-standard candidate gets an empty paper label and zero paper sizes.
                    sink.Add(new FrameCandidate
                    {
                        SourceId = it.TopId, LayoutId = it.LayoutId, SpaceName = it.SpaceName,
                        Source = FrameSource.LayerRect, Name = pl.Layer, Layer = pl.Layer,
                        Bounds = ext, BoundaryXY = FrameBoundary.Read(pl, it.Xform), WidthMm = w, HeightMm = h,
                        PaperLabel = (pm.HasValue ? pm.Value.Label : null) ?? "",
                        PaperShortMm = pm.HasValue ? pm.Value.ShortMm : 0,
                        PaperLongMm = pm.HasValue ? pm.Value.LongMm : 0,
                        IsClosedFrameShape = true
                    });
                }
                catch { /* 单个实体解析失败不影响整次扫描 */ }
            }
        }

        /// <summary>
        /// Matches on the label prefix, case-insensitively, so scaled or lengthened labels such as
        /// "A3(×100)" also count; a missing match is never a small sheet.
        /// </summary>
        private static bool IsNestedSmallSheet(PaperMatch? pm)
        {
            if (!pm.HasValue) return false;
            string label = pm.Value.Label ?? "";
            return label.StartsWith("A4", StringComparison.OrdinalIgnoreCase) ||
                   label.StartsWith("A3", StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryTrimNamedPaperBlockToSheetSize(string name, ref Extents3d ext,
            ref double wMm, ref double hMm, double mmPerUnit, FrameDetectOptions opt, out PaperMatch paper)
        {
            paper = default(PaperMatch);
            if (string.IsNullOrWhiteSpace(name)) return false;
            string nm = name.ToUpperInvariant();
            // The upper-cased name is tested for the A$C prefix, while the * test uses the name as
            // given.
            if (nm.StartsWith("A$C") || name.StartsWith("*")) return false;

            string baseName;
            double baseShort;
            double baseLong;
            // The first matching size wins, in the order A0 to A4; the (?!\d) look-ahead keeps a
            // name such as "A10" from matching A1.
            if (Regex.IsMatch(nm, @"A\s*0(?!\d)", RegexOptions.IgnoreCase))
            { baseName = "A0"; baseShort = 841; baseLong = 1189; }
            else if (Regex.IsMatch(nm, @"A\s*1(?!\d)", RegexOptions.IgnoreCase))
            { baseName = "A1"; baseShort = 594; baseLong = 841; }
            else if (Regex.IsMatch(nm, @"A\s*2(?!\d)", RegexOptions.IgnoreCase))
            { baseName = "A2"; baseShort = 420; baseLong = 594; }
            else if (Regex.IsMatch(nm, @"A\s*3(?!\d)", RegexOptions.IgnoreCase))
            { baseName = "A3"; baseShort = 297; baseLong = 420; }
            else if (Regex.IsMatch(nm, @"A\s*4(?!\d)", RegexOptions.IgnoreCase))
            { baseName = "A4"; baseShort = 210; baseLong = 297; }
            else return false;

            double curW = wMm, curH = hMm;
            if (curW <= 0 || curH <= 0 || mmPerUnit <= 0) return false;

            // Extra length is only worked out when the shared name validator accepts the name.
            bool explicitLong = Analysis.NameValidator.MatchesNamePattern(name);
            double explicitLongMm = 0;
            if (explicitLong)
            {
                // 从名称解析加长长边：先取名称中落在合法加长范围内的数字，
                // 再由「+」后缀的加长比例推算（若可解析则覆盖前者）。
                foreach (Match numMatch in Regex.Matches(nm, @"\d+(?:\.\d+)?"))
                {
                    double q;
                    if (!double.TryParse(numMatch.Value, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out q)) continue;
                    // Only a number longer than the standard long edge by more than 5% and below
                    // the named-frame ratio limit is taken; for example, in "A2-743" the 2 is
                    // skipped and 743 (above 623.7) is used if the ratio limit exceeds about 1.25.
                    if (q <= baseLong * 1.05 || q >= baseLong * opt.NamedFrameMaxAspectRatio) continue;
                    explicitLongMm = q;
                    break;
                }

                int plus = name.IndexOf('+');
                if (plus >= 0)
                {
                    string sfx = name.Substring(plus + 1).Trim();
                    string numTxt = "";
                    foreach (char c in sfx)
                        if ((c >= '0' && c <= '9') || c == '.') numTxt += c; else break;
                    double add;
                    if (double.TryParse(numTxt, NumberStyles.Float, CultureInfo.InvariantCulture, out add))
                    {
                        // A suffix above 1 and up to 100 is read as a percentage: "A1+25" gives
                        // 0.25, so the long edge becomes 841 × 1.25 = 1051.25, which the next line
                        // rounds to 1051.
                        if (add > 1 && add <= 100) add /= 100.0;
                        if (add > 0 && add <= 3.0)
                        {
                            explicitLongMm = baseLong * (1.0 + add);
                            if (baseName == "A1" && add > 0.249 && add < 0.251) explicitLongMm = 1051.0;
                        }
                    }
                }
            }

            if (explicitLong && explicitLongMm <= 0)
            {
                // With no length in the name, the block size is used instead: a 59400 × 105100 mm
                // A1 block has short scale 100 and an estimated long edge of 1051, a ratio of
                // about 1.25, so 1051 is taken.
                double blockShort = Math.Min(curW, curH);
                double blockLong = Math.Max(curW, curH);
                double shortScale = blockShort / baseShort;
                double roundedShortScale = Math.Round(shortScale);
                if (roundedShortScale > 0 && Math.Abs(shortScale - roundedShortScale) <= 0.08)
                {
                    double estimatedLongMm = blockLong / roundedShortScale;
                    double ratio = estimatedLongMm / baseLong;
                    if (ratio >= 1.18 && ratio <= opt.NamedFrameMaxAspectRatio
                        && IsPlausibleLongSheetRatioForTrim(ratio))
                        explicitLongMm = estimatedLongMm;
                }
            }

            // Tuple fields: score, sheet width, sheet height, integer scale, and the long-edge
            // base used.
            var candidates = new List<Tuple<double, double, double, double, double>>();
            Action<double, bool> tryScale = (scale, horizontal) =>
            {
                if (scale <= 0) return;
                double rounded = Math.Round(scale);
                // Only scales within 0.08 of an integer are tried, and the sheet is then rebuilt
                // from the rounded scale.
                if (Math.Abs(scale - rounded) > 0.08) return;
                scale = rounded;
                if (scale <= 0) return;

                double longBase = (explicitLong && explicitLongMm > 0) ? explicitLongMm : baseLong;
                double longMm = longBase * scale;
                double shortMm = baseShort * scale;
                double sheetW = horizontal ? longMm : shortMm;
                double sheetH = horizontal ? shortMm : longMm;
                if (sheetW <= 0 || sheetH <= 0) return;

                // 只针对「外框明显大于纸张」的块；在容差内已经等于标准纸则不动。
                if (sheetW > curW * 1.02 || sheetH > curH * 1.02) return;

                // Each side's tolerance is a percentage of the sheet side, but never less than the
                // minimum millimetre tolerance.
                double tolW = Math.Max(opt.MinToleranceMm, sheetW * opt.TolerancePercent);
                double tolH = Math.Max(opt.MinToleranceMm, sheetH * opt.TolerancePercent);
                bool alreadyClose = Math.Abs(curW - sheetW) <= tolW &&
                                    Math.Abs(curH - sheetH) <= tolH;
                if (alreadyClose) return; // 块尺寸本来就合理，不需要裁剪

                double area = sheetW * sheetH;
                // Any common plot scale outranks every other scale by the 1e12 bonus; after that,
                // a larger sheet area wins, less the size mismatch in mm.
                double score = (IsCommonPlotScale(scale) ? 1e12 : 0.0) + area
                               - (Math.Abs(curW - sheetW) + Math.Abs(curH - sheetH));
                candidates.Add(Tuple.Create(score, sheetW, sheetH, scale, longBase));
            };

            // INSERT 外包范围可能因为剖面线/虚线/边界线而大于真实图框；
            // 优先选择常用出图比例，其次按纸张面积和尺寸差距排序。
            tryScale(curH / baseShort, true);
            // The four tries fit each extent side to the short edge and to the long edge, in both
            // orientations. Example for A3: a 43500 × 29710 mm outline gives 29710/297 ≈ 100.03,
            // so a 42000 × 29700 sheet at scale 100; the other three ratios (146.46, 70.74,
            // 103.57) are too far from an integer.
            tryScale(curW / baseShort, false);
            tryScale(curH / baseLong, false);
            tryScale(curW / baseLong, true);

            if (candidates.Count == 0) return false;
            // On equal scores, the candidate tried first is kept, because the ordering is stable.
            var best = candidates.OrderByDescending(c => c.Item1).First();

            double newW = best.Item2 / mmPerUnit;
            double newH = best.Item3 / mmPerUnit;
            Point3d min = ext.MinPoint;
            // The trimmed sheet keeps the original lower-left corner and is converted back from
            // millimetres to drawing units; only the maximum corner moves.
            ext = new Extents3d(min, new Point3d(min.X + newW, min.Y + newH, ext.MaxPoint.Z));
            wMm = best.Item2;
            hMm = best.Item3;
            // The label says "lengthened" only when the long edge used exceeds the standard one by
            // more than 1 mm.
            bool longSheet = best.Item5 > baseLong + 1.0;
            paper = new PaperMatch
            {
                Label = longSheet
                    ? string.Format("{0}加长(×{1:g})", baseName, best.Item4)
                    : string.Format("{0}(×{1:g})", baseName, best.Item4),
                ShortMm = baseShort,
                LongMm = best.Item5,
                Scale = best.Item4
            };
            return true;
        }

        private static bool IsCommonPlotScale(double scale)
        {
            // The match is exact to within 0.001, so only the listed values count as common.
            double[] scales = { 1, 2, 2.5, 4, 5, 10, 15, 20, 25, 30, 40, 50, 60, 75, 80, 100, 150, 200, 250, 300, 500, 1000 };
            foreach (double item in scales)
                if (Math.Abs(scale - item) < 0.001) return true;
            return false;
        }

        private static bool IsPlausibleLongSheetRatioForTrim(double ratio)
        {
            double[] allowed = { 1.25, 1.5, 2.0, 2.5, 3.0 };
            // Each listed ratio allows ±0.04: 1.27 passes as 1.25, while 1.3 matches nothing.
            foreach (double item in allowed)
                if (Math.Abs(ratio - item) <= 0.04) return true;
            return false;
        }

        private static bool NearInteger(double value, out double rounded)
        {
            rounded = Math.Round(value);
            if (rounded <= 0) return false;
            // The tolerance is 0.02 or 2% of the rounded value, whichever is larger: 99.5 rounds
            // to 100 and passes with tolerance 2, while 0.4 rounds to 0 and fails.
            return Math.Abs(value - rounded) <= Math.Max(0.02, rounded * 0.02);
        }

        private static bool TopBlockLooksFrame(Transaction tr, ScanItem it, FrameDetectOptions opt)
        {
            return false;
        }

        internal static void EdgeSizeMm(Polyline pl, Matrix3d xform, double mmPerUnit, out double wMm, out double hMm)
        {
            // 用矩形顶点计算边长，变换后的矩形也能得到真实边长。
            int[] vi;
            // If no rectangle vertices are found, both sizes are 0 mm.
            if (!FrameGeometry.TryGetRectangleVertexIndices(pl, out vi))
            {
                wMm = 0; hMm = 0; return;
            }
            Point3d p0 = pl.GetPoint3dAt(vi[0]).TransformBy(xform);
            Point3d p1 = pl.GetPoint3dAt(vi[1]).TransformBy(xform);
            Point3d p2 = pl.GetPoint3dAt(vi[2]).TransformBy(xform);
            // Width is the edge from vertex 0 to 1 and height the edge from 1 to 2, so which side
            // counts as width follows the vertex order, not the axes.
            wMm = p0.DistanceTo(p1) * mmPerUnit;
            hMm = p1.DistanceTo(p2) * mmPerUnit;
        }
    }
}
