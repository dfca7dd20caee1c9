using System;
using System.IO;
using AcadPlotTools;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace CadBatchPrint.Tests
{
    public class PdfMergerTests
    {
        /// <summary>Writes a PDF with one page of the given size (points) per entry, each with a line on it.</summary>
        static string MakePdf(string dir, string name, params (double W, double H)[] pages)
        {
            string path = Path.Combine(dir, name);
            using (var document = new PdfDocument())
            {
                foreach (var size in pages)
                {
                    PdfPage page = document.AddPage();
                    page.Width = XUnit.FromPoint(size.W);
                    page.Height = XUnit.FromPoint(size.H);
                    using (XGraphics gfx = XGraphics.FromPdfPage(page))
                        gfx.DrawLine(XPens.Black, 10, 10, size.W - 10, size.H - 10);
                }
                document.Save(path);
            }
            return path;
        }

        [Fact]
        public void MergedFileHoldsAllPagesAndOneBookmarkPerSource()
        {
            string dir = Path.Combine(Path.GetTempPath(), "merge-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string a = MakePdf(dir, "a.pdf", (1190.55, 841.89), (1190.55, 841.89));
            string b = MakePdf(dir, "b.pdf", (841.89, 595.28));
            string output = Path.Combine(dir, "set.pdf");

            int pages = PdfMerger.MergeWithBookmarks(new[] { a, b }, output, new[] { "A-01 plan", "A-02 section" });

            Assert.Equal(3, pages);
            using (PdfDocument merged = PdfReader.Open(output, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(3, merged.PageCount);
                Assert.Equal(2, merged.Outlines.Count);
                Assert.Equal("A-02 section", merged.Outlines[1].Title);
            }
        }

        [Fact]
        public void OffSizeSinglePageSourceIsPlacedOnTheTargetSheet()
        {
            string dir = Path.Combine(Path.GetTempPath(), "merge-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string a = MakePdf(dir, "a.pdf", (1000, 500));
            string output = Path.Combine(dir, "set.pdf");

            PdfMerger.MergeCore(new[] { a }, output, null, new[] { new Dimensions(1190.55, 841.89) }, null);

            using (PdfDocument merged = PdfReader.Open(output, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(1190.55, merged.Pages[0].Width.Point, 2);
                Assert.Equal(841.89, merged.Pages[0].Height.Point, 2);
            }
            // Fitting works on whole files, so a many-page source with a target size is refused.
            string many = MakePdf(dir, "many.pdf", (1000, 500), (1000, 500));
            Assert.Throws<InvalidDataException>(() =>
                PdfMerger.MergeCore(new[] { many }, Path.Combine(dir, "other.pdf"), null, new[] { new Dimensions(1190.55, 841.89) }, null));
        }
    }
}
