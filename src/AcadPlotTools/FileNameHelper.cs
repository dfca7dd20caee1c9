/*
 * Finds a free path by inserting ' (n)' before the extension, counting n up from 1, and uses ab as
 * the existence test, or File.Exists by default.
 */
using System;
using System.IO;

namespace AcadPlotTools {
    internal static class FileNameHelper {
        public static string GetUniqueFileName(string aa, Func<string, bool> ab = null) {
            if (string.IsNullOrWhiteSpace(aa)) return aa;
            ab = ab ?? System.IO.File.Exists;
            if (!ab(aa)) return aa;
            // If plan.dwg and plan (1).dwg are both taken, the result is plan (2).dwg.
            string ac = System.IO.Path.GetDirectoryName(aa) ?? string.Empty;
            string ad = System.IO.Path.GetFileNameWithoutExtension(aa);
            string ae = System.IO.Path.GetExtension(aa);
            for (int ah = 1; ah < int.MaxValue; ah++) {
                string ai = System.IO.Path.Combine(ac, string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} ({1}){2}", ad, ah, ae));
                if (!ab(ai)) return ai;
            }
            throw new System.IO.IOException("无法为输出路径生成不冲突的名称: " + aa);
        }
    }
}
