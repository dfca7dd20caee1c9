/*
 * Copies five CTB plot style tables embedded in the assembly into the Plot Styles folder under the
 * current profile's plotter directory. Install keeps an existing file unless overwrite is set or
 * the file's SHA-256 matches a known earlier built-in copy, in which case it backs that file up
 * once and replaces it. The result lists which targets were written and which were left untouched,
 * and Exists lets callers check for one style by file name without throwing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;

namespace CadBatchPrint.Core
{
    internal sealed class DedicatedPlotStyleInstallResult
    {
        public string PlotStyleDirectory;
        /// <summary>
        /// Targets written by Install, in the order of the Assets array.
        /// </summary>
        public readonly List<string> CreatedPaths = new List<string>();
        public readonly List<string> ExistingPaths = new List<string>();
    }

    internal static class DedicatedPlotStyleService
    {
        public const string OriginalName = "春晖原色.ctb";
        public const string ColorWeightName = "春晖彩色线宽.ctb";
        public const string MonochromeName = "春晖黑白.ctb";
        public const string BlueprintName = "春晖蓝图.ctb";
        public const string Monochrome50Name = "春晖黑白淡显50%.ctb";

        private sealed class StyleAsset
        {
            public string FileName;
            public string ResourceName;
        }

        /// <summary>
        /// Pairs each installed file name with the manifest resource copied into it; Install walks
        /// this array in order.
        /// </summary>
        private static readonly StyleAsset[] Assets = new[] {
            new StyleAsset { FileName = OriginalName, ResourceName = "CadBatchPrint.Resources.PlotStyles.ZalbebexOriginal.ctb" },
            new StyleAsset { FileName = ColorWeightName, ResourceName = "CadBatchPrint.Resources.PlotStyles.ZalbebexColorWeight.ctb" },
            new StyleAsset { FileName = MonochromeName, ResourceName = "CadBatchPrint.Resources.PlotStyles.ZalbebexMonochrome.ctb" },
            new StyleAsset { FileName = BlueprintName, ResourceName = "CadBatchPrint.Resources.PlotStyles.ZalbebexBlueprint.ctb" },
            new StyleAsset { FileName = Monochrome50Name, ResourceName = "CadBatchPrint.Resources.PlotStyles.ZalbebexMonochrome50.ctb" }
        };

        // 上一版自动创建的春晖 CTB。只有文件字节与旧版内置资源完全一致时才允许升级，绝不覆盖用户自己的 CTB。
        private static readonly Dictionary<string, string> LegacyHashes = new Dictionary<string, string> {
            { ColorWeightName, "7AC1FFE23BB67CC2F9678FD2A1EEC32A9DB53B1C696E90835B5FDCA17AE68D85" },
            { MonochromeName, "3B3FA576C838B2A4D815C605C36531343BF8624EBAE7AD2B2B3A2832522862D9" },
            { BlueprintName, "03BEF857236F2374D06D06CB78CE13D9E96AA7E813B36B9DAF31600ACBDA5BF8" },
            { Monochrome50Name, "C4B4F413470B13E47727F0E89B0D452975172749E34F492286560D2163B20204" }
        };

        private static bool IsLegacyDefault(string path, string name)
        {
            string expected;
            // Names with no stored hash, such as the original-color style, are never treated as
            // legacy, so only overwrite replaces them.
            if (!LegacyHashes.TryGetValue(name, out expected)) return false;
            using (var stream = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                // BitConverter gives uppercase hex pairs joined by hyphens; dropping the hyphens
                // yields the 64-character form stored in LegacyHashes, compared ignoring case.
                return string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), expected, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static string CurrentPlotStyleDirectory()
        {
            return Path.Combine(DedicatedPlotterService.CurrentPlotterDirectory(), "Plot Styles");
        }

        public static DedicatedPlotStyleInstallResult Install(bool overwrite)
        {
            string directory = CurrentPlotStyleDirectory();
            Directory.CreateDirectory(directory);
            var result = new DedicatedPlotStyleInstallResult { PlotStyleDirectory = directory };
            var assembly = Assembly.GetExecutingAssembly();
            foreach (var asset in Assets)
            {
                string target = Path.Combine(directory, asset.FileName);
                bool legacyDefault = File.Exists(target) && IsLegacyDefault(target, asset.FileName);
                if (File.Exists(target) && !overwrite && !legacyDefault) { result.ExistingPaths.Add(target); continue; }

                if (legacyDefault)
                {
                    string backup = target + ".before-1.1.53.bak";
                    // The backup is made only once; a later upgrade keeps the first backup instead
                    // of overwriting it.
                    if (!File.Exists(backup)) File.Copy(target, backup, false);
                }
                using (var stream = assembly.GetManifestResourceStream(asset.ResourceName))
                {
                    // A missing resource aborts the whole install, while assets earlier in the
                    // array stay written.
                    if (stream == null) throw new FileNotFoundException("插件内缺少打印样式资源：" + asset.FileName);
                    string temp = target + ".tmp";
                    try
                    {
                        using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                            stream.CopyTo(output);
                        // The resource is fully written to a .tmp file before being copied over
                        // the target, and the finally block removes the temp whether or not the
                        // copy succeeded.
                        File.Copy(temp, target, true);
                    }
                    finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
                }
                result.CreatedPaths.Add(target);
            }
            return result;
        }

        public static bool Exists(string name)
        {
            // Any failure, including the plotter directory lookup throwing, reads as not present.
            try { return File.Exists(Path.Combine(CurrentPlotStyleDirectory(), name)); }
            catch { return false; }
        }
    }
}
