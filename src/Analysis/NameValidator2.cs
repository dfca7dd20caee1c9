using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Resources;

namespace Analysis
{
    /// <summary>
    /// 图签标题与标签文本的保守校验。
    /// </summary>
    internal static class NameValidator2
    {
        /// <summary>
        /// Matched as case-insensitive substrings. A hit rejects a name only when the text also has
        /// at least three CJK ideographs.
        /// </summary>
        private static readonly string[] DescriptiveTerms = new[]
        {
            LazyStrings.xw(),
            LazyStrings.aAn(),
            LazyStrings.aAO(),
            LazyStrings.aAo(),
            LazyStrings.aAP(),
            LazyStrings.aAp(),
            LazyStrings.aAQ(),
            LazyStrings.aAq(),
            LazyStrings.aAR(),
            LazyStrings.aAr(),
            LazyStrings.aAS(),
            LazyStrings.aAs(),
            LazyStrings.aAT(),
            LazyStrings.Yg(),
            LazyStrings.aAt()
        };
        /// <summary>
        /// Compared after upper-casing. A prefix match counts, so any text that starts with one of
        /// these words is treated as a label.
        /// </summary>
        private static readonly string[] LabelWords = new[]
        {
            LazyStrings.aAU(),
            LazyStrings.aAu(),
            LazyStrings.aAV(),
            LazyStrings.aAv(),
            LazyStrings.zg(),
            LazyStrings.aAW(),
            LazyStrings.aAw(),
            LazyStrings.aAX(),
            LazyStrings.aAx(),
            LazyStrings.aAY(),
            LazyStrings.aAy(),
            LazyStrings.aAZ(),
            LazyStrings.aAz(),
            LazyStrings.aaA(),
            LazyStrings.aaa(),
            LazyStrings.aaB(),
            LazyStrings.aab(),
            LazyStrings.aaC(),
            LazyStrings.RO(),
            LazyStrings.Yp(),
            LazyStrings.LoadString729(),
            LazyStrings.aac(),
            LazyStrings.zt(),
            LazyStrings.Ro(),
            LazyStrings.zD(),
            LazyStrings.zs(),
            LazyStrings.XH(),
            LazyStrings.zU(),
            LazyStrings.zu(),
            LazyStrings.zW(),
            LazyStrings.zw(),
            LazyStrings.zX(),
            LazyStrings.zV(),
            LazyStrings.zv(),
            LazyStrings.zx(),
            LazyStrings.zY(),
            LazyStrings.Xh(),
            LazyStrings.zT(),
            LazyStrings.Xf(),
            LazyStrings.Yr(),
            LazyStrings.XG(),
            LazyStrings.Xg(),
            LazyStrings.Yq(),
            LazyStrings.aaD(),
            LazyStrings.zS(),
            LazyStrings.aAQ(),
            LazyStrings.aad(),
            LazyStrings.aaE(),
            LazyStrings.aae()
        };

        /// <summary>
        /// A name must be 1 to 48 characters after cleaning and must contain at least one digit.
        /// Each check below only rejects, so their order affects cost, not the result.
        /// </summary>
        internal static bool IsPlausibleName(string n)
        {
            string o = Clean(n);
            if (o.Length == 0 || o.Length > 48 || !o.Any(char.IsDigit))
            {
                return false;
            }
            if (ContainsKeyword(o) || IsSpecification(o))
            {
                return false;
            }
            if (IsLabelWord(o))
            {
                return false;
            }
            if (Regex.IsMatch(o, LazyStrings.aAe()))
            {
                return false;
            }

            // This stripped copy is used only for the next pattern test. The later checks still
            // run on the original text.
            string p = Regex.Replace(o, LazyStrings.zj(), string.Empty);
            if (Regex.IsMatch(p, LazyStrings.aAF()))
            {
                return false;
            }
            if (o.EndsWith(LazyStrings.LookupString993(), StringComparison.Ordinal) ||
                o.Contains(LazyStrings.GetString419()) ||
                o.Contains(LazyStrings.LoadString489()) ||
                o.Contains(LazyStrings.LookupString938()) ||
                o.Contains(LazyStrings.vg()))
            {
                return false;
            }

            string q = Regex.Replace(o, LazyStrings.zj(), LazyStrings.GetString42());
            if (Regex.IsMatch(q, LazyStrings.aAf()) || Regex.IsMatch(q, LazyStrings.aAG()))
            {
                return false;
            }

            // Counts characters in U+4E00..U+9FFF, the CJK Unified Ideographs block. Ideographs
            // outside this block are not counted.
            int r = q.Count(c => c >= '\u4E00' && c <= '\u9FFF');
            if (DescriptiveTerms.Any(s => q.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) && r >= 3)
            {
                return false;
            }
            // Long text with many ideographs reads as a description rather than a code. For
            // example, 15 characters with 5 ideographs is rejected.
            if (q.Length > 14 && r > 4)
            {
                return false;
            }
            return true;
        }

