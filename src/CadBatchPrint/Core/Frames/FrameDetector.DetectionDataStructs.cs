/*
 * Declares four private value types nested in the static partial FrameDetector class, each a plain
 * bundle of public fields with no behaviour: containment counts, a frame with paper sizes,
 * placement, scale and two optional bounds, evidence of frame content with its top entity, space
 * and depth, and a block table record paired with a layout and name.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace CadBatchPrint.Core.Frames
{
    internal static partial class FrameDetector
    {
        private struct ContainmentInfo
        {
            public int OuterCount;
            public int InnerCount;
            public int SmallestOuterChildren;
        }

        private struct EncodedFrame
        {
            public double FrameW;
            public double FrameH;
            public double PaperLong;
            public double PaperShort;
            public Extents3d Bounds;
            /// <summary>
            /// Being a struct, EncodedFrame always holds some Extents3d in Bounds and CleanBounds,
            /// so HasBounds and HasClean are the only marks of whether those values were filled in.
            /// </summary>
            public bool HasBounds;
            public ObjectId Id;
            public ObjectId LayoutId;
            public string SpaceName;
            public Point3d Pos;
            public double RotDeg;
            public double ScaleX;
            public double ScaleY;
            public Extents3d CleanBounds;
            public bool HasClean;
        }

        private struct FrameContentEvidence
        {
            public Extents3d Bounds;
            public Point2d Center;
            public ObjectId LayoutId;
            public string SpaceName;
            public ObjectId TopId;
            public int Depth;
        }

        private struct ScanSpace
        {
            public BlockTableRecord Btr;
            public ObjectId LayoutId;
            public string Name;
        }
    }
}
