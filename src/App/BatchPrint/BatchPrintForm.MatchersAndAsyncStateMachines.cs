/*
 * Holds the small helper objects BatchPrintForm passes around as predicates and callbacks. Most of
 * them capture one value (a drawing, sheet, name or bounds) and expose one method for LINQ,
 * Array.FindIndex or list searches that pick sheets, drawings or open documents. Drawing matches
 * compare by reference, name matches ignore case, and task sheets are tied back to drawings
 * through SourceGuid. The dialog and tab helpers carry form controls into event handlers. The
 * async state machines run until an await is pending, store their awaiter and state, and resume in
 * MoveNext; State -2 marks completion.
 */
using AcadPlotTools;
using Analysis;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using CadBatchPrint.Core;
using Resources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LicenseService = AcadPlotTools.LicenseService;

namespace App.BatchPrint
{
	public partial class BatchPrintForm : Form
	{
		private sealed partial class DatabaseSource
		{
			/// <summary>
			/// Builds a copy for this source's Database. Bounds and Label are copied as they are,
			/// and BlockId is looked up again by label in Database, so the clone refers to this
			/// database's layout rather than the one the input came from.
			/// </summary>
			internal BlockRef CloneSheet(BlockRef block)
			{
				BlockRef clone = new BlockRef();
				clone.Bounds = block.Bounds;
				clone.Label = block.Label;
				clone.BlockId = BatchPrintForm.GetLayoutId(Database, block.Label);
				return clone;
			}

			internal bool IsNotWarned(string warning)
			{
				// Returns true when the warning text is absent from the task source's Warnings.
				// The check is exact, so a different wording of a warning counts as absent.
				return !Source.taskSource.Warnings.Contains(warning);
			}

			internal bool IsWarningFree(string warning)
			{
				// Gives the same result as IsNotWarned for every input.
				return !Source.taskSource.Warnings.Contains(warning);
			}
		}

		private sealed class DocumentNameMatcher
		{
			public string DocumentName;

			internal bool MatchesName(Autodesk.AutoCAD.ApplicationServices.Document document)
			{
				// Compares the full document name without regard to case, so "A.dwg" matches
				// "a.DWG".
				return string.Equals(document.Name, DocumentName, StringComparison.OrdinalIgnoreCase);
			}
		}

		private sealed class DocumentRefMatcher
		{
			public DrawingEntry Source;

			internal bool MatchesSource(SheetEntry sheet)
			{
				// Uses reference equality, so two DrawingEntry objects with identical contents do
				// not match.
				return (object)sheet.drawing == Source;
			}
		}

		private sealed class DocumentTitleMatcher
		{
			public string DocumentTitle;

			internal bool MatchesTitle(Autodesk.AutoCAD.ApplicationServices.Document document)
			{
				// Compares against document.Name, without regard to case.
				return string.Equals(document.Name, DocumentTitle, StringComparison.OrdinalIgnoreCase);
			}
		}

		private sealed class SheetRefMatcher
		{
			public DrawingEntry Source;

			internal bool MatchesSourceRef(SheetEntry sheet)
			{
				return (object)sheet.drawing == Source;
			}
		}

		private sealed class SheetKeyMatcher
		{
			public SheetEntry Sheet;

			internal bool MatchesSheetId(SheetEntry sheet)
			{
				// Matches only when the subtitles are equal and the captured sheet has a non-empty
				// Description equal to the candidate's. A sheet with no Description therefore
				// matches nothing, not even itself.
				return sheet.layout.Subtitle == Sheet.layout.Subtitle && !string.IsNullOrEmpty(Sheet.layout.Description) && sheet.layout.Description == Sheet.layout.Description;
			}

			internal bool MatchesSheetName(SheetEntry sheet)
			{
				// Like MatchesSheetId, but keys on Status. An empty or null Status on the captured
				// sheet gives no match.
				return sheet.layout.Subtitle == Sheet.layout.Subtitle && !string.IsNullOrEmpty(Sheet.layout.Status) && sheet.layout.Status == Sheet.layout.Status;
			}
		}

		private sealed class SourceRefMatcher
		{
			public DrawingEntry Source;

