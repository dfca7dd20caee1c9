/*
 * Groups, as public fields with no behaviour, the inputs for one sheet's output: measured frame
 * and window sizes, detected paper, the task's sizing mode, paper, scale and plot style, a sheet
 * override, and margin, expansion and orientation options.
 */
namespace CadBatchPrint.Core {
	public sealed class EffectiveSheetRequest {
		public double FrameWidth;
		public double FrameHeight;
		public double PlotWindowWidth;
		public double PlotWindowHeight;
		public double DetectedPaperLongMm;
		public double DetectedPaperShortMm;
		public OutputSizingMode TaskSizingMode;
		public double TaskPaperLongMm;
		public double TaskPaperShortMm;
		public double TaskScaleDenominator;
		public SheetSizingOverride Override;
		public bool PadToStandardPaper;
		public double WhiteMarginMm;
		public bool ScaleContentForWhiteMargin;
		public double ExpandLeftPercent;
		public double ExpandRightPercent;
		public double ExpandTopPercent;
		public double ExpandBottomPercent;
		public bool ForceOrientation;
		public bool LandscapeOrientation;
		public string TaskPlotStyle;
		public string SheetPlotStyle;
		public bool BlueprintBlueLines;
	}
}
