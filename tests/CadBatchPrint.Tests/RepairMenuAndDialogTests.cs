using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AcadPlotTools;
using App.BatchPrint;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadBatchPrint.Tests
{
    /// <summary>
    /// Drawing repair (tab 3), the font repair as a drawing opens, the classic menu and the file dialogs, past the
    /// licence check.
    /// </summary>
    public class RepairMenuAndDialogTests
    {
        /// <summary>A drawing with one text in each style given, whose font files are the names given; saved under /tmp.</summary>
        static string SaveStyles(params string[] fontFiles)
        {
            string path = Path.Combine(Path.GetTempPath(), "fonts-" + Guid.NewGuid().ToString("N") + ".dwg");
            using (var db = new Database(true, true))
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForWrite);
                    var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    var space = (BlockTableRecord)tr.GetObject(table[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                    foreach (string font in fontFiles)
                    {
                        var style = new TextStyleTableRecord { Name = "S-" + font, FileName = font };
                        ObjectId styleId = styles.Add(style);
                        tr.AddNewlyCreatedDBObject(style, true);
                        var text = new DBText { TextString = "Note", TextStyleId = styleId };
                        space.AppendEntity(text);
                        tr.AddNewlyCreatedDBObject(text, true);
                    }
                    tr.Commit();
                }
                db.SaveAs(path, DwgVersion.Current);
            }
            return path;
        }

        /// <summary>Puts a font of that name into the program's font store, as its add-fonts button does.</summary>
        static string StoreFont(string name)
        {
            string source = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(source, "shapes");
            Assert.Equal(1, TextStyleFixer.RegisterLocalFonts(new[] { source }));
            File.Delete(source);
            return Path.Combine(TextStyleFixer.GetFontStoreFolder(), name);
        }

        static string FontOf(Database db, string styleName)
        {
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var styles = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                return ((TextStyleTableRecord)tr.GetObject(styles[styleName], OpenMode.ForRead)).FileName;
            }
        }

        [Fact]
        public void RepairAllGivesAMissingFontTheFontChosenFromTheStore()
        {
            string missing = "gone-" + Guid.NewGuid().ToString("N") + ".shx", chosen = "store-" + Guid.NewGuid().ToString("N") + ".shx";
            // The repair goes on only when its report, made without the chosen font, finds a style it can mend: one
            // whose font has a namesake in the store.
            string same = "same-" + Guid.NewGuid().ToString("N") + ".shx", sameStored = StoreFont(same);
            string stored = StoreFont(chosen), path = SaveStyles(missing, same);
            Document document = AcadApplication.DocumentManager.Open(path, false);
            // The window asks before it repairs and tells when it is done: each box is answered by its first button (Yes, OK).
            using (var answer = new Timer { Interval = 50 })
            using (var window = new BatchPrintForm(5))
            {
                answer.Tick += (sender, e) =>
                {
                    foreach (Form box in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                        box.Controls.OfType<Button>().First().PerformClick();
                };
                answer.Start();
                try
                {
                    // The preferred font typed into the repair tab; the repair-all button runs this past its licence check.
                    ((ComboBox)typeof(BatchPrintForm).GetField("LinetypeCombo", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window)).Text = chosen;
                    typeof(BatchPrintForm).GetMethod("ApplyToSelectedObjects", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(window, new object[] { document, null, "" });
                    Assert.Equal(stored, FontOf(document.Database, "S-" + missing));
                }
                finally
                {
                    document.CloseAndDiscard();
                    File.Delete(path);
                    File.Delete(stored);
                    File.Delete(sameStored);
                }
            }
        }

        [Fact]
        public void LayerFixMakesOnlyNonPlottedLayersPlottable()
        {
            using (var db = new Database(true, true))
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForWrite);
                    foreach (LayerTableRecord layer in new[]
                    {
                        new LayerTableRecord { Name = "NOPLOT", IsPlottable = false, IsOff = true, IsFrozen = true },
                        new LayerTableRecord { Name = "OFF", IsOff = true },
                    })
                    {
                        table.Add(layer);
                        tr.AddNewlyCreatedDBObject(layer, true);
                    }
                    tr.Commit();
                }

                // The function the window's button hands to RunDatabaseOperation, past its licence check.
                Func<Database, int> fix = LayerCleaner.ShowLayersForPlotting;
                Assert.Equal(1, fix(db));
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var table = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    var noPlot = (LayerTableRecord)tr.GetObject(table["NOPLOT"], OpenMode.ForRead);
                    Assert.True(noPlot.IsPlottable && !noPlot.IsOff && !noPlot.IsFrozen);
                    // A plotted layer that is only off is left as it is.
                    Assert.True(((LayerTableRecord)tr.GetObject(table["OFF"], OpenMode.ForRead)).IsOff);
                }
            }
        }

        [Fact]
        public void ABlockThatCannotBeExplodedGetsNoCopyOfItsAttributeText()
        {
            using (var db = new Database(true, true))
            {
                ObjectId referenceId, spaceId;
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                    // A block holding a proxy of an unknown application, which can't be exploded.
                    var block = new BlockTableRecord { Name = "TITLE" };
                    ObjectId blockId = table.Add(block);
                    tr.AddNewlyCreatedDBObject(block, true);
                    var proxy = new ProxyEntity();
                    block.AppendEntity(proxy);
                    tr.AddNewlyCreatedDBObject(proxy, true);
                    spaceId = table[BlockTableRecord.ModelSpace];
                    var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite);
                    var reference = new BlockReference(Point3d.Origin, blockId);
                    referenceId = space.AppendEntity(reference);
                    tr.AddNewlyCreatedDBObject(reference, true);
                    var attribute = new AttributeReference { Tag = "NO", TextString = "A-01" };
                    reference.AttributeCollection.AppendAttribute(attribute);
                    tr.AddNewlyCreatedDBObject(attribute, true);
                    tr.Commit();
                }

                // The window's explode button (past its licence check) and the later version's repair.
                Assert.Equal(0, LayerCleaner.ExplodeBlockReferences(db, new[] { referenceId }, 12));
                Assert.Equal(0, CadBatchPrint.Core.DrawingRepairService.SuperExplode(db, new[] { referenceId }, 12));
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    var space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForRead);
                    Assert.Equal(new[] { referenceId }, space.Cast<ObjectId>().ToArray());
                }
            }
        }

        [Fact]
        public void OpenedDrawingGetsItsMissingFontFromTheStore()
        {
            string name = "same-" + Guid.NewGuid().ToString("N") + ".shx", unknown = "none-" + Guid.NewGuid().ToString("N") + ".shx";
            string stored = StoreFont(name), path = SaveStyles(name, unknown);
            Document document = AcadApplication.DocumentManager.Open(path, false);
            try
            {
                // What DocumentIdleProcessor.ProcessDocument does with the active drawing past its gates and licence check.
                DrawingSummary report, fixedFonts = null;
                using (document.LockDocument())
                {
                    report = TextStyleFixer.ReportTextStyles(document.Database);
                    if (report.CompleteCount > 0) fixedFonts = TextStyleFixer.FixTextStyles(document.Database);
                }
                Assert.Equal(1, fixedFonts.CompleteCount);
                Assert.Equal(stored, FontOf(document.Database, "S-" + name));
                // A font found nowhere is reported and left.
                Assert.False(report.Entries.Single(entry => entry.FileName == "S-" + unknown).IsComplete);
                Assert.Equal(unknown, FontOf(document.Database, "S-" + unknown));
            }
            finally
            {
                document.CloseAndDiscard();
                File.Delete(path);
                File.Delete(stored);
            }
        }

        [Fact]
        public void MenuInstallerStopsTryingOnIdleOnceAnAttemptEnds()
        {
            // The menu's members are named by hidden texts, so each attempt logs a failure that retrying won't cure.
            string log = LicenseService.GetLogPath();
            Func<int> lines = () => File.Exists(log) ? File.ReadAllLines(log).Length : 0;
            IdleMenuInstaller.Start();
            AcadApplication.RaiseIdle();
            int before = IdleMenuInstaller.ForceRun() ? lines() : -1;
            // ForceRun clears the 3-second wait, so an Idle handler still listening would try again at once.
            AcadApplication.RaiseIdle();
            Assert.Equal(before, lines());
            IdleMenuInstaller.Stop();
        }

        [Fact]
        public void SchemeExportAndImportDialogsOpen()
        {
            // Their file filters are hidden texts, left out since WinForms refuses a blank filter (README).
            int shown = 0;
            using (var closer = new Timer { Interval = 50 })
            using (var window = new BatchPrintForm(5))
            {
                closer.Tick += (sender, e) =>
                {
                    foreach (Form dialog in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                    {
                        shown++;
                        dialog.Close();
                    }
                };
                closer.Start();
                foreach (string handler in new[] { "OnExportSchemesClick", "OnImportSchemesClick" })
                    typeof(BatchPrintForm).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(window, new object[] { window, EventArgs.Empty });
            }
            Assert.Equal(2, shown);
        }
    }
}
