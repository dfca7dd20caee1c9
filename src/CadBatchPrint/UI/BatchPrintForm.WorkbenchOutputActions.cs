/*
 * Turns the workbench's selected frames into output: standalone DWG files, a real PDF preview of
 * the current sheet, or a one-page PDF per sheet. DWG export builds a numbered plan with reserved
 * target names and shows it for confirmation. It then writes each frame into a staging folder
 * inside the chosen directory and publishes it, rewriting a JSON manifest as each item changes
 * status. Page rendering copies the task's output options and fingerprints settings and resources.
 * It reuses a cached PDF when the fingerprint and file hash still match, otherwise plots, checks
 * the result and records path, hash and fingerprint on the sheet state. The handlers share the
 * _batchRunning guard, _workbenchStopRequested, _taskOutputFiles and _submittedResourceIdentities.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using CadBatchPrint.Core;
using CadBatchPrint.Core.Frames;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm
    {
        private async void OnExportWorkbenchDwg(object sender, EventArgs e)
        {
            // Does nothing while a batch is running or when EnsureFeature refuses the feature.
            if (_batchRunning || !EnsureFeature("cad.print", "导出所选图框为DWG")) return;
            var selected = new HashSet<WorkbenchSheet>(SelectedWorkbenchSheets());
            // Filtering _workbenchSheets through the selection set keeps list order rather than
            // click order, so selecting rows 5 then 2 exports row 2 first.
            var sheets = _workbenchSheets.Where(selected.Contains).ToList();
            if (sheets.Count == 0) return;
            using (var folderDialog = new FolderBrowserDialog
            {
                Description = "将列表中选中的图框按任务顺序导出为独立 DWG",
            })
            {
                if (folderDialog.ShowDialog(this) != DialogResult.OK) return;
                List<WorkbenchDwgExportItem> plan = new List<WorkbenchDwgExportItem>();
                string manifestPath = null;
                try
                {
                    ValidateWorkbenchEditingSources(sheets);
                    // Holds every path already claimed by earlier plan entries, compared
                    // case-insensitively, because none of them exist on disk yet and File.Exists
                    // alone would let two sheets with the same stem collide.
                    var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (WorkbenchSheet item in sheets)
                    {
                        // One-based list position, so the third sheet in the list renders {index}
                        // as 3 even if it is the only one selected.
                        int order = _workbenchSheets.IndexOf(item) + 1;
                        string originalName = Path.GetFileNameWithoutExtension(item.Source.DisplayPath);
                        string stem = OutputFileNameTemplate.Render(
                            "{dwg}_{index}_{drawingNo}_{drawingName}",
                            originalName, order, item.Frame.DrawingNo, item.Frame.DrawingName,
                            item.Frame.PaperLabel, item.Frame.LayoutName ?? item.Frame.SpaceName);
                        // Accepts a candidate only when it neither exists on disk nor is reserved
                        // by an earlier entry in this plan.
                        string output = WorkbenchDwgDelivery.NextAvailable(
                            Path.Combine(folderDialog.SelectedPath, stem + ".dwg"),
                            p => File.Exists(p) || reserved.Contains(p));
                        // Every path in the delivery set for this output is reserved, not just the
                        // .dwg, so a later sheet cannot take a name whose companion paths clash.
                        string[] setPaths = WorkbenchDwgDelivery.Paths(output);
                        for (int i = 0; i < setPaths.Length; i++) reserved.Add(setPaths[i]);
                        plan.Add(new WorkbenchDwgExportItem
                        {
                            SheetId = item.State.SheetId,
                            Order = order,
                            OriginalName = originalName,
                            TargetPath = output,
                        });
                    }
                    // Cancelling the plan returns inside the try, so the finally block still
                    // clears the busy state, refreshes and saves the task.
                    if (!ShowWorkbenchDwgExportPlan(plan)) return;
                    SetWorkbenchBusy(true);
                    // Cleared before the loop so a stop request left over from an earlier run does
                    // not end this one at once.
                    _workbenchStopRequested = false;
                    // Seconds-resolution timestamp plus six hex characters of a GUID, so two runs
                    // started in the same second still get separate record folders.
                    string runDir = Path.Combine(TaskDirectory, "runs",
                        "dwg-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" +
                        Guid.NewGuid().ToString("N").Substring(0, 6));
                    Directory.CreateDirectory(runDir);
                    manifestPath = Path.Combine(runDir, "export-manifest.json");
                    string stagingRoot = Path.Combine(folderDialog.SelectedPath, ".ch-dwg-staging-" + Guid.NewGuid().ToString("N"));
                    // Each item is staged in its own SheetId subfolder, so that folder can be
                    // removed on its own once the file is published.
                    foreach (WorkbenchDwgExportItem item in plan)
                        item.StagedPath = Path.Combine(stagingRoot, item.SheetId,
                            Path.GetFileName(item.TargetPath));
                    // Rewrites the whole plan each time. It is called before the loop, when an
                    // item starts and after it ends, so the manifest always shows which item was
                    // in progress if the run stops.
                    Action saveManifest = () => WorkbenchDwgManifestStore.Save(
                        manifestPath, folderDialog.SelectedPath, plan);
                    saveManifest();
                    for (int index = 0; index < plan.Count; index++)
                    {
                        // Stop is checked only between items, so an export already under way
                        // finishes first.
                        if (_workbenchStopRequested) break;
                        WorkbenchDwgExportItem item = plan[index];
                        // plan and sheets line up by index because the plan was built with one
                        // entry per sheet in the same order.
                        WorkbenchSheet sheet = sheets[index];
                        try
                        {
                            item.Status = "导出中";
                            saveManifest();
                            _taskSummary.Text = "正在导出 DWG " + (index + 1) + "/" + sheets.Count +
                                "：" + sheet.Frame.DrawingNo;
                            // A side database with no default drawing and no document is filled
                            // from the snapshot. CloseInput(true) reads it fully before the frame
                            // is bound.
                            using (Database source = new Database(false, true))
                            {
                                source.ReadDwgFile(sheet.Source.State.SnapshotPath,
                                    FileOpenMode.OpenForReadAndAllShare, false, null);
                                source.CloseInput(true);
                                Database previousWorking = HostApplicationServices.WorkingDatabase;
                                try
                                {
                                    // Frame binding and export run with the snapshot as working
                                    // database. The finally block restores the previous one even
                                    // when either step throws.
                                    HostApplicationServices.WorkingDatabase = source;
                                    FrameCandidate frame = BindWorkbenchFrame(source, sheet);
                                    FrameDwgExporter.ExportToPath(source, frame, item.StagedPath);
                                    WorkbenchDwgDelivery.Publish(item.StagedPath, item.TargetPath);
                                    try
                                    {
                                        // Non-recursive and best-effort: the staging subfolder is
                                        // removed only if publishing left it empty, and a failure
                                        // here does not fail the item.
                                        Directory.Delete(Path.GetDirectoryName(item.StagedPath));
                                    }
                                    catch { }
                                }
                                finally
                                {
                                    HostApplicationServices.WorkingDatabase = previousWorking;
                                }
                            }
                            item.Status = "完成";
                            // Guarded so re-exporting to the same target does not list the file
                            // twice.
                            if (!_taskOutputFiles.Contains(item.TargetPath)) _taskOutputFiles.Add(item.TargetPath);
                            Log("已导出图框 DWG：" + item.TargetPath);
                        }
                        catch (Exception ex)
                        {
                            // A failure is recorded on this item only, and the loop moves on to
                            // the next sheet.
                            item.Status = "失败";
                            item.Error = ex.Message;
                            Log("DWG 导出失败：" + item.OriginalName + " / " + sheet.Frame.DrawingNo + "：" + ex.Message);
                        }
                        saveManifest();
                        SaveWorkbenchTaskQuietly();
                        // Awaiting an empty pool task hands control back to the UI message loop
                        // between items. The form repaints, and a Stop click can set
                        // _workbenchStopRequested.
                        await Task.Factory.StartNew(
                            () => { }, CancellationToken.None,
                            TaskCreationOptions.None, TaskScheduler.Default);
                    }
                    int completed = plan.Count(p => p.Status == "完成");
                    int failed = plan.Count(p => p.Status == "失败");
                    // Non-recursive delete removes the staging root only when every item's
                    // subfolder is already gone. If a failed item left files behind, the root
                    // stays.
                    try { if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot); } catch { }
                    MessageBox.Show(this,
                        "已导出 " + completed + " 个 DWG，失败 " + failed +
                        " 个，未处理 " + plan.Count(p => p.Status == "待导出") +
                        " 个。\n发送或移动 DWG 时，请带上同名 _assets 文件夹和 .assets.json 清单。\n\n输出目录：" +
                        folderDialog.SelectedPath + "\n导出记录：" + manifestPath,
                        "DWG 导出结果",
                        MessageBoxButtons.OK,
                        failed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    // Reached for failures outside the per-item try, such as source validation,
                    // the plan dialog or creating the run folder.
                    WorkbenchError("DWG 导出未完成", ex);
                }
                finally
                {
                    SetWorkbenchBusy(false);
                    RefreshWorkbench();
                    SaveWorkbenchTaskQuietly();
                }
            }
        }

        private async void OnWorkbenchPreview(object sender, EventArgs e)
        {
            if (_batchRunning || CurrentWorkbenchSheet == null || !EnsureFeature("cad.print", "图纸实际预览")) return;
            WorkbenchSheet sheet = CurrentWorkbenchSheet;
            try
            {
                string printerName = EffectiveWorkbenchPrinter(sheet, null);
                // Actual preview is only offered for a PDF device. A physical printer gets an
                // information box, and the finally block still clears busy and refreshes.
                if (!WorkbenchIsPdf(printerName))
                {
                    MessageBox.Show(this, "当前为实体打印设备。实际 PDF 预览请先选择对应的 PDF 出图设备；图纸规格示意仍可查看。",
                        "实际预览", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                BatchOutputOptions output = BuildBatchOutputOptions();
                // Validation runs before the busy state is set, so a settings error leaves the
                // workbench interactive.
                ValidateWorkbenchOutput(output, new[] { sheet }, printerName, SelectedStyle());
                SetWorkbenchBusy(true);
                // preview=true skips the stage banners and the submitted-resource check, and makes
                // the render save the task state immediately.
                string pdf = await RenderWorkbenchPage(sheet, output, printerName, SelectedStyle(), true);
                OpenWorkbenchPath(pdf);
            }
            catch (Exception ex)
            {
                WorkbenchError("实际预览失败", ex);
            }
            finally
            {
                SetWorkbenchBusy(false);
                RefreshWorkbench();
            }
        }

        private async void OnWorkbenchContinue(object sender, EventArgs e)
        {
            if (_batchRunning) return;
            // Continuing needs both the batch and the print feature.
            if (!EnsureFeature("cad.batch", "继续剩余文件") || !EnsureFeature("cad.print", "继续剩余文件")) return;
            try
            {
                await ContinueWorkbenchQueue();
            }
            catch (Exception ex)
            {
                WorkbenchError("继续批量出图失败", ex);
            }
        }

        private async void OnWorkbenchStart(object sender, EventArgs e)
        {
            if (_batchRunning) return;
            WorkbenchSource source = sender as WorkbenchSource;
            // With no source as sender, several sources and no folder review running, Start acts
            // as retrying the failed items.
            if (source == null && !_folderReviewActive && _workbenchSources.Count > 1)
            {
                OnWorkbenchRetryFailed(sender, e);
                return;
            }
            if (source == null) source = WorkbenchListSource;
            if (source == null)
            {
                // With no source at all, a folder review is started unless one is already active.
                if (!_folderReviewActive) StartFolderReview(null);
                return;
            }
            await SubmitWorkbenchSource(source, false);
        }

        private async Task<string> RenderWorkbenchPage(
            WorkbenchSheet sheet,
            BatchOutputOptions taskOutput,
            string printer,
            string style,
            bool preview)
        {
            // A copy is used so the per-page changes below never reach the task-level options.
            BatchOutputOptions output = CopyWorkbenchValue(taskOutput);
            // 工作台已有“任务合并 + Manifest 排序”。单张源文件不能再触发输出目录
            // 级合并，否则 SplitFiles 会把 PDF 泄漏到共享目录并被后续源覆盖。
            output.PdfSplit = PdfSplitMode.Combined;
            output.OpenOutputFolderAfterPrint = false;
            // For a live current-document source, font repair during printing follows the
            // automatic-folder mode.
            if (sheet.Source.State.ReadCurrentDocument)
                output.RepairFontsDuringPrint = _automaticFolderActive;
            var stopwatch = Stopwatch.StartNew();
            if (!preview) ShowOutputStage("校验资源：" + sheet.Frame.DrawingNo, false);
            string resourceIdentity = WorkbenchResourceIdentity(sheet, output, printer, style);
            UpdateStoredFrame(sheet.State, sheet.Frame);
            // Besides options, states, printer, plot style and resource identity, the signature
            // includes the assembly's module version id, so a rebuilt plug-in invalidates every
            // cached page.
            string signature = WorkbenchRenderSettings.ComputeFingerprint(
                output, sheet.Source.State, sheet.State, printer,
                output.ResolveFor(sheet.Frame, style, true).PlotStyle,
                resourceIdentity,
                typeof(BatchPrintForm).Assembly.ManifestModule.ModuleVersionId.ToString());
            Log("阶段耗时 资源校验 " + sheet.Frame.DrawingNo + "：" + stopwatch.Elapsed.TotalSeconds.ToString("0.00") + " 秒");
            stopwatch.Restart();
            // 云端或同机进程可能在提交确认后改写字体/设备/样式原件。输出任务
            // 必须绑定已审阅的资源签名，不能在签名变化后继续生成一套 PDF。
            if (!preview && _submittedResourceIdentities != null && _submittedResourceIdentities.ContainsKey(sheet.State.SheetId) &&
                _submittedResourceIdentities[sheet.State.SheetId] != resourceIdentity)
                throw new InvalidOperationException("提交清单确认后，字体、设备或样式文件发生变化。请重新检查设置后提交，避免同套图纸混用不同资源。");
            // Cache hit: not a live document, a PDF device, an unchanged fingerprint, and an
            // existing output whose SHA-256 matches the stored hash (hex compared
            // case-insensitively). The earlier PDF is returned without plotting.
            if (!sheet.Source.State.ReadCurrentDocument && WorkbenchIsPdf(printer) && sheet.State.RenderFingerprint == signature &&
                !string.IsNullOrWhiteSpace(sheet.State.OutputPath) && File.Exists(sheet.State.OutputPath) &&
                string.Equals(PrintSourceIdentity.Capture(sheet.State.OutputPath).Sha256,
                    sheet.State.OutputSha256, StringComparison.OrdinalIgnoreCase))
                return sheet.State.OutputPath;

            string pageDirectory = Path.Combine(WorkbenchRenderRoot, "pages", sheet.State.SheetId);
            Directory.CreateDirectory(pageDirectory);
            // Each render gets an unused name in the sheet's page folder instead of overwriting
            // the earlier page.
            string pagePath = UniqueOutputPath.NextAvailable(Path.Combine(pageDirectory, "page.pdf"), null);
            // The render context comes from the live document or from the snapshot, and is
            // disposed once the PDF is processed.
            using (Database sourceContext = sheet.Source.State.ReadCurrentDocument
                ? OpenLiveRenderContext(sheet.Source)
                : OpenWorkbenchRenderContext(sheet.Source.State.SnapshotPath))
            {
                string result = null;
                var service = new BatchPlotService(Log, null, style, printer, output);
                // result is assigned inside the callback. Frame selection is restored for each
                // node from the sheet's stored frame.
                await RunWorkbenchPlotInCommandContext(() =>
                    result = service.PlotMultipleFilesToSingleFile(
                        new[] { sheet.Source.State.SnapshotPath },
                        pagePath, sheet.Frame, false,
                        node => RestoreWorkbenchFrameSelection(node, sheet.Frame)));
                Log("阶段耗时 CAD出图 " + sheet.Frame.DrawingNo + "：" + stopwatch.Elapsed.TotalSeconds.ToString("0.00") + " 秒");
                stopwatch.Restart();
                if (!preview) ShowOutputStage("处理 PDF：" + sheet.Frame.DrawingNo, false);
                // Deferred PDF work from the plot service runs on a pool thread, and its return
                // value replaces result.
                Func<string> pendingWork = service.TakePendingPdfWork();
                if (pendingWork != null)
                    result = await Task.Factory.StartNew(
                        pendingWork, CancellationToken.None,
                        TaskCreationOptions.None, TaskScheduler.Default);
                if (string.IsNullOrWhiteSpace(result))
                    throw new InvalidOperationException("打印引擎没有返回有效输出，未记为成功。");
                // Resources are identified again after plotting. A changed identity is an error
                // unless automatic font repair is on, in which case it is only logged.
                bool autoFontRepair = output.RepairFontsDuringPrint && _automaticFolderActive;
                if (!string.Equals(resourceIdentity, WorkbenchResourceIdentity(sheet, output, printer, style), StringComparison.Ordinal) &&
                    !autoFontRepair)
                    throw new InvalidOperationException("本张出图期间字体、设备或样式文件发生变化，结果未加入缓存或交付；请核对资源后重试。");
                if (autoFontRepair && !string.Equals(resourceIdentity, WorkbenchResourceIdentity(sheet, output, printer, style), StringComparison.Ordinal))
                    Log("自动字体修复已改变资源签名，按预期接受 " + sheet.Frame.DrawingNo + "。");
                // Page checks and state recording apply only to PDF devices. Other printers return
                // the engine result without updating the sheet state.
                if (WorkbenchIsPdf(printer))
                {
                    if (!File.Exists(result)) throw new FileNotFoundException("输出 PDF 不存在。", result);
                    using (PdfDocument pdf = PdfReader.Open(result, PdfDocumentOpenMode.Import))
                    {
                        if (pdf.PageCount != 1) throw new InvalidDataException("单张图纸没有生成恰好一页 PDF。");
                        if (output.PdfPageSize == PdfPageSizeMode.ExactPrintSize)
                        {
                            var effective = output.ResolveFor(sheet.Frame, style, true);
                            // Millimetres are converted to points by ×72/25.4, e.g. a 420 mm width
                            // must be about 1190.55 pt.
                            if (!PdfCropper.IsPhysicalPageExact(pdf.Pages[0], effective.PageWidthMm * 72.0 / 25.4,
                                    effective.PageHeightMm * 72.0 / 25.4))
                                throw new InvalidDataException("PDF 实际纸张尺寸与任务目标不符，未记为成功。 ");
                        }
                    }
                    // Path, hash and fingerprint stored here are what the cache check above
                    // compares on the next render.
                    PrintSourceIdentity rendered = PrintSourceIdentity.Capture(result);
                    sheet.State.OutputPath = result;
                    sheet.State.OutputSha256 = rendered.Sha256;
                    sheet.State.RenderFingerprint = signature;
                    if (preview) SaveWorkbenchTaskQuietly();
                }
                Log("阶段耗时 PDF处理与校验 " + sheet.Frame.DrawingNo + "：" + stopwatch.Elapsed.TotalSeconds.ToString("0.00") + " 秒");
                return result;
            }
        }
    }
}
