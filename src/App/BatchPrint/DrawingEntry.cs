/*
 * Holds an AutoCAD document with its print task source, and gives as its path the original path
 * or, when that is blank, the display name.
 */
using Autodesk.AutoCAD.ApplicationServices;
using CadBatchPrint.Core;

namespace App.BatchPrint
{
    internal sealed class DrawingEntry
    {
        internal Document document;

        internal string DisplayPath()
        {
            return string.IsNullOrWhiteSpace(taskSource.OriginalPath)
                ? taskSource.DisplayName
                : taskSource.OriginalPath;
        }

        internal PrintTaskSource taskSource = new PrintTaskSource();
    }
}
