namespace CadBatchPrint.Core.Frames
{
    // The enums the frame model and strategies name. Each holds the members the code in the
    // build uses; saved tasks keep Source, SourceKind and Grade as ints (PrintTaskStore checks
    // 0-5, 0-11 and 0-4).

    /// <summary>The rule that found a frame.</summary>
    public enum FrameSource
    {
        BlockName,
        LayerRect,
        StandardSize
    }

    /// <summary>The kind of object a frame was taken from.</summary>
    public enum FrameSourceKind
    {
    }

    /// <summary>How strong the evidence for a frame is.</summary>
    public enum FrameCandidateGrade
    {
    }

    /// <summary>The order frames are numbered in: rows first, then the columns within a row.</summary>
    public enum FrameSortMode
    {
        RowThenColumn
    }

    /// <summary>The spaces a detection scans.</summary>
    public enum FrameDetectScope
    {
        CurrentSpace
    }

    /// <summary>
    /// What happens to a closed box that only groups other frames: by default both the box and
    /// the frames inside it are kept.
    /// </summary>
    public enum GroupingBoxPolicy
    {
        KeepBoth
    }
}
