/*
 * Locates the plotter configuration folder from an AutoCAD system variable, and creates two
 * plotter files by copying an existing one found there. InstallPlotters takes the first non-empty
 * candidate among three names and copies it byte for byte to both target names. It then reports
 * which targets were written. PrintInfo holds a mode flag and six integer sizes and formats them
 * as labelled lines.
 */
using System;
using System.IO;
using Resources;

namespace App.BatchPrint
{
    /// <summary>
    /// The Installed flags are true only when CopyPlotter actually wrote that target.
    /// </summary>
    internal sealed class PdfPlotterSetup
    {
        public string Folder;
        public string SourcePlotter;
        public string ExactPlotterPath;
        public string BlueprintPlotterPath;
        public bool ExactInstalled;
        public bool BlueprintInstalled;
    }

    internal static class PlotterConfigInstaller
    {
        public const string ExactPlotterName = "Zalbebex Exact PDF.pc3";
        public const string BlueprintPlotterName = "Zalbebex Blueprint PDF.pc3";

        public static string GetPlotterFolder()
        {
            string root = Convert.ToString(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(LazyStrings.pH()));
            // Convert.ToString turns a null variable value into an empty string, so both cases
            // throw here.
            if (string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException(LazyStrings.ph());
            // Trailing separators are trimmed before the subfolder name is appended.
            return Path.Combine(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), LazyStrings.pI());
        }

        public static PdfPlotterSetup InstallPlotters(bool overwrite)
        {
            string folder = GetPlotterFolder();
            Directory.CreateDirectory(folder);

            string source = FindSourcePlotter(folder);
            // Thrown before any target is written.
            if (source == null) throw new FileNotFoundException(LazyStrings.pi());

            PdfPlotterSetup setup = new PdfPlotterSetup
            {
                Folder = folder,
                SourcePlotter = source,
                ExactPlotterPath = Path.Combine(folder, LazyStrings.LoadString484()),
                BlueprintPlotterPath = Path.Combine(folder, LazyStrings.LoadString443())
            };

            setup.ExactInstalled = CopyPlotter(source, setup.ExactPlotterPath, overwrite);
            // Both targets are copies of the same source, so in this code they differ only by file
            // name.
            setup.BlueprintInstalled = CopyPlotter(source, setup.BlueprintPlotterPath, overwrite);
            return setup;
        }

        public static bool PlotterFileExists(string fileName)
        {
            try { return File.Exists(Path.Combine(GetPlotterFolder(), fileName)); }
            catch { return false; }
        }

        private static string FindSourcePlotter(string folder)
        {
            foreach (string name in new[] { LazyStrings.pJ(), LazyStrings.pj(), LazyStrings.LoadString483() })
            {
                string path = Path.Combine(folder, name);
                // Candidates are tried in order, and zero-length files are passed over.
                if (File.Exists(path) && new FileInfo(path).Length > 0) return path;
            }

            return null;
        }

        private static bool CopyPlotter(string source, string target, bool overwrite)
        {
            // An existing non-empty target is kept unless overwrite is set, while an empty one is
            // always replaced. Returns false when the target is kept.
            if (File.Exists(target) && !overwrite && new FileInfo(target).Length > 0) return false;
            string tempPath = target + LazyStrings.Oz();
            // Any copy exception propagates out of InstallPlotters.
            File.Copy(source, tempPath, true);
            File.Copy(tempPath, target, true);
            File.Delete(tempPath);
            return true;
        }
    }

    public sealed class PrintInfo
    {
        public bool IsBlueprint;
        public int Width;
        public int Height;
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;

        /// <summary>
        /// Picks one of two labels depending on IsBlueprint.
        /// </summary>
        public string ModeName => this.IsBlueprint ? LazyStrings.pk() : LazyStrings.pK();

        public string Describe()
        {
            // Produces seven lines in a fixed order: mode, width, height, left, right, top,
            // bottom.
            return LazyStrings.pL() + this.ModeName
                + Environment.NewLine + LazyStrings.pl() + this.Width.ToString()
                + Environment.NewLine + LazyStrings.pM() + this.Height.ToString()
                + Environment.NewLine + LazyStrings.pm() + this.Left.ToString()
                + Environment.NewLine + LazyStrings.pN() + this.Right.ToString()
                + Environment.NewLine + LazyStrings.pn() + this.Top.ToString()
                + Environment.NewLine + LazyStrings.pO() + this.Bottom.ToString();
        }
    }
}
