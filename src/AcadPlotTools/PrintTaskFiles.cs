/*
 * Stores print task documents as indented JSON, one GUID-named folder per task, and checks before
 * a task is reopened whether its recorded sources, snapshots, related files and outputs still
 * match. Normalize is the shared structural gate: writing, reading, issue collection and status
 * reset all call it first, and it throws InvalidDataException on a malformed task. Writing
 * replaces the Settings node with a scheme whose ReusableOnly is set to false and turns paths
 * inside the task folder into relative ones. Reading reverses the path conversion only after the
 * schema version and required nodes pass, then deserializes and normalizes again.
 */
using App.BatchPrint;
using CadBatchPrint;
using CadBatchPrint.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace AcadPlotTools
{
    /// <summary>
    /// 打印任务文档的保存、加载和重开前依赖检查。
    /// 这个类只处理任务文档本身，不负责执行打印或生成 PDF。
    /// </summary>
    public static class PrintTaskFiles
    {
        public static string GetDefaultStorageRoot()
        {
            // The root is the local application data folder plus the product and tasks subfolders;
            // every task folder sits directly under it.
            return Path.Combine(EnvironmentPaths.GetSpecialFolderPath(Environment.SpecialFolder.LocalApplicationData), UserDataConstants.ProductFolderName, UserDataConstants.TasksFolderName);
        }

        // 每个任务独立存放在 {TaskId}/task.json 中。
        public static string GetTaskFolder(string taskId)
        {
            // Parsing and reformatting with "D" rejects any non-GUID and gives one lowercase,
            // hyphenated folder name for every accepted spelling, so a braced or uppercase id maps
            // to the same folder and no path characters from taskId reach Path.Combine.
            if (!Guid.TryParse(taskId, out Guid guid))
                throw new ArgumentException(CadBatchPrintLocalization.Text("任务编号不是有效的 GUID。"), nameof(taskId));
            return Path.Combine(GetDefaultStorageRoot(), guid.ToString("D"));
        }

        public static string GetTaskFilePath(string taskId)
        {
            return Path.Combine(GetTaskFolder(taskId), "task.json");
        }

        public static void SaveTask(PrintTaskDocument task)
        {
            if (task == null)
                throw new ArgumentNullException(nameof(task));

            // The file location comes from TaskId alone, so a non-GUID id throws ArgumentException
            // before anything is normalized or written.
            WriteTaskFile(GetTaskFilePath(task.TaskId), task);
        }

        public static void WriteTaskFile(string path, PrintTaskDocument task)
        {
            // Normalize runs before UpdatedUtc is stamped, so a malformed task throws and nothing
            // is written.
            Normalize(task);
            task.UpdatedUtc = DateTime.UtcNow;

            JObject jo = JObject.FromObject(task);
            PrintScheme normalizedScheme = PrintSchemeStore.CloneScheme(task.Settings);
            normalizedScheme.ReusableOnly = false;
            // This overwrites the "Settings" node written above.
            jo["Settings"] = JObject.FromObject(normalizedScheme);
            if (task.SchemeSnapshot != null)
                jo["SchemeSnapshot"] = JObject.FromObject(PrintSchemeStore.PrepareForStorage(task.SchemeSnapshot));
            // Path conversion works on the JSON tree rather than the task object, so the in-memory
            // task keeps its absolute paths while the file gets relative ones for anything inside
            // the task folder.
            ConvertLocalTaskPaths(jo, path, toRelative: true);
            AtomicFileWriter.WriteAllText(path, jo.ToString(Formatting.Indented));
        }

        /// <summary>读取任务并校验结构。</summary>
        public static PrintTaskDocument ReadTaskFile(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException(CadBatchPrintLocalization.Text("任务文档不存在。"), path);
            JObject document = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
            // A missing or null SchemaVersion reads as 0 and is rejected like any version other
            // than 1.
            int schemaVersion = document["SchemaVersion"]?.Value<int?>() ?? 0;
            if (schemaVersion != 1)
                throw new InvalidDataException(CadBatchPrintLocalization.Text("无法识别的任务文档版本或格式。"));
            if (document["TaskId"] == null || document["Settings"] == null || document["Sources"] == null || document["Sheets"] == null)
                throw new InvalidDataException(CadBatchPrintLocalization.Text("任务缺少文档编号、方案或图框记录。"));
            JObject settingsNode = document["Settings"] as JObject;
            // Every public instance field of PrintScheme except ReusableOnly must be present and
            // non-null in the Settings node, so an absent field fails here instead of being left
            // at its default by ToObject.
            foreach (System.Reflection.FieldInfo field in typeof(PrintScheme).GetFields(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                if (field.Name != nameof(PrintScheme.ReusableOnly) && settingsNode?[field.Name] == null)
                    throw new InvalidDataException(CadBatchPrintLocalization.Text("任务方案缺少必要字段：") + field.Name);
            }
            // Paths are turned back to absolute and validated before ToObject, so a stored
            // relative path with a ".." segment or one that leaves the folder throws instead of
            // loading.
            ConvertLocalTaskPaths(document, path, toRelative: false);
            PrintTaskDocument task = document.ToObject<PrintTaskDocument>();
            Normalize(task);
            return task;
        }

        /// <summary>
        /// Paths resolve against the folder that holds the task file. Converted are the top-level
        /// OutputFiles, each source's OriginalPath, OutputPath and OutputFiles, and each sheet's
        /// OutputPath; array entries that are not objects are skipped.
        /// </summary>
        private static void ConvertLocalTaskPaths(JObject document, string taskFilePath, bool toRelative)
        {
            string taskDirectory = Path.GetDirectoryName(Path.GetFullPath(taskFilePath));
            ConvertPathArray(document["OutputFiles"] as JArray, taskDirectory, toRelative);

            foreach (JObject source in (document["Sources"] as JArray ?? new JArray()).OfType<JObject>())
            {
                ConvertPathProperty(source, nameof(PrintTaskSource.OriginalPath), taskDirectory, toRelative);
                ConvertPathProperty(source, nameof(PrintTaskSheet.OutputPath), taskDirectory, toRelative);
                ConvertPathArray(source["OutputFiles"] as JArray, taskDirectory, toRelative);
            }
            foreach (JObject sheet in (document["Sheets"] as JArray ?? new JArray()).OfType<JObject>())
                ConvertPathProperty(sheet, nameof(PrintTaskSheet.OutputPath), taskDirectory, toRelative);
        }

        private static void ConvertPathProperty(JObject owner, string name, string taskDirectory, bool toRelative)
        {
            // Absent keys and JSON nulls are left as they are, so conversion never adds a
            // property.
            if (owner[name] != null && owner[name].Type != JTokenType.Null)
                owner[name] = ConvertLocalTaskPath((string)owner[name], taskDirectory, toRelative);
        }

        private static void ConvertPathArray(JArray paths, string taskDirectory, bool toRelative)
        {
            if (paths == null)
                return;
            for (int i = 0; i < paths.Count; i++)
            {
                if (paths[i].Type != JTokenType.Null)
                    paths[i] = ConvertLocalTaskPath((string)paths[i], taskDirectory, toRelative);
            }
        }

        /// <summary>
        /// Blank paths and embedded-source paths pass through unchanged. Relative paths must have
        /// no ".." segment and, once combined with the task folder, must stay under it; rooted
        /// paths must pass the root check below but may point anywhere.
        /// </summary>
        private static string ConvertLocalTaskPath(string path, string taskDirectory, bool toRelative)
        {
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith(FileDataSource.EmbeddedPathPrefix, StringComparison.OrdinalIgnoreCase))
                return path;

            // The trailing separator makes the prefix test exact: with folder C:\T\a,
            // C:\T\ab\x.pdf does not match C:\T\a\, while C:\T\a\out\x.pdf does and becomes
            // out\x.pdf when toRelative is set.
            string basePath = taskDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            bool rooted = Path.IsPathRooted(path);
            if (!rooted && path.Split('/', '\\').Any(name => name == ".."))
                throw new InvalidDataException(CadBatchPrintLocalization.Text("任务中的相对路径不能包含上级或当前目录引用。"));
            string root = Path.GetPathRoot(path) ?? string.Empty;
            // A rooted path needs a root of at least two characters that ends in a separator or is
            // a network share, or the root "/" where "/" is the separator. This rejects "\dir" (no
            // drive) and "C:dir" (drive-relative); "C:\", "\\server\share" and "/" are accepted.
            bool shareRoot = root.StartsWith("\\\\", StringComparison.Ordinal) || root.StartsWith("//", StringComparison.Ordinal);
            if (rooted && !(root == "/" && Path.DirectorySeparatorChar == '/') && (root.TrimEnd('\\', '/').Length < 2
                || (!shareRoot && !root.EndsWith("\\", StringComparison.Ordinal) && !root.EndsWith("/", StringComparison.Ordinal))))
                throw new InvalidDataException(CadBatchPrintLocalization.Text("任务中的绝对路径不安全。"));
            // Relative paths resolve against the task folder, not the process working directory;
            // rooted paths are only normalized.
            string fullPath = Path.GetFullPath(rooted ? path : Path.Combine(taskDirectory, path));
            if (!rooted && !fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(CadBatchPrintLocalization.Text("任务中的相对路径越过了允许的范围。"));

            // When reading (toRelative false) every non-embedded path comes back absolute; when
            // writing, rooted paths outside the folder stay absolute and only those inside become
            // relative.
            if (toRelative && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                return fullPath.Substring(basePath.Length);
            return fullPath;
        }

        /// <summary>检查任务的来源、快照、相关文件和输出是否仍与记录一致。</summary>
        public static List<ValidationIssue> CollectTaskIssues(PrintTaskDocument task, string liveDocumentSessionId = null)
        {
            // Each source goes through the first branch that applies: deferred scan, live current
            // document, or the snapshot checks. The first two end with continue, so only
            // snapshot-based sources reach the dependency, original-file and output checks.
            Normalize(task);
            List<ValidationIssue> issues = new List<ValidationIssue>();
            foreach (PrintTaskSource source in task.Sources)
            {
                // A deferred-scan source is flagged only when sheets already reference its
                // SourceGuid; either way the later checks are skipped.
                if (source.DeferredScan)
                {
                    if (task.Sheets.Any(sheet => sheet.SourceGuid == source.SourceGuid))
                        AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("扫描生成了图框，但保存记录中缺少扫描结果。"),
                            CadBatchPrintLocalization.Text("继续当前文档会读取新扫描；其他文档或重开任务会使用保存记录。"));
                    continue;
                }
                if (source.ReadCurrentDocument)
                {
                    // A null or blank live session id always counts as a mismatch, so checking
                    // without a live document flags every current-document source.
                    if (string.IsNullOrWhiteSpace(liveDocumentSessionId) || liveDocumentSessionId != source.SessionId)
                    {
                        AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("当前 CAD 文档与保存记录不一致。"),
                            CadBatchPrintLocalization.Text("重新扫描或关闭改变范围的当前文档临时图框编辑。"));
                    }
                    continue;
                }
                bool snapshotRecorded = !string.IsNullOrWhiteSpace(source.SnapshotPath);
                if (!snapshotRecorded)
                {
                    // Without a snapshot, only session-only or never-saved sources are flagged.
                    // The hint and IsProblem come from one test: a session-only, open source whose
                    // SessionId equals the live id gets the save-once hint with IsProblem false;
                    // every other case is a problem.
                    if (source.SessionOnly || source.OriginalWasUnsaved)
                    {
                        AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("任务没有可重开的文档副本。"), source.SessionOnly && source.IsOpenDocument
                        && !string.IsNullOrWhiteSpace(liveDocumentSessionId)
                        && string.Equals(liveDocumentSessionId, source.SessionId, StringComparison.Ordinal)
                            ? CadBatchPrintLocalization.Text("继续当前文档会话后，保存一次会创建可重开快照。")
                            : CadBatchPrintLocalization.Text("把原文档另存为图纸文件后重新扫描。"),
                            !source.SessionOnly || !source.IsOpenDocument || string.IsNullOrWhiteSpace(liveDocumentSessionId)
                            || !string.Equals(liveDocumentSessionId, source.SessionId, StringComparison.Ordinal));
                    }
                }
                else if (!File.Exists(source.SnapshotPath))
                {
                    // A recorded snapshot that is missing or has no hash is flagged without being
                    // read.
                    AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("找不到打开任务时保存的文档副本。"),
                        CadBatchPrintLocalization.Text("重新扫描原图框；原文档保持不变。"));
                }
                else if (string.IsNullOrWhiteSpace(source.SnapshotSha256))
                {
                    AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("任务中的文档副本完整性记录缺失。"), CadBatchPrintLocalization.Text("重新扫描；系统只使用可重新安全打开且没有记录差异的新快照。"));
                }
                else
                {
                    try
                    {
                        var snapshot = PrintSourceIdentity.Capture(source.SnapshotPath);
                        // The snapshot must match both its recorded length and SHA-256, compared
                        // case-insensitively; a read failure becomes its own issue and the loop
                        // goes on to the next checks.
                        if (snapshot.Length != source.SnapshotLength
                            || !string.Equals(
                                snapshot.Sha256,
                                source.SnapshotSha256,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("任务中的文档副本记录已不一致。"), CadBatchPrintLocalization.Text("重新扫描；系统只使用可重新安全打开且没有记录差异的新快照。"));
                        }
                    }
                    catch (Exception ex)
                    {
                        AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("无法检查任务中的文档副本。"), CadBatchPrintLocalization.Text("读取文档副本失败：") + ex.Message);
                    }
                }

                // Dependency checks run for every source that reaches this point, with or without
                // a snapshot.
                AddUpdatedDependencyIssue(issues, source);

                if (!string.IsNullOrWhiteSpace(source.OriginalPath))
                {
                    try
                    {
                        // A missing or changed original is a problem only when no snapshot was
                        // recorded; with a snapshot the task can still reopen from the copy, so
                        // the issue is informational.
                        if (!File.Exists(source.OriginalPath))
                        {
                            AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("找不到原图纸文件。"),
                                snapshotRecorded
                                    ? CadBatchPrintLocalization.Text("任务仍可使用保存的文档副本重开。")
                                    : CadBatchPrintLocalization.Text("恢复原图纸位置后重新扫描。"),
                                !snapshotRecorded);
                        }
                        else
                        {
                            // With a recorded hash the original is fully hashed and compared by
                            // hash alone; without one only metadata is captured, and a different
                            // length or last-write time counts as a change. Example: same length,
                            // newer LastWriteUtc, no OriginalSha256 → changed.
                            PrintSourceIdentity original = string.IsNullOrWhiteSpace(source.OriginalSha256)
                                ? PrintSourceIdentity.CaptureMetadata(source.OriginalPath)
                                : PrintSourceIdentity.Capture(source.OriginalPath);
                            bool changed = !string.IsNullOrWhiteSpace(source.OriginalSha256)
                                ? !string.Equals(original.Sha256, source.OriginalSha256, StringComparison.OrdinalIgnoreCase)
                                : original.Length != source.OriginalLength || original.LastWriteUtc != source.OriginalLastWriteUtc;
                            if (changed)
                                AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("保存任务后原图纸已更新。"),
                                    snapshotRecorded
                                        ? CadBatchPrintLocalization.Text("任务仍可使用保存的文档副本；需要最新内容时重新扫描。")
                                        : CadBatchPrintLocalization.Text("重新扫描以使用更新后的原图纸。"),
                                    !snapshotRecorded);
                        }
                    }
                    catch (Exception ex)
                    {
                        AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("无法检查原图纸。"), CadBatchPrintLocalization.Text("读取原图纸失败：") + ex.Message, !snapshotRecorded);
                    }
                }
                else if (!snapshotRecorded && !source.SessionOnly && !source.OriginalWasUnsaved)
                {
                    // This case has no original path and no snapshot on a source that is neither
                    // session-only nor unsaved, so neither reopening nor change detection is
                    // possible.
                    AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("原图纸在扫描时没有稳定的文件来源。"), CadBatchPrintLocalization.Text("另存为可重新打开的图文档，可恢复原文件更新检查。"));
                }

                // Source statuses match by prefix, so any status beginning with the Success value
                // counts here, unlike the exact match used for sheets.
                if ((source.Status ?? string.Empty).StartsWith(PrintTaskStatus.Success, StringComparison.Ordinal))
                {
                    System.Collections.Generic.IEnumerable<string> candidates = source.OutputFiles ?? new List<string>();
                    // OutputFiles is preferred; OutputPath is used only when that list is empty.
                    if (!candidates.Any() && !string.IsNullOrWhiteSpace(source.OutputPath)) candidates = new List<string>() { source.OutputPath };
                    // One entry that is neither embedded nor an existing file or directory is
                    // enough for a single informational issue.
                    if (candidates.Any(p => !IsOriginalSourcePath(p)))
                        AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("任务记录显示生成过 PDF，但目标文件已不存在。"),
                            CadBatchPrintLocalization.Text("重新执行生成，或把此任务标记为未生成。"), false);
                }
            }

            // Only selected sheets are checked. Whole-layout sheets skip the bounds test, and
            // outputs are checked only for exact Success status with a non-embedded path.
            foreach (PrintTaskSheet sheet in task.Sheets.Where(sheet => sheet.Selected))
            {
                if (!sheet.PlotWholeLayout && (sheet.Bounds == null || !sheet.Bounds.IsValid()))
                {
                    // Sheet issues carry the source GUID in Code, the sheet id in Category and the
                    // issue code in Location, while source issues put message text in Location.
                    issues.Add(new ValidationIssue
                    {
                        Code = sheet.SourceGuid,
                        Category = sheet.SheetId,
                        Location = PrintTaskIssueCodes.InvalidSheetBounds,
                        Message = CadBatchPrint.CadBatchPrintLocalization.Text("图框范围为空或不合法。"),
                        IsProblem = true,
                    });
                }
                if (string.Equals(sheet.Status, PrintTaskStatus.Success, StringComparison.Ordinal)
                    && !string.IsNullOrWhiteSpace(sheet.OutputPath)
                    && !sheet.OutputPath.StartsWith(FileDataSource.EmbeddedPathPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // A missing or altered PDF is informational (IsProblem false). The hash is
                    // compared only when OutputSha256 was recorded, and length is not compared.
                    if (!File.Exists(sheet.OutputPath))
                    {
                        issues.Add(new ValidationIssue
                        {
                            Code = sheet.SourceGuid,
                            Category = sheet.SheetId,
                            Location = PrintTaskIssueCodes.ExpectedOutputMissing,
                            Message = CadBatchPrintLocalization.Text("任务记录显示生成过 PDF，但目标文件已不存在。"),
                            IsProblem = false,
                        });
                    }
                    else if (!string.IsNullOrWhiteSpace(sheet.OutputSha256))
                    {
                        try
                        {
                            var file = PrintSourceIdentity.Capture(sheet.OutputPath);
                            if (!string.Equals(file.Sha256, sheet.OutputSha256, StringComparison.OrdinalIgnoreCase))
                                issues.Add(new ValidationIssue { Code = sheet.SourceGuid, Category = sheet.SheetId, Location = PrintTaskIssueCodes.OutputCertificateChanged, Message = CadBatchPrintLocalization.Text("PDF 与保存任务中的完整性记录不一致。"), IsProblem = false });
                        }
                        catch (Exception ex)
                        {
                            issues.Add(new ValidationIssue { Code = sheet.SourceGuid, Category = sheet.SheetId, Location = PrintTaskIssueCodes.OutputCertificateUnreadable, Message = CadBatchPrintLocalization.Text("无法读取 PDF 完整性记录：") + ex.Message, IsProblem = false });
                        }
                    }
                }
            }
            return issues;
        }

        /// <summary>
        /// 把执行中断的来源和图框改为需要核对或失败的保守状态。
        /// </summary>
        public static void ResetStatuses(PrintTaskDocument task)
        {
            // Active statuses are downgraded so a reopened task never shows work still in
            // progress. For sources, a task whose output kind is not Printer and whose status is
            // not PrintFallback gets LookupString1107(); every other active source goes to
            // PendingReview.
            Normalize(task);
            foreach (PrintTaskSource source in task.Sources)
            {
                if (IsActivePrintStatus(source.Status))
                    source.Status = task.OutputKind != PrintTaskOutputKind.Printer && source.Status != PrintTaskStatus.PrintFallback ? Resources.LazyStrings.LookupString1107() : PrintTaskStatus.PendingReview;
            }
            foreach (PrintTaskSheet sheet in task.Sheets)
            {
                // Sheets already in PendingReview also get PrinterSubmissionPendingReview set, the
                // same flag the printer case below sets.
                if (sheet.Status == PrintTaskStatus.PendingReview) sheet.PrinterSubmissionPendingReview = true;
                if (IsActivePrintStatus(sheet.Status))
                {
                    // A sheet counts as sent to a printer when it was in PrintFallback or the task
                    // targets a printer. Such sheets go to PendingReview with a check-the-queue
                    // message; the rest get LookupString1107() and an interrupted-run message.
                    bool printer = sheet.Status == PrintTaskStatus.PrintFallback || task.OutputKind == PrintTaskOutputKind.Printer;
                    if (printer) sheet.PrinterSubmissionPendingReview = true;
                    sheet.Status = printer ? PrintTaskStatus.PendingReview : Resources.LazyStrings.LookupString1107();
                    sheet.LastError = printer ? CadBatchPrint.CadBatchPrintLocalization.Text("打印可能已发送；请先核对打印机队列。") : CadBatchPrint.CadBatchPrintLocalization.Text("上次执行被中断。请检查打印机队列和输出文件。");
                }
            }
        }

        private static bool IsActivePrintStatus(string status)
        {
            // Printing is matched as a prefix and the other four statuses exactly; null is treated
            // as empty and is never active.
            return (status ?? string.Empty).StartsWith(PrintTaskStatus.Printing, StringComparison.Ordinal)
            || status == PrintTaskStatus.Waiting || status == PrintTaskStatus.Submitted
            || status == PrintTaskStatus.Queued || status == PrintTaskStatus.PrintFallback;
        }

        private static void Normalize(PrintTaskDocument task)
        {
            // A schema version other than 1, a non-GUID TaskId or any null top-level collection
            // throws before the per-item checks.
            if (task == null || task.SchemaVersion != 1 || !Guid.TryParse(task.TaskId, out _)
                || task.Settings == null || task.Sources == null || task.Sheets == null
                || task.SelectedAreas == null || task.OutputFiles == null || task.Warnings == null
                || task.DetectionSettings == null)
                throw new InvalidDataException(CadBatchPrintLocalization.Text("任务不完整或结构不正确。"));
            // Source GUIDs are compared ordinally, so ids differing only in case are distinct;
            // sheets and selected areas must reference one of them.
            var sources = new HashSet<string>(StringComparer.Ordinal);
            if (!Enum.IsDefined(typeof(PrintTaskOutputKind), task.OutputKind)
                || !Enum.IsDefined(typeof(TaskReviewMode), task.ReviewMode))
                throw new InvalidDataException(CadBatchPrintLocalization.Text("任务的输出或审核模式无效。"));
            ValidateScheme(task.Settings);
            foreach (PrintTaskSource source in task.Sources)
            {
                // A duplicate SourceGuid fails because HashSet.Add returns false. Negative
                // recorded lengths are rejected; zero is allowed.
                if (source == null || string.IsNullOrWhiteSpace(source.SourceGuid) || !sources.Add(source.SourceGuid)
                    || source.Warnings == null || source.OutputFiles == null
                    || source.FrozenDependencies == null
                    || source.OriginalLength < 0 || source.SnapshotLength < 0)
                    throw new InvalidDataException(CadBatchPrintLocalization.Text("任务中的图纸记录结构不正确。"));
            }
            var identifiers = new HashSet<string>(StringComparer.Ordinal);
            foreach (PrintTaskSheet sheet in task.Sheets)
            {
                // SheetId must be unique under ordinal comparison, and SourceGuid must name a
                // source, which works because every source was collected in the loop above.
                if (sheet == null || string.IsNullOrWhiteSpace(sheet.SheetId) || !identifiers.Add(sheet.SheetId) || !sources.Contains(sheet.SourceGuid))
                    throw new InvalidDataException(CadBatchPrintLocalization.Text("任务中的图框编号重复或引用了未知图纸。"));
                // Bounds must be valid even for whole-layout sheets. The enum-like integers must
                // each be a member of its enum: Source an EntityKind, SourceKind a DrawingInfo,
                // Grade a LabelKind.
                if (sheet.Bounds == null || !sheet.Bounds.IsValid()
                    || !Enum.IsDefined(typeof(global::Analysis.EntityKind), sheet.Source)
                    || !Enum.IsDefined(typeof(global::Analysis.DrawingInfo), sheet.SourceKind)
                    || !Enum.IsDefined(typeof(global::Analysis.LabelKind), sheet.Grade) || sheet.Order < 0
                    || !IsFinite(sheet.WidthMm) || !IsFinite(sheet.HeightMm)
                    || !IsFinite(sheet.PaperLongMm) || !IsFinite(sheet.PaperShortMm)
                    || !IsFinite(sheet.Confidence) || double.IsNaN(sheet.Rotation) || double.IsInfinity(sheet.Rotation))
                    throw new InvalidDataException(CadBatchPrintLocalization.Text("任务中的图框记录结构不正确。"));
                // BoundaryXY may be null, but when present it needs exactly eight values with no
                // NaN or infinity.
                if (sheet.BoundaryXY != null && (sheet.BoundaryXY.Length != 8 || sheet.BoundaryXY.Any(value => double.IsNaN(value) || double.IsInfinity(value))))
                    throw new InvalidDataException(CadBatchPrintLocalization.Text("任务中的图框边界点无效。"));
                SheetSizingOverride sizing = sheet.OutputOverride;
                // An override may be null. In any mode all three numbers must lie within 0..1e6;
                // FixedScale also needs a denominator of at least 0.01, and FixedPaper needs both
                // sides of at least 1 mm. Example: FixedPaper 420×0 fails, while FixedScale with
                // paper 0×0 passes.
                if (sizing != null && (!Enum.IsDefined(typeof(SheetSizingOverrideMode), sizing.Mode)
                || !IsFinite(sizing.ScaleDenominator) || !IsFinite(sizing.PaperLongMm) || !IsFinite(sizing.PaperShortMm)
                || sizing.ScaleDenominator > 1e6
                || sizing.PaperLongMm > 1e6
                || sizing.PaperShortMm > 1e6
                || (sizing.Mode == SheetSizingOverrideMode.FixedScale && sizing.ScaleDenominator < 0.01d)
                || (sizing.Mode == SheetSizingOverrideMode.FixedPaper && (sizing.PaperLongMm < 1d || sizing.PaperShortMm < 1d))))
                    throw new InvalidDataException(CadBatchPrintLocalization.Text("输出尺寸控制无效；指定比例或纸张必须为 1 到 1,000,000 之间的有限正数。"));
            }
            if (task.SelectedAreas != null && task.SelectedAreas.Any(area => area == null || !sources.Contains(area.SourceGuid)))
                throw new InvalidDataException(CadBatchPrintLocalization.Text("任务选择范围无效。"));
            // Every selected area needs valid bounds, and all must belong to one source; an empty
            // list passes both tests.
            if (task.SelectedAreas != null && (task.SelectedAreas.Any(area => area.Bounds == null || !area.Bounds.IsValid())
                || task.SelectedAreas.Select(area => area.SourceGuid).Distinct(StringComparer.Ordinal).Count() > 1))
                throw new InvalidDataException(CadBatchPrintLocalization.Text("任务选择范围必须属于同一张图纸。"));
        }

        /// <summary>
        /// Besides NaN and infinities this rejects negatives and values above 1e20. Rotation is
        /// checked without it, so only rotation may be negative.
        /// </summary>
        private static bool IsFinite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0d && value <= 1e20d;
        }

        private static void ValidateScheme(PrintScheme scheme)
        {
            // Each index must stay within its range (ScopeIndex 0–4, SortIndex 0–1,
            // PaperSizingIndex and OversizeIndex 0–2, PdfSplitMode 0–5, PdfPageSizeMode 0–1).
            // MinConfidence, WhiteMarginMm and the four expansions must each lie within 0..100
            // inclusive.
            bool invalid = scheme.ScopeIndex < 0
                || scheme.ScopeIndex > 4
                || scheme.SortIndex < 0 || scheme.SortIndex > 1
                || scheme.PaperSizingIndex < 0 || scheme.PaperSizingIndex > 2
                || scheme.OversizeIndex < 0 || scheme.OversizeIndex > 2
                || scheme.PdfSplitMode < 0
                || scheme.PdfSplitMode > 5
                || scheme.PdfPageSizeMode < 0
                || scheme.PdfPageSizeMode > 1
                || scheme.MinConfidence < 0m || scheme.MinConfidence > 100m
                || new[] { scheme.WhiteMarginMm, scheme.ExpandLeft, scheme.ExpandRight, scheme.ExpandTop, scheme.ExpandBottom }.Any(value => value < 0m || value > 100m);
            if (invalid)
                throw new InvalidDataException(CadBatchPrintLocalization.Text("任务中的打印参数超出有效范围。"));
        }

        private static bool IsOriginalSourcePath(string path)
        {
            // True for a non-blank path that is embedded or exists as a file or directory; the
            // success-output check uses it to decide whether a recorded output is still present.
            return !string.IsNullOrWhiteSpace(path)
            && (path.StartsWith(FileDataSource.EmbeddedPathPrefix, StringComparison.OrdinalIgnoreCase)
            || File.Exists(path)
            || Directory.Exists(path));
        }

        private static void AddUpdatedDependencyIssue(List<ValidationIssue> issues, PrintTaskSource source)
        {
            // Dependencies resolve against the snapshot's folder, so without a snapshot path none
            // can be checked and one issue covers them all.
            if (source.FrozenDependencies == null || source.FrozenDependencies.Count == 0)
                return;
            if (string.IsNullOrWhiteSpace(source.SnapshotPath))
            {
                AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("无法检查保存的相关文件。"), CadBatchPrintLocalization.Text("缺少可重开的图纸快照。"));
                return;
            }
            string taskDirectory;
            try { taskDirectory = Path.GetDirectoryName(Path.GetFullPath(source.SnapshotPath)); }
            catch (Exception ex) { AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("无法检查保存的相关文件。"), CadBatchPrintLocalization.Text("快照路径不安全：") + ex.Message); return; }
            // The trailing separator keeps a sibling folder whose name begins with the same text
            // from passing the prefix test.
            string taskPrefix = taskDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            HashSet<string> checkedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FrozenDrawingDependency dependency in source.FrozenDependencies)
            {
                string dependencyPath;
                try
                {
                    // Each entry must be relative, resolve inside the snapshot folder and appear
                    // only once; a repeated path fails with the same outside-the-folder message. A
                    // failure adds one issue for that entry and the loop moves to the next.
                    if (dependency == null || string.IsNullOrWhiteSpace(dependency.RelativePath) || Path.IsPathRooted(dependency.RelativePath))
                        throw new InvalidDataException(CadBatchPrintLocalization.Text("任务中的相关文件路径无效。"));
                    dependencyPath = Path.GetFullPath(Path.Combine(taskDirectory, dependency.RelativePath));
                    if (!dependencyPath.StartsWith(taskPrefix, StringComparison.OrdinalIgnoreCase) || !checkedPaths.Add(dependencyPath))
                        throw new InvalidDataException(CadBatchPrintLocalization.Text("任务中的相关文件超出了快照文件夹。"));
                    // Walks from the dependency up through each parent to the snapshot folder and
                    // rejects any existing step that is a reparse point, such as a symbolic link
                    // or junction. Hitting a null parent first means the path never met the
                    // folder, and it throws.
                    for (string item = dependencyPath; !string.Equals(item, taskDirectory, StringComparison.OrdinalIgnoreCase); item = Path.GetDirectoryName(item))
                    {
                        if (string.IsNullOrEmpty(item))
                            throw new InvalidDataException(CadBatchPrintLocalization.Text("任务中的相关文件路径失去了任务根。"));
                        if ((File.Exists(item) || Directory.Exists(item)) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                            throw new InvalidDataException(CadBatchPrintLocalization.Text("任务中的相关文件路径包含链接。"));
                    }
                }
                catch (Exception ex)
                {
                    AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("无法检查保存的相关文件。"), CadBatchPrintLocalization.Text("保存的相关文件路径不安全：") + ex.Message);
                    continue;
                }
                // A missing hash or negative length, a missing file, and a length or hash mismatch
                // each add one problem issue that names the relative path.
                if (string.IsNullOrWhiteSpace(dependency.Sha256) || dependency.Length < 0)
                    AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("任务中缺少相关文件的完整性记录。"), CadBatchPrintLocalization.Text("重新扫描以重建完整记录。") + " " + dependency.RelativePath);
                else if (!File.Exists(dependencyPath))
                {
                    AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("找不到保存任务时使用的相关文件。"), CadBatchPrintLocalization.Text("重新扫描以记录当前相关文件。") + " " + dependency.RelativePath);
                }
                else
                {
                    try
                    {
                        var current = PrintSourceIdentity.Capture(dependencyPath);
                        if (current.Length != dependency.Length || !string.Equals(current.Sha256, dependency.Sha256, StringComparison.OrdinalIgnoreCase))
                            AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("保存任务后相关文件已更新。"), CadBatchPrintLocalization.Text("重新扫描以生成新的相关文件记录。") + " " + dependency.RelativePath);
                    }
                    catch (Exception ex)
                    {
                        AddSourceIssue(issues, source, CadBatchPrintLocalization.Text("无法检查保存的相关文件。"),
                            CadBatchPrintLocalization.Text("读取记录中的相关文件失败：") + dependency.RelativePath + ": " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Code gets SourceGuid, Location the short message, and Message the DisplayName joined to
        /// the detail. IsProblem defaults to true, so callers pass false only for informational
        /// issues.
        /// </summary>
        private static void AddSourceIssue(List<ValidationIssue> issues, PrintTaskSource source, string message, string detail, bool isProblem = true)
        {
            issues.Add(new ValidationIssue
            {
                Code = source.SourceGuid,
                Location = message,
                Message = source.DisplayName + "：" + detail,
                IsProblem = isProblem,
            });
        }
    }
}
