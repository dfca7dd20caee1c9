/*
 * Classifies strings by script, using two regex checks from resources and code-point scans for CJK
 * ideographs or for any non-ASCII character. The scans decode surrogate pairs, so
 * supplementary-plane characters are tested as whole code points. They also test the hex value
 * captured by each escapePattern match, so escaped characters are judged by their decoded value.
 * Null or empty input yields false from every method.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using adg = Autodesk.AutoCAD.Runtime;

namespace AcadPlotTools
{
    public static class TextDetector
    {
        private static readonly Regex cjkPattern = new Regex(Resources.LazyStrings.qM(), RegexOptions.Compiled);
        private static readonly Regex altPattern = new Regex(Resources.LazyStrings.qm(), RegexOptions.Compiled);
        /// <summary>
        /// Group 1 of each match is read as the hex digits of a code point.
        /// </summary>
        private static readonly Regex escapePattern = new Regex(Resources.LazyStrings.ql(), RegexOptions.Compiled);

        public static bool IsCjkText(string text)
        {
            return !string.IsNullOrEmpty(text) && cjkPattern.IsMatch(text);
        }

        public static bool MatchesAltPattern(string text)
        {
            return !string.IsNullOrEmpty(text) && altPattern.IsMatch(text);
        }

        public static bool ContainsCjk(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            for (int i = 0; i < text.Length; i++)
            {
                int codePoint = text[i];
                // A valid surrogate pair is combined and the index skips the low half. A lone or
                // trailing high surrogate is tested as its own UTF-16 value.
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    codePoint = char.ConvertToUtf32(text[i], text[i + 1]);
                    i++;
                }

                if (IsCjkCodePoint(codePoint))
                    return true;
            }

            // Example: a captured group of 4E2D parses to 20013, which lies inside 19968–40959, so
            // the method returns true. Groups that fail hex parsing are ignored.
            foreach (Match match in escapePattern.Matches(text))
            {
                int escaped;
                if (int.TryParse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out escaped) && IsCjkCodePoint(escaped))
                    return true;
            }

            return false;
        }

        public static bool ContainsNonAscii(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            for (int i = 0; i < text.Length; i++)
            {
                int codePoint = text[i];
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    codePoint = char.ConvertToUtf32(text[i], text[i + 1]);
                    i++;
                }

                // 127 is the last ASCII value, so any accented letter, symbol or CJK character
                // qualifies.
                if (codePoint > 127)
                    return true;
            }

            foreach (Match match in escapePattern.Matches(text))
            {
                int escaped;
                if (int.TryParse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out escaped) && escaped > 127)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Inclusive ranges, in hex: 3400–4DBF, 4E00–9FFF, F900–FAFF and 20000–2EBEF. These are the
        /// Unicode CJK unified ideographs, extension A, compatibility ideographs and
        /// supplementary-plane extensions up to that bound.
        /// </summary>
        private static bool IsCjkCodePoint(int codePoint)
        {
            return codePoint >= 13312 && codePoint <= 19903 || codePoint >= 19968 && codePoint <= 40959 || (codePoint >= 63744 && codePoint <= 64255 || codePoint >= 131072 && codePoint <= 191471);
        }
    }
}
