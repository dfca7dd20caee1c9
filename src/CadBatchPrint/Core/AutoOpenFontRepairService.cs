/*
 * Watches AutoCAD idle events and, once per opened DWG path, runs a licensed font diagnosis and
 * repair on the active drawing. It reports the result on the command line, and lists items it
 * cannot repair in a warning box. Pending counts idle passes and failures per path, and Processed
 * holds the paths finished for the session. Nothing happens until Initialize runs. Terminate
 * unsubscribes and empties both collections, so the same files are checked again after a new
 * Initialize. The work is skipped while BatchOutputDepth is above zero or the enabled setting is
 * off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;

namespace CadBatchPrint.Core
{
    internal static class AutoOpenFontRepairService
    {
        /// <summary>
        /// While this is above zero, idle handling does nothing, so documents open during batch
        /// output are left unaltered.
        /// </summary>
        internal static int BatchOutputDepth;
        private static readonly Dictionary<string, PendingDocument> Pending =
            new Dictionary<string, PendingDocument>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> Processed =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static bool _initialized;
        /// <summary>
        /// This flag is set while a repair runs, so a nested idle event cannot start a second one.
        /// </summary>
        private static bool _busy;

        public static void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        }

        public static void Terminate()
        {
            if (!_initialized) return;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            Pending.Clear();
            Processed.Clear();
            _busy = false;
            _initialized = false;
        }

        private static void OnIdle(object sender, EventArgs e)
        {
            if (_busy || BatchOutputDepth > 0 || !AutoOpenFontRepairSettingsStore.LoadEnabled()) return;
            Document doc = null;
            try { doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; }
            catch { }
            if (doc == null) return;
            string path = NormalizeCandidatePath(doc.Name);
            if (string.IsNullOrWhiteSpace(path) || Processed.Contains(path)) return;
            PendingDocument entry;
            if (!Pending.TryGetValue(path, out entry))
            {
                entry = new PendingDocument();
                Pending[path] = entry;
            }
            // Work starts on the second idle pass that finds this path active, not on the first.
            entry.IdleCount++;
            if (entry.IdleCount < 2) return;

            _busy = true;
            try
            {
                // The path is added to Processed only after ProcessAutoRepair returns, including
                // its early return for a missing license. Each path is therefore handled at most
                // once per session.
                ProcessAutoRepair(doc, path);
                Processed.Add(path);
                Pending.Remove(path);
            }
            catch (Exception ex)
            {
                // A failing document is retried on later idle passes. On the third failure it is
                // given up, marked processed, and the error is printed once.
                entry.FailureCount++;
                if (entry.FailureCount >= 3)
                {
                    Processed.Add(path);
                    Pending.Remove(path);
                    try { doc.Editor.WriteMessage("\n[春晖批打] 打开文件自动问号修复跳过：" + ex.GetType().Name + ": " + ex.Message + "\n"); }
                    catch { }
                }
            }
            finally { _busy = false; }
        }

        private static string NormalizeCandidatePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                // Only .dwg files that exist on disk qualify, so a drawing whose name is not an
                // existing file is ignored. The full path lets different spellings of the same
                // file share one entry.
                if (!path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)) return null;
                if (!File.Exists(path)) return null;
                return Path.GetFullPath(path);
            }
            catch { return null; }
        }

        private static void ProcessAutoRepair(Document doc, string sourcePath)
        {
            LicenseStatus status;
            if (!LicenseService.CanUse("cad.repair", out status))
            {
                try { doc.Editor.WriteMessage("\n[春晖批打] 打开文件自动问号修复需要有效授权，已跳过。\n"); }
                catch { }
                return;
            }
            FontRepairReport before;
            FontRepairReport repaired = null;
            // The database is locked only during diagnosis and repair, and the lock is released
            // before any message or dialog.
            using (doc.LockDocument())
            {
                before = FontSubstitutionService.Diagnose(doc.Database);
                // Repair runs only when the diagnosis reports replaceable items.
                if (before.ReplacementCount > 0)
                    repaired = FontSubstitutionService.RepairMissingFonts(doc.Database);
            }
            int count = repaired == null ? 0 : repaired.ReplacementCount;
            // Deferred items and question-mark texts cannot be replaced automatically, and they
            // alone trigger the dialog. For example, 3 replacements with nothing deferred or
            // flagged produce only the command-line message.
            bool attentionNeeded = before.DeferredCount > 0 ||
                before.LiteralQuestionTextCount > 0 || before.IsolatedQuestionCandidateTextCount > 0;
            if (count <= 0 && !attentionNeeded) return;
            try
            {
                if (count > 0)
                    doc.Editor.WriteMessage("\n[春晖批打] 打开文件自动问号修复：已在当前图纸中替换 " + count + " 项可安全处理的缺失字体/大字体；DWG 尚未保存，请复核后决定是否保存。\n");
                else
                    doc.Editor.WriteMessage("\n[春晖批打] 打开文件自动问号修复：发现字体/问号风险，但没有可自动安全替换项目。\n");
            }
            catch { }
            if (!attentionNeeded) return;
            // The dialog lists the report taken before the repair.
            string message = (count > 0 ? "已自动替换可安全处理的字体项目；当前 DWG 已修改但尚未保存。\r\n\r\n" : "当前图纸没有可自动安全替换的字体项目。\r\n\r\n") +
                "以下项目不能自动替换，需要提供原字体或人工复核：\r\n\r\n" + before.ToDisplayText(20);
            MessageBox.Show(message, "打开文件自动问号修复", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Holds per-path counters only until the path moves into Processed.
        /// </summary>
        private sealed class PendingDocument
        {
            public int IdleCount;
            public int FailureCount;
        }
    }
}