			internal bool MatchesSourceEntry(SheetEntry sheet)
			{
				return (object)sheet.drawing == Source;
			}
		}

		private sealed class OriginalPathMatcher
		{
			public SheetEntry Sheet;

			internal bool MatchesOriginalPath(Autodesk.AutoCAD.ApplicationServices.Document document)
			{
				// Finds the open document whose name equals the sheet's drawing's OriginalPath,
				// without regard to case.
				return string.Equals(document.Name, Sheet.drawing.taskSource.OriginalPath, StringComparison.OrdinalIgnoreCase);
			}
		}

		private sealed class SourceHolder
		{
			/// <summary>
			/// Wraps the drawing in an object of its own so that SheetBoundsMatcher can share it by
			/// reference.
			/// </summary>
			public DrawingEntry Source;
		}

		private sealed class SheetBoundsMatcher
		{
			public string SheetName;

			public Extents3d Bounds;

			public SourceHolder SourceHolder;

			public SheetBoundsMatcher()
			{
			}

			internal bool MatchesBounds(SheetEntry sheet)
			{
				// The candidate must belong to the same drawing object and have the same subtitle,
				// ignoring case; only then are the extents tested for overlap. The first four
				// arguments are the candidate's min/max X and Y, the last four the captured
				// Bounds.
				if ((object)sheet.drawing == SourceHolder.Source && string.Equals(sheet.layout.Subtitle, SheetName, StringComparison.OrdinalIgnoreCase))
				{
					return BoxOverlapTest.IsMostlyOverlapping(sheet.layout.Extents.MinPoint.X, sheet.layout.Extents.MinPoint.Y, sheet.layout.Extents.MaxPoint.X, sheet.layout.Extents.MaxPoint.Y, Bounds.MinPoint.X, Bounds.MinPoint.Y, Bounds.MaxPoint.X, Bounds.MaxPoint.Y);
				}
				return false;
			}
		}

		private sealed class OpenDocumentMatcher
		{
			public DrawingEntry Source;

			internal bool MatchesDocument(Autodesk.AutoCAD.ApplicationServices.Document document)
			{
				// Reference comparison against the drawing's open document. If Source.document is
				// null, no document matches.
				return (object)document == (object)Source.document;
			}
		}

		private sealed class SheetSourceMatcher
		{
			public DrawingEntry Source;

			internal bool MatchesSource(SheetEntry sheet)
			{
				return (object)sheet.drawing == Source;
			}
		}

		private sealed class SourceMatcher
		{
			public DrawingEntry Source;

			internal bool MatchesSourceEntry(SheetEntry sheet)
			{
				return (object)sheet.drawing == Source;
			}
		}

		private sealed class SheetAreaMatcher
		{
			public SheetEntry Sheet;

			internal bool MatchesSheetSource(SheetEntry sheet)
			{
				// Groups sheets by their drawing object: a candidate matches when it comes from
				// the same DrawingEntry as the captured sheet.
				return (object)sheet.drawing == Sheet.drawing;
			}
		}

		/// <summary>
		/// Produces the value that a sheet is sorted or grouped by, depending on Mode. The result
		/// is boxed as object, so its type varies by mode.
		/// </summary>
		private sealed class SheetValueResolver
		{
			public string Mode;

			public BatchPrintForm Owner;

			public BatchOutputOptions Options;

			internal object ResolveValue(SheetEntry sheet)
			{
				object obj;
				// Mode picks the sort or group value: a cleaned Status string, the Category, or
				// values from the options resolved for this sheet. Any unrecognised Mode falls
				// through to the product of ScaledWidth and ScaledHeight.
				if (!(Mode == LazyStrings.LoadString699()))
				{
					if (!(Mode == LazyStrings.LoadString706()))
					{
						// In the fallback branch the value is area-like: for example, ScaledWidth
						// 2 and ScaledHeight 3 give 6. Options are resolved for this sheet
						// together with the owner's selected plot style.
						obj = ((!(Mode == LazyStrings.LoadString702())) ? ((object)(Options.ResolveFor(sheet.layout, Owner.GetSelectedPlotStyle(), true).ScaledWidth * Options.ResolveFor(sheet.layout, Owner.GetSelectedPlotStyle(), true).ScaledHeight)) : ((object)Options.ResolveFor(sheet.layout, Owner.GetSelectedPlotStyle(), true).Scale));
					}
					else
					{
						obj = sheet.layout.Category;
						// When a sheet has no Category, the selected plot style is used in its
						// place.
						if (obj == null)
						{
							obj = Owner.GetSelectedPlotStyle();
						}
					}
				}
				else
				{
					// A null Status is replaced by a default string before the regex runs. The
					// replacer delegate is created once and reused.
					obj = Regex.Replace(sheet.layout.Status ?? LazyStrings.GetString42(), LazyStrings.aaY(), CachedDelegates.CellReplacer ?? (CachedDelegates.CellReplacer = CachedDelegates.Instance.PadNumber));
				}
				return obj;
			}
		}

