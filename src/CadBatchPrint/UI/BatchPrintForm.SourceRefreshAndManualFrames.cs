/*
 * Keeps the batch print form's workbench lists of source drawings and their sheets in step with
 * AutoCAD documents. Refreshing a source runs recognition again, splices the new sheets into the
 * old sheets' positions, and restores the previous lists if anything throws. Manual framing loops
 * over corner picks in a document and appends a sheet for each pick, and locating zooms the editor
 * onto a sheet's bounds. All of this works on the shared _workbenchSources and _workbenchSheets
 * lists, where a sheet belongs to a source by reference. The refresh, remove and manual-add
 * handlers all finish with RefreshWorkbench followed by SaveWorkbenchTaskQuietly.
 */
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Reads the current space's block table record: a record with no layout id is reported as
        /// "Model", otherwise the linked Layout's name is returned; an open-close transaction is
        /// used only for reading, so nothing is committed.
        /// </summary>
        private static string CurrentDatabaseLayoutName(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            using (var transaction = db.TransactionManager.StartOpenCloseTransaction())
            {
                var space = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)transaction.GetObject(db.CurrentSpaceId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                return space.LayoutId.IsNull ? "Model" :
                    ((Autodesk.AutoCAD.DatabaseServices.Layout)transaction.GetObject(space.LayoutId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead)).LayoutName;
            }
        }

        /// <summary>
        /// Resolves a layout name through the layout dictionary, treating a blank name as "Model";
        /// an unknown name throws instead of returning a null id, so callers fail early rather than
        /// carrying an id that points nowhere.
        /// </summary>
        private static Autodesk.AutoCAD.DatabaseServices.ObjectId DatabaseLayoutId(Autodesk.AutoCAD.DatabaseServices.Database db, string layoutName)
        {
            using (var transaction = db.TransactionManager.StartOpenCloseTransaction())
            {
                var dictionary = (Autodesk.AutoCAD.DatabaseServices.DBDictionary)transaction.GetObject(db.LayoutDictionaryId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                var name = string.IsNullOrWhiteSpace(layoutName) ? "Model" : layoutName;
                if (!dictionary.Contains(name))
                    throw new System.InvalidOperationException("图纸空间不存在：" + name);
                return dictionary.GetAt(name);
            }
        }

        /// <summary>
        /// The path is normalised first so the case-insensitive comparison with open document names
        /// matches; a copy that is already open is refused and left untouched, and otherwise the
        /// snapshot is opened read-only.
        /// </summary>
        private static Autodesk.AutoCAD.ApplicationServices.Document OpenWorkbenchSnapshot(string snapshotPath)
        {
            var full = System.IO.Path.GetFullPath(snapshotPath);
            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Cast<Autodesk.AutoCAD.ApplicationServices.Document>().Any(
                d => string.Equals(d.Name, full, System.StringComparison.OrdinalIgnoreCase)))
                throw new System.InvalidOperationException("任务图纸副本已经打开。请先完成并关闭该副本，再继续；当前打开的文档会保持原样。");
            return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(full, true);
        }

        /// <summary>
        /// Writes the sheet's live frame into its stored state, then rebuilds the candidate from
        /// that state, so the result always reflects the stored fields; the layout id is then
        /// looked up in the given database, preferring LayoutName over SpaceName.
        /// </summary>
        private static CadBatchPrint.Core.Frames.FrameCandidate BindWorkbenchFrame(Autodesk.AutoCAD.DatabaseServices.Database db, WorkbenchSheet sheet)
        {
            UpdateStoredFrame(sheet.State, sheet.Frame);
            var frame = RestoreStoredFrame(sheet.State);
            frame.LayoutId = DatabaseLayoutId(db, string.IsNullOrWhiteSpace(frame.LayoutName) ? frame.SpaceName : frame.LayoutName);
            // Handles are stored as hex text, e.g. "2A3F" parses to 10815; an empty or unparsable
            // handle leaves SourceId as restored.
            if (!string.IsNullOrWhiteSpace(frame.Handle)
                && long.TryParse(frame.Handle, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var rawHandle))
            {
                try
                {
                    frame.SourceId = db.GetObjectId(false, new Autodesk.AutoCAD.DatabaseServices.Handle(rawHandle), 0);
                }
                catch
                {
                    // A failed lookup is tolerated for ordinary frames, but a closed-frame shape
                    // needs its original entity, so it becomes an error asking for an update.
                    if (frame.IsClosedFrameShape)
                        throw new System.InvalidOperationException("原图框实体不存在，请更新图纸后重新核对。");
                }
            }
            return frame;
        }

        private void OnWorkbenchRefreshSource(object sender, System.EventArgs e)
        {
            if (_batchRunning)
                return;
            // Several selected sheets from one file produce that file once; with no selection the
            // most recently added source is refreshed.
            var sources = SelectedWorkbenchSheets().Select(s => s.Source).Distinct().ToList();
            if (sources.Count == 0 && _workbenchSources.Count > 0)
                sources.Add(_workbenchSources.Last());
            if (sources.Count == 0)
                return;
            if (MessageBox.Show(this, "重新读取所选文件的当前内容并识别。该文件的人工补框、单张例外和核对状态将重新建立；原出图任务会先保存。",
                    "更新任务图纸", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
                return;
            // The task is saved before anything is rebuilt, and the refresh is abandoned if that
            // save fails.
            if (!TrySaveWorkbenchTask(true))
                return;
            foreach (var source in sources)
            {
                try
                {
                    var path = source.State.OriginalPath;
                    var root = source.State.SourceRoot;
                    var liveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Cast<Autodesk.AutoCAD.ApplicationServices.Document>()
                        .FirstOrDefault(d => string.Equals(d.Name, path, System.StringComparison.OrdinalIgnoreCase));
                    // Copies of both lists and the task name are taken per source so a failure
                    // restores exactly the state before this source was touched.
                    var oldSources = _workbenchSources.ToList();
                    var oldSheets = _workbenchSheets.ToList();
                    var oldName = _taskName;
                    // The old source is removed and the staging flag raised before
                    // AddWorkbenchSource runs; the flag is cleared in finally whether staging
                    // succeeds or not.
                    _workbenchSources.Remove(source);
                    _stagingWorkbenchSource = true;
                    try
                    {
                        AddWorkbenchSource(path, root, liveDocument);
                        // The replacement is taken to be the source appended last by
                        // AddWorkbenchSource.
                        var replacement = _workbenchSources.Last();
                        var replacementSheets = _workbenchSheets.Where(s => ReferenceEquals(s.Source, replacement)).ToList();
                        var ordered = new System.Collections.Generic.List<WorkbenchSheet>();
                        // Is -1 when the old source had no sheets, in which case no leftovers are
                        // inserted inside the loop and all of them fall to the append after it.
                        var lastOldIndex = oldSheets.FindLastIndex(s => ReferenceEquals(s.Source, source));
                        for (var i = 0; i < oldSheets.Count; i++)
                        {
                            var old = oldSheets[i];
                            if (!ReferenceEquals(old.Source, source))
                            {
                                ordered.Add(old);
                            }
                            else
                            {
                                // Each old slot takes a new sheet on the same layout with the same
                                // handle, else with the same drawing number, else the first one
                                // left. Example: old A (handle 1F) and B (handle 20), new sheets
                                // 20, 1F, 30 give A→1F, B→20, and 30 goes after B. Old slots
                                // beyond the new sheet count are dropped.
                                var seed = replacementSheets.FirstOrDefault(s => s.Frame.LayoutName == old.Frame.LayoutName
                                    && !string.IsNullOrEmpty(old.Frame.Handle) && s.Frame.Handle == old.Frame.Handle)
                                    ?? replacementSheets.FirstOrDefault(s => s.Frame.LayoutName == old.Frame.LayoutName
                                    && !string.IsNullOrEmpty(old.Frame.DrawingNo) && s.Frame.DrawingNo == old.Frame.DrawingNo)
                                    ?? replacementSheets.FirstOrDefault();
                                if (seed != null)
                                {
                                    ordered.Add(seed);
                                    replacementSheets.Remove(seed);
                                }
                            }

                            // Leftover new sheets are placed right after the file's last old slot
                            // so the file's sheets stay together.
                            if (i == lastOldIndex)
                            {
                                ordered.AddRange(replacementSheets);
                                replacementSheets.Clear();
                            }
                        }

                        // An empty replacement is still installed so every other file keeps
                        // its relative order. Adding its fresh recognition rows is the safe
                        // fallback: users can review them and never lose the whole task.
                        ordered.AddRange(replacementSheets);
                        // The rebuilt order replaces the whole sheet list only after every step
                        // above has succeeded.
                        _workbenchSheets.Clear();
                        _workbenchSheets.AddRange(ordered);
                        _workbenchSources.Remove(replacement);
                        // The replacement goes back to the old source's index so the file order in
                        // the source list is unchanged.
                        _workbenchSources.Insert(oldSources.IndexOf(source), replacement);
                        // The task name from before staging is kept on both the success and the
                        // rollback path.
                        _taskName = oldName;
                    }
                    catch
                    {
                        // Rollback puts back both lists and the name, then rethrows to the outer
                        // handler.
                        _taskName = oldName;
                        _workbenchSources.Clear();
                        _workbenchSources.AddRange(oldSources);
                        _workbenchSheets.Clear();
                        _workbenchSheets.AddRange(oldSheets);
                        throw;
                    }
                    finally
                    {
                        _stagingWorkbenchSource = false;
                    }
                }
                catch (System.Exception ex)
                {
                    // Errors are reported per source and the loop goes on to the remaining files.
                    WorkbenchError("更新图纸失败，已保留旧任务内容", ex);
                }
            }
            RefreshWorkbench();
            SaveWorkbenchTaskQuietly();
        }

        /// <summary>
        /// Removes every source that owns a selected sheet, together with all of that source's
        /// sheets, not only the selected rows; there is no confirmation.
        /// </summary>
        private void RemoveWorkbenchSource()
        {
            if (_batchRunning)
                return;
            var sources = SelectedWorkbenchSheets().Select(s => s.Source).Distinct().ToList();
            foreach (var source in sources)
            {
                _workbenchSources.Remove(source);
                _workbenchSheets.RemoveAll(s => ReferenceEquals(s.Source, source));
            }
            RefreshWorkbench();
            SaveWorkbenchTaskQuietly();
        }

        private void LocateWorkbenchSheet()
        {
            var sheet = CurrentWorkbenchSheet;
            if (sheet == null || _batchRunning)
                return;
            try
            {
                var documents = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                var document = documents.Cast<Autodesk.AutoCAD.ApplicationServices.Document>()
                    .FirstOrDefault(d => string.Equals(d.Name, sheet.Source.State.OriginalPath, System.StringComparison.OrdinalIgnoreCase));
                // A drawing that is not open is opened read-only from its original path, provided
                // the file still exists.
                if (document == null)
                {
                    if (!System.IO.File.Exists(sheet.Source.State.OriginalPath))
                        throw new System.IO.FileNotFoundException("原图未打开或已移动。可以使用实际预览检查任务中的图纸内容。");
                    document = documents.Open(sheet.Source.State.OriginalPath, true);
                }
                // The document is made active before locking because LayoutManager.Current and the
                // editor view act on the active document.
                documents.MdiActiveDocument = document;
                using (document.LockDocument())
                {
                    var layoutName = string.IsNullOrWhiteSpace(sheet.Frame.LayoutName) ? sheet.Frame.SpaceName : sheet.Frame.LayoutName;
                    // Prefers LayoutName, then SpaceName, then "Model" when both are blank.
                    Autodesk.AutoCAD.DatabaseServices.LayoutManager.Current.CurrentLayout =
                        string.IsNullOrWhiteSpace(layoutName) ? "Model" : layoutName;
                    using (var view = document.Editor.GetCurrentView())
                    {
                        var box = sheet.Frame.Bounds;
                        // Builds the display-to-world matrix from view direction, target and
                        // twist; its inverse maps the world bounds into view coordinates, where
                        // CenterPoint, Width and Height are expressed.
                        var plane = Autodesk.AutoCAD.Geometry.Matrix3d.PlaneToWorld(view.ViewDirection);
                        plane = Autodesk.AutoCAD.Geometry.Matrix3d.Displacement(view.Target - Autodesk.AutoCAD.Geometry.Point3d.Origin) * plane;
                        plane = Autodesk.AutoCAD.Geometry.Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * plane;
                        box.TransformBy(plane.Inverse());
                        view.CenterPoint = new Autodesk.AutoCAD.Geometry.Point2d(
                            (box.MinPoint.X + box.MaxPoint.X) / 2d, (box.MinPoint.Y + box.MaxPoint.Y) / 2d);
                        // Adds a 15% margin and keeps each side at least 1 unit, e.g. a 420×297
                        // box gives a 483×341.55 view.
                        view.Width = System.Math.Max(1d, box.MaxPoint.X - box.MinPoint.X) * 1.15d;
                        view.Height = System.Math.Max(1d, box.MaxPoint.Y - box.MinPoint.Y) * 1.15d;
                        document.Editor.SetCurrentView(view);
                    }
                }
            }
            catch (System.Exception ex)
            {
                WorkbenchError("定位原图失败", ex);
            }
        }

        /// <summary>
        /// Requires the "cad.print" feature. The target source is the visual-review source while
        /// review is open, otherwise the current sheet's source, otherwise the last source.
        /// </summary>
        private void OnWorkbenchAddManual(object sender, System.EventArgs e)
        {
            if (_batchRunning || !EnsureFeature("cad.print", "连续补框"))
                return;
            var source = _visualReview != null ? _visualReviewSource : null;
            source = source ?? CurrentWorkbenchSheet?.Source ?? _workbenchSources.LastOrDefault();
            if (source == null)
            {
                MessageBox.Show(this, "请先加入要补框的图纸。", "连续补框");
                return;
            }
            Autodesk.AutoCAD.ApplicationServices.Document document = null;
            var originalDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var closeWhenDone = false;
            try
            {
                // The form is hidden so the user can pick in the drawing; finally shows and
                // activates it again on every path.
                Hide();
                // Uses the live document for current-document sources, or reuses the review
                // document if it is already active; otherwise it opens the snapshot read-only and
                // discards it afterwards.
                if (source.State.ReadCurrentDocument)
                    document = RequireLiveWorkbenchDocument(source);
                else if (ReferenceEquals(_visualReviewSource, source) && _visualReviewDocument != null
                    && ReferenceEquals(originalDocument, _visualReviewDocument))
                    document = _visualReviewDocument;
                else
                {
                    document = OpenWorkbenchSnapshot(source.State.SnapshotPath);
                    closeWhenDone = true;
                }
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = document;
                var editor = document.Editor;
                // Repeats until either prompt returns anything other than OK, such as Esc.
                while (true)
                {
                    var first = editor.GetPoint("\n示例任务补框：选择第一角点，Esc结束: ");
                    if (first.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) break;
                    var second = editor.GetCorner(new Autodesk.AutoCAD.EditorInput.PromptCornerOptions("\n选择对角点: ", first.Value));
                    if (second.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) break;
                    // Corners are taken in the current UCS and turned into bounds by
                    // WorkbenchSelectionBounds; a pick narrower or lower than 1e-6 is ignored and
                    // prompting continues.
                    var bounds = WorkbenchSelectionBounds(first.Value, second.Value, editor.CurrentUserCoordinateSystem);
                    if (bounds.MaxPoint.X - bounds.MinPoint.X < 1e-6 || bounds.MaxPoint.Y - bounds.MinPoint.Y < 1e-6)
                        continue;
                    var layout = CurrentDatabaseLayoutName(document.Database);
                    // The duplicate test only compares frames of the same source on the same
                    // layout, matching layout names case-insensitively.
                    if (_workbenchSheets.Any(s => ReferenceEquals(s.Source, source)
                        && string.Equals(s.Frame.LayoutName, layout, System.StringComparison.OrdinalIgnoreCase)
                        && CadBatchPrint.Core.Frames.ManualFrameSelectionPolicy.IsDuplicate(s.Frame.Bounds.MinPoint.X, s.Frame.Bounds.MinPoint.Y, s.Frame.Bounds.MaxPoint.X, s.Frame.Bounds.MaxPoint.Y,
                            bounds.MinPoint.X, bounds.MinPoint.Y, bounds.MaxPoint.X, bounds.MaxPoint.Y)))
                    {
                        editor.WriteMessage("\n已有相同图框，未重复加入。");
                        continue;
                    }

                    var options = new CadBatchPrint.Core.Frames.FrameDetectOptions();
                    // Only model space is converted to millimetres by the drawing's unit scale;
                    // paper space lengths are used as millimetres directly.
                    var unitScale = string.Equals(layout, "Model", System.StringComparison.OrdinalIgnoreCase) ? CadBatchPrint.Core.Frames.FrameGeometry.MmPerUnit(document.Database, options) : 1d;
                    var widthMm = (bounds.MaxPoint.X - bounds.MinPoint.X) * unitScale;
                    var heightMm = (bounds.MaxPoint.Y - bounds.MinPoint.Y) * unitScale;
                    // When no standard size matches, the label is empty and both paper sizes are
                    // 0.
                    var paper = CadBatchPrint.Core.Frames.FrameGeometry.MatchStandard(widthMm, heightMm, options);
                    var frame = new CadBatchPrint.Core.Frames.FrameCandidate
                    {
                        Bounds = bounds,
                        WidthMm = widthMm,
                        HeightMm = heightMm,
                        LayoutName = layout,
                        SpaceName = layout,
                        LayoutId = DatabaseLayoutId(document.Database, layout),
                        PaperLabel = paper?.Label ?? "",
                        PaperLongMm = paper?.LongMm ?? 0,
                        PaperShortMm = paper?.ShortMm ?? 0,
                        Source = CadBatchPrint.Core.Frames.FrameSource.Manual,
                        SourceKind = CadBatchPrint.Core.Frames.FrameSourceKind.Manual,
                        IsManual = true,
                        Confidence = 100,
                        Name = "人工补框"
                    };
                    // The document is locked while title-block text is read for display.
                    using (document.LockDocument())
                        CadBatchPrint.Core.Frames.TitleBlockExtractor.FillForDisplay(document.Database, new[] { frame }, true);
                    var state = new Core.PrintTaskSheet
                    {
                        SourceGuid = source.State.SourceGuid,
                        Reviewed = false,
                        ReviewIssue = "人工补框，请核对范围、图名和比例",
                        Status = "待输出"
                    };
                    // The stored state is written while the layout id is still valid. The id is
                    // then cleared because it belongs to a document that may be discarded when
                    // this ends; BindWorkbenchFrame resolves it again by name later.
                    UpdateStoredFrame(state, frame);
                    frame.LayoutId = Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
                    // The file list switches to this source so the new rows show up.
                    _workbenchListSource = source;
                    _workbenchSheets.Add(new WorkbenchSheet { Source = source, Frame = frame, State = state });
                    // Markers are redrawn only when picks happen in the visual-review document.
                    if (ReferenceEquals(_visualReviewDocument, document))
                        RefreshVisualMarkers(document, layout);
                    editor.WriteMessage("\n已加入任务，继续框选或Esc结束。");
                }
            }
            catch (System.Exception ex)
            {
                WorkbenchError("连续补框失败", ex);
            }
            finally
            {
                // A snapshot opened here is closed without saving; a close failure is logged
                // rather than thrown.
                if (closeWhenDone && document != null)
                {
                    try { document.CloseAndDiscard(); }
                    catch (System.Exception ex) { Log("任务预览图纸关闭失败：" + ex.Message); }
                }
                // The previously active document is restored on a best-effort basis, and failures
                // are ignored.
                if (originalDocument != null)
                {
                    try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = originalDocument; }
                    catch { }
                }
                Show();
                Activate();
                // The problems-only filter is cleared so the new unreviewed sheets are visible.
                _onlyProblems = false;
                RefreshWorkbench();
                SaveWorkbenchTaskQuietly();
            }
        }

        /// <summary>
        /// Matches by reference to the document recorded on the source; if it is no longer open,
        /// the user is asked to reopen it.
        /// </summary>
        private static Autodesk.AutoCAD.ApplicationServices.Document RequireLiveWorkbenchDocument(WorkbenchSource source)
        {
            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Cast<Autodesk.AutoCAD.ApplicationServices.Document>()
                .FirstOrDefault(d => ReferenceEquals(d, source.LiveDocument));
            if (document == null)
                throw new System.InvalidOperationException("原图已关闭，请重新打开并点击打印当前图纸。");
            return document;
        }

        private string TaskDirectory
        {
            get { return CadBatchPrint.Core.PrintTaskStore.GetTaskDirectory(_taskId); }
        }

        private WorkbenchSheet CurrentWorkbenchSheet
        {
            // Null when the grid does not exist yet or the current row has no WorkbenchSheet tag.
            get { return _sheetGrid == null ? null : _sheetGrid.CurrentRow?.Tag as WorkbenchSheet; }
        }

        private WorkbenchSource WorkbenchListSource
        {
            get
            {
                // Folder review overrides everything. Otherwise the explicitly chosen source is
                // used if it is still listed, else the last source that owns any sheet, which may
                // be null.
                if (_folderReviewActive) return _folderReviewSource;
                return _workbenchListSource != null && _workbenchSources.Contains(_workbenchListSource)
                    ? _workbenchListSource
                    : _workbenchSources.LastOrDefault(source => _workbenchSheets.Any(sheet => ReferenceEquals(sheet.Source, source)));
            }
        }

        private System.Collections.Generic.List<WorkbenchSheet> CurrentFileSheets()
        {
            var source = WorkbenchListSource;
            return source == null ? new System.Collections.Generic.List<WorkbenchSheet>()
                : _workbenchSheets.Where(sheet => ReferenceEquals(sheet.Source, source)).ToList();
        }

        private int FileSheetSequence(WorkbenchSheet sheet)
        {
            // Gives the sheet's 1-based position among its own file's sheets, or 0 when it is not
            // in the list.
            return _workbenchSheets.Where(item => ReferenceEquals(item.Source, sheet.Source)).ToList().IndexOf(sheet) + 1;
        }

        private void ReplaceCurrentFileOrder(System.Collections.Generic.IList<WorkbenchSheet> ordered)
        {
            var source = WorkbenchListSource;
            // Writes ordered into the current source's slots in place, so other files' sheets keep
            // their positions; ordered needs one entry per slot of that source.
            var index = 0;
            for (var i = 0; i < _workbenchSheets.Count; i++)
                if (ReferenceEquals(_workbenchSheets[i].Source, source)) _workbenchSheets[i] = ordered[index++];
            _visualMarkersDirty = true;
        }

        private System.Collections.Generic.List<WorkbenchSheet> SelectedWorkbenchSheets()
        {
            if (_sheetGrid == null)
                return new System.Collections.Generic.List<WorkbenchSheet>();
            var selected = _sheetGrid.SelectedRows.Cast<DataGridViewRow>()
                .Select(r => r.Tag as WorkbenchSheet)
                .Where(s => s != null)
                .ToList();
            // With no selected rows, the current row's sheet stands in for the selection.
            if (selected.Count == 0 && CurrentWorkbenchSheet != null)
                selected.Add(CurrentWorkbenchSheet);
            return selected;
        }

        private void RefreshWorkbench()
        {
            // Does nothing before the workbench is ready or while a batch update is in progress.
            if (!_workbenchReady || _workbenchUpdating)
                return;
            // Review references are dropped when their source has been removed, so later code does
            // not use a stale review document.
            if (_visualReviewSource != null && !_workbenchSources.Contains(_visualReviewSource))
            {
                _visualReviewSource = null;
                _visualReviewDocument = null;
            }
            _visualMarkersDirty = true;
            RefreshSheetGrid();
            RefreshWorkbenchSources();
        }
    }
}
