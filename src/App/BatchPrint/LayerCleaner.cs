/*
 * Counts and repairs layer and entity settings in an AutoCAD drawing database that affect
 * printing: off, frozen or non-plottable layers, true colors, and named plot styles with no
 * matching entry. Each public method opens one transaction on the database it is given and commits
 * it at the end. Entity-wide passes go through ForEachEntity, which visits every block table
 * record except external and overlay references. ExplodeBlockReferences uses AppendExploded to
 * work through nested block references from a queue, breadth first, up to a depth limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace App.BatchPrint
{
    public static class LayerCleaner
    {
        /// <summary>
        /// Only reads the database and returns a tally; a null database gives a PrintInfo with
        /// nothing filled in beyond its defaults.
        /// </summary>
        public static PrintInfo GetLayerSummary(Database db)
        {
            var summary = new PrintInfo();
            if (db == null) return summary;

            // IsBlueprint copies PlotStyleMode as is; that flag also decides below whether the
            // named plot-style dictionary is checked.
            summary.IsBlueprint = db.PlotStyleMode;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId layerId in layers)
                {
                    var layer = tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                    if (layer == null) continue;
                    // Counters map as follows: Width counts off layers, Height frozen, Left
                    // non-plottable and Right true-color layers; one layer can add to several
                    // counters.
                    if (layer.IsOff) summary.Width++;
                    if (layer.IsFrozen) summary.Height++;
                    if (!layer.IsPlottable) summary.Left++;
                    if (IsTrueColor(layer.Color)) summary.Right++;
                }

                DBDictionary styles = null;
                // The plot-style name dictionary is read only when PlotStyleMode is false, which
                // means the drawing uses named plot styles.
                if (!db.PlotStyleMode)
                {
                    // If the dictionary can't be opened, styles stays null and the Bottom count is
                    // skipped for every entity.
                    try { styles = tr.GetObject(db.PlotStyleNameDictionaryId, OpenMode.ForRead) as DBDictionary; }
                    catch { }
                }

                ForEachEntity(tr, db, entity =>
                {
                    if (IsTrueColor(entity.Color)) summary.Top++;
                    if (styles != null)
                    {
                        string styleName = GetPlotStyleName(entity);
                        // Bottom counts entities whose style name is neither a default name nor a
                        // dictionary key; an unreadable name comes back empty and therefore counts
                        // as default.
                        if (!IsDefaultPlotStyle(styleName) && !styles.Contains(styleName)) summary.Bottom++;
                    }
                });

                tr.Commit();
            }

            return summary;
        }

        public static int ShowLayers(Database db)
        {
            return RevealLayers(db, false);
        }

        public static int ShowLayersForPlotting(Database db)
        {
            return RevealLayers(db, true);
        }

        /// <summary>
        /// Shared body of ShowLayers and ShowLayersForPlotting; the flag only decides whether the
        /// plottable bit is also set.
        /// </summary>
        private static int RevealLayers(Database db, bool makePlottable)
        {
            var count = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId layerId in layers)
                {
                    var layer = tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                    // Only layers that are not xref-dependent and are currently non-plottable are
                    // touched; plottable layers are skipped even when they are off or frozen.
                    if (layer == null || layer.IsDependent || layer.IsPlottable) continue;
                    // The layer was opened for read, so it must be upgraded to write before any
                    // property is set.
                    layer.UpgradeOpen();
                    if (layer.IsOff) layer.IsOff = false;
                    if (layer.IsFrozen) layer.IsFrozen = false;
                    if (makePlottable) layer.IsPlottable = true;
                    // The count includes every layer that passed the filter, even one that was
                    // already on and thawed and left unchanged when makePlottable is false.
                    count++;
                }
                tr.Commit();
            }

            return count;
        }

        /// <summary>
        /// Replaces true colors with the nearest ACI index, first on layers and then on entities,
        /// and returns both counts added together.
        /// </summary>
        public static int ResetLayerColors(Database db)
        {
            var count = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId layerId in layers)
                {
                    var layer = tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                    if (layer == null || layer.IsDependent || !IsTrueColor(layer.Color)) continue;
                    layer.UpgradeOpen();
                    layer.Color = ToAciColor(layer.Color);
                    count++;
                }

                ForEachEntity(tr, db, entity =>
                {
                    // A failure inside this action, such as UpgradeOpen throwing, is swallowed by
                    // ForEachEntity, so that entity is left unchanged and is not counted.
                    if (!IsTrueColor(entity.Color) || entity.IsErased) return;
                    entity.UpgradeOpen();
                    entity.Color = ToAciColor(entity.Color);
                    count++;
                });

                tr.Commit();
            }

            return count;
        }

        /// <summary>
        /// Sets every non-dependent layer and every entity to ACI 7; entities set to ByLayer or
        /// ByBlock are not ACI 7, so they also get an explicit 7.
        /// </summary>
        public static int SetLayerColorsWhite(Database db)
        {
            var count = 0;
            // A single Color instance is built once and assigned to all targets.
            var white = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId layerId in layers)
                {
                    var layer = tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                    if (layer == null || layer.IsDependent) continue;
                    if (layer.Color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByAci && layer.Color.ColorIndex == 7) continue;
                    layer.UpgradeOpen();
                    layer.Color = white;
                    count++;
                }

                ForEachEntity(tr, db, entity =>
                {
                    if (entity.IsErased) return;
                    if (entity.Color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByAci && entity.Color.ColorIndex == 7) return;
                    entity.UpgradeOpen();
                    entity.Color = white;
                    count++;
                });

                tr.Commit();
            }

            return count;
        }

        /// <summary>
        /// Gives entities whose named plot style is missing from the dictionary the style name
        /// returned by Resources.LazyStrings.pp(), which IsDefaultPlotStyle also treats as default.
        /// </summary>
        public static int AssignDefaultPlotStyles(Database db)
        {
            var count = 0;
            if (db == null || db.PlotStyleMode) return 0;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var styles = tr.GetObject(db.PlotStyleNameDictionaryId, OpenMode.ForRead) as DBDictionary;
                // Returning here disposes the transaction without a commit, which aborts it;
                // nothing has been modified at this point.
                if (styles == null) return 0;

                ForEachEntity(tr, db, entity =>
                {
                    string styleName = GetPlotStyleName(entity);
                    if (IsDefaultPlotStyle(styleName) || styles.Contains(styleName)) return;
                    entity.UpgradeOpen();
                    entity.PlotStyleName = Resources.LazyStrings.pp();
                    count++;
                });

                tr.Commit();
            }

            return count;
        }

        /// <summary>
        /// Explodes the given references in place, including nested references found in their
        /// contents, and returns how many references were exploded and erased.
        /// </summary>
        public static int ExplodeBlockReferences(Database db, IEnumerable<ObjectId> blockIds, int maxDepth = 12)
        {
            if (db == null || blockIds == null) return 0;

            int exploded = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Null or invalid ids are dropped, and each starting reference is queued at depth
                // 0.
                var pending = new Queue<Tuple<ObjectId, int>>((from id in blockIds
                                                               where !id.IsNull && id.IsValid
                                                               select Tuple.Create(id, 0)));
                while (pending.Count > 0)
                {
                    var item = pending.Dequeue();
                    BlockReference blockRef;
                    // Ids that can't be opened for write, are erased or are not block references
                    // are skipped without counting.
                    try { blockRef = tr.GetObject(item.Item1, OpenMode.ForWrite, false) as BlockReference; }
                    catch { continue; }
                    if (blockRef == null || blockRef.IsErased) continue;

                    BlockTableRecord owner;
                    try { owner = tr.GetObject(blockRef.OwnerId, OpenMode.ForWrite) as BlockTableRecord; }
                    catch { continue; }
                    if (owner == null) continue;

                    // Any failure in this block skips the reference and leaves it unerased;
                    // attribute text already appended for it stays in the owner.
                    try
                    {
                        // The reference is exploded first, so one that can't be leaves no
                        // attribute text behind. Visible attributes are then added to the same
                        // owner, because exploding the reference itself does not keep their text.
                        var parts = new DBObjectCollection();
                        // Explode only fills parts with new objects that belong to no database;
                        // AppendExploded adds them to the owner or disposes them.
                        blockRef.Explode(parts);
                        foreach (ObjectId attributeId in blockRef.AttributeCollection)
                        {
                            var attribute = tr.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                            // Invisible attributes are not turned into geometry.
                            if (attribute == null || attribute.Invisible) continue;
                            var attributeParts = new DBObjectCollection();
                            try
                            {
                                attribute.Explode(attributeParts);
                                AppendExploded(owner, tr, attributeParts, pending, item.Item2, maxDepth);
                            }
                            catch
                            {
                                // Pieces from a failed attribute explode are not
                                // database-resident, so they are disposed here, and the loop
                                // continues with the next attribute.
                                foreach (DBObject part in attributeParts) part.Dispose();
                            }
                        }

                        AppendExploded(owner, tr, parts, pending, item.Item2, maxDepth);
                        blockRef.Erase();
                        exploded++;
                    }
                    catch { }
                }
                tr.Commit();
            }
            return exploded;
        }

        /// <summary>
        /// Adds each exploded piece to owner and queues nested references one level deeper, as long
        /// as depth is below maxDepth. With maxDepth 12, references at depths 0 to 12 get exploded,
        /// and those found inside a depth-12 reference stay intact.
        /// </summary>
        private static void AppendExploded(BlockTableRecord owner, Transaction tr, DBObjectCollection parts,
                                           Queue<Tuple<ObjectId, int>> pending, int depth, int maxDepth)
        {
            foreach (DBObject part in parts)
            {
                var entity = part as Entity;
                // Non-entities and attribute definitions are disposed instead of added, so
                // template attributes from the block definition don't appear as loose objects.
                if (entity == null || entity is AttributeDefinition) { part.Dispose(); continue; }
                owner.AppendEntity(entity);
                // Registers the new entity with the transaction so it is committed or aborted
                // together with the other changes.
                tr.AddNewlyCreatedDBObject(entity, true);
                var nested = entity as BlockReference;
                // Nested references are queued by their new ObjectId, which exists only after
                // AppendEntity.
                if (nested != null && depth < maxDepth) pending.Enqueue(Tuple.Create(nested.ObjectId, depth + 1));
            }
        }

        /// <summary>
        /// Runs action on every entity in every block table record, which includes layouts and
        /// block definitions; each entity is opened for read, and the action must call UpgradeOpen
        /// itself before it writes.
        /// </summary>
        private static void ForEachEntity(Transaction tr, Database db, Action<Entity> action)
        {
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId blockId in blocks)
            {
                var block = tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
                // Blocks that come from external or overlay references are skipped, so their
                // entities are never read or changed.
                if (block == null || block.IsFromExternalReference || block.IsFromOverlayReference) continue;
                foreach (ObjectId entityId in block)
                {
                    // A failure while opening an entity or running action affects only that
                    // entity, and the loop moves on.
                    try
                    {
                        var entity = tr.GetObject(entityId, OpenMode.ForRead, false) as Entity;
                        if (entity != null) action(entity);
                    }
                    catch { }
                }
            }
        }

        private static bool IsTrueColor(Autodesk.AutoCAD.Colors.Color color)
        {
            // Only colors set by explicit RGB count as true colors; ACI, ByLayer, ByBlock and null
            // colors do not.
            return color != null && color.ColorMethod == Autodesk.AutoCAD.Colors.ColorMethod.ByColor;
        }

        private static Autodesk.AutoCAD.Colors.Color ToAciColor(Autodesk.AutoCAD.Colors.Color color)
        {
            byte index = Autodesk.AutoCAD.Colors.EntityColor.LookUpAci(color.Red, color.Green, color.Blue);
            // A lookup result of 0 would mean ByBlock, so it is replaced by ACI 7.
            if (index == 0) index = 7;
            return Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, index);
        }

        private static string GetPlotStyleName(Entity entity)
        {
            // Reading PlotStyleName can throw; both that case and null become an empty string,
            // which IsDefaultPlotStyle counts as default.
            try { return entity.PlotStyleName ?? string.Empty; }
            catch { return string.Empty; }
        }

        private static bool IsDefaultPlotStyle(string styleName)
        {
            // A name counts as default when it is blank or matches one of three resource strings,
            // compared without regard to case.
            return string.IsNullOrWhiteSpace(styleName) ||
                   styleName.Equals(Resources.LazyStrings.po(), StringComparison.OrdinalIgnoreCase) ||
                   styleName.Equals(Resources.LazyStrings.pP(), StringComparison.OrdinalIgnoreCase) ||
                   styleName.Equals(Resources.LazyStrings.pp(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
