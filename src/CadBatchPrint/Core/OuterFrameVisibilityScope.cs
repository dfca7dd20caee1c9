/*
 * Hides drawing entities that trace a frame's outer edge for the lifetime of a using block, and
 * restores them on Dispose. Apply searches the frame's layout block, or model space when the
 * layout id can't be resolved. It hides the frame's source entity and any visible line or polyline
 * lying on the frame bounds within a tolerance, recording each id with its prior visibility.
 * Dispose reopens those ids in a new transaction and writes the recorded values back. When
 * disabled, given null input, or when the frame plots a whole layout, Apply returns an empty scope
 * whose Dispose does nothing.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using CadBatchPrint.Core.Frames;

namespace CadBatchPrint.Core
{
    /// <summary>
    /// Model+Frame 打印时隐藏同一个自定义 AutoCAD Layout 中已设置的外框线。
    /// 整个布局打印的候选语义为真实图框，不属于“外框”，因此不隐藏。
    /// </summary>
    internal sealed class OuterFrameVisibilityScope : IDisposable
    {
        private readonly Database _db;
        /// <summary>
        /// Each entry pairs a hidden entity's id with its visibility before Apply. Only visible
        /// entities are recorded, so every stored value is true.
        /// </summary>
        private readonly List<System.Collections.Generic.KeyValuePair<ObjectId, bool>> _states;

        private OuterFrameVisibilityScope(Database db, List<System.Collections.Generic.KeyValuePair<ObjectId, bool>> states)
        {
            _db = db;
            _states = states;
        }

        public static OuterFrameVisibilityScope Apply(Database db, FrameCandidate frame, bool enabled)
        {
            var states = new List<System.Collections.Generic.KeyValuePair<ObjectId, bool>>();
            // The early return still hands back a scope, so callers can use it unconditionally in
            // a using block.
            if (!enabled || db == null || frame == null || frame.PlotWholeLayout) return new OuterFrameVisibilityScope(db, states);
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                try
                {
                    ObjectId spaceId = ObjectId.Null;
                    if (!frame.LayoutId.IsNull && frame.LayoutId.IsValid)
                    {
                        Layout layout = t.GetObject(frame.LayoutId, OpenMode.ForRead) as Layout;
                        if (layout != null) spaceId = layout.BlockTableRecordId;
                    }
                    // This covers a null, invalid or non-Layout id: the search then falls back to
                    // model space.
                    if (spaceId.IsNull)
                    {
                        BlockTable bt = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
                        spaceId = bt[BlockTableRecord.ModelSpace];
                    }
                    BlockTableRecord space = (BlockTableRecord)t.GetObject(spaceId, OpenMode.ForRead);
                    double width = frame.Bounds.MaxPoint.X - frame.Bounds.MinPoint.X;
                    double height = frame.Bounds.MaxPoint.Y - frame.Bounds.MinPoint.Y;
                    // The tolerance is the larger of 0.01 and 0.15% of the frame's shorter side.
                    // Example: an 841×594 frame gives 0.891 drawing units.
                    double tol = Math.Max(0.01, Math.Min(width, height) * 0.0015);
                    foreach (ObjectId id in space)
                    {
                        try
                        {
                            Entity ent = t.GetObject(id, OpenMode.ForRead) as Entity;
                            // Block references are never hidden. Entities already invisible are
                            // skipped, so Dispose never changes them.
                            if (ent == null || ent is BlockReference || !ent.Visible) continue;
                            // The frame's own source entity is hidden even if its shape doesn't
                            // pass the boundary test.
                            bool matched = id == frame.SourceId || IsOuterBoundary(ent, frame.Bounds, tol);
                            if (!matched) continue;
                            // Only matched entities are opened for write. A failure on one entity
                            // is swallowed and the loop moves on.
                            ent.UpgradeOpen();
                            states.Add(new System.Collections.Generic.KeyValuePair<ObjectId, bool>(id, ent.Visible));
                            ent.Visible = false;
                        }
                        catch { }
                    }
                    // If anything above throws before this commit, the transaction is disposed
                    // uncommitted, and the hides made so far are rolled back.
                    t.Commit();
                }
                catch { }
            }
            return new OuterFrameVisibilityScope(db, states);
        }

        private static bool IsOuterBoundary(Entity entity, Extents3d bounds, double tol)
        {
            Line line = entity as Line;
            if (line != null)
            {
                double dx = Math.Abs(line.EndPoint.X - line.StartPoint.X);
                double dy = Math.Abs(line.EndPoint.Y - line.StartPoint.Y);
                double w = bounds.MaxPoint.X - bounds.MinPoint.X;
                double h = bounds.MaxPoint.Y - bounds.MinPoint.Y;
                // A line is a horizontal edge when it is flat within tol, spans at least 70% of
                // the frame width, and its mid-Y lies on the bottom or top bound. Example: for a
                // frame 0..841 × 0..594 with tol 0.891, a line from x=50 to x=800 at y=594.3
                // matches, since 750 ≥ 588.7.
                if (dy <= tol && dx >= w * 0.7)
                {
                    double y = (line.StartPoint.Y + line.EndPoint.Y) * 0.5;
                    return Math.Abs(y - bounds.MinPoint.Y) <= tol || Math.Abs(y - bounds.MaxPoint.Y) <= tol;
                }
                // This is the vertical counterpart: the line must be straight within tol, span at
                // least 70% of the height, and its mid-X must sit on the left or right bound.
                if (dx <= tol && dy >= h * 0.7)
                {
                    double x = (line.StartPoint.X + line.EndPoint.X) * 0.5;
                    return Math.Abs(x - bounds.MinPoint.X) <= tol || Math.Abs(x - bounds.MaxPoint.X) <= tol;
                }
                return false;
            }
            // Entity types other than Line and the three polyline kinds never count as boundaries.
            if (!(entity is Polyline) && !(entity is Polyline2d) && !(entity is Polyline3d)) return false;
            try
            {
                // A polyline matches only when its extents equal the frame bounds on all four
                // sides within tol. An exception while reading the extents counts as no match.
                Extents3d e = entity.GeometricExtents;
                return Math.Abs(e.MinPoint.X - bounds.MinPoint.X) <= tol
                    && Math.Abs(e.MinPoint.Y - bounds.MinPoint.Y) <= tol
                    && Math.Abs(e.MaxPoint.X - bounds.MaxPoint.X) <= tol
                    && Math.Abs(e.MaxPoint.Y - bounds.MaxPoint.Y) <= tol;
            }
            catch { return false; }
        }

        public void Dispose()
        {
            // With nothing recorded, no transaction is opened.
            if (_db == null || _states.Count == 0) return;
            try
            {
                using (Transaction t = _db.TransactionManager.StartTransaction())
                {
                    foreach (var state in _states)
                    {
                        try
                        {
                            // Entities erased since Apply, or with ids that are no longer valid,
                            // are skipped. The rest still get their visibility back.
                            if (state.Key.IsNull || !state.Key.IsValid || state.Key.IsErased) continue;
                            Entity ent = t.GetObject(state.Key, OpenMode.ForWrite) as Entity;
                            if (ent != null) ent.Visible = state.Value;
                        }
                        catch { }
                    }
                    t.Commit();
                }
            }
            catch { }
        }
    }
}
