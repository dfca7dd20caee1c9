/*
 * Draws a 3×3 grid of numbered cells previewing the order in which sheets are taken: by rows or by
 * columns, mirrored or not, top-down or bottom-up. The number for each cell is computed first,
 * then the nine cells are painted centred in the panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CadBatchPrint.Core.Layouts;
using ControlFactory = App.BatchPrint.ControlFactory;

namespace CadBatchPrint.UI
{
    sealed class OrderPreviewPanel : Panel
    {
        /// <summary>
        /// These are plain fields and nothing here calls Invalidate, so a caller must repaint the
        /// panel after changing them.
        /// </summary>
        public bool ReverseHorizontal;
        public bool BottomToTop;
        public bool RowFirst = true;

        public OrderPreviewPanel()
        {
            DoubleBuffered = true; BackColor = Color.White; BorderStyle = BorderStyle.None;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The cell is a third of the smaller side less a 22-pixel margin, never under 25; a
            // 200×150 panel gives min(59, 42) = 42, with origin (37, 12).
            int cell = Math.Max(25, Math.Min((Width - 22) / 3, (Height - 22) / 3));
            int originX = Math.Max(8, (Width - cell * 3) / 2);
            int originY = Math.Max(8, (Height - cell * 3) / 2);
            // Indexed by row*3+column. RowFirst with BottomToTop numbers the bottom row 1, 2, 3
            // from the left, then the middle row 4, 5, 6.
            var expected = new int[9];
            int next = 1;
            if (RowFirst)
                for (int jj = 0; jj < 3; jj++)
                    for (int mi = 0; mi < 3; mi++)
                    {
                        int j = BottomToTop ? 2 - jj : jj, m = ReverseHorizontal ? 2 - mi : mi;
                        expected[j * 3 + m] = next++;
                    }
            else
                for (int mi = 0; mi < 3; mi++)
                    for (int jj = 0; jj < 3; jj++)
                    {
                        // Column-first fills a whole column before moving across, so with no flags
                        // the left column reads 1, 2, 3 downward and the top row reads 1, 4, 7.
                        int m = ReverseHorizontal ? 2 - mi : mi, j = BottomToTop ? 2 - jj : jj;
                        expected[j * 3 + m] = next++;
                    }
            // Each cell is drawn 3 pixels smaller than its pitch, leaving a gap between
            // neighbours.
            using (var border = new Pen(Color.FromArgb(100,116,139), 1))
            using (var fill = new SolidBrush(Color.FromArgb(248,250,252)))
            using (var text = new SolidBrush(ControlFactory.TextDark))
            using (var bold = ControlFactory.CreateFont(10, FontStyle.Bold))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            for (int r=0;r<3;r++) for (int c=0;c<3;c++)
            { var rect = new Rectangle(originX+c*cell, originY+r*cell, cell-3, cell-3); e.Graphics.FillRectangle(fill,rect); e.Graphics.DrawRectangle(border,rect); e.Graphics.DrawString(expected[r*3+c].ToString(),bold,text,rect,format); }
        }
    }
}
