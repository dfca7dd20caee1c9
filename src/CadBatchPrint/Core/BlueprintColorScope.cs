/*
 * Temporarily recolors a drawing to ACI color 5 (blue) for blueprint-style output and puts the
 * original colors back when disposed. Apply, in one committed transaction, sets layers and
 * entities in non-xref block definitions that are not already ACI 5 to blue, recording each
 * changed object's id and previous color. Dispose reopens those ids in a new transaction and
 * writes the saved colors back, so the returned scope is meant to wrap the plot in a using block.
 * When the option is off or db or options is null, the scope holds no snapshots and Dispose does
 * nothing.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;

namespace CadBatchPrint.Core
{
    internal sealed class BlueprintColorScope : IDisposable
    {
        private readonly Database _db;
        private readonly List<Snapshot> _snapshots;
        private readonly Action<string> _log;
        private BlueprintColorScope(Database db, List<Snapshot> snapshots, Action<string> log)
        {
            _db = db; _snapshots = snapshots; _log = log ?? delegate { };
        }
        public static BlueprintColorScope Apply(Database db, BatchOutputOptions options, Action<string> log)
        {
            var snapshots = new List<Snapshot>();
            // Returning an empty scope rather than null lets the caller dispose it
            // unconditionally.
            if (db == null || options == null || !options.BlueprintBlueLines) return new BlueprintColorScope(db, snapshots, log);
            var blue = Color.FromColorIndex(ColorMethod.ByAci, 5);
            using (var t = db.TransactionManager.StartTransaction())
            {
                var lt = t.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                if (lt != null) foreach (ObjectId id in lt)
                {
                    var layer = t.GetObject(id, OpenMode.ForRead) as LayerTableRecord;
                    // Objects already ACI 5 are skipped and never recorded, so Dispose leaves them
                    // alone. A ByLayer object gets an explicit blue here and is set back to
                    // ByLayer on restore.
                    if (layer == null || SameBlue(layer.Color)) continue;
                    snapshots.Add(new Snapshot { Id = id, Color = layer.Color, IsLayer = true });
                    layer.UpgradeOpen(); layer.Color = blue;
                }
                var bt = t.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (bt != null) foreach (ObjectId btrId in bt)
                {
                    var btr = t.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (btr == null || btr.IsFromExternalReference) continue;
                    foreach (ObjectId id in btr)
                    {
                        // A failure on one entity skips only that entity; an exception on a layer
                        // is not caught, so Apply ends before Commit and the transaction's changes
                        // are not kept.
                        try
                        {
                            var entity = t.GetObject(id, OpenMode.ForRead) as Entity;
                            if (entity == null || entity.IsErased || SameBlue(entity.Color)) continue;
                            snapshots.Add(new Snapshot { Id = id, Color = entity.Color, IsLayer = false });
                            entity.UpgradeOpen(); entity.Color = blue;
                        }
                        catch { }
                    }
                }
                t.Commit();
            }
            log?.Invoke("  蓝图模式：临时将 " + snapshots.Count + " 个图层/矢量对象改为蓝线，打印后自动恢复原色。");
            return new BlueprintColorScope(db, snapshots, log);
        }
        private static bool SameBlue(Color color)
        { return color != null && color.ColorMethod == ColorMethod.ByAci && color.ColorIndex == 5; }
        public void Dispose()
        {
            if (_db == null || _snapshots.Count == 0) return;
            int restored = 0;
            try
            {
                using (var t = _db.TransactionManager.StartTransaction())
                {
                    foreach (var item in _snapshots)
                    {
                        try {
                            // Objects erased or invalid since Apply are skipped and left out of
                            // the restored count.
                            if (item.Id.IsNull || !item.Id.IsValid || item.Id.IsErased) continue;
                            if (item.IsLayer) { var l = t.GetObject(item.Id, OpenMode.ForWrite) as LayerTableRecord; if (l != null) { l.Color = item.Color; restored++; } }
                            else { var e = t.GetObject(item.Id, OpenMode.ForWrite) as Entity; if (e != null) { e.Color = item.Color; restored++; } }
                        } catch { }
                    }
                    t.Commit();
                }
                _log("  蓝图模式结束：已恢复 " + restored + " 个图层/对象的原颜色。");
            }
            catch (Exception ex) { _log("  蓝图模式恢复原颜色失败：" + ex.Message); }
        }
        private sealed class Snapshot { public ObjectId Id; public Color Color; public bool IsLayer; }
    }
}
