/*
 * One style-matched text hit, with layout-space bounds and a shortened string.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace AcadPlotTools
{
    public sealed class TextEntry
    {
        public ObjectId EntityId;
        public string LayoutName;
        public Extents3d Bounds;
        public string Text;
        public bool IsNested;
    }
}
