/*
 * Compares strings so that runs of digits order by numeric value and other characters compare
 * case-insensitively, putting "Sheet 2" before "Sheet 10".
 */
using System;
using Resources;

namespace App.BatchPrint
{
    internal static class NaturalSort
    {
        internal static int CompareNatural(string left, string right)
        {
            left = left ?? LazyStrings.GetString42();
            right = right ?? LazyStrings.GetString42();

            int leftIndex = 0;
            int rightIndex = 0;

            while (leftIndex < left.Length && rightIndex < right.Length)
            {
                // When both sides are at a digit, the whole digit runs are compared as numbers;
                // otherwise single characters are compared.
                if (char.IsDigit(left[leftIndex]) && char.IsDigit(right[rightIndex]))
                {
                    int leftEnd = leftIndex;
                    int rightEnd = rightIndex;
                    while (leftEnd < left.Length && char.IsDigit(left[leftEnd]))
                        leftEnd++;
                    while (rightEnd < right.Length && char.IsDigit(right[rightEnd]))
                        rightEnd++;

                    // Leading zeros are trimmed and the longer run counts as the larger number, so
                    // values of any length compare without parsing: "9" against "10" is 1 digit
                    // against 2, and "007" equals "7", so scanning continues.
                    string leftNumber = left.Substring(leftIndex, leftEnd - leftIndex).TrimStart('0');
                    string rightNumber = right.Substring(rightIndex, rightEnd - rightIndex).TrimStart('0');

                    int result = leftNumber.Length.CompareTo(rightNumber.Length);
                    if (result == 0)
                        result = string.Compare(leftNumber, rightNumber, System.StringComparison.Ordinal);
                    if (result != 0)
                        return result;

                    leftIndex = leftEnd;
                    rightIndex = rightEnd;
                }
                else
                {
                    int charResult = char.ToUpperInvariant(left[leftIndex])
                        .CompareTo(char.ToUpperInvariant(right[rightIndex]));
                    if (charResult != 0)
                        return charResult;

                    leftIndex++;
                    rightIndex++;
                }
            }

            // When one side runs out, the string with characters left sorts after: "A1" comes
            // before "A1b".
            return (left.Length - leftIndex).CompareTo(right.Length - rightIndex);
        }
    }
}