        internal static bool IsPlausibleNameScored(string n, double o, double p)
        {
            // NaN must be rejected explicitly. Every comparison with NaN is false, so NaN would
            // pass the range test below.
            if (double.IsNaN(o) || double.IsNaN(p))
            {
                return false;
            }
            // The small margins above 1 and below 0 let values that are 1 or 0 with rounding error
            // pass. The text checks run only after the scores are in range.
            if (o < 0.55 || o > 1.001 || p < -0.001 || p > 0.28)
            {
                return false;
            }
            return IsPlausibleName(n);
        }

        internal static bool IsPlausibleLabel(string n)
        {
            string o = Clean(n);
            // Labels may be up to 160 characters, far longer than names. Text with fewer than 2
            // characters is rejected.
            if (o.Length < 2 || o.Length > 160)
            {
                return false;
            }
            if (ContainsKeyword(o) || IsSpecification(o) || IsLabelWord(o))
            {
                return false;
            }
            if (Regex.IsMatch(o, LazyStrings.aAg()))
            {
                return false;
            }
            if (Regex.IsMatch(o, LazyStrings.zc()))
            {
                return false;
            }
            if (Regex.IsMatch(o, LazyStrings.aAH()))
            {
                return false;
            }
            if (Regex.IsMatch(o, LazyStrings.aAh()))
            {
                return false;
            }
            // Any of these six markers, found anywhere and in any case, rejects the label.
            int p = o.IndexOf(LazyStrings.aAI(), StringComparison.OrdinalIgnoreCase);
            int q = o.IndexOf(LazyStrings.aAi(), StringComparison.OrdinalIgnoreCase);
            int r = o.IndexOf(LazyStrings.aAJ(), StringComparison.OrdinalIgnoreCase);
            int s = o.IndexOf(LazyStrings.aAj(), StringComparison.OrdinalIgnoreCase);
            int t = o.IndexOf(LazyStrings.aAK(), StringComparison.OrdinalIgnoreCase);
            int u = o.IndexOf(LazyStrings.aAk(), StringComparison.OrdinalIgnoreCase);
            if (p >= 0 || q >= 0 || r >= 0 || s >= 0 || t >= 0 || u >= 0)
            {
                return false;
            }
            return true;
        }

        internal static bool IsShortCode(string n)
        {
            // A short code is 1 to 10 characters with no digits at all. This is the opposite of a
            // name, which must contain a digit.
            string o = Regex.Replace(Clean(n), LazyStrings.zj(), LazyStrings.GetString42());
            if (o.Length == 0 || o.Length > 10 || o.Any(char.IsDigit))
            {
                return false;
            }
            if (IsLabelWord(o) || IsSpecification(o))
            {
                return false;
            }
            if (Regex.IsMatch(o, LazyStrings.aAL()))
            {
                return true;
            }
            return Regex.IsMatch(o, LazyStrings.aAl());
        }

        /// <summary>
        /// 合并"一级子项"标识和"图纸编号"，两段直接连写。
        /// </summary>
        internal static string MergeNameParts(
            string n,
            string o
        )
        {
            string p = Regex.Replace(Clean(n), LazyStrings.zj(), LazyStrings.GetString42());
            string q = Regex.Replace(Clean(o), LazyStrings.zj(), LazyStrings.GetString42());

            // If the prefix is not a short code, or the number fails the pattern, the cleaned
            // number is returned alone. The first part is then silently dropped.
            if (!IsShortCode(p)
                || !Regex.IsMatch(q, LazyStrings.zc()))
            {
                return q;
            }

            return p + q;
        }

