/*
 * Stores one on/off flag as a text file under the application-data folder returned by
 * WorkbenchTestEnvironment. SaveEnabled writes "1" or "0", and LoadEnabled reads it back. A
 * missing file, any other content or an I/O error reads as off. Both methods swallow exceptions,
 * so callers never see a failure.
 */
using System;
using System.IO;

namespace CadBatchPrint.Core
{
    internal static class AutoOpenFontRepairSettingsStore
    {
        private static string FilePath
        {
            get
            {
                return Path.Combine(
                    WorkbenchTestEnvironment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Zalbebex",
                    "CadBatchPrint",
                    "auto-open-font-repair.txt");
            }
        }

        public static bool LoadEnabled()
        {
            try
            {
                // Trim lets content such as "1\n" or " 1 " still count as enabled.
                return File.Exists(FilePath)
                    && string.Equals(File.ReadAllText(FilePath).Trim(), "1", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        public static void SaveEnabled(bool enabled)
        {
            try
            {
                string dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(FilePath, enabled ? "1" : "0");
            }
            catch
            {
                // 设置保存失败不影响批量处理主流程。
            }
        }
    }
}
