/*
 * Exposes the natural string comparison as an IComparer<string> for sorting APIs.
 */
using System.Collections.Generic;

namespace App.BatchPrint
{
    internal sealed class NaturalComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            return NaturalSort.CompareNatural(x, y);
        }
    }
}
