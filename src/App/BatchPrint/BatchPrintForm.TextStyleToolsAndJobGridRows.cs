/*
 * Drives the form's text-style tools and its job grid. The style commands read a DrawingSummary
 * from TextStyleFixer under a document lock and report its counts in message boxes. They change
 * the drawing only after a Yes answer, and then regenerate the editor. The sheet picker gets a
 * callback, TryActivateLayout, which caches TextFinder matches per file name and steps through
 * them on repeated calls, zooming the view onto each match. Every change to the grid ends in
 * SaveCheckpoint, which stores each row together with its source file's size and UTC write time,
 * so RestoreCheckpointRows can later tell whether stored results still apply.
 */
using AcadPlotTools;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using CadBatchPrint.Core;
using Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Lets the user pick entities in the active drawing, then runs the report-and-fix flow on
        /// just those objects. The form is hidden during the prompt so the drawing can be clicked.
        /// The finally block shows it again whether the prompt succeeded, was cancelled or threw.
        /// </summary>
        private void OnSelectEntitiesClick(object sender, EventArgs e)
        {
            if (!ValidateAccess(LazyStrings.GetString29(), LazyStrings.GetString378())) return;

            Document document =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            if (document == null)
            {
                MessageBox.Show(LazyStrings.GetString245());
                return;
            }

            // Stays null on cancel or error, and the check after the finally block turns that into
            // an early return.
            ObjectId[] selectedObjectIds = null;

            try
            {
                Hide();

                // Makes the captured document the active one again before prompting, so the
                // selection comes from the same document that is later locked and changed.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = document;

                // Objects on locked layers can be picked too.
                PromptSelectionOptions promptOptions = new PromptSelectionOptions
                {
                    MessageForAdding = LazyStrings.GetString379(),
                    RejectObjectsOnLockedLayers = false
                };

                // Brackets five DxfCode.Start entity-type conditions between two operator entries,
                // so the prompt accepts only entities of those types.
                SelectionFilter filter = new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Operator, LazyStrings.GetString380()),
                    new TypedValue((int)DxfCode.Start, LazyStrings.GetString381()),
                    new TypedValue((int)DxfCode.Start, LazyStrings.GetString382()),
                    new TypedValue((int)DxfCode.Start, LazyStrings.GetString383()),
                    new TypedValue((int)DxfCode.Start, LazyStrings.GetString384()),
                    new TypedValue((int)DxfCode.Start, LazyStrings.GetString263()),
                    new TypedValue((int)DxfCode.Operator, LazyStrings.GetString385())
                });

                PromptSelectionResult result = document.Editor.GetSelection(promptOptions, filter);

                // A cancelled prompt, an empty pick or any other non-OK status leaves here, and
                // the finally block still shows the form.
                if (result.Status != PromptStatus.OK || result.Value == null) return;

                selectedObjectIds = result.Value.GetObjectIds();
            }
            catch (Exception ex)
            {
                LogMessage(LazyStrings.GetString386() + ex.Message);
                MessageBox.Show(LazyStrings.GetString386() + ex.Message, LazyStrings.GetString387(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Show();
                BringToFront();
                Activate();
            }

            // Skips processing when nothing was picked. Otherwise the pick count is formatted into
            // the success text, e.g. 7 objects puts 7 into the message.
            if (selectedObjectIds == null || selectedObjectIds.Length == 0) return;

            ApplyToSelectedObjects(document, selectedObjectIds, string.Format(LazyStrings.GetString388(), selectedObjectIds.Length));
        }

        /// <summary>
        /// Works in two phases: a read-only report, then, after the user answers Yes, the actual
        /// fix. A null id array switches both phases to whole-database calls. Otherwise only the
        /// given objects are reported and fixed, the fix going through FixTextStylesWithFonts. Each
        /// phase takes its own document lock and releases it before any message box appears.
        /// </summary>
        private void ApplyToSelectedObjects(Document document, ObjectId[] selectedObjectIds, string successMessage)
        {
            try
            {
                DrawingSummary result;
                using (document.LockDocument())
                {
                    result = selectedObjectIds == null
                        ? TextStyleFixer.ReportTextStyles(document.Database)
                        : TextStyleFixer.ReportTextStyles(document.Database, selectedObjectIds);
                }

                // With no entries, the summary built by BuildSummary(30) is shown instead of the
                // plain success text whenever the report still counted warnings or skips.
                if (result.Entries.Count == 0)
                {
                    string message = result.WarningCount > 0 || result.SkipCount > 0
                        ? result.BuildSummary(30) + LazyStrings.GetString390()
                        : successMessage + LazyStrings.GetString389();

                    MessageBox.Show(message, LazyStrings.GetString387(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Entries exist but none counted complete, so there is nothing to fix and the flow
                // stops with a warning.
                if (result.CompleteCount == 0)
                {
                    MessageBox.Show(
                        result.BuildSummary(30) + LazyStrings.GetString391(),
                        LazyStrings.GetString392(),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                // The question joins the success text, the report summary and a fixed suffix; only
                // a Yes answer leads on to the fix.
                DialogResult dialogResult = MessageBox.Show(
                    successMessage + LazyStrings.GetString39() + result.BuildSummary(30) + LazyStrings.GetString393(),
                    LazyStrings.GetString387(),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                // Any answer other than Yes leaves the drawing untouched.
                if (dialogResult != DialogResult.Yes) return;

                DrawingSummary importResult;
                using (document.LockDocument())
                {
                    // The primary and secondary filters are read from the form only now, after
                    // confirmation, so they reflect the form at the moment of fixing.
                    importResult = selectedObjectIds == null
                        ? TextStyleFixer.FixTextStyles(document.Database, GetPrimaryFilter(), GetSecondaryFilter())
                        : TextStyleFixer.FixTextStylesWithFonts(document.Database, selectedObjectIds, GetPrimaryFilter(), GetSecondaryFilter());
                }

                // Regenerates after the lock is released so the changed styles show. The log
                // records the completed count of the fix result, not of the earlier report.
                document.Editor.Regen();
                LogMessage(string.Format(LazyStrings.GetString394(), successMessage, importResult.CompleteCount));
                MessageBox.Show(importResult.BuildSummary(30) + LazyStrings.GetString395(), LazyStrings.GetString396(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                LogMessage(LazyStrings.GetString397() + ex.Message);
                MessageBox.Show(LazyStrings.GetString397() + ex.Message, LazyStrings.GetString387(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Passes the files chosen by the user to TextStyleFixer.RegisterLocalFonts and reports the
        /// count it returns, together with the folder from GetFontStoreFolder.
        /// </summary>
        private void OnAddFilesClick(object sender, EventArgs e)
        {
            if (!ValidateAccess(LazyStrings.GetString29(), LazyStrings.GetString398())) return;

            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = LazyStrings.GetString399(),
                Multiselect = true,
                CheckFileExists = true
            };

            // The dialog is disposed on every exit path, including cancel and errors.
            using (openFileDialog)
            {
                if (openFileDialog.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    int addedCount = TextStyleFixer.RegisterLocalFonts(openFileDialog.FileNames);
                    MessageBox.Show(string.Format(LazyStrings.GetString401(), addedCount, TextStyleFixer.GetFontStoreFolder()), LazyStrings.GetString402(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(LazyStrings.GetString403() + ex.Message, LazyStrings.GetString404(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Reports text styles for the whole database, lets the user choose entries in
        /// EntryPickerForm, then applies the chosen style requests. The picker's callback navigates
        /// through TryActivateLayout with two dictionaries created here. Found matches and cycle
        /// positions therefore persist across clicks within one picker session, but start fresh on
        /// the next command.
        /// </summary>
        private void OnSelectSheetsClick(object sender, EventArgs e)
        {
            if (!ValidateAccess(LazyStrings.GetString29(), LazyStrings.GetString226())) return;

            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            if (document == null)
            {
                MessageBox.Show(LazyStrings.GetString240());
                return;
            }

            try
            {
                DrawingSummary result;
                using (document.LockDocument())
                {
                    result = TextStyleFixer.ReportTextStyles(document.Database);
                }

                if (result.Entries.Count == 0)
                {
                    MessageBox.Show(LazyStrings.GetString405(), LazyStrings.GetString226(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Both dictionaries compare keys ignoring case, so file names differing only in
                // case share one cache entry and one cycle position.
                Dictionary<string, List<TextEntry>> entriesByFile = new Dictionary<string, List<TextEntry>>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, int> variantIndexByFile = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                using (EntryPickerForm picker = new EntryPickerForm(result, entry => TryActivateLayout(document, entry, entriesByFile, variantIndexByFile)))
                {
                    if (picker.ShowDialog(this) != DialogResult.OK) return;

                    // A second confirmation shows how many selections will be applied; any answer
                    // but Yes stops before the drawing is changed.
                    if (MessageBox.Show(string.Format(LazyStrings.GetString406(), picker.Selections.Count), LazyStrings.GetString407(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

                    List<string> failures;
                    int appliedCount;
                    using (document.LockDocument())
                    {
                        // Returns the number of requests applied and fills failures with one text
                        // per failed request; the lock covers only this write.
                        appliedCount = TextStyleFixer.ApplyStyleRequests(document.Database, picker.Selections, out failures);
                    }

                    document.Editor.Regen();

                    // At most the first 12 failures are joined into the warning text, while the
                    // log still gets the full failure count.
                    string failureText = failures.Count == 0
                        ? LazyStrings.GetString42()
                        : LazyStrings.GetString408() + string.Join(LazyStrings.GetString27(), failures.Take(12));

                    LogMessage(string.Format(LazyStrings.GetString409(), appliedCount, failures.Count));

                    if (failures.Count > 0)
                    {
                        MessageBox.Show(string.Format(LazyStrings.GetString410(), appliedCount, failureText), LazyStrings.GetString411(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }

                    // The same picker is shown again to display the outcome; its dialog result is
                    // not used.
                    picker.ShowResult(appliedCount, failures.Count);
                    picker.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LazyStrings.GetString412() + ex.Message);
                MessageBox.Show(LazyStrings.GetString412() + ex.Message, LazyStrings.GetString226(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Moves the editor to the next match for a picker entry and returns whether it did.
        /// Matches come from TextFinder.FindByStyle, keyed by the entry's FileName, and are
        /// computed once per key. The index map then rotates through them, so repeated calls for
        /// one key step through the matches and wrap around. A null document or entry, or a blank
        /// key, returns false at once.
        /// </summary>
        private bool TryActivateLayout(Document document, AcadPlotTools.DrawingEntry drawing, IDictionary<string, List<TextEntry>> drawingCache, IDictionary<string, int> drawingVariantIndexMap)
        {
            if (document == null || drawing == null || string.IsNullOrWhiteSpace(drawing.FileName)) return false;

            try
            {
                List<TextEntry> cachedDrawingSequence;
                if (!drawingCache.TryGetValue(drawing.FileName, out cachedDrawingSequence))
                {
                    using (document.LockDocument())
                    {
                        cachedDrawingSequence = TextFinder.FindByStyle(document.Database, drawing.FileName);
                    }

                    // A null or empty result is cached as well, so a key without matches is not
                    // searched again during this picker session.
                    drawingCache[drawing.FileName] = cachedDrawingSequence;
                }

                if (cachedDrawingSequence == null || cachedDrawingSequence.Count == 0)
                {
                    MessageBox.Show(LazyStrings.GetString413() + drawing.FileName + LazyStrings.GetString414(), LazyStrings.GetString415(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return false;
                }

                int drawingIndex;
                // A missing or out-of-range stored index restarts at the first match.
                if (!drawingVariantIndexMap.TryGetValue(drawing.FileName, out drawingIndex) || drawingIndex < 0 || drawingIndex >= cachedDrawingSequence.Count)
                {
                    drawingIndex = 0;
                }

                TextEntry selectedDrawing = cachedDrawingSequence[drawingIndex];
                // Stores the next position modulo the count: with 3 matches, successive calls show
                // indexes 0, 1, 2, then 0 again.
                drawingVariantIndexMap[drawing.FileName] = (drawingIndex + 1) % cachedDrawingSequence.Count;

                DocumentCollection documents = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                // Switches the active document only when it differs, avoiding a needless document
                // switch on every click.
                if (documents.MdiActiveDocument != document) documents.MdiActiveDocument = document;

                Editor editor = document.Editor;
                string frameDisplay;

                using (document.LockDocument())
                {
                    // Changes the layout only when the entry names one and it differs from the
                    // current layout, ignoring case.
                    if (!string.IsNullOrWhiteSpace(selectedDrawing.LayoutName) &&
                        !string.Equals(LayoutManager.Current.CurrentLayout, selectedDrawing.LayoutName, StringComparison.OrdinalIgnoreCase))
                    {
                        LayoutManager.Current.CurrentLayout = selectedDrawing.LayoutName;
                    }

                    // An entry whose layout name equals this fixed name switches the editor to
                    // model space, and every other entry to paper space. A failure of either
                    // switch is swallowed so the zoom still runs.
                    if (string.Equals(selectedDrawing.LayoutName, LazyStrings.GetString416(), StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            editor.SwitchToModelSpace();
                        }
                        catch
                        {
                        }
                    }
                    else
                    {
                        try
                        {
                            editor.SwitchToPaperSpace();
                        }
                        catch
                        {
                        }
                    }

                    // Selects the entity only when its id is set, valid and not erased. Otherwise
                    // the view still zooms to the stored bounds, with nothing selected.
                    if (!selectedDrawing.EntityId.IsNull && selectedDrawing.EntityId.IsValid && !selectedDrawing.EntityId.IsErased)
                    {
                        editor.SetImpliedSelection(new[] { selectedDrawing.EntityId });
                    }

                    using (ViewTableRecord view = editor.GetCurrentView())
                    {
                        // Bring the target bounds into the view's own coordinate system.
                        Matrix3d eyeToWorld = Matrix3d.PlaneToWorld(view.ViewDirection);
                        // Builds eye-to-world as plane-to-world for the view direction, then a
                        // shift to the target, then a rotation by minus the twist about the
                        // target. This order places the view's X and Y axes on the screen's axes.
                        eyeToWorld = Matrix3d.Displacement(view.Target - Point3d.Origin) * eyeToWorld;
                        eyeToWorld = Matrix3d.Rotation(-view.ViewTwist, view.ViewDirection, view.Target) * eyeToWorld;
                        // The inverse maps the world-space bounds into view coordinates, where the
                        // center point, width and height are measured.
                        Matrix3d worldToEye = eyeToWorld.Inverse();

                        Extents3d viewBounds = selectedDrawing.Bounds;
                        viewBounds.TransformBy(worldToEye);

                        // The 1e-06 floors keep zero-size bounds, such as a single point, from
                        // producing a zero-size view. The aspect ratio guards its divisor the same
                        // way and is floored at 0.1.
                        double boundsWidth = Math.Max(viewBounds.MaxPoint.X - viewBounds.MinPoint.X, 1e-06);
                        double boundsHeight = Math.Max(viewBounds.MaxPoint.Y - viewBounds.MinPoint.Y, 1e-06);
                        double aspectRatio = Math.Max(view.Width / Math.Max(view.Height, 1e-06), 0.1);

                        view.CenterPoint = new Point2d(
                            (viewBounds.MinPoint.X + viewBounds.MaxPoint.X) * 0.5,
                            (viewBounds.MinPoint.Y + viewBounds.MaxPoint.Y) * 0.5);
                        // Makes the view five times the bounds, then widens the short side to keep
                        // the current aspect. Example: bounds 10 by 2 with aspect 1.5 give width
                        // max(50, 15) = 50 and height max(10, 33.3) = 33.3, still a ratio of 1.5.
                        view.Width = Math.Max(boundsWidth * 5d, boundsHeight * 5d * aspectRatio);
                        view.Height = Math.Max(boundsHeight * 5d, boundsWidth * 5d / aspectRatio);

                        editor.SetCurrentView(view);
                    }

                    editor.Regen();
                }

                // Focus and screen update happen after the lock is released, so the main window
                // shows the new view.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Focus();
                Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();

                frameDisplay = string.IsNullOrWhiteSpace(selectedDrawing.Text) ? LazyStrings.GetString417() : selectedDrawing.Text;
                // Logs the 1-based position among the matches, e.g. the second of five matches
                // logs 2 and 5, followed by the layout, the text and a nested marker.
                LogMessage(string.Format(LazyStrings.GetString418(), drawing.FileName, drawingIndex + 1, cachedDrawingSequence.Count)
                    + selectedDrawing.LayoutName
                    + LazyStrings.GetString419()
                    + frameDisplay
                    + (selectedDrawing.IsNested ? LazyStrings.GetString420() : LazyStrings.GetString42()));

                return true;
            }
            catch (Exception ex)
            {
                LogMessage(LazyStrings.GetString421() + ex.Message);
                MessageBox.Show(LazyStrings.GetString421() + ex.Message, LazyStrings.GetString422(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Adds a job row unless a row with the same full path already exists (ignoring case); a
        /// blank or duplicate path returns false. The serial number is the row count plus one at
        /// insert time, and RenumberRows rebuilds it. Passing false for refreshGrid skips the
        /// checkpoint save, which lets a bulk restore save only once.
        /// </summary>
        private bool AddFileRow(string filePath, string root, bool refreshGrid = true)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return false;

            try
            {
                // Normalizes the path so relative and absolute forms compare equal in the
                // duplicate check. If normalization throws, the path is used as given.
                filePath = Path.GetFullPath(filePath);
            }
            catch
            {
            }

            if (JobGrid.Rows.Cast<DataGridViewRow>().Any(existingRow =>
                    string.Equals(existingRow.Cells[LazyStrings.GetString181()].Value?.ToString(), filePath, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            int rowIndex = JobGrid.Rows.Add(new object[] { JobGrid.Rows.Count + 1, filePath, LazyStrings.GetString423(), root ?? LazyStrings.GetString42() });
            JobGrid.Rows[rowIndex].Cells[LazyStrings.GetString181()].Value = filePath;

            if (refreshGrid) SaveCheckpoint();
            return true;
        }

        /// <summary>
        /// Rebuilds grid rows from the stored checkpoint. A missing source file gets a fixed status
        /// and keeps its stored output path and counters. An existing file keeps its stored results
        /// only while its size and UTC write time match the snapshot. Otherwise its counters are
        /// zeroed and OutputNameResolver decides the status and output text. Rows are added without
        /// per-row saves, and one save follows if any item was restored.
        /// </summary>
        private void RestoreCheckpointRows()
        {
            if (JobGrid == null) return;

            BatchCheckpoint checkpoint = CheckpointStore.LoadCheckpoint();
            if (checkpoint.Items == null || checkpoint.Items.Count == 0) return;
            int restoredCount = 0;

            foreach (BatchCheckpointItem item in checkpoint.Items)
            {
                if (string.IsNullOrWhiteSpace(item.Path)) continue;

                string path = item.Path;

                if (!File.Exists(path))
                {
                    AddFileRow(path, item.Root, false);

                    // Takes the last row as the one just added by AddFileRow.
                    DataGridViewRow missingRow = JobGrid.Rows[JobGrid.Rows.Count - 1];
                    missingRow.Cells[LazyStrings.GetString183()].Value = LazyStrings.GetString424();
                    missingRow.Cells[LazyStrings.GetString187()].Value = item.OutputPath ?? LazyStrings.GetString42();
                    missingRow.Cells[LazyStrings.GetString189()].Value = item.FrameCount;
                    missingRow.Cells[LazyStrings.GetString191()].Value = item.FontReplacementCount;
                    missingRow.Cells[LazyStrings.GetString193()].Value = item.FontDeferredCount;
                    restoredCount++;
                }
                else
                {
                    AddFileRow(path, item.Root, false);

                    DataGridViewRow restoredRow = JobGrid.Rows[JobGrid.Rows.Count - 1];
                    // Stays false when the file cannot be read, so unreadable files are treated as
                    // changed.
                    bool sourceUnchanged = false;
                    try
                    {
                        FileInfo sourceInfo = new FileInfo(path);
                        sourceUnchanged = sourceInfo.Length == item.Length && sourceInfo.LastWriteTimeUtc == item.LastWriteUtc;
                    }
                    catch
                    {
                    }

                    // An output path counts as a file only when it is non-blank and does not start
                    // with a fixed prefix. When it is not a file, the existence flag passed to the
                    // resolver is true without any disk check.
                    bool hasOutputFile = !string.IsNullOrWhiteSpace(item.OutputPath) &&
                        !item.OutputPath.StartsWith(LazyStrings.GetString425(), StringComparison.OrdinalIgnoreCase);
                    string status = OutputNameResolver.ResolveOutputName(item.Status, sourceUnchanged, item.OutputPath, !hasOutputFile || File.Exists(item.OutputPath));

                    restoredRow.Cells[LazyStrings.GetString183()].Value = status;
                    restoredRow.Cells[LazyStrings.GetString187()].Value = OutputNameResolver.IsCustomName(sourceUnchanged, status)
                        ? item.OutputPath ?? LazyStrings.GetString42()
                        : LazyStrings.GetString42();
                    // A changed source file resets all three counters to 0, since they describe an
                    // earlier version of the file.
                    restoredRow.Cells[LazyStrings.GetString189()].Value = sourceUnchanged ? item.FrameCount : 0;
                    restoredRow.Cells[LazyStrings.GetString191()].Value = sourceUnchanged ? item.FontReplacementCount : 0;
                    restoredRow.Cells[LazyStrings.GetString193()].Value = sourceUnchanged ? item.FontDeferredCount : 0;
                    restoredCount++;
                }
            }

            if (restoredCount > 0)
            {
                SaveCheckpoint();
                LogMessage(string.Format(LazyStrings.GetString426(), restoredCount));
            }
        }

        /// <summary>
        /// Snapshots every row that has a path, including the file's size and UTC write time, which
        /// RestoreCheckpointRows compares later. A missing or unreadable file is stored with 0 and
        /// DateTime.MinValue, and a counter that does not parse is stored as 0. In single-tab mode
        /// it calls SaveQuietly instead and writes no checkpoint.
        /// </summary>
        private void SaveCheckpoint()
        {
            if (IsSingleTabMode)
            {
                SaveQuietly();
                return;
            }

            if (JobGrid == null || JobGrid.IsDisposed) return;

            List<BatchCheckpointItem> items = new List<BatchCheckpointItem>();
            foreach (DataGridViewRow row in JobGrid.Rows)
            {
                string path = row.Cells[LazyStrings.GetString181()].Value?.ToString();
                if (string.IsNullOrWhiteSpace(path)) continue;

                long length = 0L;
                DateTime lastWriteUtc = DateTime.MinValue;
                try
                {
                    FileInfo sourceInfo = new FileInfo(path);
                    length = sourceInfo.Exists ? sourceInfo.Length : 0L;
                    lastWriteUtc = sourceInfo.Exists ? sourceInfo.LastWriteTimeUtc : DateTime.MinValue;
                }
                catch
                {
                }

                items.Add(new BatchCheckpointItem
                {
                    Path = path,
                    Root = row.Cells[LazyStrings.GetString185()].Value?.ToString(),
                    OutputPath = row.Cells[LazyStrings.GetString187()].Value?.ToString() ?? LazyStrings.GetString42(),
                    Status = row.Cells[LazyStrings.GetString183()].Value?.ToString() ?? LazyStrings.GetString423(),
                    FrameCount = GetRowInt(row, LazyStrings.GetString189()),
                    FontReplacementCount = GetRowInt(row, LazyStrings.GetString191()),
                    FontDeferredCount = GetRowInt(row, LazyStrings.GetString193()),
                    Length = length,
                    LastWriteUtc = lastWriteUtc
                });
            }

            CheckpointStore.SaveCheckpoint(items);
        }

        /// <summary>
        /// Rewrites the first column with 1-based positions, e.g. after rows are removed.
        /// </summary>
        private void RenumberRows()
        {
            for (int sn = 0; sn < JobGrid.Rows.Count; sn++)
            {
                JobGrid.Rows[sn].Cells[0].Value = sn + 1;
            }
        }

        /// <summary>
        /// Ignores header clicks (row index -1) and clicks while busy. Otherwise the clicked row
        /// becomes the only selected row before it is opened.
        /// </summary>
        private void OnCellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || isBusy) return;

            JobGrid.ClearSelection();
            JobGrid.Rows[e.RowIndex].Selected = true;
            OpenSelectedDrawing();
        }

        /// <summary>
        /// Activates the drawing of the selected row, or of the current row when none is selected.
        /// An open document whose Name equals the path (ignoring case) is reused; otherwise the
        /// file is opened through DocumentCollectionExtension.Open with false as its third
        /// argument.
        /// </summary>
        private void OpenSelectedDrawing()
        {
            if (isBusy)
            {
                MessageBox.Show(LazyStrings.GetString427(), LazyStrings.GetString428(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            DataGridViewRow selectedRow = JobGrid.SelectedRows.Cast<DataGridViewRow>().FirstOrDefault() ?? JobGrid.CurrentRow;
            string drawingPath = GetRowPath(selectedRow);

            try
            {
                DocumentCollection documents = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
                Document document = documents.Cast<Document>().FirstOrDefault(openDocument =>
                    string.Equals(openDocument.Name, drawingPath, StringComparison.OrdinalIgnoreCase));

                // Rejects only a drawing that is neither open nor on disk; an already open
                // document is activated even if its file no longer exists.
                if (document == null && (string.IsNullOrWhiteSpace(drawingPath) || !File.Exists(drawingPath)))
                {
                    MessageBox.Show(LazyStrings.GetString429() + drawingPath + LazyStrings.GetString430(), LazyStrings.GetString431(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                Document targetDocument = document ?? DocumentCollectionExtension.Open(documents, drawingPath, false);
                documents.MdiActiveDocument = targetDocument;
                LogMessage(LazyStrings.GetString432() + Path.GetFileName(drawingPath));
            }
            catch (Exception ex)
            {
                MessageBox.Show(LazyStrings.GetString433() + ex.Message, LazyStrings.GetString431(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Prefers the original source path of a DrawingEntry held in the row's Tag and falls back
        /// to the path cell. A null row yields null.
        /// </summary>
        private static string GetRowPath(DataGridViewRow row)
        {
            DrawingEntry entry = row?.Tag as DrawingEntry;
            return entry != null
                ? entry.taskSource.OriginalPath
                : row?.Cells[LazyStrings.GetString181()].Value?.ToString();
        }

        /// <summary>
        /// Sets the status of the selected rows, or of the current row when none are selected, back
        /// to the status that new rows start with. It then saves the checkpoint and logs the number
        /// of rows reset.
        /// </summary>
        private void ResetSelectedStatus()
        {
            if (isBusy)
            {
                MessageBox.Show(LazyStrings.GetString434(), LazyStrings.GetString428(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            List<DataGridViewRow> rows = JobGrid.SelectedRows.Cast<DataGridViewRow>().ToList();
            if (rows.Count == 0 && JobGrid.CurrentRow != null) rows.Add(JobGrid.CurrentRow);

            foreach (DataGridViewRow row in rows)
            {
                row.Cells[LazyStrings.GetString183()].Value = LazyStrings.GetString423();
            }

            JobGrid.Refresh();
            SaveCheckpoint();
            LogMessage(string.Format(LazyStrings.GetString435(), rows.Count));
        }

        /// <summary>
        /// Writes a plot record covering every grid row. With the source-directory option or no
        /// output directory, the record goes to the folder of the first row that yields a non-blank
        /// path and folder, falling back to the folder of sourcePath. useDefaultName chooses the
        /// fixed-name or the timestamped writer. Errors are only logged, never shown.
        /// </summary>
        private void ExecuteBatchPrint(BatchOutputOptions options, string sourcePath, bool useDefaultName)
        {
            try
            {
                string recordFolder;
                if (options.UseSourceDirectory || string.IsNullOrWhiteSpace(options.OutputDirectory))
                {
                    recordFolder = JobGrid.Rows.Cast<DataGridViewRow>()
                        .Select(CachedDelegates.Instance.RowPathText)
                        .Where(CachedDelegates.Instance.IsNotBlank)
                        .Select(CachedDelegates.Instance.GetFolder)
                        .Where(CachedDelegates.Instance.IsNotBlank2)
                        .FirstOrDefault()
                        ?? (!string.IsNullOrWhiteSpace(sourcePath) ? Path.GetDirectoryName(sourcePath) : null);
                }
                else
                {
                    recordFolder = options.OutputDirectory;
                }

                List<PlotRecord> records = JobGrid.Rows.Cast<DataGridViewRow>()
                    .Select(CachedDelegates.Instance.BuildResult)
                    .ToList();

                string recordPath = useDefaultName
                    ? PlotRecordWriter.WriteDefault(recordFolder, records)
                    : PlotRecordWriter.WriteTimestamped(recordFolder, records);

                // A blank returned path gets its own log message; only timestamped writes log the
                // written path.
                if (string.IsNullOrWhiteSpace(recordPath))
                {
                    LogMessage(LazyStrings.LoadString436());
                }
                else if (!useDefaultName)
                {
                    LogMessage(LazyStrings.LoadString437() + recordPath);
                }
            }
            catch (Exception ex)
            {
                LogMessage(LazyStrings.LoadString438() + ex.Message);
            }
        }

        /// <summary>
        /// Returns 0 for a null row, an empty cell, or text that does not parse as an int.
        /// </summary>
        private static int GetRowInt(DataGridViewRow row, string columnName)
        {
            int value;
            if (row == null || !int.TryParse(row.Cells[columnName].Value?.ToString(), out value)) return 0;
            return value;
        }

        /// <summary>
        /// Maps an item and step position to a 0..1000 bar value. Example: item 2 of 4 at step 1 of
        /// 4 gives (2 + 0.25) / 4 * 1000 = 562.5, which Math.Round takes to the even 562. The step
        /// fraction is clamped to 0..1, a zero step count or zero item count gives 0, and the final
        /// value is clamped again.
        /// </summary>
        private void ReportProgress(int itemIndex, int itemCount, int stepIndex, int stepCount, string message)
        {
            if (progressBar == null || progressLabel == null) return;

            double stepFraction = stepCount > 0 ? Math.Max(0d, Math.Min(1d, (double)stepIndex / stepCount)) : 0d;
            int position = itemCount <= 0 ? 0 : (int)Math.Round((itemIndex + stepFraction) / itemCount * 1000d);

            progressBar.Minimum = 0;
            progressBar.Maximum = 1000;
            progressBar.Value = Math.Max(0, Math.Min(1000, position));
            progressLabel.Text = message ?? LazyStrings.GetString42();
            // Refresh repaints both controls at once instead of waiting for the next paint
            // message.
            progressBar.Refresh();
            progressLabel.Refresh();
        }

        /// <summary>
        /// A row counts as done when its status starts with either of two fixed prefixes, compared
        /// ordinally; a null row or empty status is not done.
        /// </summary>
        private static bool IsRowDone(DataGridViewRow row)
        {
            string status = row?.Cells[LazyStrings.GetString183()].Value?.ToString() ?? LazyStrings.GetString42();
            return status.StartsWith(LazyStrings.LoadString439(), StringComparison.Ordinal) ||
                   status.StartsWith(LazyStrings.LoadString440(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Reads the output settings from the controls; a missing folder checkbox means the source
        /// directory is used. Returns null, after logging, when a custom directory is chosen but
        /// left empty. In single-tab mode this applies only when the selected printer matches the
        /// filter text.
        /// </summary>
        private BatchOutputOptions BuildBatchOptions()
        {
            BatchOutputOptions options = new BatchOutputOptions
            {
                UseSourceDirectory = OutputFolderCheck == null || OutputFolderCheck.Checked,
                OutputDirectory = OutputDirectoryBox?.Text?.Trim() ?? LazyStrings.GetString42(),
                PreserveDirectoryStructure = PlotOption01 != null && PlotOption01.Checked,
                PaperSizing = GetPaperSizingMode(),
                FixedPaperLongMm = GetFixedPaperSize().Item1,
                FixedPaperShortMm = GetFixedPaperSize().Item2,
                FixedScaleDenominator = GetFixedScale(),
                Oversize = GetOversizeMode()
            };
            CopyOptionsFromForm(options);

            if (!options.UseSourceDirectory && string.IsNullOrWhiteSpace(options.OutputDirectory) &&
                (!IsSingleTabMode || ContainsFilterText(GetSelectedPrinter())))
            {
                LogMessage(LazyStrings.LoadString441());
                return null;
            }

            return options;
        }

        /// <summary>
        /// Copies the folder checkbox and directory text from one control pair to the other in the
        /// direction given. Each text box is then enabled only while its checkbox is off, and
        /// PlotOption01 only while FilterCheck is off. IsRefreshing blocks re-entry from change
        /// events these assignments raise and is cleared in finally.
        /// </summary>
        private void SyncOutputControls(bool fromMainControls)
        {
            if (IsRefreshing || OutputFolderCheck == null || FilterCheck == null || OutputDirectoryBox == null || FilterTextBox == null) return;

            try
            {
                IsRefreshing = true;
                if (fromMainControls)
                {
                    FilterCheck.Checked = OutputFolderCheck.Checked;
                    FilterTextBox.Text = OutputDirectoryBox.Text;
                }
                else
                {
                    OutputFolderCheck.Checked = FilterCheck.Checked;
                    OutputDirectoryBox.Text = FilterTextBox.Text;
                }

                OutputDirectoryBox.Enabled = !OutputFolderCheck.Checked;
                FilterTextBox.Enabled = !FilterCheck.Checked;
                if (PlotOption01 != null) PlotOption01.Enabled = !FilterCheck.Checked;
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        /// <summary>
        /// Builds the same options as BuildBatchOptions but leaves PreserveDirectoryStructure
        /// unset. It applies the empty-directory check in every mode, with no printer condition.
        /// </summary>
        private BatchOutputOptions BuildSaveOptions()
        {
            BatchOutputOptions options = new BatchOutputOptions
            {
                UseSourceDirectory = OutputFolderCheck == null || OutputFolderCheck.Checked,
                OutputDirectory = OutputDirectoryBox?.Text?.Trim() ?? LazyStrings.GetString42(),
                PaperSizing = GetPaperSizingMode(),
                FixedPaperLongMm = GetFixedPaperSize().Item1,
                FixedPaperShortMm = GetFixedPaperSize().Item2,
                FixedScaleDenominator = GetFixedScale(),
                Oversize = GetOversizeMode()
            };
            CopyOptionsFromForm(options);

            if (!options.UseSourceDirectory && string.IsNullOrWhiteSpace(options.OutputDirectory))
            {
                LogMessage(LazyStrings.LoadString442());
                return null;
            }

            return options;
        }
    }
}
