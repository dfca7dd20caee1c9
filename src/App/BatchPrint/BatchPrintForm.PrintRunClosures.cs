/*
 * Small closure classes for the batch print form. Each holds the values that a lambda or event
 * handler needs, such as the owning form, an output folder, a guid set or the run's sheet list,
 * and exposes the predicate, selector or handler that LINQ queries and controls call.
 * CachedDelegates adds one shared instance and static slots for reusable delegates. Several
 * classes chain through a Context field (SheetTaskMatcher to PrintedFileCollector to
 * SelectedTaskFilter), so an inner closure reads the outer run's sheets, options and output list
 * without holding its own copy. The public fields must be filled before a delegate is used,
 * because the methods read them directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using AcadPlotTools;
using Analysis;
using Autodesk.AutoCAD.DatabaseServices;
using CadBatchPrint.Core;
using Newtonsoft.Json;
using Resources;
using LicenseService = AcadPlotTools.LicenseService;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        private sealed partial class CachedDelegates
        {
            /// <summary>
            /// Shared instance that method-group delegates such as the row, path and status
            /// selectors below can be bound to, so no new closure object is made per query.
            /// </summary>
            internal static readonly CachedDelegates Instance = new CachedDelegates();

            /// <summary>
            /// Static and null until assigned. A MatchEvaluator returns the replacement text for
            /// each regex match it is given.
            /// </summary>
            internal static MatchEvaluator CellReplacer;

            internal static Func<DrawingEntry, bool> EntryIsVisible;

            internal static Func<SheetEntry, string> PageSheetId;

            internal static Func<SheetEntry, string> PageSourceName;

            /// <summary>
            /// Reads the path cell by column name. A null cell value gives null, and a column name
            /// missing from the grid makes the cell lookup throw.
            /// </summary>
            internal string RowPathText(DataGridViewRow row)
            {
                return row.Cells[LazyStrings.GetString181()].Value?.ToString();
            }

            /// <summary>
            /// Path.GetDirectoryName returns null for a root such as C:\ and for null input, so
            /// callers get null for those cases instead of a folder.
            /// </summary>
            internal string GetFolder(string path)
            {
                return Path.GetDirectoryName(path);
            }

            /// <summary>
            /// Snapshots one grid row as a PlotRecord. Text cells fall back to the GetString42
            /// value when their value is null, the copies and both dimensions come through
            /// GetRowInt, and size and time come from the file named in the path cell.
            /// </summary>
            internal PlotRecord BuildResult(DataGridViewRow row)
            {
                // The path uses the same fallback as the other text cells. A row with no path
                // therefore yields a record whose Drawing is that fallback and, unless a file of
                // that name exists, zero size and DateTime.MinValue.
                string sourcePath = row.Cells[LazyStrings.GetString181()].Value?.ToString() ?? LazyStrings.GetString42();
                // A path that no longer exists on disk records zero size and the minimum time.
                FileInfo info = File.Exists(sourcePath) ? new FileInfo(sourcePath) : null;
                return new PlotRecord
                {
                    Drawing = sourcePath,
                    Layout = row.Cells[LazyStrings.GetString185()].Value?.ToString() ?? LazyStrings.GetString42(),
                    Printer = row.Cells[LazyStrings.GetString187()].Value?.ToString() ?? LazyStrings.GetString42(),
                    PaperSize = row.Cells[LazyStrings.GetString183()].Value?.ToString() ?? LazyStrings.GetString42(),
                    Copies = GetRowInt(row, LazyStrings.GetString189()),
                    Width = GetRowInt(row, LazyStrings.GetString191()),
                    Height = GetRowInt(row, LazyStrings.GetString193()),
                    FileSize = info?.Length ?? 0,
                    PlotTime = info?.LastWriteTimeUtc ?? DateTime.MinValue
                };
            }

            /// <summary>
            /// Clipboard.SetText throws on a null or empty string and needs an STA thread, so this
            /// must run on the UI thread and the identity must not be empty.
            /// </summary>
            internal void OnCopyDiagnostics(object sender, EventArgs e)
            {
                Clipboard.SetText(LicenseService.GetMachineIdentity());
            }

            internal void OnOpenHelp(object sender, EventArgs e)
            {
                OpenUrl(LazyStrings.GetString31());
            }

            internal void OnOpenLog(object sender, EventArgs e)
            {
                OpenUrl(LazyStrings.GetString31());
            }

            internal void OnOpenDocs(object sender, EventArgs e)
            {
                OpenUrl(LazyStrings.GetString31());
            }

            /// <summary>
            /// The licence service's log path goes through the same OpenUrl opener that the string
            /// targets of the handlers above use.
            /// </summary>
            internal void OnOpenExportLog(object sender, EventArgs e)
            {
                OpenUrl(LicenseService.GetLogPath());
            }

            internal void OnCopyVersion(object sender, EventArgs e)
            {
                Clipboard.SetText(LazyStrings.GetString298());
            }

            internal void OnCopyAll(object sender, EventArgs e)
            {
                Clipboard.SetText(LazyStrings.GetString298());
            }

            internal bool EntryIsReadCurrent(DrawingEntry entry)
            {
                return entry.taskSource.ReadCurrentDocument;
            }

            internal string PageSourceGuid(SheetEntry sheet)
            {
                return sheet.taskSheet.SourceGuid;
            }

            /// <summary>
            /// Converts a sheet into a PrintItem. SheetName takes the source guid. PaperName takes
            /// the subtitle when it has non-whitespace text and otherwise the layout name: a
            /// subtitle of a single space and a layout name L1 give L1. Description joins display
            /// name, status, status text, tag, subtitle and paper size with the GetString78
            /// separator.
            /// </summary>
            internal PrintItem BuildPageInfo(SheetEntry sheet)
            {
                // Sheets without a layout name are grouped by their space name, so frames of one
                // model space share a group for the area comparison.
                return new PrintItem
                {
                    SheetName = sheet.taskSheet.SourceGuid,
                    PaperName = string.IsNullOrWhiteSpace(sheet.layout.Subtitle) ? sheet.layout.LayoutName : sheet.layout.Subtitle,
                    Description = string.Join(LazyStrings.GetString78(), sheet.drawing.taskSource.DisplayName, sheet.layout.Status, sheet.layout.StatusText, sheet.layout.Tag, sheet.layout.Subtitle, sheet.layout.PaperSize),
                    WidthMm = sheet.layout.Width,
                    HeightMm = sheet.layout.Height,
                    IsPreferred = sheet.layout.IsChecked
                };
            }

            internal string DocumentName(OutputFile file)
            {
                return file.FilePath;
            }

            internal bool DocumentIsActive(OutputFile file)
            {
                return file.isTemporary;
            }

            /// <summary>
            /// Does nothing: awaiting it on the thread pool hands control back to the message loop.
            /// </summary>
            internal void ResetState()
            {
            }

            /// <summary>
            /// These three status checks use string ==, which is ordinal and case-sensitive. A
            /// status that differs from the resource string in case or spacing matches none of
            /// them.
            /// </summary>
            internal bool IsExportPending(WorkbenchDwgExportItem item)
            {
                return item.Status == LazyStrings.LoadString439();
            }

            internal bool IsExportDone(WorkbenchDwgExportItem item)
            {
                return item.Status == LazyStrings.LookupString1144();
            }

            internal bool IsExportSkipped(WorkbenchDwgExportItem item)
            {
                return item.Status == LazyStrings.aaf();
            }
        }

        private sealed partial class DatabaseSource
        {
            /// <summary>
            /// Pairs an opened database with the queued drawing it came from.
            /// </summary>
            public Database Database;

            public DrawingEntry Source;
        }

        private sealed class PathMatcher2
        {
            public string OriginalPath;

            /// <summary>
            /// The comparison ignores case: C:\A.dwg and c:\a.dwg match. Paths are not normalised,
            /// so a relative form and an absolute form of one file do not match.
            /// </summary>
            internal bool MatchesPath(DrawingEntry entry)
            {
                return string.Equals(entry.taskSource.OriginalPath, OriginalPath, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class SourceMatchFilter
        {
            public string Path;

            public DrawingEntry Source;

            internal bool MatchesSourcePath(DrawingEntry entry)
            {
                return string.Equals(entry.taskSource.OriginalPath, Path, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Reference comparison: only sheets whose drawing is this exact DrawingEntry object
            /// match, not a different entry that has the same path.
            /// </summary>
            internal bool IsSourceTask(SheetEntry sheet)
            {
                return sheet.drawing == Source;
            }
        }

        private sealed class DeferredKHandler
        {
            public BatchPrintForm Owner;

            public object Sender;

            public EventArgs EventArguments;

            /// <summary>
            /// Calls the owner's rescan handler with the sender and arguments captured earlier, so
            /// the call can be passed around as a parameterless Action.
            /// </summary>
            internal void Dispatch()
            {
                Owner.OnRescanPrintersClick(Sender, EventArguments);
            }
        }

        private sealed class DeferredLHandler
        {
            public BatchPrintForm Owner;

            public object Sender;

            public EventArgs EventArguments;

            /// <summary>
            /// The same pattern as the rescan handler, aimed at the owner's style refresh handler.
            /// </summary>
            internal void Dispatch()
            {
                Owner.OnRefreshStylesClick(Sender, EventArguments);
            }
        }

        private sealed class OpenFileHandler
        {
            public BatchPrintForm Owner;

            public string FileName;

            /// <summary>
            /// The event's own sender and arguments are ignored. The captured file name decides
            /// which page the owner shows.
            /// </summary>
            internal void OpenPath(object sender, EventArgs e)
            {
                Owner.ShowPage(FileName);
            }
        }

        private sealed class OutputOptionsFactory
        {
            public BatchOutputOptions OutputOptions;

            public BatchPrintForm Owner;

            /// <summary>
            /// The plot style is read from the form each time a sheet is resolved, not when the
            /// factory is built. The third argument is passed as true for every sheet.
            /// </summary>
            internal SheetLayout ResolveOptions(SheetEntry sheet)
            {
                return OutputOptions.ResolveFor(sheet.layout, Owner.GetSelectedPlotStyle(), true);
            }

            /// <summary>
            /// Maps a batch request to one output file: the title becomes the path, Files and Names
            /// become the source and output lists, and isCombined follows the CreatePdfBookmarks
            /// option.
            /// </summary>
            internal OutputFile CreateTaskOptions(BatchRequest request)
            {
                return new OutputFile
                {
                    FilePath = request.Title,
                    sourceFiles = request.Files,
                    outputFiles = request.Names,
                    isCombined = OutputOptions.CreatePdfBookmarks
                };
            }
        }

        private sealed class OutputExistenceFilter
        {
            public BatchPrintForm Owner;

            public string OutputFolder;

            public IList<OutputFile> Tasks;

            /// <summary>
            /// True for a sheet whose effective device is not a PDF device, so it goes to a
            /// printer instead of into one of the listed files.
            /// </summary>
            internal bool OutputNotExists(SheetEntry sheet)
            {
                return !ContainsFilterText(Owner.ResolvePrinterName(sheet, OutputFolder));
            }
        }

        private sealed class FolderPickerDialogContext
        {
            /// <summary>
            /// Links the dialog, which is used as the folder picker's parent window, to the filter
            /// that carries the form and the planned output files.
            /// </summary>
            public OutputExistenceFilter Context;

            public Form Dialog;
        }

        private sealed class BrowseFolderHandler
        {
            public FolderPickerDialogContext Context;

            public DataGridView Grid;

            /// <summary>
            /// Moves every planned output file into the chosen folder and keeps each file name:
            /// D:\out\A.pdf with folder E:\pdf becomes E:\pdf\A.pdf. Tasks beyond the grid's row
            /// count change only in memory.
            /// </summary>
            internal void OnBrowseFolderClick(object sender, EventArgs e)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    // Cancel leaves the paths, the grid and the settings untouched.
                    if (dialog.ShowDialog(Context.Dialog) != DialogResult.OK) return;
                    string folder = dialog.SelectedPath;
                    // File rows come first and in task order, so row i belongs to Tasks[i].
                    for (int i = 0; i < Context.Context.Tasks.Count; i++)
                    {
                        Context.Context.Tasks[i].FilePath = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(Context.Context.Tasks[i].FilePath));
                        if (i < Grid.Rows.Count) Grid.Rows[i].Cells[LazyStrings.LoadString844()].Value = folder;
                    }
                    BatchPrintForm owner = Context.Context.Owner;
                    // Choosing a folder turns off the same-folder option, so the choice is kept.
                    if (owner.OutputFolderCheck != null) owner.OutputFolderCheck.Checked = false;
                    if (owner.OutputDirectoryBox != null) owner.OutputDirectoryBox.Text = folder;
                    // Runs after both form controls are updated, so the saved values match what
                    // the form shows.
                    owner.SaveQuietly();
                }
            }
        }

        private sealed class OutputPathLookup
        {
            public Dictionary<string, SheetEntry> OutputPathsBySource;

            /// <summary>
            /// The dictionary indexer throws KeyNotFoundException for an unknown id, so every id
            /// passed in must already have been added.
            /// </summary>
            internal string GetOutputPath(string sheetId)
            {
                return OutputPathsBySource[sheetId].taskSheet.OutputPath;
            }
        }

        private sealed class SheetMatchFilter
        {
            public BatchPrintForm Owner;

            public List<string> SheetIds;

            internal bool HasMatchingSheet(DrawingEntry entry)
            {
                // Reads the owner's sheet list at call time. List.Contains is a linear search, so
                // each call costs roughly sheets times ids.
                return Owner.sheets.Any(sheet => sheet.drawing == entry && SheetIds.Contains(sheet.taskSheet.SheetId));
            }
        }

        private sealed class ExcludedTaskFilter
        {
            public HashSet<SheetEntry> ExcludedTasks;

            internal bool IsNotExcluded(SheetEntry sheet)
            {
                return !ExcludedTasks.Contains(sheet);
            }
        }

        private sealed class SourceGuidFilter
        {
            public HashSet<string> SourceGuids;

            /// <summary>
            /// The three overloads share one guid set, so sources, sheets and areas are filtered by
            /// the same selection. The set's own comparer decides whether case matters.
            /// </summary>
            internal bool IsSourceIncluded(PrintTaskSource source)
            {
                return SourceGuids.Contains(source.SourceGuid);
            }

            internal bool IsSourceIncluded(PrintTaskSheet sheet)
            {
                return SourceGuids.Contains(sheet.SourceGuid);
            }

            internal bool IsSourceIncluded(PrintTaskArea area)
            {
                return SourceGuids.Contains(area.SourceGuid);
            }
        }

        private sealed class TaskIndexLookup
        {
            /// <summary>
            /// Tasks and Sheets are parallel lists: Sheets[i] describes Tasks[i]. RefreshTaskGrid
            /// relies on this when it maps matched indices back to tasks.
            /// </summary>
            public List<SheetEntry> Tasks;

            public List<PrintItem> Sheets;
        }

        private sealed class TaskPickerDialogContext
        {
            public TaskIndexLookup Context;

            public Form Dialog;
        }

        private sealed class TaskSelectionPanel
        {
            public TaskPickerDialogContext Context;

            public TextBox LabelTextBox;

            public CheckBox EnableDelayCheck;

            public NumericUpDown DelayInput;

            public CheckBox OptionOneCheck;

            public CheckBox OptionTwoCheck;

            public DataGridView TaskGrid;

            public Label CountLabel;

            public Button AddButton;

            public Button RemoveButton;

            public Button ApplyButton;

            public List<SheetEntry> MatchedTasks;

            public Action RefreshAction;

            /// <summary>
            /// 0 closes without action, 1 leaves the matches out, 2 puts them back in and 3 only
            /// selects them.
            /// </summary>
            public int Result;

            /// <summary>
            /// Builds selection options from the current control values, asks
            /// PaperSizeHelper.SelectIndices for matching positions in Sheets and maps them back to
            /// Tasks by position. The difference limit is passed only while its check box is
            /// ticked; otherwise null is passed.
            /// </summary>
            internal void RefreshTaskGrid()
            {
                SelectionOptions options = new SelectionOptions
                {
                    NameFilter = LabelTextBox.Text,
                    MaxDifferencePercent = EnableDelayCheck.Checked ? (double?)DelayInput.Value : null,
                    MatchAspectRatio = OptionOneCheck.Checked,
                    IncludeFlagged = OptionTwoCheck.Checked
                };
                // Held in a hash set, so each task's index is checked in constant time inside the
                // Where below.
                HashSet<int> matched = new HashSet<int>(PaperSizeHelper.SelectIndices(Context.Context.Sheets, options));
                // The matches are rebuilt on every change, so the buttons act on the list shown.
                MatchedTasks = Context.Context.Tasks.Where((sheet, index) => matched.Contains(index)).ToList();
                TaskGrid.Rows.Clear();
                foreach (SheetEntry sheet in MatchedTasks)
                {
                    // Columns: display name joined to paper size, status, status text and the
                    // task's Selected flag.
                    int row = TaskGrid.Rows.Add(sheet.drawing.taskSource.DisplayName + LazyStrings.LoadString846() + sheet.layout.PaperSize, sheet.layout.Status, sheet.layout.StatusText, sheet.taskSheet.Selected);
                    // The row's Tag holds its SheetEntry, so code working on a row can get back to
                    // the task.
                    TaskGrid.Rows[row].Tag = sheet;
                }
            }

            /// <summary>
            /// Setting DialogResult on a modal form closes it. Result is stored first, so the
            /// caller can read it once ShowDialog returns.
            /// </summary>
            private void Accept(int result)
            {
                Result = result;
                Context.Dialog.DialogResult = DialogResult.OK;
            }

            internal void OnAcceptAdd(object sender, EventArgs e)
            {
                Accept(1);
            }

            internal void OnAcceptReplace(object sender, EventArgs e)
            {
                Accept(2);
            }

            internal void OnAcceptRemove(object sender, EventArgs e)
            {
                Accept(3);
            }

            internal void OnDelayChanged(object sender, EventArgs e)
            {
                RefreshAction();
            }

            internal void OnLabelChanged(object sender, EventArgs e)
            {
                // The delay input is enabled to match its check box before the list is refreshed.
                DelayInput.Enabled = EnableDelayCheck.Checked;
                RefreshAction();
            }

            internal void OnOptionOneChanged(object sender, EventArgs e)
            {
                RefreshAction();
            }

            internal void OnOptionTwoChanged(object sender, EventArgs e)
            {
                RefreshAction();
            }

            internal void OnGridChanged(object sender, EventArgs e)
            {
                RefreshAction();
            }
        }

        private sealed class SelectedTaskFilter
        {
            public DrawingEntry SelectedSource;

            public BatchPrintForm Owner;

            public List<SheetEntry> AllTasks;

            public BatchOutputOptions OutputOptions;

            /// <summary>The device chosen for the run.</summary>
            public string OutputFolder;

            /// <summary>The plot style chosen for the run.</summary>
            public string FileSuffix;

            public List<OutputFile> Items;

            internal bool IsSelectedTask(SheetEntry sheet)
            {
                // Requires both a reference match on the drawing and the Selected flag, so only
                // ticked sheets of the one chosen drawing count.
                return sheet.drawing == SelectedSource && sheet.taskSheet.Selected;
            }

            internal bool OutputExists(SheetEntry sheet)
            {
                return ContainsFilterText(Owner.ResolvePrinterName(sheet, OutputFolder));
            }

            internal bool HasOutputFile(SheetEntry sheet)
            {
                return ContainsFilterText(Owner.ResolvePrinterName(sheet, OutputFolder));
            }

            /// <summary>
            /// An earlier submission still in flight or unresolved blocks the run, so a sheet that
            /// may already be on paper is not printed twice.
            /// </summary>
            internal bool NeedsPdfOutput(SheetEntry sheet)
            {
                return SheetSubmission.IsAwaitingOrSubmitted(sheet.taskSheet);
            }

            internal bool OutputMissing(SheetEntry sheet)
            {
                return sheet.taskSheet.Status == LazyStrings.LookupString1143();
            }

            internal bool ShouldSkipOutput(SheetEntry sheet)
            {
                // Exact complement of OutputMissing, so the two split any sheet list into two
                // disjoint parts.
                return sheet.taskSheet.Status != LazyStrings.LookupString1143();
            }

            internal bool IsReadableDocument(SheetEntry sheet)
            {
                // Any status other than the LoadString655 value counts as readable, including a
                // null status.
                return sheet.drawing.taskSource.Status != LazyStrings.LoadString655();
            }

            internal (DrawingEntry Source, string Device) CreateSourcePair(SheetEntry sheet)
            {
                // Returns a named tuple, so callers can group or compare by drawing and device
                // together.
                return (sheet.drawing, Owner.ResolvePrinterName(sheet, OutputFolder));
            }
        }

        private sealed class PrintedFileCollector
        {
            public SelectedTaskFilter Context;

            public List<SheetEntry> Tasks;

            internal List<string> CollectPrintedFiles()
            {
                // The owner exports the run's output list for these tasks, and the returned list
                // of paths is passed on unchanged.
                return Context.Owner.ExportBatch(Context.Items, Tasks);
            }

            internal bool HasTaskForSource(DrawingEntry source)
            {
                return Tasks.Any(sheet => sheet.drawing == source);
            }
        }

        private sealed class SheetTaskMatcher
        {
            public PrintedFileCollector Context;

            public DrawingEntry Entry;

            /// <summary>
            /// True for an output file holding at least one sheet of this drawing from the run.
            /// </summary>
            internal bool HasSheetMatch(OutputFile item)
            {
                return item.sourceFiles.Intersect(Context.Context.AllTasks.Where(sheet => sheet.drawing == Entry).Select(sheet => sheet.taskSheet.SheetId)).Any();
            }
        }

        private sealed class ExportItemSourceMatcher
        {
            public SelectedTaskFilter Context;

            public OutputFile Item;

            /// <summary>
            /// True when some sheet of this drawing in the run has its SheetId in this output
            /// file's source list; this is the same test as SheetTaskMatcher, seen from the output
            /// file.
            /// </summary>
            internal bool HasMatchingTask(DrawingEntry source)
            {
                return Context.AllTasks.Any(sheet => sheet.drawing == source && Item.sourceFiles.Contains(sheet.taskSheet.SheetId));
            }
        }

        private sealed class ExportManifestWriter
        {
            public BatchPrintForm Owner;

            public List<WorkbenchDwgExportItem> ExportItems;

            public string OutputFile;

            internal void WriteExportManifest()
            {
                // Serialises the whole list as indented JSON and hands the text to
                // AtomicFileWriter in one call.
                AtomicFileWriter.WriteAllText(OutputFile, JsonConvert.SerializeObject(ExportItems, Formatting.Indented));
            }
        }

        private sealed class KnownPathFilter
        {
            /// <summary>
            /// File.Exists follows the file system, which ignores case on Windows, while KnownPaths
            /// uses the set's own comparer.
            /// </summary>
            public HashSet<string> KnownPaths;

            /// <summary>
            /// A name counts as taken when a file exists there or the plan has reserved it.
            /// </summary>
            internal bool IsMissingPath(string path)
            {
                return File.Exists(path) || KnownPaths.Contains(path);
            }
        }

        private sealed class PrintJobContext
        {
            /// <summary>
            /// Everything one single-sheet plot needs, gathered before the job runs.
            /// </summary>
            public BatchPrintForm Owner;

            public SheetEntry Task;

            public bool SkipSubmission;

            public bool UseAlternateStatus;

            public BatchOutputOptions Options;

            public string StatusMessage;

            public string OutputFolder;
        }

        private sealed class PrintJobHolder
        {
            public PrintJobContext Job;

            /// <summary>
            /// Session supplies both the opened database and the createScope factory that the
            /// executor uses.
            /// </summary>
            public DisposableAction Session;
        }

        private sealed class PrintJobExecutor
        {
            public PrintJobHolder Holder;

            public string ResultPath;

            public DrawingBatchPrinter Printer;

            /// <summary>
            /// Plots the one sheet of the job into the job's page file, with the frame bound to the
            /// database the session opened.
            /// </summary>
            internal void ExecutePrintJob()
            {
                // The database is taken from the session before the scope opens, so the sheet
                // setup and the plot both run inside the same scope.
                Database database = Holder.Session.database;
                using (Holder.Session.createScope())
                {
                    SheetInfo sheet = ApplySheetSettings(database, Holder.Job.Task);
                    // PlotToPdf gets a one-item list and true as its last argument. Its result is
                    // kept in ResultPath for the caller to read after the job.
                    ResultPath = Printer.PlotToPdf(database, new List<SheetInfo> { sheet }, Holder.Job.Task.drawing.taskSource.OriginalPath, Holder.Job.OutputFolder, true);
                }
            }
        }
    }
}
