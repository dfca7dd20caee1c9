/*
 * Temporarily recolors a drawing database to AutoCAD color index 5 for blueprint output, and puts
 * the original colors back when disposed. ApplyBlueprintColors runs only when BlueprintBlueLines
 * is set. In one transaction it walks every layer, and the entities of every block record that is
 * not an external reference. For each object it changes, it saves the prior color in a list.
 * Dispose reopens those same objects in a new transaction and writes the saved colors back. A
 * using block around the returned scope restores the colors even when plotting throws.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using CadBatchPrint.Core;
using Resources;

namespace App.BatchPrint
{
    internal sealed class BlueprintColorScope : IDisposable
    {
        private readonly Database database;
        /// <summary>
        /// Owned by this scope only. It is empty when the option is off or nothing needed changing,
        /// and in that case Dispose returns at once.
        /// </summary>
        private readonly List<SavedColor> savedColors;
        private readonly Action<string> log;

        private BlueprintColorScope(Database database, List<SavedColor> savedColors, Action<string> log)
        {
            this.database = database;
            this.savedColors = savedColors;
            // The empty delegate lets Dispose log without a null check.
            this.log = log ?? delegate { };
        }

        /// <summary>
        /// Always returns a scope, even for a null database or null options. The recoloring is
        /// already committed when this returns and stays in the database until Dispose.
        /// </summary>
        public static BlueprintColorScope ApplyBlueprintColors(Database database, BatchOutputOptions options, Action<string> log)
        {
            List<SavedColor> saved = new List<SavedColor>();
            if (database != null && options != null && options.BlueprintBlueLines)
            {
                Color blue = Color.FromColorIndex(ColorMethod.ByAci, 5);
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    LayerTable layerTable = transaction.GetObject(database.LayerTableId, OpenMode.ForRead) as LayerTable;
                    if (layerTable != null)
                    {
                        foreach (ObjectId layerId in layerTable)
                        {
                            LayerTableRecord layer = transaction.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;
                            // A layer already at index 5 is neither saved nor changed, so Dispose
                            // never rewrites it.
                            if (layer == null || IsBlueprintColor(layer.Color)) continue;
                            saved.Add(new SavedColor { Id = layerId, OriginalColor = layer.Color, IsLayer = true });
                            // Records are opened for read first, and only those that need a change
                            // are upgraded to write.
                            layer.UpgradeOpen();
                            layer.Color = blue;
                        }
                    }

                    BlockTable blockTable = transaction.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable;
                    if (blockTable != null)
                    {
                        foreach (ObjectId blockId in blockTable)
                        {
                            BlockTableRecord block = transaction.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
                            // The block table holds the model and paper space records as well as
                            // block definitions, so entities inside block definitions are
                            // recolored too.
                            if (block == null || block.IsFromExternalReference == true) continue;
                            foreach (ObjectId entityId in block)
                            {
                                // A failure on one entity skips it and the loop goes on. If
                                // UpgradeOpen or the assignment throws after the Add, that entry
                                // keeps its old color, and Dispose just writes the same color
                                // back.
                                try
                                {
                                    Entity entity = transaction.GetObject(entityId, OpenMode.ForRead) as Entity;
                                    if (entity == null || entity.IsErased == true || IsBlueprintColor(entity.Color)) continue;
                                    saved.Add(new SavedColor { Id = entityId, OriginalColor = entity.Color, IsLayer = false });
                                    entity.UpgradeOpen();
                                    entity.Color = blue;
                                }
                                catch
                                {
                                }
                            }
                        }
                    }

                    // Without Commit, disposing the transaction would undo every change.
                    transaction.Commit();
                }

                // The count covers layers and entities together.
                if (log != null) log(string.Format(LazyStrings.Px(), saved.Count));
            }
            return new BlueprintColorScope(database, saved, log);
        }

        /// <summary>
        /// True only for an ACI color with index 5. ByLayer, ByBlock and true colors return false
        /// and get replaced; for example, a ByLayer entity becomes explicit index 5 and is restored
        /// to ByLayer.
        /// </summary>
        private static bool IsBlueprintColor(Color color)
        {
            return color != null && color.ColorMethod == ColorMethod.ByAci && color.ColorIndex == 5;
        }

        public void Dispose()
        {
            if (this.database == null || this.savedColors.Count == 0) return;
            int restored = 0;
            try
            {
                using (Transaction transaction = this.database.TransactionManager.StartTransaction())
                {
                    foreach (SavedColor item in this.savedColors)
                    {
                        try
                        {
                            // Skips objects erased or invalidated while the scope was open.
                            if (item.Id.IsNull == true || item.Id.IsValid == false || item.Id.IsErased == true) continue;
                            if (item.IsLayer)
                            {
                                LayerTableRecord layer = transaction.GetObject(item.Id, OpenMode.ForWrite) as LayerTableRecord;
                                if (layer != null) { layer.Color = item.OriginalColor; restored++; }
                            }
                            else
                            {
                                Entity entity = transaction.GetObject(item.Id, OpenMode.ForWrite) as Entity;
                                if (entity != null) { entity.Color = item.OriginalColor; restored++; }
                            }
                        }
                        catch
                        {
                        }
                    }

                    transaction.Commit();
                }

                // This count can be lower than the number saved when items were skipped or failed.
                this.log(string.Format(LazyStrings.PY(), restored));
            }
            catch (Exception ex)
            {
                this.log(LazyStrings.Py() + ex.Message);
            }
        }

        private sealed class SavedColor
        {
            public ObjectId Id;
            public Color OriginalColor;
            public bool IsLayer;
        }
    }
}
