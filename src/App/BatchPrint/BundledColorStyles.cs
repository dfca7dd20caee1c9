/*
 * Installs plot style tables embedded in the assembly into a subfolder of the plotter
 * configuration folder. For each bundled style, an existing file is kept unless overwrite is set
 * or its SHA-256 matches the hash recorded for that name. A matching file is backed up once and
 * then replaced even without overwrite. Each resource is streamed to a temporary file and then
 * copied over the target. The returned result lists which files were written and which were left
 * alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Resources;

namespace App.BatchPrint
{
    /// <summary>
    /// CopiedFiles lists the paths written, and ExistingFiles lists the paths left unchanged.
    /// </summary>
    internal sealed class CtbInstallResult
    {
        public string Folder;
        public readonly List<string> CopiedFiles = new List<string>();
        public readonly List<string> ExistingFiles = new List<string>();
    }

    internal static class PlotStyleInstaller
    {
        public const string OriginalColorStyle = "春晖原色.ctb";
        public const string ColorLineweightStyle = "春晖彩色线宽.ctb";
        public const string MonochromeStyle = "春晖黑白.ctb";
        public const string BlueprintStyle = "春晖蓝图.ctb";
        public const string FadedMonochromeStyle = "春晖黑白淡显50%.ctb";

        private sealed class PlotStyleResource
        {
            public string FileName;
            public string ResourceName;
        }

        /// <summary>
        /// Pairs each target file name with its manifest resource name; styles are installed in
        /// this order.
        /// </summary>
        private static readonly PlotStyleResource[] BundledStyles = new[]
        {
            new PlotStyleResource { FileName = LazyStrings.pa(), ResourceName = LazyStrings.pB() },
            new PlotStyleResource { FileName = LazyStrings.pb(), ResourceName = LazyStrings.pC() },
            new PlotStyleResource { FileName = LazyStrings.LoadString502(), ResourceName = LazyStrings.pc() },
            new PlotStyleResource { FileName = LazyStrings.pD(), ResourceName = LazyStrings.pd() },
            new PlotStyleResource { FileName = LazyStrings.pE(), ResourceName = LazyStrings.pe() }
        };

        /// <summary>
        /// Only four of the five bundled names have an entry. The first style never counts as a
        /// known version, so it is replaced only with overwrite.
        /// </summary>
        private static readonly Dictionary<string, string> KnownHashes = new Dictionary<string, string>
        {
            { LazyStrings.pb(), LazyStrings.pF() },
            { LazyStrings.LoadString502(), LazyStrings.pf() },
            { LazyStrings.pD(), LazyStrings.pG() },
            { LazyStrings.pE(), LazyStrings.pg() }
        };

        public static string GetPlotStyleFolder()
        {
            // Throws whatever GetPlotterFolder throws when the plotter folder cannot be resolved.
            return Path.Combine(PlotterConfigInstaller.GetPlotterFolder(), LazyStrings.PZ());
        }

        public static CtbInstallResult InstallPlotStyles(bool overwrite)
        {
            string folder = GetPlotStyleFolder();
            Directory.CreateDirectory(folder);
            CtbInstallResult result = new CtbInstallResult { Folder = folder };
            Assembly assembly = Assembly.GetExecutingAssembly();
            foreach (PlotStyleResource style in BundledStyles)
            {
                string target = Path.Combine(folder, style.FileName);
                bool knownVersion = File.Exists(target) && MatchesKnownHash(target, style.FileName);
                // A missing file, overwrite set, or a hash match all lead to writing. Otherwise
                // the file is recorded as existing and skipped.
                if (File.Exists(target) && !overwrite && !knownVersion)
                {
                    result.ExistingFiles.Add(target);
                    continue;
                }
                if (knownVersion)
                {
                    string backup = target + LazyStrings.Pz();
                    // An existing backup is never overwritten, so the first backed-up copy is
                    // kept. Files replaced only because of overwrite get no backup.
                    if (!File.Exists(backup)) File.Copy(target, backup);
                }
                using (Stream source = assembly.GetManifestResourceStream(style.ResourceName))
                {
                    // Throwing here abandons the remaining styles and returns no result, while
                    // files already copied stay in place.
                    if (source == null) throw new FileNotFoundException(LazyStrings.pA() + style.FileName);
                    // The resource is read fully into the temporary file first, so a failed read
                    // leaves the target untouched.
                    string tempPath = target + LazyStrings.Oz();
                    try
                    {
                        using (FileStream output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                            source.CopyTo(output);
                        File.Copy(tempPath, target, true);
                    }
                    finally
                    {
                        // Errors while deleting the temporary file are swallowed so they do not
                        // mask the copy's outcome.
                        try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                    }
                }
                result.CopiedFiles.Add(target);
            }
            return result;
        }

        /// <summary>
        /// Returns false for names without a recorded hash. The hex text from BitConverter, after
        /// the Replace, is compared with the expected hash ignoring case.
        /// </summary>
        private static bool MatchesKnownHash(string path, string fileName)
        {
            string expectedHash;
            if (!KnownHashes.TryGetValue(fileName, out expectedHash)) return false;
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace(LazyStrings.LookupString945(), LazyStrings.GetString42()), expectedHash, StringComparison.OrdinalIgnoreCase);
        }

        public static bool PlotStyleExists(string fileName)
        {
            // Any exception, including an unresolved plotter folder, yields false.
            try { return File.Exists(Path.Combine(GetPlotStyleFolder(), fileName)); }
            catch { return false; }
        }
    }
}
