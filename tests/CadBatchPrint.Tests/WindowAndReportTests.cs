/*
 * Checks the program's reports, its window and its commands against drawings written to the temp
 * folder. SaveDrawing creates a database, lets a callback such as AddTwoFrames fill it and saves
 * it under a unique name that each test deletes in a finally block. The report tests read the file
 * back into a second database and parse the text that DrawingReport and TextStyleFixer return,
 * using Lines to split it. The window test opens BatchPrintForm on each tab while a timer closes
 * any modal box, and the command test runs the host executable under mono with every command piped
 * to its standard input.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AcadPlotTools;
using App.BatchPrint;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;

namespace CadBatchPrint.Tests
{
    public class WindowAndReportTests
    {
        [Fact]
        public void ScanReportsListTheTwoFramesOfASavedDrawing()
        {
            string path = SaveDrawing(AddTwoFrames);
            try
            {
                using (var db = new Database(false, true))
                {
                    db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
                    // Lines drops empty lines, so the index is the drawing path followed by one
                    // tab-separated line per sheet.
                    string[] index = Lines(DrawingReport.BuildSheetIndex(db, path));
                    Assert.Equal(path, index[0]);
                    // One line a sheet, in drawing order: x of the lower left corner is the 8th field.
                    Assert.Equal(new[] { "0", "500" }, index.Skip(1).Select(line => line.Split('\t')[7]));
                    // Fields at indices 5 and 6 hold the sheet's width and height, 420 and 297 for
                    // both frames.
                    Assert.All(index.Skip(1), line => Assert.Equal(new[] { "420", "297" }, line.Split('\t').Skip(5).Take(2)));

                    string[] report = Lines(DrawingReport.BuildDrawingReport(db, "two.dwg"));
                    // The drawing report starts with the name it was given and the sheet count,
                    // then repeats the index's sheet lines unchanged.
                    Assert.Equal(new[] { "two.dwg", "2" }, report.Take(2));
                    Assert.Equal(index.Skip(1), report.Skip(2).Take(2));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void TextStyleReportFlagsAStyleWhoseFontFileIsMissing()
        {
            string path = SaveDrawing(db =>
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite);
                    var style = new TextStyleTableRecord { Name = "Notes", FileName = "no-such-font-" + Guid.NewGuid().ToString("N") + ".shx" };
                    ObjectId styleId = styles.Add(style);
                    tr.AddNewlyCreatedDBObject(style, true);
                    var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var space = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    var text = new DBText { TextString = "Note", TextStyleId = styleId };
                    space.AppendEntity(text);
                    tr.AddNewlyCreatedDBObject(text, true);
                    tr.Commit();
                }
            });
            try
            {
                using (var db = new Database(false, true))
                {
                    db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
                    DrawingSummary summary = TextStyleFixer.ReportTextStyles(db);
                    // The style is matched by its name through the entry's FileName property; its
                    // font file name carries a fresh GUID, so no font of that name is expected to
                    // be found.
                    AcadPlotTools.DrawingEntry entry = Assert.Single(summary.Entries, e => e.FileName == "Notes");
                    Assert.False(entry.IsComplete);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Without a licence the gated tabs 0 to 3 give way to the licence page; every page is
        /// built by the time its tab has been asked for.
        /// </summary>
        [Theory]
        [InlineData(0, 4)]
        [InlineData(1, 4)]
        [InlineData(2, 4)]
        [InlineData(3, 4)]
        [InlineData(4, 4)]
        [InlineData(5, 5)]
        public void WindowOpensOnEachTabBehindTheLicence(int tab, int shown)
        {
            // The licence refusal is a modal message box; it is closed as soon as it shows.
            using (var closer = new Timer { Interval = 50 })
            {
                // Each tick closes every modal form open at that moment; the list is copied first
                // because closing a form changes OpenForms.
                closer.Tick += (sender, e) =>
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList()) box.Close();
                };
                closer.Start();
                // The constructor argument is the tab asked for; per the inline data, tabs 0 to 4
                // end on tab 4 and tab 5 stays where it is.
                using (var window = new BatchPrintForm(tab))
                {
                    window.Show();
                    // Twenty rounds of DoEvents with a 10 ms sleep give roughly 200 ms for the
                    // timer to fire and the window to switch tabs before the checks.
                    for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
                    TabControl tabs = window.Controls.OfType<TabControl>().Single();
                    Assert.Equal(shown, tabs.SelectedIndex);
                    // Both the requested page and the page actually shown must have controls by
                    // now.
                    Assert.NotEmpty(tabs.TabPages[tab].Controls);
                    Assert.NotEmpty(tabs.TabPages[shown].Controls);
                    window.Close();
                }
            }
        }

        [Fact]
        public void EveryCommandRunsInTheHostWithoutAnException()
        {
            string drawing = SaveDrawing(AddTwoFrames);
            // QUIT comes last so the host ends once it has run every other command.
            string[] commands = { "CHPRINT", "ZTPRINT", "ZTBATCHPRINT", "CHBATCHPRINT", "CHTASKS", "CHFONTSTYLE", "ZTFONTREPAIR", "CHFONTREPAIR", "CHDRAWREPAIR", "ZTABOUT", "CHABOUT", "CHESTIMATE", "ZTFONTSCAN", "CHFONTSCAN", "CHPREFLIGHT", "ZTSCAN", "CHSCAN", "ZTSCANALL", "CHSCANALL", "CHWEBSITE", "CHRIBBON", "QUIT" };
            try
            {
                var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acad.exe") + "\" \"" + drawing + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                using (Process host = Process.Start(start))
                {
                    host.StandardInput.Write(string.Join("\n", commands) + "\n");
                    // Closing standard input signals that no more commands follow.
                    host.StandardInput.Close();
                    // All output is read before WaitForExit, so a full output pipe cannot stall
                    // the host while the test waits on it.
                    string output = host.StandardOutput.ReadToEnd();
                    Assert.True(host.WaitForExit(60000));
                    // A message written without a line end leaves the next prompt on its line.
                    Assert.Equal(commands, Regex.Matches(output, @"Command: (\w+)").Cast<Match>().Select(match => match.Groups[1].Value));
                    // Any exception text anywhere in the output fails the test, even if every
                    // prompt appeared in order.
                    Assert.DoesNotContain("Exception", output);
                }
            }
            finally
            {
                File.Delete(drawing);
            }
        }

        private static string[] Lines(string text)
        {
            // Both CRLF and LF endings are split on, and blank lines, including one left by a
            // trailing line end, are dropped.
            return text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Where(line => line.Length > 0).ToArray();
        }

        private static string SaveDrawing(Action<Database> fill)
        {
            // A new GUID per call keeps paths distinct between tests and between runs.
            string path = Path.Combine(Path.GetTempPath(), "window-" + Guid.NewGuid().ToString("N") + ".dwg");
            using (var db = new Database(true, true))
            {
                fill(db);
                db.SaveAs(path, DwgVersion.Current);
            }
            return path;
        }

        /// <summary>Two A3 frames side by side, each a closed polyline with a title text.</summary>
        private static void AddTwoFrames(Database db)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var space = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                // Frames at x 0 and x 500 are each 420 wide, leaving an 80-unit gap between them.
                foreach (double x in new[] { 0.0, 500 })
                {
                    var frame = new Polyline { Closed = true };
                    frame.AddVertexAt(0, new Point2d(x, 0), 0, 0, 0);
                    frame.AddVertexAt(1, new Point2d(x + 420, 0), 0, 0, 0);
                    frame.AddVertexAt(2, new Point2d(x + 420, 297), 0, 0, 0);
                    frame.AddVertexAt(3, new Point2d(x, 297), 0, 0, 0);
                    // 336 is 80% of the 420 width, putting the title in the frame's lower right
                    // area.
                    var title = new DBText { TextString = "Plan " + x, Position = new Point3d(x + 336, 15, 0), Height = 5 };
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
