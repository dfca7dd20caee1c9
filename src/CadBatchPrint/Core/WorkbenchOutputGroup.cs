/*
 * Holds one output target: its file path, the IDs of the sheets it gathers, and bookmark titles.
 */
using System.Collections.Generic;
using System.Windows;
using FontFamily = System.Windows.Media.FontFamily;

namespace CadBatchPrint.Core
{
    public sealed class WorkbenchOutputGroup
    {
        public string OutputPath = "";
        public List<string> SheetIds = new List<string>();
        public List<string> BookmarkTitles = new List<string>();
    }
}
