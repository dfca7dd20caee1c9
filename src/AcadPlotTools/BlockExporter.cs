/*
 * Writes the entities belonging to one sheet of an AutoCAD drawing into a separate drawing file.
 * ExportToFolder builds a file name from the sheet's fields, passes the path to PathHelper to
 * settle the final name, and then hands off to ExportToFile. ExportToFile refuses an existing
 * target, gathers entity ids through CollectEntities and copies them out with Wblock before
 * DrawingBundler writes the result. CollectEntities reaches the sheet's block table record through
 * GetSpaceRecord. It keeps entities whose X/Y extents meet the sheet extents, plus the sheet's
 * viewport, all read inside one transaction that is committed before Wblock runs.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using System;
using System.IO;

namespace AcadPlotTools
{
    internal static class BlockExporter
    {
        /// <summary>
        /// Subtitle falls back to LayoutName when it is null. The combined path goes through
        /// PathHelper.ResolveUniqueFileName, and ExportToFile still throws if the resulting path
        /// already exists.
        /// </summary>
        public static string ExportToFolder(Autodesk.AutoCAD.DatabaseServices.Database database, global::Analysis.SheetInfo sheet, string folder, string drawingName, int index)
        {
            if (database == null)
                throw new ArgumentNullException(Resources.LazyStrings.LookupString892());
            if (sheet == null)
                throw new ArgumentNullException(Resources.LazyStrings.oI());
            if (string.IsNullOrWhiteSpace(folder))
                throw new ArgumentException(Resources.LazyStrings.qo());
            string fileName = FileNameBuilder.BuildFileName(Resources.LazyStrings.GetString353(), drawingName, index, sheet.Status, sheet.StatusText, sheet.PaperSize, sheet.Subtitle ?? sheet.LayoutName);
            string targetPath = PathHelper.ResolveUniqueFileName(Path.Combine(folder, fileName + Resources.LazyStrings.oa()), null);
            return ExportToFile(database, sheet, targetPath);
        }

        public static string ExportToFile(Autodesk.AutoCAD.DatabaseServices.Database database, global::Analysis.SheetInfo sheet, string targetPath)
        {
            if (database == null)
                throw new ArgumentNullException(Resources.LazyStrings.LookupString892());
            if (sheet == null)
                throw new ArgumentNullException(Resources.LazyStrings.oI());
            if (string.IsNullOrWhiteSpace(targetPath))
                throw new ArgumentException(Resources.LazyStrings.qP());
            // Normalising to a full path first means the existence check, the bundler and the
            // returned value all use the absolute form.
            targetPath = Path.GetFullPath(targetPath);
            if (PathHelper.AnyCandidateExists(targetPath, null))
                throw new IOException(Resources.LazyStrings.qp() + targetPath);
            // An empty selection is treated as an error rather than producing an empty file. This
            // also covers the case where no space record could be found.
            ObjectIdCollection ids = CollectEntities(database, sheet);
            if (ids.Count == 0)
                throw new InvalidOperationException(Resources.LazyStrings.qQ());
            // The sheet's lower-left corner becomes the exported drawing's base point, with Z
            // forced to 0.
            Point3d basePoint = new Point3d(sheet.Extents.MinPoint.X, sheet.Extents.MinPoint.Y, 0.0);
            // The Wblock result is a separate database that is disposed as soon as the bundler has
            // written it.
            using (Autodesk.AutoCAD.DatabaseServices.Database exported = database.Wblock(ids, basePoint))
            {
                DrawingBundler.BundleDatabase(exported, targetPath, database.Filename);
            }
            return targetPath;
        }

        /// <summary>
        /// Returns ids from the sheet's space whose extents overlap sheet.Extents, skipping
        /// non-entities and erased entities. If reading an object or its GeometricExtents throws,
        /// that id is dropped unless it is the sheet's viewport, which is still added.
        /// </summary>
        private static ObjectIdCollection CollectEntities(Autodesk.AutoCAD.DatabaseServices.Database database, global::Analysis.SheetInfo sheet)
        {
            ObjectIdCollection ids = new ObjectIdCollection();
            using (Transaction tr = database.TransactionManager.StartTransaction())
            {
                BlockTableRecord space = GetSpaceRecord(database, tr, sheet);
                // With no space record, an empty collection is returned, and ExportToFile reports
                // that as an error.
                if (space == null)
                    return ids;
                foreach (ObjectId entityId in space)
                {
                    try
                    {
                        Entity entity = tr.GetObject(entityId, OpenMode.ForRead) as Entity;
                        if (entity == null || entity.IsErased)
                        {
                            continue;
                        }
                        // The viewport id is accepted without any extents test.
                        if (entityId == sheet.ViewportId || Overlaps(entity.GeometricExtents, sheet.Extents))
                            ids.Add(entityId);
                    }
                    catch
                    {
                        if (entityId == sheet.ViewportId)
                            ids.Add(entityId);
                    }
                }
                tr.Commit();
            }
            return ids;
        }

        /// <summary>
        /// The layout opened from SheetId wins when the id is valid and the layout is not erased,
        /// and that layout's own block table record is used. Otherwise the layout name picks model
        /// space when it equals a resource string, ignoring case, and the *Paper_Space record in
        /// every other case.
        /// </summary>
        private static BlockTableRecord GetSpaceRecord(Autodesk.AutoCAD.DatabaseServices.Database database, Transaction tr, global::Analysis.SheetInfo sheet)
        {
            Layout layout;
            if (!sheet.SheetId.IsNull && sheet.SheetId.IsValid)
                layout = tr.GetObject(sheet.SheetId, OpenMode.ForRead, false) as Layout;
            else
                layout = null;
            if (layout != null)
                return tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead, false) as BlockTableRecord;
            BlockTable blockTable = tr.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (blockTable == null)
                return null;
            ObjectId spaceId = string.Equals(sheet.LayoutName, Resources.LazyStrings.GetString416(), StringComparison.OrdinalIgnoreCase) ? blockTable[BlockTableRecord.ModelSpace] : blockTable[BlockTableRecord.PaperSpace];
            return tr.GetObject(spaceId, OpenMode.ForRead) as BlockTableRecord;
        }

        /// <summary>
        /// Inclusive rectangle test on X and Y only, with Z ignored, so touching edges count as
        /// overlap. For example, with first X 0–10 and second X 10–20, the checks 10 &gt;= 10 and 0
        /// &lt;= 20 both hold, so the X axis passes.
        /// </summary>
        private static bool Overlaps(Extents3d first, Extents3d second)
        {
            if (first.MaxPoint.X >= second.MinPoint.X && first.MinPoint.X <= second.MaxPoint.X && first.MaxPoint.Y >= second.MinPoint.Y)
                return first.MinPoint.Y <= second.MaxPoint.Y;
            return false;
        }
    }
}
