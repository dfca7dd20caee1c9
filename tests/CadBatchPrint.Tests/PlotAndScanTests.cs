using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Analysis;
using App.BatchPrint;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Resources;
using Xunit;

namespace CadBatchPrint.Tests
{
    public class PlotAndScanTests
    {
        static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "load-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A drawing with one closed 297 x 420 rectangle in model space per x given.</summary>
        static Database FramedDrawing(params double[] frameXs)
        {
            var db = new Database(true, true);
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                foreach (double x in frameXs)
                {
                    var frame = new Polyline();
                    frame.AddVertexAt(0, new Point2d(x, 0), 0, 0, 0);
                    frame.AddVertexAt(1, new Point2d(x + 297, 0), 0, 0, 0);
                    frame.AddVertexAt(2, new Point2d(x + 297, 420), 0, 0, 0);
                    frame.AddVertexAt(3, new Point2d(x, 420), 0, 0, 0);
                    frame.Closed = true;
                    model.AppendEntity(frame);
                    tr.AddNewlyCreatedDBObject(frame, true);
                }
                tr.Commit();
            }
            return db;
        }

        [Fact]
        public void RecognisedFramesPlotIntoOneMergedPdf()
        {
            // A plot device whose name holds the program's own PDF-device marker: a copy of the stand-in's PDF device.
            PlotConfigInfo builtIn = PlotConfigManager.Devices.First(d => d.FullPath != null);
            string device = "Stand-in" + LazyStrings.LoadString472() + "plotter.pc3";
            File.Copy(builtIn.FullPath, Path.Combine(Path.GetDirectoryName(builtIn.FullPath), device), true);
            string dir = NewFolder();
            using (Database db = FramedDrawing(0, 500))
            {
                // The frames as the program hands them on: recognised, labelled, filtered, labelled again.
                var options = new SizingOptions();
                List<SheetInfo> sheets = EntityGrouper.AnalyzeDatabase(db, options);
                LabelAssigner.AssignLabels(db, sheets, options.PreferLandscape);
                sheets = EntityGrouper.FilterCandidates(sheets);
                LabelAssigner.AssignRefinedLabels(db, sheets, options.PreferLandscape);
                Assert.Equal(2, sheets.Count);

                var printer = new DrawingBatchPrinter(null, options, null, device, null);
                string pdfPath = Path.Combine(dir, "framed.pdf");
                Assert.Equal(pdfPath, printer.PlotToPdf(db, sheets, Path.Combine(dir, "framed.dwg"), pdfPath));
            }
            // Only the merged file is left: the temporary group files are gone.
            Assert.Equal(new[] { "framed.pdf" }, Directory.GetFileSystemEntries(dir).Select(Path.GetFileName));
            using (PdfDocument pdf = PdfReader.Open(Path.Combine(dir, "framed.pdf"), PdfDocumentOpenMode.Import))
            {
                Assert.Equal(2, pdf.PageCount);
                foreach (PdfPage page in pdf.Pages)
                {
                    Assert.Equal(297, page.Width.Millimeter, 1);
                    Assert.Equal(420, page.Height.Millimeter, 1);
                }
            }
        }

        [Fact]
        public void FolderScanWalksEveryFolderAndWritesItsReport()
        {
            // The program's file pattern (LazyStrings.GetString53) reads blank here and Mono refuses a blank
            // pattern, so listing the drawings of each folder fails: each failure is recorded and the folders
            // below are still walked.
            string root = NewFolder();
            Directory.CreateDirectory(Path.Combine(root, "a", "b"));

            BatchResult result = BatchScanner.ScanFolder(root);

            Assert.Equal(3, result.Errors.Count);
            Assert.All(new[] { root, Path.Combine(root, "a"), Path.Combine(root, "a", "b") },
                folder => Assert.Contains(result.Errors, e => e.StartsWith(folder + LazyStrings.GetString2986(), StringComparison.Ordinal)));
            Assert.Equal(0, result.FileCount);
            Assert.Equal(0, result.DrawingCount);
            Assert.Equal(Path.Combine(root, LazyStrings.GetString1673()), result.ReportPath);
            Assert.Equal(BatchScanner.BuildReport(result).Length, File.ReadAllText(result.ReportPath).Length);
            Assert.Throws<DirectoryNotFoundException>(() => BatchScanner.ScanFolder(Path.Combine(root, "missing")));
        }

        [Fact]
        public void LayerSummaryCountsOffFrozenAndNoPlotLayers()
        {
            using (var db = new Database(true, true))
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                    var layers = new[]
                    {
                        new LayerTableRecord { Name = "OFF1", IsOff = true },
                        new LayerTableRecord { Name = "OFF2", IsOff = true, IsFrozen = true },
                        new LayerTableRecord { Name = "FROZEN", IsFrozen = true },
                        new LayerTableRecord { Name = "NOPLOT", IsPlottable = false },
                        new LayerTableRecord { Name = "PLAIN" },
                    };
                    foreach (LayerTableRecord layer in layers)
                    {
                        table.Add(layer);
                        tr.AddNewlyCreatedDBObject(layer, true);
                    }
                    tr.Commit();
                }

                PrintInfo summary = LayerCleaner.GetLayerSummary(db);
                Assert.Equal(2, summary.Width);
                Assert.Equal(2, summary.Height);
                Assert.Equal(1, summary.Left);
                Assert.Equal(db.PlotStyleMode, summary.IsBlueprint);
            }
        }
    }
}
