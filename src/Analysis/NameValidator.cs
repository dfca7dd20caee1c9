/*
 * Matches a non-blank name, ignoring case, against the regular expression from LazyStrings.za();
 * null or whitespace returns false.
 */
using System.Text.RegularExpressions;

namespace Analysis
{
    internal static class NameValidator
    {
        internal static bool MatchesNamePattern(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            return Regex.IsMatch(name, Resources.LazyStrings.za(), RegexOptions.IgnoreCase);
        }
    }
}
