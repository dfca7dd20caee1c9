/*
 * Runs a one-time text-style check and repair on each saved drawing that becomes the active
 * AutoCAD document, driven by the Idle event. OnIdle does nothing while a run is in progress,
 * while SuspendCount is positive or while the FlagStore flag is off. It tracks drawings by full
 * path and processes a drawing on its second idle visit. A drawing is marked done after success or
 * after its third failure, and is not looked at again until Detach clears this state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Windows.Forms;
using AcadPlotTools;
using Resources;

namespace App.BatchPrint
{
    internal static class DocumentIdleProcessor
    {
        /// <summary>
        /// Attempts counts idle visits made before processing starts, and Failures counts
        /// exceptions thrown by ProcessDocument.
        /// </summary>
        private sealed class DocumentAttemptState
        {
            public int Attempts;
            public int Failures;
        }

        /// <summary>
        /// Any value above zero makes OnIdle return at once, and Detach does not reset it.
        /// </summary>
        internal static int SuspendCount;

        private static readonly Dictionary<string, DocumentAttemptState> attemptStates =
            new Dictionary<string, DocumentAttemptState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds drawings already handled, whether they succeeded or were abandoned after three
        /// failures.
        /// </summary>
        private static readonly HashSet<string> processedDocuments =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static bool attached;

        /// <summary>
        /// Stops OnIdle from starting a second run while one is in progress.
        /// </summary>
        private static bool processing;

        public static void Attach()
        {
            if (attached) return;
            attached = true;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        }

        public static void Detach()
        {
            if (!attached) return;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            attemptStates.Clear();
            processedDocuments.Clear();
            processing = false;
            attached = false;
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            if (processing || SuspendCount > 0 || !FlagStore.IsFlagSet())
                return;

            Document document = null;
            try { document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; }
            catch { return; }
            if (document == null) return;

            var path = NormalizeDrawingPath(document.Name);
            if (string.IsNullOrWhiteSpace(path) || processedDocuments.Contains(path)) return;

            if (!attemptStates.TryGetValue(path, out var state))
            {
                state = new DocumentAttemptState();
                attemptStates[path] = state;
            }

            state.Attempts++;
            // The first visit only records the attempt, so Attempts 1 returns here and Attempts 2
            // goes on to process.
            if (state.Attempts < 2) return;

            processing = true;
            try
            {
                ProcessDocument(document, path);
                processedDocuments.Add(path);
                attemptStates.Remove(path);
            }
            catch (Exception ex)
            {
                // While Failures is below three, the entry stays and a later idle event retries.
                // At three, the drawing is abandoned and the error is written once.
                state.Failures++;
                if (state.Failures >= 3)
                {
                    processedDocuments.Add(path);
                    attemptStates.Remove(path);
                    try { document.Editor.WriteMessage(LazyStrings.IdleFixFailedPrefix() + ex.GetType().Name + LazyStrings.GetString44() + ex.Message + LazyStrings.GetString27()); } catch { }
                }
            }
            finally
            {
                processing = false;
            }
        }

        private static string NormalizeDrawingPath(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            try
            {
                // Only existing files with the drawing extension give a path, so unsaved or
                // non-drawing documents get null and are skipped.
                if (!name.EndsWith(LazyStrings.DrawingFileExtension(), StringComparison.OrdinalIgnoreCase)) return null;
                return File.Exists(name) ? Path.GetFullPath(name) : null;
            }
            catch
            {
                return null;
            }
        }

        private static void ProcessDocument(Document document, string path)
        {
            if (!LicenseService.TryValidateLicense(LazyStrings.GetString29(), out _))
            {
                try { document.Editor.WriteMessage(LazyStrings.LicenseRequiredMessage()); } catch { }
                return;
            }

            DrawingSummary summary;
            DrawingSummary fixResult = null;
            using (document.LockDocument())
            {
                summary = TextStyleFixer.ReportTextStyles(document.Database);
                // The fix runs only when the report finds styles it can fix, and the issue check
                // below uses the report's counts, not the fix result's.
                if (summary.CompleteCount > 0) fixResult = TextStyleFixer.FixTextStyles(document.Database);
            }

            var fixedCount = fixResult?.CompleteCount ?? 0;
            bool hasIssues = summary.IncompleteCount > 0 || summary.WarningCount > 0 || summary.SkipCount > 0;
            // Nothing is shown when nothing was fixed and the report has no incomplete, warning or
            // skipped entries.
            if (fixedCount <= 0 && !hasIssues) return;

            try
            {
                document.Editor.WriteMessage(fixedCount > 0 ? LazyStrings.FontsFixedPrefix() + fixedCount + LazyStrings.FontsFixedSuffix() : LazyStrings.NoFontsFixedMessage());
            }
            catch { }

            if (!hasIssues) return;
            // The listed issues come from BuildSummary(20), and the header depends on whether any
            // fonts were fixed.
            string message = (fixedCount > 0 ? LazyStrings.FixedWithIssuesHeader() : LazyStrings.UnresolvedIssuesHeader()) + LazyStrings.IssueListSeparator() + summary.BuildSummary(20);
            System.Windows.Forms.MessageBox.Show(message, LazyStrings.FontCheckCaption(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
