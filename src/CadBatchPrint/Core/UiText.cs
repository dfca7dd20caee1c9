/*
 * Every member is a const string, so each use compiles the text into the calling code and nothing
 * here can change at run time.
 */
namespace CadBatchPrint.Core
{
    /// <summary>
    /// Plain texts of the print model: defaults of schemes and tasks, sheet submission states and
    /// the messages of the scheme store.
    /// </summary>
    internal static class UiText
    {
        public const string ApplicationProductFolderName = "Zalbebex";
        public const string ApplicationHelpFolderName = "CadBatchPrint";
        public const string SchemeFileName = "print-schemes.xml";
        public const string DefaultSchemeName = "Default scheme";
        public const string DefaultTaskName = "新出图任务";
        public const string PublishPrintDefaultPrinter = "DWG To PDF.pc3";
        public const string OversizePaperToScheme = "A3";
        /// <summary>
        /// The scale is kept as ratio text, not as a number.
        /// </summary>
        public const string OversizeScaleToScheme = "1:100";
        /// <summary>
        /// A const may only be set from another const, so FileNameBuilder.FileNameTemplate must
        /// stay a compile-time constant for this line to build.
        /// </summary>
        public const string DefaultSinglePdfNameTemplate = AcadPlotTools.FileNameBuilder.FileNameTemplate;
        public const string OpenSourceMetadataUnavailable = "Open source metadata unavailable.";
        public const string OpenSourceMetadataUnauthorized = "Open source metadata unauthorized.";
        public const string SchemeNameRequired = "方案名称不能为空。";
        public const string SchemeExportPathRequired = "导出路径不能为空。";
        public const string ImportSchemeFileNotFound = "打印方案文件不存在。";
        public const string PolicyPrinter = "Printer";
        public const string PolicyPrinterMissing = "请选择输出设备。";
        public const string PolicyPrinterUnavailable = "缺少输出设备：";
        public const string PolicyPlotStyle = "PlotStyle";
        public const string PolicyPlotStyleUnavailable = "缺少打印样式：";
        /// <summary>
        /// Holds the same text as PrintTaskStatus.PrintFallback, but the two are separate
        /// constants, so changing one leaves the other as it was.
        /// </summary>
        public const string StatusPending = "提交中";
        /// <summary>
        /// Holds the same text as PrintTaskStatus.PendingReview; the two are likewise separate
        /// constants.
        /// </summary>
        public const string StatusSubmitting = "提交状态待核对";
        public const string StatusUnknown = "状态待核对";
        public const string StatusSubmitted = "已提交";
        public const string StatusPreflight = "待输出";
        public const string PrinterSubmissionAlreadyPending = "请先核对上次打印机队列和实际纸张，再决定是否重新提交。";
    }
}
