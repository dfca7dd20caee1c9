/*
 * Stores each print task as indented JSON in its own folder, reads it back, and checks whether a
 * saved task can still be resumed. Save validates the document and stamps UpdatedUtc. It swaps in
 * processed copies of Settings and SchemeSnapshot, makes paths inside the task file's folder
 * relative, and writes the file in one atomic step. Load checks the schema version, required
 * sections and every public PrintScheme field, turns relative paths back into absolute ones, then
 * validates again. ValidateForResume lists blocking and non-blocking issues per source and per
 * selected sheet, and MarkInterruptedForRetry moves statuses left mid-operation to a retry or
 * review state.
 */
namespace CadBatchPrint.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

/// <summary>每任务目录的 JSON 文档，保证参数、来源状态和框线同时保存并可恢复。</summary>
public static class PrintTaskStore
{
    /// <summary>
    /// Root folder that holds one subfolder per task.
    /// </summary>
    public static string TasksDirectory => Path.Combine(WorkbenchTestEnvironment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbebexCadBatchPrint", "Tasks");
    /// <summary>
    /// The id must parse as a Guid and is reformatted with "N" (32 hex digits, no hyphens), so a
    /// braced or hyphenated form of the same Guid maps to one folder, and a non-Guid string can
    /// never add path segments.
    /// </summary>
    public static string GetTaskDirectory(string taskId) { if (!Guid.TryParse(taskId, out var id)) throw new ArgumentException("任务编号无效。", nameof(taskId)); return Path.Combine(TasksDirectory, id.ToString("N")); }
    public static string GetDefaultPath(string taskId) => Path.Combine(GetTaskDirectory(taskId), "task.chprint.json");
    public static void Save(PrintTaskDocument task)
    {
        // The null check must come before TaskId is read, and a bad id throws from
        // GetTaskDirectory before anything is written.
        if (task == null) throw new ArgumentNullException(nameof(task)); Save(GetDefaultPath(task.TaskId), task);
    }
    /// <summary>所有可持久化内容先通过单次原子写入，避免保存时锁定或包含任务文件本身。</summary>
    public static void Save(string path, PrintTaskDocument task)
    {
        // Validation runs before the timestamp is set, so an invalid document is neither written
        // nor changed.
        ValidateDocument(task); task.UpdatedUtc = DateTime.UtcNow;
        var content = JObject.FromObject(task);
        // The settings are cloned, so clearing ReusableOnly for the file leaves the caller's
        // in-memory settings untouched.
        var settings = PrintSchemeStore.Clone(task.Settings);
        settings.ReusableOnly = false;
        content["Settings"] = JObject.FromObject(settings);
        // Replaces the snapshot that FromObject serialized above with its reusable form.
        if (task.SchemeSnapshot != null) content["SchemeSnapshot"] = JObject.FromObject(PrintSchemeStore.ToReusableScheme(task.SchemeSnapshot));
        // Paths are rewritten on the JSON tree rather than on the task object, so the caller's
        // task keeps its absolute paths.
        RewriteContentPaths(content, path, saving: true);
        AtomicSettingsFile.WriteText(path, content.ToString(Formatting.Indented));
    }
    public static PrintTaskDocument Load(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("出图任务不存在。", path);
        // The file is read as UTF-8, and any JSON syntax error propagates from Parse.
        var content = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
        // A missing SchemaVersion casts to null, which is not 1, so it is rejected the same way as
        // an unsupported version.
        if ((int?)content["SchemaVersion"] != 1) throw new InvalidDataException("此出图任务版本无法读取，请保留原文件并使用匹配版本。 ");
        if (content["TaskId"] == null || content["Settings"] == null || content["Sources"] == null || content["Sheets"] == null) throw new InvalidDataException("出图任务缺少必要的设置或图纸数据。 ");
        var settingsObject = content["Settings"] as JObject;
        // Every public instance field of PrintScheme except ReusableOnly must be present in
        // Settings, so a partial file cannot quietly fall back to default values. A Settings value
        // that is not a JSON object fails on the first field.
        foreach (var field in typeof(PrintScheme).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            if (field.Name != nameof(PrintScheme.ReusableOnly) && (settingsObject == null || settingsObject[field.Name] == null)) throw new InvalidDataException("出图任务缺少完整设置：" + field.Name);
        // Relative paths are resolved against this file's current folder before deserializing, so
        // a task folder that has been moved still loads with working paths.
        RewriteContentPaths(content, path, saving: false);
        var task = content.ToObject<PrintTaskDocument>();
        // Runs the structural and range checks that the field-presence checks above do not cover.
        ValidateDocument(task);
        return task;
    }
    /// <summary>成功生成的相对路径按任务目录保存和恢复；绝对路径和打印机输出保持原样。</summary>
    private static void RewriteContentPaths(JObject content, string taskPath, bool saving)
    {
        // Paths are resolved against the folder of the given task file, not against
        // TasksDirectory. The fields touched are task OutputFiles, each source's SnapshotPath,
        // OutputPath and OutputFiles, and each sheet's OutputPath.
        var directory = Path.GetDirectoryName(Path.GetFullPath(taskPath));
        RewritePathList(content["OutputFiles"] as JArray, directory, saving);
        // A missing Sources or Sheets array is treated as empty, and items that are not objects
        // are skipped.
        foreach (var source in (content["Sources"] as JArray ?? new JArray()).OfType<JObject>())
        {
            RewritePath(source, nameof(PrintTaskSource.SnapshotPath), directory, saving);
            RewritePath(source, nameof(PrintTaskSource.OutputPath), directory, saving);
            RewritePathList(source["OutputFiles"] as JArray, directory, saving);
        }
        foreach (var sheet in (content["Sheets"] as JArray ?? new JArray()).OfType<JObject>())
            RewritePath(sheet, nameof(PrintTaskSheet.OutputPath), directory, saving);
    }
    private static void RewritePath(JObject item, string field, string directory, bool saving)
    {
        // Absent and JSON-null fields are left as they are, so null stays null instead of being
        // passed to ContentPath.
        if (item[field] != null && item[field].Type != JTokenType.Null) item[field] = ContentPath((string)item[field], directory, saving);
    }
    private static void RewritePathList(JArray values, string directory, bool saving)
    {
        // A missing list is ignored, and null entries inside it are kept unchanged.
        if (values == null) return;
        for (int i = 0; i < values.Count; i++)
            if (values[i].Type != JTokenType.Null) values[i] = ContentPath((string)values[i], directory, saving);
    }
    private static string ContentPath(string value, string directory, bool saving)
    {
        // Blank values and "printer:" targets are returned unchanged in both directions.
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith("printer:", StringComparison.OrdinalIgnoreCase)) return value;
        // The root ends in exactly one separator, so the prefix tests cannot match a sibling
        // folder: with directory "D:\T\abc", root is "D:\T\abc\" and "D:\T\abc2\x.pdf" does not
        // start with it.
        var root = directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        bool rooted = Path.IsPathRooted(value);
        // Any ".." segment in a relative value is refused, even if it would still resolve inside
        // the folder.
        if (!rooted && value.Split('/', '\\').Any(part => part == "..")) throw new InvalidDataException("任务内容相对路径不能包含上级目录。");
        var pathRoot = Path.GetPathRoot(value) ?? "";
        // A rooted path must carry a full root such as "C:\", "/" where "/" is the separator, or
        // a UNC share; a drive-relative "C:x" or a bare "\x" is refused.
        bool uncRoot = pathRoot.StartsWith("\\\\", StringComparison.Ordinal) || pathRoot.StartsWith("//", StringComparison.Ordinal);
        // Worked cases: "C:\out\a.pdf" has root "C:\", which trims to "C:" (length 2) and ends
        // with "\", so it passes. "C:x" has root "C:", which has no trailing separator, so it
        // throws. "\x" has root "\", which trims to length 0, so it throws.
        if (rooted && !(pathRoot == "/" && Path.DirectorySeparatorChar == '/') && (pathRoot.TrimEnd('\\', '/').Length < 2 || (!uncRoot && !pathRoot.EndsWith("\\", StringComparison.Ordinal) && !pathRoot.EndsWith("/", StringComparison.Ordinal)))) throw new InvalidDataException("任务内容的绝对路径不完整。");
        // GetFullPath normalizes separators and "." segments, so the prefix checks below compare
        // like with like.
        var full = Path.GetFullPath(rooted ? value : Path.Combine(directory, value));
        // Only relative values are confined to the task folder; rooted values may point anywhere.
        if (!rooted && !full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("任务内容相对路径超出任务目录。");
        // When saving, any path inside the task folder is stored relative to it, whether it
        // arrived rooted or not: root "D:\T\abc\" and full path "D:\T\abc\out\1.pdf" are saved as
        // "out\1.pdf".
        if (saving && full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return full.Substring(root.Length);
        // On load every value comes back absolute; on save, paths outside the folder stay
        // absolute.
        return full;
    }
    /// <summary>恢复前确认原始来源或快照仍然存在，并发现已丢失的上次输出。</summary>
    public static List<PrintTaskResumeIssue> ValidateForResume(PrintTaskDocument task,
        string currentSessionId = null)
    {
        // A malformed document throws here instead of being reported as issues.
        ValidateDocument(task);
        // Each issue sets BlocksResume; non-blocking issues, such as lost earlier output, leave
        // the task resumable.
        var issues = new List<PrintTaskResumeIssue>();
        foreach (var source in task.Sources)
        {
            // For deferred-scan sources, the only check is whether sheets already refer to them;
            // no file checks run.
            if (source.DeferredScan)
            {
                if (task.Sheets.Any(sheet => sheet.SourceGuid == source.SourceGuid))
                    Add(issues, source, "DeferredSourceHasSheets", "待扫描文件不能直接输出，请先扫描核对。", true);
                continue;
            }
            // Sources that read the live open document resume only in the session whose id matches
            // exactly. All file checks for them are skipped.
            if (source.ReadCurrentDocument) { if (string.IsNullOrWhiteSpace(currentSessionId)
                || currentSessionId != source.SessionId) Add(issues, source, "LiveDocumentRequired", "此列表使用当前打开的图纸，请打开原图并重新点击打印当前图纸。", true); continue; }
            // Whether a snapshot path exists decides if a missing or changed original blocks
            // resume: with a snapshot, the task still has the content captured when the source was
            // added.
            bool hasSnapshot = !string.IsNullOrWhiteSpace(source.SnapshotPath);
            if (hasSnapshot)
            {
                if (!File.Exists(source.SnapshotPath)) Add(issues, source, "SnapshotMissing", "加入任务时的图纸快照已丢失，需要重新加入图纸。", true);
                else if (string.IsNullOrWhiteSpace(source.SnapshotSha256))
                    Add(issues, source, "SnapshotIdentityMissing", "图纸快照缺少身份校验，不能确认出图内容。", true);
                else
                {
                    // The snapshot must match both the recorded length and the SHA-256 (hex
                    // compared case-insensitively). A read failure is recorded as an issue rather
                    // than thrown.
                    try { var current = PrintSourceIdentity.Capture(source.SnapshotPath); if (current.Length != source.SnapshotLength
                        || !string.Equals(current.Sha256, source.SnapshotSha256, StringComparison.OrdinalIgnoreCase)) Add(issues, source, "SnapshotChanged", "加入任务时的图纸快照已改变，需要重新加入图纸。", true); } catch (Exception ex) { Add(issues, source, "SnapshotUnreadable", "图纸快照无法读取：" + ex.Message, true); }
                }
            }
            else if (source.SessionOnly || source.OriginalWasUnsaved)
            {
                // A source with no snapshot that is session-only or had an unsaved original is
                // always reported. The issue is non-blocking only when the source is session-only,
                // is open, and the session id matches exactly.
                bool sessionValid = source.SessionOnly && source.IsOpenDocument
                    && !string.IsNullOrWhiteSpace(currentSessionId)
                    && string.Equals(currentSessionId, source.SessionId, StringComparison.Ordinal);
                Add(issues, source, "SessionOnly",
                    sessionValid ? "图纸仅存在于当前会话，请先保存任务快照以便恢复。"
                        : "此未保存图纸没有任务快照，无法跨会话恢复。", !sessionValid);
            }
            // Frozen dependencies are checked even when snapshot checks have already failed, so
            // every problem is listed at once.
            ValidateFrozenDependencies(source, issues);
            if (!string.IsNullOrWhiteSpace(source.OriginalPath))
            {
                try
                {
                    if (!File.Exists(source.OriginalPath)) Add(issues, source, "OriginalMissing", hasSnapshot ? "原图已移动或删除；仍可使用加入任务时的内容。" : "原图不存在，需要重新加入图纸。", !hasSnapshot);
                    else
                    {
                        // Without a recorded original hash, only metadata is captured and compared
                        // on length and last write time; otherwise the full SHA-256 is compared.
                        var identity = string.IsNullOrWhiteSpace(source.OriginalSha256)
                            ? PrintSourceIdentity.CaptureMetadata(source.OriginalPath)
                            : PrintSourceIdentity.Capture(source.OriginalPath);
                        bool changed = !string.IsNullOrWhiteSpace(source.OriginalSha256)
                            ? !string.Equals(identity.Sha256, source.OriginalSha256, StringComparison.OrdinalIgnoreCase)
                            : identity.Length != source.OriginalLength || identity.LastWriteUtc != source.OriginalLastWriteUtc;
                        if (changed) Add(issues, source, "OriginalChanged", hasSnapshot ? "原图已更新；本任务仍使用加入时的内容，可显式更新图纸。" : "原图已更新，需要重新识别和核对。", !hasSnapshot);
                    }
                }
                catch (Exception ex) { Add(issues, source, "OriginalUnreadable", "原图暂时无法校验：" + ex.Message, !hasSnapshot); }
            }
            else if (!hasSnapshot && !source.SessionOnly && !source.OriginalWasUnsaved) Add(issues, source, "SourceMissing", "没有可恢复的原图或任务快照。", true);
            // Outputs are checked only for sources whose status begins with "完成". OutputPath
            // stands in when OutputFiles is empty.
            if ((source.Status ?? "").StartsWith("完成", StringComparison.Ordinal))
            {
                var outputs = source.OutputFiles ?? new List<string>(); if (outputs.Count == 0 && !string.IsNullOrWhiteSpace(source.OutputPath)) outputs = new List<string> { source.OutputPath };
                // OutputExists counts "printer:" targets and directories as present, and a missing
                // output never blocks resume.
                if (outputs.Any(x => !OutputExists(x))) Add(issues, source, "OutputMissing", "上次输出文件已丢失，可仅重试受影响图纸。", false);
            }
        }
        // Unselected sheets are not checked.
        foreach (var sheet in task.Sheets.Where(x => x.Selected))
        {
            // Bounds are required unless the whole layout is plotted.
            if (!sheet.PlotWholeLayout && ((sheet.Bounds == null || !sheet.Bounds.IsValid()))) issues.Add(new PrintTaskResumeIssue { SourceGuid = sheet.SourceGuid, SheetId = sheet.SheetId, Code = "InvalidBounds", Message = "图纸范围无效，需要重新识别或框选。", BlocksResume = true });

            // Sheets need an exact "完成" status, while sources match it as a prefix. Printer
            // targets are skipped because there is no file to inspect.
            if (string.Equals(sheet.Status, "完成", StringComparison.Ordinal) &&
                !string.IsNullOrWhiteSpace(sheet.OutputPath) &&
                !sheet.OutputPath.StartsWith("printer:", StringComparison.OrdinalIgnoreCase))
            {
                // A missing or changed sheet PDF is non-blocking because it can be regenerated.
                // Only the hash is compared, and only when one was recorded.
                if (!File.Exists(sheet.OutputPath))
                    issues.Add(new PrintTaskResumeIssue
                    {
                        SourceGuid = sheet.SourceGuid,
                        SheetId = sheet.SheetId,
                        Code = "SheetOutputMissing",
                        Message = "本张已生成的 PDF 已丢失，需要重新生成。",
                        BlocksResume = false
                    });
                else if (!string.IsNullOrWhiteSpace(sheet.OutputSha256))
                {
                    try
                    {
                        var current = PrintSourceIdentity.Capture(sheet.OutputPath);
                        if (!string.Equals(current.Sha256, sheet.OutputSha256,
                                StringComparison.OrdinalIgnoreCase))
                            issues.Add(new PrintTaskResumeIssue
                            {
                                SourceGuid = sheet.SourceGuid,
                                SheetId = sheet.SheetId,
                                Code = "SheetOutputChanged",
                                Message = "本张已生成的 PDF 已改变，需要重新生成。",
                                BlocksResume = false
                            });
                    }
                    catch (Exception ex)
                    {
                        issues.Add(new PrintTaskResumeIssue
                        {
                            SourceGuid = sheet.SourceGuid,
                            SheetId = sheet.SheetId,
                            Code = "SheetOutputUnreadable",
                            Message = "本张已生成的 PDF 无法校验：" + ex.Message,
                            BlocksResume = false
                        });
                    }
                }
            }
        }
        return issues;
    }
    /// <summary>恢复时只回退仍处于本阶段的图纸，避免覆盖已经完成的结果。</summary>
    public static void MarkInterruptedForRetry(PrintTaskDocument task)
    {
        // Validation runs first, so a malformed task throws before any status is changed.
        ValidateDocument(task);
        // An in-progress source becomes "提交状态待核对" when it was "提交中" or the task prints to a
        // printer; otherwise it becomes "待输出". Completed and other statuses are left unchanged.
        foreach (var source in task.Sources) if (IsInProgress(source.Status)) source.Status = source.Status == "提交中"
            || task.OutputKind == PrintTaskOutputKind.Printer ? "提交状态待核对" : "待输出";
        foreach (var sheet in task.Sheets)
        {
            // A sheet already in the review state has its flag set too, keeping the flag and the
            // status in agreement.
            if (sheet.Status == "提交状态待核对") sheet.PrinterSubmissionPendingReview = true;
            if (IsInProgress(sheet.Status))
            {
                // An interrupted printer job may already be in the device queue, so it goes to
                // manual review rather than an automatic retry that could print twice. An
                // interrupted file output is simply marked to be generated again.
                bool pending = sheet.Status == "提交中" || task.OutputKind == PrintTaskOutputKind.Printer;
                if (pending) sheet.PrinterSubmissionPendingReview = true;
                sheet.Status = pending ? "提交状态待核对" : "待输出";
                sheet.LastError = pending ? "上次打印提交中断，可能已进入设备队列；请先核对设备记录再决定是否重打。" : "上次生成中断，可重试。";
            }
        }
    }
    /// <summary>判断状态是否来自一次尚未完成的实际输出操作。</summary>
    private static bool IsInProgress(string status)
        => (status ?? "").StartsWith("正在", StringComparison.Ordinal)
           || status == "生成中" || status == "输出中" || status == "处理中"
           || status == "提交中";

    private static void ValidateDocument(PrintTaskDocument task)
    {
        // Every collection must be non-null, so the loops here and in ValidateForResume need no
        // null guards. SchemaVersion must be 1 and TaskId must parse as a Guid.
        if (task == null || task.SchemaVersion != 1 || !Guid.TryParse(task.TaskId, out _)
            || task.Settings == null || task.DetectionSettings == null
            || task.Sources == null
            || task.Sheets == null || task.SelectedAreas == null || task.OutputFiles == null
            || task.Warnings == null)
            throw new InvalidDataException("出图任务格式或必要设置无效。 ");
        // Source ids are compared ordinally, so ids that differ only in case count as distinct.
        var sourceIds = new HashSet<string>(StringComparer.Ordinal);
        // Enum.IsDefined rejects numeric values that deserialize outside the named members.
        if (!Enum.IsDefined(typeof(PrintTaskOutputKind), task.OutputKind)
            || !Enum.IsDefined(typeof(TaskReviewMode), task.ReviewMode))
            throw new InvalidDataException("任务的输出或核对类型无效。");
        ValidateSettings(task.Settings);
        // A null source, a blank or duplicate SourceGuid, a null list, or a negative length all
        // raise the same error. This loop fills sourceIds, which the sheet and area checks below
        // rely on.
        foreach (var source in task.Sources) if (source == null || string.IsNullOrWhiteSpace(source.SourceGuid)
            || !sourceIds.Add(source.SourceGuid) || source.Warnings == null
            || source.OutputFiles == null
            || source.FrozenDependencies == null
            || source.OriginalLength < 0 || source.SnapshotLength < 0) throw new InvalidDataException("出图任务包含无效或重复的来源编号。 ");
        var sheetIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sheet in task.Sheets)
        {
            // Sheet ids must be unique, and each sheet's SourceGuid must name a source declared
            // above.
            if (sheet == null || string.IsNullOrWhiteSpace(sheet.SheetId) || !sheetIds.Add(sheet.SheetId) || !sourceIds.Contains(sheet.SourceGuid))
                throw new InvalidDataException("出图任务包含无效、重复或缺少来源的图纸。 ");
            // Ranges enforced: Source 0–5, SourceKind 0–11, Grade 0–4, and Order at least 0.
            // Sizes, paper sides and confidence must be finite, at least 0 and at most 1e20.
            // Rotation only has to be finite and may be negative.
            if (sheet.Bounds == null || !sheet.Bounds.IsValid() || sheet.Source < 0 || sheet.Source > 5 || sheet.SourceKind < 0 || sheet.SourceKind > 11
                || sheet.Grade < 0 || sheet.Grade > 4 || sheet.Order < 0 || !FiniteNonnegative(sheet.WidthMm)
                || !FiniteNonnegative(sheet.HeightMm) || !FiniteNonnegative(sheet.PaperLongMm)
                || !FiniteNonnegative(sheet.PaperShortMm) || !FiniteNonnegative(sheet.Confidence)
                || double.IsNaN(sheet.Rotation) || double.IsInfinity(sheet.Rotation))
                throw new InvalidDataException("图纸的识别属性、范围或数值无效。");
            // BoundaryXY is optional; when present it must hold exactly eight finite numbers.
            if (sheet.BoundaryXY != null && (sheet.BoundaryXY.Length != 8
                || sheet.BoundaryXY.Any(v => double.IsNaN(v) || double.IsInfinity(v))))
                throw new InvalidDataException("图框四角坐标无效，请重新识别。");
            var output = sheet.OutputOverride;
            // Because && binds tighter than ||, each mode clause stands alone. All values must lie
            // between 0 and 1,000,000; FixedScale also needs a denominator of at least 0.01, and
            // FixedPaper needs both sides to be at least 1 mm.
            if (output != null && (!Enum.IsDefined(typeof(SheetSizingOverrideMode), output.Mode)
                || !FiniteNonnegative(output.ScaleDenominator) || !FiniteNonnegative(output.PaperLongMm)
                || !FiniteNonnegative(output.PaperShortMm) || output.ScaleDenominator > 1000000
                || output.PaperLongMm > 1000000 || output.PaperShortMm > 1000000
                || output.Mode == SheetSizingOverrideMode.FixedScale && output.ScaleDenominator < 0.01
                || output.Mode == SheetSizingOverrideMode.FixedPaper
                    && (output.PaperLongMm < 1 || output.PaperShortMm < 1)))
                throw new InvalidDataException("图纸的单张纸张或比例设置无效。");
        }
        // Every selected area must be non-null and belong to a declared source.
        if (task.SelectedAreas != null && task.SelectedAreas.Any(x => x == null || !sourceIds.Contains(x.SourceGuid)))
            throw new InvalidDataException("任务框选区域缺少对应的图纸来源。 ");
        // All areas must share one SourceGuid. An empty list passes because its distinct count is
        // 0.
        if (task.SelectedAreas != null && (task.SelectedAreas.Any(x => x.Bounds == null || !x.Bounds.IsValid())
                || task.SelectedAreas.Select(x => x.SourceGuid).Distinct(StringComparer.Ordinal).Count() > 1))
            throw new InvalidDataException("任务框选区域必须具有有效范围并属于同一原图。");
    }
    /// <summary>
    /// The 1e20 cap rejects huge values along with NaN, infinities and negatives.
    /// </summary>
    private static bool FiniteNonnegative(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 && value <= 1e20;
    /// <summary>校验会进入输出排序和输出路径的设置，避免恢复后意外改变任务语义。</summary>
    private static void ValidateSettings(PrintScheme settings)
    {
        // The index options must fall in their fixed ranges, MinConfidence in 0–100, and each
        // margin and expansion in 0–100 mm.
        if (settings.ScopeIndex < 0 || settings.ScopeIndex > 4 || settings.SortIndex < 0 || settings.SortIndex > 1
            || settings.PaperSizingIndex < 0 || settings.PaperSizingIndex > 2
            || settings.OversizeIndex < 0 || settings.OversizeIndex > 2
            || settings.PdfSplitMode < 0 || settings.PdfSplitMode > 5 || settings.PdfPageSizeMode < 0
            || settings.PdfPageSizeMode > 1
            || settings.MinConfidence < 0 || settings.MinConfidence > 100
            || new[] { settings.WhiteMarginMm, settings.ExpandLeft, settings.ExpandRight,
                       settings.ExpandTop, settings.ExpandBottom }.Any(x => x < 0 || x > 100))
            throw new InvalidDataException("任务设置的选项或数值超出支持范围。");
    }
    /// <summary>
    /// Blank paths count as missing; "printer:" targets and existing directories count as present.
    /// </summary>
    private static bool OutputExists(string path) => !string.IsNullOrWhiteSpace(path) && (path.StartsWith("printer:", StringComparison.OrdinalIgnoreCase) || File.Exists(path) || Directory.Exists(path));
    /// <summary>验证任务保存的匹配外部参照冻结目录；不得从任务文件所在的可编辑目录重建附图。</summary>
    private static void ValidateFrozenDependencies(PrintTaskSource source,
        List<PrintTaskResumeIssue> issues)
    {
        // Dependencies are resolved against the snapshot's folder, never against the task file's
        // folder or the original drawing.
        if (source.FrozenDependencies == null || source.FrozenDependencies.Count == 0) return;
        if (string.IsNullOrWhiteSpace(source.SnapshotPath))
        { Add(issues, source, "DependencyInvalidPath", "附图冻结记录缺少任务图纸位置。", true); return; }
        string directory; try { directory = Path.GetDirectoryName(Path.GetFullPath(source.SnapshotPath)); }
        catch (Exception ex) { Add(issues, source, "DependencyInvalidPath", "任务图纸路径无效：" + ex.Message, true); return; }
        // The trailing separator keeps sibling folders from passing the prefix test, as in
        // ContentPath.
        var rootPrefix = directory.TrimEnd(Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Duplicates are found by resolved full path, ignoring case, so "a\x.dwg" and "A\X.DWG"
        // clash.
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var dependency in source.FrozenDependencies)
        {
            string full;
            try
            {
                // Rooted paths are refused before Path.Combine, which would otherwise drop the
                // folder and use the rooted path alone.
                if (dependency == null || string.IsNullOrWhiteSpace(dependency.RelativePath)
                    || Path.IsPathRooted(dependency.RelativePath)) throw new InvalidDataException("附图路径必须位于任务图纸目录内。");
                full = Path.GetFullPath(Path.Combine(directory, dependency.RelativePath));
                if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
                    || !reported.Add(full)) throw new InvalidDataException("附图路径超出任务目录或重复。");
                // Walks from the resolved file up to the snapshot folder and refuses any existing
                // element that is a reparse point, such as a link or junction. The snapshot folder
                // itself is not tested.
                for (string walk = full; !string.Equals(walk, directory,
                        StringComparison.OrdinalIgnoreCase); walk = Path.GetDirectoryName(walk))
                {
                    if (string.IsNullOrEmpty(walk)) throw new InvalidDataException("附图路径无法定位到任务目录。");
                    if ((File.Exists(walk) || Directory.Exists(walk))
                        && (File.GetAttributes(walk)
                            & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException("附图路径包含链接或重解析点，无法确认冻结内容。");
                }
            }
            catch (Exception ex) { Add(issues, source, "DependencyInvalidPath", "附图记录无效：" + ex.Message, true); continue; }
            // A dependency whose path passed the checks must still have a hash and a non-negative
            // length before its content can be compared.
            if (string.IsNullOrWhiteSpace(dependency.Sha256) || dependency.Length < 0)
            { Add(issues, source, "DependencyIdentityMissing", "附图缺少有效身份校验：" + dependency.RelativePath, true); continue; }
            if (!File.Exists(full)) { Add(issues, source, "DependencyMissing", "任务附图已丢失，需要重新加入原图：" + dependency.RelativePath, true); continue; }
            // The current file must match both the recorded length and the hash.
            try { var current = PrintSourceIdentity.Capture(full); if (current.Length != dependency.Length || !string.Equals(current.Sha256, dependency.Sha256, StringComparison.OrdinalIgnoreCase)) Add(issues, source, "DependencyChanged", "任务附图内容已改变，需要重新加入原图：" + dependency.RelativePath, true); } catch (Exception ex) { Add(issues, source, "DependencyUnreadable", "任务附图无法读取：" + dependency.RelativePath + "；" + ex.Message, true); }
        }
    }
    /// <summary>
    /// Source-level issues leave SheetId unset and prefix the message with the source's DisplayName
    /// and a full-width colon.
    /// </summary>
    private static void Add(List<PrintTaskResumeIssue> issues, PrintTaskSource source, string code, string message, bool blocks) => issues.Add(new PrintTaskResumeIssue { SourceGuid = source.SourceGuid, Code = code, Message = source.DisplayName + "：" + message, BlocksResume = blocks });
}
