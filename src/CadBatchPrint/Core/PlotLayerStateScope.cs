/*
 * Temporarily turns on, thaws or makes plottable the drawing layers that the batch output options
 * require, and puts each changed layer back when the scope is disposed. Apply records only the
 * layers it actually changes, inside one committed transaction, and passes that list to the scope.
 * Dispose opens a second transaction and writes the saved flags back. Callers wrap plotting in a
 * using block, so the layers are restored after the plot even if plotting throws.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadBatchPrint.Core
{
    internal sealed class PlotLayerStateScope : IDisposable
    {
        /// <summary>
        /// Holds the flags one layer had before Apply changed it, so Dispose can write the exact
        /// original values back.
        /// </summary>
        private sealed class Snapshot
        {
            public ObjectId Id;
            public bool IsOff;
            public bool IsFrozen;
            public bool IsPlottable;
        }
        private readonly Database _db;
        private readonly List<Snapshot> _snapshots;
        private readonly Action<string> _log;

        private PlotLayerStateScope(Database db, List<Snapshot> snapshots, Action<string> log)
        {
            // A null log becomes a no-op, so Dispose can call _log without checking it.
            _db = db; _snapshots = snapshots; _log = log ?? (_ => { });
        }

        public static PlotLayerStateScope Apply(Database db, BatchOutputOptions options, Action<string> log)
        {
            var snapshots = new List<Snapshot>();
            // With no database, no options, or none of the three force flags set, Apply returns an
            // empty scope whose Dispose does nothing.
            if (db == null || options == null || (!options.ForceOnOffLayers &&
                !options.ForceThawFrozenLayers && !options.ForcePlotNonPlottableLayers))
                return new PlotLayerStateScope(db, snapshots, log);

            using (var transaction = db.TransactionManager.StartTransaction())
            {
                var layerTable = (LayerTable)transaction.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in layerTable)
                {
                    try
                    {
                        // An exception on one layer skips only that layer. If it happens after the
                        // snapshot was added, Dispose still restores that entry.
                        var row = (LayerTableRecord)transaction.GetObject(id, OpenMode.ForRead);
                        // Layers that depend on an external reference are never changed.
                        if (row.IsDependent) continue;
                        bool required = (options.ForceOnOffLayers && row.IsOff) ||
                            (options.ForceThawFrozenLayers && row.IsFrozen) ||
                            (options.ForcePlotNonPlottableLayers && !row.IsPlottable);
                        // Only layers that conflict with an enabled flag are recorded. For
                        // example, with only ForceThawFrozenLayers set, a frozen layer that is off
                        // gets thawed but stays off.
                        if (!required) continue;
                        snapshots.Add(new Snapshot { Id = id, IsOff = row.IsOff, IsFrozen = row.IsFrozen, IsPlottable = row.IsPlottable });
                        // The snapshot was taken while the row was still read-only, so it holds
                        // the values from before the print.
                        row.UpgradeOpen();
                        if (options.ForceOnOffLayers) row.IsOff = false;
                        if (options.ForceThawFrozenLayers) row.IsFrozen = false;
                        if (options.ForcePlotNonPlottableLayers) row.IsPlottable = true;
                    }
                    catch { }
                }
                // Committing makes the changes visible to the plot; without it, the transaction
                // would discard them.
                transaction.Commit();
            }
            if (snapshots.Count > 0) log?.Invoke("  临时调整 " + snapshots.Count + " 个图层用于本次打印，结束后自动恢复。");
            return new PlotLayerStateScope(db, snapshots, log);
        }

        public void Dispose()
        {
            if (_db == null || _snapshots.Count == 0) return;
            int restored = 0;
            try
            {
                using (var transaction = _db.TransactionManager.StartTransaction())
                {
                    foreach (var item in _snapshots)
                    {
                        try
                        {
                            // Layers erased or invalidated since Apply are skipped and are not
                            // counted as restored.
                            if (item.Id.IsNull || !item.Id.IsValid || item.Id.IsErased) continue;
                            var row = transaction.GetObject(item.Id, OpenMode.ForWrite) as LayerTableRecord;
                            if (row == null) continue;
                            row.IsOff = item.IsOff;
                            row.IsFrozen = item.IsFrozen;
                            row.IsPlottable = item.IsPlottable;
                            restored++;
                        }
                        catch { }
                    }
                    transaction.Commit();
                }
            }
            catch (Exception ex)
            {
                // If the whole transaction fails, only the error is logged and no restored count
                // is reported.
                _log("  恢复图层状态失败：" + ex.Message);
                return;
            }
            _log("  已恢复 " + restored + " 个图层的打印前状态。");
        }
    }

}
