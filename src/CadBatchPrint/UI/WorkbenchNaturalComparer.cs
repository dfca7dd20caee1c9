/*
 * Wraps NaturalStringComparer as an IComparer<string> so the natural ordering can be passed to
 * sorting and collection APIs.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using CadBatchPrint.Core.Frames;
using CadBatchPrint.Core.Pdf;
using CadBatchPrint.Core.Workbench;

namespace CadBatchPrint.UI
{
    internal sealed class WorkbenchNaturalComparer : System.Collections.Generic.IComparer<string>
    {
        public int Compare(string x, string y) { return NaturalStringComparer.Compare(x, y); }
    }
}
