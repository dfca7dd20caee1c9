/*
 * Reshapes the pages of a PDF written by an AutoCAD plot so the page size matches the drawing
 * frame or a requested physical paper size. CropToRect and CropToAspect rewrite MediaBox and
 * CropBox in place. The NormalizeToPhysicalPage overloads instead load page 1 as a form, draw it
 * scaled onto a new page of the target size in a temporary file, and swap that file over the
 * original with File.Replace. The three-argument overload accepts only single-page files, skips
 * pages already at the exact size, and verifies the result within 1 mm before replacing. The
 * internal helpers resolve MediaBox, CropBox and /Rotate by walking the /Parent chain.
 */
using System;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace CadBatchPrint.Core
{
    /// <summary>
    /// AutoCAD 生成矢量 PDF 后，把整页纸张裁切或补白到目标页面大小，
    /// 保证输出 PDF 页面 = 图框实际大小，避免白纸+中间图框。
    /// </summary>
    internal static class PdfCropper
    {
        /// <summary>
        /// 把 PDF 每页裁剪到指定图框区域（从左下角计起），MediaBox + CropBox 双重设置。
        /// wPt / hPt 为图框宽高（PDF points，1 inch = 72 pt）。
        /// </summary>
        public static void CropToRect(string pdfPath, double wPt, double hPt)
        {
            // A non-positive width or height leaves the file untouched.
            if (wPt <= 0 || hPt <= 0) return;
            using (var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify))
            {
                foreach (PdfPage page in doc.Pages)
                {
                    // The box never grows past the page and is anchored at the origin, so it keeps
                    // the bottom-left part. Example: an 842×595 page with a 600×400 request gets
                    // the box (0,0)–(600,400).
                    double w = Math.Min(wPt, page.Width.Point);
                    double h = Math.Min(hPt, page.Height.Point);
                    var rect = new PdfRectangle(
                        new XPoint(0, 0),
                        new XPoint(w, h));
                    page.MediaBox = rect;
                    page.CropBox  = rect;
                }
                // The document is saved back to the same path it was opened from.
                doc.Save(pdfPath);
            }
        }

        /// <summary>
        /// 先把页面裁到内容尺寸；目标尺寸有效时，再把内容等比缩放并居中绘制到目标尺寸的新页面上，
        /// 用结果替换原文件。
        /// </summary>
        public static void NormalizeToPhysicalPage(string pdfPath, double contentWPt, double contentHPt,
            double targetWPt, double targetHPt)
        {
            // Without a valid content size nothing happens. Without a valid target size, the file
            // is only cropped.
            if (contentWPt <= 0 || contentHPt <= 0) return;
            if (targetWPt <= 0 || targetHPt <= 0) { CropToRect(pdfPath, contentWPt, contentHPt); return; }
            // Cropping first makes the form's size equal to the content size, which the scale
            // below depends on.
            CropToRect(pdfPath, contentWPt, contentHPt);
            string temp = pdfPath + ".physical.tmp.pdf";
            try
            {
                using (XPdfForm form = XPdfForm.FromFile(pdfPath))
                using (var output = new PdfDocument())
                {
                    // Only page 1 is drawn, so the output always has one page.
                    form.PageNumber = 1;
                    PdfPage page = output.AddPage();
                    page.Width = XUnit.FromPoint(targetWPt);
                    page.Height = XUnit.FromPoint(targetHPt);
                    // Example: 600×400 pt content on an 842×595 target gives scale min(1.403,
                    // 1.4875) = 1.403. The drawn size is 842×561.3 with a vertical offset of (595
                    // − 561.3) / 2 = 16.8.
                    double scale = Math.Min(targetWPt / form.PointWidth, targetHPt / form.PointHeight);
                    double drawWidth = form.PointWidth * scale;
                    double drawHeight = form.PointHeight * scale;
                    double x = (targetWPt - drawWidth) * 0.5;
                    double y = (targetHPt - drawHeight) * 0.5;
                    using (XGraphics graphics = XGraphics.FromPdfPage(page))
                        graphics.DrawImage(form, x, y, drawWidth, drawHeight);
                    output.Save(temp);
                }
                // The original file is replaced in one step, because File.Move does not
                // overwrite on .NET Framework.
                System.IO.File.Replace(temp, pdfPath, null);
            }
            finally
            {
                // The temporary file is removed if it still exists, for example after a failed
                // save or replace. A failure here is ignored.
                try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } catch { }
            }
        }

        /// <summary>
        /// 只接受单页 PDF：页面已是目标尺寸时不处理，否则以内容中心为页面中心裁出/补白到
        /// 请求的物理打印尺寸，处理后校验页面尺寸。
        /// </summary>
        public static void NormalizeToPhysicalPage(string pdfPath, double targetWPt, double targetHPt)
        {
            // Unlike the other overload, an invalid target throws instead of returning silently.
            if (targetWPt <= 0 || targetHPt <= 0) throw new ArgumentOutOfRangeException("targetWPt", "目标 PDF 页面尺寸必须大于零。");
            double sourceWidth;
            double sourceHeight;
            PdfPageCrop crop;
            using (var snapshot = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
            {
                if (snapshot.PageCount != 1) throw new System.IO.InvalidDataException("精确尺寸处理前的单框 PDF 页数异常。");
                // A page already at the exact target size returns without rewriting the file.
                if (IsPhysicalPageExact(snapshot.Pages[0], targetWPt, targetHPt)) return;
                GetVisiblePageSize(snapshot.Pages[0], out sourceWidth, out sourceHeight);
            }
            // The crop rectangle comes from PdfPageSizeMath.CenteredCrop in source-page points.
            // Its X, Y, Width and Height drive the placement below.
            crop = PdfPageSizeMath.CenteredCrop(sourceWidth, sourceHeight, targetWPt, targetHPt);
            string temp = pdfPath + ".exact-size.tmp.pdf";
            try
            {
                using (XPdfForm form = XPdfForm.FromFile(pdfPath))
                using (var output = new PdfDocument())
                {
                    form.PageNumber = 1;
                    PdfPage page = output.AddPage();
                    page.Width = XUnit.FromPoint(targetWPt);
                    page.Height = XUnit.FromPoint(targetHPt);
                    // The scale fits the crop rectangle into the target. The form is shifted left
                    // by crop.X scaled, so the crop's left edge lands on the page's left edge.
                    double scale = Math.Min(targetWPt / crop.Width, targetHPt / crop.Height);
                    double x = -crop.X * scale;
                    // When the form height equals the visible source height, the vertical offset
                    // reduces to -crop.Y × scale, mirroring the x offset.
                    double y = (sourceHeight - form.PointHeight - crop.Y) * scale;
                    double width = form.PointWidth * scale;
                    double height = form.PointHeight * scale;
                    using (XGraphics graphics = XGraphics.FromPdfPage(page)) graphics.DrawImage(form, x, y, width, height);
                    output.Save(temp);
                }
                // The 1 mm tolerance (72/25.4, about 2.83 pt) catches driver output that differs
                // from the requested size; the original is replaced only after the check.
                VerifyPageSize(temp, targetWPt, targetHPt, 72.0 / 25.4);
                // The original is replaced only after verification passes. A failed check throws
                // and leaves the original in place.
                System.IO.File.Replace(temp, pdfPath, null);
            }
            finally
            {
                try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } catch { }
            }
        }

        internal static bool IsPhysicalPageExact(PdfSharp.Pdf.PdfPage page, double width, double height)
        {
            // The MediaBox may be inherited from a parent node. The page's own MediaBox property
            // is used when none is found.
            PdfSharp.Pdf.PdfRectangle media = GetInheritedPageRectangle(page, "/MediaBox", page.MediaBox);
            PdfSharp.Pdf.PdfRectangle visible = media;
            PdfSharp.Pdf.PdfDictionary current = page;
            double expectedWidth;
            double expectedHeight;
            // The CropBox is also looked up along the /Parent chain, capped at 64 levels. Without
            // one, the visible area equals the media box.
            for (int depth = 0; current != null && depth < 64; depth++)
            {
                if (current.Elements.ContainsKey("/CropBox")) { visible = current.Elements.GetRectangle("/CropBox"); break; }
                current = current.Elements.GetDictionary("/Parent");
            }
            GetVisiblePageSize(page, out expectedWidth, out expectedHeight);
            // "Exact" means no rotation, a visible size within 0.01 pt of the request, a media box
            // starting at the origin, and a crop box equal to the media box.
            return GetPageRotation(page) == 0
                && Math.Abs(expectedWidth - width) <= 0.01
                && Math.Abs(expectedHeight - height) <= 0.01
                && Math.Abs(media.X1) <= 0.01
                && Math.Abs(media.Y1) <= 0.01
                && Math.Abs(visible.X1 - media.X1) <= 0.01
                && Math.Abs(visible.Y1 - media.Y1) <= 0.01
                && Math.Abs(visible.X2 - media.X2) <= 0.01
                && Math.Abs(visible.Y2 - media.Y2) <= 0.01;
        }
        internal static void GetVisiblePageSize(PdfSharp.Pdf.PdfPage page, out double width, out double height)
        {
            PdfSharp.Pdf.PdfRectangle media = GetInheritedPageRectangle(page, "/MediaBox", page.MediaBox);
            width = Math.Abs(media.X2 - media.X1);
            height = Math.Abs(media.Y2 - media.Y1);
            int rotation = GetPageRotation(page);
            // Quarter turns swap the sides. Example: a 595×842 media box with /Rotate 90 reports
            // 842×595.
            if (rotation == 90 || rotation == 270) { double swap = width; width = height; height = swap; }
        }
        private static int GetPageRotation(PdfSharp.Pdf.PdfPage page)
        {
            PdfSharp.Pdf.PdfDictionary current = page;
            for (int depth = 0; current != null && depth < 64; depth++)
            {
                if (current.Elements.ContainsKey("/Rotate"))
                {
                    // The angle is normalised to 0–359, so -90 becomes 270 and 450 becomes 90.
                    // Anything that is not a multiple of 90 throws.
                    int value = current.Elements.GetInteger("/Rotate") % 360; if (value < 0) value += 360;
                    if (value % 90 != 0) throw new System.IO.InvalidDataException("PDF 页面旋转角度必须为 90 度的整数倍。");
                    return value;
                }
                current = current.Elements.GetDictionary("/Parent");
            }
            return 0;
        }
        /// <summary>
        /// The lookup walks from the page up through /Parent, up to 64 levels, and returns the
        /// nearest entry.
        /// </summary>
        private static PdfSharp.Pdf.PdfRectangle GetInheritedPageRectangle(PdfSharp.Pdf.PdfPage page, string name, PdfSharp.Pdf.PdfRectangle fallback)
        {
            PdfSharp.Pdf.PdfDictionary current = page;
            for (int depth = 0; current != null && depth < 64; depth++)
            {
                if (current.Elements.ContainsKey(name)) return current.Elements.GetRectangle(name);
                current = current.Elements.GetDictionary("/Parent");
            }
            return fallback;
        }
        /// <summary>
        /// This applies the same centred crop and scale as the three-argument overload, but appends
        /// the page to a caller-owned document and neither verifies nor saves it.
        /// </summary>
        internal static PdfSharp.Pdf.PdfPage AppendPhysicalPage(PdfSharp.Pdf.PdfDocument output, PdfSharp.Drawing.XPdfForm form,
            double sourceWidth, double sourceHeight, double targetWidth, double targetHeight)
        {
            PdfPageCrop crop = PdfPageSizeMath.CenteredCrop(sourceWidth, sourceHeight, targetWidth, targetHeight);
            form.PageNumber = 1;
            var page = output.AddPage();
            page.Width = XUnit.FromPoint(targetWidth);
            page.Height = XUnit.FromPoint(targetHeight);
            double scale = Math.Min(targetWidth / crop.Width, targetHeight / crop.Height);
            using (XGraphics graphics = XGraphics.FromPdfPage(page))
                graphics.DrawImage(form, -crop.X * scale, (sourceHeight - form.PointHeight - crop.Y) * scale, form.PointWidth * scale, form.PointHeight * scale);
            return page;
        }

        private static void VerifyPageSize(string pdfPath, double expectedWidthPt, double expectedHeightPt, double oneMillimetrePt)
        {
            using (var verification = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Import))
            {
                if (verification.PageCount != 1) throw new System.IO.InvalidDataException("精确尺寸处理后的单框 PDF 页数异常。");
                PdfPage actual = verification.Pages[0];
                // Either side differing from the request by more than one millimetre (about 2.83
                // pt) rejects the output.
                if (Math.Abs(actual.Width.Point - expectedWidthPt) > oneMillimetrePt ||
                    Math.Abs(actual.Height.Point - expectedHeightPt) > oneMillimetrePt)
                    throw new System.IO.InvalidDataException("PDF 驱动输出与目标打印尺寸不一致。");
            }
        }

        /// <summary>
        /// 把每页居中裁切到指定长宽比（横向页用 aspect，竖向页用其倒数），
        /// 同时设置 MediaBox 与 CropBox。
        /// </summary>
        public static void CropToAspect(string pdfPath, double aspect)
        {
            // A non-positive aspect leaves the file untouched. Pages with a zero or negative size
            // are skipped.
            if (aspect <= 0) return;
            using (var doc = PdfReader.Open(pdfPath, PdfDocumentOpenMode.Modify))
            {
                foreach (PdfPage page in doc.Pages)
                {
                    double pw = page.Width.Point;
                    double ph = page.Height.Point;
                    if (pw <= 0 || ph <= 0) continue;
                    // Landscape pages, including square ones, use aspect and portrait pages use
                    // its reciprocal. Example: aspect 1.414 on an 842×700 page keeps the width,
                    // since 1.203 < 1.414. The height becomes 595.5 and y = 52.3.
                    double pageAspect = pw >= ph ? aspect : 1.0 / aspect;
                    double newW, newH;
                    if (pw / ph > pageAspect) { newH = ph; newW = ph * pageAspect; }
                    else                       { newW = pw; newH = pw / pageAspect; }
                    double x = (pw - newW) / 2.0, y = (ph - newH) / 2.0;
                    // The new box is centred on the old page, so equal margins are cut from the
                    // two trimmed sides.
                    var rect = new PdfRectangle(new XPoint(x, y), new XPoint(x + newW, y + newH));
                    page.MediaBox = rect;
                    page.CropBox = rect;
                }
                doc.Save(pdfPath);
            }
        }
    }
}
