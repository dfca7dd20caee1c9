/*
 * Treats a DWG file together with its sibling assets folder and manifest file as one delivery
 * unit. NextAvailable reuses the numbered-name search, but a name counts as taken when any of the
 * three paths exists as a file or directory. Publish validates a staged unit and moves it into
 * place in a fixed order: assets, then manifest, then drawing. If a later step throws, it moves
 * back what it has already moved.
 */
using System;
using System.IO;

namespace CadBatchPrint.Core
{
    public static class WorkbenchDwgDelivery
    {
        /// <summary>
        /// Companion names are built by appending to the full path: drawing.dwg gives
        /// drawing.dwg_assets and drawing.dwg.assets.json.
        /// </summary>
        public static string AssetsPath(string dwgPath) { return dwgPath + "_assets"; }
        public static string ManifestPath(string dwgPath) { return dwgPath + ".assets.json"; }
        public static string[] Paths(string dwgPath)
        {
            return new[] { dwgPath, AssetsPath(dwgPath), ManifestPath(dwgPath) };
        }
        public static bool IsOccupied(string dwgPath, Func<string, bool> exists = null)
        {
            if (exists == null) exists = p => File.Exists(p) || Directory.Exists(p);
            foreach (var path in Paths(dwgPath)) if (exists(path)) return true;
            return false;
        }
        public static string NextAvailable(string desiredDwgPath, Func<string, bool> exists = null)
        {
            return UniqueOutputPath.NextAvailable(desiredDwgPath, p => IsOccupied(p, exists));
        }

        // 这里只移动完整资源包，不再改写图纸内容。
        public static void Publish(string stagedDwgPath, string targetDwgPath)
        {
            stagedDwgPath = Path.GetFullPath(stagedDwgPath);
            targetDwgPath = Path.GetFullPath(targetDwgPath);
            if (string.Equals(stagedDwgPath, targetDwgPath, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("DWG 暂存路径不能与交付路径相同。");
            // The names must match exactly, including case, because the companion paths are
            // derived from the drawing name.
            if (!string.Equals(Path.GetFileName(stagedDwgPath), Path.GetFileName(targetDwgPath), StringComparison.Ordinal))
                throw new ArgumentException("暂存 DWG 必须使用审阅后的最终文件名，以保持相对附图路径。");
            // The same root keeps every move on one volume, since Directory.Move cannot cross
            // volumes.
            if (!string.Equals(Path.GetPathRoot(stagedDwgPath), Path.GetPathRoot(targetDwgPath), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("DWG 资源包必须先暂存到交付目录所在磁盘。");
            if (!File.Exists(stagedDwgPath) || !File.Exists(ManifestPath(stagedDwgPath)))
                throw new FileNotFoundException("DWG 或附图冻结清单缺失，未交付。", stagedDwgPath);
            if (IsOccupied(targetDwgPath))
                throw new IOException("DWG 或配套资源路径已被占用，请重新检查导出清单：" + targetDwgPath);
            Directory.CreateDirectory(Path.GetDirectoryName(targetDwgPath));
            var movedAssets = false;
            var movedManifest = false;
            try
            {
                // The assets folder is optional, but the manifest and the drawing were required
                // above.
                if (Directory.Exists(AssetsPath(stagedDwgPath)))
                {
                    Directory.Move(AssetsPath(stagedDwgPath), AssetsPath(targetDwgPath));
                    movedAssets = true;
                }
                File.Move(ManifestPath(stagedDwgPath), ManifestPath(targetDwgPath));
                movedManifest = true;
                File.Move(stagedDwgPath, targetDwgPath);
            }
            catch
            {
                // Rollback errors are swallowed so that the original exception is the one
                // rethrown. The drawing needs no rollback because its move is the last step.
                if (movedManifest) try { File.Move(ManifestPath(targetDwgPath), ManifestPath(stagedDwgPath)); } catch { }
                if (movedAssets) try { Directory.Move(AssetsPath(targetDwgPath), AssetsPath(stagedDwgPath)); } catch { }
                throw;
            }
        }
    }
}