        /// <summary>
        /// 合并"一级子项"标签和"图纸编号"段值，中间加入分隔符。
        /// </summary>
        internal static string JoinNameParts(
            string n,
            string o
        )
        {
            // Separators are trimmed at the joining ends so the inserted separator is not doubled.
            // For example, "A-" and "-12" do not produce "A--12".
            string p = Regex.Replace(Clean(n), LazyStrings.zj(), string.Empty).TrimEnd('-', '_', '/');
            string q = Regex.Replace(Clean(o), LazyStrings.zj(), string.Empty).TrimStart('-', '_', '/');

            if (!IsShortCode(p) || !Regex.IsMatch(q, LazyStrings.zc()))
            {
                return q;
            }

            return p + LazyStrings.LookupString945() + q;
        }

        internal static bool HasSpecialPattern(string n)
        {
            string o = Clean(n);
            return Regex.IsMatch(o, LazyStrings.aAM());
        }

        /// <summary>
        /// 在文本中查找标签，取标签之后的值。
        /// </summary>
        internal static bool TryExtractValue(
            string n,
            string o,
            out string p
        )
        {
            p = string.Empty;
            if (string.IsNullOrWhiteSpace(n) || string.IsNullOrWhiteSpace(o))
            {
                return false;
            }

            // The normalised text drops whitespace and the characters _ - : ： . / \ and is
            // upper-cased. The list r maps each normalised position back to its index in n.
            string q = NormalizeWithIndexMap(n, out List<int> r);
            string s = NormalizeKey(o);
            if (q.Length == 0 || s.Length == 0)
            {
                return false;
            }

            int t = q.IndexOf(s, StringComparison.OrdinalIgnoreCase);
            if (t < 0)
            {
                return false;
            }

            // This is the normalised index of the last matched key character, and r turns it back
            // into an original position. For example, n = "DWG: 12" gives "DWG12" with map
            // [0,1,2,5,6]. If the key normalises to "DWG", u is 2 and v is 3, and ": 12" trims to
            // "12".
            int u = t + s.Length - 1;
            if (u < 0 || u >= r.Count)
            {
                return false;
            }

            int v = r[u] + 1;
            // A key that ends the text still succeeds, with an empty value.
            p = v < n.Length
                ? n.Substring(v).TrimStart('：', ':', ' ', '\t', '=', '-', '_')
                : string.Empty;
            return true;
        }

        internal static bool ContainsKeyword(string n)
        {
            string o = Clean(n);
            return Regex.IsMatch(
                o,
                LazyStrings.aAm(),
                RegexOptions.IgnoreCase
            );
        }

        private static bool IsSpecification(string n)
        {
            string o = Regex.Replace(Clean(n), LazyStrings.zj(), LazyStrings.GetString42());
            return Regex.IsMatch(o, LazyStrings.aAN());
        }

        private static bool IsLabelWord(string n)
        {
            string o = Regex.Replace(
                Clean(n).ToUpperInvariant(),
                LazyStrings.zi(),
                LazyStrings.GetString42()
            );

            return LabelWords.Any(
                s => o == s || o.StartsWith(s, StringComparison.Ordinal)
            );
        }

        private static string NormalizeWithIndexMap(string n, out List<int> o)
        {
            // The lists are created before the null check, so the out parameter is always
            // non-null, even for null or empty input.
            o = new List<int>(n?.Length ?? 0);
            StringBuilder p = new StringBuilder(n?.Length ?? 0);
            if (string.IsNullOrEmpty(n))
            {
                return string.Empty;
            }

            for (int q = 0; q < n.Length; q++)
            {
                char r = n[q];
                if (char.IsWhiteSpace(r)
                    || r == '_'
                    || r == '-'
                    || r == ':'
                    || r == '：'
                    || r == '.'
                    || r == '/'
                    || r == '\\')
                {
                    continue;
                }

                p.Append(char.ToUpperInvariant(r));
                o.Add(q);
            }

            return p.ToString();
        }

        private static string NormalizeKey(string n)
        {
            return Regex.Replace((n ?? string.Empty).ToUpperInvariant(), LazyStrings.zi(), string.Empty);
        }

        private static string Clean(string n)
        {
            // A null input becomes an empty string, so every caller gets a string and never null.
            return Regex.Replace(n ?? string.Empty, LazyStrings.zj(), LazyStrings.GetString78()).Trim();
        }
    }
}
