/*
 * Draws a scaled preview of one sheet layout: the page rectangle, the viewport filled and
 * outlined, the clip area dotted, and a short label inside the viewport when it is large enough.
 * SetPage and ClearPage only store or drop the layout and invalidate; all geometry comes from
 * CreateLayout during each paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Resources;
using CadBatchPrint.Core;

namespace App.BatchPrint
{
    internal sealed class PagePreviewPanel : System.Windows.Forms.Panel
    {
        private SheetLayout currentLayout;

        internal PagePreviewPanel()
        {
            DoubleBuffered = true;
            BackColor = ControlFactory.PageBackColor;
        }

        internal void SetPage(global::Analysis.SheetInfo sheet, SheetLayout layout, BatchOutputOptions options)
        {
            // A null sheet clears the preview just as ClearPage does.
            currentLayout = sheet == null ? null : layout;
            Invalidate();
        }

        internal void ClearPage()
        {
            currentLayout = null;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (currentLayout == null)
                return;

            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Bounds are rebuilt on every paint; a width, height or scale that is zero, negative,
            // NaN or infinite leaves only the background.
            PageBounds bounds = currentLayout.CreateLayout();
            double pageWidth = bounds.Width;
            double pageHeight = bounds.Height;
            if (!IsPositive(pageWidth) || !IsPositive(pageHeight) || !IsPositive(bounds.Scale))
                return;

            // The page keeps its aspect ratio and fits inside the panel minus margins: a 424×322
            // panel and a 297×210 page give zoom min(400/297, 300/210) ≈ 1.347, a 400×283 page
            // placed at (12, 19.6).
            double zoom = System.Math.Min(
                System.Math.Max(1, Width - 24) / pageWidth,
                System.Math.Max(1, Height - 22) / pageHeight);
            var page = new RectangleF(
                (float)((Width - pageWidth * zoom) / 2d),
                (float)((Height - pageHeight * zoom) / 2d),
                (float)(pageWidth * zoom),
                (float)(pageHeight * zoom));

            using (var pageBrush = new SolidBrush(ControlFactory.CardBack))
                e.Graphics.FillRectangle(pageBrush, page);

            var viewport = ToRectangle(bounds.Viewport, page, zoom);
            var clip = ToRectangle(bounds.Clip, page, zoom);

            // Saving the graphics state limits the page clip to the viewport, clip outline and
            // label, and Restore lifts it before the border is drawn.
            var state = e.Graphics.Save();
            try
            {
                e.Graphics.SetClip(page, CombineMode.Intersect);
                using (var viewportBrush = new SolidBrush(ControlFactory.HoverSoft))
                    e.Graphics.FillRectangle(viewportBrush, viewport);
                using (var clipPen = new Pen(ControlFactory.MutedText))
                {
                    clipPen.DashStyle = DashStyle.Dot;
                    e.Graphics.DrawRectangle(
                        clipPen,
                        clip.X,
                        clip.Y,
                        clip.Width,
                        clip.Height);
                }

                using (var viewportPen = new Pen(ControlFactory.PrimaryColor))
                    e.Graphics.DrawRectangle(viewportPen, viewport.X, viewport.Y, viewport.Width, viewport.Height);

                var visible = RectangleF.Intersect(viewport, page);
                // The label appears only when the on-page part of the viewport is at least 45×18
                // px; AutoFit appends extra text to it.
                if (visible.Width >= 45f && visible.Height >= 18f)
                {
                    var label = bounds.IsViewportOutside
                        ? LazyStrings.LookupString1224()
                        : LazyStrings.LookupString1223();
                    if (bounds.AutoFit) label += LazyStrings.LookupString1225();
                    using (var font = ControlFactory.CreateFont(8f, FontStyle.Regular))
                        TextRenderer.DrawText(
                            e.Graphics,
                            label,
                            font,
                            Rectangle.Round(visible),
                            ControlFactory.MutedText,
                            TextFormatFlags.HorizontalCenter |
                            TextFormatFlags.VerticalCenter |
                            TextFormatFlags.WordBreak |
                            TextFormatFlags.PreserveGraphicsClipping);
                }
            }
            finally
            {
                e.Graphics.Restore(state);
            }

            using (var borderPen = new Pen(ControlFactory.GridBorder))
                e.Graphics.DrawRectangle(
                    borderPen,
                    page.X,
                    page.Y,
                    page.Width,
                    page.Height);
        }

        /// <summary>
        /// Maps page coordinates with Y pointing up into screen space with Y pointing down, so the
        /// top edge comes from MaxY: MinX 10, MaxY 100 and zoom 2 on a page at X 12 with bottom 300
        /// give a corner at (32, 100).
        /// </summary>
        private static RectangleF ToRectangle(ExtentBox box, RectangleF page, double zoom)
        {
            return new RectangleF(
                page.X + (float)(box.MinX * zoom),
                page.Bottom - (float)(box.MaxY * zoom),
                (float)(box.Width * zoom),
                (float)(box.Height * zoom));
        }

        private static bool IsPositive(double value)
        {
            return value > 0d && !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
