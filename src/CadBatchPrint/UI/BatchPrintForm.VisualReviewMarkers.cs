/*
 * Shows a small modeless review bar over the drawing while the main form is hidden, and draws
 * transient markers over every selected frame of the reviewed source in the current layout: an
 * outline, an optional tint, diagonals or corner arrows, the sheet number, and the scale and paper
 * text. The bar's buttons exclude frames by picking points, undo exclusions from a stack, add
 * frames by hand, or submit to PDF. In folder review the bar can also skip or pause, and it lists
 * the file queue. The pieces share fields: _visualMarkersDirty asks for a redraw, and an Idle
 * handler, attached once, redraws when that flag is set or the layout changes, updates the
 * summary, and detaches itself once no source and no markers remain. Markers belong to one
 * document, can be erased only while it is active, and are cleared when that document or the
 * reviewed one is about to close.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using CadBatchPrint.Core.Frames;
using CadBatchPrint.Core.Printing;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Polyline = Autodesk.AutoCAD.DatabaseServices.Polyline;

namespace CadBatchPrint.UI
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Binds the review document and source, resets the problem filter and the exclusion stack,
        /// and marks the markers dirty so the next idle tick draws them. With showControls false,
        /// only the marker state and hooks are set up and no bar is built.
        /// </summary>
        private void ShowWorkbenchVisualReview(Document doc, WorkbenchSource source,
            bool showControls = true)
        {
            // A bar that is still alive is only brought forward, so the document, source and
            // exclusions stay as they are.
            if (_visualReview != null && !_visualReview.IsDisposed)
            {
                _visualReview.Activate();
                return;
            }
            ActivateReviewDocument(doc);
            _visualReviewDocument = doc;
            _visualReviewSource = source;
            _workbenchListSource = source;
            _onlyProblems = false;
            RefreshSheetGrid();
            _visualExcluded.Clear();
            _visualMarkersDirty = true;
            // The flag stops the idle and close handlers from being subscribed twice; the idle
            // handler clears it when it unsubscribes itself.
            if (!_visualIdleAttached)
            {
                Application.Idle += OnVisualReviewIdle;
                Application.DocumentManager.DocumentToBeDestroyed += OnVisualDocumentClosing;
                _visualIdleAttached = true;
            }
            if (!showControls) return;
            // Folder review gets a taller bar, 300 instead of 150, so the queue list fits in a
            // third row.
            var bar = new Form { Text = "核对图框 · 多了排除，少了补框", Width = 850, Height = _folderReviewActive ? 300 : 150, MinimumSize = new System.Drawing.Size(400, 140), StartPosition = FormStartPosition.Manual, Font = AppTheme.Font(9f), BackColor = AppTheme.Surface, ShowInTaskbar = false, AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f), AutoScaleMode = AutoScaleMode.Dpi, MaximizeBox = false, MinimizeBox = false, Icon = Icon };
            _visualReview = bar;
            var workingArea = Screen.FromControl(this).WorkingArea;
            bar.Location = new System.Drawing.Point(workingArea.Left + 16, workingArea.Top + 100);
            // Row 0 holds the summary and row 1 the buttons; folder review adds row 2 for the
            // queue.
            var stack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = _folderReviewActive ? 3 : 2, Padding = new Padding(10) };
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _visualReviewSummary = AppTheme.Label("红框和对角线表示参与输出的图框。", 9F, true); _visualReviewSummary.AutoSize = true;
            stack.Controls.Add(_visualReviewSummary, 0, 0);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, Padding = new Padding(0, 8, 0, 0) };
            actions.Controls.Add(WorkbenchButton("排除图框", OnVisualExcludeFrame, false, 100));
            // Undo reselects the most recent exclusion first, since exclusions are kept on a
            // stack; with an empty stack it does nothing.
            actions.Controls.Add(WorkbenchButton("撤销排除", (s, e) =>
            {
                if (_visualExcluded.Count == 0) return;
                _visualExcluded.Pop().State.Selected = true;
                _visualMarkersDirty = true;
                RefreshWorkbench();
                SaveWorkbenchTaskQuietly();
            }, false, 100));
            actions.Controls.Add(WorkbenchButton("补图框", (s, e) =>
            {
                // Manual frames are picked in the reviewed drawing's editor, so that drawing must
                // be the active one.
                if (!ReferenceEquals(Application.DocumentManager.MdiActiveDocument, doc))
                {
                    MessageBox.Show(bar, "请先切回正在核对的图纸。", "补图框");
                    return;
                }
                // The bar is hidden while picking, and the finally block brings it back even if
                // adding fails, hides the main form again, and marks the markers dirty so the new
                // frame is drawn.
                bar.Hide();
                try { OnWorkbenchAddManual(s, e); }
                finally
                {
                    Hide();
                    if (!bar.IsDisposed) { bar.Show(); bar.Activate(); }
                    _visualMarkersDirty = true;
                }
            }, false, 100));
            actions.Controls.Add(WorkbenchButton("设置 / 列表", (s, e) => bar.Close(), false, 110));
            actions.Controls.Add(WorkbenchButton(_folderReviewActive ? "确认打印，下一文件" : "输出 PDF", (s, e) =>
            {
                // Output goes to PDF: a non-PDF printer in the combo is replaced, and so is each
                // sheet of this source whose effective printer is not PDF. Closing the bar first
                // runs FormClosed, which clears the review fields before the submit starts.
                if (!WorkbenchIsPdf(SelectedPrinter())) SetComboText(_cboPrinter, "DWG To PDF.pc3");
                foreach (var sheet in _workbenchSheets.Where(item => ReferenceEquals(item.Source, source)))
                    if (!WorkbenchIsPdf(EffectiveWorkbenchPrinter(sheet, null))) sheet.State.Printer = "DWG To PDF.pc3";
                bar.Close();
                OnWorkbenchSubmit(source, e);
            }, true, _folderReviewActive ? 175 : 110));
            if (_folderReviewActive)
            {
                actions.Controls.Add(WorkbenchButton("跳过此文件", (s, e) =>
                {
                    // The file is marked as skipped and the bar is closed before the index moves
                    // on and the next file is opened for review.
                    source.State.Status = "已跳过";
                    bar.Close();
                    _folderReviewIndex++;
                    _folderReviewSource = null;
                    ReviewNextFolderFile();
                }, false, 100));
                actions.Controls.Add(WorkbenchButton("暂停", (s, e) =>
                { _folderReviewActive = false; _folderReviewSource = null; bar.Close(); }, false, 100));
                var queue = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
                // Each queued path is matched to a source by original path, ignoring case; a path
                // with no source is shown with the removed label instead of a status.
                foreach (var path in _folderReviewPaths)
                {
                    var item = _workbenchSources.FirstOrDefault(f =>
                        string.Equals(f.State.OriginalPath, path, StringComparison.OrdinalIgnoreCase));
                    queue.Items.Add(Path.GetFileName(path) + "  ·  " + (item?.State.Status ?? "已移除"));
                }
                // Highlights the current file; ListBox throws if the index is outside -1 to
                // count-1, so _folderReviewIndex must stay inside the queue.
                queue.SelectedIndex = _folderReviewIndex;
                // Row 1 becomes AutoSize and a new percent row is added, so the queue gets all the
                // leftover height.
                stack.RowStyles[1] = new RowStyle(SizeType.AutoSize);
                stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                stack.Controls.Add(queue, 0, 2);
            }
            stack.Controls.Add(actions, 0, 1);
            bar.Controls.Add(stack);
            // The first draw is posted with BeginInvoke so it runs after the bar is on screen. It
            // is skipped if the bar is gone, a batch is running or another drawing is active. On
            // failure the dirty flag makes the idle handler try again.
            bar.Shown += (s, e) =>
            {
                bar.BeginInvoke(new Action(() =>
                {
                    if (bar.IsDisposed || _batchRunning ||
                        !ReferenceEquals(Application.DocumentManager.MdiActiveDocument, doc)) return;
                    try
                    {
                        RefreshVisualMarkers(doc, CurrentDatabaseLayoutName(doc.Database));
                        doc.Editor.UpdateScreen();
                        Log("核对标记已刷新：" + source.State.DisplayName + "，图元 " + _visualMarkers.Count);
                    }
                    catch (Exception ex)
                    {
                        _visualMarkersDirty = true;
                        Log("核对标记首次刷新失败：" + ex.Message);
                    }
                }));
                // Size and minimum size are clamped to the working area less 16 pixels; for
                // example, a 250-pixel-high area turns a 300 height into 234.
                var visibleArea = Screen.FromControl(bar).WorkingArea;
                bar.MinimumSize = new System.Drawing.Size(Math.Min(bar.MinimumSize.Width, visibleArea.Width - 16),
                    Math.Min(bar.MinimumSize.Height, visibleArea.Height - 16));
                bar.Size = new System.Drawing.Size(Math.Min(bar.Width, visibleArea.Width - 16),
                    Math.Min(bar.Height, visibleArea.Height - 16));
            };
            // Clearing the fields and marking dirty lets the next idle tick erase the markers;
            // with no source and no markers left, the idle handler then detaches. The main form
            // comes back on its first tab unless it is being disposed.
            bar.FormClosed += (s, e) =>
            {
                _visualReview = null; _visualReviewSource = null; _visualReviewDocument = null;
                _visualMarkersDirty = true;
                if (!IsDisposed && !Disposing)
                {
                    _tabs.SelectedIndex = 0;
                    base.Show();
                    Activate(); RefreshWorkbench();
                }
            };
            // If the bar cannot be shown, it is disposed, the fields are reset and the main form
            // is shown again before the exception is rethrown; the idle hooks stay attached.
            Hide();
            try { Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(bar); }
            catch { bar.Dispose(); _visualReview = null; _visualReviewSource = null; _visualReviewDocument = null; base.Show(); throw; }
        }

        /// <summary>
        /// Excludes frames one pick at a time until the user cancels, with each exclusion pushed
        /// for undo.
        /// </summary>
        private void OnVisualExcludeFrame(object sender, EventArgs e)
        {
            Document doc = _visualReviewDocument; Form bar = _visualReview;
            // Does nothing when no review is open or the reviewed drawing is not the active one.
            if (doc == null || bar == null || !ReferenceEquals(Application.DocumentManager.MdiActiveDocument, doc)) return;
            bar.Hide();
            try
            {
                while (true)
                {
                    PromptPointResult point = doc.Editor.GetPoint("\n点击多余图框内部将其排除，Esc结束: ");
                    if (point.Status != PromptStatus.OK) break;
                    // GetPoint returns UCS coordinates, and frame boundaries are tested in world
                    // coordinates.
                    Point3d world = point.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                    string layout = CurrentDatabaseLayoutName(doc.Database);
                    // When frames nest, the one with the smallest bounding-box area wins, so a
                    // click inside an inner frame excludes that frame and not the one around it.
                    // For example, an 841×594 frame holding a 420×297 one gives 499554 against
                    // 124740, so the inner frame is picked.
                    WorkbenchSheet sheet = VisualReviewSheets(layout).Where(s =>
                        FrameBoundary.Contains(s.Frame, world))
                        .OrderBy(s => (s.Frame.Bounds.MaxPoint.X - s.Frame.Bounds.MinPoint.X) *
                                      (s.Frame.Bounds.MaxPoint.Y - s.Frame.Bounds.MinPoint.Y)).FirstOrDefault();
                    // A miss only prints a message, and the loop keeps waiting for points.
                    if (sheet == null) { doc.Editor.WriteMessage("\n此处没有待输出的图框。"); continue; }
                    sheet.State.Selected = false;
                    _visualExcluded.Push(sheet);
                    _visualMarkersDirty = true;
                    // The redraw happens right away so the excluded frame's marker disappears
                    // while picking goes on.
                    RefreshVisualMarkers(doc, layout);
                    doc.Editor.WriteMessage("\n已排除该图框，继续点击或Esc结束。");
                }
            }
            catch (System.Exception ex) { Log("排除图框失败：" + ex.Message); }
            finally
            {
                if (!bar.IsDisposed) { bar.Show(); bar.Activate(); }
                RefreshWorkbench();
                SaveWorkbenchTaskQuietly();
            }
        }

        /// <summary>
        /// Yields the selected sheets of the reviewed source whose layout matches, ignoring case; a
        /// blank layout name falls back to the space name, so model-space frames match by space.
        /// </summary>
        private IEnumerable<WorkbenchSheet> VisualReviewSheets(string layout)
        {
            return _workbenchSheets.Where(s => ReferenceEquals(s.Source, _visualReviewSource) &&
                s.State.Selected && string.Equals(string.IsNullOrWhiteSpace(s.Frame.LayoutName) ? s.Frame.SpaceName : s.Frame.LayoutName,
                layout, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Runs on every idle tick, and all errors stay inside it.
        /// </summary>
        private void OnVisualReviewIdle(object sender, EventArgs e)
        {
            try
            {
                if (_batchRunning) return;
                Document doc = _visualReviewDocument;
                bool active = doc != null &&
                    ReferenceEquals(Application.DocumentManager.MdiActiveDocument, doc);
                // When the reviewed drawing is not active, the layout is null. That differs from
                // any drawn layout and triggers a refresh with a null document, which only erases.
                string layout = active ? CurrentDatabaseLayoutName(doc.Database) : null;
                if (_visualMarkersDirty || !string.Equals(layout, _visualMarkerLayout, StringComparison.Ordinal))
                    RefreshVisualMarkers(active ? doc : null, layout);
                if (_visualReviewSummary != null && !_visualReviewSummary.IsDisposed)
                    _visualReviewSummary.Text = active
                        ? (_folderReviewActive ? "文件 " + (_folderReviewIndex + 1) + "/" +
                           _folderReviewPaths.Count + " · " +
                           (_visualReviewSource?.State.DisplayName) + " · " : "") +
                          "本空间 " + VisualReviewSheets(layout).Count() +
                          " 个图框 · 核对数量、比例和纸张后确认"
                        : "请切回正在核对的图纸；其他图纸不显示这些红框。";
                // Once the review is closed and every marker has been erased, the handler
                // unsubscribes both events and clears the flag so a later review can attach them
                // again.
                if (_visualReviewSource == null && _visualMarkers.Count == 0)
                {
                    Application.Idle -= OnVisualReviewIdle;
                    Application.DocumentManager.DocumentToBeDestroyed -= OnVisualDocumentClosing;
                    _visualIdleAttached = false;
                }
            }
            catch (Exception ex) { _visualMarkersDirty = false; Log("更新核对标记失败：" + ex.Message); }
        }

        /// <summary>
        /// Erases the current markers, then draws new ones for doc and layout. A null doc only
        /// erases.
        /// </summary>
        private void RefreshVisualMarkers(Document doc, string layout)
        {
            // Guards against reentry, because the document lock and the transient calls can cause
            // nested events.
            if (_visualMarkersRefreshing) return;
            _visualMarkersRefreshing = true;
            try
            {
            var manager = TransientManager.CurrentTransientManager;
            if (_visualMarkers.Count > 0)
            {
                // Markers can be erased only while their owner is active. Otherwise the method
                // returns before the layout and dirty flag are updated, so the idle handler tries
                // again later.
                if (!ReferenceEquals(_visualMarkerOwner, Application.DocumentManager.MdiActiveDocument)) return;
                using (_visualMarkerOwner.LockDocument())
                {
                    foreach (Entity entity in _visualMarkers.ToArray())
                    {
                        // If one erase fails, the method stops; the markers not yet erased stay in
                        // the list and the owner is kept, so a later call can finish the job.
                        if (!manager.EraseTransient(entity, _visualViewports)) return;
                        _visualMarkers.Remove(entity);
                        entity.Dispose();
                    }
                }
                _visualMarkerOwner = null;
            }
            _visualMarkerLayout = layout;
            _visualMarkersDirty = false;
            if (doc == null) return;
            using (doc.LockDocument())
            {
                // A result of zero is treated as no free drawing group and throws; all markers of
                // one refresh share the group that was given.
                _visualMarkerGroup = 0;
                if (manager.GetFreeSubDrawingMode(TransientDrawingMode.DirectShortTerm, _visualViewports,
                    ref _visualMarkerGroup) == 0) throw new System.InvalidOperationException("无法分配图框标记，请稍后重试。");
                _visualMarkerOwner = doc;
                foreach (WorkbenchSheet sheet in VisualReviewSheets(layout))
                {
                    // Geometry is built in the local extents that TryLocal returns and is moved
                    // into place by the transform it returns, just before each entity is added.
                    Extents3d frame = sheet.Frame.Bounds; Matrix3d transformToWorld;
                    FrameBoundary.TryLocal(sheet.Frame, out frame, out transformToWorld);
                    // Line width is a percentage of the frame's shorter side, at least 0.01; for
                    // example, a 420×297 frame at 0.5 gives 1.485.
                    double lineWidth = Math.Max(0.01, Math.Min(frame.MaxPoint.X - frame.MinPoint.X,
                        frame.MaxPoint.Y - frame.MinPoint.Y) * (double)(_reviewLineWidth.Value / 100M));
                    var rectangle = new Polyline { Closed = true, ColorIndex = 1, ConstantWidth = lineWidth,
                        Elevation = frame.MinPoint.Z };
                    rectangle.AddVertexAt(0, new Point2d(frame.MinPoint.X, frame.MinPoint.Y), 0, 0, 0);
                    rectangle.AddVertexAt(1, new Point2d(frame.MaxPoint.X, frame.MinPoint.Y), 0, 0, 0);
                    rectangle.AddVertexAt(2, new Point2d(frame.MaxPoint.X, frame.MaxPoint.Y), 0, 0, 0);
                    rectangle.AddVertexAt(3, new Point2d(frame.MinPoint.X, frame.MaxPoint.Y), 0, 0, 0);
                    double frameHeight = frame.MaxPoint.Y - frame.MinPoint.Y, frameWidth = frame.MaxPoint.X - frame.MinPoint.X;
                    string number = FileSheetSequence(sheet).ToString();
                    // The number is capped at 28% of the height and at 55% of the width divided by
                    // its length, with at least 2 characters counted. For example, "12" in 420×297
                    // gives min(83.16, 115.5) = 83.16.
                    double numberHeight = Math.Min(frameHeight * 0.28, frameWidth / Math.Max(2, number.Length) * 0.55);
                    var numberText = new MText();
                    numberText.SetDatabaseDefaults(doc.Database); numberText.Contents = @"{\fArial|b1|i0;" + number + "}";
                    numberText.ColorIndex = 2; numberText.TextHeight = numberHeight; numberText.Width = frameWidth * 0.8;
                    numberText.Attachment = AttachmentPoint.MiddleCenter;
                    numberText.Location = new Point3d((frame.MinPoint.X + frame.MaxPoint.X) / 2, (frame.MinPoint.Y + frame.MaxPoint.Y) / 2,
                        frame.MinPoint.Z);
                    numberText.BackgroundFill = false;
                    // The scale and paper shown are worked out from the current output options and
                    // the selected style for this frame.
                    var scaleInfo = BuildBatchOutputOptions().ResolveFor(
                        sheet.Frame, SelectedStyle(), true);
                    string scaleText = "1:" + scaleInfo.ScaleDenominator.ToString("0.###") +
                        "   " + scaleInfo.PaperName;
                    var scaleTextEntity = new MText();
                    scaleTextEntity.SetDatabaseDefaults(doc.Database);
                    scaleTextEntity.Contents = @"{\fArial|b1|i0;" + scaleText + "}";
                    scaleTextEntity.ColorIndex = 2;
                    // The height fits the text on one line within the width; for example, a
                    // 10-character text in 420×297 gives min(19.305, 42) = 19.305.
                    scaleTextEntity.TextHeight = Math.Min(frameHeight * 0.065, frameWidth / Math.Max(1, scaleText.Length));
                    scaleTextEntity.Width = frameWidth * 0.93;
                    scaleTextEntity.Attachment = AttachmentPoint.TopLeft;
                    // The text is anchored at its top-left, 3.5% in from the frame's left and top
                    // edges.
                    scaleTextEntity.Location = new Point3d(frame.MinPoint.X + frameWidth * 0.035, frame.MaxPoint.Y - frameHeight * 0.035,
                        frame.MinPoint.Z);
                    scaleTextEntity.BackgroundFill = false;
                    var entities = new List<Entity> { rectangle };
                    var outlineColor = Autodesk.AutoCAD.Colors.Color.FromColor(_reviewOutlineColor.BackColor);
                    var tintColor = Autodesk.AutoCAD.Colors.Color.FromColor(_reviewTintColor.BackColor);
                    var arrowColor = Autodesk.AutoCAD.Colors.Color.FromColor(_reviewArrowColor.BackColor);
                    rectangle.Color = outlineColor;
                    // Opacity in percent becomes a 0–255 value; for example, 60 gives 153. The
                    // same value is used for the outline, the diagonals and the arrows.
                    var reviewTransparency = new Autodesk.AutoCAD.Colors.Transparency((byte)Math.Round((double)_reviewLineOpacity.Value * 255 / 100));
                    rectangle.Transparency = reviewTransparency;
                    // Index 0, or no appearance combo at all, adds a tint; index 2 adds diagonals;
                    // any other index adds corner arrows.
                    if ((_frameReviewAppearance?.SelectedIndex ?? 0) == 0)
                    {
                        // A Solid takes its corners in zigzag order, so this order fills the whole
                        // rectangle.
                        var tint = new Solid(frame.MinPoint,
                            new Point3d(frame.MaxPoint.X, frame.MinPoint.Y, frame.MinPoint.Z),
                            new Point3d(frame.MinPoint.X, frame.MaxPoint.Y, frame.MinPoint.Z), frame.MaxPoint);
                        tint.Color = tintColor;
                        tint.Transparency = new Autodesk.AutoCAD.Colors.Transparency((byte)Math.Round((double)_reviewTintOpacity.Value * 255 / 100));
                        // The tint goes first in the list so that the outline and texts are drawn
                        // over it.
                        entities.Insert(0, tint);
                    }
                    else if (_frameReviewAppearance.SelectedIndex == 2)
                    {
                        // The pairs give the two diagonals: from min to max, and from top-left to
                        // bottom-right.
                        var p0 = new Point3d[]{frame.MinPoint, new Point3d(frame.MinPoint.X,frame.MaxPoint.Y,frame.MinPoint.Z)};
                        var p1 = new Point3d[]{frame.MaxPoint, new Point3d(frame.MaxPoint.X,frame.MinPoint.Y,frame.MinPoint.Z)};
                        for (int d=0; d<2; d++) {
                            var line = new Polyline(){Color=outlineColor,ConstantWidth=lineWidth,Elevation=frame.MinPoint.Z};
                            line.Transparency = reviewTransparency;
                            line.AddVertexAt(0,new Point2d(p0[d].X,p0[d].Y),0,0,0);
                            line.AddVertexAt(1,new Point2d(p1[d].X,p1[d].Y),0,0,0);
                            entities.Add(line);
                        }
                    }
                    else
                    {
                        // Each arrow starts 6% in from a corner, and its tip lies 42% of the way
                        // from the centre to that start, so it points inward. For example, in
                        // 420×297 the lower-left start (25.2, 17.82) gives a tip at (132.38,
                        // 93.61).
                        double cx = (frame.MinPoint.X + frame.MaxPoint.X) / 2, cy = (frame.MinPoint.Y + frame.MaxPoint.Y) / 2;
                        var starts = new[] {
                            new Point3d(frame.MinPoint.X + frameWidth * .06, frame.MinPoint.Y + frameHeight * .06, frame.MinPoint.Z),
                            new Point3d(frame.MaxPoint.X - frameWidth * .06, frame.MinPoint.Y + frameHeight * .06, frame.MinPoint.Z),
                            new Point3d(frame.MinPoint.X + frameWidth * .06, frame.MaxPoint.Y - frameHeight * .06, frame.MinPoint.Z),
                            new Point3d(frame.MaxPoint.X - frameWidth * .06, frame.MaxPoint.Y - frameHeight * .06, frame.MinPoint.Z)};
                        var arrowCenter = new Point3d(cx, cy, frame.MinPoint.Z);
                        Point3d[] corners = starts.Select(p => arrowCenter + (p - arrowCenter) * .42).ToArray();
                        for (int a=0; a<4; a++) {
                            Vector3d direction = (corners[a]-starts[a]).GetNormal();
                            Vector3d side = new Vector3d(-direction.Y,direction.X,0);
                            // The head is 5.5% of the shorter side long, and its base is 1.1 times
                            // that wide; the shaft stops where the head begins.
                            double length = Math.Min(frameWidth,frameHeight)*.055;
                            Point3d shaftEnd = corners[a]-direction*length;
                            var shaft = new Polyline(){Color=arrowColor,ConstantWidth=lineWidth,Elevation=frame.MinPoint.Z};
                            shaft.Transparency = reviewTransparency;
                            shaft.AddVertexAt(0,new Point2d(starts[a].X,starts[a].Y),0,0,0);
                            shaft.AddVertexAt(1,new Point2d(shaftEnd.X,shaftEnd.Y),0,0,0);
                            entities.Add(shaft);
                            var head = new Solid(corners[a],shaftEnd+side*length*.55,shaftEnd-side*length*.55);
                            head.Color = arrowColor; head.Transparency = reviewTransparency;
                            entities.Add(head);
                        }
                    }
                    // The texts go last so they are drawn on top.
                    entities.Add(numberText);
                    entities.Add(scaleTextEntity);
                    // An entity that fails to add is disposed at once, so _visualMarkers holds
                    // only entities on screen, which the next erase removes.
                    foreach (Entity entity in entities)
                    {
                        entity.TransformBy(transformToWorld);
                        if (manager.AddTransient(entity, TransientDrawingMode.DirectShortTerm, _visualMarkerGroup,
                            _visualViewports)) _visualMarkers.Add(entity); else entity.Dispose();
                    }
                }
            }
            }
            finally { _visualMarkersRefreshing = false; }
        }

        /// <summary>
        /// Reacts only when the closing drawing owns the markers or is the one under review.
        /// </summary>
        private void OnVisualDocumentClosing(object sender, DocumentCollectionEventArgs e)
        {
            if (!ReferenceEquals(e.Document, _visualMarkerOwner) && !ReferenceEquals(e.Document, _visualReviewDocument)) return;
            try { RefreshVisualMarkers(null, null); }
            catch (Exception ex) { Log("关闭图纸时清除标记失败：" + ex.Message); }
            // The fields are cleared even if erasing failed, so the idle handler no longer points
            // at a closed document.
            _visualReviewDocument = null; _visualReviewSource = null;
        }

        /// <summary>
        /// Keeps only the 24 RGB bits, so alpha is dropped; for example, the dialog's opaque red
        /// 0xFFFF0000 is stored in Tag as 0xFF0000 and shown as #FF0000.
        /// </summary>
        private static void SetReviewColor(Button button, int rgb)
        {
            rgb &= 0xFFFFFF;
            button.Tag = rgb;
            button.BackColor = Color.FromArgb(255, Color.FromArgb(rgb));
            // Black or white text is picked by the brightness of the background, so the label
            // stays readable.
            button.ForeColor = button.BackColor.GetBrightness() > .5f ? Color.Black : Color.White;
            button.UseVisualStyleBackColor = false;
            button.Text = "选择颜色  #" + rgb.ToString("X6");
        }

        /// <summary>
        /// Builds a flat color button whose Tag carries the current RGB value.
        /// </summary>
        private Button BuildReviewColorButton(int rgb)
        {
            var button = new Button { Height = 30, FlatStyle = FlatStyle.Flat }; SetReviewColor(button, rgb);
            button.Click += (s, e) =>
            {
                using (var dialog = new ColorDialog { FullOpen = true, Color = button.BackColor })
                {
                    // Cancelling the dialog leaves the color, the markers and the preferences
                    // unchanged. On OK the markers are marked dirty so the idle handler redraws
                    // them in the new color.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    SetReviewColor(button, dialog.Color.ToArgb());
                    _visualMarkersDirty = true;
                    SaveWorkbenchPreferences();
                }
            };
            return button;
        }
    }
}
