/*
 * Runs a queue of DWG files from the grid as one resumable batch: each unfinished row is opened in
 * AutoCAD, optionally has missing fonts repaired in memory, has its frames detected, is optionally
 * reviewed by the user, and is then plotted, with its status written back to the row. The per-file
 * outcome lives in the grid's status cells, and SaveBatchCheckpoint is called around each step, so
 * a stopped or failed run resumes from the rows still unfinished. The other two handlers start a
 * licence trial and unbind the licence, with the licence buttons disabled while each awaited call
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadBatchPrint.Core;
using CadBatchPrint.Core.Frames;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// The awaits in this handler hand control back to the message loop, so the button can be
        /// clicked again mid-run. The _batchRunning check below stops a second loop from starting
        /// over the same rows.
        /// </summary>
        private async void BtnStartBatch_Click(object sender, EventArgs e)
        {
            if (!EnsureFeature("cad.batch", "多文档批量打印")) return;
            if (_batchRunning) return;
            if (_gridFiles.Rows.Count == 0)
            {
                Log("文件列表为空，请先添加 DWG 文件或文件夹。");
                return;
            }
            // A missing checkbox counts as checked, so reviewing each file is the default.
            var batchReviewEachFile = _chkBatchReviewEachFile == null || _chkBatchReviewEachFile.Checked;
            // The warning only appears when per-file review is off. The default button is Button2
            // (No), so pressing Enter cancels the run.
            if (!batchReviewEachFile && MessageBox.Show(
                    "当前已关闭“每个文件打印前复核”。\n\n" +
                    "继续后，识别到的图框会直接连续打印，不再逐文件进入人工确认窗口。\n\n" +
                    "是否确认使用连续打印模式？",
                    "连续打印确认",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }
            var outOpts = BuildBatchOutputOptions();
            // A null result means the output settings were rejected, so nothing starts.
            if (outOpts == null) return;
            // A selected-region scope is refused because the region belongs only to the current
            // drawing and cannot be reused for other files.
            if (_rdoScopeSelected.Checked)
            {
                MessageBox.Show(
                    "框选识别区域只属于当前打开的图纸，不能复用到其它 DWG。\n" +
                    "批量打印前请选择：当前空间、模型空间、布局空间或模型 + 布局。",
                    "批量识别范围",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
            // Rows that are already finished are not counted. For example, with 10 rows of which 3
            // are finished, pending is 7, and that figure is used in all progress text.
            var pending = _gridFiles.Rows.Cast<DataGridViewRow>().Count(r => !IsBatchRowFinished(r));
            if (pending == 0)
            {
                Log("队列中的文件均已完成或已跳过，无需重复打印。");
                return;
            }

            // The flag is set before anything can throw. The outer finally is the only place that
            // clears it and re-enables the button.
            _batchRunning = true;
            SaveBatchCheckpoint();
            if (_btnStartBatch != null)
            {
                _btnStartBatch.Enabled = false;
                _btnStartBatch.Text = "批量处理中";
            }
            try
            {
                Log($"继续批量任务：待处理 {pending} 个，已完成或跳过 {_gridFiles.Rows.Count - pending} 个。");
                // ok counts only printed files, and processed counts printed plus skipped files.
                // Missing and failed files raise neither, while ordinal counts every row
                // attempted, for the "n/pending" labels.
                var ok = 0;
                var processed = 0;
                var ordinal = 0;
                // Holds the first successful output that is not a printer job. It feeds the
                // archive and decides whether an output folder is opened at the end.
                string outputRootForArchive = null;
                UpdateBatchProgress(processed, pending, 0, 0, $"准备处理，共 {pending} 个文件");
                for (var i = 0; i < _gridFiles.Rows.Count; i++)
                {
                    var row = _gridFiles.Rows[i];
                    if (IsBatchRowFinished(row)) continue;
                    ordinal++;
                    var path = row.Cells["path"].Value?.ToString();
                    var rootFolder = row.Cells["root"].Value?.ToString();
                    // A missing file gets a status but does not advance processed.
                    if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    {
                        row.Cells["status"].Value = "文件不存在";
                        SaveBatchCheckpoint();
                        UpdateBatchProgress(processed, pending, 0, 0, $"文件 {ordinal}/{pending} 不存在");
                        continue;
                    }

                    Document doc = null;
                    try
                    {
                        row.Cells["status"].Value = "正在识别…";
                        SaveBatchCheckpoint();
                        _gridFiles.Refresh();
                        UpdateBatchProgress(processed, pending, 0, 0, $"文件 {ordinal}/{pending}：正在识别 {Path.GetFileName(path)}");

                        // The second argument opens the drawing writable, so font repairs can
                        // change the in-memory database. Those changes are dropped later by
                        // CloseAndDiscard.
                        doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(path, false);
                        var options = BuildOptions();
                        FontRepairReport fontReport = null;
                        List<FrameCandidate> confirmedFrames;
                        // Changing the database from a form event needs the document lock. It is
                        // released before review so the review form can work with the document.
                        using (doc.LockDocument())
                        {
                            // As with the other checkboxes, a missing control counts as enabled.
                            if (_chkRepairFontsDuringPrint == null || _chkRepairFontsDuringPrint.Checked)
                            {
                                fontReport = FontSubstitutionService.RepairMissingFontsForBatch(
                                    doc.Database,
                                    outOpts.PreferredShxFont,
                                    outOpts.PreferredBigFont);
                                row.Cells["repaired"].Value = fontReport.ReplacementCount;
                                row.Cells["deferred"].Value = fontReport.DeferredCount;
                                if (fontReport.ReplacementCount > 0)
                                    Log($"{Path.GetFileName(path)}：打印前临时替换缺失字体 {fontReport.ReplacementCount} 项（不会保存到原 DWG）。");
                                if (fontReport.DeferredCount > 0)
                                    Log($"{Path.GetFileName(path)}：有 {fontReport.DeferredCount} 项专用符号字体缺失，因无法可靠判断而保持原样；可在高级设置导入同名 SHX 字体。");
                                if (fontReport.LiteralQuestionTextCount > 0)
                                    Log($"{Path.GetFileName(path)}：发现 {fontReport.LiteralQuestionTextCount} 个文字对象内容本身含连续问号/替代字符，无法仅靠字体可靠恢复。");
                                if (fontReport.IsolatedQuestionCandidateTextCount > 0)
                                    Log($"{Path.GetFileName(path)}：发现 {fontReport.IsolatedQuestionCandidateTextCount} 个孤立问号候选，批打不会自动猜测替换。");
                            }

                            // The progress callback goes through Invoke, so UpdateBatchProgress
                            // always runs on the UI thread, whichever thread the detector reports
                            // from.
                            confirmedFrames = DetectWithVisibleProgress(
                            doc.Database,
                            options,
                            Path.GetFileName(path),
                            p => Invoke(new Action(() =>
                            {
                                UpdateBatchProgress(
                                    processed,
                                    pending,
                                    p.ProcessedEntities,
                                    p.Candidates,
                                    $"识别 {Path.GetFileName(path)}：有效对象 {p.ProcessedEntities}/{p.TotalEntities}，已发现图框候选 {p.Candidates} 个（未识别到不会进入确认窗口）。");
                            })));
                            row.Cells["frames"].Value = confirmedFrames.Count;
                        }

                        var reviewWarnings = BuildBatchReviewWarnings(fontReport);
                        // With no frames, Yes skips the file and counts it as processed. No resets
                        // the row to waiting and breaks, leaving this file and the rest for the
                        // next run. At most four warnings are shown.
                        if (confirmedFrames.Count == 0)
                        {
                            var warningText = reviewWarnings.Count == 0
                                ? string.Empty
                                : "\n\n需要人工复核：\n- " + string.Join("\n- ", reviewWarnings.Take(4));
                            var skipMissingFrame = MessageBox.Show(
                                $"文件未识别到图框，不会打印：\n{path}{warningText}\n\n选择“是”跳过此文件并继续；选择“否”停止批次，稍后可从这里继续。",
                                "未识别到图框",
                                MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning);
                            if (skipMissingFrame == DialogResult.Yes)
                            {
                                row.Cells["status"].Value = "已跳过（无图框）";
                                processed++;
                                UpdateBatchProgress(processed, pending, 0, 0, $"已处理 {processed}/{pending} 个文件");
                                continue;
                            }

                            row.Cells["status"].Value = "等待处理";
                            break;
                        }

                        var framesForPrint = confirmedFrames;
                        // The review form reports its result through ReviewTask. Skip moves on,
                        // any decision other than Print stops the batch, and Print replaces the
                        // detected frames with the user's selection.
                        if (batchReviewEachFile)
                        {
                            row.Cells["status"].Value = $"等待确认（{confirmedFrames.Count} 框）";
                            _gridFiles.Refresh();
                            UpdateBatchProgress(processed, pending, 0, confirmedFrames.Count, $"文件 {ordinal}/{pending}：识别到 {confirmedFrames.Count} 张，等待确认");

                            using (var formRecognize = new RecognizeResultForm(doc, confirmedFrames, Log, SelectedStyle(), SelectedPrinter(), true, outOpts, reviewWarnings, SetOpenOutputFolderPreference))
                            {
                                ShowManualReview(formRecognize);
                                // ConfigureAwait(true) resumes on the UI thread, so the grid and
                                // the form are still touched from the thread that owns them.
                                var decision = await formRecognize.ReviewTask.ConfigureAwait(true);
                                if (decision == BatchReviewDecision.Skip)
                                {
                                    row.Cells["status"].Value = "已跳过";
                                    Log("已跳过 " + Path.GetFileName(path) + "，继续下一个文件。");
                                    processed++;
                                    UpdateBatchProgress(processed, pending, 0, 0, $"已处理 {processed}/{pending} 个文件");
                                    continue;
                                }

                                if (decision != BatchReviewDecision.Print)
                                {
                                    row.Cells["status"].Value = "等待确认";
                                    Log("批次已停止；" + Path.GetFileName(path) + " 及后续未处理文件将在下次继续。");
                                    UpdateBatchProgress(processed, pending, 0, 0, $"已停止，剩余 {pending - processed} 个文件");
                                    break;
                                }

                                framesForPrint = formRecognize.SelectedFrames;
                            }
                        }
                        else
                        {
                            Log($"{Path.GetFileName(path)}：连续处理模式，识别到 {confirmedFrames.Count} 张，跳过逐文件复核。");
                            UpdateBatchProgress(processed, pending, 0, confirmedFrames.Count, $"文件 {ordinal}/{pending}：连续模式准备打印 {confirmedFrames.Count} 张");
                        }

                        row.Cells["status"].Value = "正在打印…";
                        // The checkpoint is saved before plotting, so a crash during plotting
                        // leaves this row recorded as in progress.
                        SaveBatchCheckpoint();
                        _gridFiles.Refresh();

                        var outputRoot = outOpts.ResolvePdfPath(path, rootFolder);
                        // Routes the service's log and stage callbacks onto the UI thread.
                        Action<Action> dispatchPdf = work => Invoke(new Action(work));

                        var svc = new BatchPlotService(message => dispatchPdf(() => Log(message)), null, SelectedStyle(), SelectedPrinter(), outOpts)
                        {
                            OnStage = stage => dispatchPdf(() => RecordPrintStage(stage))
                        };
                        svc.OnProgress = (idx, total) => Invoke(new Action(() =>
                        {
                            // Progress within the file counts frames already finished. For
                            // example, idx 3 of total 4 gives (2 * 100 / 4) = 50. A total of zero
                            // or less gives 0 instead of dividing.
                            var fileProgress = total <= 0 ? 0 : (int)Math.Round((idx - 1) * 100.0 / total);
                            UpdateBatchProgress(processed, pending, fileProgress, 0, $"处理 {Path.GetFileName(path)}：{idx}/{total} 张"); 
                        }));
                        string res;
                        using (doc.LockDocument())
                        {
                            // The result string is the output location. A null or empty result is
                            // treated as failure below.
                            res = svc.PlotSelectedFrames(doc.Database, framesForPrint, path, outputRoot, true);
                        }
                        // When the service leaves deferred conversion work, that work runs on the
                        // thread pool and its result replaces the plot result.
                        var pendingPdfWork = svc.TakePendingPdfWork();
                        if (pendingPdfWork != null)
                        {
                            // Leave the DocumentLock before waiting. PDF/PNG conversion does not touch the drawing, and
                            // awaiting the render task inside the lock can make long jobs feel stuck.
                            res = await Task.Factory.StartNew(
                                pendingPdfWork,
                                System.Threading.CancellationToken.None,
                                TaskCreationOptions.None,
                                TaskScheduler.Default);
                        }
                        // A failed print does not advance processed or ok. The archive is
                        // rewritten after every file outcome so it stays current if the run stops.
                        if (string.IsNullOrEmpty(res))
                        {
                            row.Cells["status"].Value = "打印失败";
                            row.Cells["output"].Value = "";
                            WriteBatchArchive(outOpts, outputRootForArchive, true);
                        }
                        else
                        {
                            row.Cells["status"].Value = "完成";
                            row.Cells["output"].Value = res;
                            // Results prefixed with "printer:" are sent to a printer and are not
                            // folder paths, so they are never used as the archive or output root.
                            if (!res.StartsWith("printer:", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(outputRootForArchive))
                                outputRootForArchive = res;
                            ok++;
                            processed++;
                            UpdateBatchProgress(processed, pending, 0, 0, $"已完成 {processed}/{pending} 个文件");
                            WriteBatchArchive(outOpts, outputRootForArchive, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception only fails this row. The loop carries on with the next
                        // file.
                        row.Cells["status"].Value = "失败：" + ex.Message;
                        Log($"处理 {Path.GetFileName(path)} 失败：{ex.Message}");
                        UpdateBatchProgress(processed, pending, 0, 0, Path.GetFileName(path) + " 失败，可下次重试");
                        WriteBatchArchive(outOpts, outputRootForArchive, true);
                    }
                    finally
                    {
                        // Drawings are closed by default. Close errors are logged rather than
                        // rethrown, so one bad close cannot end the batch. Kept drawings stay open
                        // unsaved for inspection.
                        if (doc != null && (_chkCloseBatchDocuments == null || _chkCloseBatchDocuments.Checked))
                        {
                            try { doc.CloseAndDiscard(); }
                            catch (Exception closeEx) { Log("关闭批量文档失败：" + closeEx.Message); }
                        }
                        else if (doc != null)
                        {
                            Log("已保留批次打开的图纸供检查：" + Path.GetFileName(doc.Name) + "（未自动保存）。");
                        }
                        _gridFiles.Refresh();
                        SaveBatchCheckpoint();
                    }
                }
                // The count is taken again because skipped, failed and stopped rows change what is
                // left.
                var stillPending = _gridFiles.Rows.Cast<DataGridViewRow>().Count(r => !IsBatchRowFinished(r));
                Log($"本次完成 {ok} 个文件，队列剩余 {stillPending} 个未处理文件。");
                // The bar is only forced to full when the whole queue is finished.
                if (stillPending == 0) UpdateBatchProgress(pending, pending, 0, 0, "批量任务已全部完成");

                // The folder is opened only after a fully finished queue with at least one success
                // and a file-based output. The configured output directory is preferred when it is
                // used and exists, otherwise the first output path is used.
                if (ok > 0 && stillPending == 0 && outOpts.OpenOutputFolderAfterPrint && !string.IsNullOrWhiteSpace(outputRootForArchive))
                {
                    var toOpen = !outOpts.UseSourceDirectory && Directory.Exists(outOpts.OutputDirectory)
                        ? outOpts.OutputDirectory
                        : outputRootForArchive;
                    OutputFolderLauncher.Open(toOpen, Log);
                }

                // The final archive write passes false, unlike the per-file writes that pass true.
                WriteBatchArchive(outOpts, outputRootForArchive, false);
            }
            finally
            {
                // This runs even when an exception escapes the loop, so the flag and the button
                // are always restored. The button's label then invites resuming the batch.
                SaveBatchCheckpoint();
                _batchRunning = false;
                if (_btnStartBatch != null)
                {
                    _btnStartBatch.Enabled = true;
                    _btnStartBatch.Text = "继续批量打印";
                }
            }
        }
        /// <summary>
        /// The licence buttons stay disabled until the trial request finishes. The confirmation
        /// text is shown only when the status is valid and the server status equals "trial"
        /// (ignoring case). Otherwise the service's Detail text is shown, with a warning icon when
        /// the status is not valid.
        /// </summary>
        private async void BtnActivateLicense_Click(object sender, EventArgs e)
        {
            SetLicenseButtons(false);
            try
            {
                var status = await LicenseService.StartTrialAsync();
                RefreshLicenseUi(status);
                var trialJustStarted = status.IsValid && string.Equals(status.ServerStatus, "trial", StringComparison.OrdinalIgnoreCase);
                MessageBox.Show(trialJustStarted ? "本机一个月试用已生效。重装软件或重装系统不会重新计算。" : status.Detail, "免费试用", MessageBoxButtons.OK, status.IsValid ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            finally
            {
                SetLicenseButtons(true);
            }
        }

        /// <summary>
        /// CanUnbind is checked locally before asking. A valid licence that cannot be unbound is
        /// reported as a trial, and anything else is reported as no formal licence.
        /// </summary>
        private async void BtnUnbindLicense_Click(object sender, EventArgs e)
        {
            var status = LicenseService.GetStatus();
            if (!status.CanUnbind)
            {
                MessageBox.Show(status.IsValid ? "试用授权绑定本机且不能解绑。" : "当前没有可解绑的正式授权。", "解绑本机");
                return;
            }
            // Only an explicit Yes continues, and the buttons are disabled only after that answer.
            if (MessageBox.Show("解绑后本机立即失效；新电脑须等待服务器规定的换机冷静期，具体可绑定时间会显示在本页。确定解绑？", "解绑本机", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            SetLicenseButtons(false);
            try
            {
                var result = await LicenseService.UnbindAsync();
                // The UI is refreshed from the unbind result itself rather than by querying the
                // status again.
                RefreshLicenseUi(result);
                MessageBox.Show(result.Detail, "解绑本机");
            }
            finally
            {
                SetLicenseButtons(true);
            }
        }
    }
}
