/*
 * Opens DWG drawings in AutoCAD, finds the sheet frames in each one, and plots every frame either
 * to a print device or to PDF. PlotFolder and PlotFiles loop over files and pass each to
 * ProcessSingleFile. ProcessSingleFile opens the document, analyses and labels the frames, then
 * picks one of three plot paths. PlotToPdf takes an already-open database and sheets that were
 * found earlier, and reaches the same paths. The PDF paths either plot matching frames as grouped
 * multi-page files and merge them, or plot each frame to a temporary page that WriteOutput then
 * merges, splits or copies. BACKGROUNDPLOT is forced to 0 while plotting and restored afterwards,
 * and deferLastMerge with lastPrintMerge lets a caller postpone the final step and collect it
 * through TakePendingResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CadBatchPrint.Core;
using AcadPlotTools;
using Analysis;
using Resources;
using PaperLayout = AcadPlotTools.SheetRect;
using PdfMerger = AcadPlotTools.PdfMerger;

namespace App.BatchPrint
{
    /// <summary>
    /// 批量打印核心服务: 遍历文件夹内全部DWG, 识别图框后逐张输出到PDF或打印设备。
    /// </summary>
    public class DrawingBatchPrinter
    {
        /// <summary>
        /// Free space required before writing: 64 × 1024 × 1024 = 67,108,864 bytes. It is checked
        /// once at the final PDF location and again for each temporary page file.
        /// </summary>
        private const long MinFreeDiskBytes = 64L * 1024 * 1024;
        /// <summary>
        /// 72 points per inch divided by 25.4 mm per inch. It turns plot sizes, taken as
        /// millimetres, into PDF points; for example, a 420 side becomes about 1190.55 points.
        /// </summary>
        private const double PointsPerMm = 2.834645669291339;

        /// <summary>
        /// Never null after construction, because the constructor substitutes a no-op delegate, so
        /// every log call in the class is unguarded.
        /// </summary>
        private readonly Action<string> log;
        /// <summary>
        /// sizingOptions and outputOptions fall back to fresh defaults when null. plotStyle and
        /// deviceName may stay null; a null device is replaced later by ResolveDeviceName.
        /// </summary>
        private readonly SizingOptions sizingOptions;
        private readonly string plotStyle;
        private readonly string deviceName;
        private readonly BatchOutputOptions outputOptions;
        /// <summary>
        /// Set on every call that reaches the PDF paths: ProcessSingleFile sets it to false, and
        /// PlotToPdf sets it to the caller's value. When it is true, PlotSeparatePages and
        /// PlotGroupedDocuments store their last step in lastPrintMerge and return null instead of
        /// a result.
        /// </summary>
        private bool deferLastMerge;
        /// <summary>
        /// Holds the postponed last step until TakePendingResult hands it out. PlotToPdf clears it
        /// at the start, so a step left over from an earlier call is not returned.
        /// </summary>
        private Func<string> lastPrintMerge;
        /// <summary>每张完成时回调 (completed, total), 用于进度条。</summary>
        public Action<int, int> Progress;
        /// <summary>当前阶段回调 (文字)。</summary>
        public Action<string> StatusChanged;
        /// <summary>协作取消回调。</summary>
        public Func<bool> CancelRequested;

        /// <summary>
        /// Hands out the stored step and clears the field, so each step is returned once and a
        /// second call gets null. Invoking it runs the whole merge for the separate-pages path, but
        /// only logs and returns the output path for the grouped path.
        /// </summary>
        public Func<string> TakePendingResult()
        {
            var f = lastPrintMerge;
            lastPrintMerge = null;
            return f;
        }

        public DrawingBatchPrinter(Action<string> log, SizingOptions sizingOptions = null,
                                   string plotStyle = null, string deviceName = null,
                                   BatchOutputOptions outputOptions = null)
        {
            // Replaces a null logger with an empty lambda, which is why the log field can be
            // called without null checks.
            this.log = log ?? (_ => { });
            this.sizingOptions = sizingOptions ?? new SizingOptions();
            this.plotStyle = plotStyle;
            this.deviceName = deviceName;
            this.outputOptions = outputOptions ?? new BatchOutputOptions();
        }

        // ============================================================
        // 入口: 遍历文件夹
        // ============================================================
        public void PlotFolder(string folderPath)
        {
            // A missing folder or a folder with no drawings only logs and returns, before
            // BACKGROUNDPLOT is touched.
            if (!Directory.Exists(folderPath))
            {
                this.log("错误: 文件夹不存在 - " + folderPath);
                return;
            }

            // Only *.dwg files directly in the folder are taken; subfolders are not searched.
            string[] files = Directory.GetFiles(folderPath, "*.dwg", SearchOption.TopDirectoryOnly);
            if (files.Length == 0)
            {
                this.log("未找到DWG文件。");
                return;
            }

            this.log(string.Format("共 {0} 个DWG文件待处理。", files.Length));

            // The original value is kept for the finally block. A value of 0 turns off background
            // plotting, so each plot runs in the foreground before the next step continues.
            object oldBgPlot = AcadApp.GetSystemVariable("BACKGROUNDPLOT");
            AcadApp.SetSystemVariable("BACKGROUNDPLOT", (short)0);

            // Read back right after setting it, so the log shows whether the change actually took
            // effect.
            object currentBgPlot = AcadApp.GetSystemVariable("BACKGROUNDPLOT");
            this.log(string.Format("系统变量: BACKGROUNDPLOT 原值={0}, 现值={1}", oldBgPlot, currentBgPlot));

            int success = 0, failure = 0;
            try
            {
                // Each file is isolated: an exception is counted as a failure and logged, and the
                // loop moves on to the next file instead of aborting the batch.
                for (int i = 0; i < files.Length; i++)
                {
                    string file = files[i];
                    this.log(string.Format("--- ({0}/{1}) {2}", i + 1, files.Length, Path.GetFileName(file)));
                    try
                    {
                        this.ProcessSingleFile(file);
                        success++;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception ex)
                    {
                        failure++;
                        this.log(string.Format("无法处理! 错误代码: {0} - {1}", ex.ErrorStatus, ex.Message));
                    }
                    catch (Exception ex)
                    {
                        failure++;
                        this.log("无法处理! " + ex.Message);
                    }
                }
            }
            finally
            {
                // Restores the value saved before the loop, even if something escapes the per-file
                // handlers.
                AcadApp.SetSystemVariable("BACKGROUNDPLOT", oldBgPlot);
            }

            this.log(string.Format("批量处理完成: 成功 {0} 个, 失败 {1} 个。", success, failure));
        }

        // ============================================================
        // 按用户选择的文件列表批量处理
        // ============================================================
        /// <summary>按用户选择的DWG文件列表逐个打印, 可附带逐文件详细状态回调。</summary>
        public void PlotFiles(IList<string> files, Action<int, string> itemStatus = null)
        {
            // Uses the same save and restore of BACKGROUNDPLOT as PlotFolder. itemStatus receives
            // the 0-based list index, so a caller can map each status back to its row. A null list
            // throws at files.Count inside the try, and the finally still restores the variable.
            object oldBgPlot = AcadApp.GetSystemVariable("BACKGROUNDPLOT");
            AcadApp.SetSystemVariable("BACKGROUNDPLOT", (short)0);
            try
            {
                for (int i = 0; i < files.Count; i++)
                {
                    itemStatus?.Invoke(i, "处理中");
                    try
                    {
                        this.ProcessSingleFile(files[i]);
                        itemStatus?.Invoke(i, "已完成");
                    }
                    catch (Exception ex)
                    {
                        itemStatus?.Invoke(i, "失败: " + ex.Message);
                        this.log(LazyStrings.on() + Path.GetFileName(files[i]) + " 失败: " + ex.Message);
                    }
                }
            }
            finally
            {
                AcadApp.SetSystemVariable("BACKGROUNDPLOT", oldBgPlot);
            }
        }

        // ============================================================
        // 单张: 处理单个DWG文件
        // ============================================================
        private void ProcessSingleFile(string filePath)
        {
            // Cleared so that the PDF paths below return their result directly; postponing the
            // final step is only possible through PlotToPdf.
            this.deferLastMerge = false;
            DocumentCollection dm = AcadApp.DocumentManager;
            // The second argument false opens the drawing for writing. The finally block closes it
            // with CloseAndDiscard, so changes made while printing are not saved back to the file.
            Document doc = dm.Open(filePath, false);
            try
            {
                // Changes to the database, such as font repair, layer forcing and colour
                // overrides, happen while the document lock is held.
                using (doc.LockDocument())
                {
                    // Set again once the document is open. The callers' finally blocks are what
                    // restore the original value.
                    AcadApp.SetSystemVariable("BACKGROUNDPLOT", (short)0);
                    Database db = doc.Database;
                    // Text style repair runs only when the option asks for it, using the preferred
                    // SHX and big font names.
                    if (this.outputOptions.RepairFontsDuringPrint)
                        TextStyleFixer.PreviewTextStyleFix(db, this.outputOptions.PreferredShxFont, this.outputOptions.PreferredBigFont);

                    // Frames are analysed first, then labelled, then filtered, and finally
                    // labelled again. The refined labels are therefore assigned only to the frames
                    // that survive FilterCandidates.
                    List<SheetInfo> frames = EntityGrouper.AnalyzeDatabase(db, this.sizingOptions);
                    LabelAssigner.AssignLabels(db, frames, this.sizingOptions.PreferLandscape);
                    frames = EntityGrouper.FilterCandidates(frames);
                    LabelAssigner.AssignRefinedLabels(db, frames, this.sizingOptions.PreferLandscape);

                    // The PDF path is resolved from the source file path alone, with null as the
                    // second argument.
                    string pdfPath = this.outputOptions.ResolvePdfPath(filePath, null);
                    string device = this.ResolveDeviceName(this.deviceName);

                    // The three scopes are disposed in reverse order when the block ends,
                    // including through the early return on the device branch below.
                    using (LayerStateOverride.ForceLayers(db, outputOptions, log))
                    using (BlueprintColorScope.ApplyBlueprintColors(db, outputOptions, log))
                    using (BatchPlotter plotter = new BatchPlotter(log, this.ResolvePlotStyle(null), device, outputOptions))
                    {
                        // On a print device, zero frames is an error because there is nothing to
                        // send. On a PDF device, zero frames falls back to plotting the drawing
                        // without a window.
                        if (!IsPdfDevice(device))
                        {
                            if (frames.Count == 0)
                                throw new InvalidOperationException("未识别到可打印文字框（覆盖 A0/A1/A2/A3 且为矩形可打印区域）。");
                            this.PlotFramesToDevice(db, plotter, frames, device);
                            return;
                        }

                        if (frames.Count == 0)
                        {
                            log(LazyStrings.oo());
                            // Called with no window, no paper name, zero sizes and a null sheet
                            // id. The result is checked only after EndPlotting: a missing or empty
                            // file raises an error.
                            plotter.PlotView(db, null, pdfPath, 0d, 0d, null, ObjectId.Null, 0d);
                            plotter.EndPlotting();
                            if (!File.Exists(pdfPath) || new FileInfo(pdfPath).Length == 0)
                                throw new InvalidOperationException(LazyStrings.oP());
                            log("打印完成: " + pdfPath);
                        }
                        else
                        {
                            log(string.Format("匹配 {0} 个框，使用音何布局內核一次批量打印。", frames.Count));
                            // Grouped multi-page plotting is used only when CanPlotAsOneDocument
                            // accepts every frame; otherwise the reason is logged and each frame
                            // gets its own page.
                            if (this.CanPlotAsOneDocument(frames))
                                this.PlotGroupedDocuments(db, plotter, frames, filePath, pdfPath, device);
                            else
                            {
                                log(LazyStrings.oq() + this.DescribeSplitReason(frames));
                                this.PlotSeparatePages(db, plotter, frames, filePath, pdfPath, device);
                            }
                        }
                    }
                }
            }
            finally
            {
                try { doc.CloseAndDiscard(); }
                catch (Exception ex) { log("关闭文档失败: " + ex.Message); }
            }
        }

        // ============================================================
        // 已识别图框的数据库直接输出PDF
        // ============================================================
        public string PlotToPdf(Database db, List<SheetInfo> sheets, string sourcePath, string pdfPath, bool deferMerge = false)
        {
            // Entry point for callers that already hold a database and detected sheets; it neither
            // opens nor closes documents and does not analyse frames. With deferMerge set to true,
            // the PDF paths return null and leave their last step for TakePendingResult.
            this.deferLastMerge = deferMerge;
            this.lastPrintMerge = null;
            object oldBgPlot = AcadApp.GetSystemVariable("BACKGROUNDPLOT");
            AcadApp.SetSystemVariable("BACKGROUNDPLOT", (short)0);
            try
            {
                string device = this.ResolveDeviceName(this.deviceName);
                LayerStateOverride layerOverride = null;
                BlueprintColorScope colorScope = null;
                BatchPlotter plotter = null;
                try
                {
                    // The scopes are created by hand rather than with using, so the finally block
                    // can time and report each disposal. Only the objects already created before a
                    // failure are disposed, in the order plotter, colours, layers, which is the
                    // reverse of creation.
                    layerOverride = LayerStateOverride.ForceLayers(db, outputOptions, log);
                    colorScope = BlueprintColorScope.ApplyBlueprintColors(db, outputOptions, log);
                    plotter = new BatchPlotter(log, this.ResolvePlotStyle(null), device, outputOptions);
                    // With an empty list on a PDF device, CanPlotAsOneDocument returns false.
                    // PlotSeparatePages then plots nothing, and its merge step throws because no
                    // valid pages exist.
                    if (IsPdfDevice(device))
                    {
                        if (this.CanPlotAsOneDocument(sheets))
                            return this.PlotGroupedDocuments(db, plotter, sheets, sourcePath, pdfPath, device);
                        log(LazyStrings.oq() + this.DescribeSplitReason(sheets));
                        return this.PlotSeparatePages(db, plotter, sheets, sourcePath, pdfPath, device);
                    }
                    return this.PlotFramesToDevice(db, plotter, sheets, device);
                }
                finally
                {
                    if (plotter != null)
                    {
                        StatusChanged?.Invoke(LazyStrings.oU());
                        // Each disposal reports a status first and then logs its elapsed
                        // milliseconds, so slow cleanup shows up in the log.
                        Stopwatch watch = Stopwatch.StartNew();
                        plotter.Dispose();
                        log(string.Format(LazyStrings.ou(), watch.ElapsedMilliseconds));
                    }
                    if (colorScope != null)
                    {
                        StatusChanged?.Invoke(LazyStrings.oV());
                        Stopwatch watch = Stopwatch.StartNew();
                        colorScope.Dispose();
                        log(string.Format(LazyStrings.ov(), watch.ElapsedMilliseconds));
                    }
                    if (layerOverride != null)
                    {
                        StatusChanged?.Invoke(LazyStrings.oW());
                        Stopwatch watch = Stopwatch.StartNew();
                        layerOverride.Dispose();
                        log(string.Format(LazyStrings.ow(), watch.ElapsedMilliseconds));
                    }
                }
            }
            finally
            {
                // Outer restore of BACKGROUNDPLOT, which runs after all three scopes have been
                // disposed.
                AcadApp.SetSystemVariable("BACKGROUNDPLOT", oldBgPlot);
            }
        }

        // ============================================================
        // 非PDF设备: 逐个图框直接送打印机
        // ============================================================
        private string PlotFramesToDevice(Database db, BatchPlotter plotter, List<SheetInfo> sheets, string device)
        {
            // Any failure stops the remaining frames. The exception is rewrapped with the 1-based
            // frame number and device name, and the original is kept as the inner exception.
            // Progress is reported only after a frame succeeds.
            if (sheets == null || sheets.Count == 0)
                throw new InvalidOperationException(LazyStrings.oX());
            int index = 0;
            foreach (SheetInfo sheet in sheets)
            {
                index++;
                try
                {
                    // This is the only call in the class that passes false, so the oversize
                    // handling against the device's largest paper applies only when plotting to a
                    // print device.
                    var size = this.GetPlotSize(sheet, device, false);
                    Extents2d window = new Extents2d(
                        sheet.Extents.MinPoint.X, sheet.Extents.MinPoint.Y,
                        sheet.Extents.MaxPoint.X, sheet.Extents.MaxPoint.Y);
                    // Narrows the frame extents to the layout's content area before the window is
                    // used.
                    window = this.ApplyContentArea(sheet, window);
                    // The window scope and the hidden entities are undone right after each frame
                    // is plotted, before the next frame starts.
                    using (plotter.ApplyWindowScope(sheet, window))
                    using (EntityHider.Hide(db, sheet, outputOptions.DoNotPrintOuterFrame))
                    {
                        plotter.PlotExtents(db, window, size.Width, size.Height,
                            outputOptions.ResolveFor(sheet, plotStyle, true).PaperName, sheet.SheetId, size.Scale);
                    }
                    log(string.Format(LazyStrings.ox(), index, device));
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(string.Format(LazyStrings.oY(), index, device, ex.Message), ex);
                }
                Progress?.Invoke(index, sheets.Count);
            }
            // Plotting is ended once, after all frames. The returned text is a message prefix plus
            // the device name, not a file path.
            plotter.EndPlotting();
            log(string.Format(LazyStrings.oy(), sheets.Count, device));
            return LazyStrings.GetString425() + device;
        }

        // ============================================================
        // 纸张尺寸: 检查设备最大纸张, 超出时按设置处理
        // ============================================================
        private (double Width, double Height, double Scale) GetPlotSize(SheetInfo sheet, string device, bool skipDeviceCheck)
        {
            // The sides are normalised so that width is the longer one and height the shorter. For
            // example, paper given as 297 × 420 becomes width 420 and height 297.
            PaperLayout paper = outputOptions.ResolveFor(sheet, plotStyle, true).Paper;
            double width = paper.Width;
            double height = paper.Height;
            double scale = paper.Scale;
            double first = width;
            double second = height;
            width = Math.Max(first, second);
            height = Math.Min(first, second);
            // A non-positive side, or a call that skips the device check, returns the normalised
            // size with the layout scale unchanged.
            if (width <= 0d || height <= 0d || skipDeviceCheck)
                return (width, height, scale);

            try
            {
                var largest = PaperSizeCache.FindLargestPaper(true, device);
                // When no usable largest paper is found, the normalised size is returned but the
                // scale is reset to 0.
                if (largest.Item1 == null || largest.Item2 <= 0d || largest.Item3 <= 0d)
                    return (width, height, 0d);
                // A tolerance of 2 units applies to each side. For example, 841 × 594 against a
                // largest paper of 840 × 594 still fits, because 841 ≤ 842.
                if (width <= largest.Item2 + 2d && height <= largest.Item3 + 2d)
                    return (width, height, scale);

                string requested = string.Format(LazyStrings.oZ(), Math.Round(width), Math.Round(height));
                string available = string.Format(LazyStrings.oZ(), Math.Round(largest.Item2), Math.Round(largest.Item3));
                // Reject throws, and Shrink returns the largest paper size. Shrink keeps a
                // positive layout scale; otherwise the scale is largest.Item2 divided by the
                // frame's longer side, for example 420 / 1189 ≈ 0.353, or 0 for an empty frame.
                // Any other mode returns the largest paper with scale 0.
                if (outputOptions.Oversize == OversizeMode.Reject)
                    throw new InvalidOperationException(LazyStrings.oz() + requested + LazyStrings.PA() + device + LazyStrings.Pa() + available + LazyStrings.PB());
                if (outputOptions.Oversize == OversizeMode.Shrink)
                {
                    double frameSize = Math.Max(sheet.Width, sheet.Height);
                    double fitScale = scale > 0d ? scale : frameSize > 0d ? largest.Item2 / frameSize : 0d;
                    log(LazyStrings.Pb() + requested + LazyStrings.PC() + device + LazyStrings.Pc() + available + LazyStrings.PD());
                    return (largest.Item2, largest.Item3, fitScale);
                }
                log(LazyStrings.Pb() + requested + LazyStrings.PC() + device + LazyStrings.Pc() + available + LazyStrings.Pd());
                return (largest.Item2, largest.Item3, 0d);
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(LazyStrings.PE() + device + LazyStrings.Pe() + ex.Message, ex);
            }
        }

        // ============================================================
        // PDF: 每张单独打印到临时文件, 完成后合并或拆分
        // ============================================================
        private string PlotSeparatePages(Database db, BatchPlotter plotter, List<SheetInfo> sheets, string sourcePath, string pdfPath, string device)
        {
            // Pages go into a uniquely named GUID folder next to the target PDF. One bad sheet is
            // recorded in failures instead of aborting, so the later merge can still produce
            // output from the sheets that plotted.
            FileSafety.EnsureDiskSpace(pdfPath, MinFreeDiskBytes);
            string tempFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(pdfPath)),
                LazyStrings.PF() + Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempFolder);
            List<string> pagePaths = new List<string>();
            List<SheetInfo> pageSheets = new List<SheetInfo>();
            List<Dimensions> pageSizes = new List<Dimensions>();
            // Each entry records the page file, its 1-based number and sheet, whether it should be
            // resized, and the target page width and height in points.
            var pending = new List<(string Path, int Index, SheetInfo Sheet, bool Resize, double Width, double Height)>();
            List<string> failures = new List<string>();
            int index = 0;
            foreach (SheetInfo sheet in sheets)
            {
                // Cancellation is checked before each sheet is plotted.
                if (CancelRequested != null && CancelRequested())
                    throw new OperationCanceledException(LazyStrings.Pf());
                index++;
                Extents2d window = new Extents2d(
                    sheet.Extents.MinPoint.X, sheet.Extents.MinPoint.Y,
                    sheet.Extents.MaxPoint.X, sheet.Extents.MaxPoint.Y);
                window = this.ApplyContentArea(sheet, window);
                // Page file names come from a format string filled with the 1-based sheet number.
                string pagePath = Path.Combine(tempFolder, string.Format(LazyStrings.oS(), index));
                FileSafety.EnsureDiskSpace(pagePath, MinFreeDiskBytes);
                try
                {
                    // Passing true means the PDF paths use the layout's paper size as it is,
                    // without checking it against a device.
                    var size = this.GetPlotSize(sheet, device, true);
                    // Landscape sheets whose layout source is Auto, with no white margin, are
                    // plotted from their layout by sheet id instead of by window, and are never
                    // resized. Progress is called here because continue skips the call at the end
                    // of the loop.
                    if (sheet.IsLandscape && outputOptions.ResolveFor(sheet, plotStyle, true).PlotKind == LayoutSource.Auto && outputOptions.WhiteMarginMm <= 0d)
                    {
                        plotter.PlotLayout(db, sheet.SheetId, pagePath, outputOptions.ResolveFor(sheet, plotStyle, true).PaperName);
                        pending.Add((pagePath, index, sheet, false, 0d, 0d));
                        Progress?.Invoke(index, sheets.Count);
                        continue;
                    }
                    using (plotter.ApplyWindowScope(sheet, window))
                    using (EntityHider.Hide(db, sheet, outputOptions.DoNotPrintOuterFrame))
                    {
                        plotter.PlotView(db, window, pagePath, size.Width, size.Height,
                            outputOptions.ResolveFor(sheet, plotStyle, true).PaperName, sheet.SheetId, size.Scale);
                    }
                    // Resizing is requested only in Frame page-size mode and only when both plot
                    // sides are positive.
                    bool resize = outputOptions.PdfPageSize == PdfPageSizeMode.Frame && size.Width > 0d && size.Height > 0d;
                    bool landscape = outputOptions.ResolveFor(sheet, plotStyle, true).IsLandscape;
                    // The orientation decides which side becomes the page width. For example, 420
                    // × 297 in landscape gives about 1190.55 × 841.89 points, and in portrait the
                    // two values swap.
                    double pageWidth = (landscape ? size.Width : size.Height) * PointsPerMm;
                    double pageHeight = (landscape ? size.Height : size.Width) * PointsPerMm;
                    pending.Add((pagePath, index, sheet, resize, pageWidth, pageHeight));
                }
                catch (Exception ex)
                {
                    // A failed sheet is logged and added to failures, and Progress is still
                    // reported for it below.
                    failures.Add(string.Format(LazyStrings.PG(), index, ex.Message));
                    log(string.Format(LazyStrings.os(), index, ex.Message));
                }
                Progress?.Invoke(index, sheets.Count);
            }

            StatusChanged?.Invoke(LazyStrings.Pg());
            Stopwatch timer = Stopwatch.StartNew();
            try
            {
                // If ending the plot fails, the temporary folder is deleted and the exception is
                // rethrown; no merge is attempted.
                plotter.EndPlotting();
            }
            catch
            {
                try { Directory.Delete(tempFolder, true); }
                catch { }
                throw;
            }
            log(string.Format(LazyStrings.PH(), timer.ElapsedMilliseconds));

            // completed controls what happens to the temporary folder. After a successful merge
            // the folder is deleted; after a failure it is kept, with the exception text written
            // into it.
            bool completed = false;
            // The pages are validated only when this step runs, which may be now or later through
            // TakePendingResult. A missing or empty file, or a file without the %PDF- header,
            // becomes a failure entry, and only the valid pages are passed to WriteOutput.
            Func<string> merge = () =>
            {
                timer.Restart();
                try
                {
                    foreach (var page in pending)
                    {
                        if (!File.Exists(page.Path) || new FileInfo(page.Path).Length == 0L)
                        {
                            failures.Add(string.Format(LazyStrings.acF(), page.Index));
                        }
                        else if (!HasPdfHeader(page.Path))
                        {
                            failures.Add(string.Format(LazyStrings.acf(), page.Index, device) + LazyStrings.acG());
                        }
                        else
                        {
                            try
                            {
                                pagePaths.Add(page.Path);
                                pageSheets.Add(page.Sheet);
                                pageSizes.Add(page.Resize ? new Dimensions(page.Width, page.Height) : null);
                            }
                            catch (Exception ex)
                            {
                                failures.Add(string.Format(LazyStrings.acg(), page.Index, ex.Message));
                            }
                        }
                    }
                    foreach (string failure in failures)
                        log(failure);
                    // With no valid page at all, the step throws and includes the last recorded
                    // failure. If at least one page is valid, output is written and the failures
                    // are only logged.
                    if (pagePaths.Count == 0)
                    {
                        string lastFailure = failures.Count > 0 ? failures[failures.Count - 1] : LazyStrings.acH();
                        throw new InvalidOperationException(LazyStrings.ach() + device + LazyStrings.LookupString993() + lastFailure);
                    }
                    // The unique name is chosen when the merge runs, so an existing file is not
                    // overwritten; a changed name is logged.
                    string outputPath = FileNameHelper.GetUniqueFileName(pdfPath, null);
                    if (!string.Equals(outputPath, pdfPath, StringComparison.OrdinalIgnoreCase))
                        log(LazyStrings.acI() + Path.GetFileName(outputPath));
                    log(string.Format(LazyStrings.aci(), timer.ElapsedMilliseconds));
                    timer.Restart();
                    string result = this.WriteOutput(pagePaths, pageSheets, outputPath, pageSizes);
                    log(string.Format(LazyStrings.acJ(), timer.ElapsedMilliseconds));
                    completed = true;
                    return result;
                }
                catch (Exception ex)
                {
                    log(LazyStrings.ot() + ex.Message);
                    log(LazyStrings.acj() + tempFolder);
                    try
                    {
                        File.WriteAllText(Path.Combine(tempFolder, LazyStrings.acK()), ex.ToString());
                    }
                    catch
                    {
                    }
                    throw;
                }
                finally
                {
                    if (completed)
                    {
                        try { Directory.Delete(tempFolder, true); }
                        catch { }
                    }
                }
            };

            // With deferral on, the whole merge waits in lastPrintMerge and the method returns
            // null.
            if (deferLastMerge)
            {
                lastPrintMerge = merge;
                return null;
            }
            return merge();
        }

        /// <summary>
        /// All of these must hold: the list is not empty, there is no split mode, page sizing is
        /// not Frame, and no sheet is landscape. A single landscape sheet therefore sends the whole
        /// file down the separate-pages path.
        /// </summary>
        private bool CanPlotAsOneDocument(IList<SheetInfo> sheets)
        {
            if (sheets == null || sheets.Count == 0) return false;
            if (outputOptions.PdfSplit != PdfSplitMode.None) return false;
            if (outputOptions.PdfPageSize == PdfPageSizeMode.Frame) return false;
            return sheets.All(sheet => !sheet.IsLandscape);
        }

        /// <summary>
        /// Checks the same conditions in the same order as CanPlotAsOneDocument. Both callers use
        /// it only after CanPlotAsOneDocument has returned false.
        /// </summary>
        private string DescribeSplitReason(IList<SheetInfo> sheets)
        {
            if (sheets == null || sheets.Count == 0) return LazyStrings.Ph();
            if (outputOptions.PdfSplit != PdfSplitMode.None) return LazyStrings.PI();
            if (outputOptions.PdfPageSize == PdfPageSizeMode.Frame) return LazyStrings.Pi();
            if (sheets.Any(sheet => sheet.IsLandscape)) return LazyStrings.PJ();
            return LazyStrings.Pj();
        }

        // ============================================================
        // PDF: 同纸型图框按组连续打印为多页文件, 再合并
        // ============================================================
        private string PlotGroupedDocuments(Database db, BatchPlotter plotter, IList<SheetInfo> sheets, string sourcePath, string pdfPath, string device)
        {
            // The output name is made unique before plotting starts. Every page of a group goes
            // into one multi-page PDF through PlotPages, which receives the page count, the
            // 1-based page number and a last-page flag.
            string outputPath = FileNameHelper.GetUniqueFileName(pdfPath, null);
            string tempFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath)),
                LazyStrings.PK() + Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempFolder);
            // GroupBy keeps keys in order of first appearance and keeps the original order within
            // each group. For example, keys A, B, A give groups A = {0, 2} and B = {1}, so the
            // merged order is sheets 0, 2, 1.
            List<IGrouping<string, IndexedFrame<SheetInfo, int>>> groups = sheets
                .Select((sheet, i) => new IndexedFrame<SheetInfo, int>(sheet, i))
                .GroupBy(item => this.GetGroupKey(item.frame, device))
                .ToList();
            List<string> groupPaths = new List<string>();
            List<string> bookmarks = new List<string>();
            try
            {
                for (int g = 0; g < groups.Count; g++)
                {
                    List<IndexedFrame<SheetInfo, int>> items = groups[g].ToList();
                    // The group file name is the 1-based group number, formatted by a format
                    // string, followed by an extension string.
                    string groupPath = Path.Combine(tempFolder, (g + 1).ToString(LazyStrings.Pk()) + LazyStrings.LoadString855());
                    groupPaths.Add(groupPath);
                    // Each group gets one bookmark, labelled from its first sheet and its original
                    // 1-based position.
                    bookmarks.Add(BuildBookmarkLabel(items[0].frame, items[0].index + 1));
                    for (int p = 0; p < items.Count; p++)
                    {
                        if (CancelRequested != null && CancelRequested())
                            throw new OperationCanceledException(LazyStrings.Pf());
                        SheetInfo sheet = items[p].frame;
                        Extents2d window = new Extents2d(
                            sheet.Extents.MinPoint.X, sheet.Extents.MinPoint.Y,
                            sheet.Extents.MaxPoint.X, sheet.Extents.MaxPoint.Y);
                        window = this.ApplyContentArea(sheet, window);
                        var size = this.GetPlotSize(sheet, device, true);
                        using (plotter.ApplyWindowScope(sheet, window))
                        using (EntityHider.Hide(db, sheet, outputOptions.DoNotPrintOuterFrame))
                        {
                            plotter.PlotPages(db, window, groupPath, items.Count, p + 1, p == items.Count - 1,
                                size.Width, size.Height, outputOptions.ResolveFor(sheet, plotStyle, true).PaperName,
                                sheet.SheetId, size.Scale);
                        }
                        // Progress reports the sheet's original position, so values can arrive out
                        // of order when grouping reorders the sheets.
                        Progress?.Invoke(items[p].index + 1, sheets.Count);
                    }
                }
                // Plotting is ended once. The header of each group file is checked, the files are
                // merged with bookmarks when enabled, and the merged file is checked too; a bad
                // header throws InvalidDataException.
                plotter.EndPlotting();
                foreach (string path in groupPaths)
                    if (!HasPdfHeader(path)) throw new InvalidDataException(LazyStrings.InvalidPdfHeaderMessage() + path);
                PdfMerger.MergeWithBookmarks(groupPaths, outputPath, outputOptions.CreatePdfBookmarks ? bookmarks : null);
                if (!HasPdfHeader(outputPath)) throw new InvalidDataException(LazyStrings.InvalidPdfHeaderMessage() + outputPath);
            }
            finally
            {
                // The temporary folder is deleted whether the method succeeds or fails. Only the
                // closing log message and the returned path are postponed when deferral is on.
                try { Directory.Delete(tempFolder, true); }
                catch { }
            }

            Func<string> complete = () =>
            {
                log(string.Format(LazyStrings.ack(), sheets.Count, outputPath));
                return outputPath;
            };
            if (deferLastMerge)
            {
                lastPrintMerge = complete;
                return null;
            }
            return complete();
        }

        private string GetGroupKey(SheetInfo sheet, string device)
        {
            // Two sheets share a group only if their sheet id, formatted width, height, scale,
            // paper name and orientation all match. The invariant culture keeps the number
            // formatting the same across locales.
            var size = this.GetPlotSize(sheet, device, true);
            SheetLayout layout = outputOptions.ResolveFor(sheet, plotStyle, true);
            return string.Join(LazyStrings.LookupString959(), new string[]
            {
                sheet.SheetId.ToString(),
                size.Width.ToString(LazyStrings.PL(), CultureInfo.InvariantCulture),
                size.Height.ToString(LazyStrings.PL(), CultureInfo.InvariantCulture),
                size.Scale.ToString(LazyStrings.PL(), CultureInfo.InvariantCulture),
                layout.PaperName ?? LazyStrings.GetString42(),
                layout.IsLandscape ? LazyStrings.PM() : LazyStrings.Pl()
            });
        }

        private Extents2d ApplyContentArea(SheetInfo sheet, Extents2d window)
        {
            // A window with zero or negative width or height is returned unchanged.
            double width = window.MaxPoint.X - window.MinPoint.X;
            double height = window.MaxPoint.Y - window.MinPoint.Y;
            if (width <= 0d || height <= 0d) return window;
            // The original max corner is discarded. The new box starts at the min corner offset by
            // ContentLeft and ContentTop and spans ContentWidth × ContentHeight. For example, min
            // (1000, 2000), offsets 25 and 5, and size 390 × 287 give (1025, 2005)–(1415, 2292).
            SheetLayout layout = outputOptions.ResolveFor(sheet, plotStyle, true);
            double left = window.MinPoint.X + layout.ContentLeft;
            double bottom = window.MinPoint.Y + layout.ContentTop;
            return new Extents2d(left, bottom, left + layout.ContentWidth, bottom + layout.ContentHeight);
        }

        // ============================================================
        // 输出: 按设置逐张复制、分组合并或合并为一个PDF
        // ============================================================
        private string WriteOutput(IList<string> pagePaths, IList<SheetInfo> sheets, string outputPath, IList<Dimensions> pageSizes = null)
        {
            // Bookmark labels are built for every page up front. pagePaths, sheets, pageSizes and
            // labels are read by the same index, so they must have the same length and order; the
            // merge step builds them together to keep that true.
            List<string> labels = sheets.Select((sheet, i) => BuildBookmarkLabel(sheet, i + 1)).ToList();
            string folder = Path.GetDirectoryName(outputPath);
            string baseName = Path.GetFileNameWithoutExtension(outputPath);

            // In PerSheet mode, each page is resized when requested, then copied under a unique
            // name built from the template. The subtitle falls back to the layout name, and the
            // method returns the folder rather than a file.
            if (outputOptions.PdfSplit == PdfSplitMode.PerSheet)
            {
                int copied = 0;
                for (int i = 0; i < pagePaths.Count; i++)
                {
                    SheetInfo sheet = sheets[i];
                    string fileName = FileNameBuilder.BuildFileName(outputOptions.SinglePdfNameTemplate, baseName, i + 1,
                        sheet != null ? sheet.Status : null,
                        sheet != null ? sheet.StatusText : null,
                        this.SizeLabel(sheet),
                        (sheet != null ? sheet.Subtitle : null) ?? (sheet != null ? sheet.LayoutName : null));
                    string target = Path.Combine(folder, fileName + LazyStrings.LoadString855());
                    target = FileNameHelper.GetUniqueFileName(target, null);
                    StatusChanged?.Invoke(string.Format(LazyStrings.Pm(), i + 1, pagePaths.Count));
                    if (pageSizes != null && pageSizes[i] != null)
                        PdfPageProcessor.ResizePageToSize(pagePaths[i], pageSizes[i].Width, pageSizes[i].Height);
                    // Copying never overwrites, and GetUniqueFileName has already chosen a free
                    // name.
                    File.Copy(pagePaths[i], target, false);
                    copied++;
                    log(LazyStrings.PN() + target);
                }
                log(string.Format(LazyStrings.Pn(), copied));
                return folder;
            }

            // Pages are grouped by SplitKey, and each group is merged into its own file named from
            // the base name plus the sanitised key. The method returns the first group file, or
            // the folder when there are no groups.
            if (outputOptions.PdfSplit == PdfSplitMode.ByHeight || outputOptions.PdfSplit == PdfSplitMode.BySize || outputOptions.PdfSplit == PdfSplitMode.ByScale)
            {
                List<IGrouping<string, int>> groups = Enumerable.Range(0, pagePaths.Count)
                    .GroupBy(i => this.SplitKey(sheets[i]))
                    .ToList();
                int total = 0;
                string firstPath = null;
                foreach (IGrouping<string, int> group in groups)
                {
                    string suffix = SanitizeFileName(group.Key);
                    string target = FileNameHelper.GetUniqueFileName(
                        Path.Combine(folder, baseName + LazyStrings.GetString61() + suffix + LazyStrings.LoadString855()), null);
                    List<string> groupPaths = group.Select(i => pagePaths[i]).ToList();
                    List<string> groupLabels = group.Select(i => labels[i]).ToList();
                    int pages = PdfMerger.MergeCore(groupPaths, target,
                        outputOptions.CreatePdfBookmarks ? groupLabels : null,
                        pageSizes == null ? null : group.Select(i => pageSizes[i]).ToList(),
                        StatusChanged);
                    total += pages;
                    if (firstPath == null) firstPath = target;
                    log(string.Format(LazyStrings.PO(), pages, target));
                }
                log(string.Format(LazyStrings.Po(), groups.Count, total));
                return firstPath ?? folder;
            }

            // Without a split mode, all pages are merged into outputPath, which was made unique by
            // the caller.
            int pageCount = PdfMerger.MergeCore(pagePaths, outputPath,
                outputOptions.CreatePdfBookmarks ? labels : null, pageSizes, StatusChanged);
            log(string.Format(LazyStrings.oT(), pageCount, outputPath));
            return outputPath;
        }

        private string SplitKey(SheetInfo sheet)
        {
            if (outputOptions.PdfSplit == PdfSplitMode.ByHeight) return this.HeightLabel(sheet);
            if (outputOptions.PdfSplit == PdfSplitMode.BySize) return this.SizeLabel(sheet);
            // Any mode other than ByHeight and BySize falls back to the scale label; WriteOutput
            // calls this only for the three split modes.
            return this.ScaleLabel(sheet);
        }

        private static string BuildBookmarkLabel(SheetInfo sheet, int number)
        {
            // Status and status text are trimmed. If both are present they are joined with a
            // separator; if only one is present it is used alone; if neither is present, a
            // numbered fallback label is returned. A null sheet takes the fallback.
            string status = ((sheet != null ? sheet.Status : null) ?? LazyStrings.GetString42()).Trim();
            string statusText = ((sheet != null ? sheet.StatusText : null) ?? LazyStrings.GetString42()).Trim();
            if (!string.IsNullOrWhiteSpace(status) && !string.IsNullOrWhiteSpace(statusText))
                return status + LazyStrings.GetString78() + statusText;
            if (!string.IsNullOrWhiteSpace(status)) return status;
            if (!string.IsNullOrWhiteSpace(statusText)) return statusText;
            return string.Format(LazyStrings.PP(), number);
        }

        private string SizeLabel(SheetInfo sheet)
        {
            // A null sheet gets a fixed label, so pages without a sheet still fall into one group.
            if (sheet == null) return LazyStrings.Pp();
            return outputOptions.ResolveFor(sheet, plotStyle, true).FormatSize;
        }

        private string HeightLabel(SheetInfo sheet)
        {
            if (sheet == null) return LazyStrings.PQ();
            // Uses the layout's paper height as stored, not the orientation-normalised height from
            // GetPlotSize, rounded to 3 decimals in invariant culture. For example, 297.0004 gives
            // "297" between the prefix and suffix.
            double height = outputOptions.ResolveFor(sheet, plotStyle, true).Paper.Height;
            if (height <= 0d) return LazyStrings.PQ();
            return LazyStrings.Pq() + Math.Round(height, 3).ToString(CultureInfo.InvariantCulture) + LazyStrings.PR();
        }

        private string ScaleLabel(SheetInfo sheet)
        {
            if (sheet == null) return LazyStrings.Pr();
            double ratio = outputOptions.ResolveFor(sheet, plotStyle, true).Scale;
            if (ratio <= 0d) return LazyStrings.Pr();
            // The ratio snaps to the nearest integer when it is within max(0.02, 1.5% of that
            // integer). For example, 99.4 snaps to 99 because the tolerance is 1.485, and 2.03
            // snaps to 2 because the tolerance is 0.03. A ratio of 0.5 rounds to 0 under banker's
            // rounding, so with a tolerance of 0.02 it stays 0.5.
            double rounded = Math.Round(ratio);
            if (Math.Abs(ratio - rounded) <= Math.Max(0.02, rounded * 0.015))
                ratio = rounded;
            return LazyStrings.PS() + ratio.ToString(LazyStrings.LookupString1162(), CultureInfo.InvariantCulture);
        }

        private static string SanitizeFileName(string value)
        {
            // Blank input gets a fallback. Characters that are invalid in file names become '_',
            // and the result is cut to 48 characters to keep the split file names short.
            string result = string.IsNullOrWhiteSpace(value) ? LazyStrings.Ps() : value.Trim();
            foreach (char invalid in Path.GetInvalidFileNameChars())
                result = result.Replace(invalid, '_');
            result = result.Replace('×', 'x').Replace(':', '比');
            return result.Length > 48 ? result.Substring(0, 48) : result;
        }

        private static bool IsPdfDevice(string device)
        {
            // Matches when the device name contains a marker string, compared case-insensitively;
            // a null or blank name is never treated as a PDF device.
            return !string.IsNullOrWhiteSpace(device) && device.IndexOf(LazyStrings.LoadString472(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private string ResolveDeviceName(string device)
        {
            // A blank name becomes a built-in default device. The chosen name is logged on every
            // call.
            string result = string.IsNullOrWhiteSpace(device) ? LazyStrings.LoadString483() : device.Trim();
            log(LazyStrings.PT() + result);
            return result;
        }

        private string ResolvePlotStyle(string styleOverride)
        {
            // Blueprint blue lines force a null style regardless of any override. Both callers
            // pass null, so in practice the configured plotStyle is used.
            if (outputOptions.BlueprintBlueLines) return null;
            return string.IsNullOrWhiteSpace(styleOverride) ? plotStyle : styleOverride;
        }

        /// <summary>
        /// Reads the first 5 bytes and compares them with the %PDF- signature. A short file or any
        /// I/O error gives false rather than an exception.
        /// </summary>
        private static bool HasPdfHeader(string path)
        {
            try
            {
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] header = new byte[5];
                    return stream.Read(header, 0, header.Length) == header.Length
                        && header[0] == '%' && header[1] == 'P' && header[2] == 'D' && header[3] == 'F' && header[4] == '-';
                }
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>A frame paired with its position in the list it came from.</summary>
    internal sealed class IndexedFrame<TFrame, TIndex>
    {
        /// <summary>
        /// The sheet together with its index in the original list, read directly by
        /// PlotGroupedDocuments so that bookmarks and Progress keep the original numbering after
        /// grouping.
        /// </summary>
        public readonly TFrame frame;
        public readonly TIndex index;

        public IndexedFrame(TFrame frame, TIndex index)
        {
            this.frame = frame;
            this.index = index;
        }
    }
}
