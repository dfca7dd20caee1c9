/*
 * Treats a drawing path and the two sidecar paths formed by appending .print-task.json and
 * .print-logs as one unit. AnyCandidateExists checks all three paths. ResolveUniqueFileName uses
 * it to pick a name for which none of the three is taken. MoveWithCompanion moves the drawing and
 * its sidecars to another folder and keeps the file name.
 */
using System;
using System.IO;

namespace AcadPlotTools {
    public static class PathHelper {
        public static string AddPrimarySuffix(string aa) {
            return aa + ".print-task.json";
        }

        public static string AddSecondarySuffix(string aa) {
            return aa + ".print-logs";
        }

        public static string[] CandidatePaths(string aa) {
            return new[] {
                aa,
                AddPrimarySuffix(aa),
                AddSecondarySuffix(aa)
            };
        }

        public static bool AnyCandidateExists(string aa, Func<string, bool> ab = null) {
            // By default a path counts as taken whether a file or a directory is there.
            ab = ab ?? (ad => System.IO.File.Exists(ad) || System.IO.Directory.Exists(ad));
            foreach (string ae in CandidatePaths(aa))
                if (ab(ae)) return true;
            return false;
        }

        /// <summary>
        /// 返回一个与现有文件及其 sidecar 均不冲突的目标路径；冲突时在扩展名之前追加 " (n)"。
        /// </summary>
        public static string ResolveUniqueFileName(string aa, Func<string, bool> ab = null) {
            // plan (1).dwg is skipped even when only plan (1).dwg.print-logs exists.
            return FileNameHelper.GetUniqueFileName(aa, ad => AnyCandidateExists(ad, ab));
        }

        /// <summary>
        /// 连同 sidecar 一起把文件移到另一父目录；失败时尽力回滚已移动的 sidecar 后重新抛出。
        /// </summary>
        public static void MoveWithCompanion(string aa, string ab) {
            aa = System.IO.Path.GetFullPath(aa);
            ab = System.IO.Path.GetFullPath(ab);
            if (string.Equals(aa, ab, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("目的地与原路径相同。");
            if (!string.Equals(System.IO.Path.GetFileName(aa), System.IO.Path.GetFileName(ab), StringComparison.Ordinal))
                throw new ArgumentException("只能替换父目录，不能改变 DWG 文件名。");
            // Both paths must share a root, so every move below stays on one volume.
            if (!string.Equals(System.IO.Path.GetPathRoot(aa), System.IO.Path.GetPathRoot(ab), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("v1 只支持同一驱动器或 UNC 前缀内的重命名；跨卷会退化为非原子的复制删除。");
            // The .print-logs path must already exist as a file beside the drawing.
            if (!System.IO.File.Exists(aa) || !System.IO.File.Exists(AddSecondarySuffix(aa)))
                throw new System.IO.FileNotFoundException("任务上下文与 DWG 必须成对存在。", aa);
            if (AnyCandidateExists(ab))
                throw new System.IO.IOException("目标 sidecar 已存在: " + ab);

            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(ab));
            bool movedLogs = false;
            bool movedJson = false;
            try {
                // The moves run in this order: the .print-task.json path, only when it is a
                // directory, then the .print-logs file, then the drawing. Because the drawing
                // moves last, a failure at any step leaves it in place.
                if (System.IO.Directory.Exists(AddPrimarySuffix(aa))) {
                    System.IO.Directory.Move(AddPrimarySuffix(aa), AddPrimarySuffix(ab));
                    movedLogs = true;
                }
                System.IO.File.Move(AddSecondarySuffix(aa), AddSecondarySuffix(ab));
                movedJson = true;
                System.IO.File.Move(aa, ab);
            } catch {
                if (movedJson) {
                    try { System.IO.File.Move(AddSecondarySuffix(ab), AddSecondarySuffix(aa)); } catch { }
                }
                if (movedLogs) {
                    try { System.IO.Directory.Move(AddPrimarySuffix(ab), AddPrimarySuffix(aa)); } catch { }
                }
                throw;
            }
        }
    }
}
