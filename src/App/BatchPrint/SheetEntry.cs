/*
 * Ties a drawing entry's layout to the task sheet tracking its print.
 */
using CadBatchPrint.Core;

namespace App.BatchPrint
{
    internal sealed class SheetEntry
    {
        internal DrawingEntry drawing;
        internal global::Analysis.SheetInfo layout;
        internal PrintTaskSheet taskSheet;
    }
}
