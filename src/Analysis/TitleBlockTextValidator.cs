/*
 * Screens strings with conservative filters, deciding whether one may serve as a name (which needs
 * a digit), as a label, or as a short digit-free code. It also pulls out the value that follows a
 * key. Every entry point first passes its input through Clean, which turns null into an empty
 * string, applies pattern zj and trims. Most checks then test regular expressions and word lists
 * supplied by LazyStrings and reject on the first hit. IsShortCode gates MergeNameParts and
 * JoinNameParts, which prepend the prefix only when it is a short code and the number matches
 * pattern zc.
 */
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
    internal static class TitleBlockTextValidator
    {
        /// <summary>
        /// Matched as case-insensitive substrings of the normalised candidate. A hit rejects a name
        /// only when the text also holds at least three CJK ideographs.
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
        /// IsLabelWord compares these against upper-cased text, so a candidate that equals, or
        /// merely starts with, any entry counts as a label word.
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
        /// The checks run in order, and the first failure returns false. A name must be 1–48
        /// characters with a digit, match no keyword, specification or label word, avoid the aAe
        /// and aAF patterns and the listed substrings, and then stay within the ideograph limits.
        /// </summary>
        internal static bool IsPlausibleName(string text)
        {
            string cleaned = Clean(text);
            if (cleaned.Length == 0 || cleaned.Length > 48 || !cleaned.Any(char.IsDigit))
            {
                return false;
            }
            if (ContainsKeyword(cleaned) || IsSpecification(cleaned))
            {
                return false;
            }
            if (IsLabelWord(cleaned))
            {
                return false;
            }
            if (Regex.IsMatch(cleaned, LazyStrings.aAe()))
            {
                return false;
            }

            // For the aAF test the zj matches are deleted outright, whereas the later tests see
            // them replaced with GetString42.
            string stripped = Regex.Replace(cleaned, LazyStrings.zj(), string.Empty);
            if (Regex.IsMatch(stripped, LazyStrings.aAF()))
            {
                return false;
            }
            // EndsWith is ordinal and string.Contains also compares ordinally, so these substring
            // tests are case-sensitive.
            if (cleaned.EndsWith(LazyStrings.LookupString993(), StringComparison.Ordinal) ||
                cleaned.Contains(LazyStrings.GetString419()) ||
                cleaned.Contains(LazyStrings.LoadString489()) ||
                cleaned.Contains(LazyStrings.LookupString938()) ||
                cleaned.Contains(LazyStrings.vg()))
            {
                return false;
            }

            string normalized = Regex.Replace(cleaned, LazyStrings.zj(), LazyStrings.GetString42());
            if (Regex.IsMatch(normalized, LazyStrings.aAf()) || Regex.IsMatch(normalized, LazyStrings.aAG()))
            {
                return false;
            }

            // Counts only characters in the CJK Unified Ideographs block U+4E00–U+9FFF. Extension
            // blocks are not counted.
            int ideographCount = normalized.Count(c => c >= '\u4E00' && c <= '\u9FFF');
            if (DescriptiveTerms.Any(s => normalized.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0) && ideographCount >= 3)
            {
                return false;
            }
            // Long, mostly ideographic strings are rejected. A string of 15 characters with 5
            // ideographs fails, while one of 14 characters, or one with 4 ideographs, passes.
            if (normalized.Length > 14 && ideographCount > 4)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds a position window before the text checks: X must be in 0.55–1.001 and Y in
        /// −0.001–0.28. The small overshoots let values just past 1 or just under 0 through.
        /// </summary>
        internal static bool IsPlausibleNameScored(string text, double relativeX, double relativeY)
        {
            // NaN must be rejected explicitly, because every comparison with NaN is false and the
            // window test below would let it pass.
            if (double.IsNaN(relativeX) || double.IsNaN(relativeY))
            {
                return false;
            }
            if (relativeX < 0.55 || relativeX > 1.001 || relativeY < -0.001 || relativeY > 0.28)
            {
                return false;
            }
            return IsPlausibleName(text);
        }

        /// <summary>
        /// Unlike names, labels need no digit and may run to 160 characters. They still fail on
        /// keywords, specifications, label words, four patterns and six case-insensitive markers.
        /// </summary>
        internal static bool IsPlausibleLabel(string text)
        {
            string cleaned = Clean(text);
            if (cleaned.Length < 2 || cleaned.Length > 160)
            {
                return false;
            }
            if (ContainsKeyword(cleaned) || IsSpecification(cleaned) || IsLabelWord(cleaned))
            {
                return false;
            }
            if (Regex.IsMatch(cleaned, LazyStrings.aAg()))
            {
                return false;
            }
            if (Regex.IsMatch(cleaned, LazyStrings.zc()))
            {
                return false;
            }
            if (Regex.IsMatch(cleaned, LazyStrings.aAH()))
            {
                return false;
            }
            if (Regex.IsMatch(cleaned, LazyStrings.aAh()))
            {
                return false;
            }
            int markerIndex1 = cleaned.IndexOf(LazyStrings.aAI(), StringComparison.OrdinalIgnoreCase);
            int markerIndex2 = cleaned.IndexOf(LazyStrings.aAi(), StringComparison.OrdinalIgnoreCase);
            int markerIndex3 = cleaned.IndexOf(LazyStrings.aAJ(), StringComparison.OrdinalIgnoreCase);
            int markerIndex4 = cleaned.IndexOf(LazyStrings.aAj(), StringComparison.OrdinalIgnoreCase);
            int markerIndex5 = cleaned.IndexOf(LazyStrings.aAK(), StringComparison.OrdinalIgnoreCase);
            int markerIndex6 = cleaned.IndexOf(LazyStrings.aAk(), StringComparison.OrdinalIgnoreCase);
            if (markerIndex1 >= 0 || markerIndex2 >= 0 || markerIndex3 >= 0 || markerIndex4 >= 0 || markerIndex5 >= 0 || markerIndex6 >= 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Accepts digit-free text of at most 10 characters after normalisation that is neither a
        /// label word nor a specification and that matches pattern aAL or aAl.
        /// </summary>
        internal static bool IsShortCode(string text)
        {
            string normalized = Regex.Replace(Clean(text), LazyStrings.zj(), LazyStrings.GetString42());
            if (normalized.Length == 0 || normalized.Length > 10 || normalized.Any(char.IsDigit))
            {
                return false;
            }
            if (IsLabelWord(normalized) || IsSpecification(normalized))
            {
                return false;
            }
            if (Regex.IsMatch(normalized, LazyStrings.aAL()))
            {
                return true;
            }
            return Regex.IsMatch(normalized, LazyStrings.aAl());
        }

        /// <summary>
        /// 合并"一级子项"标识和"图纸编号"，两段直接连写。
        /// </summary>
        internal static string MergeNameParts(
            string prefix,
            string number
        )
        {
            string normalizedPrefix = Regex.Replace(Clean(prefix), LazyStrings.zj(), LazyStrings.GetString42());
            string normalizedNumber = Regex.Replace(Clean(number), LazyStrings.zj(), LazyStrings.GetString42());

            // When the prefix is not a short code, or the number fails pattern zc, the normalised
            // number is returned alone.
            if (!IsShortCode(normalizedPrefix)
                || !Regex.IsMatch(normalizedNumber, LazyStrings.zc()))
            {
                return normalizedNumber;
            }

            return normalizedPrefix + normalizedNumber;
        }

        /// <summary>
        /// 合并"一级子项"标签和"图纸编号"段值，中间加入分隔符。
        /// </summary>
        internal static string JoinNameParts(
            string prefix,
            string number
        )
        {
            // The separators - _ / are trimmed only at the seam, from the end of the prefix and
            // the start of the number, so only LookupString945 sits between the two parts. A
            // trailing "-" on the prefix and a leading "-" on the number are both dropped before
            // the checks.
            string trimmedPrefix = Regex.Replace(Clean(prefix), LazyStrings.zj(), string.Empty).TrimEnd('-', '_', '/');
            string trimmedNumber = Regex.Replace(Clean(number), LazyStrings.zj(), string.Empty).TrimStart('-', '_', '/');

            if (!IsShortCode(trimmedPrefix) || !Regex.IsMatch(trimmedNumber, LazyStrings.zc()))
            {
                return trimmedNumber;
            }

            return trimmedPrefix + LazyStrings.LookupString945() + trimmedNumber;
        }

        internal static bool HasSpecialPattern(string text)
        {
            string cleaned = Clean(text);
            return Regex.IsMatch(cleaned, LazyStrings.aAM());
        }

        /// <summary>
        /// 在文本中查找标签，取标签之后的值。
        /// </summary>
        internal static bool TryExtractValue(
            string text,
            string key,
            out string value
        )
        {
            // value is set first, so callers get an empty string on every false return.
            value = string.Empty;
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            // The normalised text drops whitespace and the characters _ - : ： . / \ and is
            // upper-cased. The list indexMap maps each normalised position back to its index in text.
            string normalizedText = NormalizeWithIndexMap(text, out List<int> indexMap);
            string normalizedKey = NormalizeKey(key);
            if (normalizedText.Length == 0 || normalizedKey.Length == 0)
            {
                return false;
            }

            // Only the first occurrence of the key is used.
            int matchIndex = normalizedText.IndexOf(normalizedKey, StringComparison.OrdinalIgnoreCase);
            if (matchIndex < 0)
            {
                return false;
            }

            // This is the normalised index of the last matched key character, and indexMap turns it back
            // into an original position. For example, text = "DWG: 12" gives "DWG12" with map
            // [0,1,2,5,6]. If the key normalises to "DWG", lastKeyIndex is 2 and valueStart is 3, and ": 12" trims to
            // "12".
            int lastKeyIndex = matchIndex + normalizedKey.Length - 1;
            // indexMap holds one original index per normalised character, so this guard turns an
            // out-of-range position into false instead of an exception.
            if (lastKeyIndex < 0 || lastKeyIndex >= indexMap.Count)
            {
                return false;
            }

            int valueStart = indexMap[lastKeyIndex] + 1;
            // A key at the very end of text still returns true, with an empty value.
            value = valueStart < text.Length
                ? text.Substring(valueStart).TrimStart('：', ':', ' ', '\t', '=', '-', '_')
                : string.Empty;
            return true;
        }

        /// <summary>
        /// Runs pattern aAm case-insensitively on the cleaned text. IsPlausibleName and
        /// IsPlausibleLabel reject on any match.
        /// </summary>
        internal static bool ContainsKeyword(string text)
        {
            string cleaned = Clean(text);
            return Regex.IsMatch(
                cleaned,
                LazyStrings.aAm(),
                RegexOptions.IgnoreCase
            );
        }

        private static bool IsSpecification(string text)
        {
            string normalized = Regex.Replace(Clean(text), LazyStrings.zj(), LazyStrings.GetString42());
            return Regex.IsMatch(normalized, LazyStrings.aAN());
        }

        /// <summary>
        /// Upper-cases the text, replaces zi matches with GetString42, then compares the result to
        /// LabelWords by ordinal equality or prefix.
        /// </summary>
        private static bool IsLabelWord(string text)
        {
            string normalized = Regex.Replace(
                Clean(text).ToUpperInvariant(),
                LazyStrings.zi(),
                LazyStrings.GetString42()
            );

            return LabelWords.Any(
                s => normalized == s || normalized.StartsWith(s, StringComparison.Ordinal)
            );
        }

        private static string NormalizeWithIndexMap(string text, out List<int> indexMap)
        {
            indexMap = new List<int>(text?.Length ?? 0);
            StringBuilder builder = new StringBuilder(text?.Length ?? 0);
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            for (int index = 0; index < text.Length; index++)
            {
                char character = text[index];
                // Skipped characters get no entry in indexMap, so a key that normalises to "DWGNO"
                // also matches "dwg-no" or "DWG No".
                if (char.IsWhiteSpace(character)
                    || character == '_'
                    || character == '-'
                    || character == ':'
                    || character == '：'
                    || character == '.'
                    || character == '/'
                    || character == '\\')
                {
                    continue;
                }

                // Appending the character and recording its index together keeps the builder
                // length equal to indexMap.Count, which TryExtractValue relies on.
                builder.Append(char.ToUpperInvariant(character));
                indexMap.Add(index);
            }

            return builder.ToString();
        }

        private static string NormalizeKey(string key)
        {
            // Null becomes empty. Upper-casing lines the key up with the upper-cased text from
            // NormalizeWithIndexMap before the zi matches are deleted.
            return Regex.Replace((key ?? string.Empty).ToUpperInvariant(), LazyStrings.zi(), string.Empty);
        }

        private static string Clean(string text)
        {
            // Null becomes an empty string, so callers may pass null. zj matches become
            // GetString78 before trimming, and several callers run zj again on the cleaned result.
            return Regex.Replace(text ?? string.Empty, LazyStrings.zj(), LazyStrings.GetString78()).Trim();
        }
    }
}
