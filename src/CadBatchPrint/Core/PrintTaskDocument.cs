/*
 * Holds the state of one batch print task: its settings, a snapshot of the scheme it came from,
 * the source drawings, and the sheets, selected areas, output files and warnings it collects. Each
 * new task and source gets a fresh 32-digit hex id, and a task also gets creation and update
 * times, when constructed. SetScheme stores a normalised copy of a scheme with its Id and
 * Revision, so later edits to the live scheme do not reach the task. PrintTaskSource records path,
 * length, write time and SHA-256 for the original drawing and for its snapshot.
 */
using System;
using System.Collections.Generic;
using AcadPlotTools;

namespace CadBatchPrint.Core
{
    public sealed class PrintTaskDocument
    {
        /// <summary>
        /// Field default for new tasks; a loaded task keeps whatever version its file held.
        /// </summary>
        public const int CurrentSchemaVersion = 1;
        public int SchemaVersion = CurrentSchemaVersion;
        public string TaskId = Guid.NewGuid().ToString("N");
        public string Name = CadBatchPrint.Core.UiText.DefaultTaskName;
        public string EngineVersion = string.Empty;
        public DateTime CreatedUtc = DateTime.UtcNow;
        public DateTime UpdatedUtc = DateTime.UtcNow;
        /// <summary>
        /// Working settings kept apart from SchemeSnapshot, which stays null until SetScheme is
        /// called.
        /// </summary>
        public PrintScheme Settings = new PrintScheme();
        public string SchemeId = string.Empty;
        public PrintScheme SchemeSnapshot;
        public int SchemeRevision;
        public TaskReviewMode ReviewMode = TaskReviewMode.IssuesFirst;
        public PrintTaskOutputKind OutputKind = PrintTaskOutputKind.Pdf;
        public Dictionary<string,string> DetectionSettings = new Dictionary<string,string>();
        public List<PrintTaskSource> Sources = new List<PrintTaskSource>();
        public List<PrintTaskSheet> Sheets = new List<PrintTaskSheet>();
        public List<PrintTaskArea> SelectedAreas = new List<PrintTaskArea>();
        public List<string> OutputFiles = new List<string>();
        public List<string> Warnings = new List<string>();

        /// <summary>
        /// Null clears the link, leaving SchemeId empty and SchemeRevision 0. A scheme without an
        /// Id gets a newly generated one in the snapshot, and SchemeId takes that value.
        /// </summary>
        public void SetScheme(PrintScheme scheme)
        {
            SchemeSnapshot = scheme == null ? null : AcadPlotTools.PrintSchemeStore.PrepareForStorage(scheme);
            SchemeId = SchemeSnapshot == null ? string.Empty : SchemeSnapshot.Id;
            // Never below 1 for a non-null scheme, since PrepareForStorage clamps it.
            SchemeRevision = SchemeSnapshot == null ? 0 : SchemeSnapshot.Revision;
        }
    }

    public sealed class PrintTaskSource
    {
        public string SourceGuid = Guid.NewGuid().ToString("N");
        public string OriginalPath = string.Empty;
        public long OriginalLength;
        public DateTime OriginalLastWriteUtc;
        public bool IsOpenDocument;
        public string DisplayName = string.Empty;
        public string SourceRoot = string.Empty;
        public string OriginalSha256 = string.Empty;
        public bool DeferredScan;
        public string SessionId = string.Empty;
        public string SnapshotPath = string.Empty;
        public string SnapshotSha256 = string.Empty;
        public List<FrozenDrawingDependency> FrozenDependencies = new List<FrozenDrawingDependency>();
        public string Status = "New";
        public string OutputPath = string.Empty;
        public List<string> OutputFiles = new List<string>();
        public List<string> Warnings = new List<string>();
        public bool ReadCurrentDocument;
        public bool OriginalWasUnsaved;
        public bool SessionOnly;
        public long SnapshotLength;
        /// <summary>
        /// Takes all four identity values from one PrintSourceIdentity.Capture call; DisplayName is
        /// filled from the file name only when still blank.
        /// </summary>
        public void CaptureOriginalIdentity(string path)
        {
            var identity = PrintSourceIdentity.Capture(path);
            OriginalPath = identity.Path; OriginalLength = identity.Length;
            OriginalLastWriteUtc = identity.LastWriteUtc; OriginalSha256 = identity.Sha256;
            if (string.IsNullOrWhiteSpace(DisplayName)) DisplayName = System.IO.Path.GetFileName(path);
        }
        /// <summary>
        /// An open document gets no hash. If no file exists at the path, it is marked unsaved and
        /// length and write time are left as they were.
        /// </summary>
        public void CaptureOpenDocumentIdentity(string path)
        {
            OriginalPath = path ?? string.Empty; IsOpenDocument = true; OriginalSha256 = string.Empty;
            if (string.IsNullOrWhiteSpace(DisplayName)) DisplayName = System.IO.Path.GetFileName(path);
            if (!System.IO.File.Exists(path)) { OriginalWasUnsaved = true; return; }
            // I/O and permission errors become warnings so the source stays usable; any other
            // exception propagates.
            try { var identity = PrintSourceIdentity.CaptureMetadata(path); OriginalLength = identity.Length; OriginalLastWriteUtc = identity.LastWriteUtc; }
            catch (System.IO.IOException) { Warnings.Add(CadBatchPrint.Core.UiText.OpenSourceMetadataUnavailable); }
            catch (UnauthorizedAccessException) { Warnings.Add(CadBatchPrint.Core.UiText.OpenSourceMetadataUnauthorized); }
        }
        /// <summary>
        /// Records the snapshot file's identity and clears SessionOnly now that a snapshot file is
        /// known.
        /// </summary>
        public void CaptureSnapshotIdentity(string path)
        {
            var identity = PrintSourceIdentity.Capture(path);
            SnapshotPath = identity.Path; SnapshotLength = identity.Length;
            SnapshotSha256 = identity.Sha256; SessionOnly = false;
        }
    }
}
