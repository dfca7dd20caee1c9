/*
 * Moves a sheet through its printer submission using four fields: status text, pending-review
 * flag, fingerprint and last submission time. MarkPendingReview records the expected fingerprint
 * and sets the sheet pending; SetReviewResult then either marks it submitted or returns it to
 * preflight with the fingerprint cleared. IsAlreadySubmitted lets a caller skip a sheet whose last
 * finished submission had the same fingerprint, and ClearPendingSubmission forgets that record.
 */
using System;
using CadBatchPrint.Core;

namespace AcadPlotTools
{
    internal static class SheetSubmission
    {
        /// <summary>
        /// A sheet counts as in flight if flagged for review or its status is pending, submitting
        /// or unknown; an unknown status blocks resending as well.
        /// </summary>
        internal static bool IsAwaitingOrSubmitted(PrintTaskSheet sheet)
        {
            return sheet.PrinterSubmissionPendingReview ||
                sheet.Status == UiText.StatusPending ||
                sheet.Status == UiText.StatusSubmitting ||
                sheet.Status == UiText.StatusUnknown;
        }

        /// <summary>
        /// True only for a settled sheet that has a recorded submission time and a non-empty
        /// fingerprint equal to expectedFingerprint by ordinal comparison.
        /// </summary>
        internal static bool IsAlreadySubmitted(PrintTaskSheet sheet, string expectedFingerprint)
        {
            return !IsAwaitingOrSubmitted(sheet) &&
                sheet.LastSubmittedUtc > DateTime.MinValue &&
                !string.IsNullOrEmpty(sheet.PrinterSubmissionFingerprint) &&
                string.Equals(sheet.PrinterSubmissionFingerprint, expectedFingerprint, StringComparison.Ordinal);
        }

        internal static void MarkPendingReview(PrintTaskSheet sheet, string expectedFingerprint)
        {
            // Throws for an in-flight sheet, so one sheet cannot be queued twice.
            if (IsAwaitingOrSubmitted(sheet)) throw new InvalidOperationException(UiText.PrinterSubmissionAlreadyPending); sheet.PrinterSubmissionFingerprint = expectedFingerprint;
            sheet.PrinterSubmissionPendingReview = true;
            sheet.Status = UiText.StatusPending;
        }

        internal static void MarkSubmitted(PrintTaskSheet sheet)
        {
            sheet.PrinterSubmissionPendingReview = false;
            // The fingerprint set by MarkPendingReview is kept, which is what IsAlreadySubmitted
            // later compares against.
            sheet.LastSubmittedUtc = DateTime.UtcNow;
            sheet.Status = UiText.StatusSubmitted;
        }

        internal static void SetReviewResult(PrintTaskSheet sheet, bool value)
        {
            if (value) MarkSubmitted(sheet);
            else
            {
                // A rejected review clears the fingerprint but keeps LastSubmittedUtc from any
                // earlier submission.
                sheet.PrinterSubmissionPendingReview = false;
                sheet.PrinterSubmissionFingerprint = string.Empty;
                sheet.Status = UiText.StatusPreflight;
            }
        }

        /// <summary>
        /// Returns false and changes nothing when the sheet is in flight or has no recorded
        /// submission; otherwise it clears the fingerprint, so IsAlreadySubmitted is false
        /// afterwards, and keeps the time.
        /// </summary>
        internal static bool ClearPendingSubmission(PrintTaskSheet sheet)
        {
            if (IsAwaitingOrSubmitted(sheet)) return false;
            if (sheet.LastSubmittedUtc == DateTime.MinValue || string.IsNullOrEmpty(sheet.PrinterSubmissionFingerprint)) return false;
            sheet.PrinterSubmissionFingerprint = string.Empty;
            sheet.Status = UiText.StatusPreflight;
            return true;
        }
    }
}
