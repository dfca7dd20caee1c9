using System;

namespace CadBatchPrint.Core
{
    /// <summary>
    /// One sheet of a print task: a snapshot of the detected frame and its print state.
    /// </summary>
    public sealed class PrintTaskSheet
    {
        public string SheetId = Guid.NewGuid().ToString("N");
        public string SourceGuid = string.Empty;
        public int Order;
        public bool Selected = true;
        public string SourceHandle = string.Empty;
        public string LayoutName = string.Empty;
        public string SpaceName = string.Empty;
        public string DrawingNumber = string.Empty;
        public string DrawingName = string.Empty;
        public string FrameName = string.Empty;
        public string LayerName = string.Empty;
        public string BlockName = string.Empty;
        public PrintTaskBounds Bounds;
        public double WidthMm;
        public double HeightMm;
        public double Rotation;
        /// <summary>
        /// The four corners as x, y pairs, or null when the frame is its bounding box.
        /// </summary>
        public double[] BoundaryXY;
        public string PaperLabel = string.Empty;
        public double PaperLongMm;
        public double PaperShortMm;
        public bool PlotWholeLayout;
        public bool IsManual;
        public double Confidence;
        public string DetectReason = string.Empty;
        public string Note = string.Empty;
        public SheetSizingOverride OutputOverride;
        public string PlotStyle = string.Empty;
        public int Source;
        public int SourceKind;
        public int Grade;
        public bool IsClosedFrameShape;
        public bool IsEmpty;
        public string Status = string.Empty;
        public string Printer = string.Empty;
        public string OutputPath = string.Empty;
        public string OutputSha256 = string.Empty;
        public string LastError = string.Empty;
        public string ReviewIssue = string.Empty;
        public bool Reviewed;
        public string RenderFingerprint = string.Empty;
        public DateTime LastSubmittedUtc;
        public string PrinterSubmissionFingerprint = string.Empty;
        public bool PrinterSubmissionPendingReview;
    }

    /// <summary>
    /// A sheet's extents in drawing units.
    /// </summary>
    public sealed class PrintTaskBounds
    {
        public double MinX, MinY, MinZ, MaxX, MaxY, MaxZ;

        /// <summary>
        /// Finite coordinates and a box of positive width and height.
        /// </summary>
        public bool IsValid()
        {
            foreach (double value in new[] { MinX, MinY, MinZ, MaxX, MaxY, MaxZ })
                if (double.IsNaN(value) || double.IsInfinity(value)) return false;
            return MaxX > MinX && MaxY > MinY && MaxZ >= MinZ;
        }
    }

    /// <summary>
    /// An area picked in one drawing's space for the task.
    /// </summary>
    public sealed class PrintTaskArea
    {
        public string SourceGuid = string.Empty;
        public string SpaceName = string.Empty;
        public PrintTaskBounds Bounds;
    }

    /// <summary>
    /// A file the drawing snapshot depends on, stored relative to the snapshot folder.
    /// </summary>
    public sealed class FrozenDrawingDependency
    {
        public string Kind = string.Empty;
        public string RelativePath = string.Empty;
        public long Length;
        public string Sha256 = string.Empty;
    }

    /// <summary>
    /// One finding of the resume check; only problems block a resume.
    /// </summary>
    public sealed class ValidationIssue
    {
        public string Code = string.Empty;
        public string Category = string.Empty;
        public string Location = string.Empty;
        public string Message = string.Empty;
        public bool IsProblem;
    }

    internal static class PrintTaskIssueCodes
    {
        public const string InvalidSheetBounds = "InvalidBounds";
        public const string ExpectedOutputMissing = "SheetOutputMissing";
        public const string OutputCertificateChanged = "SheetOutputChanged";
        public const string OutputCertificateUnreadable = "SheetOutputUnreadable";
    }

    /// <summary>
    /// Status texts of task sources and sheets.
    /// </summary>
    internal static class PrintTaskStatus
    {
        public const string Success = "完成";
        public const string Printing = "正在";
        public const string Waiting = "生成中";
        public const string Submitted = "输出中";
        public const string Queued = "处理中";
        public const string PrintFallback = "提交中";
        public const string PendingReview = "提交状态待核对";
    }

    internal static class UserDataConstants
    {
        public const string ProductFolderName = "ZalbebexCadBatchPrint";
        public const string TasksFolderName = "Tasks";
    }

    internal static class FileDataSource
    {
        /// <summary>
        /// Outputs sent to a printer are recorded under this prefix instead of a file path.
        /// </summary>
        public const string EmbeddedPathPrefix = "printer:";
    }
}
