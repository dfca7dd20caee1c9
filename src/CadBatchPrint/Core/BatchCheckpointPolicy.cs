/*
 * Works out the status and output path that a batch item gets back when a saved checkpoint is
 * restored, downgrading states that can no longer be relied on to a pending one.
 */
using System;

namespace CadBatchPrint.Core
{
    public static class BatchCheckpointPolicy
    {
        public static string RestoreStatus(
            string savedStatus,
            bool sourceUnchanged,
            string outputPath,
            bool recordedOutputExists)
        {
            // A changed source always resets to pending-with-update, whatever was saved; an
            // unchanged source with a null saved status becomes plain pending.
            string status = sourceUnchanged ? savedStatus ?? "等待确认" : "等待确认（文件已更新）";
            // A status still marked in progress means the last run stopped mid-item, so it is
            // offered for retry instead.
            if (status.StartsWith("正在", StringComparison.Ordinal))
                return "等待确认（上次中断，可重试）";

            // Outputs prefixed "printer:" are print jobs, so only real PDF paths are checked for a
            // vanished file.
            bool outputIsPdfFile = !string.IsNullOrWhiteSpace(outputPath)
                && !outputPath.StartsWith("printer:", StringComparison.OrdinalIgnoreCase);
            if (sourceUnchanged && status.StartsWith("完成", StringComparison.Ordinal) && outputIsPdfFile && !recordedOutputExists)
                return "等待确认（输出文件已丢失）";

            return status;
        }

        public static bool ShouldRestoreOutputPath(bool sourceUnchanged, string restoredStatus)
        {
            return sourceUnchanged
                && !string.Equals(restoredStatus, "等待确认（输出文件已丢失）", StringComparison.Ordinal);
        }
    }
}
