/*
 * Turns block references whose block names carry frame and paper sizes into print-frame
 * candidates, then trims the candidate list. ScanEncodedFrames matches each block definition name
 * against configured regexes with named groups. It records the sizes, insertion pose and world
 * extents as EncodedFrame entries. RefineEncodedBounds looks for a rectangle-like polyline under
 * the same top-level id that best fits the encoded size, and FramesFromEncoded builds a
 * FrameCandidate from the refined box, the raw extents or the pose. Paper labels come from
 * PaperLabelFromDims, and the last two methods keep one candidate per key and drop boxes nested in
 * a larger box from the same source.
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
    internal static partial class FrameDetector
    {
        // ---------- S1: 元数据驱动的图框解码(块名带尺寸) ----------
        private static void ScanEncodedFrames(Transaction tr, IList<ScanItem> items, FrameDetectOptions opt, double mmPerUnit, List<EncodedFrame> sink)
        {
            // With no patterns configured, nothing is added to sink.
            if (opt.FrameNameScaleRegexes == null || opt.FrameNameScaleRegexes.Count == 0) return;
            // Patterns are compiled once per call, outside the per-item try, so a malformed
            // pattern throws out of the whole scan.
            var regexes = opt.FrameNameScaleRegexes.Select(p => new Regex(p)).ToList();
            foreach (var it in items)
            {
                try
                {
                    if (!(it.Ent is BlockReference br)) continue;
                    // A dynamic block is matched by the name of its dynamic definition rather than
                    // its anonymous instance definition.
                    var def = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                    if (def.IsNull) continue;
                    var btr = (BlockTableRecord)tr.GetObject(def, OpenMode.ForRead);
                    string name = btr.Name ?? "";
                    foreach (var rx in regexes)
                    {
                        var m = rx.Match(name);
                        if (!m.Success) continue;
                        // All four named groups must exist and parse as numbers. If any fails,
                        // break stops trying later patterns, so the first pattern that matches the
                        // name decides.
                        if (!TryNum(m, "frameW", out double fw) || !TryNum(m, "frameH", out double fh) ||
                            !TryNum(m, "paperLong", out double pl) || !TryNum(m, "paperShort", out double ps))
                            break;

                        // Extents are taken in the reference's own space and moved by the item's
                        // transform when it is not identity. The entry is still added when extents
                        // fail, with HasBounds false, and FramesFromEncoded then rebuilds the box
                        // from the pose.
                        bool ok = FrameGeometry.TryGetExtents(br, out var ext);
                        if (ok && !it.IsIdentity) ext.TransformBy(it.Xform);
                        sink.Add(new EncodedFrame
                        {
                            FrameW = fw, FrameH = fh, PaperLong = pl, PaperShort = ps,
                            Bounds = ext, HasBounds = ok, Id = it.TopId, LayoutId = it.LayoutId, SpaceName = it.SpaceName,
                            Pos = it.IsIdentity ? br.Position : br.Position.TransformBy(it.Xform),
                            RotDeg = br.Rotation * 180.0 / Math.PI,
                            ScaleX = Math.Abs(br.ScaleFactors.X), ScaleY = Math.Abs(br.ScaleFactors.Y)
                        });
                        // At most one entry per block reference.
                        break;
                    }
                }
                catch { }
            }
        }

        // 把编码候选的外包矩形细化为同一块内与编码尺寸最接近的矩形多段线
        private static void RefineEncodedBounds(List<EncodedFrame> encoded, IList<ScanItem> items, double mmPerUnit, FrameDetectOptions opt)
        {
            for (int i = 0; i < encoded.Count; i++)
            {
                var e = encoded[i];
                // Longer and shorter encoded sides, so the comparison ignores orientation.
                double eg = Math.Max(e.FrameW, e.FrameH), et = Math.Min(e.FrameW, e.FrameH);
                if (eg <= 0) continue;
                // Example: a 420 long side with MinToleranceMm 2 gives max(6, 21) = 21.
                double tol = Math.Max(opt.MinToleranceMm * 3.0, eg * 0.05);
                double best = double.MaxValue; Extents3d bestE = default; bool found = false;
                foreach (var it in items)
                {
                    // Only geometry scanned under the same top-level reference is considered.
                    if (it.TopId != e.Id) continue;
                    if (!(it.Ent is Polyline pl) || !FrameGeometry.IsRectangleLike(pl)) continue;
                    LayerRectStrategy.EdgeSizeMm(pl, it.Xform, mmPerUnit, out double wmm, out double hmm);
                    double cl = Math.Max(wmm, hmm), ct = Math.Min(wmm, hmm);
                    // Both sides must fall within tol, longer against longer and shorter against
                    // shorter.
                    if (Math.Abs(cl - eg) > tol || Math.Abs(ct - et) > tol) continue;
                    if (!FrameGeometry.TryGetExtents(pl, out var ext)) continue;
                    if (!it.IsIdentity) ext.TransformBy(it.Xform);
                    // Residual is the sum of side errors. Example: 425x295 against 420x297 gives 5
                    // + 2 = 7, and the lowest residual wins.
                    double resid = Math.Abs(cl - eg) + Math.Abs(ct - et);
                    if (resid < best) { best = resid; bestE = ext; found = true; }
                }
                // The updated entry is stored back at index i. Entries with no fitting polyline
                // keep only their raw bounds.
                if (found) { e.CleanBounds = bestE; e.HasClean = true; encoded[i] = e; }
            }
        }

        // 编码候选 → FrameCandidate:优先用细化矩形;其次块外包按 1:1;缺外包时按插入点、旋转和比例反算
        private static List<FrameCandidate> FramesFromEncoded(List<EncodedFrame> encoded, double mmPerUnit, FrameDetectOptions opt)
        {
            var cands = new List<FrameCandidate>();
            foreach (var e in encoded)
            {
                // First choice is the refined rectangle, whose size is used as drawn.
                if (e.HasClean)
                {
                    var bb = e.CleanBounds;
                    double cw = bb.MaxPoint.X - bb.MinPoint.X, ch = bb.MaxPoint.Y - bb.MinPoint.Y;
                    double pl = Math.Max(e.PaperLong, e.PaperShort), ps = Math.Min(e.PaperLong, e.PaperShort);

                    double sCand = Math.Max(cw, ch);
                    // Example: a 840-unit long side, mmPerUnit 1 and a 420 paper long side give
                    // round(2) = 2, labelled like "A3(×2)".
                    double be = pl > 0 ? Math.Round(sCand * mmPerUnit / pl) : 0; // 标准倍率,仅用于标签
                    cands.Add(new FrameCandidate
                    {
                        SourceId = e.Id, LayoutId = e.LayoutId, SpaceName = e.SpaceName, Source = FrameSource.BlockName, Bounds = e.CleanBounds,
                        WidthMm = cw * mmPerUnit, HeightMm = ch * mmPerUnit,
                        PaperLongMm = pl, PaperShortMm = ps,
                        PaperLabel = PaperLabelFromDims(pl, ps) + (be > 0 ? string.Format("(×{0})", be) : ""),
                        Name = "图框块"
                    });
                    continue;
                }

                // Without extents, the box is rebuilt from insertion point, rotation and scale.
                if (!e.HasBounds)
                {
                    // Scale factors near zero are treated as 1.
                    double sx = e.ScaleX > 1e-9 ? e.ScaleX : 1.0, sy = e.ScaleY > 1e-9 ? e.ScaleY : 1.0;
                    // Divides the encoded size by mmPerUnit (floored at 1e-9), then multiplies by
                    // the scale. Example: FrameW 420, mmPerUnit 1 and sx 2 give 840.
                    double wMm = e.FrameW / Math.Max(mmPerUnit, 1e-9) * sx;
                    double hMm = e.FrameH / Math.Max(mmPerUnit, 1e-9) * sy;
                    if (wMm <= 0 || hMm <= 0) continue;

                    double theta = e.RotDeg * Math.PI / 180.0;
                    double c = Math.Cos(theta), s = Math.Sin(theta);
                    // The rectangle runs along the rotated x axis for width and the rotated y axis
                    // for height, starting at the insertion point.
                    var corners = new[]
                    {
                        e.Pos,
                        new Point3d(e.Pos.X + wMm * c, e.Pos.Y + wMm * s, e.Pos.Z),
                        new Point3d(e.Pos.X - hMm * s, e.Pos.Y + hMm * c, e.Pos.Z),
                        new Point3d(e.Pos.X + wMm * c - hMm * s, e.Pos.Y + wMm * s + hMm * c, e.Pos.Z)
                    };
                    // Axis-aligned box of the rotated corners. Example: 840x594 rotated 90° spans
                    // 594 in X and 840 in Y.
                    double minX = corners.Min(p => p.X), minY = corners.Min(p => p.Y);
                    double maxX = corners.Max(p => p.X), maxY = corners.Max(p => p.Y);
                    var bb = new Extents3d(new Point3d(minX, minY, e.Pos.Z), new Point3d(maxX, maxY, e.Pos.Z));

                    double pl = Math.Max(e.PaperLong, e.PaperShort), ps = Math.Min(e.PaperLong, e.PaperShort);
                    double sFrame = Math.Max(maxX - minX, maxY - minY) * mmPerUnit;
                    // The multiplier uses the longer box side over the paper long side.
                    double be = pl > 0 ? Math.Round(sFrame / pl) : 0;
                    cands.Add(new FrameCandidate
                    {
                        SourceId = e.Id, LayoutId = e.LayoutId, SpaceName = e.SpaceName, Source = FrameSource.BlockName, Bounds = bb,
                        WidthMm = (maxX - minX) * mmPerUnit, HeightMm = (maxY - minY) * mmPerUnit,
                        PaperLongMm = pl, PaperShortMm = ps,
                        PaperLabel = PaperLabelFromDims(pl, ps) + (be > 0 ? string.Format("(×{0})", be) : ""),
                        Name = "yct图框块"
                    });
                    continue;
                }

                // Last case: the block's raw extents, reshaped to the encoded aspect ratio.
                var raw = e.Bounds;
                double bw = raw.MaxPoint.X - raw.MinPoint.X, bh = raw.MaxPoint.Y - raw.MinPoint.Y;
                bool bWide = bw >= bh;
                double bL = Math.Max(bw, bh), bS = Math.Max(e.FrameW, e.FrameH), bSh = Math.Min(e.FrameW, e.FrameH);

                // 1:1 默认:边宽默认=实际尺寸,不乘比例
                double outerL = bL;
                // The short side is the raw long side times the encoded short/long ratio. Example:
                // raw 1000x800 with encoded 420x297 gives 707.1. An encoded long side of 0 falls
                // back to the raw short side.
                double outerS = bS > 0 ? bL * (bSh / bS) : Math.Min(bw, bh);
                // The orientation (wide or tall) follows the raw extents.
                double outW = bWide ? outerL : outerS, outH = bWide ? outerS : outerL;

                // The box is anchored at the raw min corner, so any excess is cut from the max
                // side. In the example, the height shrinks from 800 to 707.1.
                var bb2 = new Extents3d(raw.MinPoint, new Point3d(raw.MinPoint.X + outW, raw.MinPoint.Y + outH, raw.MinPoint.Z));
                double pl2 = Math.Max(e.PaperLong, e.PaperShort), ps2 = Math.Min(e.PaperLong, e.PaperShort);
                double be2 = pl2 > 0 ? Math.Round(outerL * mmPerUnit / pl2) : 0; // 标准倍率
                cands.Add(new FrameCandidate
                {
                    SourceId = e.Id, LayoutId = e.LayoutId, SpaceName = e.SpaceName, Source = FrameSource.BlockName, Bounds = bb2,
                    WidthMm = outW * mmPerUnit, HeightMm = outH * mmPerUnit,
                    PaperLongMm = pl2, PaperShortMm = ps2,
                    PaperLabel = PaperLabelFromDims(pl2, ps2) + (be2 > 0 ? string.Format("(×{0})", be2) : ""),
                    Name = "图框块"
                });
            }
            return cands;
        }

        private static string PaperLabelFromDims(double longMm, double shortMm)
        {
            // Standard ISO A sizes in mm, long then short, checked from A0 down.
            var stds = new (string Name, double L, double S)[]
            {
                ("A0", 1189, 841), ("A1", 841, 594), ("A2", 594, 420), ("A3", 420, 297), ("A4", 297, 210)
            };
            foreach (var std in stds)
            {
                // Each side allows max(5 mm, 5%). For A4's short side that is max(5, 10.5) = 10.5.
                double tolL = Math.Max(5.0, std.L * 0.05);
                double tolS = Math.Max(5.0, std.S * 0.05);
                if (Math.Abs(shortMm - std.S) <= tolS && Math.Abs(longMm - std.L) <= tolL)
                    return std.Name;
                // A matching short side with a longer long side is an elongated sheet. Example:
                // 630x297 fails A0–A2 on the short side and yields "A3加长".
                if (Math.Abs(shortMm - std.S) <= tolS && longMm > std.L)
                    return std.Name + "加长";
            }
            return "非标准";
        }

        private static bool TryNum(Match m, string group, out double v)
        {
            v = 0;
            var g = m.Groups[group];
            // A missing group returns false with v = 0. NumberStyles.Any also accepts thousands
            // separators, so "1,189" parses as 1189.
            return g.Success && double.TryParse(g.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out v);
        }

        private static void TraceBlockCandidateScores(List<FrameCandidate> candidates, string title)
        {
            try
            {
                // Keeps BlockName candidates whose name hints at a frame or A-size. Order is by
                // min Y then min X, capped at 40 lines.
                var blocks = candidates
                    .Where(f => f.Source == FrameSource.BlockName)
                    .Where(f =>
                    {
                        string nm = (f.Name ?? "").ToUpperInvariant();
                        return nm.Contains("图框") || nm.Contains("FRAME") || nm.Contains("BORDER") ||
                               nm.Contains("TITLEBLOCK") || nm.StartsWith("A$C") || nm.StartsWith("*") ||
                               nm.Contains("A0") || nm.Contains("A1") || nm.Contains("A2") || nm.Contains("A3") || nm.Contains("A4");
                    })
                    .OrderBy(f => f.Bounds.MinPoint.Y)
                    .ThenBy(f => f.Bounds.MinPoint.X)
                    .Take(40)
                    .ToList();
                if (blocks.Count == 0) return;

                Trace.Add(title + "=" + blocks.Count);
                int n = 1;
                foreach (var f in blocks)
                {
                    // Each line shows handle, name, rounded size, confidence, paper label, box
                    // corners and the detect reason.
                    Trace.Add(string.Format("  B#{0} {1} {2} {3}x{4} conf={5} paper={6} min=({7},{8}) max=({9},{10}) reason={11}",
                        n++, f.SourceId.Handle, f.Name, Math.Round(f.WidthMm), Math.Round(f.HeightMm),
                        Math.Round(f.Confidence), f.PaperLabel,
                        Math.Round(f.Bounds.MinPoint.X), Math.Round(f.Bounds.MinPoint.Y),
                        Math.Round(f.Bounds.MaxPoint.X), Math.Round(f.Bounds.MaxPoint.Y), f.DetectReason));
                }
            }
            catch { }
        }

        private static void ApplyEncodedPaper(List<FrameCandidate> frames, List<EncodedFrame> encoded, FrameDetectOptions opt)
        {
            if (encoded.Count == 0) return;
            foreach (var f in frames)
            {
                // Pairs the candidate's smaller side with the smaller encoded side and its larger
                // side with the larger one.
                double wLong = Math.Min(f.WidthMm, f.HeightMm), wShort = Math.Max(f.WidthMm, f.HeightMm);
                foreach (var e in encoded)
                {
                    double eL = Math.Min(e.FrameW, e.FrameH), eS = Math.Max(e.FrameW, e.FrameH);
                    // Tolerance is the larger of MinToleranceMm and TolerancePercent of the larger
                    // encoded side.
                    double tol = Math.Max(opt.MinToleranceMm, eS * opt.TolerancePercent);
                    if (Math.Abs(wLong - eL) <= tol && Math.Abs(wShort - eS) <= tol)
                    {
                        double pl = Math.Max(e.PaperLong, e.PaperShort), ps = Math.Min(e.PaperLong, e.PaperShort);
                        f.PaperShortMm = ps; f.PaperLongMm = pl;
                        // Example: a larger side of 840 over a paper long side of 420 gives ×2.
                        // Only the first matching encoded entry is applied.
                        double be = pl > 0 ? Math.Round(wShort / pl) : 0;
                        f.PaperLabel = PaperLabelFromDims(pl, ps) + (be > 0 ? string.Format("(×{0})", be) : "");
                        break;
                    }
                }
            }
        }

        private static List<FrameCandidate> DeduplicateBySource(List<FrameCandidate> raw)
        {
            // Within each DedupKey group, title-backed outer evidence wins first, then larger area
            // (only among those), then confidence, then a known paper size, then the lower
            // FrameSource value.
            return raw.GroupBy(DedupKey)
                      .Select(g => g.OrderByDescending(f => f.HasTitleBackedOuterEvidence)
                                    .ThenByDescending(f => f.HasTitleBackedOuterEvidence ? BArea(f) : 0.0)
                                    .ThenByDescending(f => f.Confidence)
                                    .ThenByDescending(f => f.PaperLongMm > 0)
                                    .ThenBy(f => (int)f.Source)
                                    .First())
                      .ToList();
        }

        private static List<FrameCandidate> PreferOuterCandidatesFromSameSource(List<FrameCandidate> raw, FrameDetectOptions opt)
        {
            // Fewer than two candidates cannot nest, so the same list is returned.
            if (raw.Count < 2) return raw;
            var drop = new HashSet<FrameCandidate>();

            // Groups by layout, space and source handle. Whole-layout candidates and those without
            // a source are left alone.
            foreach (var g in raw.Where(f => !f.SourceId.IsNull && !f.PlotWholeLayout)
                                 .GroupBy(f => f.LayoutId.Handle.Value + "|" + f.SpaceName + "|" + f.SourceId.Handle.Value))
            {
                var group = g.ToList();
                // Only groups of two or three candidates are examined.
                if (group.Count < 2 || group.Count > 3) continue;

                foreach (var inner in group)
                {
                    double innerArea = BArea(inner);
                    if (innerArea <= 0) continue;
                    foreach (var outer in group)
                    {
                        if (ReferenceEquals(inner, outer)) continue;
                        double outerArea = BArea(outer);
                        // The outer box must exceed 1.35 times the inner area. Example: an inner
                        // 420x297 (124740) needs an outer above 168399.
                        if (outerArea <= innerArea * 1.35) continue;

                        double outerMin = Math.Min(Bw(outer), Bh(outer));
                        // Containment slack is a ratio of the outer short side, with the ratio at
                        // least 0.01 and the slack at least 1 unit.
                        double tol = Math.Max(1.0, outerMin * Math.Max(opt.NestedContainTolRatio, 0.01));
                        if (!ContainsBox(outer.Bounds, inner.Bounds, tol)) continue;

                        double outerAspect = Math.Max(Bw(outer), Bh(outer)) / Math.Max(1.0, Math.Min(Bw(outer), Bh(outer)));
                        // Overly elongated outer boxes cannot displace an inner one.
                        if (outerAspect > Math.Max(opt.NamedFrameMaxAspectRatio, opt.MaxAspectRatio)) continue;

                        // The outer box must have a paper size or confidence no more than 40 below
                        // the inner one.
                        bool outerLooksLikeFrame = outer.PaperLongMm > 0 || outer.Confidence >= inner.Confidence - 40;
                        if (!outerLooksLikeFrame) continue;

                        // One qualifying outer box is enough to drop this inner box.
                        drop.Add(inner);
                        break;
                    }
                }
            }

            if (drop.Count > 0) Trace.Add(string.Format("同源外层优先删除内层候选={0}", drop.Count));
            // Returns the original list instance when nothing was dropped.
            return drop.Count == 0 ? raw : raw.Where(f => !drop.Contains(f)).ToList();
        }
    }
}
