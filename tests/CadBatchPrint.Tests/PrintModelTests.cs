using System;
using System.IO;
using AcadPlotTools;
using Autodesk.AutoCAD.DatabaseServices;
using CadBatchPrint.Core;
using Xunit;
using PrintSchemeStore = AcadPlotTools.PrintSchemeStore;

namespace CadBatchPrint.Tests
{
    public class PrintModelTests
    {
        static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "model-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Saves a drawing through the stand-in, with one extra layer per name given.</summary>
        static void SaveDrawing(string path, params string[] layers)
        {
            using (var db = new Database(true, true))
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                    foreach (string name in layers)
                    {
                        var layer = new LayerTableRecord { Name = name };
                        table.Add(layer);
                        tr.AddNewlyCreatedDBObject(layer, true);
                    }
                    tr.Commit();
                }
                db.SaveAs(path, DwgVersion.Current);
            }
        }

        [Fact]
        public void SchemeSavedLoadedExportedAndImported()
        {
            string dir = NewFolder(), store = Path.Combine(dir, "schemes.xml");
            var scheme = new PrintScheme { Name = " A3 blue ", PlotStyle = "blue.ctb", MinConfidence = 85m, OutputDirectory = dir };
            scheme.FrameLayers.Add("TK");
            PrintSchemeStore.SaveSchemeTo(store, scheme);
            PrintScheme first = Assert.Single(PrintSchemeStore.ReadSchemes(store));
            Assert.Equal("A3 blue", first.Name);
            // The output folder belongs to one run and is not kept in a scheme.
            Assert.Equal(string.Empty, first.OutputDirectory);

            // Saving under the same name in other case replaces the scheme and keeps its Id.
            scheme.Name = "a3 BLUE";
            PrintSchemeStore.SaveSchemeTo(store, scheme);
            PrintScheme loaded = Assert.Single(PrintSchemeStore.ReadSchemes(store));
            Assert.Equal(first.Id, loaded.Id);
            Assert.Equal(2, loaded.Revision);
            Assert.Equal(85m, loaded.MinConfidence);
            Assert.Equal(new[] { "TK" }, loaded.FrameLayers);

            string export = Path.Combine(dir, "export.xml"), other = Path.Combine(dir, "other.xml");
            PrintSchemeStore.WriteSchemes(export, PrintSchemeStore.ReadSchemes(store));
            Assert.Equal(1, PrintSchemeStore.MergeSchemesInto(export, false, other));
            // A scheme of the same name is skipped unless overwriting is asked for.
            Assert.Equal(0, PrintSchemeStore.MergeSchemesInto(export, false, other));
            Assert.Equal(1, PrintSchemeStore.MergeSchemesInto(export, true, other));
            PrintScheme imported = Assert.Single(PrintSchemeStore.ReadSchemes(other));
            Assert.Equal(loaded.Id, imported.Id);
            Assert.Equal(3, imported.Revision);
            Assert.Equal("blue.ctb", imported.PlotStyle);
        }

        static PrintTaskDocument NewTask(string snapshot, PrintTaskBounds bounds)
        {
            var task = new PrintTaskDocument();
            var source = new PrintTaskSource { DisplayName = "plan.dwg" };
            source.CaptureSnapshotIdentity(snapshot);
            task.Sources.Add(source);
            task.Sheets.Add(new PrintTaskSheet { SourceGuid = source.SourceGuid, DrawingNumber = "A-01", Bounds = bounds });
            return task;
        }

        [Fact]
        public void TaskSavedLoadedAndCheckedForResume()
        {
            string dir = NewFolder(), snapshot = Path.Combine(dir, "snapshot.dwg"), file = Path.Combine(dir, "task.json");
            SaveDrawing(snapshot);
            PrintTaskDocument task = NewTask(snapshot, new PrintTaskBounds { MaxX = 420, MaxY = 297 });
            PrintTaskFiles.WriteTaskFile(file, task);

            PrintTaskDocument loaded = PrintTaskFiles.ReadTaskFile(file);
            PrintTaskSheet sheet = Assert.Single(loaded.Sheets);
            Assert.Equal(task.Sheets[0].SheetId, sheet.SheetId);
            Assert.Equal("A-01", sheet.DrawingNumber);
            Assert.Equal(420, sheet.Bounds.MaxX);
            Assert.Empty(PrintTaskFiles.CollectTaskIssues(loaded));

            // The snapshot changes after the task was saved, so the task cannot resume from it.
            SaveDrawing(snapshot, "EXTRA");
            ValidationIssue issue = Assert.Single(PrintTaskFiles.CollectTaskIssues(loaded));
            Assert.Equal(loaded.Sources[0].SourceGuid, issue.Code);
            Assert.True(issue.IsProblem);
        }

        [Fact]
        public void SheetWithInvalidBoundsIsReported()
        {
            string dir = NewFolder(), snapshot = Path.Combine(dir, "snapshot.dwg");
            SaveDrawing(snapshot);
            PrintTaskDocument task = NewTask(snapshot, new PrintTaskBounds { MinX = 420, MaxX = 0, MaxY = 297 });

            Assert.Throws<InvalidDataException>(() => PrintTaskFiles.CollectTaskIssues(task));
            Assert.Throws<InvalidDataException>(() => PrintTaskFiles.WriteTaskFile(Path.Combine(dir, "task.json"), task));
            Assert.False(File.Exists(Path.Combine(dir, "task.json")));
        }

        [Fact]
        public void ExtendedPaperPresetLengthensTheLongSideByItsShare()
        {
            // What the window's sheet paper list resolves for a picked preset.
            Assert.Equal(841 * 1.25, PaperSizeHelper.ResolvePaper("A1加长25%", 3000, 1000, 420, 297).PaperLongMm, 3);
            Assert.Equal(841 * 1.5, PaperSizeHelper.ResolvePaper("A1加长50%", 3000, 1000, 420, 297).PaperLongMm, 3);
        }
    }
}
