/*
 * Packs four polyline corners into a flat X,Y array and checks that such an array on a SheetInfo
 * forms a true rectangle agreeing with its axis-aligned extents. For a valid rectangle it also
 * builds a rotation frame in which the rectangle is axis-aligned. GetMatchingCorners and
 * IsPointInside both call TryGetOrientedExtents first and depend on what it sets.
 */
using System;
using Analysis;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace AcadPlotTools
{
    internal static class BoundingBoxTools
    {
        /// <summary>
        /// Returns null when ScaleResolver supplies no simplified indices; otherwise the first four
        /// indices, in their given order, fill q as x0,y0,x1,y1,x2,y2,x3,y3 after the transform.
        /// </summary>
        internal static double[] GetTransformedCorners(Polyline poly, Matrix3d worldToLayout)
        {
            int[] order;
            if (!ScaleResolver.TryGetSimplifiedIndices(poly, out order))
                return null;

            double[] q = new double[8];
            for (int k = 0; k < 4; k++)
            {
                Point3d w = poly.GetPoint3dAt(order[k]).TransformBy(worldToLayout);
                q[k * 2] = w.X;
                q[k * 2 + 1] = w.Y;
            }
            return q;
        }

        internal static bool TryGetOrientedExtents(SheetInfo vp, out Extents3d visibleExtents, out Matrix3d rectFrame)
        {
            visibleExtents = vp.Extents;
            rectFrame = Matrix3d.Identity;
            double[] q = vp.DrawingSize;
            if (q == null || q.Length != 8)
                return false;
            foreach (double v in q)
            {
                if (double.IsNaN(v) || double.IsInfinity(v))
                    return false;
            }

            Point3d[] p = new Point3d[4];
            Extents3d fromCorners = new Extents3d();
            for (int k = 0; k < 4; k++)
            {
                p[k] = new Point3d(q[k * 2], q[k * 2 + 1], vp.Extents.MinPoint.Z);
                fromCorners.AddPoint(p[k]);
            }

            // The tolerance grows with the extents diagonal but never drops below 1e-6; for
            // example, a diagonal of 1000 gives 1e-4.
            double tol = Math.Max(1e-6, (vp.Extents.MaxPoint - vp.Extents.MinPoint).Length * 1e-7);
            if (fromCorners.MinPoint.DistanceTo(vp.Extents.MinPoint) > tol
                || fromCorners.MaxPoint.DistanceTo(vp.Extents.MaxPoint) > tol)
                return false;

            for (int i = 0; i < 4; i++)
            {
                Vector3d e1 = p[(i + 1) % 4] - p[i];
                Vector3d e2 = p[(i + 2) % 4] - p[(i + 1) % 4];
                if (e1.Length < 1e-9 || e2.Length < 1e-9)
                    return false;
                // Adjacent edges must be perpendicular within a relative cosine of 1e-5. The next
                // check requires each edge to cancel its opposite, so the corners must run in
                // order around a closed shape.
                if (Math.Abs(e1.DotProduct(e2)) > e1.Length * e2.Length * 1e-5)
                    return false;

                Vector3d opp = p[(i + 3) % 4] - p[(i + 2) % 4];
                if ((e1 + opp).Length > tol)
                    return false;
            }

            // The edge angle is folded by quarter turns into the range -45° to 45°, so any side
            // can define the frame; for example, 100° becomes 10°.
            Vector3d edge0 = p[1] - p[0];
            double ang = Math.Atan2(edge0.Y, edge0.X);
            while (ang > Math.PI / 4) ang -= Math.PI / 2;
            while (ang < -Math.PI / 4) ang += Math.PI / 2;

            Point3d pivot = new Point3d(vp.Center().X, vp.Center().Y, vp.Extents.MinPoint.Z);
            rectFrame = Matrix3d.Rotation(ang, Vector3d.ZAxis, pivot);
            // The corners are mapped back through the inverse rotation, so visibleExtents is the
            // rectangle's own axis-aligned box in that frame.
            Matrix3d toF = rectFrame.Inverse();
            visibleExtents = new Extents3d();
            foreach (Point3d w in p)
                visibleExtents.AddPoint(w.TransformBy(toF));
            return true;
        }

        internal static Point3d[] GetMatchingCorners(SheetInfo vp, Extents2d expectedRect)
        {
            Extents3d _vis;
            Matrix3d _frame;
            if (!TryGetOrientedExtents(vp, out _vis, out _frame))
                return null;

            // Uses the same tolerance as TryGetOrientedExtents, and compares each coordinate of
            // expectedRect with the stored extents separately.
            double tol = Math.Max(1e-6, (vp.Extents.MaxPoint - vp.Extents.MinPoint).Length * 1e-7);
            if (Math.Abs(expectedRect.MinPoint.X - vp.Extents.MinPoint.X) > tol
                || Math.Abs(expectedRect.MinPoint.Y - vp.Extents.MinPoint.Y) > tol
                || Math.Abs(expectedRect.MaxPoint.X - vp.Extents.MaxPoint.X) > tol
                || Math.Abs(expectedRect.MaxPoint.Y - vp.Extents.MaxPoint.Y) > tol)
                return null;

            double[] q = vp.DrawingSize;
            Point3d[] pts = new Point3d[4];
            for (int k = 0; k < 4; k++)
                pts[k] = new Point3d(q[k * 2], q[k * 2 + 1], 0.0);
            return pts;
        }

        internal static bool IsPointInside(SheetInfo vp, Point3d pWorld)
        {
            Extents3d _vis;
            Matrix3d _frame;
            // If validation fails, the outputs keep their defaults of an identity frame and
            // vp.Extents, so the test uses the plain axis-aligned box.
            TryGetOrientedExtents(vp, out _vis, out _frame);
            Point3d pFrame = pWorld.TransformBy(_frame.Inverse());
            return pFrame.X >= _vis.MinPoint.X && pFrame.X <= _vis.MaxPoint.X
                && pFrame.Y >= _vis.MinPoint.Y && pFrame.Y <= _vis.MaxPoint.Y;
        }
    }
}
