namespace CadBatchPrint.Core;

/// <summary>
/// A window on a PDF page in points, top-down: where <see cref="PdfPageSizeMath.CenteredCrop"/>
/// cuts the source page.
/// </summary>
struct PdfPageCrop
{
    public double X, Y, Width, Height;
}
