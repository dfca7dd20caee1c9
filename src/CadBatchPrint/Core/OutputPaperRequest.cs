namespace CadBatchPrint.Core
{
    /// <summary>
    /// A paper size as long and short edge in millimetres, with the millimetres per drawing unit of
    /// a fixed scale (0 when the paper is fitted). A struct, so a copy keeps its own size when the
    /// original is padded.
    /// </summary>
    public struct OutputPaperRequest
    {
        public double LongMm;
        public double ShortMm;
        public double ScaleMmPerDrawingUnit;
    }
}
