/*
 * Holds a batch's Title and two string lists, Files and Names, each starting empty rather than
 * null.
 */
using System.Collections.Generic;

namespace AcadPlotTools {
    public sealed class BatchRequest {
        public string Title = string.Empty;
        public List<string> Files = new List<string>();
        public List<string> Names = new List<string>();
    }
}
