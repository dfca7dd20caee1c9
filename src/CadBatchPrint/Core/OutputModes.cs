namespace CadBatchPrint.Core
{
    /// <summary>
    /// Paper sizing chosen on the form; the values are the combo indexes, so names that share a
    /// value are the same choice.
    /// </summary>
    public enum PaperSizingMode
    {
        Automatic = 0,
        Original = 0,
        FixedScale = 1,
        MetricLimit = 1,
        FixedPaper = 2,
        CustomSize = 2
    }

    /// <summary>
    /// What to do with a sheet larger than the device's largest paper (combo index; PrintScheme
    /// keeps it as OversizeIndex 0 to 2).
    /// </summary>
    public enum OversizeMode
    {
        Shrink = 0,
        Off = 0,
        Split = 0,
        Fit = 1,
        Reject = 2,
        Drop = 2
    }

    /// <summary>
    /// How PDF output is grouped into files; PrintScheme keeps it as the int PdfSplitMode.
    /// </summary>
    public enum PdfSplitMode
    {
        None = 0,
        A = 0,
        PerSheet = 1,
        PerSize = 1,
        ByHeight = 2,
        PerLayout = 2,
        BySize = 3,
        PerPrintedPage = 3,
        ByScale = 4,
        PerDrawing = 4
    }

    /// <summary>
    /// PDF page size: the plot device's paper, or the frame's own size.
    /// </summary>
    public enum PdfPageSizeMode
    {
        Auto = 0,
        Standard = 0,
        Frame = 1,
        Compact = 1,
        MatchPaper = 1
    }

    /// <summary>
    /// How the paper of one sheet is computed: from the detected frame, from a fixed scale, or a
    /// fixed paper size.
    /// </summary>
    public enum OutputSizingMode
    {
        Auto = 0,
        FitPaper = 0,
        FixedScale = 1,
        ScaledExtents = 1,
        AutoAncd = 1,
        FixedPaper = 2,
        FixedSize = 2,
        CustomSize = 2
    }
}
