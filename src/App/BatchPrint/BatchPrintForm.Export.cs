/*
 * Exports selected sheets as separate drawing files, and renders single sheets to PDF for preview;
 * every click handler returns at once while isBusy is set. The drawing export first plans one
 * target name per sheet and reserves it, then writes each sheet through a staging folder inside
 * the chosen folder. It rewrites a manifest file before the loop and at each status change.
 * PrintItemAsync builds a cache key and a font-map fingerprint, and reuses an earlier PDF when
 * both the key and the file's SHA-256 still match. Otherwise it prints on the UI thread, runs the
 * deferred render step on a pool thread, then checks the result and records it on the sheet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using AcadPlotTools;
using Analysis;
using CadBatchPrint.Core;
using Resources;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Being an async void event handler, it catches its own errors: failures after the folder
        /// is chosen go to ShowError, and the inner finally clears the busy state, refreshes the
        /// views and saves.
        /// </summary>
        private async void OnExportDwgClick(object sender, EventArgs e)
        {
            if (this.isBusy || this.ValidateAccess(LazyStrings.GetString14(), LazyStrings.aBZ()) == false)
            {
                return;
            }

            // The selection is filtered through this.sheets, so the batch follows list order
            // rather than selection order; an empty batch returns before any dialog is shown.
            var visibleSelectedIds = new HashSet<SheetEntry>(this.GetSelectedSheets());
            var selectedForBatch = this.sheets.Where(visibleSelectedIds.Contains).ToList();
            if (selectedForBatch.Count == 0)
            {
                return;
            }

            var folderDialog = new FolderBrowserDialog
            {
                Description = LazyStrings.aBz()
            };

            try
            {
                var manifest = new ExportManifestWriter();
                manifest.Owner = this;

                if (folderDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                manifest.ExportItems = new List<WorkbenchDwgExportItem>();
                manifest.OutputFile = null;

                try
                {
                    // KnownPaths collects every path already claimed in this batch, compared
                    // case-insensitively, and IsMissingPath is the predicate ResolveUniqueFileName
                    // uses to test each name, so names planned earlier count even before any file
                    // exists.
                    var knownPaths = new KnownPathFilter();

                    this.CreateCheckBoxGroup(selectedForBatch);
                    knownPaths.KnownPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var sheet in selectedForBatch)
                    {
                        // The order is the 1-based position in the full sheet list, not in the
                        // selection: a selected third sheet gets 3 even when it is the only one
                        // selected.
                        var order = this.sheets.IndexOf(sheet) + 1;
                        var sourceName = Path.GetFileNameWithoutExtension(sheet.drawing.DisplayPath());
                        // The layout name is used only when Subtitle is null.
                        var customBaseName = FileNameBuilder.BuildFileName(LazyStrings.GetString353(), sourceName, order, sheet.layout.Status, sheet.layout.StatusText, sheet.layout.PaperSize, sheet.layout.Subtitle ?? sheet.layout.LayoutName);
                        var targetPath = PathHelper.ResolveUniqueFileName(Path.Combine(folderDialog.SelectedPath, customBaseName + LazyStrings.oa()), new Func<string, bool>(knownPaths.IsMissingPath));
                        // Every candidate path of the resolved target is reserved, so a later
                        // sheet that builds the same base name is given a different unique name.
                        foreach (var relativePath in PathHelper.CandidatePaths(targetPath))
                        {
                            knownPaths.KnownPaths.Add(relativePath);
                        }

                        manifest.ExportItems.Add(new WorkbenchDwgExportItem
                        {
                            SheetId = sheet.taskSheet.SheetId,
                            Order = order,
                            OriginalName = sourceName,
                            TargetPath = targetPath
                        });
                    }

                    // Returning here skips the busy state and the export, but the inner finally
                    // still runs SetBusyState(false), RefreshViews and SaveQuietly.
                    if (!this.ReplaceSheets(manifest.ExportItems))
                    {
                        return;
                    }

                    this.SetBusyState(true);
                    // IsLocked is cleared before the loop; the loop checks it before each sheet
                    // and stops once it is set, leaving the remaining items unprocessed.
                    this.IsLocked = false;
                    // The session folder name joins a timestamp with the first six characters of a
                    // new GUID, so two exports started in the same second still get separate
                    // folders.
                    var sessionRoot = Path.Combine(this.GetSessionFolder(), LazyStrings.abA(), LazyStrings.aba() + DateTime.Now.ToString(LazyStrings.abB()) + LazyStrings.LookupString945() + Guid.NewGuid().ToString().Substring(0, 6));
                    Directory.CreateDirectory(sessionRoot);
                    manifest.OutputFile = Path.Combine(sessionRoot, LazyStrings.abb());
                    // Each item is staged under its own SheetId subfolder of a GUID-named root, so
                    // two sheets whose target file names match cannot overwrite each other while
                    // staging.
                    var stagingRoot = Path.Combine(folderDialog.SelectedPath, LazyStrings.abC() + Guid.NewGuid().ToString());
                    foreach (var exportItem in manifest.ExportItems)
                    {
                        exportItem.StagedPath = Path.Combine(stagingRoot, exportItem.SheetId, Path.GetFileName(exportItem.TargetPath));
                    }

                    Action writeManifest = manifest.WriteExportManifest;

                    // Writing the manifest before any sheet is processed records the whole plan,
                    // even if the loop later stops early.
                    writeManifest();
                    // Index walks selectedForBatch and ExportItems together; they line up because
                    // the items were added in the same order as the selection.
                    for (var index = 0; index < selectedForBatch.Count; index++)
                    {
                        if (this.IsLocked)
                        {
                            break;
                        }

                        var item = manifest.ExportItems[index];
                        var sheet = selectedForBatch[index];
                        try
                        {
                            item.Status = LazyStrings.abc();
                            writeManifest();
                            this.statusLabel.Text = LazyStrings.abD() + (index + 1) + LazyStrings.LoadString677() + selectedForBatch.Count + LazyStrings.GetString108() + sheet.layout.Status;
                            // A database built with no default drawing and no document is filled
                            // only from the sheet's snapshot file, not from the open drawing.
                            using (var extractDb = new Database(false, true))
                            {
                                extractDb.ReadDwgFile(sheet.drawing.taskSource.SnapshotPath, FileOpenMode.OpenForReadAndAllShare, false, null);
                                // CloseInput(true) reads the whole file into memory and releases
                                // it, so the snapshot is not held open during the export.
                                extractDb.CloseInput(true);
                                // The working database is switched to the extracted one for
                                // ApplySheetSettings and the export. The finally below restores it
                                // even on failure, so the host is not left pointing at a database
                                // the using block disposes.
                                var oldWorkingDatabase = HostApplicationServices.WorkingDatabase;
                                try
                                {
                                    HostApplicationServices.WorkingDatabase = extractDb;
                                    var oneRequest = ApplySheetSettings(extractDb, sheet);
                                    BlockExporter.ExportToFile(extractDb, oneRequest, item.StagedPath);
                                    // After the move, the per-sheet staging folder is removed;
                                    // Directory.Delete without recursion fails on a non-empty
                                    // folder, and that error is ignored.
                                    PathHelper.MoveWithCompanion(item.StagedPath, item.TargetPath);
                                    try
                                    {
                                        Directory.Delete(Path.GetDirectoryName(item.StagedPath));
                                    }
                                    catch
                                    {
                                    }
                                }
                                finally
                                {
                                    HostApplicationServices.WorkingDatabase = oldWorkingDatabase;
                                }
                            }

                            item.Status = LazyStrings.LoadString439();
                            // A target path is logged into LogLines only once, even when exported
                            // again.
                            if (!this.LogLines.Contains(item.TargetPath))
                            {
                                this.LogLines.Add(item.TargetPath);
                            }

                            this.LogMessage(LazyStrings.abd() + item.TargetPath);
                        }
                        catch (Exception ex)
                        {
                            // A failed sheet is marked and its message kept; the loop then goes on
                            // with the next sheet instead of aborting the batch.
                            item.Status = LazyStrings.LookupString1144();
                            item.Error = ex.Message;
                            this.LogMessage(LazyStrings.abE() + item.OriginalName + LazyStrings.LoadString846() + sheet.layout.Status + LazyStrings.GetString108() + ex.Message);
                        }

                        writeManifest();
                        this.SaveQuietly();
                        // Awaiting a pool-thread task between sheets lets the message loop run, so
                        // the status label repaints and UI events are handled before the next
                        // sheet starts.
                        await Task.Factory.StartNew(new Action(CachedDelegates.Instance.ResetState), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
                    }

                    // The counts come from the CachedDelegates predicates; failedCount alone
                    // chooses the warning icon in the summary below.
                    var exportedCount = manifest.ExportItems.Count(CachedDelegates.Instance.IsExportPending);
                    var failedCount = manifest.ExportItems.Count(CachedDelegates.Instance.IsExportDone);
                    try
                    {
                        if (Directory.Exists(stagingRoot))
                        {
                            // The staging root is removed only if it is empty, since the delete is
                            // not recursive; errors are ignored.
                            Directory.Delete(stagingRoot);
                        }
                    }
                    catch
                    {
                    }
                    MessageBox.Show(this, LazyStrings.abe() + exportedCount + LazyStrings.abF() + failedCount + LazyStrings.abf() + manifest.ExportItems.Count(CachedDelegates.Instance.IsExportSkipped) + LazyStrings.abG() + folderDialog.SelectedPath + LazyStrings.abg() + manifest.OutputFile, LazyStrings.abH(), MessageBoxButtons.OK, failedCount > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    this.ShowError(LazyStrings.abh(), ex);
                }
                finally
                {
                    this.SetBusyState(false);
                    this.RefreshViews();
                    this.SaveQuietly();
                }
            }
            finally
            {
                // The dialog is disposed in the outer finally, so it is also released on the early
                // return when the user cancels.
                if (folderDialog != null) folderDialog.Dispose();
            }
        }

        /// <summary>
        /// Previews the single selected sheet. It passes rebuild = true to PrintItemAsync, so no
        /// status updates or SettingsMap check happen there, the result is saved immediately and
        /// the resulting file is opened.
        /// </summary>
        private async void OnPreviewSheetClick(object sender, EventArgs e)
        {
            if (this.isBusy || this.GetSelectedSheet() == null || this.ValidateAccess(LazyStrings.GetString14(), LazyStrings.abI()) == false)
            {
                return;
            }

            var sheet = this.GetSelectedSheet();
            try
            {
                var outputPath = this.ResolvePrinterName(sheet, null);
                // The resolved target must pass ContainsFilterText; otherwise an information box
                // is shown and nothing is printed.
                if (!ContainsFilterText(outputPath))
                {
                    MessageBox.Show(this, LazyStrings.abi(), LazyStrings.abJ(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var batchOptions = this.BuildBatchOptions();
                this.RunBatchPrint(batchOptions, new[] {sheet}, outputPath, this.GetSelectedPlotStyle());
                this.SetBusyState(true);
                var finalPath = await this.PrintItemAsync(sheet, batchOptions, outputPath, this.GetSelectedPlotStyle(), true);
                OpenFile(finalPath);
            }
            catch (Exception ex)
            {
                this.ShowError(LazyStrings.abj(), ex);
            }
            finally
            {
                this.SetBusyState(false);
                this.RefreshViews();
            }
        }

        /// <summary>
        /// Starts InitializeAsync only after both ValidateAccess checks pass; errors are reported
        /// through ShowError rather than thrown from the async void handler.
        /// </summary>
        private async void RunButtonClickAsync(object sender, EventArgs e)
        {
            if (this.isBusy || !this.ValidateAccess(LazyStrings.GetString17(), LazyStrings.LoadString769()) || !this.ValidateAccess(LazyStrings.GetString14(), LazyStrings.LoadString769()))
            {
                return;
            }

            try
            {
                await this.InitializeAsync();
            }
            catch (Exception ex)
            {
                this.ShowError(LazyStrings.abK(), ex);
            }
        }

        private async void ExportButtonClickAsync(object sender, EventArgs e)
        {
            if (this.isBusy)
            {
                return;
            }

            // The sender is used as the drawing to process when it is a DrawingEntry. With any
            // other sender, preview hidden and more than one entry, the click is handed to
            // RefreshButtonClickAsync.
            var entry = sender as DrawingEntry;
            if (entry == null && !this.IsPreviewVisible && this.entries.Count > 1)
            {
                this.RefreshButtonClickAsync(sender, e);
                return;
            }

            if (entry == null)
            {
                entry = this.GetActiveBatch();
            }

            // With no entry from the sender or the active batch, StartBatch(null) runs only when
            // the preview is hidden; otherwise nothing happens.
            if (entry == null)
            {
                if (!this.IsPreviewVisible)
                {
                    this.StartBatch(null);
                }

                return;
            }

            await this.ProcessDocumentAsync(entry, false);
        }

        /// <summary>
        /// Prints one sheet and returns the output path. rebuild becomes SkipSubmission, which
        /// turns off the status updates and the SettingsMap check and saves once the output is
        /// recorded.
        /// </summary>
        private async Task<string> PrintItemAsync(SheetEntry sheet, BatchOutputOptions options, string targetRoot, string layout, bool rebuild)
        {
            var context = new PrintJobContext();
            context.Owner = this;
            context.Task = sheet;
            context.SkipSubmission = rebuild;
            context.UseAlternateStatus = ContainsFilterText(targetRoot);
            // The options come from CloneViaJson; PDF splitting and opening the output folder are
            // then forced off for this single-sheet print.
            context.Options = CloneViaJson<BatchOutputOptions>(options);
            context.Options.PdfSplit = PdfSplitMode.None;
            context.Options.OpenOutputFolderAfterPrint = false;
            if (context.Task.drawing.taskSource.ReadCurrentDocument)
            {
                // RepairFontsDuringPrint is overridden only for sheets that read the current
                // document.
                context.Options.RepairFontsDuringPrint = this.IsTrackingChanges;
            }

            var sw = Stopwatch.StartNew();
            if (!context.SkipSubmission)
            {
                this.UpdateStatus(LazyStrings.abk() + context.Task.layout.Status, false);
            }

            // The font-map JSON is taken before printing and rebuilt afterwards; any difference
            // means the font mapping changed during the print.
            var expectedFingerprint = this.BuildFontMapJson(context.Task, context.Options, targetRoot, layout);
            ApplySheetData(context.Task.taskSheet, context.Task.layout);
            // The cache key covers the options, source, sheet, target root, resolved paper name,
            // fingerprint and this assembly's module version id, so a rebuilt assembly yields a
            // new key and prior output is not reused.
            context.StatusMessage = PlanKeys.ComputeCacheKey(context.Options, context.Task.drawing.taskSource, context.Task.taskSheet, targetRoot, context.Options.ResolveFor(context.Task.layout, layout, true).PaperName, expectedFingerprint, typeof(BatchPrintForm).Assembly.ManifestModule.ModuleVersionId.ToString());
            this.LogMessage(LazyStrings.abL() + context.Task.layout.Status + LazyStrings.GetString108() + sw.Elapsed.TotalSeconds.ToString(LazyStrings.LoadString868()) + LazyStrings.LookupString919());
            sw.Restart();

            // A fingerprint stored for this sheet that differs from the current one aborts before
            // printing.
            if (!context.SkipSubmission && this.SettingsMap != null && this.SettingsMap.ContainsKey(context.Task.taskSheet.SheetId) && this.SettingsMap[context.Task.taskSheet.SheetId] != expectedFingerprint)
            {
                throw new InvalidOperationException(LazyStrings.abl());
            }

            // Earlier output is reused only for snapshot sources when UseAlternateStatus is set,
            // the stored key equals the new one, the file exists and its SHA-256 matches the
            // stored hash; otherwise the sheet is printed again.
            if (!context.Task.drawing.taskSource.ReadCurrentDocument && context.UseAlternateStatus && context.Task.taskSheet.RenderFingerprint == context.StatusMessage && !string.IsNullOrWhiteSpace(context.Task.taskSheet.OutputPath) && File.Exists(context.Task.taskSheet.OutputPath))
            {
                var cachedFile = PrintSourceIdentity.Capture(context.Task.taskSheet.OutputPath);
                if (string.Equals(cachedFile.Sha256, context.Task.taskSheet.OutputSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return context.Task.taskSheet.OutputPath;
                }
            }

            string sheetFolder = Path.Combine(this.ResolveOutputFolder(), LazyStrings.LoadString842(), context.Task.taskSheet.SheetId);
            Directory.CreateDirectory(sheetFolder);
            context.OutputFolder = FileNameHelper.GetUniqueFileName(Path.Combine(sheetFolder, LazyStrings.abM()), null);

            var holder = new PrintJobHolder();
            holder.Job = context;
            // The session comes from the open drawing or from the snapshot file and is disposed by
            // the using block after printing.
            holder.Session = context.Task.drawing.taskSource.ReadCurrentDocument ? this.OpenDrawing(context.Task.drawing) : this.OpenDrawingFile(context.Task.drawing.taskSource.SnapshotPath);
            using (holder.Session)
            {
                var executor = new PrintJobExecutor();
                executor.Holder = holder;
                executor.ResultPath = null;
                executor.Printer = new DrawingBatchPrinter(new Action<string>(this.LogMessage), null, layout, targetRoot, context.Options);
                // The print runs on the UI thread; TakePendingResult may then hand back a render
                // function, which runs on a pool thread and supplies the result path.
                await this.RunOnUiThreadAsync(executor.ExecutePrintJob);
                this.LogMessage(LazyStrings.abm() + context.Task.layout.Status + LazyStrings.GetString108() + sw.Elapsed.TotalSeconds.ToString(LazyStrings.LoadString868()) + LazyStrings.LookupString919());
                sw.Restart();
                if (!context.SkipSubmission)
                {
                    this.UpdateStatus(LazyStrings.abN() + context.Task.layout.Status, false);
                }

                Func<string> renderTask = executor.Printer.TakePendingResult();

                if (renderTask != null)
                {
                    executor.ResultPath = await Task.Factory.StartNew(renderTask, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
                }

                // No render function, or one that returns a blank path, counts as a failed print.
                if (string.IsNullOrWhiteSpace(executor.ResultPath))
                {
                    throw new InvalidOperationException(LazyStrings.abn());
                }

                // A changed fingerprint is fatal unless font repair is active for this print, in
                // which case it is only logged.
                var repairFonts = context.Options.RepairFontsDuringPrint && this.IsTrackingChanges;
                if (!string.Equals(expectedFingerprint, this.BuildFontMapJson(context.Task, context.Options, targetRoot, layout), StringComparison.Ordinal) && !repairFonts)
                {
                    throw new InvalidOperationException(LazyStrings.abO());
                }

                if (repairFonts && !string.Equals(expectedFingerprint, this.BuildFontMapJson(context.Task, context.Options, targetRoot, layout), StringComparison.Ordinal))
                {
                    this.LogMessage(LazyStrings.abo() + context.Task.layout.Status + LazyStrings.LookupString993());
                }

                // Only outputs under UseAlternateStatus are checked: the file must exist, hold
                // exactly one page and, in MatchPaper mode, match the resolved paper size.
                if (context.UseAlternateStatus)
                {
                    if (!File.Exists(executor.ResultPath))
                        throw new FileNotFoundException(LazyStrings.abP(), executor.ResultPath);

                    using (var pdfDocCheck = PdfReader.Open(executor.ResultPath, PdfDocumentOpenMode.Import))
                    {
                        if (pdfDocCheck.PageCount != 1)
                            throw new InvalidDataException(LazyStrings.abp());

                        if (context.Options.PdfPageSize == PdfPageSizeMode.MatchPaper)
                        {
                            var roundtripOptions = context.Options.ResolveFor(context.Task.layout, layout, true);
                            // Millimetres become points at 72 per 25.4 mm; for example, a width of
                            // 420 gives 420 × 72 / 25.4 ≈ 1190.55 pt.
                            double expectedWidthPt = roundtripOptions.ScaledWidth * 72d / 25.4;
                            double expectedHeightPt = roundtripOptions.ScaledHeight * 72d / 25.4;
                            if (!PdfPageProcessor.IsPageSizeMatching(pdfDocCheck.Pages[0], expectedWidthPt, expectedHeightPt))
                                throw new InvalidDataException(LazyStrings.abQ());
                        }
                    }

                    var outputInfo = PrintSourceIdentity.Capture(executor.ResultPath);

                    // The path, hash and key are stored on the sheet so a later call with the same
                    // key can take the cache branch above.
                    context.Task.taskSheet.OutputPath = executor.ResultPath;
                    context.Task.taskSheet.OutputSha256 = outputInfo.Sha256;
                    context.Task.taskSheet.RenderFingerprint = context.StatusMessage;

                    if (context.SkipSubmission)
                    {
                        this.SaveQuietly();
                    }
                }

                this.LogMessage(LazyStrings.abq() + context.Task.layout.Status + LazyStrings.GetString108() + sw.Elapsed.TotalSeconds.ToString(LazyStrings.LoadString868()) + LazyStrings.LookupString919());
                return executor.ResultPath;
            }
        }
    }
}
