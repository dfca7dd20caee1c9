/*
 * Moves a host control's children into one inner panel, so the host scrolls them while the panel
 * stretches to fill any extra room.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace App.BatchPrint
{
    internal static class ScrollPanelHelper
    {
        internal static void MakeScrollable(ScrollableControl scrollHost, Size panelSize)
        {
            Panel contentPanel = new Panel
            {
                MinimumSize = panelSize,
                Size = panelSize,
                BackColor = scrollHost.BackColor,
                Margin = Padding.Empty
            };

            // The controls are copied to an array and the host is cleared first, because
            // re-parenting changes the collection.
            Control[] existing = new Control[scrollHost.Controls.Count];
            scrollHost.Controls.CopyTo(existing, 0);
            scrollHost.Controls.Clear();
            contentPanel.Controls.AddRange(existing);

            scrollHost.AutoScroll = true;
            scrollHost.Controls.Add(contentPanel);
            bool isLayoutActive = false;
            scrollHost.Layout += new LayoutEventHandler(delegate
            {
                // Setting the panel's size and location can raise Layout again; this flag stops
                // the nested run.
                if (isLayoutActive) return;
                isLayoutActive = true;
                try
                {
                    // Example: a panelSize of 400x300 in a 500x200 client with no padding gives a
                    // 500x300 panel that scrolls only vertically.
                    contentPanel.Size = new Size(
                        Math.Max(contentPanel.MinimumSize.Width, scrollHost.ClientSize.Width - scrollHost.Padding.Horizontal),
                        Math.Max(contentPanel.MinimumSize.Height, scrollHost.ClientSize.Height - scrollHost.Padding.Vertical));
                    contentPanel.Location = new Point(
                        scrollHost.Padding.Left + scrollHost.AutoScrollPosition.X,
                        scrollHost.Padding.Top + scrollHost.AutoScrollPosition.Y);
                }
                finally
                {
                    isLayoutActive = false;
                }
            });
        }
    }
}
