/*
 * Finds host resource locations and adds DWG sources to the print workbench task, then scans them
 * for frames. Font files come from the registry, and resource folders come from either native
 * environment values (in the core console) or the desktop Preferences.Files object. Sources are
 * added in two ways: the live open document is read directly, while any other DWG is copied to a
 * snapshot under the task directory and read from there. Each detected frame becomes a
 * WorkbenchSheet with review issues. Every change to _workbenchSources or _workbenchSheets is
 * followed by RefreshWorkbench and SaveWorkbenchTaskQuietly, and the add and apply entry points do
 * nothing while _batchRunning is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Newtonsoft.Json;
using CadBatchPrint.Core;
using CadBatchPrint.Core.Frames;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Builds a case-insensitive map from registered font name to file path, reading
        /// LocalMachine first and then CurrentUser. A CurrentUser entry with the same name
        /// overwrites the machine entry. A missing registry key is skipped, and blank values are
        /// ignored.
        /// </summary>
        private static Dictionary<string, string> ReadWorkbenchRegisteredFonts()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
                using (var key = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts", false))
                    if (key != null) foreach (var name in key.GetValueNames())
                        {
                            var path = key.GetValue(name) as string;
                            if (string.IsNullOrWhiteSpace(path)) continue;
                            path = Environment.ExpandEnvironmentVariables(path);
                            // Relative values are resolved against the Windows Fonts folder:
                            // "arial.ttf" becomes the Fonts folder joined with "arial.ttf". Rooted
                            // values are kept after environment variables are expanded.
                            result[name] = Path.IsPathRooted(path) ? path : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), path);
                        }
            return result;
        }

        /// <summary>
        /// Returns the distinct file paths of the registered faces that match the family and style,
        /// sorted case-insensitively so the result is the same for the same registry.
        /// </summary>
        private static List<string> RegisteredWorkbenchFacePaths(Dictionary<string, string> fonts, string family, bool bold, bool italic)
        {
            var paths = fonts
                .Where(f => WorkbenchFontResources.MatchesRegisteredFace(f.Key, family, bold, italic))
                .Select(f => f.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // If a bold or italic request finds nothing, the lookup retries once with the regular
            // face. For example, bold italic with no match returns the regular list. A regular
            // request with no match returns an empty list, and the retry ends there because both
            // flags are false.
            return paths.Count == 0 && (bold || italic) ? RegisteredWorkbenchFacePaths(fonts, family, false, false) : paths;
        }

        /// <summary>
        /// Search order: a rooted name that already exists is returned as is. Next comes each
        /// ';'-separated directory from the preference, then fallbackDirectory, then the host
        /// FindFile. If FindFile throws, the result is an empty string.
        /// </summary>
        private static string ResolveWorkbenchResource(string name, string preference, string fallbackDirectory)
        {
            if (Path.IsPathRooted(name) && File.Exists(name)) return name;
            foreach (var directory in ReadWorkbenchPreferencePath(preference).Split(';').Concat(new[] { fallbackDirectory }))
            {
                if (string.IsNullOrWhiteSpace(directory)) continue;
                // Whitespace and surrounding quotes are stripped from each entry before combining,
                // so a quoted entry such as "C:\x" still resolves.
                var candidate = Path.Combine(directory.Trim().Trim('"'), name);
                if (File.Exists(candidate)) return candidate;
            }
            try { return HostApplicationServices.Current.FindFile(name, HostApplicationServices.WorkingDatabase, FindFileHint.Default); }
            catch { return ""; }
        }

        /// <summary>
        /// In the core console, four known preference names map to native environment names. Any
        /// other name skips the native read and yields an empty string unless it reaches the
        /// desktop branch, which only runs outside the console.
        /// </summary>
        private static string ReadWorkbenchPreferencePath(string name)
        {
            if (WorkbenchUsesCoreConsole())
            {
                var nativeName = name == "PrinterConfigPath" ? "PrinterConfigDir"
                    : name == "PrinterDescPath" ? "PrinterDescDir"
                    : name == "PrinterStyleSheetPath" ? "PrinterStyleSheetDir"
                    : name == "SupportPath" ? "ACAD" : "";
                if (nativeName.Length > 0)
                {
                    // The buffer capacity is passed to the native call as its size, so the native
                    // value is limited to 32768 characters.
                    var buffer = new System.Text.StringBuilder(32768);
                    try
                    {
                        // Only a return of 5100 with non-empty text is accepted. Any other result,
                        // or a missing DLL or entry point, falls through to the directory
                        // fallbacks below.
                        if (ReadWorkbenchNativeEnvironment(nativeName, buffer, new UIntPtr((uint)buffer.Capacity)) == 5100
                            && buffer.Length > 0) return buffer.ToString();
                    }
                    catch (DllNotFoundException) { }
                    catch (EntryPointNotFoundException) { }
                }
                // Fallbacks: the printer config path is the current plotter directory, and the
                // description path is its "PMP Files" subfolder. Style sheets use the plot style
                // service, and the support path uses ACADPREFIX.
                var current = DedicatedPlotterService.CurrentPlotterDirectory();
                if (name == "PrinterConfigPath") return current;
                if (name == "PrinterDescPath") return Path.Combine(current, "PMP Files");
                if (name == "PrinterStyleSheetPath") return DedicatedPlotStyleService.CurrentPlotStyleDirectory();
                if (name == "SupportPath")
                {
                    try { return Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("ACADPREFIX")) ?? ""; }
                    catch { return ""; }
                }
                return "";
            }
            return ReadWorkbenchDesktopPreferencePath(name);
        }

        /// <summary>
        /// Detects the core console by process name "accoreconsole", compared case-insensitively.
        /// The Process object is disposed after the check.
        /// </summary>
        private static bool WorkbenchUsesCoreConsole()
        {
            using (var process = System.Diagnostics.Process.GetCurrentProcess())
                return string.Equals(process.ProcessName, "accoreconsole", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// NoInlining keeps this body, with its reference to the desktop Application object, from
        /// being compiled into a caller. It is therefore only JIT-compiled when the desktop branch
        /// runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string ReadWorkbenchDesktopPreferencePath(string name)
        {
            try
            {
                object app = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
                // Walks Preferences, then Files, then the named property through late-bound
                // reflection. Any failure along the chain returns an empty string instead of
                // throwing.
                object preferences = app.GetType().InvokeMember("Preferences", System.Reflection.BindingFlags.GetProperty, null, app, null);
                object files = preferences.GetType().InvokeMember("Files", System.Reflection.BindingFlags.GetProperty, null, preferences, null);
                object value = files.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, files, null);
                return Convert.ToString(value) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Shows the difference between the current task rules and the scheme, plus any missing
        /// plotters or style sheets, and applies the scheme only after OK. Missing resources do not
        /// block applying; they change the heading colour and the button text. Any exception is
        /// reported through WorkbenchError.
        /// </summary>
        private void ApplyWorkbenchScheme(PrintScheme scheme)
        {
            if (_batchRunning) return;
            try
            {
                // The settings are captured once, before the dialog, so the diff rows and
                // ApplyToTask use the same baseline.
                var before = CapturePrintScheme(_taskName);
                var changes = PrintSchemeStore.CompareSettings(before, scheme);
                // Resources are checked against the plot devices and style sheets that
                // PlotSettingsValidator lists right now.
                var resourceIssues = PrintSchemeStore.ValidateResources(scheme,
                    PlotSettingsValidator.Current.GetPlotDeviceList().Cast<string>(),
                    PlotSettingsValidator.Current.GetPlotStyleSheetList().Cast<string>());
                using (var dialog = new Form
                {
                    Text = "春晖出图 · 应用方案 " + scheme.Name,
                    Width = 780,
                    Height = 520,
                    StartPosition = FormStartPosition.CenterParent,
                    Font = AppTheme.Font(9f, FontStyle.Regular),
                    BackColor = AppTheme.Background,
                    AutoScaleMode = AutoScaleMode.Dpi,
                    AutoScaleDimensions = new SizeF(96f, 96f),
                    Icon = Icon
                })
                {
                    var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), RowCount = 3, ColumnCount = 1 };
                    panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                    panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    var heading = AppTheme.Label(resourceIssues.Count > 0
                        ? string.Join("\n", resourceIssues.Select(m => m.Message))
                        : "以下规则将应用到当前任务；单张例外继续保留。",
                        10f, false, resourceIssues.Count > 0 ? AppTheme.Danger : AppTheme.Text);
                    heading.Dock = DockStyle.Fill;
                    heading.Margin = new Padding(0, 0, 0, 12);
                    panel.Controls.Add(heading, 0, 0);

                    var diff = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, ScrollBars = ScrollBars.Vertical };
                    AppTheme.StyleGrid(diff);
                    diff.Columns.Add("setting", "设置");
                    diff.Columns.Add("before", "当前任务");
                    diff.Columns.Add("after", "应用后");
                    foreach (var change in changes)
                        diff.Rows.Add(WorkbenchSettingLabel(change.Field), WorkbenchSettingValue(change.Field, change.Before), WorkbenchSettingValue(change.Field, change.After));
                    panel.Controls.Add(diff, 0, 1);

                    var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft, Padding = new Padding(0, 12, 0, 0) };
                    Button apply = WorkbenchButton(resourceIssues.Count > 0 ? "应用并保留缺项提示" : "应用这些规则", null, true, 190);
                    apply.DialogResult = DialogResult.OK;
                    Button cancel = WorkbenchButton("取消", null, false, 90);
                    cancel.DialogResult = DialogResult.Cancel;
                    buttons.Controls.Add(apply);
                    buttons.Controls.Add(cancel);
                    panel.Controls.Add(buttons, 0, 2);
                    dialog.Controls.Add(panel);
                    dialog.CancelButton = cancel;
                    // Cancel, Esc or closing the window returns with no changes to the task.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                }
                // _workbenchUpdating is true only while the settings are pushed into the form. The
                // finally block resets it even if applying throws.
                _workbenchUpdating = true;
                try
                {
                    // The scheme is merged onto the captured task state rather than replacing it,
                    // and the reusable form of the scheme is remembered as the applied one.
                    ApplyPrintScheme(PrintSchemeStore.ApplyToTask(before, scheme));
                    _appliedTaskScheme = PrintSchemeStore.ToReusableScheme(scheme);
                }
                finally { _workbenchUpdating = false; }
                RefreshWorkbench();
                SaveWorkbenchTaskQuietly();
                Log("已应用方案 " + scheme.Name + "；更新 " + changes.Count + " 项任务规则" + (resourceIssues.Count > 0 ? "，缺失资源处理前不能出图。" : "。"));
            }
            catch (Exception ex) { WorkbenchError("应用方案失败", ex); }
        }

        /// <summary>
        /// Maps a setting key to its display label. Unknown keys are shown as the key itself. The
        /// dictionary is rebuilt on every call.
        /// </summary>
        private static string WorkbenchSettingLabel(string key)
        {
            var labels = new Dictionary<string, string>
            {
                { "Printer", "输出设备" }, { "PlotStyle", "打印样式" }, { "SortIndex", "排列顺序" }, { "RightToLeft", "从右到左" }, { "BottomToTop", "从下到上" },
                { "ExcludeEmpty", "排除空图框" }, { "LayoutFallback", "整张布局兜底" }, { "DropInner", "排除内部重复框" }, { "DeepSearch", "检索嵌套图框" },
                { "BackupAlgorithm", "标准尺寸识别" }, { "GlobalMetadataSearch", "标题全局搜索" }, { "FrameLayers", "指定图层" }, { "FrameBlockNames", "指定图框块" }, { "MinConfidence", "最低识别置信度" },
                { "PaperSizingIndex", "尺寸方式" }, { "FixedPaper", "固定图幅" }, { "FixedScale", "固定比例" }, { "OversizeIndex", "超幅处理" },
                { "WhiteMarginMm", "白边（毫米）" }, { "ScaleWhiteMargin", "加白等比缩内容" }, { "ExpandLeft", "左侧扩展（%）" }, { "ExpandRight", "右侧扩展（%）" }, { "ExpandTop", "上侧扩展（%）" }, { "ExpandBottom", "下侧扩展（%）" }, { "ExpandPlotWindow", "扩展图框范围" },
                { "PlotLineweights", "对象线宽" }, { "PlotTransparency", "透明度打印" }, { "NoOuterFrame", "不打印独立外框" }, { "StandardPaperPadding", "标准纸补白" },
                { "PdfBookmarks", "图号图名书签" }, { "PdfSplitMode", "文件组织" }, { "PdfPageSizeMode", "PDF 页面尺寸" },
                { "ForceLayerStates", "临时调整图层" }, { "ForceOffLayers", "临时开启关闭图层" }, { "ForceFrozenLayers", "临时解冻图层" }, { "ForceNonPlotLayers", "临时允许图层打印" },
                { "ForceOrientation", "统一方向" }, { "ForceLandscape", "横向出图" }, { "SinglePdfNameTemplate", "单张文件命名" }, { "DrawingNumberPrefixOrder", "图号前缀顺序" }
            };
            string label;
            return labels.TryGetValue(key, out label) ? label : key;
        }

        /// <summary>
        /// Formats a setting value for the diff grid. Exactly "True" and "False" become on and off
        /// labels. Integers for the five index keys become option names when in range, and blank
        /// values become "未指定".
        /// </summary>
        private static string WorkbenchSettingValue(string key, string value)
        {
            if (value == "True") return "开启";
            if (value == "False") return "关闭";
            int numeric;
            if (int.TryParse(value, out numeric))
            {
                var labels = key == "PaperSizingIndex" ? new[] { "自动比例", "固定比例", "固定图幅" }
                    : key == "SortIndex" ? new[] { "先行后列", "先列后行" }
                    : key == "OversizeIndex" ? new[] { "缩小适配", "保留比例并裁切", "停止并提示" }
                    : key == "PdfSplitMode" ? new[] { "每 DWG 一份", "每张一份", "按短边合并", "按尺寸合并", "按比例合并", "整套合并一份" }
                    : key == "PdfPageSizeMode" ? new[] { "驱动选纸", "精确尺寸" } : null;
                // Example: PdfSplitMode "3" gives "按尺寸合并". SortIndex "5" or "-1" is out of range,
                // so the raw text is returned.
                if (labels != null && numeric >= 0 && numeric < labels.Length) return labels[numeric];
            }
            return string.IsNullOrWhiteSpace(value) ? "未指定" : value;
        }

        /// <summary>
        /// Adds or re-reads the active drawing, then opens visual review for it. refreshCurrent is
        /// true, so an existing entry for the same path is replaced instead of only being selected.
        /// </summary>
        private void OnWorkbenchAddCurrent(object sender, EventArgs e)
        {
            if (_batchRunning || !EnsureFeature("cad.print", "加入当前图纸")) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { MessageBox.Show(this, "请先打开需要加入任务的图纸。", "加入当前图纸"); return; }
            try
            {
                AddWorkbenchSourceCore(doc.Name, null, doc, true);
                // The lookup runs after the add, so it finds the new source; the previous entry
                // has already been removed.
                var source = _workbenchSources.FirstOrDefault(s => string.Equals(s.State.OriginalPath, doc.Name, StringComparison.OrdinalIgnoreCase));
                if (source != null) ShowWorkbenchVisualReview(doc, source, false);
            }
            catch (Exception ex) { WorkbenchError("加入当前图纸失败", ex); }
        }

        private void OnWorkbenchAddFiles(object sender, EventArgs e)
        {
            if (_batchRunning || !EnsureFeature("cad.batch", "添加 DWG 文件")) return;
            using (var dialog = new OpenFileDialog { Title = "加入出图任务", Filter = "AutoCAD 图纸 (*.dwg)|*.dwg", Multiselect = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Files picked here have no source root. Folder additions record the chosen folder
                // instead.
                AddWorkbenchPaths(dialog.FileNames, null);
            }
        }

        private void OnWorkbenchAddFolder(object sender, EventArgs e)
        {
            if (_batchRunning || !EnsureFeature("cad.batch", "添加图纸文件夹")) return;
            using (var dialog = new FolderBrowserDialog { Description = "加入文件夹中的 DWG（包含子文件夹）" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The search includes subfolders. An error while enumerating the folder stops the
                // whole addition and is reported once.
                try { AddWorkbenchPaths(Directory.GetFiles(dialog.SelectedPath, "*.dwg", SearchOption.AllDirectories), dialog.SelectedPath); }
                catch (Exception ex) { WorkbenchError("读取图纸文件夹失败", ex); }
            }
        }

        /// <summary>
        /// Queues paths as deferred sources without scanning them. Paths are sorted, made absolute
        /// and skipped when already present. A path that fails is listed, and up to 15 failures are
        /// shown together at the end.
        /// </summary>
        private void AddWorkbenchPaths(IEnumerable<string> paths, string sourceRoot)
        {
            var failures = new List<string>();
            foreach (var path in paths.OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase))
            {
                try
                {
                    var fullPath = Path.GetFullPath(path);
                    // The duplicate check also sees sources added earlier in this loop, so the
                    // same file listed twice is added once.
                    if (_workbenchSources.Any(source => string.Equals(source.State.OriginalPath, fullPath, StringComparison.OrdinalIgnoreCase))) continue;
                    _workbenchSources.Add(new WorkbenchSource
                    {
                        State = new PrintTaskSource
                        {
                            OriginalPath = fullPath,
                            DisplayName = Path.GetFileName(fullPath),
                            SourceRoot = sourceRoot ?? "",
                            DeferredScan = true,
                            Status = "待处理"
                        }
                    });
                }
                catch (Exception ex) { failures.Add(Path.GetFileName(path) + "：" + ex.Message); Log("加入失败：" + path + " / " + ex.Message); }
            }
            RefreshWorkbench();
            SaveWorkbenchTaskQuietly();
            // Switches to the second tab after the sources are queued.
            _tabs.SelectedIndex = 1;
            if (failures.Count > 0) MessageBox.Show(this, string.Join("\n", failures.Take(15)), "部分路径未加入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Non-refreshing form: an already listed path is only selected.
        /// </summary>
        private void AddWorkbenchSource(string path, string sourceRoot, Document openDocument) => AddWorkbenchSourceCore(path, sourceRoot, openDocument, false);

        /// <summary>
        /// Creates a source from an open document or from a file snapshot, scans it, and replaces
        /// any earlier entry for the same path. Scanning happens before the old entry and its
        /// sheets are removed, so a scan that throws leaves the task unchanged. The exception goes
        /// to the caller.
        /// </summary>
        private void AddWorkbenchSourceCore(string path, string sourceRoot, Document openDocument, bool refreshCurrent)
        {
            var previousSource = _workbenchSources.FirstOrDefault(s => string.Equals(s.State.OriginalPath, path, StringComparison.OrdinalIgnoreCase));
            if (previousSource != null && !refreshCurrent)
            {
                _workbenchListSource = previousSource; _onlyProblems = false; RefreshWorkbench();
                Log("已在任务中：" + Path.GetFileName(path) + "。需要读取修改后的内容时请选择“更新图纸”。");
                return;
            }
            var state = new PrintTaskSource { OriginalPath = path ?? "", DisplayName = Path.GetFileName(path), SourceRoot = sourceRoot ?? "", IsOpenDocument = openDocument != null };
            if (string.IsNullOrWhiteSpace(state.DisplayName)) state.DisplayName = "未命名图纸.dwg";
            // Identity comes from the open document, or from the file if it exists. Otherwise the
            // source is marked unsaved.
            if (openDocument != null) state.CaptureOpenDocumentIdentity(path); else if (File.Exists(path)) state.CaptureOriginalIdentity(path); else state.OriginalWasUnsaved = true;
            if (openDocument != null && ReferenceEquals(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, openDocument))
            {
                // For the active document, a non-zero DBMOD also marks it unsaved. |= keeps an
                // earlier true, and an error reading DBMOD is ignored.
                try { state.OriginalWasUnsaved |= Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DBMOD")) != 0; }
                catch { }
            }
            var source = new WorkbenchSource { State = state };
            List<WorkbenchSheet> scanned;
            // A live document is read in place and tied to this session's task id. It is not
            // snapshotted.
            if (openDocument != null)
            {
                state.ReadCurrentDocument = true;
                state.SessionOnly = true;
                state.SessionId = _taskId;
                source.LiveDocument = openDocument;
            }
            else
            {
                // Each file source gets its own folder keyed by SourceGuid. Snapshot warnings and
                // frozen dependencies are recorded on the state.
                var sourceDirectory = Path.Combine(TaskDirectory, "s", state.SourceGuid);
                Directory.CreateDirectory(sourceDirectory);
                var snapshot = Path.Combine(sourceDirectory, "drawing.dwg");
                var warnings = TaskDrawingSnapshot.CreateFromFile(path, snapshot);
                state.CaptureSnapshotIdentity(snapshot);
                state.FrozenDependencies = TaskDrawingSnapshot.ReadFrozenDependencies(snapshot);
                state.Warnings.AddRange(warnings ?? new List<string>());
            }
            scanned = ScanWorkbenchSource(source);
            if (previousSource != null)
            {
                _workbenchSources.Remove(previousSource);
                _workbenchSheets.RemoveAll(sheet => ReferenceEquals(sheet.Source, previousSource));
            }
            _workbenchSources.Add(source);
            _workbenchSheets.AddRange(scanned);
            _workbenchListSource = source;
            // A count of one means this is the only source, including when it just replaced the
            // single earlier one. The task is then named after the drawing.
            if (_workbenchSources.Count == 1)
            {
                _taskName = Path.GetFileNameWithoutExtension(state.DisplayName);
                // An unsaved drawing without a rooted path has no folder of its own, so output
                // moves to "春晖出图" under the user's documents.
                if (state.OriginalWasUnsaved && !Path.IsPathRooted(path ?? ""))
                {
                    _chkCurrentSameDwgFolder.Checked = false;
                    _txtCurrentOutputFolder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "春晖出图");
                }
            }
            _onlyProblems = false;
            RefreshWorkbench();
            SaveWorkbenchTaskQuietly();
            _tabs.SelectedIndex = 0;
            Log("已加入 " + state.DisplayName + "，识别 " + scanned.Count + " 张。源图继续编辑后，可用“更新图纸”接收新内容。");
            if (scanned.Count == 0) MessageBox.Show(this, state.DisplayName + " 没有识别到图框。可用“连续补框”手动加入，或调整识别范围后更新图纸。", "需要检查图纸", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// A live document is scanned under a document lock. A snapshot is read into a separate
        /// database with no document, and CloseInput(true) finishes loading it. That database is
        /// disposed once the scan returns.
        /// </summary>
        private List<WorkbenchSheet> ScanWorkbenchSource(WorkbenchSource source)
        {
            if (source.State.ReadCurrentDocument)
            {
                var document = RequireLiveWorkbenchDocument(source);
                using (document.LockDocument())
                    return ScanWorkbenchDatabase(source, document.Database);
            }
            using (var database = new Database(false, true))
            {
                database.ReadDwgFile(source.State.SnapshotPath, FileShare.Read, true, "");
                database.CloseInput(true);
                return ScanWorkbenchDatabase(source, database);
            }
        }

        /// <summary>
        /// Detection runs with db as the working database, and the previous one is restored in
        /// finally, even when validation or detection throws.
        /// </summary>
        private List<WorkbenchSheet> ScanWorkbenchDatabase(WorkbenchSource source, Database db)
        {
            var previous = HostApplicationServices.WorkingDatabase;
            try
            {
                HostApplicationServices.WorkingDatabase = db;
                var options = BuildOptions();
                options.CurrentSpaceIsLayout = !db.TileMode;
                options.CurrentLayoutName = CurrentDatabaseLayoutName(db);
                // Selected areas belong only to the drawing they were picked in, so any other path
                // is rejected. Layout ids are looked up again in db by space name, and the first
                // area's layout becomes the selected layout.
                if (options.DetectScope == FrameDetectScope.SelectedArea)
                {
                    if (_selectedAreas.Count == 0) throw new InvalidOperationException("请先为当前原图框选识别区域。");
                    if (!string.Equals(_selectedAreaSourcePath, source.State.OriginalPath, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("框选范围只属于原图；请改用模型、布局或模型与布局识别其他 DWG。");
                    options.SelectedAreas = _selectedAreas.Select(a => new SelectedPrintArea { Bounds = a.Bounds, SpaceName = a.SpaceName, LayoutId = DatabaseLayoutId(db, a.SpaceName) }).ToList();
                    options.SelectedAreaLayoutId = options.SelectedAreas[0].LayoutId;
                }
                var candidates = DetectWithVisibleProgress(db, options, source.State.DisplayName, null);
                // Detection and font warnings are appended only when not already present. A failed
                // font check adds a warning instead of stopping the scan.
                source.State.Warnings.AddRange(_lastDetectionWarnings.Where(w => !source.State.Warnings.Contains(w)));
                try
                {
                    var fontReport = FontSubstitutionService.Diagnose(db);
                    source.State.Warnings.AddRange(BuildBatchReviewWarnings(fontReport).Where(w => !source.State.Warnings.Contains(w)));
                }
                catch (Exception ex) { source.State.Warnings.Add("字体检查未完成：" + ex.Message); }
                var sheets = new List<WorkbenchSheet>();
                foreach (var candidate in candidates)
                {
                    // A missing handle is filled from SourceId, because the ObjectIds, which
                    // belong to this database, are cleared below after UpdateStoredFrame has read
                    // the candidate.
                    if (string.IsNullOrWhiteSpace(candidate.Handle) && !candidate.SourceId.IsNull) candidate.Handle = candidate.SourceId.Handle.ToString();
                    var state = new PrintTaskSheet { SourceGuid = source.State.SourceGuid, Status = "待输出" };
                    var issues = new List<string>();
                    // Review issues: confidence under 80, so 79 is flagged and 80 is not. Also
                    // non-positive paper size, a missing number or name, and an empty frame. Every
                    // source warning is then added, and duplicates are removed before joining.
                    if (candidate.Confidence < 80) issues.Add("图框识别需要核对");
                    if (candidate.PaperLongMm <= 0 || candidate.PaperShortMm <= 0) issues.Add("请确认非标准图幅与比例");
                    if (string.IsNullOrWhiteSpace(candidate.DrawingNo) || string.IsNullOrWhiteSpace(candidate.DrawingName)) issues.Add("图号或图名未完整识别");
                    if (candidate.IsEmpty) issues.Add("图框内未发现有效内容");
                    issues.AddRange(source.State.Warnings);
                    state.ReviewIssue = string.Join("\n", issues.Distinct());
                    UpdateStoredFrame(state, candidate);
                    candidate.SourceId = ObjectId.Null;
                    candidate.LayoutId = ObjectId.Null;
                    sheets.Add(new WorkbenchSheet { Source = source, Frame = candidate, State = state });
                }
                // A source with no frames gets "未识别到图框". Otherwise its status becomes "已加入".
                source.State.Status = sheets.Count == 0 ? "未识别到图框" : "已加入";
                return sheets;
            }
            finally { HostApplicationServices.WorkingDatabase = previous; }
        }
    }
}
