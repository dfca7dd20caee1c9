/*
 * Temporarily turns on, thaws or makes plottable the layers of a drawing database for a batch
 * output run, then puts each changed layer back when disposed. ForceLayers scans the layer table
 * in one transaction, records the prior off, frozen and plottable flags of every layer it is about
 * to change, and passes that list to a new instance. Dispose opens those layers again in a second
 * transaction and writes the recorded flags back, so the instance must stay alive until output is
 * finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using CadBatchPrint.Core;

namespace AcadPlotTools
{
    internal sealed class LayerStateOverride : IDisposable
    {
        /// <summary>
        /// Snapshot of one layer's flags taken before any change, so Dispose can restore exactly
        /// these values rather than guessing.
        /// </summary>
        private sealed class LayerState { public ObjectId LayerId; public bool WasOff, WasFrozen, WasPlottable; }
        private readonly Database _database;
        private readonly List<LayerState> _states;
        private readonly Action<string> _log;
        private LayerStateOverride(Database database, List<LayerState> states, Action<string> log) { _database = database; _states = states; _log = log ?? delegate { }; }
        public static LayerStateOverride ForceLayers(Database database, BatchOutputOptions opt, Action<string> log)
        {
            var states = new List<LayerState>();
            // With no database, no options or no force option selected, an instance with an empty
            // list is returned, and its Dispose does nothing.
            if (database == null || opt == null || (!opt.ForceOnOffLayers && !opt.ForceThawFrozenLayers && !opt.ForcePlotNonPlottableLayers)) return new LayerStateOverride(database, states, log);
            using (var tr = database.TransactionManager.StartTransaction())
            {
                var table = (LayerTable)tr.GetObject(database.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in table)
                {
                    try
                    {
                        var layer = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        // Dependent layers, which come from external references, are left
                        // untouched.
                        if (layer.IsDependent) continue;
                        // Only layers that a selected option would actually change are recorded;
                        // e.g. with only thawing forced, a layer that is off but not frozen is
                        // skipped.
                        if (!((opt.ForceOnOffLayers && layer.IsOff) || (opt.ForceThawFrozenLayers && layer.IsFrozen) || (opt.ForcePlotNonPlottableLayers && !layer.IsPlottable))) continue;
                        // State is captured before UpgradeOpen and the writes below, so the list
                        // holds the values as they were.
                        states.Add(new LayerState { LayerId = id, WasOff = layer.IsOff, WasFrozen = layer.IsFrozen, WasPlottable = layer.IsPlottable });
                        layer.UpgradeOpen();
                        if (opt.ForceOnOffLayers) layer.IsOff = false;
                        if (opt.ForceThawFrozenLayers) layer.IsFrozen = false;
                        if (opt.ForcePlotNonPlottableLayers) layer.IsPlottable = true;
                    }
                    catch { }
                }
                tr.Commit();
            }
            if (states.Count > 0) log?.Invoke(string.Format("为本次批量输出临时处理了 {0} 个图层。", (object)states.Count));
            return new LayerStateOverride(database, states, log);
        }
        public void Dispose()
        {
            if (_database == null || _states.Count == 0) return;
            int restored = 0;
            try
            {
                using (var tr = _database.TransactionManager.StartTransaction())
                {
                    foreach (var state in _states)
                    {
                        try
                        {
                            if (state.LayerId.IsNull || !state.LayerId.IsValid || state.LayerId.IsErased) continue;
                            var layer = tr.GetObject(state.LayerId, OpenMode.ForWrite) as LayerTableRecord;
                            if (layer == null) continue;
                            // All three flags are written back regardless of which options were
                            // forced, because all three were recorded.
                            layer.IsOff = state.WasOff; layer.IsFrozen = state.WasFrozen; layer.IsPlottable = state.WasPlottable;
                            restored++;
                        }
                        catch { }
                    }
                    tr.Commit();
                }
            }
            catch(Exception e) { _log("恢复图层状态失败：" + e.Message); return; }
            // The count covers only layers actually reopened and written, so it can be lower than
            // the number changed if some were erased meanwhile.
            _log(string.Format("已恢复 {0} 个图层的原有状态。", restored));
        }
    }
}
