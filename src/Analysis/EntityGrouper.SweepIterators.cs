/*
 * Groups sheets into rows or columns with a greedy nearest-head sweep, then yields them lazily in
 * reading order. Each iterator sorts its input and puts every sheet into the aligned group whose
 * first member is closest on the sweep axis, or starts a new group. It then orders the groups and
 * streams each group's sheets after sorting them again. All grouping happens in the first MoveNext
 * call, so nothing is computed when ClusterWithTolerance or MatchGroups returns. The integer state
 * records where enumeration paused, and Dispose uses it to release whichever inner enumerators are
 * still live.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Analysis
{
    internal static partial class EntityGrouper
    {
        /// <summary>
        /// Sheets in rows (SplitGroups with PlotSizingMode.ByRow); the rows come from RowSweepIterator.
        /// </summary>
        private static IEnumerable<SheetInfo> ClusterWithTolerance(List<SheetInfo> entities, SizingOptions options, double tolerance)
        {
            // State -2 marks an enumerable that nobody has enumerated yet. The public fields are
            // copied into private ones only when GetEnumerator runs, so each enumeration uses the
            // values set at that moment.
            return new RowSweepIterator(-2) { Entities = entities, Options = options, Tolerance = tolerance };
        }

        /// <summary>
        /// Sheets in columns (SplitGroups otherwise); the columns come from ColumnSweepIterator.
        /// </summary>
        private static IEnumerable<SheetInfo> MatchGroups(List<SheetInfo> entities, SizingOptions options, double tolerance)
        {
            // Threshold is this iterator's name for the tolerance; GetEnumerator copies it into
            // tolerance, which is what HasAlignedLeft receives.
            return new ColumnSweepIterator(-2) { Entities = entities, Options = options, Threshold = tolerance };
        }

        private sealed partial class ColumnSweepIterator : IEnumerable<SheetInfo>, IEnumerable, IEnumerator<SheetInfo>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Called when the ordered groups run out, or during Dispose. Setting state -1 first
            /// means any later MoveNext falls to the default branch and returns false instead of
            /// touching the released enumerator.
            /// </summary>
            private void DisposeRowEnumerator()
            {
                this.state = -1;
                if (this.groupSource != null) this.groupSource.Dispose();
            }

            /// <summary>
            /// State -3 means "between groups": the group enumerator is still live but no per-group
            /// sheet enumerator is, so a later Dispose releases only the group one.
            /// </summary>
            private void DisposeEntityEnumerator()
            {
                this.state = -3;
                if (this.entityEnumerator != null) this.entityEnumerator.Dispose();
            }

            /// <summary>
            /// Returns the sheet stored by the last MoveNext that returned true; it is null before
            /// the first such call and keeps the last sheet after enumeration ends.
            /// </summary>
            SheetInfo IEnumerator<SheetInfo>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return this.current; }
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get { return this.current; }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Reset is not supported. To enumerate again, call GetEnumerator on the
                // enumerable, which hands out a fresh iterator once this one has been used.
                throw new NotSupportedException();
            }

            /// <summary>
            /// Resumable state machine: state 0 builds and orders every group, state 1 resumes
            /// after a yielded sheet, and every other state ends enumeration. The handled flag
            /// stays false only when an exception escapes, and then the finally block disposes
            /// every live enumerator.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                bool handled = false;
                try
                {
                    switch (this.state)
                    {
                        case 0:
                            // While groups are being built the state is -1, so if something throws
                            // here, Dispose finds no outer enumerator to release; the inner
                            // finally blocks release their own.
                            this.state = -1;
                            this.groups = new List<List<SheetInfo>>();
                            // Sheets are visited by ascending MinXE, with ties broken by
                            // descending MaxYC. The first sheet in that order to find no aligned
                            // group becomes a new group's head.
                            this.columnEnumerator = this.entities
                                .OrderBy<SheetInfo, double>(Selectors.Instance.MinXE)
                                .ThenByDescending<SheetInfo, double>(Selectors.Instance.MaxYC)
                                .GetEnumerator();
                            try
                            {
                                while (this.columnEnumerator.MoveNext())
                                {
                                    this.entity = this.columnEnumerator.Current;
                                    // Both are reset for every sheet, so the search below starts
                                    // with no candidate and an unbeatable distance.
                                    this.nearestGroup = null;
                                    this.bestDistance = double.MaxValue;
                                    this.groupEnumerator = this.groups.GetEnumerator();
                                    try
                                    {
                                        while (this.groupEnumerator.MoveNext())
                                        {
                                            this.group = this.groupEnumerator.Current;
                                            // Only a group's first member is compared, so the
                                            // alignment reference never drifts as more sheets
                                            // join.
                                            this.groupHead = this.group[0];
                                            // Groups whose head fails HasAlignedLeft against this
                                            // sheet at the given tolerance are skipped and cannot
                                            // win.
                                            bool flag = !EntityGrouper.HasAlignedLeft(this.entity, this.groupHead, this.tolerance);
                                            if (!flag)
                                            {
                                                this.distance = Math.Abs(this.entity.Extents.MinPoint.X - this.groupHead.Extents.MinPoint.X);
                                                // Strict less-than keeps the earliest-created group
                                                // when distances tie. Example: heads at X 0 and 10,
                                                // both aligned with a sheet at X 8, give distances 8
                                                // and 2, so the sheet joins the second group.
                                                bool flag2 = this.distance < this.bestDistance;
                                                if (flag2)
                                                {
                                                    this.nearestGroup = this.group;
                                                    this.bestDistance = this.distance;
                                                }
                                                this.groupHead = null;
                                                this.group = null;
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        // The List enumerator is a struct held in a field, so it
                                        // is disposed and then reset to its default value.
                                        this.groupEnumerator.Dispose();
                                    }
                                    this.groupEnumerator = default(List<List<SheetInfo>>.Enumerator);
                                    // With no aligned head, the sheet starts a new group of one
                                    // and becomes its head. With an empty input no groups exist,
                                    // and the sweep below ends on its first step.
                                    bool flag3 = this.nearestGroup == null;
                                    if (flag3)
                                    {
                                        this.groups.Add(new List<SheetInfo>
                                        {
                                            this.entity
                                        });
                                    }
                                    else
                                    {
                                        this.nearestGroup.Add(this.entity);
                                    }
                                    this.nearestGroup = null;
                                    this.entity = null;
                                }
                            }
                            finally
                            {
                                // A null entities list makes OrderBy throw before this point; this
                                // finally only releases a sorted enumerator that was actually
                                // created.
                                if (this.columnEnumerator != null) this.columnEnumerator.Dispose();
                            }
                            this.columnEnumerator = null;
                            // With ForceOrientation set, groups come out by descending MaxOfMaxX;
                            // otherwise by ascending MinOfMinX.
                            this.orderedGroups = !this.options.ForceOrientation
                                ? this.groups.OrderBy<List<SheetInfo>, double>(Selectors.Instance.MinOfMinX)
                                : this.groups.OrderByDescending<List<SheetInfo>, double>(Selectors.Instance.MaxOfMaxX);
                            // Setting state -3 and breaking falls into the loop below, which skips
                            // the sheet branch and pulls the first group.
                            this.groupSource = this.orderedGroups.GetEnumerator();
                            this.state = -3;
                            break;
                        case 1:
                            // Resuming after a yield: state -4 sends the loop straight back to the
                            // same group's sheet enumerator.
                            this.state = -4;
                            this.entityCurrent = null;
                            break;
                        default:
                            handled = true;
                            return false;
                    }

                    while (true)
                    {
                        if (this.state == -4)
                        {
                            // Each yield stores the sheet in current, sets state 1 and marks the
                            // call as handled, so the finally block leaves everything open for the
                            // next call.
                            if (this.entityEnumerator.MoveNext())
                            {
                                this.entityCurrent = this.entityEnumerator.Current;
                                this.current = this.entityCurrent;
                                this.state = 1;
                                handled = true;
                                return true;
                            }
                            // The group is exhausted. Its enumerator is released, and its
                            // references are dropped before the next group is fetched.
                            this.DisposeEntityEnumerator();
                            this.entityEnumerator = null;
                            this.orderedEntities = null;
                            this.group2 = null;
                        }

                        // With no groups left, the group enumerator is released and enumeration
                        // ends. Later calls return false through the default branch.
                        if (!this.groupSource.MoveNext())
                        {
                            this.DisposeRowEnumerator();
                            this.groupSource = null;
                            handled = true;
                            return false;
                        }

                        this.group2 = this.groupSource.Current;
                        // SkipHidden decides the order inside a group: ascending MinYD when set,
                        // otherwise descending MaxYD.
                        this.orderedEntities = !this.options.SkipHidden
                            ? this.group2.OrderByDescending<SheetInfo, double>(Selectors.Instance.MaxYD)
                            : this.group2.OrderBy<SheetInfo, double>(Selectors.Instance.MinYD);
                        this.entityEnumerator = this.orderedEntities.GetEnumerator();
                        this.state = -4;
                    }
                }
                finally
                {
                    // Runs only when an exception escapes, so a failure in the middle of a sweep
                    // still releases the inner enumerators.
                    if (!handled)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            [System.Diagnostics.DebuggerHidden]
            IEnumerator<SheetInfo> IEnumerable<SheetInfo>.GetEnumerator()
            {
                EntityGrouper.ColumnSweepIterator expr_15;
                // The enumerable returns itself only for the first GetEnumerator call, and only on
                // the thread that created it. Any other call gets a new instance already in state
                // 0, so repeated or concurrent enumerations do not share grouping state.
                if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
                {
                    this.state = 0;
                    expr_15 = this;
                }
                else
                {
                    expr_15 = new EntityGrouper.ColumnSweepIterator(0);
                }
                // Parameters are copied at this point, so the enumerator keeps the values set
                // before GetEnumerator, even if the public fields change afterward.
                expr_15.entities = this.Entities;
                expr_15.options = this.Options;
                expr_15.tolerance = this.Threshold;
                return expr_15;
            }

            [System.Diagnostics.DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<SheetInfo>)this).GetEnumerator();
            }
        }

        /// <summary>
        /// Row counterpart of the column sweep. Sheets are matched by top alignment instead of left
        /// alignment, and the two options swap roles: SkipHidden orders the rows and
        /// ForceOrientation orders the sheets within a row.
        /// </summary>
        private sealed class RowSweepIterator : IEnumerable<SheetInfo>, IEnumerable, IEnumerator<SheetInfo>, IDisposable, IEnumerator
        {
            /// <summary>
            /// -2 means not yet enumerated, 0 means ready to build, -1 means building or finished,
            /// -3 means between rows, -4 means inside a row, and 1 means suspended after a yield.
            /// </summary>
            private int state;
            private SheetInfo current;
            private int initialThreadId;
            private List<SheetInfo> entities;
            /// <summary>
            /// Public inputs set by ClusterWithTolerance; they are copied into the private fields
            /// when GetEnumerator runs.
            /// </summary>
            public List<SheetInfo> Entities;
            private SizingOptions options;
            public SizingOptions Options;
            private double tolerance;
            public double Tolerance;
            /// <summary>
            /// Built once on the first MoveNext, with every sheet placed in exactly one row before
            /// any sheet is yielded.
            /// </summary>
            private List<List<SheetInfo>> rows;
            private IOrderedEnumerable<List<SheetInfo>> orderedRows;
            private IEnumerator<SheetInfo> rowEnumerator;
            private SheetInfo entity;
            private List<SheetInfo> nearestRow;
            private double bestDistance;
            /// <summary>
            /// A struct enumerator over rows, used only during the head search for one sheet and
            /// reset to its default afterward.
            /// </summary>
            private List<List<SheetInfo>>.Enumerator rowsEnumerator;
            private List<SheetInfo> row;
            private SheetInfo rowHead;
            private double distance;
            private IEnumerator<List<SheetInfo>> orderedRowsEnumerator;
            private List<SheetInfo> orderedRow;
            private IOrderedEnumerable<SheetInfo> orderedEntities;
            private IEnumerator<SheetInfo> entityEnumerator;
            private SheetInfo entityCurrent;

            [System.Diagnostics.DebuggerHidden]
            public RowSweepIterator(int initialState)
            {
                this.state = initialState;
                this.initialThreadId = Environment.CurrentManagedThreadId;
            }

            [System.Diagnostics.DebuggerHidden]
            void IDisposable.Dispose()
            {
                int currentState = this.state;
                if (currentState == -4 || currentState == -3 || currentState == 1)
                {
                    try
                    {
                        if (currentState == -4 || currentState == 1)
                        {
                            this.DisposeEntityEnumerator();
                        }
                    }
                    finally
                    {
                        this.DisposeRowEnumerator();
                    }
                }

                this.rows = null;
                this.orderedRows = null;
                this.rowEnumerator = null;
                this.entity = null;
                this.nearestRow = null;
                this.rowsEnumerator = default(List<List<SheetInfo>>.Enumerator);
                this.row = null;
                this.rowHead = null;
                this.orderedRowsEnumerator = null;
                this.orderedRow = null;
                this.orderedEntities = null;
                this.entityEnumerator = null;
                this.entityCurrent = null;
                this.state = -2;
            }

            bool IEnumerator.MoveNext()
            {
                bool handled = false;
                try
                {
                    switch (this.state)
                    {
                        case 0:
                            this.state = -1;
                            this.rows = new List<List<SheetInfo>>();
                            // Sheets are visited by descending MaxY with ties broken by MinXC, so
                            // each row's head is the earliest sheet of that row in this order.
                            this.rowEnumerator = this.entities
                                .OrderByDescending<SheetInfo, double>(Selectors.Instance.MaxY)
                                .ThenBy<SheetInfo, double>(Selectors.Instance.MinXC)
                                .GetEnumerator();
                            try
                            {
                                while (this.rowEnumerator.MoveNext())
                                {
                                    this.entity = this.rowEnumerator.Current;
                                    this.nearestRow = null;
                                    this.bestDistance = double.MaxValue;
                                    this.rowsEnumerator = this.rows.GetEnumerator();
                                    try
                                    {
                                        while (this.rowsEnumerator.MoveNext())
                                        {
                                            this.row = this.rowsEnumerator.Current;
                                            this.rowHead = this.row[0];
                                            // Rows whose head fails HasAlignedTop against this
                                            // sheet within tolerance are not candidates.
                                            bool flag = !EntityGrouper.HasAlignedTop(this.entity, this.rowHead, this.tolerance);
                                            if (!flag)
                                            {
                                                // The distance is the gap between top edges.
                                                // Example: row heads with MaxPoint.Y 100 and 80,
                                                // both aligned with a sheet whose top is 95, give 5
                                                // and 15, so the sheet joins the first row.
                                                this.distance = Math.Abs(this.entity.Extents.MaxPoint.Y - this.rowHead.Extents.MaxPoint.Y);
                                                bool flag2 = this.distance < this.bestDistance;
                                                if (flag2)
                                                {
                                                    this.nearestRow = this.row;
                                                    this.bestDistance = this.distance;
                                                }
                                                this.rowHead = null;
                                                this.row = null;
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        this.rowsEnumerator.Dispose();
                                    }
                                    this.rowsEnumerator = default(List<List<SheetInfo>>.Enumerator);
                                    // With no aligned row, the sheet starts a new row as its head;
                                    // ties between rows are resolved in favour of the earlier row
                                    // by the strict comparison above.
                                    bool flag3 = this.nearestRow == null;
                                    if (flag3)
                                    {
                                        this.rows.Add(new List<SheetInfo>
                                        {
                                            this.entity
                                        });
                                    }
                                    else
                                    {
                                        this.nearestRow.Add(this.entity);
                                    }
                                    this.nearestRow = null;
                                    this.entity = null;
                                }
                            }
                            finally
                            {
                                if (this.rowEnumerator != null) this.rowEnumerator.Dispose();
                            }
                            this.rowEnumerator = null;
                            // SkipHidden set orders rows by ascending MinOfMinY; otherwise rows
                            // run top-down by descending MaxOfMaxY.
                            this.orderedRows = !this.options.SkipHidden
                                ? this.rows.OrderByDescending<List<SheetInfo>, double>(Selectors.Instance.MaxOfMaxY)
                                : this.rows.OrderBy<List<SheetInfo>, double>(Selectors.Instance.MinOfMinY);
                            this.orderedRowsEnumerator = this.orderedRows.GetEnumerator();
                            this.state = -3;
                            break;
                        case 1:
                            // Resumes inside the current row after a yielded sheet, without
                            // fetching a new row.
                            this.state = -4;
                            this.entityCurrent = null;
                            break;
                        default:
                            handled = true;
                            return false;
                    }

                    while (true)
                    {
                        if (this.state == -4)
                        {
                            if (this.entityEnumerator.MoveNext())
                            {
                                this.entityCurrent = this.entityEnumerator.Current;
                                this.current = this.entityCurrent;
                                this.state = 1;
                                handled = true;
                                return true;
                            }
                            // Row exhausted: the sheet enumerator is released, then the loop moves
                            // on to the next ordered row.
                            this.DisposeEntityEnumerator();
                            this.entityEnumerator = null;
                            this.orderedEntities = null;
                            this.orderedRow = null;
                        }

                        // No rows remain, including when the input was empty; the row enumerator
                        // is released and the state left at -1 keeps later calls returning false.
                        if (!this.orderedRowsEnumerator.MoveNext())
                        {
                            this.DisposeRowEnumerator();
                            this.orderedRowsEnumerator = null;
                            handled = true;
                            return false;
                        }

                        this.orderedRow = this.orderedRowsEnumerator.Current;
                        // ForceOrientation set yields a row by descending MaxX; otherwise by
                        // ascending MinXD.
                        this.orderedEntities = !this.options.ForceOrientation
                            ? this.orderedRow.OrderBy<SheetInfo, double>(Selectors.Instance.MinXD)
                            : this.orderedRow.OrderByDescending<SheetInfo, double>(Selectors.Instance.MaxX);
                        this.entityEnumerator = this.orderedEntities.GetEnumerator();
                        this.state = -4;
                    }
                }
                finally
                {
                    if (!handled)
                    {
                        ((IDisposable)this).Dispose();
                    }
                }
            }

            private void DisposeRowEnumerator()
            {
                // The state is set to -1 before release, so a later MoveNext or Dispose does not
                // try to use or release this enumerator again.
                this.state = -1;
                if (this.orderedRowsEnumerator != null) this.orderedRowsEnumerator.Dispose();
            }

            private void DisposeEntityEnumerator()
            {
                // Setting state -3 records that only the row enumerator remains live.
                this.state = -3;
                if (this.entityEnumerator != null) this.entityEnumerator.Dispose();
            }

            SheetInfo IEnumerator<SheetInfo>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            [System.Diagnostics.DebuggerHidden]
            IEnumerator<SheetInfo> IEnumerable<SheetInfo>.GetEnumerator()
            {
                EntityGrouper.RowSweepIterator expr_15;
                // A new instance starts in state 0 and gets its own copies of the inputs, so it
                // never shares rows or enumerators with this object.
                if (this.state == -2 && this.initialThreadId == Environment.CurrentManagedThreadId)
                {
                    this.state = 0;
                    expr_15 = this;
                }
                else
                {
                    expr_15 = new EntityGrouper.RowSweepIterator(0);
                }
                expr_15.entities = this.Entities;
                expr_15.options = this.Options;
                expr_15.tolerance = this.Tolerance;
                return expr_15;
            }

            [System.Diagnostics.DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<SheetInfo>)this).GetEnumerator();
            }
        }

        /// <summary>
        /// Bundles a block table record with an ObjectId and a name. As a struct it is copied
        /// whenever it is assigned or passed.
        /// </summary>
        private struct BlockEntry
        {
            public Autodesk.AutoCAD.DatabaseServices.BlockTableRecord Block;

            public ObjectId BlockId;
            public string BlockName;

        }

        /// <summary>
        /// Holds bounds both as four doubles and as Extents3d values, plus ids, label and
        /// placement. No code here keeps MinX through MaxY consistent with Extents.
        /// </summary>
        private struct EntitySnapshot
        {
            public double MinX;

            public double MinY;

            public double MaxX;

            public double MaxY;

            public Extents3d Extents;

            public bool IsValid;

            public ObjectId OwnerId;

            public ObjectId ReferenceId;

            public string Label;

            public Point3d Origin;

            public double Width;

            public double Depth;

            public double Elevation;

            public Extents3d PreviousExtents;

            public bool WasModified;
        }

        /// <summary>
        /// Row, column and layer indices, all zero in a default instance.
        /// </summary>
        private struct GridIndex
        {
            public int Row;

            public int Column;

            public int Layer;
        }

        /// <summary>
        /// Bounds, anchor point, layer and style ids, text and an index, stored as independent
        /// public fields.
        /// </summary>
        private struct ExclusionRule
        {

            public Extents3d Bounds;

            public Point2d Anchor;

            public ObjectId LayerId;

            public string Text;

            public ObjectId StyleId;

            public int Index;
        }

        /// <summary>
        /// Static delegate slots. Each starts as null, so invoking one before it is assigned throws
        /// NullReferenceException.
        /// </summary>
        private static class SelectorCache
        {
            public static Func<SheetInfo, bool> IsSelectable;

            public static Func<string, bool> HasText;

            public static Func<SheetInfo, string> TextOf;

            public static Func<SheetInfo, string> NameOf;

            public static Func<SheetInfo, double> SortWeight;

            public static Func<SheetInfo, bool> IsFrozen;

            public static Func<SheetInfo, bool> IsHidden;

            public static Func<SheetInfo, bool> IsLinked;
        }
    }
}
