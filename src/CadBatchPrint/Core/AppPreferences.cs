/*
 * Holds the user-level preferences as public fields that PreferencesStore writes to and reads from
 * JSON. The initializers are the values used when no file exists or a field is absent from the
 * JSON.
 */
namespace CadBatchPrint.Core
{
    /// <summary>用户级打印偏好。</summary>
    public sealed class AppPreferences
    {
        /// <summary>
        /// LoadFrom rejects any file whose SchemaVersion is above 1.
        /// </summary>
        public int SchemaVersion = 1;
        public bool OpenOutputFolderAfterPrint;
        public int FrameReviewOutlineRgb = unchecked((int)0xFF0000);
        public int FrameReviewTintRgb = unchecked((int)0x00FFFF);
        public int FrameReviewArrowRgb = unchecked((int)0xFF0000);
        public decimal FrameReviewLineWidthPercent = 0.9m;
        public int FrameReviewLineOpacity = 100;
        public int FrameReviewTintOpacity = 15;
        public int FrameReviewAppearance;
        /// <summary>
        /// Set from the mode argument of FromScheme; CopyToScheme doesn't copy it into a scheme.
        /// </summary>
        public TaskReviewMode DefaultReviewMode = TaskReviewMode.IssuesFirst;
        public bool BatchReviewEachFile = true;
        public bool CloseBatchDocuments = true;
        public bool RepairFontsDuringPrint = true;
        public string PreferredShxFont = Resources.LazyStrings.V();
        public string PreferredBigFont = Resources.LazyStrings.V();
        public bool PickFrameLayers = true;
        public bool PickFrameBlocks = true;
        public string LastPrinter = Resources.LazyStrings.V();
        public string LastPlotStyle = Resources.LazyStrings.V();
        public bool HasLastPrintSettings;
        public bool LastColumnFirst;
        public bool LastRightToLeft;
        public bool LastBottomToTop;
    }
}
