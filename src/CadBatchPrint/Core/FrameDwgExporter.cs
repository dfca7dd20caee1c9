/*
 * Writes the part of a drawing that lies within one detected frame to a new DWG file. Export
 * builds a file name from the frame's drawing number and name and resolves a free path.
 * ExportToPath then refuses occupied targets and gathers the entities of the frame's space whose
 * extents overlap the frame. It wblocks those entities into a separate database, which is saved
 * through TaskDrawingSnapshot.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadBatchPrint.Core.Frames;

namespace CadBatchPrint.Core
{
    internal static class FrameDwgExporter
    {
        public static string Export(Database source, FrameCandidate frame, string outputDirectory,
            string sourceBaseName, int index)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (frame == null) throw new ArgumentNullException("frame");
            if (string.IsNullOrWhiteSpace(outputDirectory))
                throw new ArgumentException("输出目录不能为空。");

            // The template combines the source base name, the running index and the frame's
            // drawing number and name. The paper label and the layout or space name are passed as
            // well.
            string fileName = OutputFileNameTemplate.Render("{dwg}_{index}_{drawingNo}_{drawingName}", sourceBaseName, index,
                frame.DrawingNo, frame.DrawingName, frame.PaperLabel, frame.LayoutName ?? frame.SpaceName);
            string path = WorkbenchDwgDelivery.NextAvailable(
                Path.Combine(outputDirectory, fileName + ".dwg"), null);
            return ExportToPath(source, frame, path);
        }

        public static string ExportToPath(Database source, FrameCandidate frame, string targetPath)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (frame == null) throw new ArgumentNullException("frame");
            if (string.IsNullOrWhiteSpace(targetPath))
                throw new ArgumentException("DWG 输出路径不能为空。");
            targetPath = Path.GetFullPath(targetPath);
            if (WorkbenchDwgDelivery.IsOccupied(targetPath, null))
                throw new IOException("DWG 或资源路径已被占用，未覆盖：" + targetPath);

            ObjectIdCollection ids = CollectIntersectingEntities(source, frame);
            if (ids.Count == 0)
                throw new InvalidOperationException("图框范围内没有可拆分的对象。");

            // The frame's lower-left corner, flattened to Z 0, serves as the base point for the
            // wblocked drawing.
            var insertionPoint = new Point3d(frame.Bounds.MinPoint.X, frame.Bounds.MinPoint.Y, 0.0);
            using (Database exportDb = source.Wblock(ids, insertionPoint))
            {
                TaskDrawingSnapshot.CreateFromDatabase(exportDb, targetPath, source.Filename);
            }
            return targetPath;
        }

        private static ObjectIdCollection CollectIntersectingEntities(Database db, FrameCandidate frame)
        {
            var ids = new ObjectIdCollection();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = ResolveSpace(db, tr, frame);
                if (space == null) return ids;
                foreach (ObjectId id in space)
                {
                    try
                    {
                        var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null || entity.IsErased) continue;
                        // The frame's own entity is always kept, even when its extents miss the
                        // frame bounds or cannot be computed (the catch below). Any other entity
                        // whose extents cannot be read is dropped.
                        if (id == frame.SourceId || Intersects(entity.GeometricExtents, frame.Bounds))
                            ids.Add(id);
                    }
                    catch
                    {
                        if (id == frame.SourceId) ids.Add(id);
                    }
                }
                tr.Commit();
            }
            return ids;
        }

        private static BlockTableRecord ResolveSpace(Database db, Transaction tr, FrameCandidate frame)
        {
            // A valid layout id takes priority. Otherwise SpaceName selects model space when it is
            // "Model" in any letter case, and the paper space record for every other value.
            if (!frame.LayoutId.IsNull && frame.LayoutId.IsValid)
            {
                var layout = tr.GetObject(frame.LayoutId, OpenMode.ForRead, false) as Layout;
                if (layout != null)
                    return tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead, false) as BlockTableRecord;
            }
            var table = tr.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (table == null) return null;
            ObjectId id;
            if (string.Equals(frame.SpaceName, "Model", StringComparison.OrdinalIgnoreCase))
                id = table[BlockTableRecord.ModelSpace];
            else
                id = table[BlockTableRecord.PaperSpace];
            return tr.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
        }

        private static bool Intersects(Extents3d a, Extents3d b)
        {
            // Boxes intersect when they overlap on both X and Y, with Z ignored. Touching edges
            // count, so X ranges 0..10 and 10..20 intersect because 10 >= 10. An entity only
            // partly inside the frame is exported whole.
            return a.MaxPoint.X >= b.MinPoint.X && a.MinPoint.X <= b.MaxPoint.X
                && a.MaxPoint.Y >= b.MinPoint.Y && a.MinPoint.Y <= b.MaxPoint.Y;
        }
    }
}
