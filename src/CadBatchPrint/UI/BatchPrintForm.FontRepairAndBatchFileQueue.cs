/*
 * Drives font diagnosis and repair on open drawings, and manages the grid of drawings queued for
 * batch printing. Each font action holds the document lock only for the service call. It releases
 * the lock before asking the user, then regenerates the display without saving the DWG. Queue rows
 * live in `_gridFiles`. After each change they are written to a checkpoint and restored from it on
 * load, and a row's saved results are kept only if the source file's length and UTC write time
 * still match. `WriteBatchArchive` and `UpdateBatchProgress` read the same grid columns (path,
 * root, output, status, frames, repaired, deferred).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadBatchPrint.Core;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// A null `selectedIds` means the whole database is diagnosed and repaired; otherwise only
        /// the given objects are. `scopeTitle` prefixes the dialogs and the log line. Any exception
        /// from diagnosis or repair is logged and shown, not rethrown.
        /// </summary>
        private void DiagnoseAndRepairFonts(Autodesk.AutoCAD.ApplicationServices.Document doc, ObjectId[] selectedIds, string scopeTitle)
        {
            try
            {
                FontRepairReport report;
                // The lock covers only the diagnosis and is released before any message box, so
                // the document is not held locked while the user decides.
                using (doc.LockDocument())
                    report = selectedIds == null
                        ? FontSubstitutionService.Diagnose(doc.Database)
                        : FontSubstitutionService.Diagnose(doc.Database, selectedIds);
                // With no missing-font items, nothing is changed. If the report counted literal or
                // isolated question-mark text, the report is shown with a note; otherwise a short
                // "nothing found" message is shown.
                if (report.Items.Count == 0)
                {
                    var cleanText = report.LiteralQuestionTextCount > 0 ||
                                    report.IsolatedQuestionCandidateTextCount > 0
                        ? report.ToDisplayText(30) + "\n\n连续问号/替代字符不能靠换字体恢复；孤立问号仅供人工复核，不能无证据猜成钢筋符号。"
                        : scopeTitle + "：没有发现缺失字体或缺失大字体。";
                    MessageBox.Show(cleanText, "字体问号修复", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Items exist but none can be replaced, so the user is warned and the database is
                // left untouched.
                if (report.ReplacementCount == 0)
                {
                    MessageBox.Show(report.ToDisplayText(30) + "\n这些文字涉及钢筋/专用符号字体，不能用普通字体盲目替换。请导入报告中同名的原 SHX 字体后重试。",
                        "需要原字体", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var confirm = MessageBox.Show(scopeTitle + "\n\n" + report.ToDisplayText(30) +
                    "\n是否执行可安全替换项目？不能可靠判断的钢筋/专用符号样式会保持不变。\n本功能不会自动保存 DWG，应用后请目视核对并决定是否保存。",
                    "字体问号修复", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Only Yes proceeds. The repair call runs on the database again with the preferred
                // fonts, rather than taking the earlier report as input.
                if (confirm != DialogResult.Yes) return;
                FontRepairReport applied;
                using (doc.LockDocument())
                    applied = selectedIds == null
                        ? FontSubstitutionService.RepairMissingFonts(doc.Database, PreferredShxFont(), PreferredBigFont())
                        : FontSubstitutionService.RepairMissingFonts(doc.Database, selectedIds, PreferredShxFont(), PreferredBigFont());
                // Regen makes the changed text styles redraw. The drawing is left unsaved for the
                // user to check.
                doc.Editor.Regen();
                // The count logged comes from the repair result, which can differ from the
                // diagnosis count.
                Log(string.Format("{0}字体替换完成：{1} 项；原 DWG 尚未自动保存。", scopeTitle, applied.ReplacementCount));
                MessageBox.Show(applied.ToDisplayText(30) + "\n已刷新显示。请确认中文、钢筋符号和尺寸标注均正确后再手动保存图纸。",
                    "字体修复完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.Exception ex)
            {
                Log("字体检查失败：" + ex.Message);
                MessageBox.Show("字体检查失败：" + ex.Message, "字体问号修复", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Gated by the "cad.repair" feature check; if `EnsureFeature` returns false, no dialog
        /// opens.
        /// </summary>
        private void OnImportShxFonts(object sender, EventArgs e)
        {
            if (!EnsureFeature("cad.repair", "导入 SHX 字体")) return;
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "选择有权使用的 SHX 字体文件";
                dialog.Filter = "AutoCAD SHX 字体 (*.shx)|*.shx";
                dialog.Multiselect = true;
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // All chosen files are passed in one call. The returned count and the
                    // repository directory are shown; any exception ends in an error box.
                    int imported = FontSubstitutionService.ImportFonts(dialog.FileNames);
                    MessageBox.Show(string.Format("已导入 {0} 个 SHX 字体到本机插件字体库。\n\n字体库：{1}\n适用于本机上由本插件处理的所有 DWG；不会批量修改或保存图纸，也不是安装到 AutoCAD 全局字体目录。\n\n请重新执行“字体检查与安全修复”。",
                        imported, FontSubstitutionService.FontRepositoryDirectory), "字体导入完成",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("字体导入失败：" + ex.Message, "字体导入", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        
        /// <summary>
        /// Works only on the active document and always diagnoses the whole database. The mapping
        /// dialog receives the report and a callback that locates text using each item's style
        /// name.
        /// </summary>
        private void OnAdvancedFontMapping(object sender, EventArgs e)
        {
            if (!EnsureFeature("cad.repair", "高级字体映射")) return;
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { MessageBox.Show("请先打开需要检查的 DWG。"); return; }
            try
            {
                FontRepairReport report;
                using (doc.LockDocument())
                    report = FontSubstitutionService.Diagnose(doc.Database);
                if (report.Items.Count == 0)
                {
                    MessageBox.Show("当前图纸没有发现缺失字体或缺失大字体。", "高级字体映射", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Both dictionaries are keyed by style name, ignoring case. The locate lambda
                // captures them, so they persist across every locate request for this dialog, and
                // each style's text positions are searched once.
                var locationCache = new Dictionary<string, List<FontTextLocation>>(StringComparer.OrdinalIgnoreCase);
                var nextLocation = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                using (var form = new FontMappingForm(report, item => LocateNextAffectedText(doc, item, locationCache, nextLocation)))
                {
                    // Cancelling the mapping dialog ends here with no change to the drawing.
                    if (form.ShowDialog(this) != DialogResult.OK) return;
                    if (MessageBox.Show(string.Format("将修改 {0} 项文字样式映射。\n程序不会自动保存 DWG；应用后必须检查中文、钢筋符号和尺寸标注。是否继续？", form.Mappings.Count),
                        "确认字体映射", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    List<string> failures;
                    int applied;
                    // `failures` receives the mappings that could not be applied; `applied` counts
                    // those that were.
                    using (doc.LockDocument())
                        applied = FontSubstitutionService.ApplyExplicitMappings(doc.Database, form.Mappings, out failures);
                    doc.Editor.Regen();
                    // At most 12 failures are listed in the message; the log records the full
                    // count.
                    var failureText = failures.Count == 0 ? "" : "\n\n未应用项目：\n" + string.Join("\n", failures.Take(12));
                    Log(string.Format("高级字体映射：已修改 {0} 项，失败 {1} 项；原 DWG 尚未保存。", applied, failures.Count));
                    if (failures.Count > 0)
                        MessageBox.Show(string.Format("已修改 {0} 项文字样式。{1}", applied, failureText),
                            "部分字体映射未应用", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The same form is shown again in verification mode with the counts. Its
                    // result is not checked, and it still holds the locate callback and caches.
                    form.EnterVerificationMode(applied, failures.Count);
                    form.ShowDialog(this);
                }
            }
            catch (System.Exception ex)
            {
                Log("高级字体映射失败：" + ex.Message);
                MessageBox.Show("高级字体映射失败：" + ex.Message, "高级字体映射", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// Returns true only after a matching text was selected and zoomed to. It returns false for
        /// null inputs, a blank style name, no visible text, or any exception, which is logged and
        /// shown.
        /// </summary>
        private bool LocateNextAffectedText(Autodesk.AutoCAD.ApplicationServices.Document doc, FontRepairItem item,
            IDictionary<string, List<FontTextLocation>> locationCache, IDictionary<string, int> nextLocation)
        {
            if (doc == null || item == null || string.IsNullOrWhiteSpace(item.StyleName)) return false;
            try
            {
                List<FontTextLocation> candidates;
                // The first request for a style runs `FontTextLocator.Find` under the lock and
                // caches the result. The result is cached even when it is null or empty, so a
                // style with no text is not searched again.
                if (!locationCache.TryGetValue(item.StyleName, out candidates))
                {
                    using (doc.LockDocument())
                        candidates = FontTextLocator.Find(doc.Database, item.StyleName);
                    locationCache[item.StyleName] = candidates;
                }
                if (candidates == null || candidates.Count == 0)
                {
                    MessageBox.Show("没有在模型空间或布局中找到可见的 [" + item.StyleName + "] 文字。\n\n该样式可能只存在于尚未插入的块定义中。",
                        "定位影响文字", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }
                int index;
                // A missing or out-of-range index restarts at 0. The stored next index wraps
                // modulo the count, so with 3 candidates successive requests show 0, 1, 2, 0.
                if (!nextLocation.TryGetValue(item.StyleName, out index) || index < 0 || index >= candidates.Count) index = 0;
                var target = candidates[index];
                nextLocation[item.StyleName] = (index + 1) % candidates.Count;
                var dm = AcApp.DocumentManager;
                // The target document is made active first, since `LayoutManager.Current` and the
                // editor calls below act on the active document.
                if (dm.MdiActiveDocument != doc) dm.MdiActiveDocument = doc;
                var editor = doc.Editor;
                using (doc.LockDocument())
                {
                    if (!string.IsNullOrWhiteSpace(target.LayoutName) &&
                        !string.Equals(LayoutManager.Current.CurrentLayout, target.LayoutName, StringComparison.OrdinalIgnoreCase))
                        LayoutManager.Current.CurrentLayout = target.LayoutName;
                    // "Model" switches to model space and any other layout to paper space.
                    // Failures of either switch are swallowed so zooming still proceeds.
                    if (string.Equals(target.LayoutName, "Model", StringComparison.OrdinalIgnoreCase))
                    {
                        try { editor.SwitchToModelSpace(); } catch { }
                    }
                    else
                    {
                        try { editor.SwitchToPaperSpace(); } catch { }
                    }
                    // The implied selection is set only for an id that is still live: not null,
                    // valid and not erased.
                    if (!target.SelectionId.IsNull && target.SelectionId.IsValid && !target.SelectionId.IsErased)
                        editor.SetImpliedSelection(new ObjectId[] { target.SelectionId });
                    using (var view = editor.GetCurrentView())
                    {
                        // These steps build view-to-world from the view direction, target and
                        // negative twist, then invert it. The result maps the target's world
                        // bounds into view coordinates, where `CenterPoint`, `Width` and `Height`
                        // are measured.
                        var worldToView = Matrix3d.PlaneToWorld(view.ViewDirection);
                        worldToView = Matrix3d.Displacement(view.Target - Point3d.Origin) * worldToView;
                        worldToView = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * worldToView;
                        worldToView = worldToView.Inverse();
                        var bounds = target.Bounds;
                        bounds.TransformBy(worldToView);
                        const double pad = 5.0;
                        // Extents are clamped to 1e-6 so a point-like or flat text still gives a
                        // non-zero view size.
                        double boundsWidth = Math.Max(bounds.MaxPoint.X - bounds.MinPoint.X, 0.000001);
                        double boundsHeight = Math.Max(bounds.MaxPoint.Y - bounds.MinPoint.Y, 0.000001);
                        // The current view's width/height ratio is clamped to at least 0.1 and is
                        // kept for the new view.
                        double aspect = Math.Max(view.Width / Math.Max(view.Height, 0.000001), 0.1);
                        view.CenterPoint = new Point2d((bounds.MinPoint.X + bounds.MaxPoint.X) * 0.5,
                                                       (bounds.MinPoint.Y + bounds.MaxPoint.Y) * 0.5);
                        // Each side is the larger of five times the bounds and what the aspect
                        // ratio demands. For example, bounds 10×2 at aspect 1.6 give width max(50,
                        // 16)=50 and height max(10, 31.25)=31.25, and 50/31.25 = 1.6.
                        view.Width = Math.Max(boundsWidth * pad, boundsHeight * pad * aspect);
                        view.Height = Math.Max(boundsHeight * pad, boundsWidth * pad / aspect);
                        editor.SetCurrentView(view);
                    }
                    editor.Regen();
                }
                // Focusing the main window and updating the screen makes the new view and
                // selection visible immediately.
                AcApp.MainWindow.Focus();
                AcApp.UpdateScreen();
                string preview = string.IsNullOrWhiteSpace(target.Preview) ? "（空文字）" : target.Preview;
                // The position is logged 1-based, e.g. "2/3", with layout name, preview text and a
                // note when the text is nested in a block.
                Log(string.Format("字体定位：[{0}] 第 {1}/{2} 处，", item.StyleName, index + 1, candidates.Count) +
                    target.LayoutName + "，" + preview + (target.IsNested ? "（块内文字）" : ""));
                return true;
            }
            catch (System.Exception ex)
            {
                Log("定位影响文字失败：" + ex.Message);
                MessageBox.Show("定位影响文字失败：" + ex.Message, "字体定位", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        
        /// <summary>
        /// Returns false for a blank path or a path already in the grid, compared ignoring case.
        /// The path is normalized to a full path first, and the raw string is kept if that throws.
        /// New rows start in the pending status. During restore, `saveCheckpoint` is false so the
        /// checkpoint is not rewritten per row.
        /// </summary>
        private bool AddFileRow(string path, string sourceRoot, bool saveCheckpoint = true)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            { try { path = System.IO.Path.GetFullPath(path); } catch { } }
            if (_gridFiles.Rows.Cast<DataGridViewRow>().Any(r => string.Equals(r.Cells["path"].Value?.ToString(), path, StringComparison.OrdinalIgnoreCase))) return false;
            int i = _gridFiles.Rows.Add(_gridFiles.Rows.Count + 1, path, "等待确认", sourceRoot ?? "");
            _gridFiles.Rows[i].Cells["path"].Value = path;
            if (saveCheckpoint) SaveBatchCheckpoint();
            return true;
        }
        
        /// <summary>
        /// Rebuilds the queue from the stored checkpoint. Does nothing if the grid is not created
        /// yet or the checkpoint has no items, and skips items with a blank path.
        /// </summary>
        private void LoadBatchCheckpoint()
        {
            if (_gridFiles == null) return;
            BatchCheckpoint checkpoint = BatchCheckpointStore.Load();
            if (checkpoint.Items == null || checkpoint.Items.Count == 0) return;
            int restored = 0;
            foreach (BatchCheckpointItem item in checkpoint.Items)
            {
                if (string.IsNullOrWhiteSpace(item.Path)) continue;
                string path = item.Path;
                // For a source file that no longer exists, the row gets a "file missing" status
                // and the stored output and counts are copied as they are.
                if (!System.IO.File.Exists(path))
                {
                    AddFileRow(path, item.Root, false);
                    var missingRow = _gridFiles.Rows[_gridFiles.Rows.Count - 1];
                    missingRow.Cells["status"].Value = "文件不存在";
                    missingRow.Cells["output"].Value = item.OutputPath ?? "";
                    missingRow.Cells["frames"].Value = item.FrameCount;
                    missingRow.Cells["repaired"].Value = item.FontReplacementCount;
                    missingRow.Cells["deferred"].Value = item.FontDeferredCount;
                    restored++;
                    continue;
                }
                AddFileRow(path, item.Root, false);
                var row = _gridFiles.Rows[_gridFiles.Rows.Count - 1];
                bool completedVersionMatches = false;
                try
                {
                    var info = new System.IO.FileInfo(path);
                    // Stored results count as current only if both the length and the UTC
                    // last-write time equal the checkpoint values. Any IO exception leaves this
                    // false.
                    completedVersionMatches = info.Length == item.Length && info.LastWriteTimeUtc == item.LastWriteUtc;
                }
                catch { }
                // Any non-empty output not prefixed "printer:" is treated as a PDF path. The last
                // argument is true for printer outputs, or for PDFs whose file still exists.
                bool isPdf = !string.IsNullOrWhiteSpace(item.OutputPath) &&
                             !item.OutputPath.StartsWith("printer:", StringComparison.OrdinalIgnoreCase);
                // `BatchCheckpointPolicy` chooses the restored status from the stored status, the
                // version match and output existence. It also decides whether the stored output
                // path is kept.
                string restoredStatus = BatchCheckpointPolicy.RestoreStatus(
                    item.Status, completedVersionMatches, item.OutputPath, !isPdf || System.IO.File.Exists(item.OutputPath));
                row.Cells["status"].Value = restoredStatus;
                row.Cells["output"].Value = BatchCheckpointPolicy.ShouldRestoreOutputPath(completedVersionMatches, restoredStatus)
                    ? item.OutputPath ?? ""
                    : "";
                // Frame and font counts are restored only for an unchanged source file; otherwise
                // they reset to 0.
                row.Cells["frames"].Value = completedVersionMatches ? item.FrameCount : 0;
                row.Cells["repaired"].Value = completedVersionMatches ? item.FontReplacementCount : 0;
                row.Cells["deferred"].Value = completedVersionMatches ? item.FontDeferredCount : 0;
                restored++;
            }
            // Rewriting once after restore records the current file sizes, times and any statuses
            // changed above.
            if (restored > 0)
                SaveBatchCheckpoint();
            if (restored > 0)
                Log(string.Format("已恢复上次批量任务：{0} 个文件；已完成项不会重复打印，未完成项可继续。\n", restored));
        }
        
        /// <summary>
        /// When the workbench is ready, saving is handed to `SaveWorkbenchTaskQuietly` and nothing
        /// is written here. Otherwise each row with a path becomes a checkpoint item. Its source
        /// file's current length and UTC write time are recorded, as 0 and `DateTime.MinValue` if
        /// the file is missing or unreadable.
        /// </summary>
        private void SaveBatchCheckpoint()
        {
            if (_workbenchReady) { SaveWorkbenchTaskQuietly(); return; }
            if (_gridFiles == null || _gridFiles.IsDisposed) return;
            var items = new List<BatchCheckpointItem>();
            foreach (DataGridViewRow row in _gridFiles.Rows)
            {
                var path = row.Cells["path"].Value?.ToString();
                if (string.IsNullOrWhiteSpace(path)) continue;
                long length = 0; DateTime lastWrite = DateTime.MinValue;
                try
                {
                    var info = new System.IO.FileInfo(path);
                    length = info.Exists ? info.Length : 0;
                    lastWrite = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
                }
                catch { }
                items.Add(new BatchCheckpointItem
                {
                    Path = path,
                    Root = row.Cells["root"].Value?.ToString(),
                    OutputPath = row.Cells["output"].Value?.ToString() ?? "",
                    Status = row.Cells["status"].Value?.ToString() ?? "等待确认",
                    FrameCount = GridCellInt(row, "frames"),
                    FontReplacementCount = GridCellInt(row, "repaired"),
                    FontDeferredCount = GridCellInt(row, "deferred"),
                    Length = length,
                    LastWriteUtc = lastWrite
                });
            }
            BatchCheckpointStore.Save(items);
        }
        
        /// <summary>
        /// Rewrites the first column as 1-based sequence numbers in current row order.
        /// </summary>
        private void Renumber()
        {
            for (int i = 0; i < _gridFiles.Rows.Count; i++) _gridFiles.Rows[i].Cells[0].Value = i + 1;
        }
        
        /// <summary>
        /// Header clicks (row index -1) and clicks during a batch run are ignored. The clicked row
        /// becomes the only selection, so the open call below uses it.
        /// </summary>
        private void OnBatchFileCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || _batchRunning) return;
            _gridFiles.ClearSelection();
            _gridFiles.Rows[e.RowIndex].Selected = true;
            OpenSelectedBatchDrawing();
        }
        
        /// <summary>
        /// Opens or activates the drawing for the first selected row, or for the current row if
        /// none is selected. An already open document is reused if it is the row's live workbench
        /// document or its name equals the path, ignoring case. Otherwise the file is opened for
        /// editing (not read-only) if it exists.
        /// </summary>
        private void OpenSelectedBatchDrawing()
        {
            if (_batchRunning) { MessageBox.Show("请先停止当前批量任务，再打开队列中的图纸。", "批量任务正在运行", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var row = _gridFiles.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault() ?? _gridFiles.CurrentRow;
            var source = row?.Tag as WorkbenchSource;
            string path = BatchDrawingPath(row);
            try
            {
                var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                var opened = dm.Cast<Autodesk.AutoCAD.ApplicationServices.Document>()
                    .FirstOrDefault(d => (source != null && ReferenceEquals(d, source.LiveDocument)) ||
                        (!string.IsNullOrWhiteSpace(path) && string.Equals(d.Name, path, StringComparison.OrdinalIgnoreCase)));
                if (opened == null && (string.IsNullOrWhiteSpace(path) || !System.IO.File.Exists(path)))
                {
                    MessageBox.Show("找不到原图文件：\n" + path + "\n请确认文件未被移动或删除。", "打开图纸", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var doc = opened ?? dm.Open(path, false);
                dm.MdiActiveDocument = doc;
                Log("已打开队列图纸：" + System.IO.Path.GetFileName(path));
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("打开图纸失败：" + ex.Message, "打开图纸", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Uses the workbench source's original path when the row's Tag holds one, otherwise the
        /// path cell. Returns null for a null row.
        /// </summary>
        private static string BatchDrawingPath(DataGridViewRow row)
        {
            var source = row?.Tag as WorkbenchSource;
            return source != null ? source.State.OriginalPath : row?.Cells["path"].Value?.ToString();
        }

        /// <summary>
        /// Puts the selected rows, or else the current row, back to the pending status. It then
        /// saves the checkpoint so the change survives a reload.
        /// </summary>
        private void ResetSelectedBatchRows()
        {
            if (_batchRunning) { MessageBox.Show("请先停止当前批量任务，再修改处理状态。", "批量任务正在运行", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            var selected = _gridFiles.SelectedRows.Cast<DataGridViewRow>().ToList();
            if (selected.Count == 0 && _gridFiles.CurrentRow != null) selected.Add(_gridFiles.CurrentRow);
            foreach (var row in selected) row.Cells["status"].Value = "等待确认";
            _gridFiles.Refresh();
            SaveBatchCheckpoint();
            Log(string.Format("已将 {0} 个文件重新加入待打印队列。", selected.Count));
        }
        
        /// <summary>
        /// Writes a report of every grid row. When the source directory is used or no output
        /// directory is set, the target is the folder of the first row with a usable path, falling
        /// back to the folder of `firstOutputPath`. Snapshot writes log only failures; final writes
        /// also log the archive location. Exceptions are logged, not thrown.
        /// </summary>
        private void WriteBatchArchive(BatchOutputOptions output, string firstOutputPath, bool snapshot)
        {
            try
            {
                var directory = output.UseSourceDirectory || string.IsNullOrWhiteSpace(output.OutputDirectory)
                    ? _gridFiles.Rows.Cast<DataGridViewRow>().Select(row => row.Cells["path"].Value?.ToString())
                        .Where(file => !string.IsNullOrWhiteSpace(file)).Select(Path.GetDirectoryName)
                        .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))
                      ?? (!string.IsNullOrWhiteSpace(firstOutputPath) ? Path.GetDirectoryName(firstOutputPath) : null)
                    : output.OutputDirectory;
                var rows = _gridFiles.Rows.Cast<DataGridViewRow>().Select(row => {
                    string sourcePath = row.Cells["path"].Value?.ToString() ?? "";
                    // Length and write time are read at report time; a missing source gives 0 and
                    // `DateTime.MinValue`.
                    FileInfo info = System.IO.File.Exists(sourcePath) ? new FileInfo(sourcePath) : null;
                    return new BatchRunReportItem {
                        Path = sourcePath, Root = row.Cells["root"].Value?.ToString() ?? "",
                        OutputPath = row.Cells["output"].Value?.ToString() ?? "",
                        Status = row.Cells["status"].Value?.ToString() ?? "",
                        FrameCount = GridCellInt(row, "frames"), FontReplacementCount = GridCellInt(row, "repaired"),
                        FontDeferredCount = GridCellInt(row, "deferred"),
                        Length = info?.Length ?? 0, LastWriteUtc = info?.LastWriteTimeUtc ?? DateTime.MinValue };
                }).ToList();
                // An empty or blank returned path is treated as a failed write.
                var archive = snapshot ? BatchRunReport.WriteSnapshot(directory, rows) : BatchRunReport.Write(directory, rows);
                if (string.IsNullOrWhiteSpace(archive))
                    Log("批次结果清单写入失败：未能创建归档目录或文件。");
                else if (!snapshot)
                    Log("批次结果清单：" + archive);
            }
            catch (System.Exception ex)
            {
                Log("批次结果清单写入失败：" + ex.Message);
            }
        }
        
        /// <summary>
        /// Returns the cell's integer value, or 0 for a null row, an empty cell or non-numeric
        /// text.
        /// </summary>
        private static int GridCellInt(DataGridViewRow row, string columnName)
        {
            int value;
            return row != null && int.TryParse(row.Cells[columnName].Value?.ToString(), out value) ? value : 0;
        }
        
        /// <summary>
        /// Progress is scaled to 0–1000 and credits the current file with the fraction of its pages
        /// done. For example, 2 of 5 files done and page 3 of 4 gives (2 + 0.75) / 5 × 1000 = 550.
        /// Zero total files gives 0, and the final value is clamped to the range.
        /// </summary>
        private void UpdateBatchProgress(int completedFiles, int totalFiles, int currentPage,
                                         int totalPages, string text)
        {
            if (_batchProgress == null || _lblBatchProgress == null) return;
            double pageFraction = totalPages > 0
                ? Math.Max(0.0, Math.Min(1.0, (double)currentPage / totalPages))
                : 0.0;
            int value = totalFiles <= 0
                ? 0
                : (int)Math.Round((completedFiles + pageFraction) / totalFiles * 1000.0);
            _batchProgress.Minimum = 0;
            _batchProgress.Maximum = 1000;
            _batchProgress.Value = Math.Max(0, Math.Min(1000, value));
            _lblBatchProgress.Text = text ?? "";
            // Refresh repaints both controls at once instead of waiting for the message loop.
            _batchProgress.Refresh();
            _lblBatchProgress.Refresh();
        }
        /// <summary>
        /// A row counts as finished when its status starts with either the completed or the skipped
        /// prefix, compared ordinally. A null row or status is not finished.
        /// </summary>
        private static bool IsBatchRowFinished(DataGridViewRow row)
        {
            string status = row?.Cells["status"].Value?.ToString() ?? "";
            return status.StartsWith("完成", StringComparison.Ordinal) ||
                   status.StartsWith("已跳过", StringComparison.Ordinal);
        }

        /// <summary>
        /// The same-folder option defaults to true when its checkbox does not exist, and the output
        /// folder text is trimmed. `ApplyAdvancedOutputOptions` then adds the remaining settings.
        /// </summary>
        private BatchOutputOptions BuildBatchOutputOptions()
        {
            var output = new BatchOutputOptions
            {
                UseSourceDirectory = _chkCurrentSameDwgFolder == null || _chkCurrentSameDwgFolder.Checked,
                OutputDirectory = _txtCurrentOutputFolder?.Text?.Trim() ?? "",
                PreserveDirectoryStructure = _chkPreserveDirectoryStructure != null &&
                                             _chkPreserveDirectoryStructure.Checked,
                PaperSizing = SelectedPaperSizingMode(), FixedPaperLongMm = SelectedFixedPaper().Item1, FixedPaperShortMm = SelectedFixedPaper().Item2, FixedScaleDenominator = SelectedFixedScaleDenominator(), Oversize = SelectedOversizeHandling()
            };
            ApplyAdvancedOutputOptions(output);
            // Returns null after logging a prompt when there is neither a source-folder option nor
            // an output folder. This happens only when the workbench is not ready or the selected
            // printer is a PDF target, so non-PDF printers in the workbench need no folder.
            if (!output.UseSourceDirectory && string.IsNullOrWhiteSpace(output.OutputDirectory) &&
                (!_workbenchReady || WorkbenchIsPdf(SelectedPrinter())))
            {
                Log("请选择 PDF 保存目录。");
                return null;
            }
            return output;
        }
    }
}