		private sealed class SheetLookup
		{
			public Dictionary<SheetInfo, SheetEntry> Sheets;

			internal SheetEntry GetSheet(SheetInfo info)
			{
				// The indexer throws KeyNotFoundException when the SheetInfo has no entry.
				return Sheets[info];
			}
		}

		/// <summary>
		/// Maps sheets to sort positions. FindIndex can serve as Keyer, and ResolveOrder applies
		/// Keyer to each sheet's Status.
		/// </summary>
		private sealed class SheetOrderResolver
		{
			public string[] Names;

			public Func<string, int> Keyer;

			internal int FindIndex(string name)
			{
				PrefixMatcher matcher = new PrefixMatcher();
				matcher.Prefix = name;
				int index = Array.FindIndex(Names, matcher.StartsWithPrefix);
				// A name with no match sorts after all listed names: with 3 Names, an unmatched
				// name gets 3.
				return (index < 0) ? Names.Length : index;
			}

			internal int ResolveOrder(SheetEntry sheet)
			{
				return Keyer(sheet.layout.Status);
			}
		}

		private sealed class PrefixMatcher
		{
			public string Prefix;

			internal bool StartsWithPrefix(string candidate)
			{
				// Tests whether the trimmed Prefix starts with the candidate, ignoring case in the
				// current culture. A null Prefix falls back to a default string.
				return (Prefix ?? LazyStrings.GetString42()).TrimStart().StartsWith(candidate, StringComparison.CurrentCultureIgnoreCase);
			}
		}

		private sealed class SheetTargetMatcher
		{
			public DrawingEntry Source;

			internal bool MatchesSource(SheetEntry sheet)
			{
				return (object)sheet.drawing == Source;
			}
		}

		private sealed class SheetMatcher
		{
			public DrawingEntry Source;

			internal bool MatchesSource(SheetEntry sheet)
			{
				return (object)sheet.drawing == Source;
			}
		}

		private sealed class PrintTaskBuilder
		{
			public BatchPrintForm Owner;

			public DrawingEntry Source;

			internal bool MatchesPath(DrawingEntry entry)
			{
				// Picks the drawing entry whose OriginalPath equals the owner's ProfileName,
				// without regard to case.
				return string.Equals(entry.taskSource.OriginalPath, Owner.ProfileName, StringComparison.OrdinalIgnoreCase);
			}

			internal PrintTaskArea CreateTask(BlockRef block)
			{
				// Each block of the source drawing becomes a print area tagged with the drawing's
				// SourceGuid. The label serves as the space name, and the bounds are converted for
				// the task model.
				return new PrintTaskArea
				{
					SourceGuid = Source.taskSource.SourceGuid,
					SpaceName = block.Label,
					Bounds = BatchPrintForm.ToBounds(block.Bounds)
				};
			}
		}

		private sealed class PrintSourceMatcher
		{
			public DrawingEntry Source;

			internal bool MatchesGuid(PrintTaskSource taskSource)
			{
				return taskSource.SourceGuid == Source.taskSource.SourceGuid;
			}
		}

		private sealed class PrintSheetMatcher
		{
			public SheetEntry Sheet;

			public PrintSheetMatcher()
			{
			}

			internal bool MatchesSheetId(PrintTaskSheet taskSheet)
			{
				return taskSheet.SheetId == Sheet.taskSheet.SheetId;
			}
		}

