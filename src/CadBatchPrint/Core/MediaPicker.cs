/*
 * Reads every canonical media name offered by a plotter configuration and records each one's paper
 * size in millimetres as (long side, short side, whether the name contains both "full" and
 * "bleed"). Later size queries are answered from that table. EnsureCache rebuilds the table only
 * when the plotter name (compared case-insensitively) or the model/layout flag changes.
 * LargestFullBleed and LargestMedia call EnsureCache first. PickClosest only reads whatever table
 * the last EnsureCache call left, and returns null if none has been built yet.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadBatchPrint.Core
{
    /// <summary>
    /// 缓存当前绘图仪支持的介质尺寸（毫米，长边/短边，是否 full bleed），
    /// 用于为自定义页面大小挑选驱动真实支持的承载介质。
    /// </summary>
    internal static class MediaPicker
    {
        /// <summary>
        /// Keyed by canonical media name; the value holds the long side, the short side and the
        /// full-bleed flag, all sizes in millimetres.
        /// </summary>
        private static Dictionary<string, (double w, double h, bool fullBleed)> _cache;
        private static string _cachePlotter;
        private static bool _cacheModelType;

        public static void EnsureCache(bool modelType, string plotterPc3)
        {
            // The cache key is the pair (modelType, plotter name), so switching either one
            // discards the previous table.
            if (_cache != null && _cacheModelType == modelType && string.Equals(_cachePlotter, plotterPc3, StringComparison.OrdinalIgnoreCase))
                return;
            // The new table and key are stored before the enumeration. If plotter setup below
            // throws, the partial or empty table stays, and later calls with the same key return
            // without rebuilding.
            _cache = new Dictionary<string, (double, double, bool)>();
            _cachePlotter = plotterPc3;
            _cacheModelType = modelType;

            PlotSettingsValidator psv = PlotSettingsValidator.Current;
            using (PlotSettings ps = new PlotSettings(modelType))
            {
                psv.SetPlotConfigurationName(ps, plotterPc3, null);
                // The lists are refreshed after the plotter is set, so the media names come from
                // that configuration.
                psv.RefreshLists(ps);
                var names = psv.GetCanonicalMediaNameList(ps);
                foreach (string name in names)
                {
                    try
                    {
                        psv.SetCanonicalMediaName(ps, name);
                        psv.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);
                        Point2d paperSize = ps.PlotPaperSize;
                        double w = Math.Max(paperSize.X, paperSize.Y);
                        double h = Math.Min(paperSize.X, paperSize.Y);
                        // Media smaller than 1 mm on either side are dropped. Media the driver
                        // rejects throw and are skipped by the empty catch, so they are absent
                        // too.
                        if (w <= 1 || h <= 1) continue;
                        bool isFullBleed = name.IndexOf("full", StringComparison.OrdinalIgnoreCase) >= 0
                               && name.IndexOf("bleed", StringComparison.OrdinalIgnoreCase) >= 0;
                        _cache[name] = (w, h, isFullBleed);
                    }
                    catch { }
                }
            }
        }

        public static (string media, double w, double h) LargestFullBleed(bool modelType, string plotterPc3)
        {
            EnsureCache(modelType, plotterPc3);
            string best = null;
            double bestWidth = 0, bestHeight = 0, bestArea = 0;
            foreach (var kv in _cache)
            {
                if (!kv.Value.fullBleed) continue;
                double area = kv.Value.w * kv.Value.h;
                // The strict comparison keeps the first entry among equal areas. If no full-bleed
                // media exists, the search repeats over all media.
                if (area > bestArea) { bestArea = area; best = kv.Key; bestWidth = kv.Value.w; bestHeight = kv.Value.h; }
            }
            return best != null ? (best, bestWidth, bestHeight) : LargestMedia(modelType, plotterPc3);
        }

        public static (string media, double w, double h) LargestMedia(bool modelType, string plotterPc3)
        {
            EnsureCache(modelType, plotterPc3);
            string best = null;
            double bestWidth = 0, bestHeight = 0, bestArea = 0;
            foreach (var kv in _cache)
            {
                double area = kv.Value.w * kv.Value.h;
                if (area > bestArea)
                {
                    bestArea = area;
                    best = kv.Key;
                    bestWidth = kv.Value.w;
                    bestHeight = kv.Value.h;
                }
            }
            // An empty table yields (null, 0, 0).
            return (best, bestWidth, bestHeight);
        }

        public static string PickClosest(double longMm, double shortMm)
        {
            if (_cache == null) return null;
            string best = null;
            double bestGap = double.MaxValue;
            foreach (var kv in _cache)
            {
                var (w, h, isFullBleed) = kv.Value;
                // Media may be up to 2 mm short on each side. Example: a request of 420×297
                // rejects 417×297 but accepts 418.5×296.
                if (w < longMm - 2 || h < shortMm - 2) continue;
                // The gap is the total excess over both sides. Example: a 594×420 sheet for a
                // 420×297 request gives 174 + 123 = 297.
                double gap = (w - longMm) + (h - shortMm);
                // The 0.5 mm bonus makes a full-bleed media win over a plain one of the same size.
                if (isFullBleed) gap -= 0.5;
                if (gap < bestGap) { bestGap = gap; best = kv.Key; }
            }
            return best;
        }
    }
}
