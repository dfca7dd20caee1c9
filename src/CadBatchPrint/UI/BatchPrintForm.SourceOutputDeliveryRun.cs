/*
 * Runs one output pass for the sheets of a single workbench source. It checks free space and
 * settings, skips sheets already submitted, and can show the delivery plan. It renders multi-sheet
 * groups in shared sessions, then renders or submits each remaining sheet, and finally merges the
 * planned delivery PDFs on a pool thread. Sheet and source states change in place and are saved at
 * intervals, so a stopped or failed run leaves resumable state. The finally block resets progress
 * and busy state, records completed delivery files and, during a folder review, advances the
 * review or marks the file for retry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadBatchPrint.Core;
using CadBatchPrint.Core.Printing;
using CadBatchPrint.Core.Frames;
using CadBatchPrint.Core.Plotting;
using CadBatchPrint.Core.Placement;
using CadBatchPrint.Core.Layouts;
using CadBatchPrint.Core.Pdf;
using CadBatchPrint.Core.Tasks;
using CadBatchPrint.Core.Workbench;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Returns true only when every sheet succeeded and no stop was requested; each early
        /// return yields false. In automatic mode no dialog is shown: a failure is added to the
        /// source's warnings and logged.
        /// </summary>
        async System.Threading.Tasks.Task<bool> ShowAutomaticFolderOutputPlanAsync(WorkbenchSource currentSource, bool automatic)
        {
            // Only an interactive call on the source now under folder review may advance or retry
            // that review in the finally block.
            bool folderReviewCurrentSource = !automatic && _folderReviewActive && currentSource == _folderReviewSource;
            bool folderReviewSucceeded = false;
            var sheets = _workbenchSheets.Where(s => s.Source == currentSource).ToList();
            if (!automatic && !EnsureFeature(sheets.Select(s => s.Source).Distinct().Count() > 1 ? "cad.batch" : "cad.print", "任务出图")) return false;
            if (sheets.Count == 0) return false;
            var output = BuildBatchOutputOptions();
            string printer = SelectedPrinter(); PrintStyleChoice style = SelectedStyle();
            // Automatic runs override the user's choices: one combined PDF, font repair on, no
            // folder opened afterwards, and the preset automatic printer.
            if (automatic && output != null) { output.PdfSplit = PdfSplitMode.Combined; output.RepairFontsDuringPrint = true; output.OpenOutputFolderAfterPrint = false; printer = _automaticFolderPrinter; }
            List<WorkbenchDeliveryItem> plan = null; bool deliverySaved = false;
            bool createDeliveryPdf = false;
            try
            {
                // A deliverable PDF must fit on the active task volume.
                PdfOutputStorage.RequireFreeSpace(TaskDirectory, 16L * 1024L * 1024L);
                ValidateWorkbenchOutput(output, sheets, printer, style);
                bool needsPdf = sheets.Any(s => !WorkbenchIsPdf(EffectiveWorkbenchPrinter(s, printer)));
                createDeliveryPdf = needsPdf && !output.KeepIndividualPdfPages;
                // These states are set by the catch below when a device submission may already
                // have gone through, so the whole run is refused rather than risking a second
                // print of the same sheet.
                if (sheets.Any(s => s.State.Status == "不确定，需核对" || s.State.Status == "提交状态待核对")) throw new InvalidOperationException("有图纸的上次打印提交状态不明确。请先核对打印机队列和纸张，避免重复打印。");
                if (sheets.Any(s => s.State.Status == "已提交"))
                {
                    // Sheets already submitted are skipped, not resubmitted; if none remain the
                    // user is told how to schedule a reprint and false is returned.
                    sheets = sheets.Where(s => s.State.Status != "已提交").ToList();
                    if (sheets.Count == 0) { MessageBox.Show(this, "所选图纸已按当前设备和规格提交。需要再次打印时，请在图纸列表右键选择“安排所选重新打印”。", "没有待提交图纸", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
                }
                var pdfSheets = sheets.Where(s => WorkbenchIsPdf(EffectiveWorkbenchPrinter(s, printer))).ToList();
                plan = needsPdf ? BuildWorkbenchDeliveryPlan(pdfSheets, output) : new List<WorkbenchDeliveryItem>();
                // Cancelling returns from inside try, so the finally block still runs: it resets
                // busy state, saves the task and, in a folder review, marks this file for retry
                // and queues the next one.
                if (!automatic && !ShowWorkbenchDeliveryPlan(plan, sheets, needsPdf, printer)) return false;
                // Render only needed temporary PDF cells into the selected task's unique session folder.
                if (needsPdf && plan != null && plan.Count > 0)
                {
                    // A fresh GUID folder under sessions keeps each run's temporary cells apart;
                    // the field is reset to null in finally.
                    _workbenchRenderRoot = Path.Combine(TaskDirectory, "sessions", Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(_workbenchRenderRoot);
                    PdfOutputStorage.RequireFreeSpace(_workbenchRenderRoot, 64L * 1024L * 1024L);
                }
                SetWorkbenchBusy(true);
                _workbenchStopRequested = false;
                _outputTotal = sheets.Count;
                _outputCompleted = 0;
                _outputClock.Restart();
                ShowOutputStage("正在准备字体、样式和打印设备", true);
                _submittedResourceIdentities = CaptureSessionResources(sheets, output, printer, style);
                // Each run gets its own folder named by local time plus six hex characters of a
                // GUID, and the task snapshot is written there before anything is rendered or
                // submitted.
                string runDirectory = Path.Combine(TaskDirectory, "runs", DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                Directory.CreateDirectory(runDirectory);
                PrintTaskStore.Save(Path.Combine(runDirectory, "submitted.chprint.json"), CaptureWorkbenchTask());
                var renderedPdf = new Dictionary<string, string>();
                // Groups are keyed by source and effective device, skipping sources that failed to
                // open; only groups of two or more render in one session, and single sheets are
                // rendered one by one below.
                foreach (var group in sheets.Where(s => s.Source.State.Status != "打开错误").GroupBy(s => new { s.Source, Device = EffectiveWorkbenchPrinter(s, printer) }))
                {
                    if (_workbenchStopRequested) break;   // stop only before the next drawing's session starts
                    var immutable = group.ToList(); if (immutable.Count < 2) continue;
                    try
                    {
                        foreach (var e in await RenderWorkbenchSession(immutable, output, group.Key.Device, style)) renderedPdf.Add(e.Key, e.Value);
                    }
                    catch (Exception t)
                    {
                        // A session failure fails every sheet of its group, saves that state and
                        // rethrows to the outer catch, so later groups and the per-sheet loop are
                        // not reached.
                        foreach (var pending in immutable) { pending.State.Status = "失败"; pending.State.LastError = t.Message; }
                        SaveWorkbenchTaskQuietly(); throw;
                    }
                }
                // Submit and save cell-by-cell.
                int success = 0, failed = 0;
                foreach (var item in sheets)
                {
                    if (_workbenchStopRequested) break;
                    var started = Stopwatch.StartNew();
                    string effectivePrinter = EffectiveWorkbenchPrinter(item, printer);
                    bool directPdf = WorkbenchIsPdf(effectivePrinter);
                    try
                    {
                        _taskSummary.Text = (directPdf ? "正在生成 " : "正在提交 ") + (success + failed + 1) + "/" + sheets.Count + "：" + item.Source.State.DisplayName + " / " + item.Frame.DrawingNo;
                        ShowOutputStage("正在生成 " + item.Source.State.DisplayName + " / " + item.Frame.DrawingNo);
                        string pdf;
                        // Sheets already rendered by a group session reuse that file; the rest are
                        // rendered individually here.
                        if (!renderedPdf.TryGetValue(item.State.SheetId, out pdf))
                        {
                            pdf = await RenderWorkbenchPage(item, output, effectivePrinter, style, false);
                        }
                        if (directPdf) item.State.Status = "完成"; else PrinterSubmissionState.Complete(item.State);
                        item.State.LastError = "";
                        if (directPdf) item.State.OutputPath = pdf;
                        success++;
                    }
                    catch (Exception ex)
                    {
                        // A non-PDF sheet whose submission may have reached the device is marked
                        // for verification rather than failed, which blocks the next run at the
                        // check above until it is confirmed.
                        item.State.Status = !directPdf && PrinterSubmissionState.NeedsReview(item.State) ? "提交状态待核对" : "失败"; item.State.LastError = ex.Message; failed++;
                        Log("图纸出图失败 " + item.Frame.DrawingNo + "：" + ex.Message);
                    }
                    _outputCompleted = success + failed; ShowOutputStage("本张处理结束");
                    Log("出图耗时 " + item.Frame.DrawingNo + "：" + started.Elapsed.TotalSeconds.ToString("0.00") + " 秒");
                    // Direct PDF sheets headed for merging save only on every eighth sheet and on
                    // the last; all other sheets save after each item. With 20 deferred sheets,
                    // saves happen after 8, 16 and 20.
                    bool deferSave = directPdf && !output.KeepIndividualPdfPages;
                    if (!(deferSave && success + failed != sheets.Count) || (success + failed) % 8 == 0) SaveWorkbenchTaskQuietly(); if (!createDeliveryPdf && ((success + failed) % 4 == 0 || success + failed == sheets.Count)) RefreshWorkbenchSources();
                }
                // Delivery files are merged only after a clean, unstopped pass; otherwise the
                // pages that succeeded stay on disk and only a summary is logged.
                if (needsPdf && !_workbenchStopRequested && failed == 0)
                {
                    ShowOutputStage("正在合并并保存最终 PDF");
                    // The merge runs on the default thread-pool scheduler without a cancellation
                    // token, keeping the UI thread free while it works.
                    var regenerated = await System.Threading.Tasks.Task.Factory.StartNew(() => ExecutePlanWithLineage(plan, sheets, output), CancellationToken.None, System.Threading.Tasks.TaskCreationOptions.None, System.Threading.Tasks.TaskScheduler.Default);
                    _taskOutputFiles.AddRange(regenerated);
                    foreach (var source in _workbenchSources.Where(s => sheets.Any(x => x.Source == s) && (s.State.Status == "待确认" || s.State.Status == "已提交" || s.State.Status == "完成")))
                    {
                        source.State.Status = "完成";
                        // A source's output files are the plan entries sharing at least one sheet
                        // id with its sheets in this run; its primary path is the first of them,
                        // or empty.
                        source.State.OutputFiles = plan.Where(p => p.SheetIds.Intersect(sheets.Where(s => s.Source == source).Select(s => s.State.SheetId)).Any()).Select(p => p.Path).ToList();
                        source.State.OutputPath = source.State.OutputFiles.FirstOrDefault() ?? "";
                    }
                    // deliverySaved keeps the finally block from saving a second time.
                    SaveWorkbenchTaskQuietly(); deliverySaved = true;
                    string label = "出图完成：" + sheets.Count + " 张，" + regenerated.Count + " 个交付文件。\n" + string.Join("\n", regenerated);
                    Log(label); if (output.OpenOutputFolderAfterPrint && regenerated.Count > 0) OpenWorkbenchPath(Path.GetDirectoryName(regenerated[0]));
                }
                else
                {
                    if (needsPdf) Log("本次已生成 " + success.ToString() + " 张，失败 " + failed.ToString() + " 张。成套交付文件尚未生成；成功页已保留，重试会复用。 ");
                    else Log("本次已向设备提交 " + success.ToString() + " 张，需核对 " + failed.ToString() + " 张。请在打印机确认实际纸张。 ");
                }
                folderReviewSucceeded = failed == 0 && !_workbenchStopRequested;
                if (folderReviewSucceeded) _outputCompleted = _outputTotal + 1;
                ShowOutputStage(folderReviewSucceeded ? "文件输出完成" : "已停止或存在失败，请查看结果");
                if (folderReviewCurrentSource && folderReviewSucceeded) currentSource.State.Status = needsPdf ? "完成" : "已提交";
                if (!automatic) _tabs.SelectedIndex = 1;
            }
            catch (Exception ex) { if (automatic) { currentSource.State.Warnings.Add(ex.Message); Log("自动出图失败 " + currentSource.State.DisplayName + "：" + ex.Message); } else WorkbenchError("任务出图未完成", ex); }
            finally
            {
                // Plan entries marked Completed are recorded even after a failure or stop, so
                // partial deliveries stay listed on the task and on each source whose sheets they
                // hold; the Contains checks prevent duplicates.
                if (plan != null) foreach (var delivered in plan.Where(p => p.Completed)) { if (!_taskOutputFiles.Contains(delivered.Path)) _taskOutputFiles.Add(delivered.Path); foreach (var source in _workbenchSources.Where(s => sheets.Any(x => x.Source == s && delivered.SheetIds.Contains(x.State.SheetId)))) { if (!source.State.OutputFiles.Contains(delivered.Path)) source.State.OutputFiles.Add(delivered.Path); source.State.OutputPath = delivered.Path; } }
                _outputClock.Stop(); if (_outputProgress != null) { _outputProgress.Style = ProgressBarStyle.Continuous; _outputProgress.Minimum = 0; _outputProgress.Maximum = 100; _outputProgress.Value = 0; }
                _outputCompleted = 0; _outputTotal = 0;
                SetWorkbenchBusy(false);
                // When a delivery PDF was planned only the grid and summary are refreshed;
                // otherwise the whole workbench is refreshed and saved.
                if (createDeliveryPdf)
                {
                    RefreshSheetGrid(); UpdateWorkbenchSummary();
                    if (!deliverySaved) SaveWorkbenchTaskQuietly();
                }
                else
                {
                    RefreshWorkbench();
                    SaveWorkbenchTaskQuietly();
                }
                _submittedResourceIdentities = null;
                _workbenchRenderRoot = null;
                // Advance the folder review after a successful output; otherwise
                // mark the current file for retry.
                if (folderReviewCurrentSource && _folderReviewActive)
                {
                    if (folderReviewSucceeded)
                    {
                        _folderReviewIndex++;
                        _folderReviewSource = null;
                        RefreshSheetGrid();
                    }
                    else if (currentSource != null)
                    {
                        currentSource.State.Status = "待重试";
                    }
                    // BeginInvoke queues the next review file on the UI message loop instead of
                    // starting it while this call is still unwinding.
                    BeginInvoke(new Action(ReviewNextFolderFile));
                }
            }
            return folderReviewSucceeded;
        }

    }
}
