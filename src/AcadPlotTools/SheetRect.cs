namespace AcadPlotTools
{
    /// <summary>
    /// A paper or drawing rectangle in millimetres, long side as Width; Scale is 0 when none
    /// applies. A value type, so a copy keeps its size when the original is changed.
    /// </summary>
    public struct SheetRect
    {
        public string Name;
        public double Width;
        public double Height;
        public double Scale;
    }

    /// <summary>
    /// Where content of a given size sits inside a target page.
    /// </summary>
    internal sealed class FitRectangle
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
    }
}
