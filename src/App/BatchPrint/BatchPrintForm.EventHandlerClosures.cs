/*
 * Defines small helper objects nested in BatchPrintForm that carry captured values into event
 * handlers, LINQ predicates and deferred UI callbacks. CachedDelegates holds stateless selectors
 * and filters, and the other classes each hold a few public fields that must be filled before one
 * of their methods is wired to a control event or a query. Most handlers forward to form members
 * such as SaveCheckpoint, RefreshViews, SaveSettings or ApplySizingOverrides, so they read and
 * change the form's own state (isBusy, isDirty, isLoading, the sheets list, SheetStack). Progress
 * text passes from LayoutContext and ProgressMarshaller through an Invoker delegate into updater
 * objects, which then call LogMessage or ReportProgress on the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AcadPlotTools;
using Analysis;
using CadBatchPrint.Core;
using Resources;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        private sealed partial class CachedDelegates
        {
            /// <summary>
            /// Returns null where an IDisposable scope is expected; a using statement over null is
            /// allowed by C# and simply disposes nothing.
            /// </summary>
            internal IDisposable NoScope()
            {
                return null;
            }

            internal bool IsAwaitingOrSubmitted(SheetEntry sheet)
            {
                // Requires sheet.taskSheet to be non-null and leaves the whole decision to
                // SheetSubmission.
                return SheetSubmission.IsAwaitingOrSubmitted(sheet.taskSheet);
            }

            internal string StatusLine(SheetEntry sheet)
            {
                // Joins the layout's Status and StatusText with a separator from the string table;
                // a null part concatenates as empty text instead of throwing.
                return sheet.layout.Status + LazyStrings.GetString78() + sheet.layout.StatusText;
            }

            internal bool IsAwaitingOrSubmitted2(SheetEntry sheet)
            {
                return SheetSubmission.IsAwaitingOrSubmitted(sheet.taskSheet);
            }

            internal bool IsSelected(SheetEntry sheet)
            {
                return sheet.taskSheet.Selected;
            }

            internal bool IsEntryPending(DrawingEntry entry)
            {
                // An entry counts as pending when its source status equals neither of two
                // finished-status strings; the comparison is ordinal and case-sensitive.
                // HasDoneStatus tests the same pair for sheets.
                return entry.taskSource.Status != LazyStrings.LoadString439() && entry.taskSource.Status != LazyStrings.LookupString1143();
            }

            internal bool IsNotBlank(string text)
            {
                return !string.IsNullOrWhiteSpace(text);
            }

            internal string TrimQuotes(string text)
            {
                // Whitespace is trimmed first so that quotes sitting behind spaces are reached: "
                // \"plan.dwg\"  " becomes "\"plan.dwg\"" and then plan.dwg. Quotes inside the text
                // are kept, and quotes are trimmed only at the two ends.
                return text.Trim().Trim(new char[] { '"' });
            }

            internal bool IsNotBlank2(string text)
            {
                return !string.IsNullOrWhiteSpace(text);
            }

            internal string CacheKeyOf(CacheKeyParts parts)
            {
                return parts.ToKey();
            }

            internal CacheKeyParts FirstOfGroup(IGrouping<string, CacheKeyParts> group)
            {
                return group.First();
            }

            internal string PairValue(KeyValuePair<string, string> pair)
            {
                return pair.Value;
            }

            internal string SameText(string text)
            {
                return text;
            }

            internal string IssueMessage(PlotIssue issue)
            {
                return issue.Message;
            }

            internal string SameText2(string text)
            {
                return text;
            }

            internal DrawingEntry DrawingOf(SheetEntry sheet)
            {
                return sheet.drawing;
            }

            internal DrawingEntry DrawingOf2(SheetEntry sheet)
            {
                return sheet.drawing;
            }

            internal SheetEntry RowSheet(DataGridViewRow row)
            {
                // The as cast yields null for a row whose Tag is empty or not a SheetEntry,
                // instead of throwing, so results need a null filter such as IsSheetNotNull.
                return row.Tag as SheetEntry;
            }

            internal bool IsSheetNotNull(SheetEntry sheet)
            {
                return sheet != null;
            }

            internal string SheetIdOf(SheetEntry sheet)
            {
                return sheet.taskSheet.SheetId;
            }

            internal bool IsNotExcludedStatus(string status)
            {
                // Plain != on strings is an ordinal, case-sensitive comparison against the
                // string-table value.
                return status != LazyStrings.LookupString1135();
            }

            internal bool IsSelected2(SheetEntry sheet)
            {
                return sheet.taskSheet.Selected;
            }

            internal bool IsSelectedWithIssue(SheetEntry sheet)
            {
                // The && short-circuits, so HasReviewIssue runs only for sheets that are selected.
                return sheet.taskSheet.Selected && BatchPrintForm.HasReviewIssue(sheet);
            }

            internal bool IsSelected3(SheetEntry sheet)
            {
                return sheet.taskSheet.Selected;
            }

            internal bool IsNotExcludedStatus2(string status)
            {
                return status != LazyStrings.LookupString1135();
            }

            internal bool IsNotBlank3(string text)
            {
                return !string.IsNullOrWhiteSpace(text);
            }

            internal string PadNumber(Match match)
            {
                // Left-pads the matched text to 20 characters with zeros, so a plain string
                // ordering puts digit runs in numeric order: "7" becomes nineteen zeros then 7 and
                // sorts before padded "12". Text already 20 or more characters long is returned
                // unchanged.
                return match.Value.PadLeft(20, '0');
            }

            internal bool IsEntryNotNull(DrawingEntry entry)
            {
                return entry != null;
            }

            internal SheetInfo LayoutOf(SheetEntry sheet)
            {
                return sheet.layout;
            }

            internal SheetInfo LayoutOf2(SheetEntry sheet)
            {
                return sheet.layout;
            }

            internal bool IsNotEmpty(string text)
            {
                // Unlike the IsNotBlank variants, this throws on null and counts whitespace-only
                // text as non-empty.
                return text.Length > 0;
            }

            internal string LayoutStatus(SheetEntry sheet)
            {
                return sheet.layout.Status;
            }

            internal bool HasDoneStatus(SheetEntry sheet)
            {
                // Tests the same two finished-status strings as IsEntryPending, here against the
                // sheet's own status.
                return sheet.taskSheet.Status == LazyStrings.LoadString439() || sheet.taskSheet.Status == LazyStrings.LookupString1143();
            }

            internal bool HasErrorStatus(SheetEntry sheet)
            {
                // Matches either of two error-status strings with an ordinal, case-sensitive
                // comparison.
                return sheet.taskSheet.Status == LazyStrings.LookupString1144() || sheet.taskSheet.Status == LazyStrings.LookupString1145();
            }

            internal string ErrorLine(SheetEntry sheet)
            {
                // Uses a string-table placeholder when the layout status is null or blank, and
                // another when LastError is null. An empty LastError stays empty because ??
                // replaces only null.
                return (string.IsNullOrWhiteSpace(sheet.layout.Status) ? LazyStrings.aal() : sheet.layout.Status) + LazyStrings.GetString108() + (sheet.taskSheet.LastError ?? LazyStrings.aaM());
            }

            internal PrintTaskSource SourceOf(DrawingEntry entry)
            {
                return entry.taskSource;
            }

            internal bool IsProblem(ValidationIssue issue)
            {
                return issue.IsProblem;
            }

            internal bool IsProblem2(ValidationIssue issue)
            {
                return issue.IsProblem;
            }

            internal string IssueText(ValidationIssue issue)
            {
                return issue.Message;
            }

            internal DrawingEntry CreateEntry(PrintTaskSource source)
            {
                // Only taskSource is set; the other fields of the entry keep their defaults until
                // the form fills them.
                return new DrawingEntry
                {
                    taskSource = source
                };
            }

            internal bool IsKnownLocation(ValidationIssue issue)
            {
                // Location must equal one of three string-table values exactly, since == on
                // strings is ordinal and case-sensitive.
                return issue.Location == LazyStrings.uQ() || issue.Location == LazyStrings.uR() || issue.Location == LazyStrings.uS();
            }

            internal int SheetOrder(PrintTaskSheet sheet)
            {
                return sheet.Order;
            }

            internal string IssueText2(ValidationIssue issue)
            {
                return issue.Message;
            }

            internal DateTime UpdatedTime(KeyValuePair<string, PrintTaskDocument> pair)
            {
                return pair.Value.UpdatedUtc;
            }

            internal string SourceName(PrintTaskSource source)
            {
                return source.DisplayName;
            }
        }

        /// <summary>
        /// Holds a sheet name for a predicate. Matches uses ordinal, case-insensitive equality, so
        /// "Layout1" matches "LAYOUT1", and a null name matches a null SheetName.
        /// </summary>
        private sealed class SheetNameMatcher
        {
            public string SheetName;

            internal bool Matches(string name)
            {
                return string.Equals(name, SheetName, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Carries the reset button, its panel and the owning form, and all three must be set
        /// before any handler is attached. Every handler works through Owner's grid, controls and
        /// persistence methods.
        /// </summary>
        private sealed class ButtonHandlers
        {
            public Button ResetButton;

            public Panel ButtonPanel;

            public BatchPrintForm Owner;

            internal void OnPanelResize(object sender, EventArgs e)
            {
                // Keeps the reset button pinned to the right edge at a fixed top of 8. Math.Max
                // stops it from going off-screen: a panel 100 wide with a button 120 wide puts the
                // button at x = 0 instead of -20.
                ResetButton.Location = new System.Drawing.Point(Math.Max(0, ButtonPanel.ClientSize.Width - ResetButton.Width), 8);
            }

            internal void OnGridMouseDown(object sender, DataGridViewCellMouseEventArgs e)
            {
                // Reacts only to right-clicks on data rows; a RowIndex of -1 is the column header.
                if (e.Button != MouseButtons.Right || e.RowIndex < 0)
                    return;
                // Clearing first makes the right-clicked row the only selected row, so actions
                // that read the selection then apply to that row.
                Owner.JobGrid.ClearSelection();
                Owner.JobGrid.Rows[e.RowIndex].Selected = true;
                // Moving CurrentCell into the named column also moves the grid's focus to the
                // clicked row.
                Owner.JobGrid.CurrentCell = Owner.JobGrid.Rows[e.RowIndex].Cells[LazyStrings.GetString181()];
            }

            internal void OnOpenClick(object sender, EventArgs e)
            {
                Owner.OpenSelectedDrawing();
            }

            internal void OnResetStatusClick(object sender, EventArgs e)
            {
                Owner.ResetSelectedStatus();
            }

            internal void OnFilterCheckChanged(object sender, EventArgs e)
            {
                // While the check is set, the text box and PlotOption01 are disabled;
                // SyncOutputControls(false) then brings the remaining output controls in line.
                Owner.FilterTextBox.Enabled = !Owner.FilterCheck.Checked;
                Owner.PlotOption01.Enabled = !Owner.FilterCheck.Checked;
                Owner.SyncOutputControls(false);
            }

            internal void OnOutputOptionChanged(object sender, EventArgs e)
            {
                Owner.SyncOutputControls(false);
            }

            internal void OnBrowseFolderClick(object sender, EventArgs e)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        // A picked folder replaces the text, and the check is cleared because,
                        // while it is set, OnFilterCheckChanged keeps this text box disabled.
                        Owner.FilterTextBox.Text = dialog.SelectedPath;
                        Owner.FilterCheck.Checked = false;
                    }
                }
            }

            internal void OnOpenFolderCheckChanged(object sender, EventArgs e)
            {
                // Saves the preference on each toggle, so nothing needs to be written when the
                // form closes.
                SettingsFlag.SetFlag(Owner.OpenOutputFolderCheck.Checked);
            }

            internal void OnAddFilesClick(object sender, EventArgs e)
            {
                using (OpenFileDialog dialog = new OpenFileDialog
                {
                    Multiselect = true
                })
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        // The success flag from AddFileRow is ignored here, and null is passed as
                        // the base folder because loose files have no common root.
                        foreach (string file in dialog.FileNames)
                            Owner.AddFileRow(file, null, false);
                        // One checkpoint is written after the whole batch rather than once per
                        // file.
                        Owner.SaveCheckpoint();
                    }
                }
            }

            internal void OnAddFolderClick(object sender, EventArgs e)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        try
                        {
                            // Searches every subfolder with a file pattern from the string table.
                            // Sorting with an ordinal, case-insensitive comparer gives rows a
                            // stable order no matter what order the file system returns.
                            string[] array = Directory.GetFiles(dialog.SelectedPath, LazyStrings.GetString53(), SearchOption.AllDirectories)
                                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                                .ToArray();
                            int num = 0;
                            foreach (string text in array)
                            {
                                // AddFileRow reports whether a row was actually added, so num
                                // counts only accepted files. The log then shows, for example, 8
                                // added out of 10 found.
                                if (Owner.AddFileRow(text, dialog.SelectedPath, false))
                                    num++;
                            }
                            Owner.SaveCheckpoint();
                            Owner.LogMessage(string.Format(LazyStrings.aaN(), num, array.Length));
                        }
                        catch (Exception ex)
                        {
                            Owner.LogMessage(LazyStrings.aan() + ex.Message);
                        }
                    }
                }
            }

            internal void OnRemoveClick(object sender, EventArgs e)
            {
                foreach (DataGridViewRow row in Owner.JobGrid.SelectedRows)
                    Owner.JobGrid.Rows.Remove(row);
                // Rows are renumbered after the removals so the numbering has no gaps, and then
                // the checkpoint is written.
                Owner.RenumberRows();
                Owner.SaveCheckpoint();
            }

            internal void OnClearClick(object sender, EventArgs e)
            {
                // Clearing is refused with a message box while a run is in progress.
                if (Owner.isBusy)
                {
                    MessageBox.Show(LazyStrings.aaO(), LazyStrings.GetString428(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                Owner.JobGrid.Rows.Clear();
                // The stored checkpoint is deleted together with the rows, so the emptied list is
                // what remains.
                CheckpointStore.DeleteCheckpoint();
            }
        }

        private sealed class HelpLinkHandler
        {
            public BatchResult Source;

            internal void OpenReport(object sender, EventArgs e)
            {
                // Starts a process whose executable and argument wrapping come from the string
                // table, with ReportPath placed between the two argument pieces.
                System.Diagnostics.Process.Start(LazyStrings.TF(), LazyStrings.aao() + Source.ReportPath + LazyStrings.LookupString948());
            }
        }

        private sealed class CloseFormHandler
        {
            public Form Form;

            internal void OnClose(object sender, EventArgs e)
            {
                Form.Close();
            }
        }

        /// <summary>
        /// Pairs the form with one AutoCAD document so that several predicates can share the same
        /// pair.
        /// </summary>
        private sealed class DocumentContext
        {
            public BatchPrintForm Owner;

            public Document Document;
        }

        private sealed class FileLoadContext
        {
            public Dictionary<string, List<TextEntry>> DocumentsByName;

            public Dictionary<string, int> CountsByName;

            public DocumentContext Context;

            /// <summary>
            /// Forwards to the form with the shared dictionaries. Because they are reference
            /// objects, anything TryActivateLayout stores in them is visible to later calls through
            /// the same context.
            /// </summary>
            internal bool TryActivate(AcadPlotTools.DrawingEntry drawing)
            {
                return Context.Owner.TryActivateLayout(Context.Document, drawing, DocumentsByName, CountsByName);
            }
        }

        private sealed class RowNameMatcher
        {
            public string RowName;

            internal bool Matches(DataGridViewRow row)
            {
                // Value?.ToString() turns an empty cell into null, so such a row matches only when
                // RowName is also null.
                return string.Equals(row.Cells[LazyStrings.GetString181()].Value?.ToString(), RowName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class DocumentMatcher
        {
            public DrawingEntry Task;

            public string DocumentName;

            internal bool Matches(Document document)
            {
                // Matches first by object identity with the entry's open document, then by a
                // case-insensitive name. A null Task or a blank DocumentName switches that test
                // off, and with both off nothing matches.
                return (Task != null && document == Task.document) || (!string.IsNullOrWhiteSpace(DocumentName) && string.Equals(document.Name, DocumentName, StringComparison.OrdinalIgnoreCase));
            }
        }

        private sealed class SafeInvoker
        {
            public BatchPrintForm Form;

            public int TotalCount;

            public Action<Action> Invoker;

            /// <summary>
            /// Lets background code touch the form without cross-thread errors. On another thread
            /// the action is queued with BeginInvoke and this returns without waiting; on the UI
            /// thread it runs before returning. Once the form is disposed, actions are silently
            /// dropped.
            /// </summary>
            internal void RunOnUi(Action action)
            {
                if (Form.IsDisposed)
                    return;
                if (Form.InvokeRequired)
                    Form.BeginInvoke(action);
                else
                    action();
            }
        }

        private sealed class LayoutContext
        {
            public int ProgressId;

            public int Index;

            public SafeInvoker Context;

            public Action<PageRecord> ReportProgress;

            public Action<int, int> ReportRange;

            internal void OnPage(PageRecord page)
            {
                // Reports the page index against a fixed total of 100, and the message combines
                // the drawing's position in the batch with the page name and index.
                Context.Form.ReportProgress(ProgressId, Context.TotalCount, page.Index, 100, string.Format(LazyStrings.aaP(), Index, Context.TotalCount, page.Name, page.Index));
            }

            internal void OnRange(int current, int total)
            {
                // Unlike OnPage, this passes the caller's own current and total through as the
                // progress range.
                Context.Form.ReportProgress(ProgressId, Context.TotalCount, current, total, string.Format(LazyStrings.aap(), Index, Context.TotalCount, current, total));
            }
        }

        private sealed class ProgressMarshaller
        {
            public Action<Action> Invoker;

            public LayoutContext Progress;

            internal void PostLog(string text)
            {
                // Each post gets its own updater object holding the text, so a queued action keeps
                // its own text and a later post cannot overwrite it before it runs.
                StatusUpdater updater = new StatusUpdater();
                updater.Parent = this;
                updater.Text = text;
                Invoker.Invoke(new Action(updater.Run));
            }

            internal void PostStatus(string text)
            {
                // Same pattern as PostLog, but the text goes to the progress display instead of
                // the log.
                ProgressTextUpdater updater = new ProgressTextUpdater();
                updater.Parent = this;
                updater.Text = text;
                Invoker.Invoke(new Action(updater.Run));
            }
        }

        private sealed class StatusUpdater
        {
            public string Text;

            public ProgressMarshaller Parent;

            internal void Run()
            {
                // Runs wherever Invoker placed it, and reaches the form through the
                // ProgressMarshaller, LayoutContext and SafeInvoker chain.
                Parent.Progress.Context.Form.LogMessage(Text);
            }
        }

        private sealed class ProgressTextUpdater
        {
            public string Text;

            public ProgressMarshaller Parent;

            internal void Run()
            {
                // Passes 0 of 0 as the range, so this updates only the message text for the
                // drawing at Index.
                Parent.Progress.Context.Form.ReportProgress(Parent.Progress.ProgressId, Parent.Progress.Context.TotalCount, 0, 0, string.Format(LazyStrings.aaQ(), Parent.Progress.Index, Parent.Progress.Context.TotalCount, Text));
            }
        }

        private sealed class SchemeNameMatcher
        {
            public string SchemeName;

            internal bool Matches(PrintScheme scheme)
            {
                return string.Equals(scheme.Name, SchemeName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class SchemeNameFilter
        {
            public string SchemeName;

            internal bool Matches(PrintScheme scheme)
            {
                return string.Equals(scheme.Name, SchemeName, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class UniqueItemAdder
        {
            public HashSet<string> Seen;

            public BatchPrintForm Owner;

            internal void Add(string item)
            {
                // Blank items are skipped, and Seen.Add returns false for an item already present
                // under the set's comparer, so each paper size is added to the combo once.
                if (!string.IsNullOrWhiteSpace(item) && Seen.Add(item))
                    Owner.PaperSizeCombo.Items.Add(item);
            }
        }

        private sealed class ProgressCallbacks
        {
            public Action<PageRecord> OnProgress;

            public Action<PageRecord> OnComplete;
        }

        private sealed class ProgressDispatcher
        {
            public ProgressForm Reporter;

            public ProgressCallbacks Callbacks;

            internal void Dispatch(PageRecord page)
            {
                // The reporter is updated before either callback, and both callbacks receive the
                // same page record; a null callback is skipped.
                Reporter.ApplyProgress(page);
                Callbacks.OnProgress?.Invoke(page);
                Callbacks.OnComplete?.Invoke(page);
            }
        }

        private sealed class FormActivator
        {
            public SheetReviewForm Window;

            public BatchPrintForm ParentForm;

            public Action Activation;

            /// <summary>
            /// Restores, raises and activates the review window when it first appears. A second
            /// attempt is queued with BeginInvoke to run after pending messages, and the delegate
            /// is cached in Activation so it is created once. Errors from a window that was
            /// disposed or lost its handle meanwhile are ignored.
            /// </summary>
            internal void OnShown(object sender, EventArgs e)
            {
                try
                {
                    Window.WindowState = FormWindowState.Normal;
                    Window.BringToFront();
                    Window.Activate();
                    Window.BeginInvoke(Activation ?? (Activation = BringWindowToFront));
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            internal void BringWindowToFront()
            {
                // Checked again because this runs later from the message queue, and the window may
                // have been closed by then.
                if (!Window.IsDisposed && !Window.Disposing)
                {
                    Window.BringToFront();
                    Window.Activate();
                }
            }

            internal void OnWindowClosed(object sender, FormClosedEventArgs e)
            {
                // When the review window closes, the parent form is shown and activated again,
                // unless it is itself being disposed.
                if (ParentForm.IsDisposed || ParentForm.Disposing)
                    return;
                try
                {
                    ParentForm.Show();
                    ParentForm.WindowState = FormWindowState.Normal;
                    ParentForm.BringToFront();
                    ParentForm.Activate();
                }
                catch (ObjectDisposedException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        private sealed class DeferredSenderInvoker
        {
            public object Sender;

            public EventArgs Args;

            public BatchPrintForm Owner;

            /// <summary>
            /// Wraps a click handler and its original sender and args as a parameterless Action so
            /// the handler can be queued and run later.
            /// </summary>
            internal void Run()
            {
                Owner.OnRescanPrintersClick(Sender, Args);
            }
        }

        private sealed class DeferredLayoutInvoker
        {
            public object Sender;

            public EventArgs Args;

            public BatchPrintForm Owner;

            internal void Run()
            {
                Owner.OnRefreshStylesClick(Sender, Args);
            }
        }

        private sealed class LabelSizeUpdater
        {
            public Label Label;

            public TableLayoutPanel Layout;

            internal void UpdateSize()
            {
                // Caps the label width at the panel's inner width minus its own margins, with a
                // floor of 80; a height of 0 leaves height free so the text wraps. For example,
                // width 300, padding 10 and margin 6 give 284.
                Label.MaximumSize = new System.Drawing.Size(Math.Max(80, Layout.ClientSize.Width - Layout.Padding.Horizontal - Label.Margin.Horizontal), 0);
            }
        }

        private sealed class ActionButtonHandler
        {
            public Action Callback;

            internal void OnClick(object sender, EventArgs e)
            {
                Callback();
            }
        }

        private sealed class ContextMenuOpener
        {
            public ContextMenuStrip Menu;

            public Button Button;

            internal void OnClick(object sender, EventArgs e)
            {
                // Drops the menu down from the button's bottom-left corner.
                Menu.Show(Button, new System.Drawing.Point(0, Button.Height));
            }
        }

        private sealed class AutoSizeLayoutHandler
        {
            public bool Busy;

            public Control Container;

            public Control Child;

            public EventHandler Handler;

            /// <summary>
            /// Busy blocks re-entry, because changing MaximumSize, AutoSize or Width below raises
            /// layout again. The handler does nothing unless the child is still inside this
            /// container and the form is in single-tab mode.
            /// </summary>
            internal void OnLayoutChanged(object sender, EventArgs e)
            {
                if (Busy || Container.IsDisposed || Child.IsDisposed || Child.Parent != Container)
                    return;
                BatchPrintForm form = Container.FindForm() as BatchPrintForm;
                if (form == null || !form.IsSingleTabMode)
                    return;
                Busy = true;
                try
                {
                    // Starts from the container's inner width: ClientSize 400, horizontal padding
                    // 16 and child margins 6 give 378.
                    int preferredWidth = Container.ClientSize.Width - Container.Padding.Horizontal - Child.Margin.Horizontal;
                    if (Container is TableLayoutPanel tableLayoutPanel && tableLayoutPanel.ColumnCount > 1)
                    {
                        int column = tableLayoutPanel.GetColumn(Child);
                        int columnSpan = tableLayoutPanel.GetColumnSpan(Child);
                        int[] columnWidths = tableLayoutPanel.GetColumnWidths();
                        // In a multi-column table, the widths of the spanned columns are summed
                        // instead. Widths [120, 200, 150] with column 1 and span 2 give 350 minus
                        // the margins. The bounds check keeps Skip and Take inside the array.
                        if (column >= 0 && column + columnSpan <= columnWidths.Length)
                            preferredWidth = columnWidths.Skip(column).Take(columnSpan).Sum() - Child.Margin.Horizontal;
                    }
                    // A floor of 40 keeps a very narrow container from collapsing the child to
                    // nothing.
                    preferredWidth = Math.Max(40, preferredWidth);
                    if (Child is Label || Child is CheckBox || Child is RadioButton)
                    {
                        // Text-bearing controls wrap at the computed width while AutoSize lets
                        // their height grow.
                        Child.MaximumSize = new System.Drawing.Size(preferredWidth, 0);
                        Child.AutoSize = true;
                        return;
                    }
                    if (Child is ComboBox || Child is TextBox || Child is NumericUpDown)
                    {
                        // Input controls get a minimum height of the larger of font height + 16
                        // and their preferred height; a 15-pixel font gives at least 31.
                        Child.MinimumSize = new System.Drawing.Size(0, Math.Max(Child.Font.Height + 16, Child.PreferredSize.Height));
                        if (Child is ComboBox && Container is TableLayoutPanel rows)
                        {
                            int row = rows.GetRow(Child);
                            if (row >= 0 && row < rows.RowStyles.Count)
                            {
                                // A combo's table row is switched to a fixed absolute height, so
                                // the row cannot shrink below the combo plus its vertical margins.
                                float height = Math.Max(Child.Height, Child.Font.Height + 16) + Child.Margin.Vertical;
                                rows.RowStyles[row].SizeType = SizeType.Absolute;
                                rows.RowStyles[row].Height = height;
                            }
                        }
                        // In a flow panel, input controls are only narrowed to fit, never widened.
                        if (Container is FlowLayoutPanel && Child.Width > preferredWidth)
                            Child.Width = preferredWidth;
                        return;
                    }
                    if (Child is Button)
                    {
                        // Buttons size to their text within the available width, with a minimum
                        // height of the larger of 32 and font height + 12.
                        Child.AutoSize = true;
                        Child.MaximumSize = new System.Drawing.Size(preferredWidth, 0);
                        Child.MinimumSize = new System.Drawing.Size(0, Math.Max(32, Child.Font.Height + 12));
                    }
                }
                finally
                {
                    Busy = false;
                }
            }

            internal void OnLayout(object sender, LayoutEventArgs e)
            {
                // Adapts the Layout event signature to the stored EventHandler; Handler must be
                // assigned before Layout fires.
                Handler(sender, e);
            }
        }

        private sealed class ActiveDocumentMatcher
        {
            public Document Document;

            internal bool Matches(Document document)
            {
                return document == Document;
            }
        }

        private sealed class DocumentOrItemMatcher
        {
            public DrawingEntry Item;

            internal bool MatchesDocument(Document document)
            {
                // Matches the entry's open document by identity, or any document whose Name equals
                // the entry's original path ignoring case.
                return document == Item.document || string.Equals(document.Name, Item.taskSource.OriginalPath, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesSheet(SheetEntry sheet)
            {
                return sheet.drawing == Item;
            }
        }

        private sealed class ItemSelectionMatcher
        {
            public DrawingEntry Item;

            internal bool Matches(DrawingEntry entry)
            {
                if (Item != null)
                {
                    return entry == Item;
                }
                // With no Item set, any pending entry matches, using the same two finished
                // statuses as IsEntryPending.
                return entry.taskSource.Status != LazyStrings.LoadString439() && entry.taskSource.Status != LazyStrings.LookupString1143();
            }
        }

        private sealed class PathMatcher
        {
            public string Path;

            public DrawingEntry Item;

            internal bool MatchesEntry(DrawingEntry entry)
            {
                return string.Equals(entry.taskSource.OriginalPath, Path, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesDocument(Document document)
            {
                return string.Equals(document.Name, Path, StringComparison.OrdinalIgnoreCase);
            }

            internal bool MatchesSheet(SheetEntry sheet)
            {
                return sheet.drawing == Item;
            }

            internal bool MatchesSheet2(SheetEntry sheet)
            {
                return sheet.drawing == Item;
            }
        }

        private sealed class DuplicateItemMatcher
        {
            public SheetEntry Reference;

            internal bool Matches(SheetEntry sheet)
            {
                // Two sheets count as duplicates when both extent corners are equal within
                // Point3d.IsEqualTo's default tolerance and their subtitles match ignoring case;
                // layout names are not compared. The Reference sheet matches itself.
                return sheet.layout.Extents.MinPoint.IsEqualTo(Reference.layout.Extents.MinPoint) && sheet.layout.Extents.MaxPoint.IsEqualTo(Reference.layout.Extents.MaxPoint) && string.Equals(sheet.layout.Subtitle, Reference.layout.Subtitle, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class DocumentPathMatcher
        {
            public DrawingEntry Item;

            internal bool Matches(Document document)
            {
                return string.Equals(document.Name, Item.taskSource.OriginalPath, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class PrintDialogHandlers
        {
            public BatchPrintForm Owner;

            public Document Document;

            public Form Dialog;

            public DrawingEntry Item;

            public Func<SheetEntry, bool> Filter;

            public Action Refresh;

            internal void OnUndoClick(object sender, EventArgs e)
            {
                // Undo pops the most recent sheet from SheetStack and selects it again; an empty
                // stack does nothing. The form is then marked dirty, redrawn and saved.
                if (Owner.SheetStack.Count == 0)
                    return;
                Owner.SheetStack.Pop().taskSheet.Selected = true;
                Owner.isDirty = true;
                Owner.RefreshViews();
                Owner.SaveQuietly();
            }

            internal void OnPickClick(object sender, EventArgs e)
            {
                // Picking works only in the dialog's own document, so it is refused while another
                // drawing is active in AutoCAD.
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != Document)
                {
                    MessageBox.Show(Dialog, LazyStrings.aaq(), LazyStrings.LoadString636());
                    return;
                }
                // The dialog is hidden so the user can pick in the drawing. The finally block
                // hides the owner and brings the dialog back even when picking throws, but only if
                // the dialog still exists.
                Dialog.Hide();
                try
                {
                    Owner.OnDrawWindowClick(sender, e);
                }
                finally
                {
                    Owner.Hide();
                    if (!Dialog.IsDisposed)
                    {
                        Dialog.Show();
                        Dialog.Activate();
                    }
                    Owner.isDirty = true;
                }
            }

            internal void OnCloseClick(object sender, EventArgs e)
            {
                Dialog.Close();
            }

            internal void OnConfirmClick(object sender, EventArgs e)
            {
                // When the selected printer fails ContainsFilterText, the paper size combo is set
                // to a fallback value from the string table.
                if (!BatchPrintForm.ContainsFilterText(Owner.GetSelectedPrinter()))
                    BatchPrintForm.SelectComboItem(Owner.PaperSizeCombo, LazyStrings.LoadString483());
                // The filter is cached in Filter on first use. Every sheet of this drawing whose
                // resolved printer fails the same test is given the fallback printer before the
                // run starts.
                foreach (SheetEntry sheet in Owner.sheets.Where(Filter ?? (Filter = MatchesItem)))
                {
                    if (!BatchPrintForm.ContainsFilterText(Owner.ResolvePrinterName(sheet, null)))
                        sheet.taskSheet.Printer = LazyStrings.LoadString483();
                }
                // The dialog is closed before the run begins, and Item is passed as the sender so
                // the run can target this drawing.
                Dialog.Close();
                Owner.RunButtonClickAsync(Item, e);
            }

            internal bool MatchesItem(SheetEntry sheet)
            {
                return sheet.drawing == Item;
            }

            internal void OnSkipClick(object sender, EventArgs e)
            {
                // Skipping marks the drawing with a status from the string table, closes the
                // dialog, advances SelectedPresetIndex and clears CurrentLayout before
                // ProcessNextEntry moves on.
                Item.taskSource.Status = LazyStrings.LoadString440();
                Dialog.Close();
                Owner.SelectedPresetIndex++;
                Owner.CurrentLayout = null;
                Owner.ProcessNextEntry();
            }

            internal void OnCancelClick(object sender, EventArgs e)
            {
                Owner.IsPreviewVisible = false;
                Owner.CurrentLayout = null;
                Dialog.Close();
            }

            internal void OnDialogShown(object sender, EventArgs e)
            {
                // The frame redraw is queued so it runs after Shown finishes. The dialog is then
                // clamped to the screen's working area minus 16: on a 1366×728 area, a 1400×800
                // dialog becomes 1350×712. MinimumSize is clamped first because Size cannot go
                // below it.
                Dialog.BeginInvoke(Refresh ?? (Refresh = RefreshFrames));
                System.Drawing.Rectangle rectangle = Screen.FromControl(Dialog).WorkingArea;
                Dialog.MinimumSize = new System.Drawing.Size(Math.Min(Dialog.MinimumSize.Width, rectangle.Width - 16), Math.Min(Dialog.MinimumSize.Height, rectangle.Height - 16));
                Dialog.Size = new System.Drawing.Size(Math.Min(Dialog.Width, rectangle.Width - 16), Math.Min(Dialog.Height, rectangle.Height - 16));
            }

            internal void RefreshFrames()
            {
                // Redraws only while the dialog is alive, the owner is not busy and this dialog's
                // document is the active one.
                if (!Dialog.IsDisposed && !Owner.isBusy && Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument == Document)
                {
                    try
                    {
                        // Frames are drawn for the current layout of the document's database, and
                        // the screen is updated so they appear before the count is logged.
                        Owner.RedrawFrames(Document, BatchPrintForm.GetLayoutName(Document.Database));
                        Document.Editor.UpdateScreen();
                        Owner.LogMessage(LazyStrings.aaR() + Item.taskSource.DisplayName + LazyStrings.aar() + Owner.SelectedEntities.Count);
                    }
                    catch (Exception ex)
                    {
                        // A failed redraw is logged, and the form is marked dirty instead of the
                        // exception being thrown.
                        Owner.isDirty = true;
                        Owner.LogMessage(LazyStrings.aaS() + ex.Message);
                    }
                }
            }

            internal void OnDialogClosed(object sender, FormClosedEventArgs e)
            {
                // Clears the form's references to the closed dialog and its layout and document,
                // so later code does not use them.
                Owner.previewForm = null;
                Owner.SelectedLayout = null;
                Owner.activeDocument = null;
                Owner.isDirty = true;
                if (!Owner.IsDisposed && !Owner.Disposing)
                {
                    // Unless the form is being disposed, it returns to the first tab, is shown and
                    // activated, and its views are refreshed.
                    Owner.tabs.SelectedIndex = 0;
                    Owner.Show();
                    Owner.Activate();
                    Owner.RefreshViews();
                }
            }
        }

        private sealed class ItemPathMatcher
        {
            public string Path;

            internal bool Matches(DrawingEntry entry)
            {
                // Compares original paths ordinally, ignoring case.
                return string.Equals(entry.taskSource.OriginalPath, Path, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class PointNearMatcher
        {
            public Point3d Point;

            internal bool Matches(SheetEntry sheet)
            {
                // Containment is left entirely to BoundingBoxTools.IsPointInside with the sheet's
                // layout.
                return BoundingBoxTools.IsPointInside(sheet.layout, Point);
            }
        }

        private sealed class SelectedNameMatcher
        {
            public BatchPrintForm Owner;

            public string Name;

            internal bool Matches(SheetEntry sheet)
            {
                // A sheet's display name is its Subtitle, or its LayoutName when Subtitle is
                // blank. It matches only when it belongs to SelectedLayout, is selected and that
                // name equals Name ignoring case.
                return sheet.drawing == Owner.SelectedLayout && sheet.taskSheet.Selected && string.Equals(string.IsNullOrWhiteSpace(sheet.layout.Subtitle) ? sheet.layout.LayoutName : sheet.layout.Subtitle, Name, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class PointInterpolator
        {
            public Point3d Origin;

            internal Point3d Interpolate(Point3d point)
            {
                // Moves the point 42% of the way from Origin toward it: Origin (0,0,0) and point
                // (100,50,0) give (42,21,0).
                return Origin + (point - Origin) * 0.42;
            }
        }

        private sealed class ColorPickHandler
        {
            public Button Button;

            public BatchPrintForm Owner;

            internal void OnClick(object sender, EventArgs e)
            {
                using (ColorDialog colorDialog = new ColorDialog
                {
                    FullOpen = true,
                    Color = Button.BackColor
                })
                {
                    // A cancelled dialog leaves the color and settings unchanged; an accepted
                    // color is applied as an ARGB integer and saved at once.
                    if (colorDialog.ShowDialog(Owner) != DialogResult.OK)
                        return;
                    BatchPrintForm.ApplyColor(Button, colorDialog.Color.ToArgb());
                    Owner.isDirty = true;
                    Owner.SaveSettings();
                }
            }
        }

        private sealed class TabSelectHandler
        {
            public int Index;

            public BatchPrintForm Owner;

            internal void OnClick(object sender, EventArgs e)
            {
                Owner.tabs.SelectedIndex = Index;
            }
        }

        private sealed class ButtonStyler
        {
            public Button Button;

            public bool Highlighted;

            public Action Action;

            internal void ApplyStyle()
            {
                // A disabled button always gets the fixed light-gray background and muted text,
                // whatever Highlighted says. An enabled highlighted button gets the primary color
                // with white text.
                Button.BackColor = (Button.Enabled ? Highlighted ? ControlFactory.PrimaryColor : ControlFactory.CardBack : System.Drawing.Color.FromArgb(226, 232, 240));
                Button.ForeColor = (Button.Enabled ? Highlighted ? System.Drawing.Color.White : ControlFactory.TextDark : ControlFactory.MutedText);
                Button.FlatAppearance.BorderColor = (Button.Enabled ? Highlighted ? ControlFactory.PrimaryColor : ControlFactory.GridBorder : ControlFactory.GridBorder);
            }

            internal void OnClick(object sender, EventArgs e)
            {
                Action();
            }
        }

        private sealed class PanelEventHandlers
        {
            public BatchPrintForm Owner;

            public TableLayoutPanel Panel;

            internal void OnFieldChanged(object sender, EventArgs e)
            {
                Owner.ApplySheetFields();
            }

            internal void OnFieldChanged2(object sender, EventArgs e)
            {
                Owner.ApplySheetFields();
            }

            internal void OnFieldChanged3(object sender, EventArgs e)
            {
                Owner.ApplySheetFields();
            }

            internal void OnScaleChanged(object sender, EventArgs e)
            {
                // Ignored while isLoading or isBusy is set.
                if (!Owner.isLoading && !Owner.isBusy)
                {
                    // The scale selection is written into the Printer field of every selected
                    // sheet. Index 0 stands for the default string from the string table, and any
                    // other index stores the combo's text.
                    foreach (SheetEntry sheet in Owner.GetSelectedSheets())
                        sheet.taskSheet.Printer = ((Owner.ScaleSelect.SelectedIndex > 0) ? Owner.ScaleSelect.Text : LazyStrings.GetString42());
                    Owner.RefreshViews();
                    Owner.SaveQuietly();
                }
            }

            internal void OnSizingChanged(object sender, EventArgs e)
            {
                Owner.ApplySizingOverrides();
            }

            internal void OnSizingChanged2(object sender, EventArgs e)
            {
                Owner.ApplySizingOverrides();
            }

            internal void OnSizingChanged3(object sender, EventArgs e)
            {
                Owner.ApplySizingOverrides();
            }

            internal void OnSizingChanged4(object sender, EventArgs e)
            {
                Owner.ApplySizingOverrides();
            }

            internal void OnSizingChanged5(object sender, EventArgs e)
            {
                Owner.ApplySizingOverrides();
            }

            internal void OnPrinterChanged(object sender, EventArgs e)
            {
                Owner.ApplyPrinter();
            }

            internal void OnClearClick(object sender, EventArgs e)
            {
                Owner.ClearOverrides();
            }

            internal void OnToggleClick(object sender, EventArgs e)
            {
                // Shows or hides the panel on each click.
                Panel.Visible = !Panel.Visible;
            }

            internal void OnRefreshClick(object sender, EventArgs e)
            {
                Owner.RefreshViews();
            }

            internal void OnRefreshClick2(object sender, EventArgs e)
            {
                Owner.RefreshViews();
            }
        }

        private sealed partial class FlowRowBuilder
        {
            public FlowLayoutPanel Panel;

            public BatchPrintForm Owner;

            internal void AddField(string caption, Control control)
            {
                // Label and control sit in their own non-wrapping flow panel, so they stay on one
                // line even when the outer panel wraps its fields.
                FlowLayoutPanel flowLayoutPanel = new FlowLayoutPanel
                {
                    AutoSize = true,
                    WrapContents = false,
                    Margin = new Padding(0, 0, 12, 0)
                };
                Label value = ControlFactory.CreateLabel(caption, 9f, true, null);
                value.Margin = new Padding(0, 6, 7, 0);
                flowLayoutPanel.Controls.Add(value);
                // The control is undocked and fixed at 180 wide so that every field in the row has
                // the same width.
                control.Dock = DockStyle.None;
                control.Width = 180;
                control.Margin = Padding.Empty;
                flowLayoutPanel.Controls.Add(control);
                Panel.Controls.Add(flowLayoutPanel);
            }

            internal void OnValueChanged(object sender, EventArgs e)
            {
                // Settings are saved on every value change rather than when the form closes.
                Owner.SaveSettings();
            }

            internal void OnTextChanged(object sender, EventArgs e)
            {
                Owner.SaveSettings();
            }
        }
    }
}
