/*
 * Lists single-line and multiline text that uses a named text style across every layout space of a
 * drawing, including text inside nested block references. FindByStyle resolves the style id and
 * walks each layout's block table record. CollectFromBlock recurses into block definitions,
 * carrying the chain of block transforms, and AddIfMatching filters by style and records bounds
 * mapped into layout coordinates. One result list is shared down the recursion, and every step
 * stops once it holds MaxEntries items; unreadable objects are skipped silently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace AcadPlotTools
{
    public static class TextFinder
    {
        /// <summary>
        /// Caps the result list so that huge drawings stay bounded.
        /// </summary>
        private const int MaxEntries = 5000;

        /// <summary>
        /// Depth starts at 0 and is rejected only above 16, so up to 17 levels of block nesting are
        /// read.
        /// </summary>
        private const int MaxDepth = 16;

        /// <summary>
        /// A null database, a blank name or an unknown style returns an empty list. Only layout
        /// records are scanned, so plain block definitions are reached only through references
        /// placed in a layout.
        /// </summary>
        public static List<TextEntry> FindByStyle(Database database, string styleName)
        {
            List<TextEntry> result = new List<TextEntry>();
            if (database == null || string.IsNullOrWhiteSpace(styleName))
                return result;
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                TextStyleTable styleTable = tr.GetObject(database.TextStyleTableId, OpenMode.ForRead) as TextStyleTable;
                if (styleTable == null || !styleTable.Has(styleName))
                    return result;
                ObjectId styleId = styleTable[styleName];
                BlockTable blockTable = tr.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable;
                if (blockTable == null)
                    return result;
                foreach (ObjectId recordId in blockTable)
                {
                    if (result.Count >= MaxEntries)
                    {
                        break;
                    }

                    BlockTableRecord record = tr.GetObject(recordId, OpenMode.ForRead) as BlockTableRecord;
                    if (record == null || !record.IsLayout || record.LayoutId.IsNull)
                        continue;
                    Layout layout = tr.GetObject(record.LayoutId, OpenMode.ForRead) as Layout;
                    if (layout == null)
                        continue;
                    // Each layout starts with no owner, no transforms, an empty visited set and
                    // depth 0.
                    CollectFromBlock(tr, record, styleId, layout.LayoutName, ObjectId.Null, new List<Matrix3d>(), new HashSet<ObjectId>(), 0, result);
                }
            }

            return result;
        }

        /// <summary>
        /// ownerId is null at layout level. Below that it is the id of the top-level block
        /// reference, so nested hits report that reference as their entity id.
        /// </summary>
        private static void CollectFromBlock(Transaction tr, BlockTableRecord record, ObjectId styleId, string layoutName, ObjectId ownerId, List<Matrix3d> transforms, HashSet<ObjectId> visited, int depth, List<TextEntry> result)
        {
            if (record == null || depth > MaxDepth || result.Count >= MaxEntries || visited.Contains(record.ObjectId))
                return;
            // A fresh copy is made per call, so the same block may appear in sibling branches.
            // Only a definition that recurs along a single path is cut off.
            HashSet<ObjectId> nextVisited = new HashSet<ObjectId>(visited){ record.ObjectId };
            foreach (ObjectId entityId in record)
            {
                if (!(result.Count < MaxEntries))
                {
                    return;
                }

                Entity entity;
                try
                {
                    entity = tr.GetObject(entityId, OpenMode.ForRead) as Entity;
                }
                catch
                {
                    continue;
                }

                if (entity == null)
                {
                    continue;
                }

                // At layout level the entity reports its own id and is not flagged as nested.
                AddIfMatching(entity, styleId, layoutName, ownerId.IsNull ? entityId : ownerId, transforms, !ownerId.IsNull, result);
                BlockReference blockRef = entity as BlockReference;
                if (blockRef == null)
                {
                    continue;
                }

                ObjectId topId = (ownerId.IsNull ? blockRef.ObjectId : ownerId);
                // Attributes use the current transform list, not this reference's BlockTransform,
                // and report the top-level reference. At layout level they are flagged as not
                // nested even though their id is the block reference's.
                foreach (ObjectId attributeId in blockRef.AttributeCollection)
                {
                    try
                    {
                        Entity attribute = tr.GetObject(attributeId, OpenMode.ForRead) as Entity;
                        AddIfMatching(attribute, styleId, layoutName, topId, transforms, !ownerId.IsNull, result);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    BlockTableRecord definition = tr.GetObject(blockRef.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                    // Layout blocks and external references are not entered.
                    if (definition == null || definition.IsLayout || definition.IsFromExternalReference)
                    {
                        continue;
                    }

                    // The reference's own transform goes first and the outer ones follow, so
                    // applying the list in order maps inner geometry outward. For reference r2
                    // inside a definition reached through r1, the list is [r2.BlockTransform,
                    // r1.BlockTransform].
                    List<Matrix3d> nestedTransforms = new List<Matrix3d>{ blockRef.BlockTransform };
                    nestedTransforms.AddRange(transforms);
                    CollectFromBlock(tr, definition, styleId, layoutName, topId, nestedTransforms, nextVisited, depth + 1, result);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Attribute definitions derive from DBText, so non-constant ones are dropped here while
        /// constant ones are kept. For MText the Text property is used, not the raw Contents.
        /// </summary>
        private static void AddIfMatching(Entity entity, ObjectId styleId, string layoutName, ObjectId entryId, List<Matrix3d> transforms, bool isNested, List<TextEntry> result)
        {
            if (entity == null || !(result.Count < MaxEntries))
                return;
            AttributeDefinition attributeDefinition = entity as AttributeDefinition;
            if (attributeDefinition != null && !attributeDefinition.Constant)
                return;
            ObjectId textStyleId;
            string text;
            DBText dbText = entity as DBText;
            if (dbText != null)
            {
                textStyleId = dbText.TextStyleId;
                text = dbText.TextString;
            }
            else
            {
                MText mText = entity as MText;
                if (mText == null)
                    return;
                textStyleId = mText.TextStyleId;
                text = mText.Text;
            }

            if (textStyleId != styleId)
                return;
            try
            {
                // If the extents cannot be read or transformed, the entry is skipped without
                // error.
                Extents3d bounds = entity.GeometricExtents;
                foreach (Matrix3d transform in transforms)
                    bounds.TransformBy(transform);
                List<TextEntry> target = result;
                TextEntry entry = new TextEntry();
                entry.EntityId = entryId;
                entry.LayoutName = layoutName;
                entry.Bounds = bounds;
                entry.Text = Abbreviate(text);
                entry.IsNested = isNested;
                target.Add(entry);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A null string becomes a resource default. Three resource substrings are each replaced by
        /// the same resource string, and the result is trimmed and cut to 48 characters plus a
        /// resource suffix; a 60-character cleaned string keeps its first 48 characters.
        /// </summary>
        private static string Abbreviate(string text)
        {
            string cleaned = (text ?? Resources.LazyStrings.GetString42()).Replace(Resources.LazyStrings.qN(), Resources.LazyStrings.GetString78()).Replace(Resources.LazyStrings.qn(), Resources.LazyStrings.GetString78()).Replace(Resources.LazyStrings.GetString27(), Resources.LazyStrings.GetString78()).Trim();
            return cleaned.Length <= 48 ? cleaned : cleaned.Substring(0, 48) + Resources.LazyStrings.qO();
        }
    }
}
