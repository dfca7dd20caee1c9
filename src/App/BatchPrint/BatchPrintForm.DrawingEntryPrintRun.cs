/*
 * Runs one print pass for a drawing entry: it picks the entry's sheets and checks them, may ask
 * for confirmation, prints sheets that share a source key as groups and the rest one by one, then
 * for PDF runs with no failures collects the printed files on the thread pool and records them on
 * the entries. Background runs force fixed output options, write into ActivePath and turn
 * exceptions into entry warnings instead of dialogs. SettingsMap, SearchText, PageIndex and
 * TotalPages hold values only for the run and are reset in finally. IsLocked is cleared at the
 * start and checked before each group and sheet, so a stop ends the loops.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using AcadPlotTools;
using Resources;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Returns true only when no sheet failed and no stop was requested; every early return
        /// yields false.
        /// </summary>
        private async Task<bool> ProcessDocumentAsync(DrawingEntry entry, bool background)
        {
            var filter = new SelectedTaskFilter { SelectedSource = entry, Owner = this };
            // Decided before any work: true only for a foreground run whose entry is, by
            // reference, the layout shown in the preview; the finally block uses it to advance the
            // preview queue.
            bool isCurrentPreview = !background && IsPreviewVisible && ReferenceEquals(filter.SelectedSource, CurrentLayout);
            bool allSucceeded = false;
            filter.AllTasks = sheets.Where(filter.IsSelectedTask).ToList();
            // Foreground only: access is checked with one of two messages, chosen by whether the
            // selected tasks span more than one distinct drawing; a refusal returns false before
            // the try, so no cleanup runs.
            if (!background && !ValidateAccess(filter.AllTasks.Select(CachedDelegates.Instance.DrawingOf2).Distinct().Count() > 1 ? LazyStrings.GetString17() : LazyStrings.GetString14(), LazyStrings.aCL()))
                return false;
            // An empty selection also returns before the try block, leaving busy state, counters
            // and the grid untouched.
            if (filter.AllTasks.Count == 0) return false;

            var options = BuildBatchOptions();
            filter.OutputOptions = options;
            filter.OutputFolder = GetSelectedPrinter();
            filter.FileSuffix = GetSelectedPlotStyle();
            // Background runs change the options object itself and send output to ActivePath; when
            // options is null, the value from GetSelectedPrinter stays.
            if (background && options != null)
            {
                options.PdfSplit = CadBatchPrint.Core.PdfSplitMode.A;
                options.RepairFontsDuringPrint = true;
                options.OpenOutputFolderAfterPrint = false;
                filter.OutputFolder = ActivePath;
            }

            // Kept null until the output items are built, so a failure before that point makes the
            // finally block skip registering output files.
            filter.Items = null;
            // Both flags steer the finally block: refreshDeferred picks the lighter refresh path,
            // and outputsUpdated avoids a second save after the merge step has already saved.
            bool refreshDeferred = false;
            bool outputsUpdated = false;
            try
            {
                var collector = new PrintedFileCollector { Context = filter };

                FileSafety.EnsureDiskSpace(GetSessionFolder(), 16777216L);

                RunBatchPrint(filter.OutputOptions, filter.AllTasks, filter.OutputFolder, filter.FileSuffix);

                var hasPdfOutput = filter.AllTasks.Any(filter.OutputExists);
                // With PDF output and pages not kept individually, per-sheet grid refreshes are
                // skipped and saves are thinned out until the run ends.
                refreshDeferred = hasPdfOutput && !filter.OutputOptions.KeepIndividualPdfPages;

                // A task that still needs PDF output aborts the run through the outer catch, which
                // shows an error or, in background, adds a warning.
                if (filter.AllTasks.Any(filter.NeedsPdfOutput))
                    throw new System.InvalidOperationException(LazyStrings.aCl());

                if (filter.AllTasks.Any(filter.OutputMissing))
                {
                    // Tasks are narrowed to those ShouldSkipOutput accepts; if none remain the
                    // user is told and false is returned, and the finally block still resets
                    // state.
                    filter.AllTasks = filter.AllTasks.Where(filter.ShouldSkipOutput).ToList();
                    if (filter.AllTasks.Count == 0)
                    {
                        MessageBox.Show(this,
                            LazyStrings.aCM(),
                            LazyStrings.aCm(),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Asterisk);
                        return false;
                    }
                }

                // Only tasks with an output file feed the collector; Items is an empty list, not
                // null, when there is no PDF output, so the finally loop runs but finds nothing.
                collector.Tasks = filter.AllTasks.Where(filter.HasOutputFile).ToList();
                filter.Items = hasPdfOutput ? BuildOutputItems(collector.Tasks, filter.OutputOptions) : new List<OutputFile>();

                // Declining the confirmation returns false after Items is set, so the finally
                // block still records the items whose document is active.
                if (!background && !ShowConfirmDialog(filter.Items, filter.AllTasks, hasPdfOutput, filter.OutputFolder))
                    return false;

                // A fresh staging folder named by a GUID is created under the session folder only
                // when PDF items exist; SearchText holds its path until finally clears it.
                if (hasPdfOutput && filter.Items != null && filter.Items.Count > 0)
                {
                    SearchText = System.IO.Path.Combine(GetSessionFolder(), LazyStrings.abS(),
                        System.Guid.NewGuid().ToString());
                    System.IO.Directory.CreateDirectory(SearchText);
                    FileSafety.EnsureDiskSpace(SearchText, 67108864L);
                }

                SetBusyState(true);
                // Clearing IsLocked here drops any earlier stop request; setting it during the
                // loops ends them at the next group or sheet.
                IsLocked = false;
                TotalPages = filter.AllTasks.Count;
                PageIndex = 0;
                ElapsedTimer.Restart();
                UpdateStatus(LazyStrings.aCN(), true);

                SettingsMap = BuildOutputMap(filter.AllTasks, filter.OutputOptions, filter.OutputFolder, filter.FileSuffix);

                // The folder name joins a timestamp, a separator and six GUID characters, so runs
                // started within the same timestamp still get separate folders.
                var taskFolder = System.IO.Path.Combine(GetSessionFolder(), LazyStrings.abA(),
                    $"{System.DateTime.Now.ToString(LazyStrings.abB())}{LazyStrings.LookupString945()}{System.Guid.NewGuid().ToString().Substring(0, 6)}");
                System.IO.Directory.CreateDirectory(taskFolder);
                PrintTaskFiles.WriteTaskFile(System.IO.Path.Combine(taskFolder, LazyStrings.aCn()), BuildDocument());

                // Maps a sheet id to the output path produced by a group print; the per-sheet loop
                // reuses these paths instead of printing again.
                var printedPaths = new Dictionary<string, string>();

                // Only readable documents are grouped, by a key whose Device serves as the printer
                // for the whole group.
                foreach (var group in filter.AllTasks
                    .Where(filter.IsReadableDocument)
                    .GroupBy(filter.CreateSourcePair))
                {
                    if (IsLocked)
                        break;

                    var groupSheets = group.ToList();
                    // Single-sheet groups are left for the per-sheet loop below.
                    if (groupSheets.Count < 2)
                        continue;

                    try
                    {
                        var groupMap = await BuildOutputMapAsync(groupSheets, filter.OutputOptions, group.Key.Device, filter.FileSuffix);

                        // Add throws on a sheet id that is already present, and the catch below
                        // handles that like any other group failure.
                        foreach (var item in groupMap)
                            printedPaths.Add(item.Key, item.Value);
                    }
                    catch (System.Exception ex)
                    {
                        // A group failure marks each sheet in the group failed, saves, and
                        // rethrows, so the per-sheet loop never runs and the outer catch reports
                        // the error.
                        foreach (var groupSheet in groupSheets)
                        {
                            groupSheet.taskSheet.Status = LazyStrings.LookupString1144();
                            groupSheet.taskSheet.LastError = ex.Message;
                        }

                        SaveQuietly();
                        throw;
                    }
                }

                // completed plus failed counts the sheets handled so far; adding one gives the
                // 1-based position shown in the status, e.g. 3 of 10 after two sheets.
                int completed = 0;
                int failed = 0;
                foreach (var sheet in filter.AllTasks)
                {
                    if (IsLocked)
                        break;

                    var sheetTimer = Stopwatch.StartNew();
                    var printer = ResolvePrinterName(sheet, filter.OutputFolder);
                    // isPdf, taken from the resolved printer name, decides how success and failure
                    // are recorded for this sheet.
                    var isPdf = ContainsFilterText(printer);

                    try
                    {
                        statusLabel.Text =
                            $"{(isPdf ? LazyStrings.aCo() : LazyStrings.aCO())}{completed + failed + 1}{LazyStrings.LoadString677()}{filter.AllTasks.Count}{LazyStrings.GetString108()}{sheet.drawing.taskSource.DisplayName}{LazyStrings.LoadString846()}{sheet.layout.Status}";
                        UpdateStatus(LazyStrings.aCo() + sheet.drawing.taskSource.DisplayName + LazyStrings.LoadString846() + sheet.layout.Status, false);

                        string outputPath;
                        // Sheets already printed in a group take their path from printedPaths and
                        // are not printed again.
                        if (!printedPaths.TryGetValue(sheet.taskSheet.SheetId, out outputPath))
                        {
                            outputPath = await PrintItemAsync(sheet, filter.OutputOptions, printer, filter.FileSuffix, false);
                        }

                        // PDF sheets get a finished status and an output path; other sheets are
                        // marked submitted and keep their output path. LastError is reset in both
                        // cases.
                        if (isPdf) sheet.taskSheet.Status = LazyStrings.LoadString439(); else SheetSubmission.MarkSubmitted(sheet.taskSheet);
                        sheet.taskSheet.LastError = LazyStrings.GetString42();
                        if (isPdf) sheet.taskSheet.OutputPath = outputPath;
                        completed++;
                    }
                    catch (System.Exception ex)
                    {
                        // PDF sheets, and sheets not already awaiting or submitted, get one
                        // failure status; non-PDF sheets that are already awaiting or submitted
                        // get the other.
                        sheet.taskSheet.Status = isPdf || !SheetSubmission.IsAwaitingOrSubmitted(sheet.taskSheet)
                            ? LazyStrings.LookupString1144()
                            : LazyStrings.LookupString1145();
                        sheet.taskSheet.LastError = ex.Message;
                        failed++;
                        LogMessage(LazyStrings.aCP() + sheet.layout.Status + LazyStrings.GetString108() + ex.Message);
                    }

                    // PageIndex advances whether the sheet succeeded or failed, so progress
                    // reaches TotalPages after the last sheet.
                    PageIndex = completed + failed;
                    UpdateStatus(LazyStrings.aCp(), false);
                    LogMessage(LazyStrings.aCQ() + sheet.layout.Status + LazyStrings.GetString108() + sheetTimer.Elapsed.TotalSeconds.ToString(LazyStrings.LoadString868()) + LazyStrings.LookupString919());
                    var deferSave = isPdf && !filter.OutputOptions.KeepIndividualPdfPages;

                    // Sheets that defer saving save only on every eighth sheet and on the last:
                    // with 20 such sheets, saves happen after 8, 16 and 20. Other sheets save
                    // after each one.
                    if (!deferSave || completed + failed == filter.AllTasks.Count || (completed + failed) % 8 == 0)
                        SaveQuietly();

                    // Unless refresh is deferred, the grid refreshes every fourth sheet and after
                    // the last; for 10 sheets that is after 4, 8 and 10.
                    if (!refreshDeferred && ((completed + failed) % 4 == 0 || completed + failed == filter.AllTasks.Count))
                        RefreshBatchGrid();
                }

                // File collection runs only for PDF output with no failures and no stop request; a
                // partial run just logs its counts.
                if (hasPdfOutput && !IsLocked && failed == 0)
                {
                    UpdateStatus(LazyStrings.aCq(), false);
                    // CollectPrintedFiles runs on the default thread-pool scheduler so the form
                    // stays responsive; the await resumes on the UI thread, where the entries are
                    // updated.
                    var mergedFiles = await System.Threading.Tasks.Task.Factory.StartNew<List<string>>(
                        collector.CollectPrintedFiles,
                        System.Threading.CancellationToken.None,
                        System.Threading.Tasks.TaskCreationOptions.None,
                        System.Threading.Tasks.TaskScheduler.Default);

                    LogLines.AddRange(mergedFiles);
                    // Each entry with a task in the collector gets a finished status, OutputFiles
                    // set to the names of the matching items, and OutputPath set to the first of
                    // them or the fallback string.
                    foreach (var source in entries.Where(collector.HasTaskForSource))
                    {
                        var matcher = new SheetTaskMatcher { Context = collector, Entry = source };
                        matcher.Entry.taskSource.Status = LazyStrings.LoadString439();
                        matcher.Entry.taskSource.OutputFiles = matcher
                            .Context.Context.Items
                            .Where(matcher.HasSheetMatch)
                            .Select(CachedDelegates.Instance.DocumentName)
                            .ToList();
                        matcher.Entry.taskSource.OutputPath = matcher.Entry.taskSource.OutputFiles.FirstOrDefault() ?? LazyStrings.GetString42();
                    }
                    SaveQuietly();

                    // Tells the finally block that this step has already saved.
                    outputsUpdated = true;
                    LogMessage(LazyStrings.aCR() + filter.AllTasks.Count +
                          LazyStrings.aCr() + mergedFiles.Count + LazyStrings.aCS() +
                          string.Join(LazyStrings.GetString27(), mergedFiles));

                    // Only the folder of the first collected file is opened.
                    if (filter.OutputOptions.OpenOutputFolderAfterPrint && mergedFiles.Count > 0)
                        OpenFile(System.IO.Path.GetDirectoryName(mergedFiles[0]));
                }
                else if (hasPdfOutput)
                    LogMessage(LazyStrings.aCs() + completed + LazyStrings.aCT() + failed + LazyStrings.aCt());
                else
                    LogMessage(LazyStrings.aCU() + completed + LazyStrings.aCu() + failed + LazyStrings.aCV());

                // Setting PageIndex past TotalPages marks the run complete for the progress
                // display.
                allSucceeded = failed == 0 && !IsLocked;
                if (allSucceeded) PageIndex = TotalPages + 1;
                UpdateStatus(allSucceeded ? LazyStrings.aCW() : LazyStrings.aCv(), false);

                // For a previewed entry that fully succeeded, its status reflects whether PDF
                // output was produced.
                if (isCurrentPreview & allSucceeded)
                    filter.SelectedSource.taskSource.Status = hasPdfOutput ? LazyStrings.LoadString439() : LazyStrings.LookupString1143();
                if (!background) tabs.SelectedIndex = 1;
            }
            catch (System.Exception ex)
            {
                // Exceptions from the try block are not rethrown: background runs record the
                // message as a warning on the entry and in the log, and foreground runs show an
                // error dialog.
                if (background)
                {
                    filter.SelectedSource.taskSource.Warnings.Add(ex.Message);
                    LogMessage(LazyStrings.aCw() + filter.SelectedSource.taskSource.DisplayName + LazyStrings.GetString108() + ex.Message);
                }
                else
                    ShowError(LazyStrings.aCX(), ex);
            }
            finally
            {
                // For each item whose document is active, its path is added once to LogLines and
                // once to OutputFiles of each matching entry; OutputPath takes the last such item.
                if (filter.Items != null)
                {
                    foreach (var outputItem in filter.Items.Where(CachedDelegates.Instance.DocumentIsActive))
                    {
                        var matcher = new ExportItemSourceMatcher { Context = filter, Item = outputItem };
                        if (!LogLines.Contains(matcher.Item.FilePath))
                            LogLines.Add(matcher.Item.FilePath);

                        foreach (var source in entries.Where(matcher.HasMatchingTask))
                        {
                            if (!source.taskSource.OutputFiles.Contains(matcher.Item.FilePath))
                                source.taskSource.OutputFiles.Add(matcher.Item.FilePath);
                            source.taskSource.OutputPath = matcher.Item.FilePath;
                        }
                    }
                }

                ElapsedTimer.Stop();
                // The progress bar is reset to an empty continuous 0 to 100 bar so the next run
                // starts from zero.
                if (TaskProgress != null)
                {
                    TaskProgress.Style = ProgressBarStyle.Continuous;
                    TaskProgress.Minimum = 0;
                    TaskProgress.Maximum = 100;
                    TaskProgress.Value = 0;
                }

                PageIndex = 0;
                TotalPages = 0;
                SetBusyState(false);

                // Deferred runs refresh only the sheet grid and summary, and save unless the merge
                // step already saved; other runs refresh all views and save.
                if (refreshDeferred)
                {
                    RefreshSheetGrid();
                    RefreshSummary();
                    if (!outputsUpdated)
                        SaveQuietly();
                }
                else
                {
                    RefreshViews();
                    SaveQuietly();
                }

                SettingsMap = null;
                SearchText = null;

                // While the previewed entry is still shown, success moves to the next preset and
                // clears CurrentLayout, and failure sets a status on the entry. BeginInvoke then
                // queues ProcessNextEntry so it runs after this call returns rather than nested
                // inside finally.
                if (isCurrentPreview && IsPreviewVisible)
                {
                    if (allSucceeded)
                    {
                        SelectedPresetIndex = SelectedPresetIndex + 1;
                        CurrentLayout = null;
                        RefreshSheetGrid();
                    }
                    else if (filter.SelectedSource != null)
                        filter.SelectedSource.taskSource.Status = LazyStrings.aCx();

                    BeginInvoke(new System.Action(ProcessNextEntry));
                }
            }

            return allSucceeded;
        }

        /// <summary>
        /// Static delegate slots; each field holds null until something assigns it.
        /// </summary>
        private static class PrintDelegateCache
        {
            public static System.Func<Autodesk.AutoCAD.DatabaseServices.Database, int> DatabaseSheetCounter;
            public static System.Func<Autodesk.AutoCAD.DatabaseServices.Database, int> DatabaseLayoutCounter;
            public static System.Func<Autodesk.AutoCAD.DatabaseServices.Database, int> DatabaseModelCounter;
            public static System.Func<Autodesk.AutoCAD.DatabaseServices.Database, int> DatabaseSpaceCounter;
            public static System.Func<Autodesk.AutoCAD.DatabaseServices.Database, int> DatabaseViewCounter;
            public static System.Func<string, string> NormalizeTextCache;
            public static System.Func<string, bool> NonEmptyPredicate;
            public static System.Func<object, string> ToStringSelector;
            public static System.Func<SheetEntry, bool> SheetFilterPredicate;
        }
    }
}
