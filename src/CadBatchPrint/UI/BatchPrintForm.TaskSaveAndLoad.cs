/*
 * Saves, loads and resets the workbench's print task, and keeps the file grid in step with the
 * in-memory source and sheet lists. CaptureWorkbenchTask turns the form's fields, sources and
 * sheets into a PrintTaskDocument. TrySaveWorkbenchTask writes that document to the task path, and
 * OnWorkbenchSaveTask copies it to a file the user picks. LoadWorkbenchTask goes the other way: it
 * loads and checks a task file, builds source and sheet wrappers, saves the current task, then
 * replaces the form state while _workbenchUpdating is set. UpdateStoredFrame and
 * RestoreStoredFrame map between FrameCandidate and the stored sheet fields, so the two must cover
 * the same fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadBatchPrint.Core.Frames;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Rebuilds the file grid from _workbenchSources, one row per source in list order. Each
        /// row's Tag holds the source object so handlers can map a row back to it, and sheets are
        /// matched to a source by reference.
        /// </summary>
        void RefreshWorkbenchSources()
        {
            if (_gridFiles == null) return;
            _gridFiles.Rows.Clear();
            foreach (var source in _workbenchSources)
            {
                var sheets = _workbenchSheets.Where(s => s.Source == source).ToList();
                int r = _gridFiles.Rows.Add();
                _gridFiles.Rows[r].Tag = source;
                _gridFiles.Rows[r].Cells[0].Value = r + 1;
                _gridFiles.Rows[r].Cells["path"].Value = source.State.DisplayName;
                _gridFiles.Rows[r].Cells["path"].ToolTipText = source.DisplayPath;
                // Two statuses count as finished, and the failed set also takes in the status that
                // is still awaiting a check. Example: 5 sheets with 3 finished, 1 failed and some
                // warnings give "<status> · 3/5 · 失败 1 · 有提示".
                var finished = sheets.Count(s => s.State.Status == "完成" || s.State.Status == "已提交");
                var failedSheets = sheets.Where(s => s.State.Status == "失败" || s.State.Status == "提交状态待核对").ToList();
                // Each failure line uses the drawing number, or a placeholder when it is blank.
                // Ordinal Distinct shows identical failure lines once in the tooltip.
                var failures = failedSheets
                    .Select(s => (string.IsNullOrWhiteSpace(s.Frame.DrawingNo) ? "未命名图框" : s.Frame.DrawingNo) + "：" + (s.State.LastError ?? "失败原因未记录"))
                    .Distinct(StringComparer.Ordinal).ToList();
                var failureText = failedSheets.Count > 0 ? " · 失败 " + failedSheets.Count.ToString() : "";
                _gridFiles.Rows[r].Cells["status"].Value = source.State.Status + " · " + finished.ToString() + "/" + sheets.Count.ToString() + failureText + (source.State.Warnings.Count > 0 ? " · 有提示" : "");
                // The tooltip lists the source's warnings first and then the failure lines, one
                // per line.
                _gridFiles.Rows[r].Cells["status"].ToolTipText = string.Join("\n", source.State.Warnings.Concat(failures));
                _gridFiles.Rows[r].Cells["root"].Value = source.State.SourceRoot;
                _gridFiles.Rows[r].Cells["output"].Value = source.State.OutputPath;
                _gridFiles.Rows[r].Cells["frames"].Value = sheets.Count;
            }
            // Clearing the rows dropped the selection, so the row whose Tag is the same object as
            // WorkbenchListSource is selected again.
            var selected = WorkbenchListSource;
            if (selected != null)
                foreach (DataGridViewRow row in _gridFiles.Rows)
                {
                    if (row.Tag != selected) continue;
                    _gridFiles.ClearSelection();
                    row.Selected = true;
                    // Setting CurrentCell also moves CurrentRow, which RemoveWorkbenchResultSource
                    // reads to find its target.
                    if (row.Cells["path"] != null) _gridFiles.CurrentCell = row.Cells["path"];
                    break;
                }
        }

        /// <summary>
        /// Removes the source under the grid's current row together with every sheet tied to it,
        /// then refreshes and saves without a dialog. Does nothing during a batch run or when no
        /// row is current.
        /// </summary>
        void RemoveWorkbenchResultSource()
        {
            if (_batchRunning) return;
            var source = _gridFiles.CurrentRow?.Tag as WorkbenchSource;
            if (source == null) return;
            _workbenchSources.Remove(source);
            _workbenchSheets.RemoveAll(sheet => sheet.Source == source);
            RefreshWorkbench();
            SaveWorkbenchTaskQuietly();
        }

        /// <summary>
        /// Builds a task document from the form's current state. Sources and Sheets hold the same
        /// state objects the workbench uses, so a later change to a sheet's State shows up in this
        /// document as well.
        /// </summary>
        CadBatchPrint.Core.PrintTaskDocument CaptureWorkbenchTask()
        {
            var task = new CadBatchPrint.Core.PrintTaskDocument
            {
                TaskId = _taskId,
                Name = _taskName,
                CreatedUtc = _taskCreatedUtc,
                Settings = CapturePrintScheme(_taskName),
                EngineVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                ReviewMode = (_taskReviewMode?.SelectedIndex ?? 0) == 1 ? CadBatchPrint.Core.TaskReviewMode.AllSheets : CadBatchPrint.Core.TaskReviewMode.IssuesFirst,
                Sources = _workbenchSources.Select(s => s.State).ToList(),
                OutputFiles = new List<string>(_taskOutputFiles),
                OutputKind = WorkbenchIsPdf(SelectedPrinter()) ? CadBatchPrint.Core.PrintTaskOutputKind.Pdf : CadBatchPrint.Core.PrintTaskOutputKind.Dwg
            };
            task.SetScheme(_appliedTaskScheme);
            // Selected areas are stored only when _selectedAreaSourcePath matches a source's
            // OriginalPath, ignoring case. They are keyed by SourceGuid, which LoadWorkbenchTask
            // maps back to that source's OriginalPath.
            var areaSource = _workbenchSources.FirstOrDefault(s => string.Equals(s.State.OriginalPath, _selectedAreaSourcePath, StringComparison.OrdinalIgnoreCase));
            if (areaSource != null) task.SelectedAreas = _selectedAreas.Select(a => new CadBatchPrint.Core.PrintTaskArea { SourceGuid = areaSource.State.SourceGuid, SpaceName = a.SpaceName, Bounds = StoreBounds(a.Bounds) }).ToList();
            task.DetectionSettings["SelectedAreaSourcePath"] = _selectedAreaSourcePath;
            task.DetectionSettings["FolderPrintMode"] = _resumeFolderAutomatically ? "AutomaticPdf" : "ManualReview";
            // Automatic mode wins over manual review, and CurrentFile is used when neither flag is
            // set.
            task.DetectionSettings["ActiveOutputMode"] = _automaticFolderActive ? "AutomaticPdf" : _folderReviewActive ? "ManualReview" : "CurrentFile";
            // Each sheet's state is refreshed from its live frame and given Order equal to its
            // list index. LoadWorkbenchTask sorts by Order to rebuild the same sequence.
            for (int i = 0; i < _workbenchSheets.Count; i++)
            {
                var sheet = _workbenchSheets[i];
                UpdateStoredFrame(sheet.State, sheet.Frame);
                sheet.State.Order = i;
                task.Sheets.Add(sheet.State);
            }
            return task;
        }

        void SaveWorkbenchTaskQuietly() => TrySaveWorkbenchTask(false);

        /// <summary>
        /// Returns true without writing while the workbench is not ready, a bulk update is running,
        /// or a source is being staged, so saves fired during those phases count as success. It
        /// writes to _taskFilePath, or to the default path for _taskId. When those paths differ, it
        /// also writes through the Save overload that takes no path.
        /// </summary>
        bool TrySaveWorkbenchTask(bool reportError = true)
        {
            if (!_workbenchReady || _workbenchUpdating || _stagingWorkbenchSource) return true;
            try
            {
                var task = CaptureWorkbenchTask();
                string path = _taskFilePath ?? CadBatchPrint.Core.PrintTaskStore.GetDefaultPath(_taskId);
                CadBatchPrint.Core.PrintTaskStore.Save(path, task);
                if (!string.Equals(path, CadBatchPrint.Core.PrintTaskStore.GetDefaultPath(_taskId), StringComparison.OrdinalIgnoreCase))
                    CadBatchPrint.Core.PrintTaskStore.Save(task);
                return true;
            }
            catch (Exception ex)
            {
                // On failure the error is logged and shown in the summary, with a dialog only when
                // reportError is set. Returning false lets New and Open stop before they drop the
                // current content.
                Log("任务保存失败：" + ex.Message);
                if (_taskSummary != null) _taskSummary.Text = "任务尚未保存：" + ex.Message;
                if (reportError) MessageBox.Show(this, "任务尚未保存，已保留当前内容。请使用“保存任务”选择可写的位置后继续。\n\n" + ex.Message, "任务保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        void OnWorkbenchSaveTask(object sender, EventArgs e)
        {
            if (_batchRunning) return;
            using (var dialog = new SaveFileDialog { Filter = "示例出图任务 (*.chprint.json)|*.chprint.json", FileName = _taskName + ".chprint.json" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // SaveCopy returns a task, and the workbench's state objects are swapped for
                    // the returned ones, matched by SourceGuid and SheetId. If one is missing,
                    // First throws and the catch reports it before _taskFilePath changes.
                    var task = CadBatchPrint.Core.PrintTaskPackage.SaveCopy(dialog.FileName, CaptureWorkbenchTask());
                    foreach (var source in _workbenchSources)
                        source.State = task.Sources.First(s => s.SourceGuid == source.State.SourceGuid);
                    foreach (var sheet in _workbenchSheets)
                        sheet.State = task.Sheets.First(s => s.SheetId == sheet.State.SheetId);
                    _taskOutputFiles.Clear();
                    _taskOutputFiles.AddRange(task.OutputFiles);
                    // From here on, quiet saves go to the chosen file.
                    _taskFilePath = dialog.FileName;
                    CadBatchPrint.Core.PrintTaskStore.Save(task);
                    Log("已保存任务及图纸内容：" + dialog.FileName + "。迁移时请连同旁边的 .files 文件夹一起复制。字体和出图设备仍需在目标电脑配置。");
                    RefreshWorkbench();
                }
                catch (Exception ex) { WorkbenchError("保存任务失败", ex); }
            }
        }

        void OnWorkbenchOpenTask(object sender, EventArgs e)
        {
            if (_batchRunning) return;
            string selectedPath = ChooseWorkbenchTask();
            if (string.IsNullOrWhiteSpace(selectedPath)) return;
            try
            {
                LoadWorkbenchTask(selectedPath);
            }
            catch (Exception ex) { WorkbenchError("打开任务失败", ex); }
        }

        /// <summary>
        /// All checks and wrapper building happen before any form field changes, so a thrown
        /// exception leaves the current task as it was. It rejects DWG tasks, a device that
        /// disagrees with the stored output kind, and any issue that blocks resuming.
        /// </summary>
        void LoadWorkbenchTask(string selectedPath, bool showWarnings = true)
        {
            if (_batchRunning) throw new InvalidOperationException("请等待当前出图完成后打开其他任务。");
            var task = CadBatchPrint.Core.PrintTaskStore.Load(selectedPath);
            if (task.OutputKind == CadBatchPrint.Core.PrintTaskOutputKind.Dwg)
                throw new InvalidDataException("此任务为 DWG 导出任务，请从对应的导出入口打开。");
            if (WorkbenchIsPdf(task.Settings.Printer) != (task.OutputKind == CadBatchPrint.Core.PrintTaskOutputKind.Pdf))
                throw new InvalidDataException("任务保存的输出类型与设备不一致，请检查任务文件。");
            var issues = CadBatchPrint.Core.PrintTaskStore.ValidateForResume(task);
            if (issues.Any(i => i.BlocksResume)) throw new InvalidDataException(string.Join("\n", issues.Where(i => i.BlocksResume).Select(i => i.Message)));
            var restoredSources = task.Sources.Select(s => new WorkbenchSource { State = s }).ToList();
            CadBatchPrint.Core.PrintTaskStore.MarkInterruptedForRetry(task);
            // Sheets whose recorded output is missing, changed or unreadable go back to the
            // pending status. Their render fingerprint is cleared so they will be output again,
            // and the issue text is kept as LastError.
            foreach (var issue in issues.Where(i => i.Code == "SheetOutputMissing" || i.Code == "SheetOutputChanged" || i.Code == "SheetOutputUnreadable"))
            {
                var recordedSheet = task.Sheets.FirstOrDefault(s => s.SheetId == issue.SheetId);
                if (recordedSheet == null) continue;
                recordedSheet.Status = "待输出";
                recordedSheet.RenderFingerprint = "";
                recordedSheet.LastError = issue.Message;
            }
            // Sheets are sorted by stored Order, and each one is linked to its restored source by
            // SourceGuid. A sheet naming an unknown source makes First throw.
            var restoredSheets = task.Sheets.OrderBy(s => s.Order).Select(s => new WorkbenchSheet
            {
                State = s,
                Source = restoredSources.First(source => source.State.SourceGuid == s.SourceGuid),
                Frame = RestoreStoredFrame(s)
            }).ToList();
            // The current task is saved, with errors reported, before being replaced. If that save
            // fails, the load stops and nothing changes.
            if (!TrySaveWorkbenchTask(true)) return;
            // While this flag is set, TrySaveWorkbenchTask returns early, so the partly assigned
            // state is never written. The finally block always clears it.
            _workbenchUpdating = true;
            try
            {
                _taskId = task.TaskId;
                _taskName = task.Name;
                _taskCreatedUtc = task.CreatedUtc;
                _taskFilePath = selectedPath;
                _onlyProblems = false;
                _workbenchSources.Clear(); _workbenchSheets.Clear();
                _taskOutputFiles.Clear();
                _taskOutputFiles.AddRange(task.OutputFiles ?? new List<string>());
                // A missing FolderPrintMode key counts as automatic, and only "ManualReview" turns
                // automatic resume off.
                _resumeFolderAutomatically = !task.DetectionSettings.ContainsKey("FolderPrintMode")
                    || task.DetectionSettings["FolderPrintMode"] != "ManualReview";
                _folderReviewActive = false; _folderReviewSource = null; _workbenchListSource = null;
                _workbenchSources.AddRange(restoredSources); _workbenchSheets.AddRange(restoredSheets);
                _selectedAreas.Clear(); _selectedAreaSourcePath = "";
                if (task.SelectedAreas.Count > 0)
                {
                    // The area source path comes from the first area's SourceGuid. LayoutId is set
                    // to Null because stored areas carry no layout object.
                    _selectedAreaSourcePath = task.Sources.First(s => s.SourceGuid == task.SelectedAreas[0].SourceGuid).OriginalPath;
                    foreach (var area in task.SelectedAreas) _selectedAreas.Add(new CadBatchPrint.Core.Frames.SelectedPrintArea { Bounds = new Autodesk.AutoCAD.DatabaseServices.Extents3d(new Autodesk.AutoCAD.Geometry.Point3d(area.Bounds.MinX, area.Bounds.MinY, area.Bounds.MinZ), new Autodesk.AutoCAD.Geometry.Point3d(area.Bounds.MaxX, area.Bounds.MaxY, area.Bounds.MaxZ)), SpaceName = area.SpaceName, LayoutId = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null });
                }
                SyncSelectedAreaState(); RefreshSelectedAreaList();
                ApplyPrintScheme(task.Settings);
                _appliedTaskScheme = task.SchemeSnapshot;
                _taskReviewMode.SelectedIndex = task.ReviewMode == CadBatchPrint.Core.TaskReviewMode.AllSheets ? 1 : 0;
            }
            finally { _workbenchUpdating = false; }
            // Deliveries are recovered only after the update flag is cleared, so saves made from
            // there on are written. The warnings dialog shows each distinct issue message once.
            RecoverWorkbenchDeliveries(); RefreshWorkbench();
            _tabs.SelectedIndex = 0;
            if (issues.Count > 0 && showWarnings) MessageBox.Show(this, string.Join("\n", issues.Select(i => i.Message).Distinct()), "任务恢复提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Saves the current task, with errors reported, and stops if that fails. Otherwise it
        /// starts an empty task with a new 32-hex-digit id, the stored defaults and the default
        /// review mode.
        /// </summary>
        void OnWorkbenchNewTask(object sender, EventArgs e)
        {
            if (_batchRunning) return;
            if (!TrySaveWorkbenchTask(true)) return;
            _workbenchSources.Clear(); _workbenchSheets.Clear();
            _taskOutputFiles.Clear();
            _resumeFolderAutomatically = true; _folderReviewActive = false; _folderReviewSource = null; _workbenchListSource = null;
            _taskId = Guid.NewGuid().ToString("N"); _taskName = "新出图任务"; _taskCreatedUtc = DateTime.UtcNow; _taskFilePath = null; _onlyProblems = false;
            _workbenchUpdating = true;
            try
            {
                _appliedTaskScheme = null;
                ClearSelectedAreas();
                if (_newTaskDefaults != null) ApplyPrintScheme(CadBatchPrint.Core.PrintSchemeStore.Clone(_newTaskDefaults));
                _taskReviewMode.SelectedIndex = _defaultReviewMode.SelectedIndex;
            }
            finally { _workbenchUpdating = false; }
            RefreshWorkbench();
        }

        /// <summary>
        /// Builds bounds from two picked corners by transforming all four rectangle corners with
        /// the UCS matrix. Under a rotated UCS, the two picked points alone would not span the
        /// whole transformed rectangle.
        /// </summary>
        static Extents3d WorkbenchSelectionBounds(Point3d first, Point3d second, Matrix3d ucs)
        {
            var points = new[] { first, second, new Point3d(first.X, second.Y, first.Z), new Point3d(second.X, first.Y, first.Z) }
                .Select(p => p.TransformBy(ucs)).ToList();
            var bounds = new Extents3d(points[0], points[0]);
            foreach (var point in points.Skip(1)) bounds.AddPoint(point);
            return bounds;
        }
        static CadBatchPrint.Core.PrintTaskBounds StoreBounds(Extents3d bounds) => new CadBatchPrint.Core.PrintTaskBounds { MinX = bounds.MinPoint.X, MinY = bounds.MinPoint.Y, MinZ = bounds.MinPoint.Z, MaxX = bounds.MaxPoint.X, MaxY = bounds.MaxPoint.Y, MaxZ = bounds.MaxPoint.Z };
        /// <summary>
        /// Copies a frame into stored sheet fields. Null strings become empty, SpaceName defaults
        /// to "Model", the layer falls back from LayerName to Layer, and enums are stored as ints.
        /// </summary>
        static void UpdateStoredFrame(CadBatchPrint.Core.PrintTaskSheet state, FrameCandidate frame)
        {
            state.SourceHandle = frame.Handle ?? ""; state.LayoutName = frame.LayoutName ?? ""; state.SpaceName = frame.SpaceName ?? "Model";
            state.DrawingNumber = frame.DrawingNo ?? ""; state.DrawingName = frame.DrawingName ?? ""; state.FrameName = frame.Name ?? ""; state.LayerName = frame.LayerName ?? frame.Layer ?? "";
            state.BlockName = frame.BlockName ?? ""; state.Bounds = StoreBounds(frame.Bounds); state.WidthMm = frame.WidthMm; state.HeightMm = frame.HeightMm; state.Rotation = frame.Rotation;
            state.BoundaryXY = frame.BoundaryXY == null ? null : (double[])frame.BoundaryXY.Clone(); state.PaperLabel = frame.PaperLabel ?? ""; state.PaperLongMm = frame.PaperLongMm; state.PaperShortMm = frame.PaperShortMm;
            state.PlotWholeLayout = frame.PlotWholeLayout; state.IsManual = frame.IsManual; state.Confidence = frame.Confidence; state.DetectReason = frame.DetectReason ?? ""; state.Note = frame.Note ?? ""; state.OutputOverride = frame.OutputOverride; state.PlotStyle = frame.PlotStyle ?? ""; state.Source = (int)frame.Source; state.SourceKind = (int)frame.SourceKind; state.Grade = (int)frame.Grade; state.IsClosedFrameShape = frame.IsClosedFrameShape; state.IsEmpty = frame.IsEmpty;
        }
        /// <summary>
        /// Rebuilds a frame from the stored fields, the inverse of UpdateStoredFrame. Both Layer
        /// and LayerName take the single stored LayerName, and the ints are cast back to their
        /// enums.
        /// </summary>
        static FrameCandidate RestoreStoredFrame(CadBatchPrint.Core.PrintTaskSheet state)
            => new FrameCandidate
            {
                Handle = state.SourceHandle, LayoutName = state.LayoutName, SpaceName = state.SpaceName,
                DrawingNo = state.DrawingNumber, DrawingName = state.DrawingName, Name = state.FrameName, Layer = state.LayerName, LayerName = state.LayerName, BlockName = state.BlockName,
                Bounds = new Extents3d(new Point3d(state.Bounds.MinX, state.Bounds.MinY, state.Bounds.MinZ), new Point3d(state.Bounds.MaxX, state.Bounds.MaxY, state.Bounds.MaxZ)),
                BoundaryXY = state.BoundaryXY == null ? null : (double[])state.BoundaryXY.Clone(), WidthMm = state.WidthMm, HeightMm = state.HeightMm, Rotation = state.Rotation,
                PaperLabel = state.PaperLabel, PaperLongMm = state.PaperLongMm, PaperShortMm = state.PaperShortMm, PlotWholeLayout = state.PlotWholeLayout, IsManual = state.IsManual,
                Confidence = state.Confidence, DetectReason = state.DetectReason, Note = state.Note, OutputOverride = state.OutputOverride, PlotStyle = state.PlotStyle,
                Source = (FrameSource)state.Source, SourceKind = (FrameSourceKind)state.SourceKind, Grade = (FrameCandidateGrade)state.Grade, IsClosedFrameShape = state.IsClosedFrameShape, IsEmpty = state.IsEmpty
            };

        /// <summary>
        /// Picking a folder turns off the same-DWG-folder option so the chosen folder is used, then
        /// updates the summary and saves quietly.
        /// </summary>
        void OnWorkbenchBrowseOutput(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog { Description = "选择本任务的输出文件夹" })
                if (dialog.ShowDialog(this) == DialogResult.OK) { _chkCurrentSameDwgFolder.Checked = false; _txtCurrentOutputFolder.Text = dialog.SelectedPath; UpdateWorkbenchSummary(); SaveWorkbenchTaskQuietly(); }
        }
        /// <summary>
        /// Logs the title with the message and shows the message in an error dialog.
        /// </summary>
        void WorkbenchError(string title, Exception ex) { Log(title + "：" + ex.Message); MessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
