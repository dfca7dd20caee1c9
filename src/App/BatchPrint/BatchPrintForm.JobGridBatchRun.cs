/*
 * Runs the batch job over the drawing rows in JobGrid and handles the two license buttons. For
 * each row not already done, the run handler opens the drawing and optionally previews a
 * text-style fix. It then collects sheets through ExecuteBatch and either lets the user review
 * them in a modeless SheetReviewForm or prints them directly through DrawingBatchPrinter. Row
 * status cells, SaveCheckpoint and ReportProgress are updated at each step so the grid and the
 * checkpoint follow the loop. The isBusy field and the RunButton state are set for the whole run
 * and restored in the outer finally.
 */
using AcadPlotTools;
using Analysis;
using Autodesk.AutoCAD.ApplicationServices;
using CadBatchPrint.Core;
using Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrintJobResult = App.BatchPrint.ReviewDecision;
using LicenseService = AcadPlotTools.LicenseService;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// The handler is async void and awaits the review form and the plot completion, so the UI
        /// keeps pumping messages during a run; the isBusy check below is what stops a second click
        /// from starting an overlapping run.
        /// </summary>
        private async void OnRunBatchClick(object sender, EventArgs e)
        {
            if (!ValidateAccess(LazyStrings.GetString17(), LazyStrings.BatchPrintFeature()) || this.isBusy)
            {
                return;
            }

            if (this.JobGrid.Rows.Count == 0)
            {
                this.LogMessage(LazyStrings.NoFilesText());
                return;
            }

            // Review mode is on when the checkbox is absent or checked; turning it off needs an
            // explicit Yes, and the default button is No.
            bool flag = this.BatchReviewCheck == null || this.BatchReviewCheck.Checked;
            if (!flag && MessageBox.Show(LazyStrings.NoReviewConfirmText(), LazyStrings.NoReviewConfirmTitle(), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            BatchOutputOptions cmd = this.BuildBatchOptions();
            if (cmd == null)
            {
                return;
            }
            // Custom scope is checked only after BuildBatchOptions succeeds, and it always ends
            // the click with an information box rather than running.
            if (this.ScopeCustomRadio.Checked)
            {
                MessageBox.Show(LazyStrings.CustomScopeText(), LazyStrings.CustomScopeTitle(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // A row counts as selected only when its select cell holds a boxed true; null or
            // unchecked cells are excluded, and the count is used for progress totals and the
            // start message.
            var selectedCount = this.JobGrid.Rows.Cast<DataGridViewRow>().Count(r => r.Cells[LazyStrings.SelectColumnName()].Value is bool b && b);
            if (selectedCount == 0)
            {
                this.LogMessage(LazyStrings.NoSelectionText());
                return;
            }

            // Busy state and the disabled button are set before the try so that the outer finally
            // always restores them, even when a row throws past its own handler.
            this.isBusy = true;
            this.SaveCheckpoint();
            if (this.RunButton != null)
            {
                this.RunButton.Enabled = false;
                this.RunButton.Text = LazyStrings.RunningButtonText();
            }
            try
            {
                this.LogMessage(string.Format(LazyStrings.BatchStartFormat(), selectedCount, this.JobGrid.Rows.Count - selectedCount));
                // printed counts rows that produced output; total counts rows the loop has
                // started; serial counts rows finished by printing or skipping and drives the
                // progress position. Example: with a missing first file, total becomes 1 while
                // serial stays 0.
                var printed = 0;

                var total = 0;
                var serial = 0;

                string lastSuccessfulOut = null;
                this.ReportProgress(serial, selectedCount, 0, 0, string.Format(LazyStrings.BatchProgressFormat(), selectedCount));
                // The loop visits every row that IsRowDone reports as not done and does not read
                // the select cell.
                for (var i = 0; i < this.JobGrid.Rows.Count; i++)
                {
                    var row = this.JobGrid.Rows[i];
                    if (BatchPrintForm.IsRowDone(row))
                    {
                        continue;
                    }
                    total++;
                    var dwgPath = row.Cells[LazyStrings.GetString181()].Value?.ToString();
                    var specifiedName = row.Cells[LazyStrings.GetString185()].Value?.ToString();
                    // A blank or nonexistent path marks the row, saves the checkpoint and moves on
                    // without opening anything or advancing serial.
                    if (string.IsNullOrWhiteSpace(dwgPath) || !File.Exists(dwgPath))
                    {
                        row.Cells[LazyStrings.GetString183()].Value = LazyStrings.GetString424();
                        this.SaveCheckpoint();
                        this.ReportProgress(serial, selectedCount, 0, 0, string.Format(LazyStrings.MissingFileFormat(), total, selectedCount));
                        continue;
                    }
                    // Declared outside the try so the finally can close or report the drawing
                    // whatever path the row takes.
                    Autodesk.AutoCAD.ApplicationServices.Document document = null;
                    try
                    {
                        row.Cells[LazyStrings.GetString183()].Value = LazyStrings.OpeningStatusText();
                        this.SaveCheckpoint();
                        this.JobGrid.Refresh();
                        this.ReportProgress(serial, selectedCount, 0, 0, string.Format(LazyStrings.OpeningProgressFormat(), total, selectedCount, Path.GetFileName(dwgPath)));
                        // The third argument is AutoCAD's read-only flag, so the drawing is opened
                        // for writing.
                        document = Autodesk.AutoCAD.ApplicationServices.DocumentCollectionExtension.Open(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager, dwgPath, false);
                        var queryOptions = this.BuildPlotRequest();
                        DrawingSummary fontStats = null;
                        List<SheetInfo> items;
                        // The database is read and changed from the application context, so it is
                        // locked here; the lock is released before the review await and taken
                        // again for plotting.
                        using (document.LockDocument())
                        {
                            // Font normalization runs when its checkbox is absent or checked;
                            // otherwise fontStats stays null and BuildSummary receives null.
                            var normalizeFonts = this.PlotOption07 == null || this.PlotOption07.Checked;
                            if (normalizeFonts)
                            {
                                fontStats = TextStyleFixer.PreviewTextStyleFix(document.Database, cmd.PreferredShxFont, cmd.PreferredBigFont);
                                row.Cells[LazyStrings.GetString191()].Value = fontStats.CompleteCount;
                                row.Cells[LazyStrings.GetString193()].Value = fontStats.IncompleteCount;
                                if (fontStats.CompleteCount > 0) this.LogMessage(string.Format(LazyStrings.CompleteCountFormat(), Path.GetFileName(dwgPath), fontStats.CompleteCount));
                                if (fontStats.IncompleteCount > 0) this.LogMessage(string.Format(LazyStrings.IncompleteCountFormat(), Path.GetFileName(dwgPath), fontStats.IncompleteCount));
                                if (fontStats.WarningCount > 0) this.LogMessage(string.Format(LazyStrings.WarningCountFormat(), Path.GetFileName(dwgPath), fontStats.WarningCount));
                                if (fontStats.SkipCount > 0) this.LogMessage(string.Format(LazyStrings.SkipCountFormat(), Path.GetFileName(dwgPath), fontStats.SkipCount));
                            }
                            // Sheet collection reports per-sheet progress through the callback,
                            // casting the record's Length to int as the progress maximum.
                            items = this.ExecuteBatch(document.Database, queryOptions, Path.GetFileName(dwgPath), record => this.ReportProgress(serial, selectedCount, record.Index, (int)record.Length, string.Empty));
                            row.Cells[LazyStrings.GetString189()].Value = items.Count;
                        }

                        var fontIssues = this.BuildSummary(fontStats);
                        // With no sheets, the message lists at most four font issues; Yes skips
                        // this drawing and continues, No marks the row and breaks out of the whole
                        // batch.
                        if (items.Count == 0)
                        {
                            var reason = fontIssues.Count == 0
                                ? string.Empty
                                : LazyStrings.FontIssuePrefix() + string.Join(LazyStrings.FontIssueSeparator(), fontIssues.Take(4));
                            var answer = MessageBox.Show(LazyStrings.NoSheetsPrefix() + dwgPath + reason + LazyStrings.NoSheetsSuffix(),
                                LazyStrings.LookupString1113(), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                            if (answer == DialogResult.Yes)
                            {
                                row.Cells[LazyStrings.GetString183()].Value = LazyStrings.SkippedStatusText();
                                serial++;
                                this.ReportProgress(serial, selectedCount, 0, 0, string.Format(LazyStrings.SkippedProgressFormat(), serial, selectedCount));
                                continue;
                            }

                            row.Cells[LazyStrings.GetString183()].Value = LazyStrings.StoppedStatusText();
                            break;
                        }
                        List<SheetInfo> workItems;
                        // In review mode the form is shown modeless and its result task awaited:
                        // Skip advances serial and continues, any result other than Print ends the
                        // batch, and Print continues with the form's pending items.
                        if (flag)
                        {
                            row.Cells[LazyStrings.GetString183()].Value = string.Format(LazyStrings.ReviewStatusFormat(), items.Count);
                            this.JobGrid.Refresh();
                            this.ReportProgress(serial, selectedCount, 0, items.Count, string.Format(LazyStrings.ReviewProgressFormat(), total, selectedCount, items.Count));
                            using (var pdfForm = new SheetReviewForm(document, items, new Action<string>(this.LogMessage), this.GetSelectedPlotStyle(), this.GetSelectedPrinter(), true,
                                 cmd, fontIssues,
                                 new Action<bool>(this.SetOpenOutputFolderChecked)))
                            {
                                this.ShowModeless(pdfForm);
                                var pdfResult = await pdfForm.ResultTask();
                                if (pdfResult == PrintJobResult.Skip)
                                {
                                    row.Cells[LazyStrings.GetString183()].Value = LazyStrings.LoadString440();
                                    this.LogMessage(LazyStrings.ReviewSkippedPrefix() + Path.GetFileName(dwgPath) + LazyStrings.ReviewSkippedSuffix());
                                    serial++;
                                    this.ReportProgress(serial, selectedCount, 0, 0, string.Format(LazyStrings.SkippedProgressFormat(), serial, selectedCount));
                                    continue;
                                }
                                if (pdfResult != PrintJobResult.Print)
                                {
                                    row.Cells[LazyStrings.GetString183()].Value = LazyStrings.GetString423();
                                    this.LogMessage(LazyStrings.ReviewCancelledPrefix() + Path.GetFileName(dwgPath) + LazyStrings.ReviewCancelledSuffix());
                                    this.ReportProgress(serial, selectedCount, 0, 0, string.Format(LazyStrings.CancelledProgressFormat(), selectedCount - serial));
                                    break;
                                }
                                workItems = pdfForm.PendingItems();
                            }
                        }
                        else
                        {
                            this.LogMessage(string.Format(LazyStrings.DirectPrintFormat(), Path.GetFileName(dwgPath), items.Count));
                            this.ReportProgress(serial, selectedCount, 0, items.Count, string.Format(LazyStrings.DirectProgressFormat(), total, selectedCount, items.Count));
                            workItems = items;
                        }

                        row.Cells[LazyStrings.GetString183()].Value = LazyStrings.PrintingStatusText();
                        this.SaveCheckpoint();
                        this.JobGrid.Refresh();
                        // The output path is resolved from the drawing path and the row's
                        // specified name before printing begins.
                        var outDir = cmd.ResolvePdfPath(dwgPath, specifiedName);
                        // Marshals an action onto the form's UI thread with BeginInvoke when
                        // called from another thread, and runs it inline when already on the UI
                        // thread.
                        Action<Action> invoke = action =>
                        {
                            if (this.InvokeRequired)
                            {
                                this.BeginInvoke(action);
                            }
                            else
                            {
                                action();
                            }
                        };
                        void AddLog(string message)
                        {
                            invoke(() => this.LogMessage(message));
                        }
                        // Log and status callbacks from the printer go through invoke, so they are
                        // safe to raise off the UI thread.
                        DrawingBatchPrinter batch = new DrawingBatchPrinter(AddLog, null, this.GetSelectedPlotStyle(), this.GetSelectedPrinter(), cmd);
                        batch.StatusChanged = status => invoke(() => this.ReportProgress(serial, selectedCount, 0, 0, status));
                        batch.Progress = (doneCount, printedCount) =>
                        {
                            this.ReportProgress(serial, selectedCount, doneCount,
                                printedCount,
                                string.Empty);
                        };
                        string result;
                        // Plotting runs under a fresh document lock because the earlier lock was
                        // disposed before the review step.
                        using (document.LockDocument())
                        {
                            result = batch.PlotToPdf(document.Database, workItems, dwgPath, outDir, true);
                        }
                        // When the printer leaves a pending completion, it runs on the thread pool
                        // and is awaited; the await resumes on the UI thread, and its string
                        // replaces the plot result.
                        var completion = batch.TakePendingResult();
                        if (completion != null)
                        {
                            result = await Task.Factory.StartNew(
                                completion,
                                System.Threading.CancellationToken.None,
                                TaskCreationOptions.None,
                                TaskScheduler.Default);
                        }

                        // An empty result marks the row as having no output and continues without
                        // advancing serial or printed.
                        if (string.IsNullOrEmpty(result))
                        {
                            row.Cells[LazyStrings.GetString183()].Value = LazyStrings.NoOutputStatusText();
                            row.Cells[LazyStrings.GetString187()].Value = LazyStrings.GetString42();
                            this.ExecuteBatchPrint(cmd, lastSuccessfulOut, true);
                            continue;
                        }
                        row.Cells[LazyStrings.GetString183()].Value = LazyStrings.LoadString439();
                        row.Cells[LazyStrings.GetString187()].Value = result;
                        // lastSuccessfulOut keeps the first non-empty result that does not start
                        // with the GetString425 prefix; later results never replace it.
                        if (!result.StartsWith(LazyStrings.GetString425(), StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(lastSuccessfulOut))
                        {
                            lastSuccessfulOut = result;
                        }
                        printed++;
                        serial++;
                        this.ReportProgress(serial, selectedCount, 0, 0, string.Format(LazyStrings.PrintedProgressFormat(), serial, selectedCount));
                        // ExecuteBatchPrint is called with true after each row that prints, yields
                        // no output or fails, and once with false after the loop.
                        this.ExecuteBatchPrint(cmd, lastSuccessfulOut, true);
                    }
                    catch (Exception ex)
                    {
                        row.Cells[LazyStrings.GetString183()].Value = LazyStrings.GetString249() + ex.Message;
                        this.LogMessage(LazyStrings.FileErrorPrefix() + Path.GetFileName(dwgPath) + LazyStrings.FileErrorSeparator() + ex.Message);
                        this.ReportProgress(serial, selectedCount, 0, 0, Path.GetFileName(dwgPath) + LazyStrings.FileErrorSuffix());
                        this.ExecuteBatchPrint(cmd, lastSuccessfulOut, true);
                    }
                    finally
                    {
                        // The drawing is closed without saving when the close option is absent or
                        // checked; a close failure is logged and does not stop the batch.
                        if (document != null && (this.CloseBatchDocumentsCheck == null || this.CloseBatchDocumentsCheck.Checked))
                        {
                            try { document.CloseAndDiscard(); }
                            catch (Exception ex) { this.LogMessage(LazyStrings.CloseFailedPrefix() + ex.Message); }
                        }
                        else if (document != null)
                        {
                            this.LogMessage(LazyStrings.KeptOpenPrefix() + Path.GetFileName(document.Name) + LazyStrings.KeptOpenSuffix());
                        }
                        // Each row, whatever its outcome, ends with a grid refresh and a
                        // checkpoint.
                        this.JobGrid.Refresh();
                        this.SaveCheckpoint();
                    }
                }

                // Failures are counted over every row in the grid by status text containing either
                // marker, so rows marked by earlier runs are included.
                var failed = this.JobGrid.Rows.Cast<DataGridViewRow>().Count(r => r.Cells[LazyStrings.GetString183()].Value is string s && (s.Contains(LazyStrings.FailedMarker()) || s.Contains(LazyStrings.ErrorMarker())));
                this.LogMessage(string.Format(LazyStrings.BatchSummaryFormat(), printed, failed));
                if (failed == 0) this.ReportProgress(selectedCount, selectedCount, 0, 0, LazyStrings.NothingPrintedText());
                // The output folder is opened only when something printed, nothing failed, the
                // option is set and an output path was recorded; the configured directory is
                // preferred when it exists and the source directory is not in use.
                if (printed > 0 && failed == 0 && cmd.OpenOutputFolderAfterPrint && !string.IsNullOrWhiteSpace(lastSuccessfulOut))
                {
                    var folder = !cmd.UseSourceDirectory && Directory.Exists(cmd.OutputDirectory) ? cmd.OutputDirectory : lastSuccessfulOut;
                    ExplorerLauncher.OpenInExplorer(folder, new Action<string>(this.LogMessage));
                }
                this.ExecuteBatchPrint(cmd, lastSuccessfulOut, false);
            }
            finally
            {
                // The checkpoint is saved once more and the run button restored even when the loop
                // exits by break or an exception.
                this.SaveCheckpoint();
                this.isBusy = false;
                if (this.RunButton != null)
                {
                    this.RunButton.Enabled = true;
                    this.RunButton.Text = LazyStrings.RunButtonText();
                }
            }
        }

        /// <summary>
        /// Controls stay disabled for the whole await and are re-enabled in finally, even if the
        /// refresh throws.
        /// </summary>
        private async void OnRefreshLicenseClick(object sender, EventArgs e)
        {
            this.SetControlsEnabled(false);
            try
            {
                var result = await LicenseService.RefreshLicenseAsync();
                this.RefreshStatus(result);
                // Success needs both a valid result and a server status matching the expected
                // state, ignoring case; the icon depends on IsValid alone.
                var ok = result.IsValid && string.Equals(result.ServerStatus, LazyStrings.ExpectedLicenseState(), StringComparison.OrdinalIgnoreCase);
                MessageBox.Show(ok ? LazyStrings.LicenseRefreshedText() : result.Detail, LazyStrings.LicenseRefreshTitle(),
                    MessageBoxButtons.OK, result.IsValid ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            finally
            {
                this.SetControlsEnabled(true);
            }
        }

        /// <summary>
        /// The local license is loaded first; when it cannot be unbound, the message depends on
        /// IsValid and no server call is made.
        /// </summary>
        private async void OnValidateLicenseClick(object sender, EventArgs e)
        {
            var state = LicenseService.LoadLicense();
            if (!state.CanUnbind)
            {
                MessageBox.Show(state.IsValid ? LazyStrings.LicenseLockedText() : LazyStrings.LicenseMissingText(), LazyStrings.GetString278());
                return;
            }
            // Validation runs only after an explicit Yes, and controls are disabled only after
            // that confirmation.
            if (MessageBox.Show(LazyStrings.LicenseValidateConfirmText(), LazyStrings.GetString278(), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
            {
                return;
            }
            this.SetControlsEnabled(false);
            try
            {
                var result = await LicenseService.ValidateLicenseAsync();
                this.RefreshStatus(result);
                MessageBox.Show(result.Detail, LazyStrings.GetString278());
            }
            finally
            {
                this.SetControlsEnabled(true);
            }
        }
    }
}
