/*
 * Runs an automatic print pass over the pending drawings and turns a set of sheets into PDF
 * output. RunBatchAsync walks the drawings in order, opening each one if needed, reloading its
 * sheets into the shared sheet list and passing it to ProcessDocumentAsync, with IsLocked acting
 * as the cancel flag checked between steps. BuildOutputMapAsync plots a sheet list into one merged
 * PDF, compares output identities before and after plotting, and then gives every sheet the merged
 * file or splits it per sheet. RunOnUiThreadAsync runs plotting in the AutoCAD command context
 * when needed and rethrows its failure to the awaiting caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using AcadPlotTools;
using CadBatchPrint.Core;
using Resources;
using AcadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace App.BatchPrint
{
	public partial class BatchPrintForm : Form
	{
		/// <summary>
		/// Every sheet is applied against the database of the first entry's drawing, and nothing is
		/// plotted unless each sheet's identity matches SettingsMap and the project saves.
		/// </summary>
		private async Task<Dictionary<string, string>> BuildOutputMapAsync(List<SheetEntry> list, BatchOutputOptions options, string darkenedThicknessCache, string batchSessionDirectory)
		{
			// The overrides below go to the clone returned by CloneViaJson, not to options itself;
			// the plot is produced unsplit, and any splitting happens later in SplitMergedPdf.
			BatchOutputOptions phase7Options = BatchPrintForm.CloneViaJson<BatchOutputOptions>(options);
			phase7Options.PdfSplit = PdfSplitMode.None;
			phase7Options.OpenOutputFolderAfterPrint = false;
			phase7Options.RepairFontsDuringPrint = this.IsTrackingChanges;
			// RepairFontsDuringPrint was just set from IsTrackingChanges, so this flag is true
			// exactly when IsTrackingChanges is; it decides whether a changed identity after
			// plotting is fatal or only logged.
			bool exactRepairIsAnchor = phase7Options.RepairFontsDuringPrint && this.IsTrackingChanges;
			// Identity map taken before plotting; it is checked against SettingsMap now and
			// against a second map after plotting.
			Dictionary<string, string> phase7Identities = this.BuildOutputMap(list, phase7Options, darkenedThicknessCache, batchSessionDirectory);
			foreach (SheetEntry selection in list)
			{
				string text = phase7Identities[selection.taskSheet.SheetId];
				if (this.SettingsMap[selection.taskSheet.SheetId] != text)
				{
					throw new InvalidOperationException(LazyStrings.abR());
				}
				selection.taskSheet.Status = LazyStrings.uU();
			}
			if (!this.TrySave(false))
			{
				throw new IOException(LazyStrings.abr());
			}
			// A new GUID subfolder keeps this run's merged and split PDFs apart from those of
			// other runs.
			string pdfOutputDirectory = Path.Combine(this.ResolveOutputFolder(), LazyStrings.abS(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(pdfOutputDirectory);
			string mergedSourcePdfPath = Path.Combine(pdfOutputDirectory, LazyStrings.LookupString872());
			DrawingBatchPrinter pdfJobRunner = new DrawingBatchPrinter(new Action<string>(this.LogMessage), null, batchSessionDirectory, darkenedThicknessCache, phase7Options);
			// PageIndex is read once here, so with PageIndex 3 and a runner report of 2 done, the
			// form shows 5.
			int progressOffset = this.PageIndex;
			pdfJobRunner.Progress = delegate(int done, int total)
			{
				this.ReportProgress(progressOffset + done, total, null);
			};
			pdfJobRunner.StatusChanged = delegate(string message)
			{
				this.LogMessage(message);
			};
			// The runner polls IsLocked, the same flag the batch loop and the check after plotting
			// use for cancellation.
			pdfJobRunner.CancelRequested = () => this.IsLocked;
			using (var console = this.OpenDrawing(list[0].drawing))
			{
				// Plotting needs the drawing open and runs on the UI or command context; only the
				// pending result below is moved to a pool thread.
				await this.RunOnUiThreadAsync(delegate
				{
					using (console.createScope())
						pdfJobRunner.PlotToPdf(console.database, list.Select((SheetEntry s) => BatchPrintForm.ApplySheetSettings(console.database, s)).ToList(), list[0].drawing.taskSource.OriginalPath, mergedSourcePdfPath, true);
				});
				// A null result means plotting left nothing to finish, and the call fails instead of
				// returning paths.
				Func<string> task = pdfJobRunner.TakePendingResult();
				if (task == null)
				{
					throw new InvalidOperationException(LazyStrings.abs());
				}
				// The pending work runs on the default thread-pool scheduler, and its return value
				// replaces the planned merged path.
				mergedSourcePdfPath = await Task.Factory.StartNew<string>(task, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
			}
			if (this.IsLocked)
			{
				throw new OperationCanceledException(LazyStrings.abT());
			}
			// A mismatch with the pre-plot map throws unless font repair was active; in that case
			// only one log line reports it.
			Dictionary<string, string> dictionary = this.BuildOutputMap(list, phase7Options, darkenedThicknessCache, batchSessionDirectory);
			foreach (SheetEntry selection2 in list)
			{
				if (phase7Identities[selection2.taskSheet.SheetId] != dictionary[selection2.taskSheet.SheetId])
				{
					if (!exactRepairIsAnchor)
					{
						throw new InvalidOperationException(LazyStrings.abt());
					}
				}
			}
			if (exactRepairIsAnchor && list.Any((SheetEntry s) => phase7Identities[s.taskSheet.SheetId] != dictionary[s.taskSheet.SheetId]))
			{
				this.LogMessage(LazyStrings.abU());
			}
			// Without individual pages, every sheet points at the single merged file and gets the
			// same GetString42 text in place of a computed hash.
			if (!phase7Options.KeepIndividualPdfPages)
			{
				foreach (SheetEntry selection3 in list)
				{
					selection3.taskSheet.OutputPath = mergedSourcePdfPath;
					selection3.taskSheet.OutputSha256 = LazyStrings.GetString42();
				}
				this.LogMessage(LazyStrings.abu());
				return list.ToDictionary((SheetEntry s) => s.taskSheet.SheetId, (SheetEntry s) => s.taskSheet.OutputPath);
			}
			this.UpdateStatus(LazyStrings.abV(), false);
			// Splitting runs on the thread pool and returns a path per SheetId; each hash is then
			// computed from that sheet's own file, and a SheetId missing from the map throws
			// KeyNotFoundException.
			Dictionary<string, string> splitOutputPaths = await Task.Factory.StartNew<Dictionary<string, string>>(() => this.SplitMergedPdf(list, pdfOutputDirectory, mergedSourcePdfPath, pdfJobRunner, phase7Options, batchSessionDirectory), CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
			foreach (SheetEntry selection4 in list)
			{
				selection4.taskSheet.OutputPath = splitOutputPaths[selection4.taskSheet.SheetId];
				selection4.taskSheet.OutputSha256 = PrintSourceIdentity.Capture(selection4.taskSheet.OutputPath).Sha256;
			}
			this.LogMessage(LazyStrings.abv() + list.Count.ToString() + LazyStrings.abW());
			return splitOutputPaths;
		}

		/// <summary>
		/// Exceptions cannot leave an async void handler to a caller, so failures from
		/// RunBatchAsync are caught and shown here; both access checks must pass before state is
		/// reset.
		/// </summary>
		private async void HandleClickAsync(object sender, EventArgs e)
		{
			if (!this.isBusy)
			{
				if (this.ValidateAccess(LazyStrings.GetString17(), LazyStrings.LoadString765()) && this.ValidateAccess(LazyStrings.GetString14(), LazyStrings.LoadString765()))
				{
					this.ResetState();
					try
					{
						await this.RunBatchAsync();
					}
					catch (Exception ex)
					{
						this.ShowError(LazyStrings.aCk(), ex);
					}
				}
			}
		}

		private async Task RunOnUiThreadAsync(Action action)
		{
			if (BatchPrintForm.IsAcadProcess())
			{
				action();
				return;
			}
			// The delegate catches the action's exception, and ExceptionDispatchInfo rethrows it
			// here with its original stack trace instead of losing it inside the command context.
			Exception failure = null;
			await AcadApplication.DocumentManager.ExecuteInCommandContextAsync(delegate(object state)
			{
				try
				{
					action();
				}
				catch (Exception ex)
				{
					failure = ex;
				}
				return Task.CompletedTask;
			}, null);
			if (failure != null)
			{
				ExceptionDispatchInfo.Capture(failure).Throw();
			}
		}

		private async Task RunBatchAsync()
		{
			// sheetIndex counts drawings ProcessDocumentAsync reported as done, skipped counts
			// failures but not cancellations, and lowSpotTemporalBlock ends the loop after a
			// drawing is handed to StartBatch.
			int sheetIndex = 0;
			int skipped = 0;
			bool lowSpotTemporalBlock = false;
			this.LogMessage(LazyStrings.abw());
			if (this.isBusy || this.IsPreviewVisible)
			{
				return;
			}
			// With no entries, the browse-folder handler runs first and may fill entries before
			// the pending filter.
			if (this.entries.Count == 0)
			{
				this.OnBrowseFolderClick(this, EventArgs.Empty);
			}
			List<DrawingEntry> sheetsToPrint = this.entries.Where(CachedDelegates.Instance.IsEntryPending).ToList<DrawingEntry>();
			if (sheetsToPrint.Count == 0)
			{
				this.LogMessage(LazyStrings.abX());
				return;
			}
			BatchOutputOptions options = this.BuildBatchOptions();
			if (options == null || (!options.UseSourceDirectory && string.IsNullOrWhiteSpace(options.OutputDirectory)))
			{
				MessageBox.Show(this, LazyStrings.abx(), LazyStrings.LoadString765());
				return;
			}
			this.IsFirstRun = true;
			this.LogMessage(LazyStrings.abY() + sheetsToPrint.Count.ToString() + LazyStrings.aby());
			this.ActivePath = (BatchPrintForm.ContainsFilterText(this.GetSelectedPrinter()) ? this.GetSelectedPrinter() : LazyStrings.LoadString483());
			this.IsTrackingChanges = true;
			this.IsLocked = false;
			// Raised once here and lowered once in the outer finally, so the count stays balanced
			// when the loop throws or breaks.
			DocumentIdleProcessor.SuspendCount++;
			this.LogMessage(LazyStrings.abZ());
			this.tabs.SelectedIndex = 0;
			this.SortOrder = sheetsToPrint.Count;
			this.SetBusyState(true);
			this.LogMessage(LazyStrings.abz());
			Document previousDocument = AcadApplication.DocumentManager.MdiActiveDocument;
			string batchSessionDirectory = Path.Combine(this.GetSessionFolder(), LazyStrings.aCA());
			try
			{
				try
				{
					if (this.previewForm != null && !this.previewForm.IsDisposed)
					{
						this.previewForm.Close();
					}
					this.RedrawFrames(null, null);
					this.LogMessage(LazyStrings.aCa());
					for (int i = 0; i < sheetsToPrint.Count; i++)
					{
						if (this.IsLocked)
						{
							break;
						}
						this.SortColumn = i + 1;
						DrawingEntry sheet = sheetsToPrint[i];
						Document sheetDocument = null;
						bool sheetDocumentOpenedBySession = false;
						lowSpotTemporalBlock = false;
						try
						{
							sheet.taskSource.Status = LazyStrings.aCB();
							this.RefreshBatchGrid();
							this.statusLabel.Text = LazyStrings.aCb() + (i + 1).ToString() + LazyStrings.LoadString677() + sheetsToPrint.Count.ToString() + LazyStrings.GetString286() + sheet.taskSource.DisplayName;
							this.statusLabel.Refresh();
							// Yielding lets the message loop repaint the status label and handle
							// clicks, such as a cancel that sets IsLocked, before the drawing is
							// opened.
							await Task.Yield();
							if (this.IsLocked)
							{
								sheet.taskSource.Status = LazyStrings.aCC();
								break;
							}
							// A document that is already open, matched by full path ignoring case,
							// is reused and left open; only a document opened here is closed in
							// finally.
							sheetDocument = AcadApplication.DocumentManager.Cast<Document>().FirstOrDefault((Document document) => string.Equals(Path.GetFullPath(document.Name), Path.GetFullPath(sheet.taskSource.OriginalPath), StringComparison.OrdinalIgnoreCase));
							if (sheetDocument == null)
							{
								if (!File.Exists(sheet.taskSource.OriginalPath))
								{
									throw new FileNotFoundException(LazyStrings.aCc(), sheet.taskSource.OriginalPath);
								}
								sheetDocument = BatchPrintForm.OpenDocumentSilently(sheet.taskSource.OriginalPath);
								sheetDocumentOpenedBySession = true;
							}
							this.ActivateDocument(sheetDocument);
							sheet.document = sheetDocument;
							sheet.taskSource.ReadCurrentDocument = true;
							sheet.taskSource.SessionOnly = true;
							sheet.taskSource.SessionId = this.sessionId;
							sheet.taskSource.CaptureOpenDocumentIdentity(sheet.taskSource.OriginalPath);
							this.PendingLayout = sheet;
							sheet.taskSource.Status = LazyStrings.aCD();
							this.RefreshBatchGrid();
							List<SheetEntry> results = this.LoadSheets(sheet);
							// Sheets from an earlier load of the same source GUID are replaced, so
							// reloading a drawing does not duplicate its sheets.
							this.sheets.RemoveAll((SheetEntry selection) => selection.taskSheet.SourceGuid == sheet.taskSource.SourceGuid);
							this.sheets.AddRange(results);
							sheet.taskSource.DeferredScan = false;
							// A drawing with no sheets is treated as a failure and handled by the
							// catch below.
							if (results.Count == 0)
							{
								throw new InvalidOperationException(LazyStrings.aCd());
							}
							this.RefreshViews();
							this.SaveQuietly();
							if (this.IsLocked)
							{
								sheet.taskSource.Status = LazyStrings.aCC();
								break;
							}
							bool activationSucceeded = await this.ProcessDocumentAsync(sheet, true);
							if (activationSucceeded)
							{
								sheetIndex++;
							}
							else
							{
								// A false result counts as skipped only when it was not caused by
								// cancellation.
								sheet.taskSource.Status = (this.IsLocked ? LazyStrings.aCC() : LazyStrings.LookupString1144());
								if (!this.IsLocked)
								{
									skipped++;
								}
							}
						}
						catch (Exception ex3)
						{
							sheet.taskSource.Status = LazyStrings.LookupString1144();
							sheet.taskSource.Warnings.Add(ex3.Message);
							// The failure is counted before the user is asked, so it stays counted
							// even after Yes.
							skipped++;
							this.LogMessage(LazyStrings.aCE() + sheet.taskSource.DisplayName + LazyStrings.GetString108() + ex3.Message);
							DialogResult dialogResult = MessageBox.Show(this, LazyStrings.aCe() + ex3.Message + LazyStrings.aCF(), LazyStrings.aCf(), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation);
							// Yes hands this drawing to StartBatch: clearing the opened-by-session
							// flag keeps the document open, busy state and tracking are released
							// first, and the loop ends after finally. No moves on to the next
							// drawing; Cancel sets IsLocked so the next iteration stops.
							if (dialogResult == DialogResult.Yes)
							{
								sheetDocumentOpenedBySession = false;
								sheet.taskSource.Status = LazyStrings.LoadString654();
								this.IsFirstRun = false;
								lowSpotTemporalBlock = true;
								this.IsTrackingChanges = false;
								this.SetBusyState(false);
								this.StartBatch(sheet);
							}
							else if (dialogResult == DialogResult.No)
							{
								sheet.taskSource.Status = LazyStrings.LoadString440();
								this.LogMessage(LazyStrings.aCG() + sheet.taskSource.DisplayName + LazyStrings.aBn());
							}
							else
							{
								this.IsLocked = true;
								sheet.taskSource.Status = LazyStrings.aCC();
								this.LogMessage(LazyStrings.aCg());
							}
						}
						finally
						{
							// A close failure becomes a warning on the drawing instead of stopping
							// the batch.
							if (sheetDocumentOpenedBySession && sheetDocument != null)
							{
								try
								{
									BatchPrintForm.CloseDocument(sheetDocument);
									sheet.document = null;
								}
								catch (Exception ex5)
								{
									sheet.taskSource.Warnings.Add(LazyStrings.aCH() + ex5.Message);
									this.LogMessage(ex5.Message);
								}
							}
							this.SaveQuietly();
							this.RefreshBatchGrid();
							try
							{
								// The report is rewritten after every drawing, so it reflects
								// progress if the batch stops early; a write failure is only
								// logged.
								BatchPrintForm.ShowEntryReport(batchSessionDirectory, sheetsToPrint);
							}
							catch (Exception ex6)
							{
								this.LogMessage(LazyStrings.aCh() + ex6.Message);
							}
						}
						if (lowSpotTemporalBlock)
						{
							break;
						}
					}
				}
				catch (Exception ex7)
				{
					this.LogMessage(LazyStrings.aCI() + ex7.Message);
				}
			}
			finally
			{
				DocumentIdleProcessor.SuspendCount--;
				this.IsTrackingChanges = false;
				this.SetBusyState(false);
				// The earlier active document is restored only if it is still among the open
				// documents.
				if (previousDocument != null && AcadApplication.DocumentManager.Cast<Document>().Any((Document document) => document == previousDocument))
				{
					AcadApplication.DocumentManager.MdiActiveDocument = previousDocument;
				}
				this.RefreshViews();
				this.tabs.SelectedIndex = 1;
				// The summary starts with the same status text used for cancelled drawings when
				// IsLocked is set, then gives the done and skipped counts and the session folder.
				this.statusLabel.Text = (this.IsLocked ? LazyStrings.aCC() : LazyStrings.aCi()) + LazyStrings.aCJ() + sheetIndex.ToString() + LazyStrings.aCj() + skipped.ToString() + LazyStrings.aCK() + batchSessionDirectory;
				this.LogMessage(this.statusLabel.Text);
			}
		}
	}
}
