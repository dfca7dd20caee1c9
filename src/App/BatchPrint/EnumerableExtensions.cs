/*
 * Adds a ToHashSet extension that copies any sequence into a new HashSet, dropping duplicates
 * under the default comparer.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Resources;
using CadBatchPrint.Core;
using Analysis;

namespace App.BatchPrint
{
    internal static class EnumerableExtensions
    {
        internal static HashSet<T> ToHashSet<T>(this IEnumerable<T> items)
        {
            return new HashSet<T>(items);
        }
    }
}
