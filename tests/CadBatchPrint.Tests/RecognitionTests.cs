/*
 * Builds in-memory drawings of closed rectangular polylines, each with a small title text, runs
 * EntityGrouper.AnalyzeDatabase over them and checks which frames come back as sheets and with
 * what sizes. AddFrames writes the frames into model space in one transaction, and Analyze wraps
 * it with a fresh database and a given SizingOptions. One test instead saves the drawing to the
 * temp folder and reads it back before analysing. The cases cover two separate frames, two
 * overlapping copies of one frame, a frame inside a larger one and a frame drawn 100 times paper
 * size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Analysis;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace CadBatchPrint.Tests
{
    public class RecognitionTests
    {
        [Fact]
        public void TwoA3FramesAreFoundInASavedDrawing()
        {
            string path = Path.Combine(Path.GetTempPath(), "recognition-" + Guid.NewGuid().ToString("N") + ".dwg");
            try
            {
                using (var db = new Database(true, true))
                {
                    AddFrames(db, new[] { 0.0, 0, 420, 297 }, new[] { 500.0, 0, 420, 297 });
                    db.SaveAs(path, DwgVersion.Current);
                }
                // The second database is built without a default drawing, so ReadDwgFile fills it
                // from the saved file alone.
                using (var db = new Database(false, true))
                {
                    db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
                    List<SheetInfo> sheets = EntityGrouper.AnalyzeDatabase(db, new SizingOptions());
                    Assert.Equal(new[] { 0.0, 500.0 }, sheets.Select(s => s.Extents.MinPoint.X));
                    // Besides width and height, Rotation and ScaleFactor are asserted to hold 420
                    // and 297 for these paper-sized frames.
                    Assert.All(sheets, s => Assert.Equal(new[] { 420.0, 297, 420, 297 }, new[] { s.Width, s.Height, s.Rotation, s.ScaleFactor }));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void OverlappingCandidatesOfOneFrameMergeIntoOne()
        {
            // The second frame is offset by 2 and 1 units, so the two outlines nearly coincide and
            // only one sheet may remain.
            SheetInfo sheet = Assert.Single(Analyze(new SizingOptions(), new[] { 0.0, 0, 420, 297 }, new[] { 2.0, 1, 420, 297 }));
            Assert.Equal(new[] { 420.0, 297 }, new[] { sheet.Rotation, sheet.ScaleFactor });
        }

        [Fact]
        public void AFrameNestedInALargerOneIsDropped()
        {
            // Scoring is off, so the grouping passes alone decide.
            SheetInfo sheet = Assert.Single(Analyze(new SizingOptions { AutoScale = false }, new[] { 0.0, 0, 841, 594 }, new[] { 100.0, 100, 420, 297 }));
            Assert.Equal(new[] { 841.0, 594 }, new[] { sheet.Width, sheet.Height });
        }

        [Fact]
        public void AFrameCentredInALargerOneOnAnotherLayerKeepsTheLargerOne()
        {
            using (var db = new Database(true, true))
            {
                // The inner frame starts at 210.5, 148.5 and is 420 by 297, so its centre is
                // 420.5, 297, the same as the centre of the outer 841 by 594 frame.
                AddFrames(db, new[] { 0.0, 0, 841, 594 }, new[] { 210.5, 148.5, 420, 297 });
                // The frames get distinct layers, so the overlap pass sees two different labels
                // on frames that sit almost on top of one another.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                    // The frame whose first vertex sits at x 0 is the outer one; every other
                    // polyline becomes the inner one.
                    foreach (ObjectId id in space)
                        if (tr.GetObject(id, OpenMode.ForWrite) is Polyline frame) frame.Layer = frame.GetPoint2dAt(0).X == 0 ? "OUTER" : "INNER";
                    tr.Commit();
                }
                List<SheetInfo> sheets = EntityGrouper.AnalyzeDatabase(db, new SizingOptions { AutoScale = false });
                // Only the outer frame is required to survive; the inner one may or may not be
                // listed as well.
                Assert.Contains(sheets, s => s.Width == 841 && s.Height == 594);
            }
        }

        [Fact]
        public void AFrameDrawnAt1To100GetsItsPaperSize()
        {
            // A 42000 by 29700 frame keeps those as width and height, while Rotation and
            // ScaleFactor are asserted as 420 and 297.
            SheetInfo sheet = Assert.Single(Analyze(new SizingOptions(), new[] { 0.0, 0, 42000, 29700 }));
            Assert.Equal(new[] { 42000.0, 29700, 420, 297 }, new[] { sheet.Width, sheet.Height, sheet.Rotation, sheet.ScaleFactor });
        }

        private static List<SheetInfo> Analyze(SizingOptions options, params double[][] frames)
        {
            using (var db = new Database(true, true))
            {
                AddFrames(db, frames);
                return EntityGrouper.AnalyzeDatabase(db, options);
            }
        }

        /// <summary>Each frame is x, y, width, height: a closed polyline with a title text in its lower right corner.</summary>
        private static void AddFrames(Database db, params double[][] frames)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var space = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                foreach (double[] f in frames)
                {
                    var frame = new Polyline { Closed = true };
                    frame.AddVertexAt(0, new Point2d(f[0], f[1]), 0, 0, 0);
                    frame.AddVertexAt(1, new Point2d(f[0] + f[2], f[1]), 0, 0, 0);
                    frame.AddVertexAt(2, new Point2d(f[0] + f[2], f[1] + f[3]), 0, 0, 0);
                    frame.AddVertexAt(3, new Point2d(f[0], f[1] + f[3]), 0, 0, 0);
                    // The title sits at 80% of the width and 5% of the height from the frame's
                    // lower left corner, with a text height of one sixtieth of the frame height;
                    // for a 420 by 297 frame that is 336, 14.85 and 4.95.
                    var title = new DBText { TextString = "Plan " + f[0], Position = new Point3d(f[0] + f[2] * 0.8, f[1] + f[3] * 0.05, 0), Height = f[3] / 60 };
                    foreach (Entity entity in new Entity[] { frame, title })
                    {
                        space.AppendEntity(entity);
                        tr.AddNewlyCreatedDBObject(entity, true);
                    }
                }
                tr.Commit();
            }
        }
    }
}
