using System.Drawing;
using System.Windows.Forms;

namespace App.BatchPrint
{
    /// <summary>
    /// A panel with a one-pixel frame in the grid border colour; callers give it a padding of at
    /// least one pixel so the content does not cover the frame.
    /// </summary>
    internal class BorderedPanel : Panel
    {
        public BorderedPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen pen = new Pen(ControlFactory.GridBorder))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    /// <summary>A framed card holding one row of controls.</summary>
    internal class CardPanel : BorderedPanel
    {
    }

    /// <summary>A framed card with a header, built by ControlFactory.CreateCardPanel.</summary>
    internal class GroupPanel : BorderedPanel
    {
    }
}
