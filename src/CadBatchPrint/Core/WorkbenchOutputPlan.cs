/*
 * Turns the selected sheets of a PDF task into output groups, each holding one target PDF path
 * plus the sheet IDs and bookmark titles it will contain, in sheet order. Build validates the task
 * and resolves each sheet's output directory. It then derives a group key and file name from the
 * split mode and gives every new group a path that neither the occupancy check nor an earlier
 * group of the same plan already holds. EnsureTargetsAvailable re-checks the finished plan just
 * before writing and fails rather than renaming. The private helpers map directories, build safe
 * names and bookmarks, and format numbers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CadBatchPrint.Core
{
    /// <summary>按任务规划 PDF 输出文件及每个文件包含的图纸；目标已被占用时自动选用可用的文件名。</summary>
    public sealed class WorkbenchOutputPlan
    {
        /// <summary>
        /// Groups appear in the order their first sheet was reached; SheetCount is the number of
        /// selected sheets across all groups.
        /// </summary>
        public List<WorkbenchOutputGroup> Groups = new List<WorkbenchOutputGroup>();
        public int SheetCount;

        public static WorkbenchOutputPlan Build(PrintTaskDocument task, IDictionary<string, EffectiveSheetSettings> effectiveBySheetId,
            Func<string, bool> pathExists = null)
        {
            if (task == null) throw new ArgumentNullException("task");
            if (task.Settings == null) throw new ArgumentException("任务缺少输出设置。", "task");
            if (task.OutputKind != PrintTaskOutputKind.Pdf) throw new ArgumentException("PDF 输出规划器仅适用于 PDF 任务。", "task");
            // Modes: 0 gives one PDF per source drawing, 1 one per sheet, 2 groups by paper short
            // side, 3 by long×short size, 4 by plot scale, and 5 puts the whole set in one file.
            int mode = task.Settings.PdfSplitMode;
            if (mode < 0 || mode > 5) throw new ArgumentOutOfRangeException("mode", "无法识别 PDF 分组方式。");
            var plan = new WorkbenchOutputPlan();
            // Null entries and unselected sheets are dropped; the rest keep the Order sequence,
            // which drives the 1-based index used in names and default bookmarks.
            var selected = (task.Sheets ?? new List<PrintTaskSheet>()).Where(x => x != null && x.Selected).OrderBy(x => x.Order).ToList();
            // An empty selection returns an empty plan before the effective-settings map is
            // checked, so a null map is accepted in that case.
            if (selected.Count == 0) return plan;
            if (effectiveBySheetId == null) throw new ArgumentNullException("effectiveBySheetId");
            // Sheet IDs key both the effective-settings lookup and the group contents, so they
            // must be non-blank and unique under ordinal comparison.
            if (selected.Any(x => string.IsNullOrWhiteSpace(x.SheetId)) ||
                selected.Select(x => x.SheetId).Distinct(StringComparer.Ordinal).Count() != selected.Count)
                throw new ArgumentException("待输出图纸的标识为空或重复。", "task");
            var sources = new Dictionary<string, PrintTaskSource>(StringComparer.Ordinal);
            foreach (var source in task.Sources ?? new List<PrintTaskSource>())
            {
                // Sources without an ID are skipped, so any sheet pointing at one fails later with
                // a missing-source error.
                if (source == null || string.IsNullOrWhiteSpace(source.SourceGuid)) continue;
                if (sources.ContainsKey(source.SourceGuid)) throw new ArgumentException("任务图源标识重复。", "task");
                sources.Add(source.SourceGuid, source);
            }
            // A single merged file needs one directory, and preserving structure under a fixed
            // directory would spread sheets across subfolders, so this combination is rejected
            // before any sheet is processed.
            if (mode == 5 && !task.Settings.UseSourceDirectory && task.Settings.PreserveDirectoryStructure)
                throw new ArgumentException("整套合并为一个 PDF 时，请关闭保留目录结构并选择统一输出目录。", "task");
            var groups = new Dictionary<string, WorkbenchOutputGroup>(StringComparer.Ordinal);
            var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // When the caller passes no check, the real file system is used, and each resolved
            // directory is also rejected if a file sits at that path.
            bool testMode = pathExists == null;
            pathExists = pathExists ?? PathOccupied;
            string completeSetDirectory = null;
            int index = 0;
            foreach (var sheet in selected)
            {
                index++;
                PrintTaskSource source; EffectiveSheetSettings effective;
                if (!sources.TryGetValue(sheet.SourceGuid ?? "", out source))
                    throw new ArgumentException("待输出图纸没有对应的图源：" + sheet.SheetId, "task");
                if (!effectiveBySheetId.TryGetValue(sheet.SheetId, out effective) || effective == null)
                    throw new ArgumentException("待输出图纸缺少有效规格：" + sheet.SheetId, "effectiveBySheetId");
                // Paper sides are checked for every sheet, even when the mode does not use them in
                // the name.
                RequirePositive(effective.PagePaper.LongMm, "图纸长边");
                RequirePositive(effective.PagePaper.ShortMm, "图纸短边");
                string directory = ResolveDirectory(task.Settings, source);
                if (testMode && File.Exists(directory)) throw new IOException("输出目录位置已被文件占用：" + directory);
                string originalName = OriginalName(source);
                string key; string name;
                WorkbenchOutputGroup group;
                if (mode == 0) { key = "dwg|" + source.SourceGuid; name = originalName; }
                else if (mode == 1)
                {
                    key = "sheet|" + sheet.SheetId;
                    name = OutputFileNameTemplate.Render(task.Settings.SinglePdfNameTemplate, originalName, index,
                        sheet.DrawingNumber, sheet.DrawingName, effective.PaperLabel,
                        string.IsNullOrWhiteSpace(sheet.LayoutName) ? sheet.SpaceName : sheet.LayoutName);
                }
                else if (mode == 5)
                {
                    // The first sheet fixes the directory; any later sheet that resolves
                    // elsewhere, compared case-insensitively, aborts the plan.
                    if (completeSetDirectory == null) completeSetDirectory = directory;
                    else if (!string.Equals(completeSetDirectory, directory, StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException("整套图纸来自不同输出目录，请指定一个统一目录再合并。", "task");
                    key = "complete-set"; name = TaskName(task);
                }
                else
                {
                    string size;
                    if (mode == 2) size = "短边" + Number(effective.PagePaper.ShortMm, 3) + "mm";
                    else if (mode == 3) size = Number(effective.PagePaper.LongMm, 3) + "x" + Number(effective.PagePaper.ShortMm, 3) + "mm";
                    else { RequirePositive(effective.ScaleDenominator, "有效比例"); size = "1比" + Number(effective.ScaleDenominator, 6); }
                    // The upper-cased directory keeps same-sized sheets from different folders
                    // apart. For example, mode 3 with 420 by 297 mm pages gives the size
                    // "420x297mm" and the name TaskName_420x297mm.
                    key = "group|" + directory.ToUpperInvariant() + "|" + size;
                    name = TaskName(task) + "_" + size;
                }
                // Only the first sheet with a given key creates a group and picks its path; later
                // sheets with the same key are appended to it.
                if (!groups.TryGetValue(key, out group))
                {
                    string path = Path.GetFullPath(Path.Combine(directory, SafeName(name) + ".pdf"));
                    // A candidate counts as taken if this plan already reserved it
                    // (case-insensitive) or the occupancy check reports it, so two groups never
                    // receive the same file.
                    string available = UniqueOutputPath.NextAvailable(path,
                        candidate => reserved.Contains(candidate) || pathExists(candidate));
                    reserved.Add(available);
                    group = new WorkbenchOutputGroup { OutputPath = available };
                    groups.Add(key, group); plan.Groups.Add(group);
                }
                // SheetIds and BookmarkTitles grow together, one entry per sheet, which
                // EnsureTargetsAvailable later requires as equal counts.
                group.SheetIds.Add(sheet.SheetId);
                group.BookmarkTitles.Add(Bookmark(sheet, index));
            }
            plan.SheetCount = selected.Count;
            return plan;
        }

        /// <summary>开始输出前再次检查计划中的每个目标均完整且未被占用；不会自动改名。</summary>
        public void EnsureTargetsAvailable(Func<string, bool> pathExists = null)
        {
            pathExists = pathExists ?? PathOccupied;
            var reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in Groups)
            {
                // Groups are public and mutable, so each one is re-validated here: it needs a full
                // path and non-empty sheet and bookmark lists of equal length.
                if (group == null || string.IsNullOrWhiteSpace(group.OutputPath) || !IsFullPath(group.OutputPath) ||
                    group.SheetIds == null || group.BookmarkTitles == null || group.SheetIds.Count == 0 ||
                    group.SheetIds.Count != group.BookmarkTitles.Count)
                    throw new InvalidDataException("输出计划缺少路径、页面或书签对应关系。");
                string fullPath = Path.GetFullPath(group.OutputPath);
                // A path repeated within the plan, or already present as a file or directory,
                // stops the run; nothing is renamed at this stage.
                if (!reserved.Add(fullPath) || pathExists(fullPath))
                    throw new IOException("输出计划中的目标已被占用；请重新检查清单后再开始，不会自动改名：" + fullPath);
            }
        }

        /// <summary>
        /// With UseSourceDirectory set, the drawing's own folder is used and a full original path
        /// is required. Otherwise the fixed directory must be a full path, and with structure
        /// preserved the source folder's path below SourceRoot is appended. For example, root
        /// D:\Drawings and a drawing in D:\Drawings\A\B give E:\Out\A\B for output E:\Out.
        /// </summary>
        private static string ResolveDirectory(PrintScheme settings, PrintTaskSource source)
        {
            string sourceDirectory = SourceDirectory(source);
            if (settings.UseSourceDirectory)
            {
                if (sourceDirectory == null) throw new ArgumentException("未命名图纸“" + OriginalName(source) + "”需要指定输出目录。");
                return sourceDirectory;
            }
            if (string.IsNullOrWhiteSpace(settings.OutputDirectory) || !IsFullPath(settings.OutputDirectory))
                throw new ArgumentException("请选择有效的完整输出目录。");
            string fixedDirectory = Path.GetFullPath(settings.OutputDirectory);
            // Without a usable source folder or root, structure preservation falls back to the
            // fixed directory.
            if (!settings.PreserveDirectoryStructure || sourceDirectory == null || string.IsNullOrWhiteSpace(source.SourceRoot))
                return fixedDirectory;
            if (!IsFullPath(source.SourceRoot)) throw new ArgumentException("图源根目录必须是完整路径。");
            string sourceRoot = Path.GetFullPath(source.SourceRoot);
            if (SameDirectory(sourceRoot, sourceDirectory)) return fixedDirectory;
            // The trailing separator stops a sibling such as D:\Drawings2 from matching the root
            // D:\Drawings; a folder outside the root is an error.
            string rootPrefix = sourceRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!sourceDirectory.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("图纸所在目录不属于记录的图源根目录：" + source.DisplayName);
            string relative = sourceDirectory.Substring(rootPrefix.Length);
            return Path.GetFullPath(Path.Combine(fixedDirectory, relative));
        }

        private static string SourceDirectory(PrintTaskSource source)
        {
            // Returns null for blank or relative paths, which callers treat as a drawing with no
            // folder of its own.
            if (string.IsNullOrWhiteSpace(source.OriginalPath) || !IsFullPath(source.OriginalPath)) return null;
            return Path.GetDirectoryName(Path.GetFullPath(source.OriginalPath));
        }

        private static bool SameDirectory(string first, string second)
        {
            return string.Equals(first.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                                 second.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                                 StringComparison.OrdinalIgnoreCase);
        }

        private static string OriginalName(PrintTaskSource source)
        {
            // Prefers the original path over the display name, strips the extension, and falls
            // back to a fixed placeholder when nothing is left.
            string path = string.IsNullOrWhiteSpace(source.OriginalPath) ? source.DisplayName : source.OriginalPath;
            string name = Path.GetFileNameWithoutExtension(path ?? "");
            return string.IsNullOrWhiteSpace(name) ? "未命名图纸" : name;
        }

        private static string TaskName(PrintTaskDocument task)
        {
            return string.IsNullOrWhiteSpace(task.Name) ? "成套图纸" : task.Name;
        }

        private static string Bookmark(PrintTaskSheet sheet, int index)
        {
            // The title is the number and name joined by a space, or whichever one exists;
            // otherwise it is the zero-padded position, such as 第007张 for index 7.
            string number = (sheet.DrawingNumber ?? "").Trim();
            string name = (sheet.DrawingName ?? "").Trim();
            if (number.Length > 0 && name.Length > 0) return number + " " + name;
            if (number.Length > 0) return number;
            return name.Length > 0 ? name : "第" + index.ToString("000", CultureInfo.InvariantCulture) + "张";
        }

        private static string SafeName(string name)
        {
            // Reuses the template renderer with only the {dwg} placeholder, so plan file names go
            // through the same processing as rendered names.
            string safe = OutputFileNameTemplate.Render("{dwg}", name, 1, "", "", "", "");
            // Windows device names are judged on the part before the first dot, ignoring case:
            // CON, PRN, AUX, NUL, COM1–COM9 and LPT1–LPT9. For example, "con.backup" becomes
            // "_con.backup".
            string stem = safe.Split('.')[0].ToUpperInvariant();
            bool upperReserved = stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL" ||
                                 (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) &&
                                  stem[3] >= '1' && stem[3] <= '9');
            if (upperReserved) safe = "_" + safe;
            return safe;
        }

        private static string Number(double value, int decimals)
        {
            // Rounds, then prints up to the given number of decimals with no trailing zeros in
            // invariant culture: 297.0004 with 3 decimals gives "297", and 210.5 gives "210.5".
            return Math.Round(value, decimals).ToString("0." + new string('#', decimals), CultureInfo.InvariantCulture);
        }

        private static bool PathOccupied(string path) { return File.Exists(path) || Directory.Exists(path); }

        private static bool IsFullPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            // Accepts only drive-letter paths with a separator, such as C:\x, or UNC paths with at
            // least a server and a share. C:x, a bare \\server and a rooted \x do not count as
            // full.
            if (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/')) return true;
            if (path.StartsWith("\\\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
                return path.TrimStart('\\', '/').Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Length >= 2;
            return false;
        }

        private static void RequirePositive(double value, string label)
        {
            // NaN is not <= 0, so it needs its own check.
            if (value <= 0 || double.IsNaN(value) || double.IsInfinity(value)) throw new ArgumentException(label + "必须是有效正数。");
        }
    }
}
