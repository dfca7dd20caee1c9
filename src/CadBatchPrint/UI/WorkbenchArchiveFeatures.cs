/*
 * Holds a planned delivery file, a natural string ordering and a HashSet helper. A delivery item
 * ties an output path to the sheet ids it contains; the output run reads Completed and SheetIds to
 * credit finished files to their sources.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CadBatchPrint.Core.Workbench;

namespace CadBatchPrint.UI
{
    internal sealed class WorkbenchDeliveryItem
    {
        internal string Path;
        internal List<string> SheetIds;
        internal List<string> BookmarkTitles;
        internal bool CreateBookmarks;
        internal bool Completed;
    }

    internal static class NaturalStringComparer
    {
        /// <summary>
        /// Digit runs compare as numbers: leading zeros are stripped, a shorter run is smaller and
        /// equal lengths compare ordinally, so "A2" sorts before "A10" and "07" equals "7". Other
        /// characters compare by upper-case form; null counts as empty.
        /// </summary>
        internal static int Compare(string left, string right)
        {
            left = left ?? ""; right = right ?? "";
            int i = 0, j = 0;
            while (i < left.Length && j < right.Length)
            {
                if (Char.IsDigit(left[i]) && Char.IsDigit(right[j]))
                {
                    int i2 = i, j2 = j; while (i2 < left.Length && Char.IsDigit(left[i2])) i2++; while (j2 < right.Length && Char.IsDigit(right[j2])) j2++;
                    string a = left.Substring(i, i2 - i).TrimStart('0'), b = right.Substring(j, j2 - j).TrimStart('0');
                    int cmp = a.Length.CompareTo(b.Length); if (cmp == 0) cmp = String.Compare(a, b, StringComparison.Ordinal); if (cmp != 0) return cmp;
                    i = i2; j = j2;
                }
                else
                {
                    int cmp = Char.ToUpperInvariant(left[i]).CompareTo(Char.ToUpperInvariant(right[j]));
                    if (cmp != 0) return cmp; i++; j++;
                }
            }
            // When one string runs out first, the one with characters left is larger, so "A1"
            // sorts before "A1B".
            return (left.Length - i).CompareTo(right.Length - j);
        }
    }
    internal static class WorkbenchEnumerableExtensions
    {
        internal static HashSet<T> ToHashSetCompat<T>(this IEnumerable<T> items) { return new HashSet<T>(items); }
    }
}
