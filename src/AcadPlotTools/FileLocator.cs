/*
 * Resolves a drawing reference to an existing file, and separately checks setup names against a
 * plot device. FindFile first tries a rooted aa as given. Next it tries the bare file name, plus a
 * .dwg form when there is no extension, under ab and then ac. Last it hands each candidate name to
 * the caller's ad resolver. HasMatchingName does not take part in the search.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace AcadPlotTools {
    public static class FileLocator {
        /// <summary>列出候选文件名：原名；没有扩展名时再加上 .dwg 的形式。</summary>
        public static IEnumerable<string> CandidateNames(string aa) {
            if (string.IsNullOrWhiteSpace(aa)) yield break;
            yield return aa;
            if (string.IsNullOrWhiteSpace(Path.GetExtension(aa)))
                yield return aa + ".dwg";
        }

        public static IEnumerable<string> EnumerateCandidates(string aa, string ab, string ac) {
            // Directory parts are dropped here, so 'x\plan' is tried as ab\plan, ac\plan,
            // ab\plan.dwg, then ac\plan.dwg.
            foreach (string ad in CandidateNames(Path.GetFileName(aa ?? string.Empty))) {
                yield return Path.Combine(ab, ad);
                yield return Path.Combine(ac, ad);
            }
        }

        public static string FindFile(string aa, string ab, string ac, Func<string, string> ad) {
            if (string.IsNullOrWhiteSpace(aa)) return null;

            if (Path.IsPathRooted(aa) && File.Exists(aa)) return aa;

            string ae = EnumerateCandidates(aa, ab, ac).FirstOrDefault(File.Exists);
            if (ae != null) return ae;

            // Unlike the folder search, ad receives the full aa and its .dwg form, directory parts
            // included.
            foreach (string af in CandidateNames(aa)) {
                string ag = ad(af);
                if (!string.IsNullOrWhiteSpace(ag) && File.Exists(ag)) return ag;
            }
            return null;
        }

        public static bool HasMatchingName(string aa, string ab, bool ac, bool ad) {
            if (string.IsNullOrWhiteSpace(aa) || string.IsNullOrWhiteSpace(ab)) return false;

            // 剥掉历史备忘尾巴
            int tail = aa.LastIndexOf("。打印机名", StringComparison.Ordinal);
            if (tail >= 0) aa = aa.Substring(0, tail);

            // The leading @ is dropped on both sides. The two PDF device spellings are added as
            // aliases of each other, so either spelling in aa matches.
            var aliases = new List<string> { ab.Trim().TrimStart('@') };
            if (aliases[0].Equals("DWGTO PDF.pc3", StringComparison.OrdinalIgnoreCase)) aliases.Add("DWG To PDF.pc3");
            if (aliases[0].Equals("DWG To PDF.pc3", StringComparison.OrdinalIgnoreCase)) aliases.Add("DWGTO PDF.pc3");
            // Both flags false also accept ' ctb.pss', and both true also accept ' ctb
            // scaled.pss'. For example, ac false with ad true needs '<device> ctb scaled.pss'.
            string suffix = ac
                ? (ad ? " ctb template-scaled.pss" : " ctb template.pss")
                : (ad ? " ctb scaled.pss" : string.Empty);

            // aa is a '&'-separated list, and one matching entry is enough.
            foreach (string af in aa.Split('&').Select(ag => ag.Trim().TrimStart('@'))) {
                foreach (string ag in aliases) {
                    if (af.Equals(ag + suffix, StringComparison.OrdinalIgnoreCase) ||
                        (!ac && !ad && af.Equals(ag + " ctb.pss", StringComparison.OrdinalIgnoreCase)) ||
                        (ac && ad && af.Equals(ag + " ctb scaled.pss", StringComparison.OrdinalIgnoreCase))) {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
