// Stand-in for the CAD host's extents (Autodesk.AutoCAD.DatabaseServices.Extents3d/Extents2d), written from the
// plug-in's callers: axis-aligned boxes with real math. It is not the host's code.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A box; a new one (default) holds no point yet, so the first point added becomes both corners.</summary>
    public partial struct Extents3d
    {
        private bool hasPoints;

        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = min;
            MaxPoint = max;
            hasPoints = true;
        }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d p)
        {
            if (!hasPoints) { MinPoint = p; MaxPoint = p; hasPoints = true; return; }
            MinPoint = new Point3d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y), Math.Min(MinPoint.Z, p.Z));
            MaxPoint = new Point3d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y), Math.Max(MaxPoint.Z, p.Z));
        }

        public void AddExtents(Extents3d e)
        {
            if (!e.hasPoints) return;
            AddPoint(e.MinPoint);
            AddPoint(e.MaxPoint);
        }

        public void TransformBy(Matrix3d m)
        {
            Point3d a = MinPoint, b = MaxPoint;
            var corners = new[]
            {
                new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(a.X, b.Y, a.Z), new Point3d(b.X, b.Y, a.Z),
                new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(a.X, b.Y, b.Z), new Point3d(b.X, b.Y, b.Z),
            };
            var box = new Extents3d();
            foreach (Point3d c in corners) box.AddPoint(c.TransformBy(m));
            this = box;
        }

        public bool IsEqualTo(Extents3d other) => MinPoint.IsEqualTo(other.MinPoint) && MaxPoint.IsEqualTo(other.MaxPoint);
        public override string ToString() => "(" + MinPoint + "," + MaxPoint + ")";
    }

    public partial struct Extents2d
    {
        private bool hasPoints;

        public Extents2d(Point2d min, Point2d max)
        {
            MinPoint = min;
            MaxPoint = max;
            hasPoints = true;
        }

        public Extents2d(double minX, double minY, double maxX, double maxY) : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }
        public Point2d MinPoint { get; private set; }
        public Point2d MaxPoint { get; private set; }

        public void AddPoint(Point2d p)
        {
            if (!hasPoints) { MinPoint = p; MaxPoint = p; hasPoints = true; return; }
            MinPoint = new Point2d(Math.Min(MinPoint.X, p.X), Math.Min(MinPoint.Y, p.Y));
            MaxPoint = new Point2d(Math.Max(MaxPoint.X, p.X), Math.Max(MaxPoint.Y, p.Y));
        }
    }
}
