// Stand-in for the CAD host's curves (Autodesk.AutoCAD.DatabaseServices): lines, lightweight polylines with
// bulges, old-style 2D/3D polylines with vertex objects and splines, with real geometry, written from the
// plug-in's callers. It is not the host's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Curve : Entity
    {
        public virtual Point3d StartPoint { get; set; }
        public virtual Point3d EndPoint { get; set; }
    }

    public partial class Line : Curve
    {
        public Line() { }

        public Line(Point3d start, Point3d end)
        {
            StartPoint = start;
            EndPoint = end;
        }

        internal override IEnumerable<Point3d> Outline() => new[] { StartPoint, EndPoint };

        internal override void Transform(Matrix3d m)
        {
            StartPoint = StartPoint.TransformBy(m);
            EndPoint = EndPoint.TransformBy(m);
        }
    }

    /// <summary>A lightweight polyline: 2D vertices with bulges and widths in the plane of its normal at its
    /// elevation.</summary>
    public partial class Polyline : Curve
    {
        private struct Vertex
        {
            public Point2d Point;
            public double Bulge, StartWidth, EndWidth;
        }

        private readonly List<Vertex> vertices = new List<Vertex>();

        public bool Closed { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public int NumberOfVertices => vertices.Count;

        [NotSaved]
        public double ConstantWidth
        {
            get => vertices.Count == 0 ? 0 : vertices[0].StartWidth;
            set
            {
                for (int i = 0; i < vertices.Count; i++)
                    vertices[i] = new Vertex { Point = vertices[i].Point, Bulge = vertices[i].Bulge, StartWidth = value, EndWidth = value };
                pendingWidth = value;
            }
        }

        // A width set before any vertex is added applies to the vertices added later with zero widths.
        private double pendingWidth;

        [NotSaved]
        public override Point3d StartPoint => GetPoint3dAt(0);

        [NotSaved]
        public override Point3d EndPoint => GetPoint3dAt(Closed ? 0 : vertices.Count - 1);

        public void AddVertexAt(int index, Point2d point, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > vertices.Count) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "index");
            if (startWidth == 0 && endWidth == 0) startWidth = endWidth = pendingWidth;
            vertices.Insert(index, new Vertex { Point = point, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        }

        public Point2d GetPoint2dAt(int index) => vertices[index].Point;
        public double GetBulgeAt(int index) => vertices[index].Bulge;
        public Point3d GetPoint3dAt(int index) => ToWorld(vertices[index].Point);

        private Matrix3d PlaneToWorld => Matrix3d.PlaneToWorld(Normal);
        private Point3d ToWorld(Point2d p) => new Point3d(p.X, p.Y, Elevation).TransformBy(PlaneToWorld);

        internal override IEnumerable<Point3d> Outline()
        {
            var points = new List<Point3d>();
            int count = vertices.Count;
            int segments = Closed ? count : count - 1;
            if (count == 1) points.Add(GetPoint3dAt(0));
            for (int i = 0; i < segments; i++)
            {
                Vertex a = vertices[i], b = vertices[(i + 1) % count];
                foreach (Point2d p in Shapes.BulgeSegment(a.Point, b.Point, a.Bulge)) points.Add(ToWorld(p));
            }
            return points;
        }

        internal override void Transform(Matrix3d m)
        {
            Vector3d normal = Normal.TransformBy(m).GetNormal();
            bool mirrored = Shapes.Determinant(m) < 0;
            double scale = Shapes.PlanarScale(m);
            Matrix3d toPlane = Matrix3d.WorldToPlane(normal);
            var world = vertices.Select(v => ToWorld(v.Point).TransformBy(m)).ToList();
            Normal = normal;
            Elevation = world.Count == 0 ? Elevation : world[0].TransformBy(toPlane).Z;
            for (int i = 0; i < vertices.Count; i++)
                vertices[i] = new Vertex
                {
                    Point = world[i].TransformBy(toPlane).Convert2d(),
                    Bulge = mirrored ? -vertices[i].Bulge : vertices[i].Bulge,
                    StartWidth = vertices[i].StartWidth * scale,
                    EndWidth = vertices[i].EndWidth * scale,
                };
        }

        internal override void Write(JObject o)
        {
            base.Write(o);
            o["Vertices"] = new JArray(vertices.Select(v => new JArray(v.Point.X, v.Point.Y, v.Bulge, v.StartWidth, v.EndWidth)));
        }

        internal override void Read(JObject o)
        {
            base.Read(o);
            vertices.Clear();
            foreach (JArray v in (JArray)o["Vertices"])
                vertices.Add(new Vertex { Point = new Point2d((double)v[0], (double)v[1]), Bulge = (double)v[2], StartWidth = (double)v[3], EndWidth = (double)v[4] });
        }
    }

    /// <summary>An old-style 2D polyline; its vertices are objects of their own that it owns, and enumerating it
    /// gives their ids.</summary>
    public partial class Polyline2d : Curve, IEnumerable
    {
        private readonly List<ObjectId> vertexIds = new List<ObjectId>();

        public bool Closed { get; set; }
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        public ObjectId AppendVertex(Vertex2d vertex)
        {
            CheckWrite();
            if (Database == null) throw new Runtime.Exception(Runtime.ErrorStatus.NoDatabase);
            ObjectId id = Database.AddObject(vertex, ObjectId);
            vertexIds.Add(id);
            return id;
        }

        private IEnumerable<Vertex2d> Vertices => Parts<Vertex2d>(vertexIds);

        internal override void Adopt(Entity part) => AppendVertex((Vertex2d)part);

        internal override IEnumerable<ObjectId> Owned => vertexIds;
        internal override void AddOwned(ObjectId id, JObject data) => vertexIds.Add(id);

        internal override IEnumerable<Point3d> Outline()
        {
            Matrix3d toWorld = Matrix3d.PlaneToWorld(Normal);
            var list = Vertices.ToList();
            var points = new List<Point3d>();
            int segments = Closed ? list.Count : list.Count - 1;
            if (list.Count == 1) points.Add(list[0].Position);
            for (int i = 0; i < segments; i++)
            {
                Vertex2d a = list[i], b = list[(i + 1) % list.Count];
                foreach (Point2d p in Shapes.BulgeSegment(a.Position.Convert2d(), b.Position.Convert2d(), a.Bulge))
                    points.Add(new Point3d(p.X, p.Y, Elevation).TransformBy(toWorld));
            }
            return points;
        }

        internal override void Transform(Matrix3d m)
        {
            foreach (Vertex2d v in Vertices) v.Position = v.Position.TransformBy(m);
            Elevation = Vertices.Select(v => v.Position.Z).FirstOrDefault();
        }

        public IEnumerator GetEnumerator() => Vertices.Select(v => v.ObjectId).ToList().GetEnumerator();
    }

    public partial class Vertex2d : Entity
    {
        public Vertex2d() { }

        /// <summary>
        /// Start width, end width and tangent are ignored in this stub, unlike AutoCAD's Vertex2d,
        /// whose constructor keeps them as its StartWidth, EndWidth and Tangent.
        /// </summary>
        public Vertex2d(Point3d position, double bulge, double startWidth, double endWidth, double tangent)
        {
            Position = position;
            Bulge = bulge;
        }

        /// <summary>The vertex in the polyline's plane (X, Y) at its elevation.</summary>
        public Point3d Position { get; set; }
        public double Bulge { get; set; }

        internal override IEnumerable<Point3d> Outline() => new[] { Position };
        internal override void Transform(Matrix3d m) => Position = Position.TransformBy(m);
    }

    /// <summary>An old-style 3D polyline of straight segments through its vertex objects.</summary>
    public partial class Polyline3d : Curve, IEnumerable
    {
        private readonly List<ObjectId> vertexIds = new List<ObjectId>();

        public bool Closed { get; set; }

        public ObjectId AppendVertex(PolylineVertex3d vertex)
        {
            CheckWrite();
            if (Database == null) throw new Runtime.Exception(Runtime.ErrorStatus.NoDatabase);
            ObjectId id = Database.AddObject(vertex, ObjectId);
            vertexIds.Add(id);
            return id;
        }

        private IEnumerable<PolylineVertex3d> Vertices => Parts<PolylineVertex3d>(vertexIds);

        internal override void Adopt(Entity part) => AppendVertex((PolylineVertex3d)part);

        internal override IEnumerable<ObjectId> Owned => vertexIds;
        internal override void AddOwned(ObjectId id, JObject data) => vertexIds.Add(id);
        internal override IEnumerable<Point3d> Outline() => Vertices.Select(v => v.Position).ToList();

        internal override void Transform(Matrix3d m)
        {
            foreach (PolylineVertex3d v in Vertices) v.Position = v.Position.TransformBy(m);
        }

        public IEnumerator GetEnumerator() => Vertices.Select(v => v.ObjectId).ToList().GetEnumerator();
    }

    public partial class PolylineVertex3d : Entity
    {
        public PolylineVertex3d() { }
        public PolylineVertex3d(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        internal override IEnumerable<Point3d> Outline() => new[] { Position };
        internal override void Transform(Matrix3d m) => Position = Position.TransformBy(m);
    }

    /// <summary>A clamped B-spline through its control points, of the given degree.</summary>
    public partial class Spline : Curve
    {
        private List<Point3d> controlPoints = new List<Point3d>();

        public Spline() { }

        public Spline(Point3dCollection controlPoints, int degree)
        {
            this.controlPoints = controlPoints.ToList();
            Degree = degree;
        }

        public int Degree { get; set; } = 3;

        [NotSaved]
        public override Point3d StartPoint => controlPoints.Count == 0 ? Point3d.Origin : controlPoints[0];

        [NotSaved]
        public override Point3d EndPoint => controlPoints.Count == 0 ? Point3d.Origin : controlPoints[controlPoints.Count - 1];

        internal override IEnumerable<Point3d> Outline()
        {
            int n = controlPoints.Count;
            if (n == 0) yield break;
            int p = Math.Max(1, Math.Min(Degree, n - 1));
            // Clamped uniform knots: p + 1 zeros, the inner knots, p + 1 ones.
            var knots = new double[n + p + 1];
            for (int i = 0; i < knots.Length; i++)
                knots[i] = i <= p ? 0 : i >= n ? 1 : (double)(i - p) / (n - p);
            const int samples = 512;
            for (int s = 0; s <= samples; s++) yield return DeBoor(knots, p, (double)s / samples);
        }

        private Point3d DeBoor(double[] knots, int p, double t)
        {
            int n = controlPoints.Count;
            int k = p;
            while (k < n - 1 && t >= knots[k + 1]) k++;
            var d = new Vector3d[p + 1];
            for (int j = 0; j <= p; j++) d[j] = controlPoints[j + k - p] - Point3d.Origin;
            for (int r = 1; r <= p; r++)
                for (int j = p; j >= r; j--)
                {
                    double denominator = knots[j + 1 + k - r] - knots[j + k - p];
                    double alpha = denominator == 0 ? 0 : (t - knots[j + k - p]) / denominator;
                    d[j] = d[j - 1] * (1 - alpha) + d[j] * alpha;
                }
            return Point3d.Origin + d[p];
        }

        internal override void Transform(Matrix3d m) => controlPoints = controlPoints.Select(c => c.TransformBy(m)).ToList();

        internal override void Write(JObject o)
        {
            base.Write(o);
            o["ControlPoints"] = new JArray(controlPoints.Select(c => DrawingFile.Json(c)));
        }

        internal override void Read(JObject o)
        {
            base.Read(o);
            controlPoints = ((JArray)o["ControlPoints"]).Select(DrawingFile.Point).ToList();
        }
    }

    /// <summary>Geometry shared by the entities.</summary>
    internal static class Shapes
    {
        /// <summary>Points along a polyline segment: its ends, and for an arc (bulge = tan(sweep / 4)) samples at
        /// most a degree apart plus its exact extreme points along X and Y.</summary>
        public static IEnumerable<Point2d> BulgeSegment(Point2d a, Point2d b, double bulge)
        {
            yield return a;
            if (Math.Abs(bulge) > 1e-12 && a.DistanceTo(b) > 0)
            {
                double sweep = 4 * Math.Atan(bulge);
                double chord = a.DistanceTo(b);
                double radius = chord / (2 * Math.Sin(Math.Abs(sweep) / 2));
                Vector2d along = (b - a).GetNormal();
                var left = new Vector2d(-along.Y, along.X);
                // The centre is left of the chord for a counter-clockwise arc of less than a half turn; past a
                // half turn the cosine turns negative and moves it to the other side.
                Point2d mid = a + (b - a) * 0.5;
                Point2d center = mid + left * (Math.Sign(bulge) * radius * Math.Cos(sweep / 2));
                double start = Math.Atan2(a.Y - center.Y, a.X - center.X);
                foreach (double angle in ArcAngles(start, sweep))
                    yield return new Point2d(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));
            }
            yield return b;
        }

        /// <summary>Angles along a sweep from start: every degree and each quarter turn it passes.</summary>
        public static IEnumerable<double> ArcAngles(double start, double sweep)
        {
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 180)));
            for (int i = 1; i < steps; i++) yield return start + sweep * i / steps;
            double lo = Math.Min(start, start + sweep), hi = Math.Max(start, start + sweep);
            for (double q = Math.Ceiling(lo / (Math.PI / 2)) * (Math.PI / 2); q < hi; q += Math.PI / 2) yield return q;
        }

        public static double Determinant(Matrix3d m) =>
            m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) -
            m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) +
            m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);

        /// <summary>The length a unit length in the XY plane gets under the transform (mean of the two axes).</summary>
        public static double PlanarScale(Matrix3d m) =>
            (Vector3d.XAxis.TransformBy(m).Length + Vector3d.YAxis.TransformBy(m).Length) / 2;
    }
}
