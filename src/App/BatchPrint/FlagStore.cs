/*
 * Keeps an on/off switch as a small text file under the roaming application-data folder. The flag
 * counts as set only when the file exists and its trimmed text matches the on value, ignoring
 * case. Any other content or any read error means off. SetFlag creates the folder and overwrites
 * the file, and it ignores failures.
 */
using System;
using System.IO;
using AcadPlotTools;
using Resources;

namespace App.BatchPrint
{
    internal static class FlagStore
    {
        private static string GetFlagPath()
        {
            return Path.Combine(EnvironmentPaths.GetSpecialFolderPath(Environment.SpecialFolder.ApplicationData), LazyStrings.AppDataRootFolder(),
                LazyStrings.AppDataSubFolder(), LazyStrings.AutoFixFlagFileName());
        }

        public static bool IsFlagSet()
        {
            try
            {
                return File.Exists(GetFlagPath()) && string.Equals(File.ReadAllText(GetFlagPath()).Trim(), LazyStrings.FlagOnValue(), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public static void SetFlag(bool enabled)
        {
            try
            {
                var directory = Path.GetDirectoryName(GetFlagPath());
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(GetFlagPath(), enabled ? LazyStrings.FlagOnValue() : LazyStrings.LookupString918());
            }
            catch { }
        }
    }
}
