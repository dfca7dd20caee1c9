/*
 * Holds a page's size, scale and fit flag together with a viewport rectangle and a clip rectangle,
 * which only code in the same assembly can set.
 */
namespace App.BatchPrint
{
    public sealed class PageBounds
    {
        public double Width { get; internal set; }
        public double Height { get; internal set; }
        public double Scale { get; internal set; }
        public bool AutoFit { get; internal set; }
        public ExtentBox Viewport { get; internal set; }
        public ExtentBox Clip { get; internal set; }
        /// <summary>
        /// Allows a tolerance of 1e-6 on each edge, so with Width 100 a viewport MaxX of
        /// 100.0000005 still counts as inside.
        /// </summary>
        public bool IsViewportOutside => this.Viewport.MinX < -1E-06 || this.Viewport.MinY < -1E-06 || this.Viewport.MaxX > this.Width + 1E-06 || this.Viewport.MaxY > this.Height + 1E-06;
    }
}
