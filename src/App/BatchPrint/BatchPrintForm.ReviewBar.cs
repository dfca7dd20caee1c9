/*
 * Runs a single-window review of sheet frames in an AutoCAD drawing and builds the main window's
 * navigation and saved settings. ShowReview hides the main form, subscribes OnIdle and
 * OnDocumentClosing once, and opens a modeless dialog whose Shown handler starts PickFrame
 * straight away. PickFrame prompts for points in a loop, deselecting the frame under each point
 * and pushing it onto SheetStack. OnIdle and RedrawFrames keep transient outlines, numbers and
 * scale and size labels drawn over the current layout's frames, and closing the dialog or the
 * document erases them and removes the subscriptions. BuildLayout loads Preferences into the
 * controls, including the colour buttons whose Tag holds the chosen RGB value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

using static AcadPlotTools.BoundingBoxTools;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
		#region Однооконная модель рассмотрения

		/// <summary>
		/// Resets the review state and sets isDirty so the next idle redraws the frames. With
		/// showDialog false only the state and the idle subscriptions are set up and the main form
		/// stays visible. Otherwise the main form is hidden until the dialog closes.
		/// </summary>
		private void ShowReview(Document document, DrawingEntry drawing, bool showDialog = true)
		{
			// A second call while the window is still alive only brings that window forward, so
			// the document and layout of the first review are kept.
			if (previewForm != null && !previewForm.IsDisposed)
			{
				previewForm.Activate();
				return;
			}

			ActivateDocument(document);
			activeDocument = document;
			SelectedLayout = drawing;
			PendingLayout = drawing;
			IsRunning = false;
			RefreshSheetGrid();
            SheetStack.Clear();
            isDirty = true;
			// IsUpdating keeps the two handlers from being subscribed twice. Both are removed in
			// FormClosed, or by OnIdle itself once nothing is selected and no transients remain.
			if (!IsUpdating)
			{
				Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
				Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed += OnDocumentClosing;
				IsUpdating = true;
			}
			if (!showDialog) return;
            // The extra height when IsPreviewVisible is true leaves room for the third row, which
            // holds the list of excluded layouts.
            previewForm = new Form
			{
				Text = Resources.LazyStrings.LoadString660(),
				Width = 850,
                Height = IsPreviewVisible ? 300 : 150,
				MinimumSize = new Size(400, 140),
				StartPosition = FormStartPosition.Manual,
				Font = ControlFactory.CreateFont(9, FontStyle.Regular),
				BackColor = ControlFactory.CardBack,
				ShowInTaskbar = false,
				AutoScaleDimensions = new SizeF(96, 96),
				AutoScaleMode = AutoScaleMode.Dpi,
				MaximizeBox = false,
				MinimizeBox = false,
				Icon = Icon
			};
			var workArea = Screen.FromControl(this).WorkingArea;
            // This is only a starting position; the Shown handler clamps it once the window's real
            // size is known.
            previewForm.Location = new Point(workArea.Left + 16, workArea.Top + 100);

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = IsPreviewVisible ? 3 : 2,
                Padding = new Padding(10)
            };
            // Row 0 holds the notice, row 1 the buttons and, when IsPreviewVisible is true, row 2
            // the list. Without the list the button row takes all remaining space.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            NoticeLabel = ControlFactory.CreateLabel(Resources.LazyStrings.LoadString661(), 9, true);
            NoticeLabel.AutoSize = true;
            layout.Controls.Add(NoticeLabel, 0, 0);
            var buttons = new FlowLayoutPanel
			{
				Dock = DockStyle.Fill,
				AutoScroll = true,
				WrapContents = true,
				Padding = new Padding(0, 8, 0, 0)
            };
			buttons.Controls.Add(CreateActionButton(Resources.LazyStrings.LoadString662(), PickFrame, false, 100));
			buttons.Controls.Add(CreateActionButton(Resources.LazyStrings.LoadString663(), (o, _) => RestoreLastExcludedSheet(), false, 100));
			buttons.Controls.Add(CreateActionButton(Resources.LazyStrings.LoadString636(), (_, __) => PickMissingFrame(), false, 100));
			buttons.Controls.Add(CreateActionButton(Resources.LazyStrings.LoadString664(), (o, args) => OnExcludeSheet(o, args), false, 110));
            // The close button is the only highlighted one. Closing raises FormClosed, which
            // erases the transients and undoes the subscriptions.
            buttons.Controls.Add(CreateActionButton(IsPreviewVisible ? Resources.LazyStrings.LoadString666() : Resources.LazyStrings.LoadString665(), (_, __) => previewForm?.Close(), true, IsPreviewVisible ? 175 : 110));
            if (IsPreviewVisible)
            {
                // The two extra buttons call SkipOrPauseReview with +1 and -1.
                buttons.Controls.Add(CreateActionButton(Resources.LazyStrings.LoadString667(), (_, __) => SkipOrPauseReview(1), false, 100));
                buttons.Controls.Add(CreateActionButton(Resources.LazyStrings.LoadString668(), (_, __) => SkipOrPauseReview(-1), false, 100));
                ListBox drawingList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
                // Each excluded path shows its file name and the Status of the first entry whose
                // OriginalPath matches it, ignoring case. A fallback resource string is shown when
                // no entry matches.
                foreach (string path in ExcludedLayouts)
                {
                    var entry = entries.FirstOrDefault(item => string.Equals(item.taskSource.OriginalPath, path, StringComparison.OrdinalIgnoreCase));
                    drawingList.Items.Add(Path.GetFileName(path) + Resources.LazyStrings.LoadString669() + (entry?.taskSource.Status ?? Resources.LazyStrings.LoadString670()));
                }
                // SelectedPresetIndex must be -1 or lower than the list's item count, otherwise
                // the ListBox setter throws.
                drawingList.SelectedIndex = SelectedPresetIndex;
                // With a list present the button row shrinks to its content, and the new percent
                // row lets the list take the rest.
                layout.RowStyles[1] = new RowStyle(SizeType.AutoSize);
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.Controls.Add(drawingList, 0, 2);
            }
            layout.Controls.Add(buttons, 0, 1);
            previewForm.Controls.Add(layout);

            // The window is positioned here because its final bounds are only known once it is
            // shown, and picking starts straight away.
            previewForm.Shown += (o, _) =>
            {
                Rectangle bounds = previewForm.Bounds;
                // With no result from FindEntryForDocument for the document, the window is kept short and centred.
                if (FindEntryForDocument(activeDocument) == null)
                {
                    // For example, a 300-pixel-high window is cut to 190.
                    bounds.Height = Math.Min(bounds.Height, 190);
                    previewForm.StartPosition = FormStartPosition.CenterScreen;
                }
                else
                {
                    // Keeps the bottom edge inside the work area: with a bottom of 1040 and a
                    // height of 300, a Y of 900 becomes 740.
                    bounds.Y = Math.Max(0, Math.Min(bounds.Y, workArea.Bottom - bounds.Height));
                }
                // PageCount is filled by GetFreeSubDrawingMode in RedrawFrames. Here it is used as
                // a horizontal anchor, but only while the review document is the one holding the
                // transients.
                int anchorX = activeDocument == TargetDocument ? PageCount : 0;
                if (anchorX != 0)
                {
                    // Places the window 8 pixels left of the anchor, kept inside the work area.
                    // For example, with an anchor of 1200, a width of 850 and a work area from 0
                    // to 1920, X becomes 342.
                    bounds.X = Math.Max(workArea.Left + 8, Math.Min(anchorX - bounds.Width - 8, workArea.Right - bounds.Width - 8));
                }
                else if (bounds.Right > workArea.Right)
                {
                    // Without an anchor the window is moved only when it overflows the right edge,
                    // and then it sits 8 pixels inside that edge.
                    bounds.X = Math.Max(workArea.Left + 8, workArea.Right - bounds.Width - 8);
                }
                previewForm.Bounds = bounds;
                previewForm.Activate();
                PickFrame(o, EventArgs.Empty);
            };
            // previewForm still refers to the closed form after this runs. Its IsDisposed check at
            // the start of ShowReview is what lets a new review open.
            previewForm.FormClosed += (_, __) =>
            {
                RedrawFrames(null, null);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentClosing;
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
                IsUpdating = false;
                // The main window comes back unless it was closed while the review was open.
                if (!IsDisposed && !Disposing) Show();
            };
            // If showing the dialog throws, the catch block drops the new form and the review
            // state, shows the main form again and rethrows.
            Hide();
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Application.ShowModelessDialog(previewForm);
            }
            catch
            {
                previewForm.Dispose();
                previewForm = null;
                SelectedLayout = null;
                activeDocument = null;
                Show();
                throw;
            }
        }

        /// <summary>
        /// Returns early unless both the review document and the dialog exist and that document is
        /// the active MDI document, because editor prompts need it active. The dialog stays hidden
        /// while points are picked, and each pick deselects one frame and redraws. A miss prints a
        /// message and prompts again. The loop ends on any non-OK prompt status.
        /// </summary>
        private void PickFrame(object sender, EventArgs args)
        {
            // Fields are copied to locals because OnDocumentClosing can set activeDocument to null
            // while a prompt is waiting.
            Document document = activeDocument;
            Form dialog = previewForm;
            if (document == null || dialog == null) return;
            if (!ReferenceEquals(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, document)) return;
            dialog.Hide();
            try
            {
                while (true)
                {
                    PromptPointResult result = document.Editor.GetPoint(Resources.LazyStrings.LoadString671());
                    if (result.Status != PromptStatus.OK) break;
                    // Converts the picked point from the current UCS to world coordinates before
                    // the containment test.
                    Point3d point = result.Value.TransformBy(document.Editor.CurrentUserCoordinateSystem);
                    string path = GetLayoutName(document.Database);
                    // Among the frames containing the point, the one with the shortest diagonal
                    // wins. A point inside frames with diagonals 500 and 120 picks the 120 one, so
                    // the inner frame of a nested pair is chosen.
                    SheetEntry sheet = FramesFor(path).Where(item => IsPointInside(item.layout, point)).OrderBy(item => item.layout.GetDiagonalLength()).FirstOrDefault();
                    if (sheet == null)
                    {
                        document.Editor.WriteMessage(Resources.LazyStrings.LoadString672());
                        continue;
                    }
                    sheet.taskSheet.Selected = false;
                    // SheetStack records the picks in order. RedrawFrames runs at once so the pick
                    // shows before the next prompt.
                    SheetStack.Push(sheet);
                    isDirty = true;
                    RedrawFrames(document, path);
                    document.Editor.WriteMessage(Resources.LazyStrings.LoadString673());
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the finally block still restores the
                // dialog.
                LogMessage(Resources.LazyStrings.LoadString674() + ex.Message);
            }
            finally
            {
                // The dialog may have been disposed during the prompt. It is shown again only if
                // it is still alive, but RefreshViews and SaveQuietly run either way.
                if (!dialog.IsDisposed)
                {
                    dialog.Show();
                    dialog.Activate();
                }
                RefreshViews();
                SaveQuietly();
            }
        }

        private IEnumerable<SheetEntry> FramesFor(string path)
        {
            // The query is lazy, so each enumeration, such as Count in OnIdle or the loop in
            // RedrawFrames, scans sheets again. A null path matches only entries whose
            // OriginalPath is null.
            return sheets.Where(sheet => string.Equals(sheet.drawing.taskSource.OriginalPath, path, StringComparison.OrdinalIgnoreCase));
        }

		private void OnIdle(object sender, EventArgs args)
		{
			try
			{
				// Nothing is done while isBusy is set. Returning here keeps isDirty as it is for a
				// later idle.
				if (isBusy) return;
				Document document = activeDocument;
				bool isActive = !ReferenceEquals(document, null) && ReferenceEquals(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, document);
                // When the review document is not active, the path is null and the redraw below
                // only erases. LastPresetName then becomes null, so later idles do not redraw
                // until the document is active again.
                string path = isActive ? GetLayoutName(document.Database) : null;
                // An ordinal comparison, so a change of layout name, case included, triggers a
                // redraw even when isDirty is false.
                if (isDirty || !string.Equals(path, LastPresetName, StringComparison.Ordinal)) RedrawFrames(isActive ? document : null, path);
                // With the preview list, the text shows a 1-based position: index 0 among 5
                // excluded layouts is shown as 1 and 5. Then comes the frame count of the current
                // layout, or a fixed resource text when the document is inactive.
                if (NoticeLabel != null && !NoticeLabel.IsDisposed) NoticeLabel.Text = isActive
                    ? ((IsPreviewVisible
                        ? Resources.LazyStrings.LoadString676() + (SelectedPresetIndex + 1) + Resources.LazyStrings.LoadString677() + ExcludedLayouts.Count + Resources.LazyStrings.GetString286() + SelectedLayout?.taskSource.DisplayName + Resources.LazyStrings.GetString286()
                        : Resources.LazyStrings.GetString42()) + Resources.LazyStrings.LoadString678() + FramesFor(path).Count() + Resources.LazyStrings.LoadString679())
                    : Resources.LazyStrings.LoadString675();
                // The handler removes itself only after OnDocumentClosing has cleared
                // SelectedLayout and every transient has been erased.
                if (SelectedLayout == null && SelectedEntities.Count == 0)
				{
					Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
					Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentClosing;
					IsUpdating = false;
				}
			}
			catch (Exception ex)
			{
				// Clearing the flag stops a failing redraw from being retried on every idle
				// because of isDirty alone. A layout change still triggers one.
				isDirty = false;
				LogMessage(Resources.LazyStrings.LoadString680() + ex.Message);
			}
		}

		/// <summary>
		/// Always erases the previous transients first. Given a document, it then draws each frame
		/// of path as DirectTopmost transients: an outline, a scheme-dependent overlay, the sheet
		/// number and a scale and size label. Every entity that is added is tracked in
		/// SelectedEntities for the next erase.
		/// </summary>
		private void RedrawFrames(Document document, string path)
		{
			// HasActiveDocument guards against re-entry: a call made while another is running
			// returns at once and does nothing.
			if (HasActiveDocument) return;
			HasActiveDocument = true;
			try
			{
				var manager = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
				if (SelectedEntities.Count > 0)
				{
					// The erase needs TargetDocument to be active. Returning here leaves isDirty
					// and LastPresetName unchanged, so a later call tries again.
					if (!ReferenceEquals(TargetDocument, Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument)) return;
					using (TargetDocument.LockDocument())
					{
						// Iterates over a copy so entries can be removed during the loop. If an
						// erase fails, the remaining entities stay listed for the next attempt.
						foreach (var entity in SelectedEntities.ToArray())
						{
							if (!manager.EraseTransient(entity, ColorIndexes)) return;
							SelectedEntities.Remove(entity);
							entity.Dispose();
						}
					}
					// TargetDocument is cleared only after every transient has been erased.
					TargetDocument = null;
				}
				LastPresetName = path;
				isDirty = false;
				// A null document means erase only; FormClosed and OnDocumentClosing use it this
				// way.
				if (document == null) return;
				using (document.LockDocument())
				{
					PageCount = 0;
					// A zero result means no free sub-drawing mode, and the call fails. The value
					// written into PageCount is reused for every AddTransient below.
					if (manager.GetFreeSubDrawingMode(Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectTopmost, ColorIndexes, ref PageCount) == 0)
					{
						throw new InvalidOperationException(Resources.LazyStrings.LoadString681());
					}
					TargetDocument = document;

					foreach (SheetEntry sheet in FramesFor(path))
					{
						var extents = sheet.layout.Extents;
						Matrix3d transform;
						// The geometry below is built axis-aligned in the extents returned here
						// and is moved into place with transform afterwards.
						TryGetOrientedExtents(sheet.layout, out extents, out transform);
						// The line width is the shorter side times OffsetXUpDown percent, with a
						// floor of 0.01. A 420 by 297 frame at 0.5 gives 297 × 0.005 = 1.485.
						double lineWidth = Math.Max(0.01, Math.Min(extents.MaxPoint.X - extents.MinPoint.X, extents.MaxPoint.Y - extents.MinPoint.Y) * (double)(OffsetXUpDown.Value / 100m));
                        var outline = new Polyline { Closed = true, ColorIndex = 1, ConstantWidth = lineWidth, Elevation = extents.MinPoint.Z };
                        outline.AddVertexAt(0, new Point2d(extents.MinPoint.X, extents.MinPoint.Y), 0, 0, 0);
                        outline.AddVertexAt(1, new Point2d(extents.MaxPoint.X, extents.MinPoint.Y), 0, 0, 0);
                        outline.AddVertexAt(2, new Point2d(extents.MaxPoint.X, extents.MaxPoint.Y), 0, 0, 0);
                        outline.AddVertexAt(3, new Point2d(extents.MinPoint.X, extents.MaxPoint.Y), 0, 0, 0);
                        double height = extents.MaxPoint.Y - extents.MinPoint.Y;
                        double width = extents.MaxPoint.X - extents.MinPoint.X;
                        string number = GetSheetNumber(sheet).ToString();
                        // Math.Max(2, …) sizes a one-digit number as if it had two digits. For 420
                        // by 297 and "12" this gives min(83.16, 115.5) = 83.16.
                        double textHeight = Math.Min(height * 0.28, width / Math.Max(2, number.Length) * 0.55);
                        var numberText = new MText();
						numberText.SetDatabaseDefaults(document.Database);
						numberText.Contents = Resources.LazyStrings.LoadString682() + number + Resources.LazyStrings.LoadString683();
                        numberText.ColorIndex = 2;
                        numberText.TextHeight = textHeight;
                        numberText.Width = width * 0.8;
                        numberText.Attachment = AttachmentPoint.MiddleCenter;
                        numberText.Location = new Point3d(
                            (extents.MinPoint.X + extents.MaxPoint.X) / 2.0,
                            (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0,
                            extents.MinPoint.Z);
						numberText.BackgroundFill = false;

						// The label comes from the batch options resolved for this frame with the
						// selected plot style, so it follows the current print settings.
						SheetLayout sheetLayout = BuildBatchOptions().ResolveFor(sheet.layout, GetSelectedPlotStyle(), true);
						string info = Resources.LazyStrings.LoadString684() + sheetLayout.Scale.ToString(Resources.LazyStrings.LoadString685()) + Resources.LazyStrings.LoadString686() + sheetLayout.FindStandardSize;
						var infoText = new MText();
                        infoText.SetDatabaseDefaults(document.Database);
                        infoText.Contents = Resources.LazyStrings.LoadString682() + info + Resources.LazyStrings.LoadString683();
                        infoText.ColorIndex = 2;
                        // Math.Max(1, …) avoids dividing by zero for an empty string. A 420 by 297
                        // frame with a 40-character label gives min(19.305, 10.5) = 10.5.
                        infoText.TextHeight = Math.Min(height * 0.065, width / Math.Max(1, info.Length));
                        infoText.Width = width * 0.93;
                        infoText.Attachment = AttachmentPoint.TopLeft;
                        infoText.Location = new Point3d(
                            extents.MinPoint.X + width * 0.035,
                            extents.MaxPoint.Y - height * 0.035,
                            extents.MinPoint.Z);
                        infoText.BackgroundFill = false;

                        var parts = new List<Entity> { outline };
                        // The colours come from the BackColor values that ApplyColor set on these
                        // buttons.
                        var outlineColor = Autodesk.AutoCAD.Colors.Color.FromColor(PreviewButton.BackColor);
                        var tintColor = Autodesk.AutoCAD.Colors.Color.FromColor(PrintButton.BackColor);
                        var arrowColor = Autodesk.AutoCAD.Colors.Color.FromColor(CloseButton2.BackColor);
                        outline.Color = outlineColor;
                        // Maps a 0–100 percent to a 0–255 alpha byte: 40 gives 102 and 100 gives
                        // 255.
                        var transparency = new Autodesk.AutoCAD.Colors.Transparency((byte)Math.Round((double)OffsetYUpDown.Value * 255.0 / 100.0));
                        outline.Transparency = transparency;
                        // Scheme 0, or a missing combo, adds a tinted fill. Scheme 2 adds two
                        // diagonals. Any other index adds four arrows.
                        if ((SchemeCombo?.SelectedIndex ?? 0) == 0)
                        {
                            var tint = new Solid(extents.MinPoint, new Point3d(extents.MaxPoint.X, extents.MinPoint.Y, extents.MinPoint.Z),
                                new Point3d(extents.MinPoint.X, extents.MaxPoint.Y, extents.MinPoint.Z), extents.MaxPoint);
                            tint.Color = tintColor;
                            tint.Transparency = new Autodesk.AutoCAD.Colors.Transparency((byte)Math.Round((double)RotationUpDown.Value * 255.0 / 100.0));
                            // The fill goes to the front of the list, so it is added before the
                            // outline.
                            parts.Insert(0, tint);
                        }
                        else if (SchemeCombo.SelectedIndex == 2)
                        {
                            Point3d[] starts = { extents.MinPoint, new Point3d(extents.MinPoint.X, extents.MaxPoint.Y, extents.MinPoint.Z) };
                            Point3d[] ends = { extents.MaxPoint, new Point3d(extents.MaxPoint.X, extents.MinPoint.Y, extents.MinPoint.Z) };
                            for (int i = 0; i < 2; i++)
                            {
                                var diagonal = new Polyline { Color = outlineColor, ConstantWidth = lineWidth, Elevation = extents.MinPoint.Z, Transparency = transparency };
                                diagonal.AddVertexAt(0, new Point2d(starts[i].X, starts[i].Y), 0, 0, 0);
                                diagonal.AddVertexAt(1, new Point2d(ends[i].X, ends[i].Y), 0, 0, 0);
                                parts.Add(diagonal);
                            }
                        }
                        else
                        {
                            double centerX = (extents.MinPoint.X + extents.MaxPoint.X) / 2.0, centerY = (extents.MinPoint.Y + extents.MaxPoint.Y) / 2.0;
                            // The arrow starts sit 6% in from each corner. Each tip lies 78% of
                            // the way from the centre to its start, so the arrows point inward.
                            // For 420 by 297 the first start is (25.2, 17.82) and its tip is about
                            // (65.86, 46.57).
                            Point3d[] corners =
                            {
                                new Point3d(extents.MinPoint.X + width * 0.06, extents.MinPoint.Y + height * 0.06, extents.MinPoint.Z),
                                new Point3d(extents.MaxPoint.X - width * 0.06, extents.MinPoint.Y + height * 0.06, extents.MinPoint.Z),
                                new Point3d(extents.MinPoint.X + width * 0.06, extents.MaxPoint.Y - height * 0.06, extents.MinPoint.Z),
                                new Point3d(extents.MaxPoint.X - width * 0.06, extents.MaxPoint.Y - height * 0.06, extents.MinPoint.Z)
                            };
                            Point3d center = new Point3d(centerX, centerY, extents.MinPoint.Z);
                            Point3d[] tips = corners.Select(corner => center + (corner - center) * 0.78).ToArray();
                            for (int j = 0; j < 4; j++)
                            {
                                Vector3d direction = (tips[j] - corners[j]).GetNormal();
                                // The normal is the direction turned 90° in the XY plane, and it
                                // gives the half-width of the triangular head.
                                Vector3d normal = new Vector3d(-direction.Y, direction.X, 0);
                                double headSize = Math.Min(width, height) * 0.055;
                                Point3d headBase = tips[j] - direction * headSize;
                                var shaft = new Polyline { Color = arrowColor, ConstantWidth = lineWidth, Transparency = transparency, Elevation = extents.MinPoint.Z };
                                shaft.AddVertexAt(0, new Point2d(corners[j].X, corners[j].Y), 0, 0, 0);
                                shaft.AddVertexAt(1, new Point2d(headBase.X, headBase.Y), 0, 0, 0);
                                parts.Add(shaft);
                                var head = new Solid(tips[j], headBase + normal * headSize * 0.55, headBase - normal * headSize * 0.55) { Color = arrowColor, Transparency = transparency };
                                parts.Add(head);
                            }
                        }
                        // The texts are added last, after the fill and the lines.
                        parts.Add(numberText);
                        parts.Add(infoText);
                        foreach (Entity entity in parts)
						{
							entity.TransformBy(transform);
                            // Only entities that were added are kept for erasing. A rejected one
                            // is disposed at once.
                            if (manager.AddTransient(entity, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectTopmost, PageCount, ColorIndexes))
							{
								SelectedEntities.Add(entity);
							}
							else
							{
								entity.Dispose();
							}
						}
					}
				}
			}
			finally
			{
				// The flag is reset even when the call throws, so one failure does not block later
				// redraws.
				HasActiveDocument = false;
			}
		}

		/// <summary>
		/// Ignores documents other than the one holding transients and the review document. After
		/// erasing, it clears activeDocument and SelectedLayout so OnIdle can unsubscribe.
		/// </summary>
		private void OnDocumentClosing(object sender, DocumentCollectionEventArgs args)
		{
			if (!ReferenceEquals(args.Document, TargetDocument) && !ReferenceEquals(args.Document, activeDocument)) return;
			try
			{
				RedrawFrames(null, null);
			}
			catch (Exception ex)
			{
				LogMessage(Resources.LazyStrings.LoadString687() + ex.Message);
			}
			activeDocument = null;
			SelectedLayout = null;
		}

        private static void ApplyColor(Button button, int rgb)
        {
            // The mask removes the alpha bits that ToArgb sets, so Tag always holds a plain 24-bit
            // value.
            rgb &= 0xFFFFFF;
            button.Tag = rgb;
            button.BackColor = System.Drawing.Color.FromArgb(255, System.Drawing.Color.FromArgb(rgb));
            // Pure yellow has a brightness of exactly 0.5, which is not above 0.5, so it gets
            // white text.
            button.ForeColor = button.BackColor.GetBrightness() > .5f ? System.Drawing.Color.Black : System.Drawing.Color.White;
            // Without this, visual styles would hide the custom BackColor.
            button.UseVisualStyleBackColor = false;
            button.Text = Resources.LazyStrings.LoadString688() + rgb.ToString(Resources.LazyStrings.LoadString689());
        }

        private Button CreateColorButton(int rgb)
        {
            var button = new Button { Height = 30, FlatStyle = FlatStyle.Flat };
            ApplyColor(button, rgb);
            // The dialog opens on the colour stored in Tag, which ApplyColor always sets to an
            // int. Cancelling leaves the button unchanged.
            button.Click += (_, __) =>
            {
                using var dialog = new ColorDialog
                {
                    AllowFullOpen = true,
                    AnyColor = true,
                    FullOpen = true,
                    Color = System.Drawing.Color.FromArgb((int)button.Tag)
                };
                if (dialog.ShowDialog() != DialogResult.OK) return;
                ApplyColor(button, dialog.Color.ToArgb());
            };
            return button;
        }
        #endregion

        #region Разметка окна

        /// <summary>
        /// tabs must have at least as many pages as tabNames has entries, or the indexing below
        /// throws. Each name gets a navigation button, and preferences are loaded with values
        /// clamped into range. Handlers for closing, size and font changes are attached after
        /// loading, and the layout is applied last.
        /// </summary>
        private void BuildLayout()
		{
			SuspendLayout();
			tabs.CompactMode = true;
			string[] tabNames = { Resources.LazyStrings.LoadString690(), Resources.LazyStrings.LoadString649(), Resources.LazyStrings.LoadString633(), Resources.LazyStrings.LoadString557(), Resources.LazyStrings.LoadString591(), Resources.LazyStrings.LoadString603() };
			var navPanel = new FlowLayoutPanel
			{
				Dock = DockStyle.Left,
				Width = 140,
				Padding = new Padding(10, 14, 8, 8),
				FlowDirection = FlowDirection.TopDown,
				WrapContents = false,
				AutoScroll = true,
				BackColor = ControlFactory.CardBack
			};
			for (int i = 0; i < tabNames.Length; i++)
			{
				tabs.TabPages[i].Text = tabNames[i];
				tabs.TabPages[i].Padding = new Padding(12);
			}
			var title = ControlFactory.CreateLabel(Resources.LazyStrings.LoadString628(), 15f, true);
			title.Margin = new Padding(6, 4, 0, 20);
			navPanel.Controls.Add(title);
			for (int i = 0; i < tabNames.Length; i++)
			{
				// The copy gives each lambda its own index. A for loop variable is shared, so
				// capturing i would leave every button with the final value.
				int index = i;
				var button = CreateActionButton(tabNames[i], (sender, _) => SelectTab(index), false, 120);
				button.Height = 40;
				button.Margin = new Padding(0, 0, 0, 8);
				ActionButtons.Add(button);
				navPanel.Controls.Add(button);
			}
			Controls.Add(navPanel);
			ButtonRow = navPanel;
			BuildCompactPicker(tabNames);
			tabs.SelectedIndexChanged += OnSaveSettings;

			CreateMenuButton(Resources.LazyStrings.LoadString691(), new Action(ShowFirstTab));
			CreateMenuButton(Resources.LazyStrings.LoadString692(), ShowSecondTab);
			CreateMenuButton(Resources.LazyStrings.LoadString693(), ShowThirdTab);
			CreateMenuButton(Resources.LazyStrings.LoadString694(), ReloadAll);
			CreateMenuButton(Resources.LazyStrings.LoadString695(), RefreshCurrent);
			IsSingleTabMode = true;
			ScopeNamedRadio.Checked = true;
			FirstFilterCombo.Items.Add(Resources.LazyStrings.LoadString696());
            // isLoading is true while controls are filled from Preferences, and it is reset in
            // finally even if loading throws.
            isLoading = true;
            try
            {
                Preferences = PreferencesStore.LoadOrDefault();
                // Stored values are clamped: an appearance of 5 becomes 2, and the line width is
                // kept between 0.1 and 3.
                SchemeCombo.SelectedIndex = Math.Max(0, Math.Min(2, Preferences.FrameReviewAppearance));
                ApplyColor(PreviewButton, Preferences.FrameReviewOutlineRgb);
                ApplyColor(PrintButton, Preferences.FrameReviewTintRgb);
                ApplyColor(CloseButton2, Preferences.FrameReviewArrowRgb);
                OffsetXUpDown.Value = Math.Max(0.1m, Math.Min(3m, Preferences.FrameReviewLineWidthPercent));
                OffsetYUpDown.Value = Math.Max(0, Math.Min(100, Preferences.FrameReviewLineOpacity));
                RotationUpDown.Value = Math.Max(0, Math.Min(100, Preferences.FrameReviewTintOpacity));
                if (Preferences.HasLastPrintSettings)
                {
                    SelectComboItem(PaperSizeCombo, Preferences.LastPrinter);
                    SelectComboItem(PlotStyleCombo, string.IsNullOrWhiteSpace(Preferences.LastPlotStyle) ? Resources.LazyStrings.LoadString482() : Preferences.LastPlotStyle);
                    // The two radios are set opposite to each other from LastColumnFirst.
                    DisabledRadio.Checked = Preferences.LastColumnFirst;
                    EnabledRadio.Checked = !Preferences.LastColumnFirst;
                    CenterPlotCheck.Checked = Preferences.LastRightToLeft;
                    BottomToTopCheck.Checked = Preferences.LastBottomToTop;
                }
                OpenOutputFolderCheck.Checked = Preferences.OpenOutputFolderAfterPrint;
                // Index 1 stands for AllSheets and 0 for anything else. CenterSelect mirrors the
                // same index.
                StyleSelect.SelectedIndex = Preferences.DefaultReviewMode == CadBatchPrint.Core.TaskReviewMode.AllSheets ? 1 : 0;
                CenterSelect.SelectedIndex = StyleSelect.SelectedIndex;
                ActiveScheme = BuildSchemeFromForm(Resources.LazyStrings.GetString91());
            }
			finally
			{
				isLoading = false;
			}
			SyncTabHighlight();
			RefreshViews();
			FormClosing += OnFormClosing2;
			SizeChanged += OnDetailsChanged;
			FontChanged += OnViewChanged;
			ResumeLayout(true);
			ApplyLayout();
		}

        #endregion

        #region Интерфейс

        private static Button CreateActionButton(string text, EventHandler onClick, bool highlighted = false, int width = 100)
		{
			var button = ControlFactory.CreateButton(text, highlighted, width);
			button.Height = 32;
			button.Margin = new Padding(0, 0, 7, 4);
			// The button's colour follows Enabled through EnabledChanged, including later changes.
			// onClick may be null.
			Action updateColor = () => button.BackColor = button.Enabled ? ControlFactory.HoverBack : ControlFactory.GridBorder;
			button.EnabledChanged += (_, __) => updateColor();
			updateColor();
            if (onClick != null) button.Click += onClick;
            return button;
		}

		/// <summary>
		/// Assumes ActionButtons are in tab order, as BuildLayout adds them. The compact picker's
		/// index is set only when it differs from the selected tab.
		/// </summary>
		private void SyncTabHighlight()
		{
			for (int i = 0; i < ActionButtons.Count; i++)
			{
				ActionButtons[i].BackColor = i == tabs.SelectedIndex ? ControlFactory.HoverSoft : ControlFactory.CardBack;
				ActionButtons[i].ForeColor = ControlFactory.TextDark;
			}
			if (ViewportSelectCombo != null && ViewportSelectCombo.SelectedIndex != tabs.SelectedIndex) ViewportSelectCombo.SelectedIndex = tabs.SelectedIndex;
		}

        #endregion
    }
}
