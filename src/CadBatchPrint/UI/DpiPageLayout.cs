/*
 * Moves all of a page's current child controls into one inner panel with a minimum size and turns
 * on AutoScroll, so the page scrolls instead of squeezing its controls when its client area gets
 * smaller. A Layout handler keeps the panel filling the client area and following the scroll
 * offset.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CadBatchPrint.UI
{
    internal static class DpiPageLayout
    {
        internal static void EnableScrolling(ScrollableControl page, Size minimumContentSize)
        {
            Panel content = new Panel { MinimumSize = minimumContentSize, Size = minimumContentSize, BackColor = page.BackColor,
                Margin = Padding.Empty };
            Control[] controls = new Control[page.Controls.Count];
            // Copying to an array first keeps the references once the page's collection is
            // cleared; controls added to the page later are not moved.
            page.Controls.CopyTo(controls, 0);
            page.Controls.Clear();
            content.Controls.AddRange(controls);
            page.AutoScroll = true;
            page.Controls.Add(content);
            bool arranging = false;
            page.Layout += delegate
            {
                // Setting the panel's Size and Location raises Layout on the page again; the flag
                // stops that recursion.
                if (arranging) return;
                arranging = true;
                try
                {
                    // Example: minimum 600x400, client 800x300 and no padding gives 800x400, so
                    // only vertical scrolling appears.
                    content.Size = new Size(Math.Max(content.MinimumSize.Width,
                        page.ClientSize.Width - page.Padding.Horizontal), Math.Max(content.MinimumSize.Height,
                        page.ClientSize.Height - page.Padding.Vertical));
                    // AutoScrollPosition is negative once scrolled, which shifts the panel up and
                    // left by the scroll offset.
                    content.Location = new Point(page.Padding.Left + page.AutoScrollPosition.X,
                        page.Padding.Top + page.AutoScrollPosition.Y);
                }
                finally { arranging = false; }
            };
        }
    }
}
