/*
 * Panel that draws a to-scale sketch of the paper, the plot window and the frame content from the
 * geometry of EffectiveSheetSettings. SetSheet stores the settings, or null when no frame is
 * given, and ClearSheet empties them; both repaint. OnPaint fits the page into the control, draws
 * the content and plot window clipped to the paper, labels the content area, and outlines the
 * paper last.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using CadBatchPrint.Core;
using CadBatchPrint.Core.Frames;
using ControlFactory = App.BatchPrint.ControlFactory;

namespace CadBatchPrint.UI
{
    internal sealed class PaperLayoutPreview : Panel
    {
        private EffectiveSheetSettings _effective;

        internal PaperLayoutPreview()
        {
            DoubleBuffered = true;
            BackColor = ControlFactory.PageBackColor;
        }

        internal void SetSheet(FrameCandidate frame, EffectiveSheetSettings effective, BatchOutputOptions options)
        {
            // A null frame clears the preview just like ClearSheet.
            _effective = frame == null ? null : effective;
            Invalidate();
        }

        internal void ClearSheet()
        {
            _effective = null;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_effective == null) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            SheetLayoutGeometry geometry = _effective.GetLayoutGeometry();
            double pageWidthMm = geometry.PageWidthMm;
            double pageHeightMm = geometry.PageHeightMm;
            // Nothing is drawn when the page size or the scale is zero, negative, NaN or infinite,
            // which also keeps the division below safe.
            if (!IsFinitePositive(pageWidthMm) || !IsFinitePositive(pageHeightMm)
                || !IsFinitePositive(geometry.ScaleMmPerDrawingUnit)) return;

            // Pixels per millimetre, leaving 24 px across and 22 px down as margin. Example: a
            // 424x322 control and a 297x210 page give min(400/297, 300/210) ≈ 1.347, so the paper
            // is 400x283 px at (12, 19.6).
            double scale = Math.Min(Math.Max(1, Width - 24) / pageWidthMm, Math.Max(1, Height - 22) / pageHeightMm);
            RectangleF paper = new RectangleF(
                (float)((Width - pageWidthMm * scale) / 2d),
                (float)((Height - pageHeightMm * scale) / 2d),
                (float)(pageWidthMm * scale),
                (float)(pageHeightMm * scale));
            using (SolidBrush paperBrush = new SolidBrush(ControlFactory.CardBack))
                e.Graphics.FillRectangle(paperBrush, paper);

            RectangleF plotWindow = ToScreen(geometry.PlotWindowBounds, paper, scale);
            RectangleF content = ToScreen(geometry.ContentBounds, paper, scale);
            GraphicsState state = e.Graphics.Save();
            try
            {
                // Clipping to the paper keeps content larger than the page inside it; Restore
                // removes the clip before the border is drawn.
                e.Graphics.SetClip(paper, CombineMode.Intersect);
                using (SolidBrush contentBrush = new SolidBrush(ControlFactory.HoverSoft))
                    e.Graphics.FillRectangle(contentBrush, content);
                using (Pen windowPen = new Pen(ControlFactory.MutedText))
                {
                    windowPen.DashStyle = DashStyle.Dot;
                    e.Graphics.DrawRectangle(windowPen, plotWindow.X, plotWindow.Y, plotWindow.Width, plotWindow.Height);
                }
                using (Pen contentPen = new Pen(ControlFactory.PrimaryColor))
                    e.Graphics.DrawRectangle(contentPen, content.X, content.Y, content.Width, content.Height);

                // The label uses only the visible part of the content and is skipped when that
                // part is smaller than 45x18 px.
                RectangleF label = RectangleF.Intersect(content, paper);
                if (label.Width >= 45f && label.Height >= 18f)
                {
                    // The text changes when the frame is clipped by the paper and gets a suffix
                    // when the scale is an estimate.
                    string text = geometry.ContentClipped ? "图框超出纸张" : "图框范围";
                    if (geometry.IsScaleEstimate) text += "（约）";
                    TextRenderer.DrawText(e.Graphics, text, ControlFactory.CreateFont(8f), Rectangle.Round(label),
                        ControlFactory.MutedText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                        | TextFormatFlags.WordBreak | TextFormatFlags.PreserveGraphicsClipping);
                }
            }
            finally
            {
                e.Graphics.Restore(state);
            }

            using (Pen borderPen = new Pen(ControlFactory.GridBorder))
                e.Graphics.DrawRectangle(borderPen, paper.X, paper.Y, paper.Width, paper.Height);
        }

        private static RectangleF ToScreen(SheetLayoutRectangle rectangle, RectangleF paper, double scale)
        {
            // TopMm is measured up from the paper's bottom edge, so Y is flipped: TopMm 200 at
            // scale 1 puts the rectangle's top 200 px above the paper bottom.
            return new RectangleF(
                paper.X + (float)(rectangle.LeftMm * scale),
                paper.Bottom - (float)(rectangle.TopMm * scale),
                (float)(rectangle.WidthMm * scale),
                (float)(rectangle.HeightMm * scale));
        }

        private static bool IsFinitePositive(double value)
        {
            return value > 0d && !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
