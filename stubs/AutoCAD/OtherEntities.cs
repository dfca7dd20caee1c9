// Stand-in for the CAD host's other entities (Autodesk.AutoCAD.DatabaseServices): hatches with boundary loops,
// solids, viewports and proxy entities, written from the plug-in's callers. It is not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Hatches keep boundary loops as bulge-vertex polylines in the plane of Normal at Elevation,
    /// solids keep four corners, viewports a centre and size, and proxies a list of points; each
    /// one reports an outline, transforms its own geometry and writes itself to and reads itself
    /// from JSON. The host's HatchLoopTypes has more flags, but this stub defines only External and
    /// Polyline.
    /// </summary>
    public enum HatchLoopTypes
    {
        External = 1,
        Polyline = 2,
    }

    public partial class BulgeVertex
    {
        public BulgeVertex(Point2d vertex, double bulge)
        {
            Vertex = vertex;
            Bulge = bulge;
        }

        public Point2d Vertex { get; set; }
        public double Bulge { get; set; }
    }

    public partial class BulgeVertexCollection : System.Collections.ObjectModel.Collection<BulgeVertex> { }

    /// <summary>A hatch boundary loop: a polyline of bulge vertices in the hatch plane.</summary>
    public partial class HatchLoop
    {
        public HatchLoop(HatchLoopTypes loopType)
        {
            LoopType = loopType;
        }

        public HatchLoopTypes LoopType { get; set; }
        public bool IsPolyline => (LoopType & HatchLoopTypes.Polyline) != 0;
        public BulgeVertexCollection Polyline { get; } = new BulgeVertexCollection();
    }

    /// <summary>A hatch: its pattern and its boundary loops in the plane of Normal at Elevation.</summary>
    public partial class Hatch : Entity
    {
        private readonly List<HatchLoop> loops = new List<HatchLoop>();

        public string PatternName { get; set; } = "SOLID";
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public bool IsSolidFill => string.Equals(PatternName, "SOLID", StringComparison.OrdinalIgnoreCase);
        public int NumberOfLoops => loops.Count;

        public void AppendLoop(HatchLoop loop) => loops.Add(loop);
        public HatchLoop GetLoopAt(int loopIndex) => loops[loopIndex];

        internal override IEnumerable<Point3d> Outline()
        {
            Matrix3d toWorld = Matrix3d.PlaneToWorld(Normal);
            var points = new List<Point3d>();
            foreach (HatchLoop loop in loops)
            {
                var vertices = loop.Polyline;
                for (int i = 0; i < vertices.Count; i++)
                    foreach (Point2d p in Shapes.BulgeSegment(vertices[i].Vertex, vertices[(i + 1) % vertices.Count].Vertex, vertices[i].Bulge))
                        points.Add(new Point3d(p.X, p.Y, Elevation).TransformBy(toWorld));
            }
            return points;
        }

        internal override void Transform(Matrix3d m)
        {
            Matrix3d toWorld = Matrix3d.PlaneToWorld(Normal);
            Vector3d normal = Normal.TransformBy(m).GetNormal();
            Matrix3d toPlane = Matrix3d.WorldToPlane(normal);
            bool mirrored = Shapes.Determinant(m) < 0;
            double elevation = new Point3d(0, 0, Elevation).TransformBy(toWorld).TransformBy(m).TransformBy(toPlane).Z;
            foreach (HatchLoop loop in loops)
                foreach (BulgeVertex v in loop.Polyline)
                {
                    Point3d p = new Point3d(v.Vertex.X, v.Vertex.Y, Elevation).TransformBy(toWorld).TransformBy(m).TransformBy(toPlane);
                    v.Vertex = p.Convert2d();
                    elevation = p.Z;
                    if (mirrored) v.Bulge = -v.Bulge;
                }
            Normal = normal;
            Elevation = elevation;
        }

        internal override void Write(JObject o)
        {
            base.Write(o);
            o["Loops"] = new JArray(loops.Select(l => new JObject
            {
                ["LoopType"] = l.LoopType.ToString(),
                ["Vertices"] = new JArray(l.Polyline.Select(v => new JArray(v.Vertex.X, v.Vertex.Y, v.Bulge))),
            }));
        }

        internal override void Read(JObject o)
        {
            base.Read(o);
            loops.Clear();
            foreach (JObject l in (JArray)o["Loops"])
            {
                var loop = new HatchLoop((HatchLoopTypes)Enum.Parse(typeof(HatchLoopTypes), (string)l["LoopType"]));
                foreach (JArray v in (JArray)l["Vertices"])
                    loop.Polyline.Add(new BulgeVertex(new Point2d((double)v[0], (double)v[1]), (double)v[2]));
                loops.Add(loop);
            }
        }
    }

    /// <summary>A filled triangle or quadrilateral; the corners go in zigzag order (the fourth is the third for a
    /// triangle).</summary>
    public partial class Solid : Entity
    {
        private Point3d[] corners = new Point3d[4];

        public Solid() { }

        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3) : this(pointer1, pointer2, pointer3, pointer3) { }

        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4)
        {
            corners = new[] { pointer1, pointer2, pointer3, pointer4 };
        }

        internal override IEnumerable<Point3d> Outline() => corners.ToArray();
        internal override void Transform(Matrix3d m) => corners = corners.Select(c => c.TransformBy(m)).ToArray();

        internal override void Write(JObject o)
        {
            base.Write(o);
            o["Corners"] = new JArray(corners.Select(c => DrawingFile.Json(c)));
        }

        internal override void Read(JObject o)
        {
            base.Read(o);
            corners = ((JArray)o["Corners"]).Select(DrawingFile.Point).ToArray();
        }
    }

    /// <summary>A paper-space viewport: a window of Width x Height around CenterPoint.</summary>
    public partial class Viewport : Entity
    {
        public Point3d CenterPoint { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        internal override IEnumerable<Point3d> Outline() => new[]
        {
            CenterPoint - new Vector3d(Width / 2, Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0),
        };

        internal override void Transform(Matrix3d m)
        {
            CenterPoint = CenterPoint.TransformBy(m);
            double scale = Shapes.PlanarScale(m);
            Width *= scale;
            Height *= scale;
        }
    }

    /// <summary>An entity of a kind the host does not know, kept with the graphics it was saved with; its extents
    /// are those graphics' box. Proxies only come from drawing files ("Graphics": points).</summary>
    public partial class ProxyEntity : Entity
    {
        private List<Point3d> graphics = new List<Point3d>();

        public string OriginalClassName { get; set; } = "";

        internal override IEnumerable<Point3d> Outline() => graphics;

        internal override void Write(JObject o)
        {
            base.Write(o);
            o["Graphics"] = new JArray(graphics.Select(p => DrawingFile.Json(p)));
        }

        internal override void Read(JObject o)
        {
            base.Read(o);
            graphics = ((JArray)o["Graphics"] ?? new JArray()).Select(DrawingFile.Point).ToList();
        }
    }
}
