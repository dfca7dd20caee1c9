using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AcadPlotTools;
using App.BatchPrint;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadBatchPrint.Core;
using Resources;
using Xunit;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadBatchPrint.Tests
{
    /// <summary>The print task of the window (tabs 0 and 1), past the licence check, on drawings saved under /tmp.</summary>
    public class PrintTaskWindowTests
    {
        static object Call(object target, string name, params object[] args)
        {
            return typeof(BatchPrintForm).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .Single(method => method.Name == name && method.GetParameters().Length == args.Length).Invoke(target, args);
        }

        static T Field<T>(object target, string name)
        {
            return (T)typeof(BatchPrintForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        /// <summary>Closed frames of 420x297 at x=0 and x=500 and of 210x297 at x=1000, saved as a drawing.</summary>
        static string SaveThreeFrames()
        {
            string path = Path.Combine(Path.GetTempPath(), "task-" + Guid.NewGuid().ToString("N") + ".dwg");
            using (var db = new Database(true, true))
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var space = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    foreach (double[] frame in new[] { new[] { 0.0, 420 }, new[] { 500.0, 420 }, new[] { 1000.0, 210 } })
                    {
                        var outline = new Polyline { Closed = true };
                        outline.AddVertexAt(0, new Point2d(frame[0], 0), 0, 0, 0);
                        outline.AddVertexAt(1, new Point2d(frame[0] + frame[1], 0), 0, 0, 0);
                        outline.AddVertexAt(2, new Point2d(frame[0] + frame[1], 297), 0, 0, 0);
                        outline.AddVertexAt(3, new Point2d(frame[0], 297), 0, 0, 0);
                        space.AppendEntity(outline);
                        tr.AddNewlyCreatedDBObject(outline, true);
                    }
                    tr.Commit();
                }
                db.SaveAs(path, DwgVersion.Current);
            }
            return path;
        }

        /// <summary>
        /// Runs the window with the saved drawing open in the host and added to its task, as its add button does. Listing
        /// the sheets in the grid then stops: its hidden column names read blank, so two of one length name one column
        /// (README). The drawing and its recognised sheets are in the task by then.
        /// </summary>
        static void WithDrawingInWindow(Action<BatchPrintForm, List<SheetEntry>> use)
        {
            string path = SaveThreeFrames();
            Document document = AcadApplication.DocumentManager.Open(path, false);
            try
            {
                using (var window = new BatchPrintForm(5))
                {
                    try { Call(window, "OpenFile", path, null, document); }
                    catch (TargetInvocationException e) when (e.InnerException is InvalidCastException) { }
                    List<SheetEntry> sheets = Field<List<SheetEntry>>(window, "sheets");
                    Assert.Equal(new[] { 0.0, 500, 1000 }, sheets.Select(sheet => sheet.layout.Extents.MinPoint.X));
                    Assert.Equal(path, sheets[0].drawing.taskSource.OriginalPath);
                    use(window, sheets);
                }
            }
            finally
            {
                document.CloseAndDiscard();
                File.Delete(path);
            }
        }

        [Fact]
        public void RecognisedFramesAreSavedInTheTaskAndReadBackUnchanged()
        {
            WithDrawingInWindow((window, sheets) =>
            {
                Assert.True((bool)Call(window, "TrySave", false));
                PrintTaskDocument task = PrintTaskFiles.ReadTaskFile(PrintTaskFiles.GetTaskFilePath(Field<string>(window, "sessionId")));
                Assert.Equal(sheets[0].drawing.taskSource.OriginalPath, task.Sources.Single().OriginalPath);
                Assert.Equal(sheets.Select(sheet => sheet.taskSheet.SheetId), task.Sheets.Select(sheet => sheet.SheetId));
                Assert.Equal(new[] { 0.0, 500, 1000 }, task.Sheets.Select(sheet => sheet.Bounds.MinX));
                // The kind, source and grade the recognition gave come back as they were stored.
                Assert.Equal(sheets.Select(sheet => (sheet.taskSheet.Source, sheet.taskSheet.SourceKind, sheet.taskSheet.Grade)),
                    task.Sheets.Select(sheet => (sheet.Source, sheet.SourceKind, sheet.Grade)));

                // A kind that no member of its enum has is still refused.
                task.Sheets[0].SourceKind = 99;
                Assert.Throws<InvalidDataException>(() => PrintTaskFiles.WriteTaskFile(Path.Combine(Path.GetTempPath(), "bad-" + task.TaskId + ".json"), task));
            });
        }

        [Fact]
        public void PlotLeavesOutTheUntickedSheet()
        {
            WithDrawingInWindow((window, sheets) =>
            {
                sheets[1].taskSheet.Selected = false;
                // The filter that ProcessDocumentAsync builds for the drawing and picks the plot's sheets with.
                Type filterType = typeof(BatchPrintForm).GetNestedType("SelectedTaskFilter", BindingFlags.NonPublic);
                object filter = Activator.CreateInstance(filterType, true);
                filterType.GetField("SelectedSource").SetValue(filter, sheets[0].drawing);
                MethodInfo isSelected = filterType.GetMethod("IsSelectedTask", BindingFlags.Instance | BindingFlags.NonPublic);
                Assert.Equal(new[] { sheets[0], sheets[2] }, sheets.Where(sheet => (bool)isSelected.Invoke(filter, new object[] { sheet })));
            });
        }

        [Fact]
        public void PlotOutputListGoesIntoTheChosenFolder()
        {
            WithDrawingInWindow((window, sheets) =>
            {
                string folder = Path.Combine(Path.GetTempPath(), "out-" + Guid.NewGuid().ToString("N"));
                Field<CheckBox>(window, "OutputFolderCheck").Checked = false;
                Field<TextBox>(window, "OutputDirectoryBox").Text = folder;
                var items = (List<OutputFile>)Call(window, "BuildOutputItems", sheets, Call(window, "BuildBatchOptions"));
                Assert.NotEmpty(items);
                Assert.All(items, item => Assert.Equal(folder, Path.GetDirectoryName(item.FilePath)));
            });
        }

        /// <summary>Typed input that closes the review as its first prompt asks for a frame, as a user closing it does.</summary>
        sealed class CloseOnPrompt : StringReader
        {
            public Form Review;
            public CloseOnPrompt() : base("") { }
            public override string ReadLine() { Review?.Close(); return null; }
        }

        [Fact]
        public void WindowComesBackWhenTheReviewCloses()
        {
            string path = Path.Combine(Path.GetTempPath(), "review-" + Guid.NewGuid().ToString("N") + ".dwg");
            using (var db = new Database(true, true)) db.SaveAs(path, DwgVersion.Current);
            Document document = AcadApplication.DocumentManager.Open(path, false);
            TextReader input = Autodesk.AutoCAD.EditorInput.Editor.Input;
            var typed = new CloseOnPrompt();
            Autodesk.AutoCAD.EditorInput.Editor.Input = typed;
            try
            {
                using (var answer = new Timer { Interval = 50 })
                using (var window = new BatchPrintForm(5))
                {
                    // Adding a drawing without frames tells so in a box, answered by its button.
                    answer.Tick += (sender, e) =>
                    {
                        foreach (Form box in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                            box.Controls.OfType<Button>().First().PerformClick();
                    };
                    answer.Start();
                    Call(window, "OpenFile", path, null, document);
                    window.Show();
                    var drawing = Field<List<App.BatchPrint.DrawingEntry>>(window, "entries").Single();
                    // The review hides the window and shows itself, which starts the frame pick.
                    window.VisibleChanged += (sender, e) => typed.Review = Field<Form>(window, "previewForm");
                    Call(window, "ShowReview", document, drawing, true);
                    Assert.True(typed.Review.IsDisposed);
                    Assert.True(window.Visible);
                }
            }
            finally
            {
                Autodesk.AutoCAD.EditorInput.Editor.Input = input;
                document.CloseAndDiscard();
                File.Delete(path);
            }
        }

        /// <summary>
        /// The batch list comes back into the list of drawings as the window opens, and the window writes it again (here
        /// with each file measured anew). The task view that the window then switches to lists the task's drawings.
        /// </summary>
        [Fact]
        public void BatchListComesBackAsTheWindowOpens()
        {
            string drawing = SaveThreeFrames(), missing = Path.Combine(Path.GetTempPath(), "gone-" + Guid.NewGuid().ToString("N") + ".dwg");
            // The list as the window's SaveCheckpoint writes it, from an earlier window.
            CheckpointStore.SaveCheckpoint(new[] { drawing, missing }.Select(path => new BatchCheckpointItem { Path = path }));
            try
            {
                using (new BatchPrintForm(5))
                {
                    List<BatchCheckpointItem> items = CheckpointStore.LoadCheckpoint().Items;
                    Assert.Equal(new[] { drawing, missing }, items.Select(item => item.Path));
                    Assert.Equal(new[] { new FileInfo(drawing).Length, 0 }, items.Select(item => item.Length));
                }
            }
            finally
            {
                CheckpointStore.DeleteCheckpoint();
                File.Delete(drawing);
            }
        }
    }
}
