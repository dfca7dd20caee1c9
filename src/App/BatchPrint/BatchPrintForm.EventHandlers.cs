/*
 * Forwards the batch print form's WinForms events to form methods, mostly as one-line delegations,
 * and builds its tab and grid context menus. Several handlers wrap the sender and event args in a
 * small invoker object and pass its Run or Dispatch method to RunPreservingSelection. Edit
 * handlers set isDirty and save settings, while grid handlers commit cell edits at once and move
 * the selection on right-click. The nested classes hold export bookkeeping, cache keys, a run-once
 * dispose action and a document lock paired with a transaction that is always aborted. OnFormShown
 * flushes deferred log lines, then loads the license asynchronously.
 */
using AcadPlotTools;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;
using CadBatchPrint.Core;
using Newtonsoft.Json;
using Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using LicenseService = AcadPlotTools.LicenseService;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Groups a primary and a secondary control with an isLinked flag, as plain public fields
        /// with no behavior.
        /// </summary>
        private sealed class ControlPair
        {
            public Control Primary, Secondary;  public bool isLinked;
        }
        /// <summary>
        /// Per-sheet record of export data; Status starts with the value of LazyStrings.aaf(), and
        /// the other fields stay null or zero until assigned.
        /// </summary>
        private sealed class WorkbenchDwgExportItem
        {
            public string SheetId;
            public string Status = LazyStrings.aaf();
            public int Order;
            public string OriginalName;
            public string TargetPath;
            public string StagedPath;
            public string Error;
        }

        /// <summary>
        /// Binds a matcher to the entry and returns true as soon as any sheet in sheets matches it;
        /// an empty sheets list gives false.
        /// </summary>
        private bool ContainsPage(DrawingEntry entry)
        {
            SheetSourceMatcher matcher = new SheetSourceMatcher();
            matcher.Source = entry;
            return sheets.Any(matcher.MatchesSource);
        }
        /// <summary>
        /// A sheet passes when its resolved printer name, looked up with a null second argument,
        /// contains the current filter text.
        /// </summary>
        private bool IsPageValid(SheetEntry sheet)
        {
            return ContainsFilterText(ResolvePrinterName(sheet, null));
        }
        /// <summary>
        /// Skips the refresh once the form is disposed, because its controls can no longer be used.
        /// </summary>
        private void RefreshIfAlive() { if (!IsDisposed) RefreshViews(); }
        /// <summary>
        /// PaperKindCombo index 1 scales by WidthUpDown, for example a value of 2.5 gives
        /// ForScale(2.5). Index 2 resolves a paper size from the units text, the layout's width and
        /// height, HeightUpDown and ScaleUpDown. Any other index, including -1 for no selection,
        /// returns null, so no override is applied.
        /// </summary>
        private CadBatchPrint.Core.SheetSizingOverride CreateSizingOverride(SheetEntry sheet)
        {
            return PaperKindCombo.SelectedIndex == 1
                ? CadBatchPrint.Core.SheetSizingOverride.ForScale((double)WidthUpDown.Value)
                : PaperKindCombo.SelectedIndex == 2
                    ? global::AcadPlotTools.PaperSizeHelper.ResolvePaper(UnitsCombo.Text, sheet.layout.Width, sheet.layout.Height, (double)HeightUpDown.Value, (double)ScaleUpDown.Value)
                    : null;
        }

        private void OnToolbarRefresh(object sender, EventArgs e) => UpdatePrecisionControls();
        private void OnReloadRequested(object sender, EventArgs e) => UpdateFilterControls();
        private void OnTabSelectionChanged(object sender, EventArgs e) => BuildTab(tabs.SelectedIndex);
        /// <summary>
        /// Each of these five buttons passes two resource strings and a different LayerCleaner
        /// method to RunDatabaseOperation; the method group passed, not the button's name, decides
        /// what is done to the drawing.
        /// </summary>
        private void OnPrintAllClick(object sender, EventArgs e) => RunDatabaseOperation(LazyStrings.GetString232(), LazyStrings.LookupString1211(), LayerCleaner.ShowLayers);
        private void OnPrintSelectedClick(object sender, EventArgs e) => RunDatabaseOperation(LazyStrings.GetString231(), LazyStrings.LookupString1210(), LayerCleaner.ShowLayersForPlotting);
        private void OnPublishAllClick(object sender, EventArgs e) => RunDatabaseOperation(LazyStrings.GetString233(), LazyStrings.LookupString1212(), LayerCleaner.ResetLayerColors);
        private void OnPublishSelectedClick(object sender, EventArgs e) => RunDatabaseOperation(LazyStrings.GetString234(), LazyStrings.LookupString1213(), LayerCleaner.SetLayerColorsWhite);
        private void OnViewAllClick(object sender, EventArgs e) => RunDatabaseOperation(LazyStrings.GetString235(), LazyStrings.LookupString1214(), LayerCleaner.AssignDefaultPlotStyles);

        /// <summary>
        /// Captures this form, the sender and the args in an invoker, then hands the invoker's Run
        /// method to RunPreservingSelection as the work to run.
        /// </summary>
        private void OnRunInBackground(object sender, EventArgs e)
        {
            DeferredSenderInvoker invoker = new DeferredSenderInvoker();
            invoker.Owner = this;
            invoker.Sender = sender;
            invoker.Args = e;
            RunPreservingSelection(invoker.Run);
        }

        /// <summary>
        /// Same pattern as OnRunInBackground, using a DeferredLayoutInvoker.
        /// </summary>
        private void OnRefreshInBackground(object sender, EventArgs e)
        {
            DeferredLayoutInvoker invoker = new DeferredLayoutInvoker();
            invoker.Owner = this;
            invoker.Sender = sender;
            invoker.Args = e;
            RunPreservingSelection(invoker.Run);
        }

        /// <summary>
        /// Keeps the tab in step with the combo; an index of -1 (nothing selected) leaves the
        /// current tab alone.
        /// </summary>
        private void OnSourceComboChanged(object sender, EventArgs e)
        {
            if (ViewportSelectCombo.SelectedIndex >= 0) tabs.SelectedIndex = ViewportSelectCombo.SelectedIndex;
        }

        /// <summary>
        /// The items appear in the menu in the order they are added here; their labels come from
        /// resource lookups.
        /// </summary>
        private void BuildTabMenu(ContextMenuStrip menu)
        {
            menu.Items.Add(LazyStrings.LookupString1215(), null, OnBrowseFilesClick);
            menu.Items.Add(LazyStrings.GetString177(), null, OnBrowseFolderClick);
            menu.Items.Add(LazyStrings.LookupString1216(), null, OnTabRefresh);
            menu.Items.Add(LazyStrings.LoadString768(), null, OnLoadClicked);
            menu.Items.Add(LazyStrings.LoadString767(), null, OnExportClicked);
            menu.Items.Add(LazyStrings.LookupString1217(), null, OnNewTask);
        }

        private void OnTabRefresh(object sender, EventArgs e) => StartBackgroundWork();
        /// <summary>
        /// Index 2 is the third tab page.
        /// </summary>
        private void OnShowSummaryTab(object sender, EventArgs e) => tabs.SelectedIndex = 2;

        private void OnToggleDetails(object sender, EventArgs e)
        {
            // The flag is flipped before ApplyLayout so the layout reads the new value.
            IsDirty = !IsDirty;
            ApplyLayout();
        }

        private void OnClearSelection(object sender, EventArgs e) => SetSelectAll(false);
        private void OnRefreshGrid(object sender, EventArgs e) => ZoomToSheet();

        /// <summary>
        /// Adds eight items in this order, each wired to a handler of this form.
        /// </summary>
        private void BuildGridMenu(ContextMenuStrip menu)
        {
            menu.Items.Add(LazyStrings.LookupString1218(), null, OnSelectAll);
            menu.Items.Add(LazyStrings.LookupString1219(), null, OnManualRefresh);
            menu.Items.Add(LazyStrings.LookupString1220(), null, OnApplySource);
            menu.Items.Add(LazyStrings.LookupString1122(), null, OnDrawWindowClick);
            menu.Items.Add(LazyStrings.LookupString1221(), null, OnProcessClick);
            menu.Items.Add(LazyStrings.LookupString1222(), null, ShowFilterDialog);
            menu.Items.Add(LazyStrings.LoadString716(), null, OnReviewClick);
            menu.Items.Add(LazyStrings.LoadString717(), null, OnExportDwgClick);
        }

        private void OnSelectAll(object sender, EventArgs e) => SetSelectAll(true);

        /// <summary>
        /// Differs from OnForcedReload only in setting IsRunning to false rather than true before
        /// RefreshSheetGrid.
        /// </summary>
        private void OnManualRefresh(object sender, EventArgs e)
        {
            IsRunning = false;
            RefreshSheetGrid();
        }

        private void OnApplySource(object sender, EventArgs e) => SortSheetsByFilter();
        /// <summary>
        /// True for every control except statusLabel.
        /// </summary>
        private bool IsNotEmptyLabel(Control control) => control != statusLabel;
        /// <summary>
        /// Compares case-insensitively against ExcludedLayouts at SelectedPresetIndex; an index
        /// outside the list throws.
        /// </summary>
        private bool MatchesCurrentPath(DrawingEntry entry) => string.Equals(entry.taskSource.OriginalPath, ExcludedLayouts[SelectedPresetIndex], StringComparison.OrdinalIgnoreCase);
        private bool IsActiveDocument(Document document) => document == TargetDocument;
        private void OnSaveSettings(object sender, EventArgs e) => SyncTabHighlight();
        private void ShowFirstTab() => BuildGridTab(tabs.TabPages[0]);
        private void ShowSecondTab() => BuildRecordsTab(tabs.TabPages[1]);
        private void ShowThirdTab() => BuildPageTab(tabs.TabPages[2]);
        private void ReloadAll() => HookTabChanged();
        private void RefreshCurrent() => BuildTabs();

        private void OnFormClosing2(object sender, FormClosingEventArgs e)
        {
            // While not busy, closing proceeds only if TrySave(true) returns true, and a false
            // result cancels it. While busy, the form closes without saving.
            if (!isBusy && !TrySave(true)) e.Cancel = true;
        }

        private void OnDetailsChanged(object sender, EventArgs e) => ApplyLayout();
        private void OnViewChanged(object sender, EventArgs e) => ApplyLayout();

        private void OnForcedReload(object sender, EventArgs e)
        {
            IsRunning = true;
            RefreshSheetGrid();
        }

        private void OnGridCellDirtyChanged(object sender, EventArgs e)
        {
            // A checkbox cell stays dirty until the cell loses focus, so committing here lets
            // value-change handling run on the click itself.
            if (sheetGrid.IsCurrentCellDirty) sheetGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        private void OnGridRefresh(object sender, EventArgs e)
        {
            RefreshSelectionDetails();
            // Changes made while isLoading is set come from populating the grid, so they do not
            // mark the form dirty.
            if (!isLoading) isDirty = true;
        }

        private void OnGridCellClicked(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks carry RowIndex -1 and are ignored; only clicks in the two named
            // columns call ZoomToSheet.
            if (e.RowIndex >= 0 && (sheetGrid.Columns[e.ColumnIndex].Name == LazyStrings.LoadString701() || sheetGrid.Columns[e.ColumnIndex].Name == LazyStrings.LoadString699())) ZoomToSheet();
        }

        private void OnCheckAllRows(object sender, EventArgs e) => SetSelectAll(true);
        private void OnUncheckAllRows(object sender, EventArgs e) => SetSelectAll(false);
        /// <summary>
        /// -1 moves the selected sheets one place up and 1 moves them one place down.
        /// </summary>
        private void OnMoveUp(object sender, EventArgs e) => MoveSheets(-1);
        private void OnMoveDown(object sender, EventArgs e) => MoveSheets(1);
        private void OnIncludeSheet(object sender, EventArgs e) => PlotInOrder(true);
        private void OnExcludeSheet(object sender, EventArgs e) => PlotInOrder(false);
        private void OnResetSelection(object sender, EventArgs e) => ClearOverrides();
        private void OnSelectSheets(object sender, EventArgs e) => SetItemsStatus(true);
        private void OnDeselectSheets(object sender, EventArgs e) => SetItemsStatus(false);
        private void OnToggleAll(object sender, EventArgs e) => ResetSelectedItems();
        private void OnOpenFolder(object sender, EventArgs e) => RemoveSelectedEntries();

        private void OnGridMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            // A right-click on a row that is already selected keeps the current multi-row
            // selection, so a context menu then acts on all of those rows.
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || sheetGrid.Rows[e.RowIndex].Selected) return;
            sheetGrid.ClearSelection();
            // Otherwise the selection is replaced by the clicked row and the current cell moves to
            // it, so the menu acts on that row alone.
            sheetGrid.Rows[e.RowIndex].Selected = true;
            sheetGrid.CurrentCell = sheetGrid.Rows[e.RowIndex].Cells[LazyStrings.LoadString699()];
        }

        private void OnMarkChanged(object sender, EventArgs e) => IsLocked = true;

        private void OnShowAllCheckChanged(object sender, EventArgs e)
        {
            // Mirrors OverwriteCheck into OutputFolderCheck before the summary is rebuilt and
            // settings are saved.
            if (OutputFolderCheck.Checked != OverwriteCheck.Checked) OutputFolderCheck.Checked = OverwriteCheck.Checked;
            RefreshSummary();
            SaveQuietly();
        }

        private void OnPageFilterChanged(object sender, EventArgs e)
        {
            // A null SelectedItem, meaning typed text or no choice, shows no page.
            if (PresetCombo.SelectedItem != null) ShowPage(PresetCombo.Text);
        }

        /// <summary>
        /// Same deferred pattern as OnRunInBackground; DeferredLHandler runs through its Dispatch
        /// method.
        /// </summary>
        private void OnRebuildInBackground(object sender, EventArgs e)
        {
            DeferredLHandler handler = new DeferredLHandler();
            handler.Owner = this;
            handler.Sender = sender;
            handler.EventArguments = e;
            RunPreservingSelection(handler.Dispatch);
        }

        private void OnDirtyChanged(object sender, EventArgs e)
        {
            // Both edit handlers mark the form dirty before saving, so SaveSettings sees the
            // change.
            isDirty = true;
            SaveSettings();
        }

        private void OnDirtyEdited(object sender, EventArgs e)
        {
            isDirty = true;
            SaveSettings();
        }

        /// <summary>
        /// Same deferred pattern as OnRebuildInBackground, using DeferredKHandler.
        /// </summary>
        private void OnRefreshAsync(object sender, EventArgs e)
        {
            DeferredKHandler handler = new DeferredKHandler();
            handler.Owner = this;
            handler.Sender = sender;
            handler.EventArguments = e;
            RunPreservingSelection(handler.Dispatch);
        }

        private void OnMarkDirty(object sender, EventArgs e) => SaveSettings();
        private void OnUpdateStatus(object sender, EventArgs e) => SaveSettings();

        private void OnPendingRefresh(object sender, EventArgs e)
        {
            // Refreshes and saves only in single-tab mode and never while isLoading is set.
            if (IsSingleTabMode && !isLoading)
            {
                RefreshViews();
                SaveQuietly();
            }
        }

        /// <summary>
        /// Runs as async void on the UI thread, and the steps before the await finish before the
        /// license is requested.
        /// </summary>
        private async void OnFormShown(object sender, EventArgs e)
        {
            LoadIcon();
            ClampToScreen();
            // Writes the lines gathered before the form was shown into the form's log.
            foreach (string line in DeferredLog)
                LogMessage(line);
            try
            {
                // Appends one line to a file under local application data, holding a timestamp and
                // all deferred lines joined by a separator.
                string logPath = Path.Combine(EnvironmentPaths.GetSpecialFolderPath(Environment.SpecialFolder.LocalApplicationData), LazyStrings.GetString79(), LazyStrings.aaG());
                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                File.AppendAllText(logPath, DateTime.Now.ToString(LazyStrings.LookupString1097()) + LazyStrings.GetString78() + string.Join(LazyStrings.aag(), DeferredLog) + Environment.NewLine);
            }
            catch
            {
            }
            // Cleared only after both the log view and the file have used the lines.
            DeferredLog.Clear();
            // A null status is shown while the license loads, then the loaded result replaces it.
            RefreshStatus(null);
            LicenseStatus license = await LicenseService.LoadLicenseAsync();
            RefreshStatus(license);
            // An invalid license switches to tab index 4 unless a tab at index 4 or above is
            // already selected.
            if (!license.IsValid && tabs.SelectedIndex < 4) tabs.SelectedIndex = 4;
        }

        /// <summary>
        /// Runs disposeAction at most once; the database and createScope fields play no part in
        /// Dispose.
        /// </summary>
        private sealed class DisposableAction : IDisposable
        {
            internal Database database;
            internal Func<IDisposable> createScope;
            internal Action disposeAction;

            public void Dispose()
            {
                Action action = disposeAction;
                // The field is cleared before the call, so a second Dispose, even from inside the
                // action, finds null and does nothing.
                disposeAction = null;
                action?.Invoke();
            }
        }

        /// <summary>
        /// Locks the document and opens a transaction on its database, and both are held until
        /// Dispose.
        /// </summary>
        private sealed class DocumentTransactionScope : IDisposable
        {
            private readonly IDisposable documentLock;
            private readonly Transaction transaction;

            internal DocumentTransactionScope(Document document)
            {
                documentLock = document.LockDocument();
                try
                {
                    transaction = document.Database.TransactionManager.StartTransaction();
                }
                catch
                {
                    documentLock.Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                try
                {
                    // Abort discards every change made in the transaction, so work inside this
                    // scope is never committed.
                    transaction.Abort();
                    transaction.Dispose();
                }
                finally
                {
                    // The lock is released even when Abort or Dispose on the transaction throws.
                    documentLock.Dispose();
                }
            }
        }

        /// <summary>
        /// Holds three path strings and has no behavior.
        /// </summary>
        private sealed class FontFileEntry
        {
            internal string SourcePath;
            internal string TargetPath2;
            internal string StagedPath2;
        }

        private sealed class CacheKeyParts
        {
            internal string SheetId2;
            internal string SourceGuid;
            internal bool ReadCurrent;
            internal bool IncludeWarnings;

            /// <summary>
            /// SheetId2 takes no part in the key. Booleans print as True or False, so SourceGuid
            /// "g" with ReadCurrent true and IncludeWarnings false gives "g", the separator,
            /// "True", the separator and "False".
            /// </summary>
            internal string ToKey()
            {
                return SourceGuid + LazyStrings.LookupString959() + ReadCurrent.ToString() + LazyStrings.LookupString959() + IncludeWarnings.ToString();
            }
        }

        /// <summary>
        /// All three sets ignore case, so "A.dwg" and "a.dwg" count as the same entry.
        /// </summary>
        private sealed class ExportIndex
        {
            internal string GroupKey;
            internal readonly HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly List<CacheKeyParts> SheetEntries = new List<CacheKeyParts>();
            internal readonly List<FontFileEntry> SourceEntries = new List<FontFileEntry>();
            internal readonly List<CacheKeyParts> PendingEntries = new List<CacheKeyParts>();
        }

        /// <summary>
        /// Both dictionaries enumerate in case-insensitive key order, and keys that differ only in
        /// case share a single entry.
        /// </summary>
        private sealed class SnapshotResult
        {
            internal string Label;
            internal readonly SortedDictionary<string, string> SortedNames = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            internal readonly SortedDictionary<string, string> SortedValues = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
