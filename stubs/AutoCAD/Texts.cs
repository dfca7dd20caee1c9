// Stand-in for the CAD host's texts (Autodesk.AutoCAD.DatabaseServices): single-line text, multi-line text and
// block attributes, written from the plug-in's callers. No fonts are read: a text's box is measured with a fixed
// character cell (see TextBox). It is not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum AttachmentPoint
    {
        TopLeft = 1,
        TopCenter = 2,
        TopRight = 3,
        MiddleLeft = 4,
        MiddleCenter = 5,
        MiddleRight = 6,
        BottomLeft = 7,
        BottomCenter = 8,
        BottomRight = 9,
    }

    /// <summary>A single line of text whose baseline starts at Position.</summary>
    public partial class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId TextStyleId { get; set; }

        internal override void SetKindDefaults(Database database)
        {
            if (database != null) TextStyleId = database.Textstyle;
        }

        internal override void Appended(Database database)
        {
            base.Appended(database);
            if (TextStyleId.IsNull) TextStyleId = database.Textstyle;
        }

        internal override IEnumerable<Point3d> Outline() =>
            TextBox.Corners(Position, Normal, Rotation, TextBox.Width(TextString, Height) * WidthFactor, Height);

        internal override void Transform(Matrix3d m)
        {
            Vector3d xAxis = Vector3d.XAxis.RotateBy(Rotation, Vector3d.ZAxis).TransformBy(Matrix3d.PlaneToWorld(Normal));
            Vector3d newX = xAxis.TransformBy(m);
            Normal = Normal.TransformBy(m).GetNormal();
            Position = Position.TransformBy(m);
            Height *= Shapes.PlanarScale(m);
            Vector3d inPlane = newX.TransformBy(Matrix3d.WorldToPlane(Normal));
            Rotation = Math.Atan2(inPlane.Y, inPlane.X);
        }
    }

    /// <summary>Multi-line text: Contents holds the format codes, Text the plain text.</summary>
    public partial class MText : Entity
    {
        public string Contents { get; set; } = "";
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        /// <summary>The width lines wrap at in the host; the stand-in does not wrap, so its box is as wide as the
        /// longest line.</summary>
        public double Width { get; set; }
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public bool BackgroundFill { get; set; }
        public ObjectId TextStyleId { get; set; }

        /// <summary>Contents without format codes: \P and \X become line breaks, {\f...;} groups and other codes go.</summary>
        public string Text => TextBox.StripFormat(Contents);

        internal override void SetKindDefaults(Database database)
        {
            if (database != null) TextStyleId = database.Textstyle;
        }

        internal override void Appended(Database database)
        {
            base.Appended(database);
            if (TextStyleId.IsNull) TextStyleId = database.Textstyle;
        }

        internal override IEnumerable<Point3d> Outline()
        {
            string[] lines = Text.Split('\n');
            double width = lines.Max(l => TextBox.Width(l, TextHeight));
            // Lines are 5/3 of the text height apart.
            double height = TextHeight + (lines.Length - 1) * TextHeight * 5 / 3;
            int a = (int)Attachment - 1;
            double dx = -width * (a % 3) / 2.0, dy = -height * (2 - a / 3) / 2.0;
            Vector3d inPlane = Direction.TransformBy(Matrix3d.WorldToPlane(Normal));
            double rotation = Math.Atan2(inPlane.Y, inPlane.X);
            return TextBox.Corners(Location, Normal, rotation, width, height, dx, dy);
        }

        internal override void Transform(Matrix3d m)
        {
            Location = Location.TransformBy(m);
            double scale = Shapes.PlanarScale(m);
            TextHeight *= scale;
            Width *= scale;
            Direction = Direction.TransformBy(m).GetNormal();
            Normal = Normal.TransformBy(m).GetNormal();
        }
    }

    /// <summary>The template of an attribute in a block definition.</summary>
    public partial class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        /// <summary>A constant attribute shows its text in every reference and gets no attribute there.</summary>
        public bool Constant { get; set; }
    }

    /// <summary>An attribute of a block reference, owned by it.</summary>
    public partial class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }

        /// <summary>An attribute explodes into a text with its string and geometry.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            var text = new DBText
            {
                TextString = TextString, Position = Position, Height = Height, Rotation = Rotation, WidthFactor = WidthFactor,
                Normal = Normal, TextStyleId = TextStyleId, Layer = Layer, Color = Color, Transparency = Transparency,
                PlotStyleName = PlotStyleName, Visible = Visible, Source = IdBase,
            };
            entitySet.Add(text);
        }
    }

    internal static class TextBox
    {
        /// <summary>A text's length with a fixed cell: a wide (CJK, full-width) character is as wide as the text is
        /// high, any other two thirds of that.</summary>
        public static double Width(string text, double height) =>
            (text ?? "").Sum(c => c >= 0x2E80 ? 1.0 : 2.0 / 3) * height;

        /// <summary>The four corners of a box of the given size whose lower left is (dx, dy) from the origin, turned by
        /// rotation in the plane of the normal.</summary>
        public static IEnumerable<Point3d> Corners(Point3d origin, Vector3d normal, double rotation, double width, double height,
            double dx = 0, double dy = 0)
        {
            Matrix3d toWorld = Matrix3d.PlaneToWorld(normal);
            Vector3d x = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0).TransformBy(toWorld);
            Vector3d y = new Vector3d(-Math.Sin(rotation), Math.Cos(rotation), 0).TransformBy(toWorld);
            Point3d lowerLeft = origin + x * dx + y * dy;
            return new[] { lowerLeft, lowerLeft + x * width, lowerLeft + x * width + y * height, lowerLeft + y * height };
        }

        private static readonly Regex Codes = new Regex(@"\\[PX]|\\[\\{}]|\\[fFcCHhTtQqWwAap][^;]*;|\\[LlOoKk]|\\S[^;]*;|[{}]");

        public static string StripFormat(string contents) =>
            Codes.Replace(contents ?? "", m =>
                m.Value == @"\P" || m.Value == @"\X" ? "\n" :
                m.Value.Length == 2 && m.Value[0] == '\\' && "\\{}".IndexOf(m.Value[1]) >= 0 ? m.Value.Substring(1) : "");
    }
}
