// Stand-in for the CAD host's colours (Autodesk.AutoCAD.Colors): index colours (ACI), true colours and
// transparency, written from the plug-in's callers. The index palette is computed, not copied. Not the host's code.
using System;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod : byte
    {
        ByLayer = 192,
        ByBlock = 193,
        ByColor = 194,
        ByAci = 195,
        ByPen = 196,
        Foreground = 197,
        None = 200,
    }

    public sealed partial class Color
    {
        private Color(ColorMethod method, short index, byte red, byte green, byte blue)
        {
            ColorMethod = method;
            ColorIndex = index;
            Red = red;
            Green = green;
            Blue = blue;
        }

        public ColorMethod ColorMethod { get; }

        /// <summary>The index colour: 0 by block, 256 by layer, 1..255 the palette (nearest entry for a true colour).</summary>
        public short ColorIndex { get; }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }

        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByLayer) index = 256;
            else if (method == ColorMethod.ByBlock) index = 0;
            int rgb = index >= 1 && index <= 255 ? EntityColor.Palette[index] : 0xFFFFFF;
            return new Color(method, index, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }

        private static Color FromRgb(byte red, byte green, byte blue) =>
            new Color(ColorMethod.ByColor, EntityColor.LookUpAci(red, green, blue), red, green, blue);

        public static Color FromColor(System.Drawing.Color color) => FromRgb(color.R, color.G, color.B);

        public override string ToString() =>
            ColorMethod == ColorMethod.ByColor ? Red + "," + Green + "," + Blue : ColorMethod + " " + ColorIndex;

        internal JToken ToJson() => new JArray((int)ColorMethod, ColorIndex, Red, Green, Blue);

        internal static Color FromJson(JToken t)
        {
            if (!(t is JArray a)) return FromColorIndex(ColorMethod.ByLayer, 256);
            var method = (ColorMethod)(int)a[0];
            return method == ColorMethod.ByColor
                ? FromRgb((byte)a[2], (byte)a[3], (byte)a[4])
                : FromColorIndex(method, (short)a[1]);
        }
    }

    public partial struct EntityColor
    {
        /// <summary>The 255 index colours as 0xRRGGBB: 1..9 named, 10..249 24 hues x 5 shades x full/half
        /// saturation, 250..255 greys.</summary>
        internal static readonly int[] Palette = BuildPalette();

        private static int[] BuildPalette()
        {
            var p = new int[256];
            int[] named = { 0, 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
            Array.Copy(named, p, named.Length);
            double[] shades = { 255, 204, 153, 127, 76 };
            for (int i = 10; i < 250; i++)
            {
                double hue = (i - 10) / 10 * 15.0;
                double v = shades[(i % 10) / 2];
                double s = i % 2 == 0 ? 1.0 : 0.5;
                p[i] = Hsv(hue, s, v);
            }
            int[] greys = { 51, 91, 132, 173, 214, 255 };
            for (int i = 0; i < greys.Length; i++) p[250 + i] = greys[i] * 0x010101;
            return p;
        }

        private static int Hsv(double hue, double s, double v)
        {
            double c = v * s, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = v - c;
            double r, g, b;
            if (hue < 60) { r = c; g = x; b = 0; }
            else if (hue < 120) { r = x; g = c; b = 0; }
            else if (hue < 180) { r = 0; g = c; b = x; }
            else if (hue < 240) { r = 0; g = x; b = c; }
            else if (hue < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            return ((int)Math.Round(r + m) << 16) | ((int)Math.Round(g + m) << 8) | (int)Math.Round(b + m);
        }

        /// <summary>The palette entry (1..255) nearest to the colour.</summary>
        public static byte LookUpAci(byte red, byte green, byte blue)
        {
            int best = 1;
            long bestDistance = long.MaxValue;
            for (int i = 1; i < 256; i++)
            {
                int rgb = Palette[i];
                long dr = red - ((rgb >> 16) & 0xFF), dg = green - ((rgb >> 8) & 0xFF), db = blue - (rgb & 0xFF);
                long d = dr * dr + dg * dg + db * db;
                if (d < bestDistance) { bestDistance = d; best = i; }
            }
            return (byte)best;
        }
    }

    public partial struct Transparency
    {
        public Transparency(byte alpha)
        {
            Alpha = alpha;
            IsByLayer = false;
        }

        public byte Alpha { get; }
        public bool IsByLayer { get; private set; }
        internal static Transparency ByLayer => new Transparency { IsByLayer = true };
    }
}
