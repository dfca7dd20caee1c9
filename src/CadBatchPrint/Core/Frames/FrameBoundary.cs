/*
 * Converts a rectangular polyline frame into eight world XY corner values and uses them to recover
 * the frame's rotation, so points and plot windows can be tested against the rotated rectangle
 * rather than only its axis-aligned bounds. Read produces an x,y-pair corner array in the same
 * layout that TryLocal, PlotCorners and Contains read from BoundaryXY.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadBatchPrint.Core.Frames
{
    internal static class FrameBoundary
    {
        internal static double[] Read(Polyline polyline, Matrix3d transform)
        {
            int[] vertices;
            // Returns null when the rectangle check rejects the polyline; otherwise corners are
            // stored as x,y pairs in the order of the returned indices.
            if (!FrameGeometry.TryGetRectangleVertexIndices(polyline, out vertices)) return null;
            var result = new double[8];
            for (var i = 0; i < 4; i++) { var point = polyline.GetPoint3dAt(vertices[i]).TransformBy(transform); result[i*2]=point.X; result[i*2+1]=point.Y; }
            return result;
        }
        internal static bool TryLocal(FrameCandidate frame, out Extents3d local, out Matrix3d toWorld)
        {
            local = frame.Bounds; toWorld = Matrix3d.Identity;
            // On any failure the outputs stay as the frame's axis-aligned bounds and the identity
            // matrix.
            var boundary = frame.BoundaryXY; if (boundary == null || boundary.Length != 8) return false; foreach (var v in boundary) if (double.IsNaN(v) || double.IsInfinity(v)) return false;
            var vertices = new Point3d[4]; var bounds = new Extents3d();
            for (var i = 0; i < 4; i++) { vertices[i] = new Point3d(boundary[i*2], boundary[i*2+1], frame.Bounds.MinPoint.Z); bounds.AddPoint(vertices[i]); }
            // The corners' axis-aligned box must match the stored bounds; the tolerance scales
            // with the diagonal, e.g. 1e-4 for a diagonal of 1000, but never drops below 1e-6.
            var tolerance = Math.Max(1e-6,(frame.Bounds.MaxPoint-frame.Bounds.MinPoint).Length*1e-7); if(bounds.MinPoint.DistanceTo(frame.Bounds.MinPoint)>tolerance||bounds.MaxPoint.DistanceTo(frame.Bounds.MaxPoint)>tolerance) return false;
            // Each corner must join two non-degenerate, nearly perpendicular edges, and each edge
            // must cancel its opposite edge, so the four points form a rectangle in order.
            for (var i=0;i<4;i++){var edge=vertices[(i+1)%4]-vertices[i];var next=vertices[(i+2)%4]-vertices[(i+1)%4]; if(edge.Length<1e-9||next.Length<1e-9||Math.Abs(edge.DotProduct(next))>edge.Length*next.Length*1e-5)return false; var opposite=(edge + (vertices[(i+3)%4]-vertices[(i+2)%4])).Length; if(opposite>tolerance)return false;}
            // Folds the first edge's angle into [-π/4, π/4], so an edge along +Y (π/2) gives 0 and
            // the rotation never exceeds 45 degrees.
            var axis=vertices[1]-vertices[0]; var angle=Math.Atan2(axis.Y,axis.X); while(angle>Math.PI/4)angle-=Math.PI/2; while(angle<-Math.PI/4)angle+=Math.PI/2;
            var origin = new Point3d(frame.Center.X, frame.Center.Y, frame.Bounds.MinPoint.Z);
            toWorld = Matrix3d.Rotation(angle, Vector3d.ZAxis, origin);
            // local holds the rectangle's extents in the frame rotated about its centre.
            var inverse=toWorld.Inverse(); local=new Extents3d(); foreach(var v in vertices)local.AddPoint(v.TransformBy(inverse)); return true;
        }
        internal static Point3d[] PlotCorners(FrameCandidate frame, Extents2d window)
        {
            Extents3d local; Matrix3d inverse; if(!TryLocal(frame,out local,out inverse))return null;
            var tolerance=Math.Max(1e-6,(frame.Bounds.MaxPoint-frame.Bounds.MinPoint).Length*1e-7);
            // The requested window must equal the frame's bounds on each axis, otherwise null is
            // returned.
            if(Math.Abs(window.MinPoint.X-frame.Bounds.MinPoint.X)>tolerance||Math.Abs(window.MinPoint.Y-frame.Bounds.MinPoint.Y)>tolerance||
               Math.Abs(window.MaxPoint.X-frame.Bounds.MaxPoint.X)>tolerance||Math.Abs(window.MaxPoint.Y-frame.Bounds.MaxPoint.Y)>tolerance)return null;
            // Corners are returned flattened to Z = 0.
            var b=frame.BoundaryXY; var result=new Point3d[4]; for(var i=0;i<4;i++)result[i]=new Point3d(b[i*2],b[i*2+1],0); return result;
        }
        internal static bool Contains(FrameCandidate frame, Point3d world)
        {
            // The result of TryLocal is ignored, so an invalid boundary falls back to an
            // axis-aligned test against frame.Bounds.
            Extents3d local; Matrix3d toWorld; TryLocal(frame,out local,out toWorld); var p=world.TransformBy(toWorld.Inverse());
            return p.X>=local.MinPoint.X&&p.X<=local.MaxPoint.X&&p.Y>=local.MinPoint.Y&&p.Y<=local.MaxPoint.Y;
        }
    }
}
