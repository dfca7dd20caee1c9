using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadBatchPrint.Core.Frames
{
    /// <summary>
    /// One rule that turns scanned entities into frame candidates.
    /// </summary>
    internal interface IFrameStrategy
    {
        FrameSource Source { get; }

        void Detect(Transaction tr, IList<ScanItem> items, FrameDetectOptions opt,
                    double mmPerUnit, List<FrameCandidate> sink);
    }

    /// <summary>
    /// An entity met by the scan, with the transform from its block to the space (Xform, identity
    /// at the top), its nesting depth, the top-level entity it sits in, and its space.
    /// </summary>
    internal struct ScanItem
    {
        public Entity Ent;
        public Matrix3d Xform;
        public bool IsIdentity;
        public int Depth;
        public ObjectId TopId;
        public ObjectId LayoutId;
        public string SpaceName;
    }

    /// <summary>
    /// A standard paper matched to a frame: label, short and long edge in mm of paper, the drawing
    /// scale, and whether the frame's extents are cut down to the paper's ratio.
    /// </summary>
    internal struct PaperMatch
    {
        public string Label;
        public double ShortMm;
        public double LongMm;
        public double Scale;
        public bool TrimToPaperRatio;
    }
}
