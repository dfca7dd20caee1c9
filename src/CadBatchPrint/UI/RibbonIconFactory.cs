/*
 * Builds ribbon button images as frozen WPF images and caches them by icon kind and pixel size.
 * The print icon comes from an embedded PNG resource when one is present. Every other kind, and
 * the print icon when the resource is missing, is drawn with GDI+ on a 32-unit grid scaled to the
 * requested size. The drawing is then encoded to PNG and reloaded as a WPF bitmap. Page, R and
 * DrawRectangle are drawing helpers that take coordinates in grid units.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using ImageSource = System.Windows.Media.ImageSource;

namespace CadBatchPrint.UI
{
    internal static class RibbonIconFactory
    {
        /// <summary>
        /// Keys combine kind and size, so "Font_16" and "Font_32" are separate entries.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> Cache = new Dictionary<string, ImageSource>();

        public static ImageSource Get(IconKind kind, int size)
        {
            string key = kind + "_" + size;
            ImageSource cached;
            if (Cache.TryGetValue(key, out cached)) return cached;
            // The result is cached whichever branch produced it, so the resource is read once per
            // size.
            ImageSource result = kind == IconKind.Print ? LoadBrandLogo(size) : Draw(kind, size);
            Cache[key] = result;
            return result;
        }

        private static ImageSource LoadBrandLogo(int size)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream("CadBatchPrint.Resources.Logo.png"))
            {
                if (stream == null) return Draw(IconKind.Print, size);
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes everything during EndInit, so the stream can be disposed when the
                // using block ends.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                // The logo is decoded scaled to the requested width, and its height follows the
                // aspect ratio.
                bitmap.DecodePixelWidth = size;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                // Freezing makes the image read-only and usable from any thread, so one cached
                // instance can be shared by many buttons.
                bitmap.Freeze();
                return bitmap;
            }
        }

        private static ImageSource Draw(IconKind kind, int size)
        {
            using (Bitmap bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                // This is the scale factor from the 32-unit design grid. Size 16 gives s = 0.5, so
                // R(5, 18, 23, 9, s) becomes (2.5, 9, 11.5, 4.5) pixels.
                float s = size / 32f;
                // Pen widths have floors so lines stay visible at small sizes. At s = 0.5 the blue
                // pen is max(1.5, 1.1) = 1.5 pixels.
                using (Pen blue = new Pen(Color.FromArgb(37, 99, 235), Math.Max(1.5f, 2.2f * s)))
                using (Pen cyan = new Pen(Color.FromArgb(8, 145, 178), Math.Max(1.3f, 2f * s)))
                using (Pen green = new Pen(Color.FromArgb(22, 163, 74), Math.Max(1.3f, 2f * s)))
                using (SolidBrush blueFill = new SolidBrush(Color.FromArgb(37, 99, 235)))
                using (SolidBrush faint = new SolidBrush(Color.FromArgb(235, 244, 255)))
                {
                    switch (kind)
                    {
                        case IconKind.Print:
                            // This is the drawn fallback for the logo: a page with a filled band
                            // across its lower part and a white slot inside the band.
                            Page(g, 8, 3, 17, 19, s, blue, faint);
                            g.FillRectangle(blueFill, R(5, 18, 23, 9, s));
                            g.FillRectangle(Brushes.White, R(9, 21, 15, 3, s));
                            break;
                        case IconKind.Batch:
                            // Two overlapping pages are drawn: the back one outlined in cyan, and
                            // the front one in blue with two green lines.
                            Page(g, 4, 7, 16, 20, s, cyan, faint);
                            Page(g, 9, 3, 17, 21, s, blue, Brushes.White);
                            g.DrawLine(green, 13 * s, 17 * s, 22 * s, 17 * s);
                            g.DrawLine(green, 13 * s, 21 * s, 22 * s, 21 * s);
                            break;
                        case IconKind.Font:
                            // The font size has a floor of 9 pixels; at size 16 the scaled size of
                            // 10 pixels is used.
                            using (Font f = new Font("Segoe UI", Math.Max(9, 20 * s), FontStyle.Bold, GraphicsUnit.Pixel))
                            {
                                g.DrawString("A", f, blueFill, 2 * s, 3 * s);
                            }
                            // Draws a green check mark inside a circle at the lower right.
                            g.DrawEllipse(green, R(17, 16, 12, 12, s));
                            g.DrawLine(green, 20 * s, 22 * s, 23 * s, 25 * s);
                            g.DrawLine(green, 23 * s, 25 * s, 28 * s, 18 * s);
                            break;
                        case IconKind.Scan:
                            DrawRectangle(g, blue, R(4, 5, 18, 18, s));
                            g.DrawEllipse(cyan, R(16, 16, 11, 11, s));
                            g.DrawLine(cyan, 25 * s, 25 * s, 30 * s, 30 * s);
                            break;
                        case IconKind.Folder:
                            using (SolidBrush folder = new SolidBrush(Color.FromArgb(245, 158, 11)))
                            {
                                g.FillRectangle(folder, R(3, 10, 26, 17, s));
                                g.FillRectangle(folder, R(5, 6, 11, 7, s));
                            }
                            DrawRectangle(g, blue, R(3, 10, 26, 17, s));
                            break;
                        case IconKind.Help:
                            g.FillEllipse(blueFill, R(3, 3, 26, 26, s));
                            // At size 16 this gives max(10, 10.5) = 10.5 pixels.
                            using (Font f = new Font("Segoe UI", Math.Max(10, 21 * s), FontStyle.Bold, GraphicsUnit.Pixel))
                            {
                                // Centers the glyph in a rectangle that covers the filled circle.
                                StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                                g.DrawString("?", f, Brushes.White, R(3, 2, 26, 27, s), format);
                            }
                            break;
                    }
                }
                // The GDI+ bitmap is written to PNG and decoded into a WPF BitmapImage. OnLoad
                // reads the stream fully before the stream and the bitmap are disposed.
                using (MemoryStream stream = new MemoryStream())
                {
                    bitmap.Save(stream, ImageFormat.Png);
                    stream.Position = 0;
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
        }

        /// <summary>
        /// Draws a page outline in grid units with two text lines, 6 and 10 units below its top,
        /// inset 4 units from each side.
        /// </summary>
        private static void Page(Graphics g, float x, float y, float w, float h, float s, Pen pen, Brush fill)
        {
            var rect = R(x, y, w, h, s);
            g.FillRectangle(fill, rect);
            g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
            g.DrawLine(pen, (x + 4) * s, (y + 6) * s, (x + w - 4) * s, (y + 6) * s);
            g.DrawLine(pen, (x + 4) * s, (y + 10) * s, (x + w - 4) * s, (y + 10) * s);
        }

        /// <summary>
        /// Converts grid units to pixels by multiplying each value by s.
        /// </summary>
        private static RectangleF R(float x, float y, float w, float h, float s)
        {
            return new RectangleF(x * s, y * s, w * s, h * s);
        }

        private static void DrawRectangle(Graphics g, Pen pen, RectangleF rect)
        {
            g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
        }
    }
}
