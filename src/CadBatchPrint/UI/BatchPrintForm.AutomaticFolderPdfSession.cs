/*
 * Runs an unattended PDF batch over the queued DWG sources. RunAutomaticFolderPrint opens each
 * pending drawing, scans it for sheets, submits it and closes it again. On a failure it asks
 * whether to review the drawing, skip it or stop the batch. PrintWorkbenchSession plots a group of
 * sheets through BatchPlotService into one combined PDF. It checks resource identities before and
 * after the plot, and can split the result into one PDF per sheet. The methods share form fields:
 * the active flag, the stop request, progress counters and the font-repair batch depth.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CadBatchPrint.Core;

namespace CadBatchPrint.UI {
    public partial class BatchPrintForm : System.Windows.Forms.Form {
        /// <summary>
        /// Returns a map from sheet id to delivered PDF path. When individual pages are not kept,
        /// every sheet maps to the same combined file.
        /// </summary>
        private async Task<Dictionary<string, string>> PrintWorkbenchSession(List<WorkbenchSheet> sheets, BatchOutputOptions taskOutput, string printer, string style) {
            BatchOutputOptions output = CopyWorkbenchValue(taskOutput);
            // Combined output is forced because per-sheet splitting, if wanted, happens at the end
            // of this method instead.
            output.PdfSplit = PdfSplitMode.Combined;
            output.OpenOutputFolderAfterPrint = false;
            output.RepairFontsDuringPrint = _automaticFolderActive;
            // Font repair runs only while an automatic folder batch is active, and fontRepair
            // decides whether later identity changes are tolerated.
            bool fontRepair = output.RepairFontsDuringPrint && _automaticFolderActive;
            // Identities are keyed by sheet id. A mismatch with the identity recorded at
            // submission throws, but sheets earlier in the list may already be marked as
            // generating.
            var identities = CaptureSessionResources(sheets, output, printer, style);
            foreach (WorkbenchSheet sheet in sheets) {
                string identity = identities[sheet.State.SheetId];
                if (_submittedResourceIdentities[sheet.State.SheetId] != identity) {
                    throw new InvalidOperationException("资源已变化，请重新核对后出图。");
                }
                sheet.State.Status = "生成中";
            }
            // Progress is saved before any plotting, so a failed save aborts with nothing
            // produced.
            if (!TrySaveWorkbenchTask(false)) {
                throw new IOException("无法保存任务进度，尚未开始出图。");
            }
            // Each session gets its own folder named by a hyphen-free GUID, so repeated sessions
            // never overwrite each other's PDFs.
            string directory = Path.Combine(WorkbenchRenderRoot, "sessions", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string combined = Path.Combine(directory, "session.pdf");
            BatchPlotService service = new BatchPlotService(Log, null, style, printer, output);
            // The service counts from zero within this session, so its counts are offset by
            // outputs already completed: with 5 done and the service reporting 2, the display
            // shows 7.
            int progressBase = _outputCompleted;
            service.OnProgress = (done, total) => ShowOutputProgress(progressBase + done);
            service.OnStage = stage => ShowOutputStage(stage, false);
            service.ShouldStop = () => _workbenchStopRequested;
            // The render context comes from the first sheet's source, so an empty sheet list fails
            // here.
            using (OpenLiveRenderContext(sheets[0].Source)) {
                // The delegate runs synchronously, so all jobs are queued and the plot run
                // finishes before the pending PDF work is taken.
                await RunWorkbenchPlotInCommandContext(delegate
                {
                    service.EnqueueAll(sheets.Select((WorkbenchSheet sheet) => new BatchPlotJob {
                        Id = sheet.State.SheetId,
                        SourcePath = sheet.Source.WorkingPath,
                        Original = sheet.Source.OriginalPath,
                        File = sheet.Source.DisplayName,
                        LayoutName = sheet.State.Layout,
                        Left = sheet.State.Left,
                        Bottom = sheet.State.Bottom,
                        Right = sheet.State.Right,
                        Top = sheet.State.Top,
                        Angle = sheet.State.Angle,
                        ColorPolicy = sheet.State.ColorPolicy
                    }), progressBase);
                    service.Run(_originalDocument, _originalDatabase, null);
                });
                // PDF post-processing is handed back as a deferred function. It runs on the thread
                // pool so the UI thread is not blocked, and a null result means the run produced
                // no PDF.
                Func<string> work = service.TakePendingPdfWork();
                if (work == null) {
                    throw new InvalidOperationException("打印会话未返回PDF处理任务。");
                }
                combined = await Task.Factory.StartNew<string>(work, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            }
            // The stop flag is checked only after the combined PDF exists, and the file is then
            // not delivered.
            if (_workbenchStopRequested) {
                throw new OperationCanceledException("已停止后续出图，本文件未交付。");
            }
            // A second capture detects resources that changed during plotting. Any change rejects
            // the whole group unless font repair was active.
            var finalIdentities = CaptureSessionResources(sheets, output, printer, style);
            foreach (WorkbenchSheet sheet in sheets) {
                if (identities[sheet.State.SheetId] != finalIdentities[sheet.State.SheetId] && !fontRepair) {
                    throw new InvalidOperationException("出图期间资源发生变化，本文件未交付。");
                }
            }
            if (fontRepair && sheets.Any((WorkbenchSheet sheet) => identities[sheet.State.SheetId] != finalIdentities[sheet.State.SheetId])) {
                Log("自动字体修复已改变资源签名，按预期接受本次变化。");
            }
            // Without kept pages, each sheet points at the combined file and its hash is left
            // empty instead of hashing the large file once per sheet.
            if (!output.KeepIndividualPdfPages) {
                foreach (WorkbenchSheet sheet in sheets) {
                    sheet.State.OutputPath = combined;
                    sheet.State.OutputSha256 = "";
                }
                Log("已关闭单页 PDF 缓存和逐页哈希，仅保留整套 PDF。");
                return sheets.ToDictionary((WorkbenchSheet sheet) => sheet.State.SheetId, (WorkbenchSheet sheet) => combined);
            }
            ShowOutputStage("正在拆分最终 PDF", false);
            // Splitting runs on the thread pool. The indexer below throws if the split result
            // lacks any sheet id.
            Dictionary<string, string> paths = await Task.Factory.StartNew<Dictionary<string, string>>(() => SplitCombinedPdfIntoWorkbenchSheets(combined, directory, sheets), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            foreach (WorkbenchSheet sheet in sheets) {
                sheet.State.OutputPath = paths[sheet.State.SheetId];
                // Each split page gets its own SHA-256 so delivered files can be verified
                // individually.
                sheet.State.OutputSha256 = PrintSourceIdentity.Capture(sheet.State.OutputPath).Sha256;
            }
            Log("同文件打印会话完成：" + sheets.Count + " 张，共用一次 EndPlot。");
            return paths;
        }

        /// <summary>
        /// Processes pending sources one at a time. The counts, report file and active document are
        /// restored or reported in the outer finally, however the loop ends.
        /// </summary>
        private async Task RunAutomaticFolderPrint() {
            Log("自动批量：进入队列");
            // Returns silently when a batch or folder review is already running.
            if (_batchRunning || _folderReviewActive) {
                return;
            }
            // An empty source list first triggers the add-folder handler. Sources already finished
            // or submitted are then excluded.
            if (_workbenchSources.Count == 0) OnWorkbenchAddFolder(this, EventArgs.Empty);
            List<WorkbenchSource> pending = _workbenchSources.Where((WorkbenchSource source) => source.State.Status != "完成" && source.State.Status != "已提交").ToList();
            if (pending.Count == 0) {
                Log("没有待处理文件，请先添加文件夹。");
                return;
            }
            BatchOutputOptions output = BuildBatchOutputOptions();
            // Because && binds tighter than ||, a missing directory matters only when output does
            // not go to the source directory.
            if (output == null || !output.UseSourceDirectory && string.IsNullOrWhiteSpace(output.OutputDirectory)) {
                System.Windows.Forms.MessageBox.Show(this, "请先在打印设置中选择 PDF 保存位置。", "自动批量 PDF");
                return;
            }
            _resumeFolderAutomatically = true;
            Log("自动批量：准备 " + pending.Count + " 个文件，每 DWG 一个 PDF。");
            // The selected printer is used only if it is a PDF printer; otherwise the named PDF
            // plotter configuration is used.
            _automaticFolderPrinter = WorkbenchIsPdf(SelectedPrinter()) ? SelectedPrinter() : "DWG To PDF.pc3";
            _automaticFolderActive = true;
            _workbenchStopRequested = false;
            // The depth counter is decremented in the outer finally, so it stays balanced even
            // when the loop throws.
            AutoOpenFontRepairService.BatchOutputDepth++;
            Log("自动批量：切换进度界面");
            _tabs.SelectedIndex = 0;
            _automaticFolderTotal = pending.Count;
            SetWorkbenchBusy(true);
            Log("自动批量：进度界面已准备");
            int succeeded = 0;
            int failed = 0;
            // The drawing active before the batch is remembered so it can be reactivated at the
            // end.
            Autodesk.AutoCAD.ApplicationServices.Document originalDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            string reportPath = Path.Combine(TaskDirectory, "自动批量出图结果.csv");
            try {
                try {
                    if (_visualReview != null && !_visualReview.IsDisposed) _visualReview.Close();
                    RefreshVisualMarkers(null, null);
                    Log("自动批量：开始队列");
                    for (int index = 0; index < pending.Count; index++) {
                        if (_workbenchStopRequested) break;
                        _automaticFolderIndex = index + 1;
                        WorkbenchSource source = pending[index];
                        Autodesk.AutoCAD.ApplicationServices.Document document = null;
                        bool openedHere = false;
                        bool review = false;
                        try {
                            source.State.Status = "正在打开";
                            RefreshWorkbenchSources();
                            _taskSummary.Text = "自动批量 PDF · 文件 " + (index + 1) + "/" + pending.Count + " · " + source.State.DisplayName;
                            _taskSummary.Refresh();
                            if (_workbenchStopRequested) {
                                source.State.Status = "已停止";
                                break;
                            }
                            // An already-open drawing is reused by case-insensitive name match.
                            // Only drawings opened here are closed again in finally.
                            document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Cast<Autodesk.AutoCAD.ApplicationServices.Document>().FirstOrDefault((Autodesk.AutoCAD.ApplicationServices.Document open) => string.Equals(open.Name, source.State.OriginalPath, StringComparison.OrdinalIgnoreCase));
                            if (document == null) {
                                if (!File.Exists(source.State.OriginalPath)) {
                                    throw new FileNotFoundException("原 DWG 不存在或无法访问。", source.State.OriginalPath);
                                }
                                document = OpenAutomaticFolderDocument(source.State.OriginalPath);
                                openedHere = true;
                            }
                            ActivateReviewDocument(document);
                            source.LiveDocument = document;
                            source.State.ReadCurrentDocument = true;
                            source.State.SessionOnly = true;
                            source.State.SessionId = _taskId;
                            source.State.CaptureOpenDocumentIdentity(source.State.OriginalPath);
                            _workbenchListSource = source;
                            source.State.Status = "正在识别";
                            RefreshWorkbenchSources();
                            List<WorkbenchSheet> scanned = ScanWorkbenchSource(source);
                            // Sheets previously scanned from this source are replaced, not
                            // appended.
                            _workbenchSheets.RemoveAll((WorkbenchSheet sheet) => sheet.Source == source);
                            _workbenchSheets.AddRange(scanned);
                            source.State.DeferredScan = false;
                            // A drawing with no detected frames counts as a failure, although its
                            // empty sheet list has already been stored.
                            if (scanned.Count == 0) {
                                throw new InvalidOperationException("未识别到图框，未生成 PDF。");
                            }
                            RefreshWorkbench();
                            SaveWorkbenchTaskQuietly();
                            if (_workbenchStopRequested) {
                                source.State.Status = "已停止";
                                break;
                            }
                            bool submitted = await SubmitWorkbenchSource(source, true);
                            // An unsuccessful submission counts as failed only when no stop was
                            // requested.
                            if (submitted) succeeded++; else {
                                source.State.Status = _workbenchStopRequested ? "已停止" : "失败";
                                if (!_workbenchStopRequested) failed++;
                            }
                        } catch (Exception exception) {
                            source.State.Status = "失败";
                            source.State.Warnings.Add(exception.Message);
                            failed++;
                            Log("自动批量 PDF：" + source.State.DisplayName + "：" + exception.Message);
                            // The batch pauses on this dialog. The choice decides whether the loop
                            // goes into review, moves to the next file or ends.
                            System.Windows.Forms.DialogResult choice = System.Windows.Forms.MessageBox.Show(this, "自动打印发现错误，已暂停后续文件。\n\n" + exception.Message + "\n\n选择“是”进入当前图纸核对图框；选择“否”跳过当前文件继续；选择“取消”停止批次。", "自动打印需要处理", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Exclamation);
                            if (choice == System.Windows.Forms.DialogResult.Yes) {
                                // Clearing openedHere keeps the drawing open for review. The
                                // review flag then breaks the loop after finally has run.
                                openedHere = false;
                                source.State.Status = "待核对";
                                _resumeFolderAutomatically = false;
                                review = true;
                                _automaticFolderActive = false;
                                SetWorkbenchBusy(false);
                                StartFolderReview(source);
                            } else if (choice == System.Windows.Forms.DialogResult.No) {
                                source.State.Status = "已跳过";
                                Log("自动批量：用户跳过 " + source.State.DisplayName + "，继续下一个文件。");
                            } else {
                                // Cancel, including closing the dialog, sets the stop flag so the
                                // loop ends at its next check.
                                _workbenchStopRequested = true;
                                source.State.Status = "已停止";
                                Log("自动批量：用户停止批次，未继续后续文件。");
                            }
                        } finally {
                            if (openedHere && document != null) {
                                try {
                                    CloseAutomaticFolderDocument(document);
                                    source.LiveDocument = null;
                                } catch (Exception exception) {
                                    source.State.Warnings.Add("关闭原图失败：" + exception.Message);
                                    Log(exception.Message);
                                }
                            }
                            // Saving and rewriting the CSV report after every file keeps partial
                            // results if a later file fails.
                            SaveWorkbenchTaskQuietly();
                            RefreshWorkbenchSources();
                            try {
                                WriteAutomaticFolderReport(reportPath, pending);
                            } catch (Exception exception) {
                                Log("批量结果报告保存失败：" + exception.Message);
                            }
                        }
                        if (review) break;
                    }
                } catch (Exception exception) {
                    Log("自动批量 PDF 已停止：" + exception.Message);
                }
            } finally {
                AutoOpenFontRepairService.BatchOutputDepth--;
                _automaticFolderActive = false;
                SetWorkbenchBusy(false);
                // The original drawing is reactivated only if it is still open in the document
                // manager.
                if (originalDocument != null && Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Cast<Autodesk.AutoCAD.ApplicationServices.Document>().Any((Autodesk.AutoCAD.ApplicationServices.Document document) => document == originalDocument)) Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = originalDocument;
                RefreshWorkbench();
                _tabs.SelectedIndex = 1;
                // The summary reports stopped or finished, the success and failure counts, and the
                // report location.
                _taskSummary.Text = (_workbenchStopRequested ? "已停止" : "自动批量结束") + " · 成功 " + succeeded + " 个，失败 " + failed + " 个 · 结果：" + reportPath;
                Log(_taskSummary.Text);
            }
        }

        /// <summary>
        /// Contains no await, so the plot action completes before the returned task does.
        /// </summary>
        private async Task RunWorkbenchPlotInCommandContext(Action plot) {
            plot();
        }

        /// <summary>
        /// As an async void handler it cannot pass exceptions to its caller, so failures are caught
        /// and shown here.
        /// </summary>
        private async void OnWorkbenchAutomaticPdf(object sender, EventArgs e) {
            if (_batchRunning) {
                return;
            }
            // Both the batch and print features must be available before the mode is switched and
            // the batch starts.
            if (!EnsureFeature("cad.batch", "自动批量 PDF") || !EnsureFeature("cad.print", "自动批量 PDF")) {
                return;
            }
            SelectAutomaticFolderMode();
            try {
                await RunAutomaticFolderPrint();
            } catch (Exception exception) {
                WorkbenchError("自动批量 PDF 未完成", exception);
            }
        }
    }
}
