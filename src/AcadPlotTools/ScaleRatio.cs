/*
 * Holds separate width and height multipliers; Identity (1, 1) means no stretch is needed.
 */
namespace AcadPlotTools
{
    /// <summary>宽高两个方向上的缩放倍数。</summary>
    public struct ScaleRatio
    {
        public static readonly ScaleRatio Identity = new ScaleRatio(1d, 1d);

        public double Width;
        public double Height;

        public ScaleRatio(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }
}