		private sealed class SheetFactory
		{
			public List<DrawingEntry> Sources;

			public PrintTaskDocument Document;

			internal SheetEntry CreateSheet(PrintTaskSheet taskSheet)
			{
				SourceGuidMatcher matcher = new SourceGuidMatcher();
				matcher.Sheet = taskSheet;
				// Rebuilds a form sheet entry from a stored task sheet and links it to its drawing
				// by SourceGuid. First throws if no drawing in Sources has that GUID.
				return new SheetEntry
				{
					taskSheet = matcher.Sheet,
					drawing = Sources.First(matcher.MatchesSourceGuid),
					layout = BatchPrintForm.ToSheetData(matcher.Sheet)
				};
			}

			internal bool MatchesSelectedArea(PrintTaskSource taskSource)
			{
				// Reads only the first selected area. An empty SelectedAreas throws.
				return taskSource.SourceGuid == Document.SelectedAreas[0].SourceGuid;
			}
		}

		private sealed class SheetIdMatcher
		{
			public ValidationIssue SheetIdentity;

			public SheetIdMatcher()
			{
			}

			internal bool MatchesSheetIdentity(PrintTaskSheet taskSheet)
			{
				// Matches a task sheet whose SheetId equals the issue's Category.
				return taskSheet.SheetId == SheetIdentity.Category;
			}
		}

		private sealed class SourceGuidMatcher
		{
			public PrintTaskSheet Sheet;

			public SourceGuidMatcher()
			{
			}

			internal bool MatchesSourceGuid(DrawingEntry entry)
			{
				return entry.taskSource.SourceGuid == Sheet.SourceGuid;
			}
		}

		private sealed class TransformOperator
		{
			public Matrix3d Transform;

			internal Point3d ApplyTransform(Point3d point)
			{
				// Returns the transformed point. Point3d is a value type, so the input point is
				// left unchanged.
				return point.TransformBy(Transform);
			}
		}

		private sealed class DialogHolder
		{
			/// <summary>
			/// Shared through DialogHolder so that the handlers can reach the dialog, which can be
			/// assigned after the handlers are wired.
			/// </summary>
			public Form Form;

			public DialogHolder()
			{
			}
		}

		private sealed class DialogHandlers
		{
			public DataGridView Grid;

			public string SelectedFile;

			public Button BrowseButton;

			public DialogHolder Holder;

			internal void OnOkClick(object sender, EventArgs e)
			{
				if (Grid.CurrentRow != null)
				{
					// Rows without a string Tag yield a null SelectedFile but still close the
					// dialog with OK.
					SelectedFile = (Grid.CurrentRow.Tag as string);
					// Setting DialogResult on a modal form closes it and returns this result from
					// ShowDialog.
					Holder.Form.DialogResult = DialogResult.OK;
				}
			}

			internal void OnBrowseClick(object sender, EventArgs e)
			{
				using (OpenFileDialog openFileDialog = new OpenFileDialog())
				{
					// Cancelling the file picker leaves the owning dialog open and SelectedFile
					// unchanged.
					if (openFileDialog.ShowDialog(Holder.Form) == DialogResult.OK)
					{
						SelectedFile = openFileDialog.FileName;
						Holder.Form.DialogResult = DialogResult.OK;
					}
				}
			}

			internal void OnCellDoubleClick(object sender, DataGridViewCellEventArgs e)
			{
				// Header cells report RowIndex -1 and are ignored. A double-click on a data row
				// does whatever the button's click handlers do.
				if (e.RowIndex >= 0)
				{
					BrowseButton.PerformClick();
				}
			}
		}

		/// <summary>
		/// Holds the tab pages so that each one's content can be built on demand through the
		/// owner's builder methods.
		/// </summary>
		private sealed class TabSwitcher
		{
			public TabPage GeneralTab;

			public TabPage SourceTab;

			public TabPage LayoutTab;

			public TabPage OutputTab;

			public TabPage PreviewTab;

			public TabPage SummaryTab;

			public BatchPrintForm Owner;

			internal void ShowGeneralTab()
			{
				Owner.BuildTabLayout(GeneralTab);
			}

			internal void ShowSourceTab()
			{
				Owner.BuildScanTab(SourceTab);
			}

