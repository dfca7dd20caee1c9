/*
 * Groups three pieces of print bookkeeping: a submission state machine for each sheet, an XML
 * store of reusable print schemes, and a fingerprint of a source drawing file.
 * PrinterSubmissionState moves a sheet from pending through an in-progress marker to submitted. It
 * refuses a new submission while an earlier one is still unconfirmed. PrintSchemeStore passes
 * every scheme through ToReusableScheme on load and on save, which strips job-specific fields. It
 * merges schemes by name, ignoring case, and rewrites the whole list under one lock.
 * PrintSourceIdentity records a file's path, size and write time, and optionally a SHA-256 hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Serialization;

namespace CadBatchPrint.Core
{
    /// <summary>打印任务图纸的提交状态。</summary>
    internal static class PrinterSubmissionState
    {
        /// <summary>
        /// The pending flag stays set from Begin until Complete or Resolve. A run that stops in
        /// between therefore leaves the sheet needing review, and it is not silently printed twice.
        /// </summary>
        internal static bool NeedsReview(PrintTaskSheet sheet)
        {
            return sheet.PrinterSubmissionPendingReview ||
                   sheet.Status == "提交中" || sheet.Status == "提交状态待核对" || sheet.Status == "状态待核对";
        }

        /// <summary>
        /// Returns true only when the sheet is settled, has a submission time, and its stored
        /// fingerprint matches ordinally; an empty stored fingerprint never counts as submitted.
        /// </summary>
        internal static bool WasSubmitted(PrintTaskSheet sheet, string fingerprint)
        {
            return !NeedsReview(sheet) && sheet.LastSubmittedUtc > DateTime.MinValue &&
                   !string.IsNullOrEmpty(sheet.PrinterSubmissionFingerprint) &&
                   string.Equals(sheet.PrinterSubmissionFingerprint, fingerprint, StringComparison.Ordinal);
        }

        /// <summary>
        /// Call this before sending the sheet to the printer; it throws while an earlier submission
        /// is still unconfirmed.
        /// </summary>
        internal static void Begin(PrintTaskSheet sheet, string fingerprint)
        {
            if (NeedsReview(sheet)) throw new InvalidOperationException("请先核对上次打印机队列和实际纸张，再决定是否重新提交。");
            sheet.PrinterSubmissionFingerprint = fingerprint;
            sheet.PrinterSubmissionPendingReview = true;
            sheet.Status = "提交中";
        }

        /// <summary>
        /// The fingerprint written by Begin is kept, so WasSubmitted can later recognise the same
        /// job.
        /// </summary>
        internal static void Complete(PrintTaskSheet sheet)
        {
            sheet.PrinterSubmissionPendingReview = false;
            sheet.LastSubmittedUtc = DateTime.UtcNow;
            sheet.Status = "已提交";
        }

        /// <summary>
        /// Settles an unconfirmed submission from the user's answer. Printed keeps the fingerprint
        /// and stamps the time; not printed clears the fingerprint and returns the sheet to the
        /// pending-output status.
        /// </summary>
        internal static void Resolve(PrintTaskSheet sheet, bool printed)
        {
            if (printed) Complete(sheet);
            else
            {
                sheet.PrinterSubmissionPendingReview = false;
                sheet.PrinterSubmissionFingerprint = "";
                sheet.Status = "待输出";
            }
        }

        /// <summary>
        /// Clearing the fingerprint makes WasSubmitted false, so the sheet is output again, while
        /// LastSubmittedUtc is kept. Returns false for sheets that were never submitted or are
        /// still under review.
        /// </summary>
        internal static bool ScheduleReprint(PrintTaskSheet sheet)
        {
            if (NeedsReview(sheet) || sheet.LastSubmittedUtc == DateTime.MinValue ||
                string.IsNullOrEmpty(sheet.PrinterSubmissionFingerprint)) return false;
            sheet.PrinterSubmissionFingerprint = "";
            sheet.Status = "待输出";
            return true;
        }
    }

    /// <summary>可复用的打印方案仓库；支持导入、导出和覆盖管理。</summary>
    public static class PrintSchemeStore
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// These fields tie a scheme to one job's location or dialog choices. They are reset to
        /// defaults whenever a scheme is normalised, so a stored scheme carries only reusable
        /// output settings.
        /// </summary>
        private static readonly HashSet<string> NonReusableFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "ScopeIndex", "UseSourceDirectory", "OutputDirectory", "PreserveDirectoryStructure",
            "RepairFontsDuringPrint", "PreferredShxFont", "PreferredBigFont",
            "PickFrameLayers", "PickFrameBlocks", "BatchReviewEachFile",
            "CloseBatchDocuments", "OpenOutputFolderAfterPrint"
        };
        /// <summary>
        /// Bookkeeping fields that ApplyToTask and CompareSettings exclude from the settings.
        /// </summary>
        private static readonly HashSet<string> IdentityFields = new HashSet<string>(StringComparer.Ordinal)
        { "Name", "Id", "Revision", "SchemaVersion", "UpdatedUtc", "ReusableOnly" };

        public static string FilePath
        {
            get
            {
                return Path.Combine(WorkbenchTestEnvironment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Zalbebex", "CadBatchPrint", "print-schemes.xml");
            }
        }

        /// <summary>
        /// Any read or parse error yields an empty list, so an unreadable file looks like a store
        /// with no schemes.
        /// </summary>
        public static List<PrintScheme> Load()
        {
            try { return LoadFrom(FilePath); }
            catch { return new List<PrintScheme>(); }
        }

        public static void Save(PrintScheme scheme) { SaveTo(FilePath, scheme); }

        public static void SaveTo(string path, PrintScheme scheme)
        {
            if (scheme == null || string.IsNullOrWhiteSpace(scheme.Name))
                throw new ArgumentException("方案名称不能为空。");
            lock (Sync)
            {
                // Loading, merging and writing all happen under Sync, so two saves in this process
                // cannot overwrite each other's changes.
                var list = LoadFrom(path);
                var saved = ToReusableScheme(scheme);
                int found = list.FindIndex(x => string.Equals(x.Name, saved.Name, StringComparison.OrdinalIgnoreCase));
                if (found >= 0)
                {
                    saved.Id = string.IsNullOrWhiteSpace(list[found].Id) ? saved.Id : list[found].Id;
                    // Overwriting keeps the stored Id and bumps the stored revision: a stored 3
                    // becomes 4, whatever revision the incoming scheme has.
                    saved.Revision = Math.Max(1, list[found].Revision + 1);
                    list[found] = saved;
                }
                else
                {
                    saved.Revision = Math.Max(1, saved.Revision);
                    list.Add(saved);
                }
                // The timestamp is set on the object already placed in the list, so it is the
                // value that gets written.
                saved.UpdatedUtc = DateTime.UtcNow;
                SaveAllTo(path, list);
            }
        }

        public static bool Delete(string name)
        {
            lock (Sync)
            {
                var list = LoadFrom(FilePath);
                // Removes every entry whose name matches, ignoring case. The file is rewritten
                // only when something was removed.
                int removed = list.RemoveAll(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                if (removed > 0) SaveAllTo(FilePath, list);
                return removed > 0;
            }
        }

        public static void ExportTo(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("导出路径不能为空。");
            // Exporting goes through SaveAllTo, so the exported file is normalised and sorted just
            // like the store.
            SaveAllTo(path, LoadFrom(FilePath));
        }

        public static int ImportFrom(string path, bool overwriteExisting)
        {
            return ImportFrom(path, overwriteExisting, FilePath);
        }

        public static int ImportFrom(string path, bool overwriteExisting, string destinationPath)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) throw new FileNotFoundException("打印方案文件不存在。", path);
            // The import file is read outside the lock, and LoadFrom has already normalised and
            // trimmed each imported scheme.
            var imported = LoadFrom(path);
            lock (Sync)
            {
                var current = LoadFrom(destinationPath);
                int changed = 0;
                foreach (var scheme in imported)
                {
                    // Duplicate names inside the import file match the entry added just before.
                    // With overwrite the later one wins; without overwrite it is skipped.
                    int index = current.FindIndex(x => string.Equals(x.Name, scheme.Name, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0)
                    {
                        if (!overwriteExisting) continue;
                        scheme.Id = string.IsNullOrWhiteSpace(current[index].Id) ? scheme.Id : current[index].Id;
                        // The revision is the larger of the current revision plus one and the
                        // imported revision. Current 3 with imported 2 gives 4; imported 9 gives
                        // 9.
                        scheme.Revision = Math.Max(current[index].Revision + 1, scheme.Revision);
                        current[index] = scheme;
                    }
                    else current.Add(scheme);
                    changed++;
                }
                if (changed > 0) SaveAllTo(destinationPath, current);
                // The count covers added and overwritten schemes; name clashes skipped without
                // overwrite are not counted.
                return changed;
            }
        }

        public static List<PrintScheme> LoadFrom(string path)
        {
            // A missing file gives an empty list rather than an exception.
            if (!File.Exists(path)) return new List<PrintScheme>();
            var serializer = new XmlSerializer(typeof(PrintSchemeDocument));
            using (var stream = File.OpenRead(path))
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                var doc = serializer.Deserialize(reader) as PrintSchemeDocument;
                // Null entries and schemes with blank names are dropped, and each remaining scheme
                // is normalised.
                return (doc != null ? doc.Schemes ?? new List<PrintScheme>() : new List<PrintScheme>())
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name))
                    .Select(ToReusableScheme).ToList();
            }
        }

        public static void SaveAllTo(string path, IEnumerable<PrintScheme> schemes)
        {
            var serializer = new XmlSerializer(typeof(PrintSchemeDocument));
            var doc = new PrintSchemeDocument
            {
                Schemes = (schemes ?? Enumerable.Empty<PrintScheme>()).Where(x => x != null)
                    .Select(ToReusableScheme).OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()
            };
            AtomicSettingsFile.Write(path, stream => serializer.Serialize(stream, doc));
        }

        public static PrintScheme Clone(PrintScheme source)
        {
            if (source == null) return new PrintScheme();
            var clone = new PrintScheme();
            // Copies every public instance field. List<string> fields get a new list, so editing
            // the clone's lists leaves the source unchanged; other reference values are assigned
            // as they are.
            foreach (var field in typeof(PrintScheme).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var value = field.GetValue(source);
                var list = value as List<string>;
                field.SetValue(clone, list == null ? value : new List<string>(list));
            }
            return clone;
        }

        public static bool IsReusableSetting(string fieldName)
        {
            // A field is reusable only if it is a public field of PrintScheme and is in neither
            // set; an unknown name returns false.
            return !NonReusableFields.Contains(fieldName) &&
                   !IdentityFields.Contains(fieldName) &&
                   typeof(PrintScheme).GetField(fieldName) != null;
        }

        public static PrintScheme ToReusableScheme(PrintScheme source)
        {
            var result = Clone(source);
            var defaultScheme = new PrintScheme();
            // Each non-reusable field is given the value a newly constructed PrintScheme has.
            foreach (var fieldName in NonReusableFields)
            {
                var field = typeof(PrintScheme).GetField(fieldName);
                field.SetValue(result, field.GetValue(defaultScheme));
            }
            result.Name = (result.Name ?? "").Trim();
            // A blank Id is replaced by a new GUID written as 32 hex digits without hyphens.
            result.Id = string.IsNullOrWhiteSpace(result.Id) ? Guid.NewGuid().ToString("N") : result.Id;
            result.Revision = Math.Max(1, result.Revision);
            result.SchemaVersion = 2;
            result.ReusableOnly = true;
            return result;
        }

        public static PrintScheme ApplyToTask(PrintScheme taskSettings, PrintScheme scheme)
        {
            if (scheme == null) throw new ArgumentNullException("scheme");
            // Both inputs are cloned, so neither caller object changes. A null taskSettings starts
            // from a new PrintScheme.
            var result = Clone(taskSettings);
            var incoming = Clone(scheme);
            foreach (var field in typeof(PrintScheme).GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (IsReusableSetting(field.Name)) field.SetValue(result, field.GetValue(incoming));
            result.ReusableOnly = false;
            return result;
        }

        public static List<SchemeSettingChange> CompareSettings(PrintScheme current, PrintScheme incoming)
        {
            var left = current ?? new PrintScheme(); var right = incoming ?? new PrintScheme();
            var changes = new List<SchemeSettingChange>();
            foreach (var field in typeof(PrintScheme).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!IsReusableSetting(field.Name)) continue;
                // Values are compared as invariant-culture text with lists joined, so two lists
                // holding the same items in a different order count as a change.
                string before = FormatValue(field.GetValue(left)), after = FormatValue(field.GetValue(right));
                if (!string.Equals(before, after, StringComparison.Ordinal))
                    changes.Add(new SchemeSettingChange { Field = field.Name, Before = before, After = after });
            }
            return changes;
        }

        public static List<SchemeResourceIssue> ValidateResources(PrintScheme scheme, IEnumerable<string> availablePrinters, IEnumerable<string> availableStyles)
        {
            if (scheme == null) throw new ArgumentNullException("scheme");
            var issues = new List<SchemeResourceIssue>();
            // Names are matched ignoring case. A null list is treated as empty, which makes any
            // printer a missing resource.
            var printers = new HashSet<string>(availablePrinters ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var styles = new HashSet<string>(availableStyles ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // A blank or unknown printer is always an issue, while a plot style is checked only
            // when one is set.
            if (string.IsNullOrWhiteSpace(scheme.Printer) || !printers.Contains(scheme.Printer))
                issues.Add(new SchemeResourceIssue { Kind = "Printer", Name = scheme.Printer, Message = string.IsNullOrWhiteSpace(scheme.Printer) ? "请选择输出设备。" : "缺少输出设备：" + scheme.Printer });
            if (!string.IsNullOrWhiteSpace(scheme.PlotStyle) && !styles.Contains(scheme.PlotStyle))
                issues.Add(new SchemeResourceIssue { Kind = "PlotStyle", Name = scheme.PlotStyle, Message = "缺少打印样式：" + scheme.PlotStyle });
            return issues;
        }

        private static string FormatValue(object value)
        {
            var values = value as IEnumerable<string>;
            // A string is not an IEnumerable<string>, so plain strings go through Convert.ToString
            // rather than the join.
            return values == null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : string.Join("、", values);
        }
    }

    public sealed class SchemeSettingChange { public string Field, Before, After; }
    public sealed class SchemeResourceIssue { public string Kind, Name, Message; }

    /// <summary>原图文件指纹。</summary>
    public sealed class PrintSourceIdentity
    {
        public string Path; public long Length; public DateTime LastWriteUtc; public string Sha256;

        /// <summary>
        /// A cheap capture that does not read the file: Sha256 is left empty. It throws
        /// FileNotFoundException when the file is missing.
        /// </summary>
        public static PrintSourceIdentity CaptureMetadata(string path)
        {
            var file = new FileInfo(System.IO.Path.GetFullPath(path));
            if (!file.Exists) throw new FileNotFoundException("原图文件不存在。", path);
            return new PrintSourceIdentity { Path = file.FullName, Length = file.Length, LastWriteUtc = file.LastWriteTimeUtc, Sha256 = "" };
        }

        /// <summary>
        /// Reads the whole file once to hash it. FileShare.Read lets other readers continue but
        /// blocks writers while hashing. The hash is 64 lowercase hex characters with no
        /// separators.
        /// </summary>
        public static PrintSourceIdentity Capture(string path)
        {
            string full = System.IO.Path.GetFullPath(path);
            using (var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create()) return new PrintSourceIdentity {
                Path = full, Length = stream.Length, LastWriteUtc = File.GetLastWriteTimeUtc(full),
                Sha256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant() };
        }
    }

    public sealed class PrintTaskResumeIssue
    {
        /// <summary>
        /// The string fields start empty rather than null.
        /// </summary>
        public bool BlocksResume; public string SourceGuid = "", SheetId = "", Code = "", Message = "";
    }
}
