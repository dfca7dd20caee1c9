/*
 * Gives the workbench a database to render sheets from, in one of three ways: the live document, a
 * snapshot read into a side database when the core console is used, or a snapshot opened as a
 * desktop document. Each way comes with a lock factory and a release action that the caller must
 * run when it is done. Render fingerprints combine sheet and output state with hashes of the
 * device file, PMP files, plot style and every font file or registered face that the drawing's
 * text styles reach. Font lookups are cached per source and options, and a cache is rebuilt when
 * its watch signature changes. The remaining methods handle operator actions: confirming printer
 * submissions, scheduling reprints, toggling busy state, running pending sheets in order and
 * exporting a CSV list.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.PlottingServices;
using WinForms = System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CadBatchPrint.Core;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : WinForms.Form
    {
        /// <summary>
        /// Makes the source's live document active so rendering runs against it, and returns a
        /// context whose lock is a LivePrintScope on that document. The previously active document
        /// is captured before switching. Release marks visual markers dirty and switches back only
        /// when activation actually changed documents, so a null or identical previous document is
        /// left alone.
        /// </summary>
        private WorkbenchRenderContext OpenLiveRenderContext(WorkbenchSource source)
        {
            var doc = RequireLiveWorkbenchDocument(source);
            var previous = Application.DocumentManager.MdiActiveDocument;
            if (!ReferenceEquals(previous, doc)) Application.DocumentManager.MdiActiveDocument = doc;
            RefreshVisualMarkers(null, null);
            return new WorkbenchRenderContext
            {
                Database = doc.Database,
                AcquireLock = () => new LivePrintScope(doc),
                Release = () =>
                {
                    _visualMarkersDirty = true;
                    if (previous != null && !ReferenceEquals(previous, doc))
                        Application.DocumentManager.MdiActiveDocument = previous;
                }
            };
        }

        /// <summary>
        /// In console mode the snapshot is read into a side database that has no document, so
        /// AcquireLock returns null and Release disposes the database. Once the context is
        /// returned, the caller owns the database. If any step fails before that, the database is
        /// disposed here and the exception is rethrown. Outside console mode the work is delegated
        /// to the desktop path.
        /// </summary>
        private WorkbenchRenderContext OpenWorkbenchRenderContext(string snapshotPath)
        {
            if (!WorkbenchUsesCoreConsole()) return OpenWorkbenchDesktopRenderContext(snapshotPath);
            var database = new Autodesk.AutoCAD.DatabaseServices.Database(false, true);
            try
            {
                // The file is opened for read with sharing allowed. CloseInput(true) then reads
                // the whole drawing in before xrefs are resolved and images loaded.
                database.ReadDwgFile(snapshotPath, Autodesk.AutoCAD.DatabaseServices.FileOpenMode.OpenForReadAndAllShare,
                    true, null);
                database.CloseInput(true);
                database.ResolveXrefs(false, false);
                // Raster definitions are loaded with this database as the working database. The
                // prior working database is put back in the finally block even if loading throws.
                var savedWorkingDatabase = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
                try
                {
                    Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase = database;
                    var imageDictionary = Autodesk.AutoCAD.DatabaseServices.RasterImageDef.GetImageDictionary(database);
                    if (!imageDictionary.IsNull)
                    {
                        using (var transaction = database.TransactionManager.StartTransaction())
                        {
                            var dictionary = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)transaction.GetObject(
                                imageDictionary, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                            foreach (Autodesk.AutoCAD.DatabaseServices.DBDictionaryEntry entry in dictionary)
                            {
                                var definition = transaction.GetObject(entry.Value,
                                    Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)
                                    as Autodesk.AutoCAD.DatabaseServices.RasterImageDef;
                                // Entries that are not raster definitions, or that are already
                                // loaded, are skipped. Only unloaded definitions are upgraded to
                                // write and loaded, so their images appear in the render.
                                if (definition == null || definition.IsLoaded) continue;
                                definition.UpgradeOpen(); definition.Load();
                            }
                            // The commit ends the transaction in which definitions were opened for
                            // write and loaded.
                            transaction.Commit();
                        }
                    }
                }
                finally
                {
                    Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase = savedWorkingDatabase;
                }
                return new WorkbenchRenderContext
                {
                    Database = database,
                    AcquireLock = () => null,
                    Release = database.Dispose
                };
            }
            catch
            {
                database.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens the snapshot as a desktop document and activates it. Release closes the document
        /// without saving and logs a close failure instead of throwing. It then tries to reactivate
        /// the prior document, ignoring any error. The lock here is a real document lock.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private WorkbenchRenderContext OpenWorkbenchDesktopRenderContext(string snapshotPath)
        {
            var previousActiveDocument = Application.DocumentManager.MdiActiveDocument;
            var document = OpenWorkbenchSnapshot(snapshotPath);
            try
            {
                Application.DocumentManager.MdiActiveDocument = document;
                return new WorkbenchRenderContext
                {
                    Database = document.Database,
                    AcquireLock = () => document.LockDocument(),
                    Release = () =>
                    {
                        try { document.CloseAndDiscard(); }
                        catch (System.Exception ex) { Log("任务工作副本未能自动关闭：" + ex.Message); }
                        if (previousActiveDocument != null)
                        {
                            try { Application.DocumentManager.MdiActiveDocument = previousActiveDocument; }
                            catch { }
                        }
                    }
                };
            }
            catch
            {
                // If activation fails, the opened snapshot is closed before the original exception
                // is rethrown. Close errors are swallowed so they cannot replace that exception.
                try { document.CloseAndDiscard(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// The current frame is stored into the sheet state first so the fingerprint reflects it.
        /// The effective plot style is resolved with the given style. The ModuleVersionId of this
        /// assembly differs between builds, so a rebuilt assembly never matches fingerprints made
        /// by another build.
        /// </summary>
        private string WorkbenchRenderFingerprint(
            WorkbenchSheet sheet, BatchOutputOptions output, string printer, string style)
        {
            UpdateStoredFrame(sheet.State, sheet.Frame);
            var resolved = output.ResolveFor(sheet.Frame, style, true);
            return WorkbenchRenderSettings.ComputeFingerprint(output, sheet.Source.State, sheet.State,
                printer, resolved.PlotStyle,
                WorkbenchResourceIdentity(sheet, output, printer, style),
                typeof(BatchPrintForm).Assembly.ManifestModule.ModuleVersionId.ToString());
        }

        /// <summary>
        /// Acts only on selected sheets whose submission needs review; other selected sheets are
        /// ignored. The operator must confirm the listed sheets with OK. Each sheet is then
        /// resolved as printed or not printed, a note is written to LastError, and the task is
        /// refreshed and saved. Cancel leaves every state untouched.
        /// </summary>
        private void ResolveWorkbenchPrinterStatus(bool printed)
        {
            if (_batchRunning) return;
            var selected = SelectedWorkbenchSheets().Where(
                s => PrinterSubmissionState.NeedsReview(s.State)).ToList();
            if (selected.Count == 0)
            {
                WinForms.MessageBox.Show(this, "请选择提交状态待核对的图纸。", "核对打印结果");
                return;
            }
            var verb = printed ? "确认上次已出纸，本次不再提交" : "确认没有出纸，允许再次提交";
            if (WinForms.MessageBox.Show(this, "请先检查打印机队列和实际纸张。\n\n" + verb + "：\n" +
                string.Join("\n", selected.Select(s => s.Frame.DrawingNo + " " + s.Frame.DrawingName)),
                "核对 " + selected.Count + " 张图纸", WinForms.MessageBoxButtons.OKCancel,
                WinForms.MessageBoxIcon.Information) != WinForms.DialogResult.OK) return;
            foreach (var sheet in selected)
            {
                PrinterSubmissionState.Resolve(sheet.State, printed);
                sheet.State.LastError = printed ? "已人工核对上次出纸" : "已人工核对未出纸，可重试";
            }
            RefreshWorkbench();
            SaveWorkbenchTaskQuietly();
        }

        /// <summary>
        /// One sheet still needing review blocks the whole selection, and nothing is scheduled.
        /// Otherwise every selected sheet is scheduled for reprint and the task is saved.
        /// </summary>
        private void ReprintWorkbenchSelection()
        {
            if (_batchRunning) return;
            var selected = SelectedWorkbenchSheets();
            if (selected.Any(s => PrinterSubmissionState.NeedsReview(s.State)))
            {
                WinForms.MessageBox.Show(this, "所选图纸含提交状态待核对项。请先核对打印机队列和纸张，再选择“核对上次已出纸”或“核对上次未出纸”。",
                    "先核对打印结果");
                return;
            }
            foreach (var sheet in selected) PrinterSubmissionState.ScheduleReprint(sheet.State);
            RefreshWorkbench();
            SaveWorkbenchTaskQuietly();
        }

        /// <summary>
        /// Busy is forced on while automatic folder processing is active, so
        /// SetWorkbenchBusy(false) keeps controls locked in that mode. _batchRunning set here is
        /// the flag the other entry points check before acting.
        /// </summary>
        private void SetWorkbenchBusy(bool busy)
        {
            busy = busy || _automaticFolderActive;
            _batchRunning = busy;
            if (_recognitionPanel != null) _recognitionPanel.Enabled = !busy;
            foreach (var control in new WinForms.Control[]
                { _cboPrinter, _cboStyle, _rdoRowFirst, _rdoColFirst, _chkRightToLeft, _chkBottomToTop })
                control.Enabled = !busy;
            if (_workbenchLayout != null) _workbenchLayout.Enabled = !busy;
            foreach (var button in _workbenchNavigation) button.Enabled = !busy;
            foreach (var control in _wideSourceButtons.Concat(_compactSourceButtons)
                .Concat(_wideToolButtons).Concat(_compactToolButtons))
                control.Enabled = !busy;
            if (_workbenchPagePicker != null) _workbenchPagePicker.Enabled = !busy;
            if (_problemFilter != null) _problemFilter.Enabled = !busy;
            // Starting at index 1 leaves the first tab usable while busy.
            for (var i = 1; i < _tabs.TabPages.Count; i++) _tabs.TabPages[i].Enabled = !busy;
            // Submit is enabled only when the form is idle and at least one sheet is selected.
            if (_submitTask != null) _submitTask.Enabled = !busy && _workbenchSheets.Any(s => s.State.Selected);
            if (_cancelTask != null) _cancelTask.Visible = busy;
        }

        private async void OnWorkbenchRetryFailed(object sender, EventArgs e) => await ContinueWorkbenchQueue();

        /// <summary>
        /// The pending list is fixed at the start, and sheets run one at a time in list order. A
        /// non-cancellation failure on a sheet is logged, and the loop continues with the next
        /// sheet. Cancellation leaves the loop for the outer handler, and sheets already done keep
        /// their results.
        /// </summary>
        private async System.Threading.Tasks.Task ContinueWorkbenchQueue()
        {
            if (_batchRunning) return;
            var pending = _workbenchSheets.Where(s => PrintTaskWorkflow.NeedsPrint(s.State)).ToList();
            if (pending.Count == 0) return;
            SetWorkbenchBusy(true); _workbenchProgress.Value = 0;
            try
            {
                var totalSheets = _workbenchSheets.Count;
                for (int i = 0; i < pending.Count; i++)
                {
                    var sheet = pending[i];
                    // The number is the position in the full sheet list, not in the pending list.
                    // For example, the second pending sheet may show as sheet 7 of 20; its pending
                    // index and count are passed separately.
                    var number = _workbenchSheets.IndexOf(sheet) + 1;
                    var progress = new Progress<int>(p => WorkbenchProgress(number, totalSheets, sheet.Frame.DrawingNo, p));
                    try { await ProcessWorkbenchSheetAsync(sheet, progress, i + 1, pending.Count); }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        Log("图号 " + sheet.Frame.DrawingNo + " 出图失败：" + ex.Message);
                        // A sheet whose submission needs review keeps that state instead of
                        // becoming failed, so it still needs manual review before it can be
                        // retried.
                        if (!PrinterSubmissionState.NeedsReview(sheet.State))
                        {
                            sheet.State.State = "failed";
                            sheet.State.LastError = ex.Message;
                        }
                    }
                }
                RefreshWorkbench(); _workbenchProgress.Value = 100; WorkbenchStatus("任务执行完成");
            }
            catch (OperationCanceledException)
            {
                RefreshWorkbench(); WorkbenchStatus("任务已取消：已完成的成果会保留，请查看图纸列表的出图状态"); WinForms.MessageBox.Show(FindForm(), "任务已取消。", "取消任务");
            }
            catch (Exception ex)
            {
                RefreshWorkbench(); WorkbenchStatus("任务执行失败：" + ex.Message); WorkbenchError("任务执行失败", ex);
            }
            finally
            {
                // The automatic flag is cleared before SetWorkbenchBusy(false) because that method
                // ORs the flag in. In the other order the controls would stay disabled.
                _automaticFolderActive = false;
                SetWorkbenchBusy(false); _batchCancel = null;
            }
        }

        /// <summary>
        /// Writes one CSV row per sheet in workbench order, numbered from 1. Paper and scale come
        /// from the current output options and the selected style, so they show present settings
        /// rather than those used at print time. The UTF-8 byte order mark lets readers detect the
        /// encoding of the Chinese headers. Write errors are reported, not thrown.
        /// </summary>
        private void OnWorkbenchExportReport(object sender, EventArgs e)
        {
            using (var dialog = new WinForms.SaveFileDialog { Filter = "CSV 清单 (*.csv)|*.csv", FileName = _taskName + "-出图清单.csv" })
            {
                if (dialog.ShowDialog(this) != WinForms.DialogResult.OK) return;
                try
                {
                    var rows = new List<string> { "序号,原图,图号,图名,目标纸张,比例,检查状态,出图状态,错误,输出文件" };
                    var options = BuildBatchOutputOptions();
                    var index = 0;
                    foreach (var sheet in _workbenchSheets)
                    {
                        var effective = options.ResolveFor(sheet.Frame, SelectedStyle(), true);
                        var fields = new[] { (++index).ToString(), sheet.Source.State.DisplayName,
                            sheet.Frame.DrawingNo, sheet.Frame.DrawingName, effective.PaperLabel, effective.ScaleLabel,
                            sheet.State.Reviewed ? "已核对" : "未核对", SheetStatus(sheet), sheet.State.LastError,
                            string.Join("；", sheet.Source.State.OutputFiles ?? new List<string>()) };
                        rows.Add(string.Join(",", fields.Select(WorkbenchCsv)));
                    }
                    File.WriteAllLines(dialog.FileName, rows, new System.Text.UTF8Encoding(true));
                    Log("已导出清单：" + dialog.FileName);
                }
                catch (Exception ex) { WorkbenchError("导出结果清单失败", ex); }
            }
        }

        /// <summary>
        /// A null value becomes empty. A value starting with =, +, - or @ gets a leading apostrophe
        /// so a spreadsheet reads it as text, not as a formula. Quotes are then doubled and the
        /// field is wrapped in quotes. Example: -12"A becomes "'-12""A".
        /// </summary>
        private static string WorkbenchCsv(string value)
        {
            value = value ?? "";
            if (value.StartsWith("=") || value.StartsWith("+") || value.StartsWith("-") || value.StartsWith("@"))
                value = "'" + value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// With shell execute, the path opens in whatever handler the system associates with it.
        /// </summary>
        private static void OpenWorkbenchPath(string path)
        { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }

        /// <summary>
        /// Collects hashes of every print resource into a sorted, case-insensitive dictionary, so
        /// the serialized JSON has a stable key order whatever the insertion order. Any .pc3 device
        /// file or plot style file that cannot be found throws instead of producing a fingerprint.
        /// </summary>
        private string WorkbenchResourceIdentity(
            WorkbenchSheet sheet, BatchOutputOptions options, string printer, string style)
        {
            var resources = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var device = PlotConfigManager.Devices.Cast<PlotConfigInfo>().FirstOrDefault(
                p => string.Equals(p.DeviceName, printer, StringComparison.OrdinalIgnoreCase));
            string deviceFile = device == null ? "" : device.FullPath;
            // Only .pc3 printer names are treated as files and hashed. Any other printer is
            // recorded by name alone.
            if (printer.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(deviceFile))
                    deviceFile = ResolveWorkbenchResource(printer, "PrinterConfigPath",
                        DedicatedPlotterService.CurrentPlotterDirectory());
                if (!File.Exists(deviceFile)) throw new FileNotFoundException("无法核验当前出图设备文件，请检查设备配置。", printer);
                resources["device"] = PrintSourceIdentity.Capture(deviceFile).Sha256;
                var deviceSearch = ReadWorkbenchPreferencePath("PrinterDescPath");
                // Directories from PrinterDescPath and the PMP folder beside the device file are
                // deduplicated, and missing ones are dropped. Each key holds the full .pmp path,
                // so files with the same name in two directories are kept apart.
                foreach (var dir in deviceSearch.Split(';')
                    .Concat(new[] { Path.Combine(Path.GetDirectoryName(deviceFile), "PMP Files") })
                    .Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
                    foreach (var pmp in Directory.GetFiles(dir, "*.pmp"))
                        resources["pmp:" + pmp] = PrintSourceIdentity.Capture(pmp).Sha256;
            }
            else resources["device"] = printer ?? "";
            var resolved = options.ResolveFor(sheet.Frame, style, true);
            if (!string.IsNullOrWhiteSpace(resolved.PlotStyle))
            {
                var styleFile = ResolveWorkbenchResource(resolved.PlotStyle, "PrinterStyleSheetPath",
                    DedicatedPlotStyleService.CurrentPlotStyleDirectory());
                if (!File.Exists(styleFile)) throw new FileNotFoundException("无法核验打印样式文件，请检查样式资源。", resolved.PlotStyle);
                resources["style"] = PrintSourceIdentity.Capture(styleFile).Sha256;
            }
            AddWorkbenchFontIdentity(resources, sheet.Source.State, options);
            var identity = Newtonsoft.Json.JsonConvert.SerializeObject(resources);
            return identity;
        }

        /// <summary>
        /// The cache key serializes the snapshot hash, snapshot path, frozen dependencies and
        /// font-repair options, so equal inputs share a cache. A cached entry is reused only when a
        /// fresh watch signature equals the stored one. Sources that read the current document
        /// always rebuild. Each file then contributes its name plus a hash or "missing", and each
        /// face contributes its id plus the hashes of its files.
        /// </summary>
        private void AddWorkbenchFontIdentity(IDictionary<string, string> resources,
            PrintTaskSource source, BatchOutputOptions options)
        {
            string key = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                source.SnapshotSha256, source.SnapshotPath, source.FrozenDependencies,
                options.RepairFontsDuringPrint, options.PreferredShxFont, options.PreferredBigFont
            });
            WorkbenchFontCache cache;
            WorkbenchFontWatch watch = null;
            if (_workbenchFontNames.TryGetValue(key, out cache)) watch = CaptureWorkbenchFontWatch(cache);
            // cache == null is tested before watch.Signature because watch is only captured when a
            // cache was found.
            if (source.ReadCurrentDocument || cache == null || watch.Signature != cache.WatchSignature)
            {
                cache = BuildWorkbenchFontCache(source, options);
                watch = CaptureWorkbenchFontWatch(cache);
                cache.WatchSignature = watch.Signature;
                _workbenchFontNames[key] = cache;
            }
            foreach (var file in cache.Files)
                resources[file.Key] = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    file.Name,
                    state = string.IsNullOrWhiteSpace(file.Path) ? "missing" : watch.Files[Path.GetFullPath(file.Path)]
                });
            foreach (var face in cache.Faces) resources[face.Key] = face.Id + "|" + watch.Faces[face.Id];
        }

        /// <summary>
        /// For a live document, styles are read under a document lock and no repair runs. For a
        /// snapshot, the main drawing and each xref dependency, resolved relative to the snapshot
        /// folder, are read into side databases. Each is scanned before repair and again after
        /// repair, which runs on the main drawing only, so the recorded files and faces match what
        /// the print will use.
        /// </summary>
        private WorkbenchFontCache BuildWorkbenchFontCache(PrintTaskSource source, BatchOutputOptions options)
        {
            _workbenchFontCacheBuildCount++;
            var cache = new WorkbenchFontCache();
            if (source.ReadCurrentDocument)
            {
                var item = _workbenchSources.First(s => ReferenceEquals(s.State, source));
                var document = RequireLiveWorkbenchDocument(item);
                using (document.LockDocument())
                {
                    if (Path.IsPathRooted(document.Name)) cache.DrawingDirectories.Add(Path.GetDirectoryName(document.Name));
                    CollectWorkbenchFontStyles(document.Database, "main", cache, false, false);
                    CollectWorkbenchFontStyles(document.Database, "main", cache, true, false);
                }
                return cache;
            }
            if (options.RepairFontsDuringPrint)
                foreach (var faster in new[] { options.PreferredShxFont, options.PreferredBigFont,
                    "txt.shx", "simplex.shx", "romans.shx", "gbcbig.shx", "hztxt.shx", "hzfs.shx", "china.shx" })
                    cache.Names.Add(faster ?? "");
            var drawings = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("main", source.SnapshotPath) };
            foreach (var dependency in source.FrozenDependencies ?? new List<FrozenDrawingDependency>())
                if (string.Equals(dependency.Kind, "xref", StringComparison.OrdinalIgnoreCase))
                    drawings.Add(new KeyValuePair<string, string>(dependency.RelativePath,
                        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source.SnapshotPath), dependency.RelativePath))));
            foreach (var drawing in drawings)
            {
                cache.DrawingDirectories.Add(Path.GetDirectoryName(drawing.Value));
                using (var database = new Autodesk.AutoCAD.DatabaseServices.Database(false, true))
                {
                    database.ReadDwgFile(drawing.Value, FileShare.Read, true, "");
                    database.CloseInput(true);
                    var savedWorkingDatabase = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase;
                    Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase = database;
                    try
                    {
                        // The first pass only gathers names and paths; with repair on it also
                        // watches a fallback face for every style. The second pass, with actual
                        // set, records the files and faces that enter the identity.
                        CollectWorkbenchFontStyles(database, drawing.Key, cache, false, options.RepairFontsDuringPrint);
                        if (drawing.Key == "main" && options.RepairFontsDuringPrint)
                            FontSubstitutionService.RepairMissingFontsForBatch(
                                database, options.PreferredShxFont, options.PreferredBigFont);
                        CollectWorkbenchFontStyles(database, drawing.Key, cache, true, false);
                    }
                    finally
                    {
                        Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase = savedWorkingDatabase;
                    }
                }
            }
            return cache;
        }

        /// <summary>
        /// For each text style, every non-blank normal and big font name is added to Names, and its
        /// resolved path, when found, to KnownPaths. With actual set, file entries are keyed by
        /// drawing, style and slot, for example font:main:Standard:big. A style with a TrueType
        /// typeface is always watched and is added to Faces only when actual. The open-close
        /// transaction only reads.
        /// </summary>
        private static void CollectWorkbenchFontStyles(Autodesk.AutoCAD.DatabaseServices.Database database,
            string drawing, WorkbenchFontCache cache, bool actual, bool watchTrueTypeFallback)
        {
            using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                var table = (Autodesk.AutoCAD.DatabaseServices.TextStyleTable)transaction.GetObject(
                    database.TextStyleTableId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in table)
                {
                    var record = (Autodesk.AutoCAD.DatabaseServices.TextStyleTableRecord)
                        transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                    var prefix = "font:" + drawing + ":" + record.Name + ":";
                    var fileNames = new[] { record.FileName, record.BigFontFileName };
                    for (int i = 0; i < fileNames.Length; i++)
                    {
                        var name = fileNames[i] ?? "";
                        if (string.IsNullOrWhiteSpace(name)) continue;
                        cache.Names.Add(name);
                        // The path may be null when no candidate is found; the file entry then
                        // reports missing.
                        var path = FindWorkbenchHostFont(database, name);
                        if (!string.IsNullOrWhiteSpace(path)) cache.KnownPaths.Add(path);
                        if (actual)
                            cache.Files.Add(new WorkbenchFontFile
                                { Key = prefix + (i == 0 ? "normal" : "big"), Name = name, Path = path });
                    }
                    var descriptor = record.Font;
                    if (!string.IsNullOrWhiteSpace(descriptor.TypeFace))
                    {
                        var face = new WorkbenchFontFace
                        {
                            Key = prefix + "family",
                            Family = descriptor.TypeFace,
                            Bold = descriptor.Bold,
                            Italic = descriptor.Italic
                        };
                        cache.WatchFaces.Add(face);
                        if (actual) cache.Faces.Add(face);
                    }
                    if (watchTrueTypeFallback)
                        cache.WatchFaces.Add(new WorkbenchFontFace
                            { Family = "Microsoft YaHei", Bold = descriptor.Bold, Italic = descriptor.Italic });
                }
            }
        }

        /// <summary>
        /// Tries each candidate name from WorkbenchFontResources. A rooted candidate that exists
        /// returns directly. Otherwise the host FindFile searches, and its exceptions are swallowed
        /// so the next candidate is still tried. Returns a full path, or null when nothing matches.
        /// </summary>
        private static string FindWorkbenchHostFont(
            Autodesk.AutoCAD.DatabaseServices.Database database, string name)
        {
            foreach (var candidate in WorkbenchFontResources.Names(name))
            {
                if (Path.IsPathRooted(candidate) && File.Exists(candidate)) return Path.GetFullPath(candidate);
                try
                {
                    var found = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.Current.FindFile(candidate,
                        database, Autodesk.AutoCAD.DatabaseServices.FindFileHint.Default);
                    if (!string.IsNullOrWhiteSpace(found) && File.Exists(found)) return Path.GetFullPath(found);
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Probes every place a font could come from: known paths, repository paths, each candidate
        /// under every search directory and the host lookup. Each probed path gets a hash, or
        /// "missing" when absent, so adding, changing or deleting a font in any probed spot changes
        /// the signature. The support path is also part of the signature, so editing it forces a
        /// rebuild.
        /// </summary>
        private static WorkbenchFontWatch CaptureWorkbenchFontWatch(WorkbenchFontCache cache)
        {
            var watch = new WorkbenchFontWatch();
            var supportPath = ReadWorkbenchPreferencePath("SupportPath");
            var hostFontRepository = FontSubstitutionService.FontRepositoryDirectory;
            var acadFontRepository = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts");
            // Search directories are trimmed of spaces and quotes, blanks are dropped and
            // duplicates removed ignoring case.
            var searchDirectories = supportPath.Split(';').Concat(cache.DrawingDirectories)
                .Concat(new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts) })
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => path.Trim().Trim('"'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Paths are normalized to full form and hashed once. Later probes of the same path
            // keep the first result.
            Action<string> add = path =>
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                path = Path.GetFullPath(path);
                if (!watch.Files.ContainsKey(path))
                    watch.Files[path] = File.Exists(path) ? PrintSourceIdentity.Capture(path).Sha256 : "missing";
            };
            foreach (var path in cache.KnownPaths) add(path);
            foreach (var name in cache.Names.Where(n => !string.IsNullOrWhiteSpace(n)))
            {
                foreach (var repository in WorkbenchFontResources.RepositoryPaths(
                    name, hostFontRepository, acadFontRepository)) add(repository);
                foreach (var candidate in WorkbenchFontResources.Names(name))
                {
                    if (Path.IsPathRooted(candidate)) add(candidate);
                    else foreach (var dir in searchDirectories) add(Path.Combine(dir, candidate));
                }
                add(FindWorkbenchHostFont(null, name));
            }
            var registered = ReadWorkbenchRegisteredFonts();
            foreach (var face in cache.WatchFaces.GroupBy(f => f.Id, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First()))
            {
                // Faces are deduplicated by Id. Every registered file path is added just above, so
                // the lookups that build the face state find their keys, and a face with no
                // registered files is marked missing.
                var paths = RegisteredWorkbenchFacePaths(registered, face.Family, face.Bold, face.Italic);
                foreach (var path in paths) add(path);
                watch.Faces[face.Id] = paths.Count == 0 ? "missing" :
                    string.Join("|", paths.Select(p => watch.Files[Path.GetFullPath(p)]));
            }
            watch.Signature = Newtonsoft.Json.JsonConvert.SerializeObject(
                new { SupportPath = supportPath, Files = watch.Files, Faces = watch.Faces });
            return watch;
        }
    }
}
