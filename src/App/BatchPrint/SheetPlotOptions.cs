/*
 * A mutable set of public fields describing how one sheet is plotted: margins and paper size,
 * sizing mode and optional override, rotation, inversion, offsets and clip, lineweight and hiding
 * flags, the style table and the output file.
 */
using CadBatchPrint.Core;

namespace App.BatchPrint
{
    public sealed class SheetPlotOptions
    {
        public double LeftMargin, BottomMargin, RightMargin, TopMargin, PaperWidth, PaperHeight;
        public OutputSizingMode Layout;
        public double PlotWidth, PlotHeight, ScaleFactor;
        public CadBatchPrint.Core.SheetSizingOverride SizingOverride;
        public bool UseFitToPaper;
        public double RotationAngle;
        public bool PlotInverted;
        public double OffsetX, OffsetY, ClipX, ClipY;
        public bool PlotWithLineweights, HideObjects;
        public string PlotStyleTable;
        public string OutputFile;
        public bool Validate;
    }
}
