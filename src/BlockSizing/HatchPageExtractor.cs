/*
 * Turns solid hatches made of eight straight loops into model-kind sheets once polylines confirm
 * them. Apply makes three passes over the same occurrences. First it collects hatch candidates
 * with world-space bounds. Next it records polyline start points inside each candidate. Last it
 * adds a sheet for each candidate with at least 32 such points in all four quadrants, spread over
 * 40% of each side, and then appends a summary to EntityGrouper.ReportLines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Analysis;
using Resources;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace BlockSizing
{
    /// <summary>
    /// Wykrywa ramki arkuszy narysowane jako pełne wypełnienia Hatch (8 pętli),
    /// potwierdzone narożnikami Polyline leżącymi wewnątrz ich obrysu.
    /// </summary>
    internal sealed class HatchPageExtractor : IDrawingSheetRule
    {
        /// <summary>
        /// Shared between the passes: phase 1 sets Entity and Bounds, phase 2 accumulates the point
        /// count, quadrant bits and the spread of points, and phase 3 reads them; the Min/Max
        /// fields start inverted so the first point sets them.
        /// </summary>
        private sealed class HatchCandidate
        {
            public BlockOccurrence Entity;
            public Extents3d Bounds;
            public int VertexCount;
            public int CornerMask;
            public double MinX = double.MaxValue;
            public double MinY = double.MaxValue;
            public double MaxX = double.MinValue;
            public double MaxY = double.MinValue;
        }

        public EntityKind Kind => EntityKind.Model;

        public void Apply(Transaction transaction, IList<BlockOccurrence> occurrences, SizingOptions options, double unitScale, List<SheetInfo> sheets)
        {
            // Faza 1: pełne wypełnienia Hatch o 8 pętlach układających się w siatkę — kandydaci na ramki.
            List<HatchCandidate> candidates = new List<HatchCandidate>();
            foreach (BlockOccurrence occurrence in occurrences)
            {
                Hatch hatch = occurrence.Entity as Hatch;
                if (hatch == null) continue;
                // Any exception while reading the hatch skips it instead of ending the pass.
                try
                {
                    if (!hatch.IsSolidFill || hatch.NumberOfLoops != 8) continue;
                    List<GridDetector.GridPoint[]> loops = new List<GridDetector.GridPoint[]>();
                    bool valid = true;
                    for (int loopIndex = 0; loopIndex < 8; loopIndex++)
                    {
                        HatchLoop loop = hatch.GetLoopAt(loopIndex);
                        // A loop needs 3 or 4 straight vertices, and a 4-vertex loop only passes
                        // when its last vertex repeats the first, so every accepted loop reaches
                        // IsGridShape as three points.
                        if (!loop.IsPolyline || loop.Polyline.Count < 3 || loop.Polyline.Count > 4) { valid = false; break; }
                        List<GridDetector.GridPoint> points = new List<GridDetector.GridPoint>();
                        foreach (BulgeVertex vertex in loop.Polyline)
                        {
                            if (Math.Abs(vertex.Bulge) > 1e-10) { valid = false; break; }
                            // Loop vertices lie in the hatch plane: they are lifted to its
                            // elevation, mapped to world through its normal, then through the
                            // occurrence transform, and only X and Y are kept.
                            Point3d planePoint = new Point3d(vertex.Vertex.X, vertex.Vertex.Y, hatch.Elevation)
                                .TransformBy(Matrix3d.PlaneToWorld(hatch.Normal));
                            Point3d worldPoint = planePoint.TransformBy(occurrence.Transform);
                            points.Add(new GridDetector.GridPoint(worldPoint.X, worldPoint.Y));
                        }
                        if (points.Count == 4)
                        {
                            GridDetector.GridPoint first = points[0]; GridDetector.GridPoint last = points[3];
                            if (Math.Abs(first.X - last.X) > 1e-7 || Math.Abs(first.Y - last.Y) > 1e-7) { valid = false; break; }
                            points.RemoveAt(3);
                        }
                        loops.Add(points.ToArray());
                    }
                    if (!valid || !GridDetector.IsGridShape(loops)) continue;
                    List<GridDetector.GridPoint> allPoints = loops.SelectMany(pts => pts).ToList();
                    // Bounds span all 24 loop points, flattened to Z = 0.
                    Extents3d bounds = new Extents3d(
                        new Point3d(allPoints.Min(pt => pt.X), allPoints.Min(pt => pt.Y), 0),
                        new Point3d(allPoints.Max(pt => pt.X), allPoints.Max(pt => pt.Y), 0));
                    Point3d maxPoint = bounds.MaxPoint, minPoint = bounds.MinPoint;
                    double width = maxPoint.X - minPoint.X, height = maxPoint.Y - minPoint.Y;
                    // Sides are judged in scaled units; near-square shapes with a ratio under 1.12
                    // are dropped, while for example 420×297 gives 1.414 and is kept if
                    // MaxAspectRatio allows.
                    if (Math.Min(width, height) * unitScale < options.MinSideLength || Math.Max(width, height) / Math.Min(width, height) < 1.12) continue;
                    if (Math.Max(width, height) / Math.Min(width, height) > options.MaxAspectRatio) continue;
                    candidates.Add(new HatchCandidate() { Entity = occurrence, Bounds = bounds });
                }
                catch { continue; }
            }
            // Without candidates the method ends here and writes no report line.
            if (candidates.Count == 0) return;

            // Faza 2: zliczenie narożników Polyline leżących wewnątrz BB hatcha.
            foreach (BlockOccurrence other in occurrences)
            {
                Polyline polyline = other.Entity as Polyline;
                if (polyline == null || polyline.NumberOfVertices == 0) continue;
                Point3d corner;
                // Only the first vertex of each polyline, taken to world space, is counted.
                try { corner = polyline.GetPoint3dAt(0).TransformBy(other.Transform); } catch { continue; }
                foreach (HatchCandidate candidate in candidates)
                {
                    // A candidate that already passes every phase 3 test stops collecting points.
                    if (candidate.VertexCount >= 32 && candidate.CornerMask == 15
                        && candidate.MaxX - candidate.MinX > (candidate.Bounds.MaxPoint.X - candidate.Bounds.MinPoint.X) * 0.4
                        && candidate.MaxY - candidate.MinY > (candidate.Bounds.MaxPoint.Y - candidate.Bounds.MinPoint.Y) * 0.4) continue;
                    // Corners count only when they share the candidate's EntityId and LayoutName. When
                    // Depth is positive, BlockId must match as well.
                    if (other.EntityId != candidate.Entity.EntityId || other.LayoutName != candidate.Entity.LayoutName) continue;
                    if (candidate.Entity.Depth > 0 && other.BlockId != candidate.Entity.BlockId) continue;
                    Point3d min = candidate.Bounds.MinPoint, max = candidate.Bounds.MaxPoint;
                    // Points within 2% of any edge are ignored; for a box from 0 to 1000 wide,
                    // only X strictly between 20 and 980 counts.
                    if (corner.X <= min.X + (max.X - min.X) * 0.02 || corner.X >= max.X - (max.X - min.X) * 0.02
                        || corner.Y <= min.Y + (max.Y - min.Y) * 0.02 || corner.Y >= max.Y - (max.Y - min.Y) * 0.02) continue;
                    candidate.VertexCount++;
                    // The shift is 1 for the right half plus 2 for the upper half, so bits 1, 2, 4
                    // and 8 mark lower-left, lower-right, upper-left and upper-right, and 15 means
                    // all four.
                    candidate.CornerMask |= 1 << ((corner.X > (min.X + max.X) / 2.0 ? 1 : 0) + (corner.Y > (min.Y + max.Y) / 2.0 ? 2 : 0));
                    candidate.MinX = Math.Min(candidate.MinX, corner.X);
                    candidate.MaxX = Math.Max(candidate.MaxX, corner.X);
                    candidate.MinY = Math.Min(candidate.MinY, corner.Y);
                    candidate.MaxY = Math.Max(candidate.MaxY, corner.Y);
                }
            }

            // Faza 3: kandydaci z narożnikami we wszystkich ćwiartkach stają się arkuszami;
            // mniejsze arkusze papieru leżące w ich wnętrzu są usuwane.
            int added = 0, removed = 0;
            foreach (HatchCandidate candidate in candidates)
            {
                double boxWidth = candidate.Bounds.MaxPoint.X - candidate.Bounds.MinPoint.X, boxHeight = candidate.Bounds.MaxPoint.Y - candidate.Bounds.MinPoint.Y;
                // Example: a 1000×700 box needs 32 points covering all quadrants and spanning at
                // least 400 in X and 280 in Y.
                if (candidate.VertexCount < 32 || candidate.CornerMask != 0b1111 || candidate.MaxX - candidate.MinX < boxWidth * 0.4 || candidate.MaxY - candidate.MinY < boxHeight * 0.4) continue;
                // Scaled dimensions are matched; with no match PaperSize falls back to a resource
                // string and ScaleFactor and Rotation to zero.
                SheetSize? size = ScaleResolver.MatchSheetSize(boxWidth * unitScale, boxHeight * unitScale, options);
                // Only paper-kind sheets that are unprinted, error-free, not excluded and matching
                // on EntityId and LayoutName are removed, and only when they lie strictly inside the box. Edges
                // that touch are kept.
                removed += sheets.RemoveAll(sheet => sheet.Layout == EntityKind.Paper && !sheet.IsPrinted && !sheet.HasError && !sheet.IsExcluded
                    && sheet.SheetId == candidate.Entity.EntityId && sheet.LayoutName == candidate.Entity.LayoutName
                    && sheet.Extents.MinPoint.X > candidate.Bounds.MinPoint.X && sheet.Extents.MinPoint.Y > candidate.Bounds.MinPoint.Y
                    && sheet.Extents.MaxPoint.X < candidate.Bounds.MaxPoint.X && sheet.Extents.MaxPoint.Y < candidate.Bounds.MaxPoint.Y);
                // The hatch's layer fills both Label and Title, and Extents stay in drawing units
                // while Width and Height are scaled; added sheets are model-kind, so later
                // candidates never remove them.
                sheets.Add(new SheetInfo()
                {
                    ViewportId = candidate.Entity.BlockId, SheetId = candidate.Entity.EntityId, LayoutName = candidate.Entity.LayoutName, Layout = Kind,
                    Label = candidate.Entity.Entity.Layer, Title = candidate.Entity.Entity.Layer,
                    Extents = candidate.Bounds, Width = boxWidth * unitScale, Height = boxHeight * unitScale, IsSelected = true, IsPrinted = true,
                    PaperSize = size?.Name ?? LazyStrings.GetString42(), ScaleFactor = size?.Width ?? 0,
                    Rotation = size?.Length ?? 0.0
                });
                added++;
            }
            // Reports the candidate count, sheets added and paper sheets removed, formatted with
            // LazyStrings.adn().
            EntityGrouper.ReportLines.Add(string.Format(LazyStrings.adn(), candidates.Count, added, removed));
        }
    }
}
