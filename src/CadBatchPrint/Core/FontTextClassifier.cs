/*
 * Performs conservative text-level checks on a string: whether it shows lost characters, whether
 * it has a lone question mark, whether it contains CJK ideographs, and whether it has any
 * non-ASCII character. Each check returns false for null or empty input. The CJK and non-ASCII
 * checks also read \U+ hex escapes in the text, so escaped and literal characters count alike.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CadBatchPrint.Core
{
    /// <summary>只做保守的字体可显示性判断；不做整图 hex 枚举或物理文件检索。</summary>
    public static class FontTextClassifier
    {
        /// <summary>
        /// Two or more consecutive question marks, or the U+FFFD replacement character, count as a
        /// loss marker.
        /// </summary>
        private static readonly Regex LossMarker = new Regex(@"\?{2,}|\uFFFD", RegexOptions.Compiled);
        /// <summary>
        /// Matches a question mark with no question mark on either side, so "a?b" matches but
        /// "a??b" does not.
        /// </summary>
        private static readonly Regex IsolatedQuestion = new Regex(@"(?<!\?)\?(?!\?)", RegexOptions.Compiled);
        private static readonly Regex UnicodeEscape = new Regex(@"\\U\+([0-9A-Fa-f]{4,8})", RegexOptions.Compiled);

        public static bool HasLossMarker(string text)
        {
            return !string.IsNullOrEmpty(text) && LossMarker.IsMatch(text);
        }

        public static bool HasIsolatedQuestionCandidate(string text)
        {
            return !string.IsNullOrEmpty(text) && IsolatedQuestion.IsMatch(text);
        }

        public static bool HasCjkText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            for (int i = 0; i < text.Length; i++)
            {
                int code = text[i];
                // A valid surrogate pair is combined into one code point and its low half is
                // skipped. A lone surrogate stays as its own UTF-16 unit, which falls outside
                // every range in IsCjk.
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    code = char.ConvertToUtf32(text[i], text[i + 1]);
                    i++;
                }
                if (IsCjk(code)) return true;
            }
            foreach (Match match in UnicodeEscape.Matches(text))
            {
                int code;
                // Example: the escape \U+4E2D yields hex 4E2D, which lies in 0x4E00–0x9FFF, so the
                // text counts as CJK even when every literal character is ASCII.
                if (int.TryParse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)
                    && IsCjk(code))
                    return true;
            }
            return false;
        }

        public static bool HasNonAsciiGlyph(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            for (int i = 0; i < text.Length; i++)
            {
                int code = text[i];
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    code = char.ConvertToUtf32(text[i], text[i + 1]);
                    i++;
                }
                if (code > 127) return true;
            }
            foreach (Match match in UnicodeEscape.Matches(text))
            {
                int code;
                if (int.TryParse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code) && code > 127)
                    return true;
            }
            return false;
        }

        private static bool IsCjk(int code)
        {
            return (code >= 0x3400 && code <= 0x4DBF)
                || (code >= 0x4E00 && code <= 0x9FFF)
                || (code >= 0xF900 && code <= 0xFAFF)
                || (code >= 0x20000 && code <= 0x2EBEF);
        }
    }
}