			internal void ShowLayoutTab()
			{
				Owner.BuildSettingsPage(LayoutTab);
			}

			internal void ShowOutputTab()
			{
				Owner.BuildActionsTab(OutputTab);
			}

			internal void ShowPreviewTab()
			{
				Owner.BuildStatusTab(PreviewTab);
			}

			internal void ShowSummaryTab()
			{
				Owner.BuildAboutPage(SummaryTab);
			}
		}

		private sealed class LoadTasksStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncTaskMethodBuilder Builder;

			public BatchPrintForm Owner;

			private TaskAwaiter pendingAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				// State 0 means this call resumes after RunBatchAsync; any other value starts a
				// fresh run.
				int num = State;
				try
				{
					if (num == 0)
					{
						TaskAwaiter awaiter = pendingAwaiter;
						pendingAwaiter = default(TaskAwaiter);
						State = (num = -1);
						awaiter.GetResult();
					}
					else if (!Owner.isBusy)
					{
						if (Owner.IsPreviewVisible)
						{
							Owner.ProcessNextEntry();
						}
						else if (!Enumerable.Any(Owner.entries, CachedDelegates.EntryIsVisible ?? (CachedDelegates.EntryIsVisible = CachedDelegates.Instance.IsEntryPending)))
						{
							Owner.LogMessage(LazyStrings.aay());
						}
						else if (Owner.IsFirstRun)
						{
							TaskAwaiter awaiter = Owner.RunBatchAsync().GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								// Stores the awaiter and returns; the builder calls MoveNext again
								// with State 0 when the batch task finishes.
								State = (num = 0);
								pendingAwaiter = awaiter;
								LoadTasksStateMachine stateMachine = this;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
								return;
							}
							awaiter.GetResult();
						}
						else
						{
							// A run that is not the first starts the batch directly, without
							// awaiting.
							Owner.StartBatch(null);
						}
					}
				}
				catch (Exception exception)
				{
					// Faults the returned task instead of throwing into the caller.
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
			}
		}

		private sealed class CreateJobStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncVoidMethodBuilder Builder;

			public object Sender;

			public EventArgs Args;

			public BatchPrintForm Owner;

			private LicenseStatus status;

			private LicenseStatus awaitedStatus;

			private TaskAwaiter<LicenseStatus> pendingAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				int num = State;
				try
				{
					bool proceed = true;
					if (num != 0)
					{
						// Both text boxes must be filled before activation is attempted. On a
						// failed check the controls are never disabled, so the finally block below
						// is skipped as well.
						if (string.IsNullOrWhiteSpace(Owner.ExcludeBox.Text) || string.IsNullOrWhiteSpace(Owner.PasswordBox.Text))
						{
							MessageBox.Show(LazyStrings.aaZ(), LazyStrings.GetString97());
							proceed = false;
						}
						else
						{
							Owner.SetControlsEnabled(false);
						}
					}
					if (proceed)
					{
						try
						{
							TaskAwaiter<LicenseStatus> awaiter;
							if (num != 0)
							{
								// Sends the two box values for activation.
								awaiter = LicenseService.ActivateAsync(Owner.ExcludeBox.Text, Owner.PasswordBox.Text).GetAwaiter();
								if (!awaiter.IsCompleted)
								{
									State = (num = 0);
									pendingAwaiter = awaiter;
									CreateJobStateMachine stateMachine = this;
									Builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
									return;
								}
							}
							else
							{
								awaiter = pendingAwaiter;
								pendingAwaiter = default(TaskAwaiter<LicenseStatus>);
								State = (num = -1);
							}
							// Rethrows any activation failure here. The finally block then
							// re-enables the controls, and the outer catch passes the error to the
							// builder.
							awaitedStatus = awaiter.GetResult();
							status = awaitedStatus;
							awaitedStatus = null;
							Owner.RefreshStatus(status);
							if (status.IsValid)
							{
								// The password box is cleared only after a successful activation;
								// on failure it keeps its text so the user can correct it.
								Owner.PasswordBox.Clear();
							}
							MessageBox.Show(status.IsValid ? LazyStrings.aaz() : status.Detail, LazyStrings.GetString97(), MessageBoxButtons.OK, status.IsValid ? MessageBoxIcon.Asterisk : MessageBoxIcon.Warning);
							status = null;
						}
						finally
						{
							// When the method suspends at the await, num is 0 and the controls
							// stay disabled. They are re-enabled only once the method runs to the
							// end or fails.
							if (num < 0)
							{
								Owner.SetControlsEnabled(true);
							}
						}
					}
				}
				catch (Exception exception)
				{
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
			}
		}

		private sealed class LoadDefaultStateMachine : IAsyncStateMachine
		{
			public int State;

			public AsyncVoidMethodBuilder Builder;

			public object Sender;

			public EventArgs Args;

			public BatchPrintForm Owner;

			private LicenseStatus status;

			private LicenseStatus awaitedStatus;

			private TaskAwaiter<LicenseStatus> pendingAwaiter;

			void IAsyncStateMachine.MoveNext()
			{
				int num = State;
				try
				{
					if (num != 0)
					{
						// The controls stay disabled across the await, so the user cannot start a
						// second license load while one is pending.
						Owner.SetControlsEnabled(false);
					}
					try
					{
						TaskAwaiter<LicenseStatus> awaiter;
						if (num != 0)
						{
							awaiter = LicenseService.LoadLicenseAsync().GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								State = (num = 0);
								pendingAwaiter = awaiter;
								LoadDefaultStateMachine stateMachine = this;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
								return;
							}
						}
						else
						{
							awaiter = pendingAwaiter;
							pendingAwaiter = default(TaskAwaiter<LicenseStatus>);
							State = (num = -1);
						}
						awaitedStatus = awaiter.GetResult();
						status = awaitedStatus;
						awaitedStatus = null;
						Owner.RefreshStatus(status);
						// Shows the license detail whether or not the license is valid.
						MessageBox.Show(status.Detail, LazyStrings.GetString277());
						status = null;
					}
					finally
					{
						// Skipped while suspended at the await, where num is 0; otherwise the
						// controls are re-enabled even when loading the license throws.
						if (num < 0)
						{
							Owner.SetControlsEnabled(true);
						}
					}
				}
				catch (Exception exception)
				{
					State = -2;
					Builder.SetException(exception);
					return;
				}
				State = -2;
				Builder.SetResult();
			}

			[DebuggerHidden]
			void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
			{
			}
		}

		private sealed partial class BatchPrintStateMachine
		{
			public int State;

			public AsyncVoidMethodBuilder Builder;

			public object Sender;

			public EventArgs Args;

			public BatchPrintForm Owner;

			/// <summary>
			/// Fields from here on keep the batch run's working values across awaits, since
			/// MoveNext returns at each pending await and continues from them later.
			/// </summary>
			private SafeInvoker safeInvoker;

			private bool handled;

			private BatchOutputOptions options;

			private LayoutContext layoutContext;

			private int index;

			private string path;

			private int count;

			private int total;

			private DataGridViewRow row;

			private string fileName;

			private string outputFolder;

			private Autodesk.AutoCAD.ApplicationServices.Document document;

			private ProgressMarshaller progress;

			private SizingOptions sizingOptions;

			private DrawingSummary summary;

			private List<SheetInfo> sheets;

			private List<string> messages;

			private List<SheetInfo> selectedSheets;

			private string title;

			private DrawingBatchPrinter printer;

			private string pdfPath;

			private Func<string> pathProvider;

			/// <summary>
			/// Holds document locks. While a run is suspended at an await, any lock kept here stays
			/// held.
			/// </summary>
			private DocumentLock documentLock;

			private string message;

			private DialogResult dialogResult;

			private SheetReviewForm dialog;

			private ReviewDecision dialogOutcome;

			private ReviewDecision outcome;

			private DocumentLock secondLock;

			private string errorText;

			private Exception exception;

			private Exception innerException;

			private string report;

			/// <summary>
			/// Separate awaiter fields are kept for the review dialog's decision and for string
			/// results, one per awaited result type.
			/// </summary>
			private TaskAwaiter<ReviewDecision> dialogAwaiter;

			private TaskAwaiter<string> stringAwaiter;
		}
	}
}
