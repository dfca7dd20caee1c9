/*
 * Finds the active AutoCAD profile's Plotters folder and creates two PDF plotter configurations
 * there by copying a stock PDF PC3 file. Install takes the first non-empty source from a fixed
 * preference list, copies it to the exact and blueprint names, and reports the chosen source and
 * whether each copy was written.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;

namespace CadBatchPrint.Core
{
    internal sealed class DedicatedPlotterInstallResult
    {
        public string PlotterDirectory;
        public string SourcePath;
        public string ExactPath;
        public string BlueprintPath;
        public bool ExactCreated;
        public bool BlueprintCreated;
    }

    internal static class DedicatedPlotterService
    {
        public const string ExactName = "Zalbebex Exact PDF.pc3";
        public const string BlueprintName = "Zalbebex Blueprint PDF.pc3";

        public static string CurrentPlotterDirectory()
        {
            // ROAMABLEROOTPREFIX is the active profile's roaming support root; an empty value
            // throws here, which Exists turns into false.
            string prefix = Convert.ToString(Application.GetSystemVariable("ROAMABLEROOTPREFIX"));
            if (string.IsNullOrWhiteSpace(prefix)) throw new InvalidOperationException("AutoCAD 未返回当前配置的漫游目录。");
            return Path.Combine(prefix.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), "Plotters");
        }

        public static DedicatedPlotterInstallResult Install(bool overwrite)
        {
            string directory = CurrentPlotterDirectory();
            Directory.CreateDirectory(directory);
            string source = FindSource(directory);
            if (source == null) throw new FileNotFoundException("未找到 AutoCAD 官方 PDF PC3（优先使用 High Quality Print）。");
            var result = new DedicatedPlotterInstallResult {
                PlotterDirectory = directory,
                SourcePath = source,
                ExactPath = Path.Combine(directory, ExactName),
                BlueprintPath = Path.Combine(directory, BlueprintName)
            };
            result.ExactCreated = Copy(source, result.ExactPath, overwrite);
            result.BlueprintCreated = Copy(source, result.BlueprintPath, overwrite);
            return result;
        }

        public static bool Exists(string name)
        {
            try { return File.Exists(Path.Combine(CurrentPlotterDirectory(), name)); }
            catch { return false; }
        }

        private static string FindSource(string directory)
        {
            // Names are tried in order, so High Quality Print wins when present and a zero-length
            // file is passed over.
            foreach (string name in new[] { "AutoCAD PDF (High Quality Print).pc3", "AutoCAD PDF (General Documentation).pc3", "DWG To PDF.pc3" })
            {
                string path = Path.Combine(directory, name);
                if (File.Exists(path) && new FileInfo(path).Length > 0) return path;
            }
            return null;
        }

        private static bool Copy(string source, string target, bool overwrite)
        {
            // An existing non-empty target is kept unless overwrite is set, while a zero-length
            // target is always replaced. The return is true only when a copy was made.
            if (File.Exists(target) && !overwrite && new FileInfo(target).Length > 0) return false;
            string temp = target + ".tmp";
            // The source goes to a .tmp file first, and that complete copy is then copied over the
            // target.
            File.Copy(source, temp, true);
            File.Copy(temp, target, true);
            File.Delete(temp);
            return true;
        }
    }
}
