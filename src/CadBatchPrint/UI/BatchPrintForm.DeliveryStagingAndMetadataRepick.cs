/*
 * Confirms, stages and delivers the workbench's PDF output, restores deliveries recorded by an
 * earlier run, reorders sheets, and lets the user re-read a sheet's title block inside the
 * drawing. ShowWorkbenchDeliveryPlan shows the plan and can rewrite every item's folder before the
 * user confirms. PackageWorkbenchPages then builds each item in a fresh transaction folder under
 * TaskDirectory, records a delivery.json manifest unless fast delivery is on, and moves the files
 * to their targets. RecoverWorkbenchDeliveries reads those manifests on a later run. The repick
 * handler switches AutoCAD to the sheet's document, zooms to its frame and reads the fields from a
 * box the user draws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadBatchPrint.Core;
using CadBatchPrint.Core.Frames;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Returns true only when the dialog closes with OK, either from the button or from Enter
        /// through AcceptButton. A folder change made in the dialog has already rewritten plan
        /// paths, so it stays in effect even if the user then cancels.
        /// </summary>
        bool ShowWorkbenchDeliveryPlan(IList<WorkbenchDeliveryItem> plan, IList<WorkbenchSheet> sheets, bool pdf, string printer)
        {
            // Printer sheets are the sheets whose effective printer, resolved against the run's
            // printer, is not a PDF device. In a PDF run they are listed after the PDF files and
            // counted apart.
            var printerSheets = sheets.Where(s => !WorkbenchIsPdf(EffectiveWorkbenchPrinter(s, printer))).ToList();
            bool hybrid = pdf && printerSheets.Count > 0;
            using (var dialog = new Form
            {
                Text = hybrid ? "春晖出图 · 确认输出设备" : (pdf ? "春晖出图 · 确认 PDF 保存位置" : "春晖出图 · 确认打印"),
                Width = 960,
                Height = 590,
                MinimumSize = new Size(600, 380),
                StartPosition = FormStartPosition.CenterParent,
                Font = AppTheme.Font(9),
                BackColor = AppTheme.Background,
                AutoScaleMode = AutoScaleMode.Dpi,
                AutoScaleDimensions = new SizeF(96, 96),
                ShowIcon = true,
                Icon = Icon
            })
            {
                var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(16) };
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                // For example, a PDF run with 10 sheets, 3 of them bound for printers, and a
                // 2-item plan reads "7 张图纸 → 2 个 PDF 文件；另有 3 张送往打印机". A printer-only run counts
                // all the sheets.
                var summary = AppTheme.Label(pdf
                    ? (sheets.Count - printerSheets.Count) + " 张图纸 → " + plan.Count + " 个 PDF 文件" +
                      (hybrid ? "；另有 " + printerSheets.Count + " 张送往打印机" : "")
                    : sheets.Count + " 张图纸 → 打印机", 12, true);
                summary.Margin = new Padding(0, 0, 0, 14);
                panel.Controls.Add(summary, 0, 0);
                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    ReadOnly = true,
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    ScrollBars = ScrollBars.Vertical
                };
                AppTheme.StyleGrid(grid);
                grid.Columns.Add("name", pdf ? "交付文件" : "图纸");
                grid.Columns.Add("pages", "页数");
                grid.Columns[1].FillWeight = 28;
                grid.Columns.Add("target", "保存位置 / 设备与规格");
                // PDF rows are added first and in plan order, so row i shows plan[i]. The
                // folder-change handler depends on that pairing.
                if (pdf)
                    foreach (var item in plan) grid.Rows.Add(Path.GetFileName(item.Path), item.SheetIds.Count, Path.GetDirectoryName(item.Path));
                if (printerSheets.Count > 0)
                {
                    var batchOptions = BuildBatchOutputOptions();
                    foreach (var sheet in printerSheets)
                    {
                        // Each printer row has a page count of 1. Its paper and scale labels come
                        // from the batch options resolved for the sheet's frame and the selected
                        // style.
                        var settings = batchOptions.ResolveFor(sheet.Frame, SelectedStyle(), true);
                        grid.Rows.Add(sheet.Frame.DrawingNo + " " + sheet.Frame.DrawingName, 1,
                            EffectiveWorkbenchPrinter(sheet, printer) + " · " + settings.PaperLabel + " / " + settings.ScaleLabel);
                    }
                }
                panel.Controls.Add(grid, 0, 1);
                var actions = new FlowLayoutPanel
                {
                    AutoSize = true,
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = true,
                    Padding = new Padding(0, 12, 0, 0)
                };
                var ok = WorkbenchButton(hybrid ? "开始输出" : (pdf ? "保存 PDF" : "开始打印"), null, true, 150);
                ok.DialogResult = DialogResult.OK;
                var cancel = WorkbenchButton("返回检查", null, false, 110);
                cancel.DialogResult = DialogResult.Cancel;
                if (pdf)
                {
                    var change = WorkbenchButton("更改保存位置", null, false, 120);
                    change.Click += (s, e) =>
                    {
                        using (var browser = new FolderBrowserDialog { Description = "选择 PDF 保存文件夹" })
                        {
                            if (browser.ShowDialog(dialog) != DialogResult.OK) return;
                            string folder = browser.SelectedPath;
                            // Only the folder changes, and each file name is kept. Printer rows
                            // sit after the plan rows, so they are never overwritten here.
                            for (int i = 0; i < plan.Count; i++)
                            {
                                string name = Path.GetFileName(plan[i].Path);
                                plan[i].Path = Path.Combine(folder, name);
                                if (i < grid.Rows.Count) grid.Rows[i].Cells["target"].Value = folder;
                            }
                            // The chosen folder replaces the same-DWG-folder option in the
                            // current-task controls. The task is saved at once so that the choice
                            // persists.
                            if (_chkCurrentSameDwgFolder != null) _chkCurrentSameDwgFolder.Checked = false;
                            if (_txtCurrentOutputFolder != null) _txtCurrentOutputFolder.Text = folder;
                            SaveWorkbenchTaskQuietly();
                        }
                    };
                    actions.Controls.Add(change);
                }
                actions.Controls.Add(ok);
                actions.Controls.Add(cancel);
                panel.Controls.Add(actions, 0, 2);
                dialog.Controls.Add(panel);
                // 触摸屏/高压缩缩放时顶部说明与底部按钮均可见
                var workArea = Screen.FromControl(this).WorkingArea;
                // The dialog is shrunk to fit the screen with a 24-pixel margin. On a 1024×600
                // work area it becomes 960×576. The form's MinimumSize of 600×380 still limits how
                // far it can shrink.
                dialog.Size = new Size(
                    Math.Min(dialog.Width, workArea.Width - 24),
                    Math.Min(dialog.Height, workArea.Height - 24));
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                return dialog.ShowDialog(this) == DialogResult.OK;
            }
        }

        List<string> PackageWorkbenchPages(IList<WorkbenchDeliveryItem> plan, IList<WorkbenchSheet> sheets,
            bool fastDelivery = false)
        {
            // Measures the whole delivery phase for the timing log at the end.
            var d = System.Diagnostics.Stopwatch.StartNew();
            // Any target that already exists, as a file or a folder, aborts the run before
            // anything is staged. Delivery therefore never overwrites an existing path.
            foreach (var item in plan)
                if (File.Exists(item.Path) || Directory.Exists(item.Path))
                    throw new IOException("清单中的输出路径已被占用，请重新检查输出清单：" + item.Path);
            // Each SheetId must be unique across sheets, or ToDictionary throws. Every id in the
            // plan must also be present, or the lookup below throws.
            var byId = sheets.ToDictionary(s => s.State.SheetId);
            // A new GUID folder isolates this run's staged files and manifest from every earlier
            // run.
            string txn = Path.Combine(TaskDirectory, "delivery", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(txn);
            var staged = new List<string>();
            var entries = new JArray();
            for (int i = 0; i < plan.Count; i++)
            {
                var item = plan[i];
                var pages = item.SheetIds.Select(id => byId[id].State.OutputPath).ToList();
                // Staged names are the zero-padded plan index, for example 0003.pdf for the fourth
                // item. That lets the move loop pair staged[i] with plan[i].
                string stagedFile = Path.Combine(txn, i.ToString("0000") + ".pdf");
                // 整项交付文件若已由批处理会话直接写出，拷贝即可，跳过重复合并。
                string cached = TryFindCombinedSessionPdf(pages, item.SheetIds.Count);
                int copied;
                if (!string.IsNullOrWhiteSpace(cached))
                {
                    // Copying with overwrite disabled is safe here because the transaction folder
                    // is new.
                    File.Copy(cached, stagedFile, false);
                    // The session file has no outlines; requested bookmarks are added to the copy.
                    if (item.CreateBookmarks) PdfMerger.AddBookmarks(stagedFile, item.BookmarkTitles);
                    copied = item.SheetIds.Count;
                    Log("复用同文件会话 PDF，跳过重复合并：" + Path.GetFileName(cached));
                }
                else
                    copied = PdfMerger.Merge(pages, stagedFile, item.CreateBookmarks ? item.BookmarkTitles : null);
                // The cached branch sets copied to the expected count, so in practice this check
                // guards the merge result. A merge yielding 4 pages for 5 sheets throws, and
                // nothing is moved.
                if (copied != item.SheetIds.Count)
                    throw new InvalidDataException("成套 PDF 页数与提交清单不一致，未交付。");
                staged.Add(stagedFile);
                var entry = new JObject
                {
                    ["TargetPath"] = item.Path,
                    ["StagedPath"] = stagedFile,
                    ["SheetIds"] = JArray.FromObject(item.SheetIds),
                    ["Completed"] = false
                };
                // The hash is what recovery compares against the delivered target. Fast mode skips
                // it, along with the manifest.
                if (!fastDelivery) entry["Sha256"] = PrintSourceIdentity.Capture(stagedFile).Sha256;
                entries.Add(entry);
            }
            JObject manifest = null;
            string deliveryJson = null;
            if (!fastDelivery)
            {
                manifest = new JObject { ["TaskId"] = _taskId, ["CreatedUtc"] = DateTime.UtcNow, ["Entries"] = entries };
                deliveryJson = Path.Combine(txn, "delivery.json");
                // The manifest is written before any file is moved, with every entry marked
                // incomplete. An interrupted move phase therefore leaves a record on disk.
                AtomicSettingsFile.WriteText(deliveryJson, manifest.ToString(Formatting.Indented));
            }
            var completed = new List<string>();
            for (int i = 0; i < plan.Count; i++)
            {
                var item = plan[i];
                Directory.CreateDirectory(Path.GetDirectoryName(item.Path));
                // The move removes the staged file. A missing staged file next to an existing
                // target is exactly the state that recovery treats as delivered. If a move throws,
                // the items already moved stay delivered and the exception propagates, so no list
                // is returned.
                File.Move(staged[i], item.Path);
                item.Completed = true; completed.Add(item.Path);
                if (!fastDelivery)
                {
                    entries[i]["Completed"] = true;
                    // The manifest is rewritten after each move, so it reflects every completed
                    // item up to the last one that succeeded.
                    AtomicSettingsFile.WriteText(deliveryJson, manifest.ToString(Formatting.Indented));
                }
            }
            Log("交付阶段耗时 " + d.Elapsed.TotalSeconds.ToString("0.00") + " 秒（" + (fastDelivery ? "快速模式，跳过交付哈希/日志" : "含交付哈希/日志") + "）");
            return completed;
        }

        /// <summary>
        /// 批处理会话可能已为整项用户交付文件生成正确页数的合并副本。
        /// 这里验证该文件确实属于同一批处理目录且页数匹配；任何异常都回退到标准合并。
        /// </summary>
        static string TryFindCombinedSessionPdf(IList<string> pagePaths, int expectedPages)
        {
            // Items with no pages or a single page never reuse the session file, because at least
            // two pages are required.
            if (pagePaths == null || pagePaths.Count == 0 || expectedPages < 2) return null;
            string directory = Path.GetDirectoryName(Path.GetFullPath(pagePaths[0]));
            // All page paths must resolve to one folder, compared case-insensitively as on
            // Windows. A mix of folders falls back to a normal merge.
            if (string.IsNullOrWhiteSpace(directory) ||
                pagePaths.Any(p => !string.Equals(Path.GetDirectoryName(Path.GetFullPath(p)), directory,
                    StringComparison.OrdinalIgnoreCase))) return null;
            string candidate = Path.Combine(directory, "session.pdf");
            if (!File.Exists(candidate)) return null;
            // Only when every page of the item is the session file itself (single pages not kept)
            // is that file the delivery; separate page files are merged in the item's order.
            if (pagePaths.Any(p => !string.Equals(Path.GetFullPath(p), Path.GetFullPath(candidate), StringComparison.OrdinalIgnoreCase))) return null;
            try
            {
                // The file is opened only to count its pages. For example, a 3-sheet item whose
                // three paths are all session.pdf reuses that file only if it has exactly 3 pages.
                // A read error also returns null.
                using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(
                    candidate, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                    return doc.PageCount == expectedPages ? candidate : null;
            }
            catch
            {
                return null;
            }
        }

        void RecoverWorkbenchDeliveries()
        {
            string root = Path.Combine(TaskDirectory, "delivery");
            if (!Directory.Exists(root)) return;
            // Manifests are searched recursively, so every transaction folder left by earlier runs
            // is scanned.
            foreach (var manifestFile in Directory.GetFiles(root, "delivery.json", SearchOption.AllDirectories))
            {
                try
                {
                    var manifest = JObject.Parse(File.ReadAllText(manifestFile));
                    // Manifests written for another task are ignored.
                    if ((string)manifest["TaskId"] != _taskId) continue;
                    foreach (JObject entry in (JArray)manifest["Entries"])
                    {
                        string target = (string)entry["TargetPath"];
                        string staged = (string)entry["StagedPath"];
                        // A staged file that still exists was never moved. A missing target has
                        // nothing to restore. Both cases are skipped.
                        if (File.Exists(staged) || !File.Exists(target)) continue;
                        // The target must still hash to the recorded value. An entry with no
                        // Sha256 never matches and is skipped.
                        if (!string.Equals(PrintSourceIdentity.Capture(target).Sha256, (string)entry["Sha256"],
                            StringComparison.OrdinalIgnoreCase)) continue;
                        // Restored targets are added only once, so a repeated recovery does not
                        // duplicate output entries.
                        if (!_taskOutputFiles.Contains(target)) _taskOutputFiles.Add(target);
                        var ids = entry["SheetIds"].ToObject<List<string>>();
                        // Every source that owns at least one of the entry's sheets gets the
                        // target. A source whose sheets span several entries ends with the
                        // OutputPath of the last entry processed.
                        foreach (var source in _workbenchSources.Where(s => _workbenchSheets.Any(sheet =>
                            sheet.Source == s && ids.Contains(sheet.State.SheetId))))
                        {
                            if (!source.State.OutputFiles.Contains(target)) source.State.OutputFiles.Add(target);
                            source.State.OutputPath = target;
                        }
                    }
                }
                catch (Exception ex) { Log("部分交付记录无法恢复：" + ex.Message); }
            }
        }

        /// <summary>
        /// Moves the selected sheets of the current file to the front when first is true, otherwise
        /// to the back. Both groups keep their relative order: A B C D with B and D selected
        /// becomes B D A C, or A C B D. The call is ignored while a batch runs.
        /// </summary>
        void MoveWorkbenchSheetsToEdge(bool first)
        {
            if (_batchRunning) return;
            var selection = new HashSet<WorkbenchSheet>(SelectedWorkbenchSheets());
            var allInFile = CurrentFileSheets();
            // Selected sheets that belong to other files are dropped here, so only the current
            // file is reordered.
            var selected = allInFile.Where(selection.Contains).ToList();
            var others = allInFile.Where(s => !selection.Contains(s)).ToList();
            ReplaceCurrentFileOrder(first ? selected.Concat(others).ToList()
                : others.Concat(selected).ToList());
            RefreshWorkbench();
            SaveWorkbenchTaskQuietly();
        }

        void ValidateWorkbenchEditingSources(IEnumerable<WorkbenchSheet> sheets)
        {
            // Only sources that read the current document need a live document check.
            foreach (var source in sheets.Select(s => s.Source).Distinct().Where(s => s.State.ReadCurrentDocument))
                RequireLiveWorkbenchDocument(source);
            var ids = new HashSet<string>(sheets.Select(s => s.State.SourceGuid));
            // Validation runs on the value that CopyWorkbenchValue returns for the captured task.
            // That value is cut down to the sources, sheets and selected areas of the given
            // sheets, so issues in unrelated sources cannot block the edit.
            var document = CopyWorkbenchValue(CaptureWorkbenchTask());
            document.Sources = document.Sources.Where(s => ids.Contains(s.SourceGuid)).ToList();
            document.Sheets = document.Sheets.Where(s => ids.Contains(s.SourceGuid)).ToList();
            document.SelectedAreas = document.SelectedAreas.Where(a => ids.Contains(a.SourceGuid)).ToList();
            var issues = PrintTaskStore.ValidateForResume(document, _taskId).Where(i => i.BlocksResume).ToList();
            // Only blocking issues stop the edit. Their distinct messages are joined line by line
            // into one exception.
            if (issues.Count > 0) throw new InvalidDataException(string.Join("\n", issues.Select(i => i.Message).Distinct()));
        }

        void OnWorkbenchRepickMetadata(object sender, EventArgs e)
        {
            if (_batchRunning || !EnsureFeature("cad.print", "图中重取图号图名")) return;
            var sheets = SelectedWorkbenchSheets();
            // Exactly one selected sheet is required, because the box the user draws is applied to
            // a single frame.
            if (sheets.Count != 1)
            {
                MessageBox.Show(this, "请先在列表中选择一张图纸，再框选它的标题栏。", "图中重取");
                return;
            }
            var sheet = sheets[0];
            Document document = null;
            Document originalDocument = Application.DocumentManager.MdiActiveDocument;
            // A source that does not read the current document is opened from its snapshot, and
            // that copy is discarded in finally. Otherwise the live document is edited.
            bool closeDocument = !sheet.Source.State.ReadCurrentDocument;
            bool wasVisible = Visible;
            try
            {
                ValidateWorkbenchEditingSources(sheets);
                SetWorkbenchBusy(true);
                // The form is hidden so that the user can pick points in AutoCAD. The finally
                // block shows it again only if it was visible before.
                if (wasVisible) Hide();
                document = closeDocument
                    ? OpenWorkbenchSnapshot(sheet.Source.State.SnapshotPath)
                    : RequireLiveWorkbenchDocument(sheet.Source);
                Application.DocumentManager.MdiActiveDocument = document;
                Application.MainWindow.Focus();
                using (document.LockDocument())
                {
                    var candidate = BindWorkbenchFrame(document.Database, sheet);
                    // The layout to show is LayoutName, then SpaceName, and finally "Model" when
                    // both are blank.
                    string focusedLayout = string.IsNullOrWhiteSpace(candidate.LayoutName)
                        ? candidate.SpaceName : candidate.LayoutName;
                    LayoutManager.Current.CurrentLayout = string.IsNullOrWhiteSpace(focusedLayout)
                        ? "Model" : focusedLayout;
                    FocusWorkbenchEditingBounds(document, candidate.Bounds);
                    var editor = document.Editor;
                    var first = editor.GetPoint("\n春晖任务副本：框选标题栏第一个角点，Esc取消: ");
                    // Esc or any non-OK prompt returns without changes. The finally block still
                    // closes the copy, restores the active document and shows the form.
                    if (first.Status != PromptStatus.OK) return;
                    var second = editor.GetCorner(new PromptCornerOptions("\n框选标题栏对角点: ", first.Value));
                    if (second.Status != PromptStatus.OK) return;
                    var bounds = WorkbenchSelectionBounds(first.Value, second.Value, editor.CurrentUserCoordinateSystem);
                    double width = bounds.MaxPoint.X - bounds.MinPoint.X;
                    double height = bounds.MaxPoint.Y - bounds.MinPoint.Y;
                    // A zero-width or zero-height box is ignored without any message.
                    if (width <= 1e-6 || height <= 1e-6) return;
                    // The picked box inherits the bound frame's layout, so extraction reads the
                    // same space. Its width and height are in drawing units.
                    var picked = new FrameCandidate
                    {
                        Bounds = bounds, WidthMm = width, HeightMm = height,
                        LayoutId = candidate.LayoutId, LayoutName = candidate.LayoutName,
                        SpaceName = candidate.SpaceName
                    };
                    TitleBlockExtractor.FillForDisplay(document.Database, new[] { picked }, true);
                    if (string.IsNullOrWhiteSpace(picked.DrawingNo) &&
                        string.IsNullOrWhiteSpace(picked.DrawingName) &&
                        string.IsNullOrWhiteSpace(picked.Note))
                    {
                        MessageBox.Show("所选区域没有识别到图号、图名或备注，原内容已保留。", "图中重取",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    // Only recognised fields overwrite the frame. A box that yields a name but no
                    // number keeps the old drawing number.
                    if (!string.IsNullOrWhiteSpace(picked.DrawingNo)) sheet.Frame.DrawingNo = picked.DrawingNo;
                    if (!string.IsNullOrWhiteSpace(picked.DrawingName)) sheet.Frame.DrawingName = picked.DrawingName;
                    if (!string.IsNullOrWhiteSpace(picked.Note)) sheet.Frame.Note = picked.Note;
                    // 图中重取后将该图标记为未核对，提示用户核对后再出图。
                    sheet.State.Reviewed = false;
                    // The notice is appended only once. An existing issue "比例不符" becomes
                    // "比例不符；已从标题栏重取图号图名，请核对后出图".
                    if (!(sheet.State.ReviewIssue ?? "").Contains("已从标题栏重取图号图名，请核对后出图"))
                        sheet.State.ReviewIssue = string.IsNullOrWhiteSpace(sheet.State.ReviewIssue)
                            ? "已从标题栏重取图号图名，请核对后出图"
                            : sheet.State.ReviewIssue + "；已从标题栏重取图号图名，请核对后出图";
                    // Writes the updated frame into the sheet's stored state, which the task save
                    // in finally then persists.
                    UpdateStoredFrame(sheet.State, sheet.Frame);
                    Log("已从任务副本重取图号图名：" + sheet.Frame.DrawingNo + " / " + sheet.Frame.DrawingName);
                }
            }
            catch (Exception ex)
            {
                WorkbenchError("图中重取失败", ex);
            }
            finally
            {
                // Snapshot copies are closed without saving. A close error is only logged, so the
                // cleanup steps after it still run.
                if (document != null && closeDocument)
                {
                    try { document.CloseAndDiscard(); } catch (Exception ex) { Log("任务副本关闭失败：" + ex.Message); }
                }
                if (originalDocument != null)
                {
                    try { Application.DocumentManager.MdiActiveDocument = originalDocument; } catch { }
                }
                SetWorkbenchBusy(false);
                if (wasVisible && !IsDisposed) { Show(); Activate(); }
                // The refresh and the quiet save run after a cancel or an error as well.
                RefreshWorkbench();
                SaveWorkbenchTaskQuietly();
            }
        }

        /// <summary>
        /// 把图框范围从世界坐标转换到当前视图的显示坐标，
        /// 再设置视图中心与大小，使标题栏在屏幕上完整可见。
        /// </summary>
        static void FocusWorkbenchEditingBounds(Document document, Extents3d sourceBounds)
        {
            using (var view = document.Editor.GetCurrentView())
            {
                var target = sourceBounds;
                // This builds the display-to-world matrix for the view: plane orientation from the
                // view direction, then a shift by the view target, then the negative twist. Its
                // inverse carries world extents into view coordinates.
                var transform = Matrix3d.PlaneToWorld(view.ViewDirection);
                transform = Matrix3d.Displacement(view.Target - Point3d.Origin) * transform;
                transform = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * transform;
                // Extents3d is a struct, so this transforms a local copy and the caller's bounds
                // stay unchanged.
                target.TransformBy(transform.Inverse());
                view.CenterPoint = new Point2d((target.MinPoint.X + target.MaxPoint.X) / 2,
                    (target.MinPoint.Y + target.MaxPoint.Y) / 2);
                // Adds a 15% margin with a floor of one unit. A 420×297 frame gives a 483×341.55
                // view.
                view.Width = Math.Max(1, target.MaxPoint.X - target.MinPoint.X) * 1.15;
                view.Height = Math.Max(1, target.MaxPoint.Y - target.MinPoint.Y) * 1.15;
                document.Editor.SetCurrentView(view);
            }
        }
    }
}
