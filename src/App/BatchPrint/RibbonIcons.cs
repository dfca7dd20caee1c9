/*
 * Supplies 16- and 32-pixel ribbon icons as frozen WPF images, building each kind and size once
 * and caching it for the process. The print kind is read from an embedded resource when present.
 * Every other kind, and the print kind as a fallback, is drawn with GDI+ on a transparent 32-bit
 * bitmap, encoded to PNG in memory and decoded back into a BitmapImage. Drawing uses a 32-unit
 * design grid scaled to the requested size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using ImageSource = System.Windows.Media.ImageSource;

namespace App.BatchPrint
{
    /// <summary>The ribbon and menu icons, in the order RibbonIcons draws them; RibbonIconKind.A is the embedded print icon.</summary>
    internal enum RibbonIconKind { A, a, B, b, C, c }

    /// <summary>按需绘制并缓存 16/32 图标；主图标优先取嵌入资源。</summary>
    internal static class RibbonIcons
    {
        /// <summary>
        /// Keyed by enum name plus size. The enum names differ only in case and the default string
        /// comparer is case-sensitive, so A and a get separate entries. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> Cache = new Dictionary<string, ImageSource>();

        public static ImageSource GetIcon(RibbonIconKind icon, int size)
        {
            // Example: kind b at size 16 gives the name b, then the separator resource, then 16.
            string key = icon.ToString() + Resources.LazyStrings.GetString61() + size.ToString();
            ImageSource cached;
            if (Cache.TryGetValue(key, out cached)) return cached;
            // Only RibbonIconKind.A tries the embedded resource; every other kind is always drawn.
            ImageSource image = icon == RibbonIconKind.A ? LoadEmbeddedIcon(size) : DrawIcon(icon, size);
            Cache[key] = image;
            return image;
        }

        private static ImageSource LoadEmbeddedIcon(int size)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(Resources.LazyStrings.Os()))
            {
                // A missing resource falls back to the drawn version of the same icon, at the same
                // size.
                if (s == null) return DrawIcon(RibbonIconKind.A, size);
                BitmapImage r = new BitmapImage();
                r.BeginInit();
                // OnLoad decodes the whole image during EndInit, which lets the resource stream be
                // disposed when the using block ends. Freeze then makes the image read-only so the
                // cached instance can be shared.
                r.CacheOption = BitmapCacheOption.OnLoad;
                // Only the width is set, so the decoded height follows the resource's own aspect
                // ratio.
                r.DecodePixelWidth = size;
                r.StreamSource = s;
                r.EndInit(); r.Freeze();
                return r;
            }
        }

        private static ImageSource DrawIcon(RibbonIconKind icon, int size)
        {
            using (Bitmap bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    // Design coordinates sit on a 32-unit grid: at size 16 the scale is 0.5, so a
                    // 26-unit circle becomes 13 pixels wide.
                    float scale = size / 32f;
                    // Pen widths have floors so strokes stay visible at small sizes: at size 16
                    // the blue pen gets max(1.5, 1.1) = 1.5 pixels, while at 32 it gets 2.2.
                    using (Pen bluePen = new Pen(Color.FromArgb(37, 99, 235), Math.Max(1.5f, 2.2f * scale)))
                    using (Pen cyanPen = new Pen(Color.FromArgb(8, 145, 178), Math.Max(1.3f, 2f * scale)))
                    using (Pen greenPen = new Pen(Color.FromArgb(22, 163, 74), Math.Max(1.3f, 2f * scale)))
                    using (SolidBrush blueBrush = new SolidBrush(Color.FromArgb(37, 99, 235)))
                    using (SolidBrush paleBrush = new SolidBrush(Color.FromArgb(235, 244, 255)))
                    {
                        // A kind with no case here leaves the bitmap fully transparent.
                        switch (icon)
                        {
                        case RibbonIconKind.A:
                            // A page shape, then a filled blue band across its lower part with a
                            // white slot inside the band.
                            DrawPage(g, 8, 3, 17, 19, scale, bluePen, paleBrush);
                            g.FillRectangle(blueBrush, Scaled(5, 18, 23, 9, scale));
                            g.FillRectangle(Brushes.White, Scaled(9, 21, 15, 3, scale));
                            break;
                        case RibbonIconKind.a:
                            // Two overlapping pages: the back one is drawn first so the front one
                            // covers it, and two green lines are drawn on the front page.
                            DrawPage(g, 4, 7, 16, 20, scale, cyanPen, paleBrush);
                            DrawPage(g, 9, 3, 17, 21, scale, bluePen, Brushes.White);
                            g.DrawLine(greenPen, 13 * scale, 17 * scale, 22 * scale, 17 * scale);
                            g.DrawLine(greenPen, 13 * scale, 21 * scale, 22 * scale, 21 * scale);
                            break;
                        case RibbonIconKind.B:
                            // Bold text at the top left, then a green circle holding a two-segment
                            // tick; at size 16 the font size is max(9, 10) = 10 pixels.
                            using (Font newFont = new Font(Resources.LazyStrings.OT(), Math.Max(9f, 20f * scale), FontStyle.Bold, GraphicsUnit.Pixel)) { g.DrawString(Resources.LazyStrings.Ot(), newFont, blueBrush, 2 * scale, 3 * scale); }
                            g.DrawEllipse(greenPen, Scaled(17, 16, 12, 12, scale)); g.DrawLine(greenPen, 20 * scale, 22 * scale, 23 * scale, 25 * scale); g.DrawLine(greenPen, 23 * scale, 25 * scale, 28 * scale, 18 * scale);
                            break;
                        case RibbonIconKind.b:
                            // A square outline with a cyan circle, and a diagonal line leading out
                            // of the circle's lower right.
                            DrawOutline(g, bluePen, Scaled(4, 5, 18, 18, scale)); g.DrawEllipse(cyanPen, Scaled(16, 16, 11, 11, scale)); g.DrawLine(cyanPen, 25 * scale, 25 * scale, 30 * scale, 30 * scale);
                            break;
                        case RibbonIconKind.C:
                            // Body and tab are filled in the same colour, and only the body then
                            // gets the blue outline.
                            using (SolidBrush folderBrush = new SolidBrush(Color.FromArgb(245, 158, 11))) { g.FillRectangle(folderBrush, Scaled(3, 10, 26, 17, scale)); g.FillRectangle(folderBrush, Scaled(5, 6, 11, 7, scale)); }
                            DrawOutline(g, bluePen, Scaled(3, 10, 26, 17, scale));
                            break;
                        case RibbonIconKind.c:
                            g.FillEllipse(blueBrush, Scaled(3, 3, 26, 26, scale));
                            // The text is centred inside the circle's box through the
                            // StringFormat. At size 16 the font floor gives max(10, 10.5) = 10.5
                            // pixels.
                            using (Font newFont = new Font(Resources.LazyStrings.OT(), Math.Max(10f, 21f * scale), FontStyle.Bold, GraphicsUnit.Pixel)) { StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center }; g.DrawString(Resources.LazyStrings.OU(), newFont, Brushes.White, Scaled(3, 2, 26, 27, scale), sf); }
                            break;
                        }
                    }
                }
                using (MemoryStream ms = new MemoryStream())
                {
                    // Position is reset to 0 so the BitmapImage reads the PNG from its start.
                    // OnLoad lets the memory stream be disposed after EndInit.
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); ms.Position = 0L;
                    BitmapImage r = new BitmapImage();
                    r.BeginInit();
                    r.CacheOption = BitmapCacheOption.OnLoad;
                    r.StreamSource = ms;
                    r.EndInit(); r.Freeze();
                    return r;
                }
            }
        }

        private static void DrawPage(Graphics g, float x, float y, float width, float height, float scale, Pen pen, Brush fill)
        {
            RectangleF page = Scaled(x, y, width, height, scale);
            g.FillRectangle(fill, page);
            g.DrawRectangle(pen, page.X, page.Y, page.Width, page.Height);
            // The two inner lines sit 6 and 10 units below the page top, inset 4 units on each
            // side. For DrawPage(8, 3, 17, 19) at size 32 they run from x 12 to 21 at y 9 and 13.
            g.DrawLine(pen, (x + 4) * scale, (y + 6) * scale, (x + width - 4) * scale, (y + 6) * scale);
            g.DrawLine(pen, (x + 4) * scale, (y + 10) * scale, (x + width - 4) * scale, (y + 10) * scale);
        }

        private static RectangleF Scaled(float x, float y, float width, float height, float scale)
        {
            // Scales position and size together, so design rectangles keep their proportions at
            // every icon size.
            return new RectangleF(x * scale, y * scale, width * scale, height * scale);
        }

        private static void DrawOutline(Graphics g, Pen pen, RectangleF rect)
        {
            g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        }
    }
}
