/*
 * Orders frame candidates for printing by grouping them into visual columns or rows. Both methods
 * use the same greedy pass. Candidates are sorted, and each one joins the existing cluster whose
 * first member passes the same-column or same-row test and is nearest along the axis; otherwise it
 * starts a new cluster. Clusters, and frames within each, are then ordered by the RightToLeft and
 * BottomToTop options. As iterators, they do this work only when enumerated, and again on every
 * enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadBatchPrint.Core.Frames
{
    internal static partial class FrameDetector
    {
        #region 阶段 3.5 6.1.X：聚类（行/列） + 末端图框选取（fix）

        /// <summary>
        /// X 聚类（同列）：按 fixedTol 判断是否同列，归入 X 最接近的列。
        /// </summary>
        private static IEnumerable<FrameCandidate> ClusterByX(
            List<FrameCandidate> frames,
            FrameDetectOptions opt,
            double fixedTol)
        {
            var clusters = new List<List<FrameCandidate>>();

            // Sorting leftmost first, then topmost, decides which frame becomes each column's
            // first member, which every later frame is compared against.
            foreach (var f in frames
                         .OrderBy(f => f.Bounds.MinPoint.X)
                         .ThenByDescending(f => f.Bounds.MaxPoint.Y))
            {
                List<FrameCandidate> best = null;
                var bestDist = double.MaxValue;

                foreach (var c in clusters)
                {
                    // Matching only against the first member keeps a column from drifting sideways
                    // as frames are added.
                    var rep = c[0];
                    if (!FrameDetector.AreInSameVisualColumn(f, rep, fixedTol))
                    {
                        continue;
                    }

                    // Example: suppose a frame at MinX 105 passes the test for columns starting at
                    // 100 and 112. Its distances are 5 and 7, so it joins the first; on a tie, the
                    // earlier cluster wins because the comparison is strict.
                    var dist = System.Math.Abs(f.Bounds.MinPoint.X - rep.Bounds.MinPoint.X);
                    if (dist < bestDist)
                    {
                        best = c;
                        bestDist = dist;
                    }
                }

                if (best == null)
                {
                    clusters.Add(new List<FrameCandidate> { f });
                }
                else
                {
                    best.Add(f);
                }
            }

            // Each cluster holds at least one frame, so Max and Min never see an empty list. Empty
            // input yields nothing.
            var orderedClusters = opt.RightToLeft
                ? clusters.OrderByDescending(r => r.Max(f => f.Bounds.MaxPoint.X))
                : clusters.OrderBy(r => r.Min(f => f.Bounds.MinPoint.X));

            foreach (var rowList in orderedClusters)
            {
                // Top-down order within a column uses top edges; bottom-up order uses bottom
                // edges.
                foreach (var f in (opt.BottomToTop
                                 ? rowList.OrderBy(f => f.Bounds.MinPoint.Y)
                                 : rowList.OrderByDescending(f => f.Bounds.MaxPoint.Y)))
                {
                    yield return f;
                }
            }
        }



        /// <summary>
        /// Y 聚类（同行）：按 fixedTol 判断是否同行，归入 Y 最接近的行。
        /// </summary>
        private static IEnumerable<FrameCandidate> ClusterByY(
            List<FrameCandidate> frames,
            FrameDetectOptions opt,
            double fixedTol)
        {
            var clusters = new List<List<FrameCandidate>>();

            // Mirrors ClusterByX with the axes swapped, so each row's first member is its highest,
            // then leftmost, frame.
            foreach (var f in frames
                         .OrderByDescending(f => f.Bounds.MaxPoint.Y)
                         .ThenBy(f => f.Bounds.MinPoint.X))
            {
                List<FrameCandidate> best = null;
                var bestDist = double.MaxValue;

                foreach (var c in clusters)
                {
                    var rep = c[0];
                    if (!FrameDetector.AreInSameVisualRow(f, rep, fixedTol))
                    {
                        continue;
                    }

                    // Rows are matched by the distance between top edges, measured only to each
                    // row's first member.
                    var dist = System.Math.Abs(f.Bounds.MaxPoint.Y - rep.Bounds.MaxPoint.Y);
                    if (dist < bestDist)
                    {
                        best = c;
                        bestDist = dist;
                    }
                }

                if (best == null)
                {
                    clusters.Add(new List<FrameCandidate> { f });
                }
                else
                {
                    best.Add(f);
                }
            }

            var orderedClusters = opt.BottomToTop
                ? clusters.OrderBy(r => r.Min(f => f.Bounds.MinPoint.Y))
                : clusters.OrderByDescending(r => r.Max(f => f.Bounds.MaxPoint.Y));

            foreach (var rowList in orderedClusters)
            {
                foreach (var f in (opt.RightToLeft
                                 ? rowList.OrderByDescending(f => f.Bounds.MaxPoint.X)
                                 : rowList.OrderBy(f => f.Bounds.MinPoint.X)))
                {
                    yield return f;
                }
            }
        }

        #endregion
    }

}
