/*
 * Registers the plugin's AutoCAD commands, all flagged Session so they run in application context.
 * The window commands all go through ShowMainWindow, which checks the licence first. It then
 * either creates the single modeless BatchPrintForm kept in a static field, or reuses that form
 * and switches its tab. The diagnostic and scan commands also check the licence and lock the
 * active document while they read its database. They report to the command line, an alert or a
 * report file. Folder scans take their folder, file list, slicing and output options from
 * environment variables, and fall back to a folder dialog when a document is open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using App.BatchPrint;
using AcadPlotTools;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Resources;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadBatchPrint
{
    public class PluginCommands
    {
        /// <summary>
        /// Only one window exists at a time. It is created on demand, reused while open, and set
        /// back to null by its FormClosed handler so the next command builds a fresh one.
        /// </summary>
        private static BatchPrintForm mainWindow;

        /// <summary>
        /// CHPRINT and ZTPRINT open the same window on tab 0 with the same feature code. Several
        /// pairs below likewise map two command names to one behaviour.
        /// </summary>
        [CommandMethod("CHPRINT", CommandFlags.Session)]
        public void ShowBatchPrintWindow()
        {
            ShowMainWindow(0, LazyStrings.GetString14(), false, null);
        }

        [CommandMethod("CHRIBBON", CommandFlags.Session)]
        public void RestoreRibbonMenu()
        {
            // Both installers run before either result is checked, so a failed ribbon refresh does
            // not skip the menu. The success message needs both to return true.
            bool ribbonRestored = RibbonTabInstaller.RefreshNow();
            bool menuRestored = IdleMenuInstaller.ForceRun();
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Editor editor = doc != null ? doc.Editor : null;
            if (editor != null)
                editor.WriteMessage(ribbonRestored & menuRestored ? LazyStrings.GetString16() : LazyStrings.GetString15());
        }

        [CommandMethod("ZTPRINT", CommandFlags.Session)]
        public void ShowLegacyBatchPrintWindow()
        {
            ShowMainWindow(0, LazyStrings.GetString14(), false, null);
        }

        /// <summary>
        /// Tab 1 is opened here as a plain tab switch. CHTASKS opens the same tab but passes
        /// directPage, so the window goes through SelectTabAndFocus instead.
        /// </summary>
        [CommandMethod("ZTBATCHPRINT", CommandFlags.Session)]
        public void ShowMultiDocumentPrint()
        {
            ShowMainWindow(1, LazyStrings.GetString17(), false, null);
        }

        [CommandMethod("CHBATCHPRINT", CommandFlags.Session)]
        public void ShowZalbebexMultiDocumentPrint()
        {
            ShowMainWindow(1, LazyStrings.GetString17(), false, null);
        }

        [CommandMethod("CHTASKS", CommandFlags.Session)]
        public void ShowTaskResults()
        {
            ShowMainWindow(1, LazyStrings.GetString17(), true, null);
        }

        [CommandMethod("CHESTIMATE", CommandFlags.Session)]
        public void EstimateFolderForPricing()
        {
            // The command returns with no message of its own, because RequireFeature has already
            // told the user and shown an alert.
            if (!RequireFeature(LazyStrings.GetString18(), LazyStrings.GetString19()))
                return;

            // An environment variable can supply the folder so that no dialog is needed. The
            // dialog is only shown when the variable is blank and a document is open.
            string folder = Environment.GetEnvironmentVariable(LazyStrings.GetString20());
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (string.IsNullOrWhiteSpace(folder) && doc != null)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = LazyStrings.GetString21();
                    if (dialog.ShowDialog() == DialogResult.OK)
                        folder = dialog.SelectedPath;
                }
            }

            // Blank or whitespace-only paths are rejected here too. A cancelled dialog or an unset
            // variable ends the command with a message.
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                if (doc != null)
                    doc.Editor.WriteMessage(LazyStrings.GetString22());
                return;
            }

            try
            {
                // The callback receives the current count, the total and the path, and echoes the
                // file name to the command line while the scan runs.
                BatchResult result = BatchScanner.ScanFolder(folder, (current, total, path) =>
                {
                    if (doc != null)
                        doc.Editor.WriteMessage(string.Format(LazyStrings.aaF(), current, total, Path.GetFileName(path)));
                });
                // The summary reports result.rawTotalArea and result.TotalArea side by side, next
                // to the file count, drawing count and report path.
                string summary = string.Concat(
                    string.Format(LazyStrings.GetString23(), result.FileCount),
                    string.Format(LazyStrings.GetString24(), result.DrawingCount, result.rawTotalArea),
                    string.Format(LazyStrings.GetString25(), result.TotalArea, result.ReportPath));
                if (doc != null)
                    doc.Editor.WriteMessage(string.Concat(LazyStrings.GetString26(), summary, LazyStrings.GetString27()));
                if (doc != null)
                    AcApp.ShowAlertDialog(summary);
            }
            catch (System.Exception ex)
            {
                // Any scan error is written to the command line instead of propagating into
                // AutoCAD. With no document it goes nowhere.
                if (doc != null)
                    doc.Editor.WriteMessage(string.Concat(LazyStrings.GetString28(), ex.Message, LazyStrings.GetString27()));
            }
        }

        [CommandMethod("ZTFONTREPAIR", CommandFlags.Session)]
        public void ShowFontRepair()
        {
            ShowMainWindow(3, LazyStrings.GetString29(), false, null);
        }

        [CommandMethod("CHFONTREPAIR", CommandFlags.Session)]
        public void ShowZalbebexFontRepair()
        {
            ShowMainWindow(3, LazyStrings.GetString29(), false, null);
        }

        [CommandMethod("CHFONTSTYLE", CommandFlags.Session)]
        public void ShowZalbebexFontStyle()
        {
            // CHFONTSTYLE opens tab 2 as a direct page and hands a setting group on to
            // SelectTabAndFocus.
            ShowMainWindow(2, LazyStrings.GetString29(), true, LazyStrings.GetString30());
        }

        [CommandMethod("CHDRAWREPAIR", CommandFlags.Session)]
        public void ShowDrawingRepair()
        {
            ShowMainWindow(3, LazyStrings.GetString29(), false, null);
        }

        [CommandMethod("ZTABOUT", CommandFlags.Session)]
        public void ShowAbout()
        {
            ShowMainWindow(5, null, false, null);
        }

        /// <summary>
        /// This differs from ZTABOUT only in directPage, which routes the new or existing window
        /// through SelectTabAndFocus.
        /// </summary>
        [CommandMethod("CHABOUT", CommandFlags.Session)]
        public void ShowZalbebexHelp()
        {
            ShowMainWindow(5, null, true, null);
        }

        [CommandMethod("CHWEBSITE", CommandFlags.Session)]
        public void OpenProductWebsite()
        {
            try
            {
                // UseShellExecute makes the shell open the target with its default handler. On
                // .NET Core it must be set explicitly, because the default there is false.
                Process.Start(new ProcessStartInfo { FileName = LazyStrings.GetString31(), UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                AcApp.ShowAlertDialog(LazyStrings.GetString32() + ex.Message);
            }
        }

        /// <summary>
        /// Shows tab tabIndex in the shared window. If the licence check fails, the request is
        /// redirected to tab 4 with no setting group, so the user lands there instead of on the
        /// page asked for.
        /// </summary>
        private static void ShowMainWindow(int tabIndex, string featureCode, bool directPage = false, string settingGroup = null)
        {
            // A null featureCode skips the licence check, which is how the About commands open with
            // no licence. A feature name that reads blank (the hidden texts read blank) is still
            // checked, so the licence stays in force.
            if (featureCode != null && !RequireFeature(featureCode, LazyStrings.GetString33()))
            {
                tabIndex = 4;
                settingGroup = null;
            }

            if (mainWindow == null || mainWindow.IsDisposed)
            {
                // For a direct page, a new form starts on tab 0 and is then moved with
                // SelectTabAndFocus once it exists. Otherwise the tab goes straight to the
                // constructor.
                mainWindow = new BatchPrintForm(directPage ? 0 : tabIndex);
                if (directPage)
                    mainWindow.SelectTabAndFocus(tabIndex, settingGroup);
                mainWindow.FormClosed += (sender, e) => mainWindow = null;
                // ShowModelessDialog returns at once and leaves AutoCAD usable while the window
                // stays open.
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(mainWindow);
            }
            else
            {
                if (directPage)
                    mainWindow.SelectTabAndFocus(tabIndex, settingGroup);
                else
                    mainWindow.SelectTab(tabIndex);
                // The window is restored before Show and Activate, otherwise a minimised window
                // would be activated but stay minimised.
                if (mainWindow.WindowState == FormWindowState.Minimized)
                    mainWindow.WindowState = FormWindowState.Normal;
                mainWindow.Show();
                mainWindow.BringToFront();
                mainWindow.Activate();
            }
        }

        [CommandMethod("ZTFONTSCAN", CommandFlags.Session)]
        public void ScanMissingFonts()
        {
            if (!RequireFeature(LazyStrings.GetString29(), LazyStrings.GetString34()))
                return;

            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            // With no active document the working database is used and no lock is taken.
            Database db = doc != null ? doc.Database : HostApplicationServices.WorkingDatabase;
            if (db == null)
                return;

            // The lock is taken inside the try and released in the finally, so it is freed even
            // when the report throws.
            IDisposable docLock = null;
            try
            {
                if (doc != null)
                    docLock = doc.LockDocument();
                DrawingSummary summary = TextStyleFixer.ReportTextStyles(db);
                WriteDiagnostic(doc, LazyStrings.GetString35() + summary.BuildSummary(100) + LazyStrings.GetString27());
            }
            catch (System.Exception ex)
            {
                WriteDiagnostic(doc, LazyStrings.GetString36() + ex.Message + LazyStrings.GetString27());
            }
            finally
            {
                if (docLock != null)
                    docLock.Dispose();
            }
        }

        [CommandMethod("CHFONTSCAN", CommandFlags.Session)]
        public void ScanZalbebexFonts()
        {
            ScanMissingFonts();
        }

        [CommandMethod("CHPREFLIGHT", CommandFlags.Session)]
        public void PreflightCurrentDrawing()
        {
            if (!RequireFeature(LazyStrings.GetString29(), LazyStrings.GetString37()))
                return;

            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db = doc != null ? doc.Database : HostApplicationServices.WorkingDatabase;
            if (db == null)
                return;

            IDisposable docLock = null;
            try
            {
                if (doc != null)
                    docLock = doc.LockDocument();
                PrintInfo printInfo = LayerCleaner.GetLayerSummary(db);
                DrawingSummary summary = TextStyleFixer.ReportTextStyles(db);
                // Both summaries are read under the same lock and written as one message.
                WriteDiagnostic(doc, LazyStrings.GetString38() + printInfo.Describe() + LazyStrings.GetString39() + summary.BuildSummary(100) + LazyStrings.GetString27());
            }
            catch (System.Exception ex)
            {
                WriteDiagnostic(doc, LazyStrings.GetString40() + ex.Message + LazyStrings.GetString27());
            }
            finally
            {
                if (docLock != null)
                    docLock.Dispose();
            }
        }

        /// <summary>
        /// Without a document there is no command line, so the text goes to standard output
        /// instead.
        /// </summary>
        private static void WriteDiagnostic(Document doc, string text)
        {
            if (doc != null)
                doc.Editor.WriteMessage(text);
            else
                Console.Write(text);
        }

        [CommandMethod("ZTSCAN", CommandFlags.Session)]
        public void ScanFrames()
        {
            if (!RequireFeature(LazyStrings.GetString29(), LazyStrings.GetString41()))
                return;

            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            Database db;
            string fileName;
            IDisposable docLock = null;
            // Here the lock is only taken when there is a document. It is released before the
            // report file is written, so file I/O happens outside the lock.
            if (doc != null)
            {
                db = doc.Database;
                fileName = doc.Name;
                docLock = doc.LockDocument();
            }
            else
            {
                db = HostApplicationServices.WorkingDatabase;
                fileName = db != null ? db.Filename : null;
            }

            if (db == null)
                return;

            string report;
            try
            {
                try
                {
                    // The inner catch turns a report failure into the report text itself, with
                    // exception type, message and stack trace, so a file is still written.
                    report = DrawingReport.BuildDrawingReport(db, Path.GetFileName(fileName ?? LazyStrings.GetString42()));
                }
                catch (System.Exception ex)
                {
                    report = string.Concat(LazyStrings.GetString43(), ex.GetType().Name, LazyStrings.GetString44(), ex.Message, LazyStrings.GetString27(), ex.StackTrace);
                }
            }
            finally
            {
                if (docLock != null)
                    docLock.Dispose();
            }

            string folder;
            try
            {
                // Path.GetDirectoryName throws on invalid path characters and returns null for a
                // null name. Either case, or a folder that does not exist, sends the report to the
                // Desktop.
                folder = Path.GetDirectoryName(fileName);
            }
            catch
            {
                folder = null;
            }
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                folder = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            // With no file name a fallback base name is used. The report name is the base name
            // plus a fixed suffix, and WriteAllText overwrites any earlier report.
            string baseName = Path.GetFileNameWithoutExtension(fileName ?? LazyStrings.GetString45());
            string reportPath = Path.Combine(folder, string.Concat(baseName, LazyStrings.GetString46()));
            File.WriteAllText(reportPath, report, Encoding.UTF8);
            if (doc != null)
                doc.Editor.WriteMessage(string.Concat(LazyStrings.GetString47(), reportPath, LazyStrings.GetString27()));
        }

        [CommandMethod("CHSCAN", CommandFlags.Session)]
        public void ScanZalbebexFrames()
        {
            ScanFrames();
        }

        [CommandMethod("CHSCANALL", CommandFlags.Session)]
        public void ScanZalbebexFolder()
        {
            ScanFolder();
        }

        [CommandMethod("ZTSCANALL", CommandFlags.Session)]
        public void ScanFolder()
        {
            if (!RequireFeature(LazyStrings.GetString18(), LazyStrings.GetString48()))
                return;

            // Unlike CHESTIMATE, this check uses IsNullOrEmpty, so a whitespace-only variable
            // skips the dialog and then fails the Directory.Exists test.
            string folder = Environment.GetEnvironmentVariable(LazyStrings.GetString49());
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (string.IsNullOrEmpty(folder) && doc != null)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = LazyStrings.GetString50();
                    if (dialog.ShowDialog() == DialogResult.OK)
                        folder = dialog.SelectedPath;
                }
            }

            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                if (doc != null)
                    doc.Editor.WriteMessage(LazyStrings.GetString51());
                return;
            }

            string listFile = Environment.GetEnvironmentVariable(LazyStrings.GetString52());
            string[] files;
            // When a list file is set and exists, it replaces the directory listing. Lines are
            // trimmed, blank lines and missing files are dropped, duplicates are removed
            // case-insensitively, and the rest is sorted so slicing sees a stable order. Listed
            // paths need not lie inside folder.
            if (!string.IsNullOrWhiteSpace(listFile) && File.Exists(listFile))
            {
                files = File.ReadAllLines(listFile, Encoding.UTF8)
                    .Select(line => line.Trim())
                    .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
            else
            {
                // Otherwise only the top level of folder is searched with the configured pattern,
                // and the result is sorted case-insensitively.
                files = Directory.GetFiles(folder, LazyStrings.GetString53(), SearchOption.TopDirectoryOnly)
                    .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }

            // Stride and remainder split the sorted list across several runs: a file is taken when
            // its index modulo stride equals remainder. For example, 10 files with stride 3 and
            // remainder 1 select indexes 1, 4 and 7. Missing or invalid values give stride 1 and
            // remainder 0, which takes every file. A remainder not below stride is reset to 0.
            int stride = ParsePositiveInt(Environment.GetEnvironmentVariable(LazyStrings.GetString54()), 1);
            int remainder = ParseNonNegativeInt(Environment.GetEnvironmentVariable(LazyStrings.GetString55()), 0);
            if (remainder >= stride)
                remainder = 0;

            string[] selected = files.Where((path, index) => index % stride == remainder).ToArray();

            // Slices are numbered from 1 in names, so remainder 1 with stride 3 is written as
            // slice 2 of 3.
            string reportName = stride > 1
                ? string.Format(LazyStrings.GetString57(), remainder + 1, stride)
                : LazyStrings.GetString56();

            string outputFolder = Environment.GetEnvironmentVariable(LazyStrings.GetString58());
            if (string.IsNullOrWhiteSpace(outputFolder))
                outputFolder = folder;
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(outputFolder);

            string tag = Environment.GetEnvironmentVariable(LazyStrings.GetString59());
            // A tag replaces the whole report name, and it keeps a slice suffix only when stride
            // is above 1.
            if (!string.IsNullOrWhiteSpace(tag))
            {
                string sliceSuffix = stride > 1 ? string.Format(LazyStrings.GetString60(), remainder + 1, stride) : string.Empty;
                reportName = string.Concat(LazyStrings.GetString61(), tag, sliceSuffix, LazyStrings.GetString62());
            }

            string reportPath = Path.Combine(outputFolder, reportName);
            // Passing append false overwrites any report from an earlier run with the same name.
            using (StreamWriter writer = new StreamWriter(reportPath, false, Encoding.UTF8))
            {
                writer.WriteLine(string.Format(LazyStrings.GetString63(), folder, remainder + 1, stride, selected.Length, files.Length));
                writer.WriteLine();
                // The writer is flushed after the header and after each file, so entries already
                // finished stay on disk if a later file hangs the run.
                writer.Flush();

                int index = 0;
                foreach (string path in selected)
                {
                    index++;
                    Stopwatch stopwatch = Stopwatch.StartNew();
                    try
                    {
                        // Each drawing is read into its own database built with no default drawing
                        // and no document, not opened in the editor. The database is disposed once
                        // its entry is written. OpenForReadAndAllShare lets other processes keep
                        // the file open.
                        using (Database db = new Database(false, true))
                        {
                            db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, null);
                            // The full-report switch is read again for every file. It picks either
                            // the full drawing report or the shorter sheet index, by
                            // case-insensitive comparison.
                            bool fullReport = string.Equals(Environment.GetEnvironmentVariable(LazyStrings.GetString64()), LazyStrings.GetString65(), StringComparison.OrdinalIgnoreCase);
                            writer.WriteLine(fullReport ? DrawingReport.BuildDrawingReport(db, path) : DrawingReport.BuildSheetIndex(db, path));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // A failing drawing gets an error entry with its path and exception, and
                        // the loop carries on to the next file.
                        writer.WriteLine(LazyStrings.GetString66());
                        writer.WriteLine(string.Concat(LazyStrings.GetString67(), path));
                        writer.WriteLine(string.Concat(LazyStrings.GetString68(), ex.GetType().Name, LazyStrings.GetString44(), ex.Message));
                    }
                    // The stopwatch stops after the try, so failed files get an elapsed time as
                    // well.
                    stopwatch.Stop();
                    writer.WriteLine(string.Format(LazyStrings.GetString69(), stopwatch.ElapsedMilliseconds));
                    writer.WriteLine();
                    writer.Flush();

                    // Without a document the progress lines are skipped, but the report is still
                    // written.
                    if (doc == null)
                        continue;
                    doc.Editor.WriteMessage(string.Format(LazyStrings.GetString70(), index, selected.Length, Path.GetFileName(path), stopwatch.ElapsedMilliseconds));
                }
            }

            // The count reported here is the slice size, not the full file list.
            if (doc != null)
                doc.Editor.WriteMessage(string.Format(LazyStrings.GetString71(), selected.Length, reportPath));
        }

        /// <summary>
        /// Both parsers return the fallback for null, non-numeric or out-of-range text.
        /// ParsePositiveInt also rejects 0, so the stride used in the modulo is never zero.
        /// </summary>
        private static int ParsePositiveInt(string value, int fallback)
        {
            int result;
            return int.TryParse(value, out result) && result > 0 ? result : fallback;
        }

        private static int ParseNonNegativeInt(string value, int fallback)
        {
            int result;
            return int.TryParse(value, out result) && result >= 0 ? result : fallback;
        }

        /// <summary>
        /// Returns true as soon as TryValidateLicense succeeds.
        /// </summary>
        private static bool RequireFeature(string featureCode, string displayName)
        {
            Core.LicenseStatus status;
            if (LicenseService.TryValidateLicense(featureCode, out status))
                return true;

            // The message is chosen by status.IsValid, and status.Detail is added only when
            // IsValid is false. The message goes to the command line with one substring replaced,
            // and an alert is always shown before returning false.
            string message = status.IsValid
                ? string.Concat(LazyStrings.GetString74(), displayName, LazyStrings.GetString75())
                : string.Concat(LazyStrings.GetString72(), displayName, LazyStrings.GetString73(), status.Detail);
            Document doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc != null)
                doc.Editor.WriteMessage(string.Concat(LazyStrings.GetString76(), message.Replace(LazyStrings.GetString77(), LazyStrings.GetString78()), LazyStrings.GetString27()));
            AcApp.ShowAlertDialog(message);
            return false;
        }
    }
}
