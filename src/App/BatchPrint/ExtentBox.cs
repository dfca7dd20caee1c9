/*
 * An axis-aligned rectangle stored as its minimum corner plus its size, with the maximum edges
 * computed on demand.
 */
namespace App.BatchPrint
{
    public struct ExtentBox
    {
        public double MinX, MinY, Width, Height;
        public double MaxX => MinX + this.Width;
        public double MaxY => MinY + this.Height;
    }
}
