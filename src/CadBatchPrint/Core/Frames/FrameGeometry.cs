/*
 * Converts drawing units to millimetres and classifies rectangle sizes against the A0–A4 sheet
 * table, including scaled and lengthened sheets; it also does wildcard name matching and gives
 * rectangle and extents helpers for AutoCAD entities. MatchStandard judges a size by geometry
 * alone, while MatchExplicitPlusPaper and MatchNamedPaper first read a paper name from a given
 * name and then check the size against it. A PaperMatch from any of them can go to
 * TryTrimToPaperRatio, which shrinks a box to the matched sheet using a mm-per-unit factor such as
 * MmPerUnit returns. Every tolerance, scale list and aspect cap comes from the FrameDetectOptions
 * passed in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadBatchPrint.Core.Frames
{
    internal static class FrameGeometry
    {
        /// <summary>
        /// Guards WildcardRegexCache, a plain Dictionary keyed by the exact pattern text, so
        /// concurrent WildcardMatch calls can look up and add compiled patterns without corrupting
        /// it.
        /// </summary>
        private static readonly object WildcardRegexLock = new object();
        private static readonly Dictionary<string, Regex> WildcardRegexCache = new Dictionary<string, Regex>(StringComparer.Ordinal);

        /// <summary>
        /// A-series sheet sizes in millimetres, short edge first. Order matters: in the √2 fallback
        /// of MatchStandard an equally good later entry does not replace an earlier one.
        /// </summary>
        private static readonly (string Name, double W, double H)[] Std = new (string, double, double)[]
        {
            ("A0", 841, 1189), ("A1", 594, 841), ("A2", 420, 594), ("A3", 297, 420), ("A4", 210, 297),
        };

        /// <summary>
        /// Returns millimetres per drawing unit: a positive override wins, then the database
        /// INSUNITS value, then a size guess from the drawing extents. Every path returns a
        /// positive number.
        /// </summary>
        public static double MmPerUnit(Database db, FrameDetectOptions opt)
        {
            if (opt.MmPerUnitOverride > 0) return opt.MmPerUnitOverride;
            switch (db.Insunits)
            {
                case UnitsValue.Meters: return 1000;
                case UnitsValue.Kilometers: return 1000000;
                case UnitsValue.Decimeters: return 100;
                case UnitsValue.Centimeters: return 10;
                case UnitsValue.Inches: return 25.4;
                case UnitsValue.Feet: return 304.8;
                case UnitsValue.Microns: return 0.001;
                case UnitsValue.Millimeters: return 1;
                case UnitsValue.MicroInches: return 0.0000254;
                case UnitsValue.Yards: return 914.4;
                case UnitsValue.Miles: return 1609344.0;
                case UnitsValue.Mils: return 0.0254;
            }

            // 中国工程图常见未设置单位时按毫米处理；但前面 Insunits 已优先。
            try
            {
                // Reached for unitless or unlisted INSUNITS values. If the short edge of the
                // extents lies in [20, 100) and, read as centimetres, fits an A sheet at scale 1,
                // the drawing is taken as centimetres: extents 42 × 59.4 give 420 × 594 mm, which
                // matches A2, so 10 is returned.
                double w = Math.Abs(db.Extmax.X - db.Extmin.X);
                double h = Math.Abs(db.Extmax.Y - db.Extmin.Y);
                double shortEdge = Math.Min(w, h);
                if (shortEdge >= 20 && shortEdge < 100)
                {
                    double wMm = shortEdge * 10.0;
                    double hMm = Math.Max(w, h) * 10.0;
                    foreach (var s in Std)
                    {
                        double tW = Math.Max(opt.MinToleranceMm, s.W * opt.TolerancePercent);
                        double tH = Math.Max(opt.MinToleranceMm, s.H * opt.TolerancePercent);
                        if (Math.Abs(wMm - s.W) <= tW && Math.Abs(hMm - s.H) <= tH) return 10.0;
                    }
                }
            }
            catch { }

            // An exception while reading the extents, or any size that fits no sheet, ends here
            // and the unit is taken as millimetres.
            return 1.0;
        }

        /// <summary>
        /// Uses the options' MaxAspectRatio; the overload below lets a caller pass a different cap.
        /// </summary>
        public static PaperMatch? MatchStandard(double wMm, double hMm, FrameDetectOptions opt)
        {
            return MatchStandard(wMm, hMm, opt, opt.MaxAspectRatio);
        }

        public static PaperMatch? MatchStandard(double wMm, double hMm, FrameDetectOptions opt, double maxAspectRatio)
        {
            double shortE = Math.Min(wMm, hMm);
            double longE = Math.Max(wMm, hMm);
            // Edges of 1 mm or less are rejected first, which also keeps the aspect division below
            // from dividing by zero.
            if (shortE <= 1 || longE <= 1) return null;
            // 短边阈值：过短的稿纸不参与标准图幅匹配。
            if (shortE < opt.MinShortEdgeMm) return null;
            double aspect = longE / shortE;
            if (aspect > maxAspectRatio) return null;

            PaperMatch? best = null;
            double bestScore = double.MaxValue;
            // Each scale and sheet pair whose scaled short edge fits within tolerance gives one
            // candidate; the lowest score wins, and on equal scores the earlier scale and sheet
            // stay.
            foreach (double scale in opt.Scales)
            {
                foreach (var std in Std)
                {
                    double sw = std.W * scale;
                    double sh = std.H * scale;
                    double tolS = Math.Max(opt.MinToleranceMm, sw * opt.TolerancePercent);
                    if (Math.Abs(shortE - sw) > tolS) continue;
                    double tolL = Math.Max(opt.MinToleranceMm, sh * opt.TolerancePercent);
                    double longOverrunTol = Math.Max(tolL, sh * opt.StandardLongOverrunAsStandardRatio);

                    PaperMatch m;
                    double score;
                    double plusValue;
                    // Branches are tried in order: an eighth-step lengthening, a standard long
                    // edge, a modest overrun, a long edge that itself equals some sheet edge, then
                    // any longer edge as a lengthened sheet; only a long edge too short for the
                    // sheet is skipped. Example: 420 × 891 at scale 1 fits A2, and 891/594 − 1 =
                    // 0.5 = 4/8, giving "A2加长(+0.5)(×1)" with LongMm 891 and score 0.
                    if (longE > sh && TryMatchPlusFraction(longE / sh - 1.0, out plusValue))
                    {
                        m = new PaperMatch
                        {
                            Label = std.Name + "加长(+" + plusValue.ToString("0.###") + ")(×" + scale + ")",
                            ShortMm = std.W, LongMm = longE / scale, Scale = scale
                        };
                        score = Math.Abs(shortE - sw) + Math.Abs(longE - sh * (1.0 + plusValue));
                    }
                    else if (Math.Abs(longE - sh) <= tolL)
                    {
                        m = new PaperMatch
                        {
                            Label = std.Name + "(×" + scale + ")", ShortMm = std.W, LongMm = std.H, Scale = scale
                        };
                        score = Math.Abs(shortE - sw) + Math.Abs(longE - sh);
                    }
                    else if (longE > sh && longE <= sh + longOverrunTol)
                    {
                        m = new PaperMatch
                        {
                            Label = std.Name + "(×" + scale + ")",
                            ShortMm = std.W,
                            LongMm = std.H,
                            Scale = scale
                        };
                        // Overrun up to max(tolL, sh × StandardLongOverrunAsStandardRatio) keeps
                        // the plain sheet label and adds only 1% of the excess to the score; A3 at
                        // ×1 accepts a long edge up to 420 + 126 = 546.
                        score = Math.Abs(shortE - sw) + (longE - sh) * 0.01;
                    }
                    else if (longE > sh && LooksLikeAttachedStandardEdge(longE, sh, opt))
                    {
                        m = new PaperMatch
                        {
                            Label = std.Name + "(×" + scale + ")",
                            ShortMm = std.W,
                            LongMm = std.H,
                            Scale = scale
                        };
                        // Such a candidate keeps the plain sheet label with an almost negligible
                        // long-edge penalty.
                        score = Math.Abs(shortE - sw) + Math.Abs(longE - sh) * 0.001;
                    }
                    else if (longE > sh)
                    {
                        // 标注/材料表扩张会让外包变成任意 A2、A1 或更长长边，不能用
                        // 20mm 固定容差挡住。短边仍先匹配标准纸格，这里把剩余长边
                        // 视为同版式比例运行，而不是长边精确标准外扩。
                        m = new PaperMatch
                        {
                            Label = std.Name + "加长(×" + scale + ")", ShortMm = std.W, LongMm = longE / scale, Scale = scale
                        };
                        // The long-edge excess costs only 0.001 per mm here, so the short-edge fit
                        // mostly decides between scales.
                        score = Math.Abs(shortE - sw) + (longE - sh) * 0.001;
                    }
                    else continue;

                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = m;
                    }
                }
            }

            // 长宽比约 1.414（√2）时按标准纸格的整数倍匹配
            if (!best.HasValue && Math.Abs(longE / shortE - 1.41421356) <= 0.05)
            {
                // Runs only when no listed scale matched. A sheet is a candidate when its
                // short-edge multiple is at least 1 and the long-edge multiple agrees within 3%;
                // the one nearest a whole multiple wins, with that rounded multiple as scale.
                // Example: 1260 × 1782 gives A2 exactly 3.0; A4 also gives 6.0 but does not
                // replace A2 because the comparison is strict, so the result is "A2(×3)".
                double diff = double.MaxValue;
                foreach (var s in Std)
                {
                    double multiple = shortE / s.W;
                    if (multiple < 1) continue;
                    if (Math.Abs(longE / s.H - multiple) / multiple > 0.03) continue;
                    double distanceToWhole = Math.Abs(multiple - Math.Round(multiple));
                    if (distanceToWhole < diff)
                    {
                        diff = distanceToWhole;
                        best = new PaperMatch
                        {
                            Label = s.Name + "(×" + Math.Round(multiple) + ")",
                            ShortMm = s.W, LongMm = s.H, Scale = Math.Round(multiple)
                        };
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// True when the length is within tolerance of any A-sheet edge at scale 1 yet clearly
        /// differs from the expected long edge. Example: 841 against an A2 long edge of 594 gives
        /// tol 25.23; 841 equals the A1 long and A0 short edge and is 247 away from 594, so true.
        /// </summary>
        private static bool LooksLikeAttachedStandardEdge(double length, double expectedLong, FrameDetectOptions opt)
        {
            if (length <= expectedLong) return false;
            double tol = Math.Max(opt.MinToleranceMm, length * opt.TolerancePercent);
            foreach (var std in Std)
            {
                if (Math.Abs(length - std.W) <= tol || Math.Abs(length - std.H) <= tol)
                {
                    if (Math.Abs(length - expectedLong) > tol) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Accepts a lengthening fraction only within 0.015 of a multiple of 1/8 from 1/8 to 3:
        /// 0.25 gives 0.25, while 0.52 rounds to 0.5 but is 0.02 away and is rejected.
        /// </summary>
        private static bool TryMatchPlusFraction(double value, out double matched)
        {
            matched = 0;
            if (value <= 0) return false;
            double nearestEighth = Math.Round(value * 8.0);
            if (nearestEighth < 1 || nearestEighth > 24) return false;
            double candidate = nearestEighth / 8.0;
            if (Math.Abs(value - candidate) > 0.015) return false;
            matched = candidate;
            return true;
        }

        /// <summary>
        /// 图名/图层中明确写出 Ax+n（例如 “A3+1”、“A3加长1”、“A3 PLUS 25”）
        /// 时，以该命名意图为主依据。异常图框可能外扩到突破
        /// 常规加长倍率，用 ±3% 的仅几何规则会把它漏掉。
        /// </summary>
        public static PaperMatch? MatchExplicitPlusPaper(string name, double wMm, double hMm, FrameDetectOptions opt)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Only the first A0–A4 mention and the first number after +, 加, 加长 or PLUS count.
            var frame = Regex.Match(name, @"A\s*([0-4])", RegexOptions.IgnoreCase);
            if (!frame.Success) return null;
            var extra = Regex.Match(name, @"(?:\+|加长?|PLUS)\s*(?<v>\d+(?:\.\d+)?)",
                RegexOptions.IgnoreCase);
            if (!extra.Success) return null;

            double v;
            if (!double.TryParse(extra.Groups["v"].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out v))
                return null;
            // 大于 1 且不超过 100 的数值按百分数理解。
            if (v > 1 && v <= 100) v /= 100.0;
            // After the percent rule, "A3+1" keeps v = 1 (double length) while "A3+25" becomes
            // 0.25; a value left above 3, such as 150, rejects the match.
            if (v <= 0 || v > 3) return null;

            string paperName = "A" + frame.Groups[1].Value;
            var std = Std.FirstOrDefault(p => string.Equals(p.Name, paperName, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(std.Name)) return null;

            double shortE = Math.Min(wMm, hMm);
            double longE = Math.Max(wMm, hMm);
            if (shortE <= 0 || longE <= 0) return null;

            // 命名可以证明纸名与加长部分，但实际短边仍应是标准纸边的整数倍，
            // 否则继续让几何候选处理。
            double scaleDouble = shortE / std.W;
            if (scaleDouble <= 0) return null;
            // Rounding to the nearest whole multiple means a short edge under half the sheet width
            // gives scale 0 and is rejected.
            double scale = Math.Round(scaleDouble);
            if (scale <= 0) return null;
            double shortTol = Math.Max(opt.MinToleranceMm, std.W * scale * opt.TolerancePercent);
            if (Math.Abs(shortE - std.W * scale) > shortTol) return null;

            // Example: "A3+1" at 297 × 840 gives scale 1 and expected long 420 × 2 = 840, so the
            // result is "A3加长(×1)" with LongMm 840; the label does not carry the plus value.
            double expectedLong = std.H * (1.0 + v) * scale;
            double longTol = Math.Max(opt.MinToleranceMm, expectedLong * opt.TolerancePercent);
            if (Math.Abs(longE - expectedLong) > longTol) return null;

            return new PaperMatch
            {
                Label = std.Name + "加长(×" + scale + ")",
                ShortMm = std.W,
                LongMm = expectedLong / scale,
                Scale = scale
            };
        }

        /// <summary>
        /// 使用命名块中的标准纸张意图匹配图幅：短边须为标准纸边的整数倍，
        /// 长边不短于标准长边；长边超出容差时记为加长图幅。
        /// </summary>
        public static PaperMatch? MatchNamedPaper(string name, double wMm, double hMm, FrameDetectOptions opt)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Names with + are left to MatchExplicitPlusPaper; unlike there, the A must be
            // directly followed by its digit.
            if (name.Contains("+")) return null;
            var m = Regex.Match(name, @"A([0-4])", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            string paperName = "A" + m.Groups[1].Value;
            var std = Std.FirstOrDefault(p => string.Equals(p.Name, paperName, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(std.Name)) return null;

            double shortE = Math.Min(wMm, hMm);
            double longE = Math.Max(wMm, hMm);
            if (shortE <= 0 || longE <= 0) return null;
            if (longE / shortE > opt.NamedFrameMaxAspectRatio) return null;

            double scaleDouble = shortE / std.W;
            if (scaleDouble <= 0) return null;
            double scale = Math.Round(scaleDouble);
            if (scale <= 0) return null;
            double shortTol = Math.Max(opt.MinToleranceMm, std.W * scale * opt.TolerancePercent);
            if (Math.Abs(shortE - std.W * scale) > shortTol) return null;
            double expectedLong = std.H * scale;
            double longTol = Math.Max(opt.MinToleranceMm, expectedLong * opt.TolerancePercent);
            // A long edge more than the tolerance below the scaled sheet length is rejected, and a
            // longer one has no limit but the aspect cap. Example: "TK-A3" at 297 × 1000 gives
            // scale 1, expected 420, and returns "A3加长(×1)" with LongMm 1000.
            if (longE + longTol < expectedLong) return null;

            if (Math.Abs(longE - expectedLong) <= longTol)
            {
                return new PaperMatch
                {
                    Label = std.Name + "(×" + scale + ")",
                    ShortMm = std.W,
                    LongMm = std.H,
                    Scale = scale
                };
            }

            return new PaperMatch
            {
                Label = std.Name + "加长(×" + scale + ")",
                ShortMm = std.W,
                LongMm = longE / scale,
                Scale = scale
            };
        }

        /// <summary>
        /// Width and height are set in millimetres even when false is returned, so callers always
        /// get the untrimmed size; trimming happens only when the match's TrimToPaperRatio flag is
        /// set.
        /// </summary>
        public static bool TryTrimToPaperRatio(PaperMatch? match, Extents3d ext, double mmPerUnit,
            out Extents3d trimmed, out double widthMm, out double heightMm)
        {
            trimmed = ext;
            widthMm = (ext.MaxPoint.X - ext.MinPoint.X) * mmPerUnit;
            heightMm = (ext.MaxPoint.Y - ext.MinPoint.Y) * mmPerUnit;
            if (!match.HasValue || !match.Value.TrimToPaperRatio) return false;
            var m = match.Value;
            // 当前页面上的环境只能从命中的图幅本身导出，不能从整张命名块/外包框估算。
            // 否则长边加长的 A3 会被看成更大比例并误判短边过窄。
            double scale = m.Scale > 0 ? m.Scale : Math.Min(widthMm, heightMm) / m.ShortMm;
            if (scale <= 0 || m.ShortMm <= 0 || m.LongMm <= 0) return false;

            double curW = ext.MaxPoint.X - ext.MinPoint.X;
            double curH = ext.MaxPoint.Y - ext.MinPoint.Y;
            double targetL = m.LongMm * scale / mmPerUnit;
            double targetS = m.ShortMm * scale / mmPerUnit;
            // The long target goes on whichever side is currently longer, keeping the orientation;
            // a square box is treated as landscape.
            double tw = curW >= curH ? targetL : targetS;
            double th = curW >= curH ? targetS : targetL;
            // 只能缩小到命中的标准长宽比；若当前矩形明显更短，则保持原边界。
            if (tw <= 0 || th <= 0) return false;
            // Targets may exceed the current size by at most 2%, so the box only shrinks or stays
            // nearly the same. Example: mmPerUnit 1, box 1000 × 297, an A3 match with Scale 1 and
            // LongMm 420 gives 420 × 297 from the same MinPoint.
            if (tw > curW * 1.02 || th > curH * 1.02) return false;

            // 保持 MinPoint 与命名块/候选框的插入点一致，仅收缩外长边。
            var min = ext.MinPoint;
            // MaxPoint takes the Z of MinPoint, so the trimmed extents are flat.
            trimmed = new Extents3d(min, new Point3d(min.X + tw, min.Y + th, min.Z));
            widthMm = tw * mmPerUnit;
            heightMm = th * mmPerUnit;
            return true;
        }

        /// <summary>
        /// Case-insensitive whole-string match where * is any run of characters and ? exactly one;
        /// every other character is literal through Regex.Escape, and empty text or pattern gives
        /// false. Example: "*图框*" becomes ^.*图框.*$, while "TK" matches only names equal to TK in
        /// any case.
        /// </summary>
        public static bool WildcardMatch(string text, string pattern)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(pattern)) return false;
            Regex re;
            lock (WildcardRegexLock)
            {
                if (!WildcardRegexCache.TryGetValue(pattern, out re))
                {
                    // 仅支持 * 和 ?
                    string convPattern = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
                    re = new Regex(convPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                    WildcardRegexCache[pattern] = re;
                }
            }
            // Matching runs outside the lock; one Regex instance can serve several threads at
            // once.
            return re.IsMatch(text);
        }

        public static bool AnyWildcardMatch(string text, IEnumerable<string> patterns)
        {
            // A null list gives false; Any stops at the first matching pattern.
            if (patterns == null) return false;
            return patterns.Any(p => WildcardMatch(text, p));
        }

        public static bool IsRectangleLike(Polyline pl)
        {
            Point2d[] unused;
            return TryGetRectanglePoints(pl, out unused);
        }

        /// <summary>
        /// 读取多段线的顶点与凸度，交由规整器合并相邻边后判断是否恰好构成
        /// 四个角的矩形轮廓，并返回这些角点在原多段线中的顶点索引。
        /// </summary>
        internal static bool TryGetRectangleVertexIndices(Polyline pl, out int[] indices)
        {
            indices = null;
            if (pl == null) return false;
            int n = pl.NumberOfVertices;
            if (n < 4 || n > 64) return false;
            var raw = new List<Analysis.IndexedPoint>(n);
            var rawBulges = new List<double>(n);
            for (int i = 0; i < n; i++)
            {
                var p = pl.GetPoint2dAt(i);
                raw.Add(new Analysis.IndexedPoint(i, p.X, p.Y));
                rawBulges.Add(pl.GetBulgeAt(i));
            }
            Analysis.IndexedPoint[] clean;
            if (!Analysis.QuadDetector.TryFindQuad(raw, rawBulges, pl.Closed, out clean)) return false;
            // Indices rather than points are returned so callers can reach the original vertices;
            // TryGetRectanglePoints does that with GetPoint2dAt.
            indices = clean.Select(x => x.Index).ToArray();
            return true;
        }

        public static bool TryGetRectanglePoints(Polyline pl, out Point2d[] pts)
        {
            pts = null;
            int[] indices;
            if (!TryGetRectangleVertexIndices(pl, out indices)) return false;
            pts = indices.Select(pl.GetPoint2dAt).ToArray();
            return true;
        }

        /// <summary>
        /// Reading GeometricExtents can throw for some entities; any exception becomes false with
        /// ext left as a default Extents3d.
        /// </summary>
        public static bool TryGetExtents(Entity ent, out Extents3d ext)
        {
            ext = new Extents3d();
            try
            {
                ext = ent.GeometricExtents;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
