/*
 * Finds the DBText and MText entities that use a given text style across all layouts, including
 * text inside nested block references and attribute references. Find hands each layout's block
 * record to ScanBlock. ScanBlock recurses into block definitions, carrying the chain of block
 * transforms and the outermost reference id. AddTextLocation filters by style and records bounds
 * mapped into layout coordinates. All three share one result list and stop adding once it holds
 * MaxLocations entries.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadBatchPrint.Core
{
    /// <summary>
    /// SelectionId is the entity itself for top-level text, or the outermost block reference that
    /// holds nested text. Bounds are already expressed in layout coordinates.
    /// </summary>
    public sealed class FontTextLocation
    {
        public ObjectId SelectionId;
        public string LayoutName;
        public Extents3d Bounds;
        public string Preview;
        public bool IsNested;
    }

    public static class FontTextLocator
    {
        private const int MaxLocations = 5000;
        private const int MaxBlockDepth = 16;

        public static List<FontTextLocation> Find(Database db, string styleName)
        {
            var locations = new List<FontTextLocation>();
            if (db == null || string.IsNullOrWhiteSpace(styleName)) return locations;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var styles = tr.GetObject(db.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
                if (styles == null || !styles.Has(styleName)) return locations;
                ObjectId styleId = styles[styleName];
                var blocks = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (blocks == null) return locations;
                foreach (ObjectId blockId in blocks)
                {
                    if (locations.Count >= MaxLocations) break;
                    var block = tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
                    // Only layout block records start a scan. Other block definitions are reached
                    // only through the references that insert them.
                    if (block == null || !block.IsLayout || block.LayoutId.IsNull) continue;
                    var layout = tr.GetObject(block.LayoutId, OpenMode.ForRead) as Layout;
                    if (layout == null) continue;
                    ScanBlock(tr, block, styleId, layout.LayoutName, ObjectId.Null,
                        new List<Matrix3d>(), new HashSet<ObjectId>(), 0, locations);
                }
            }
            return locations;
        }

        private static void ScanBlock(Transaction tr, BlockTableRecord block, ObjectId styleId, string layoutName,
            ObjectId topSelectionId, List<Matrix3d> outerTransforms, HashSet<ObjectId> blockPath,
            int depth, List<FontTextLocation> locations)
        {
            // blockPath holds the block records on the current recursion path, so a block that
            // contains itself, directly or through others, is skipped instead of looping. Each
            // level copies the path into childPath so that sibling branches never see each other's
            // entries.
            if (block == null || depth > MaxBlockDepth || locations.Count >= MaxLocations
                || blockPath.Contains(block.ObjectId)) return;
            var childPath = new HashSet<ObjectId>(blockPath) { block.ObjectId };
            foreach (ObjectId entityId in block)
            {
                if (locations.Count >= MaxLocations) return;
                Entity entity;
                try { entity = tr.GetObject(entityId, OpenMode.ForRead) as Entity; }
                catch { continue; }
                if (entity == null) continue;
                AddTextLocation(entity, styleId, layoutName, topSelectionId.IsNull ? entityId : topSelectionId,
                    outerTransforms, !topSelectionId.IsNull, locations);
                var reference = entity as BlockReference;
                if (reference == null) continue;

                // The first reference reached from the layout becomes the selection for everything
                // beneath it, including its attributes.
                ObjectId rootSelection = topSelectionId.IsNull ? ((DBObject)reference).ObjectId : topSelectionId;
                foreach (ObjectId attributeId in reference.AttributeCollection)
                {
                    try
                    {
                        var attribute = tr.GetObject(attributeId, OpenMode.ForRead) as Entity;
                        // Attribute references are reported against the reference. They are marked
                        // nested only when the reference itself lies inside another block.
                        AddTextLocation(attribute, styleId, layoutName, rootSelection, outerTransforms,
                            !topSelectionId.IsNull, locations);
                    }
                    catch { }
                }

                try
                {
                    var child = tr.GetObject(reference.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    if (child == null || child.IsLayout || child.IsFromExternalReference) continue;
                    // The innermost transform comes first. For text in block B inserted in block A
                    // inserted in the layout, the list is [B's BlockTransform, A's
                    // BlockTransform], and applying them in that order maps bounds from B's
                    // coordinates to the layout.
                    var transforms = new List<Matrix3d> { reference.BlockTransform };
                    transforms.AddRange(outerTransforms);
                    ScanBlock(tr, child, styleId, layoutName, rootSelection, transforms,
                        childPath, depth + 1, locations);
                }
                catch { }
            }
        }

        private static void AddTextLocation(Entity entity, ObjectId styleId, string layoutName, ObjectId selectionId,
            List<Matrix3d> transforms, bool nested, List<FontTextLocation> locations)
        {
            if (entity == null || locations.Count >= MaxLocations) return;
            var attribute = entity as AttributeDefinition;
            // Non-constant attribute definitions are skipped, and the values shown for them are
            // picked up from each reference's attribute collection. Constant ones are handled as
            // plain text.
            if (attribute != null && !attribute.Constant) return;
            ObjectId entityStyleId;
            string text;
            var dbText = entity as DBText;
            if (dbText != null)
            {
                entityStyleId = dbText.TextStyleId;
                text = dbText.TextString;
            }
            else
            {
                var mtext = entity as MText;
                if (mtext == null) return;
                entityStyleId = mtext.TextStyleId;
                text = mtext.Text;
            }
            if (entityStyleId != styleId) return;
            try
            {
                Extents3d bounds = entity.GeometricExtents;
                foreach (Matrix3d transform in transforms) bounds.TransformBy(transform);
                locations.Add(new FontTextLocation
                {
                    SelectionId = selectionId,
                    LayoutName = layoutName,
                    Bounds = bounds,
                    Preview = CompactPreview(text),
                    IsNested = nested
                });
            }
            catch { }
        }

        private static string CompactPreview(string value)
        {
            // Example: a 60-character string is cut to its first 48 characters plus an ellipsis,
            // 49 in all. Paragraph codes and line breaks become spaces first.
            string compact = (value ?? "").Replace("\\P", " ").Replace("\r", " ").Replace("\n", " ").Trim();
            return compact.Length <= 48 ? compact : compact.Substring(0, 48) + "…";
        }
    }
}
