/*
 * Data shapes that CheckpointStore writes as JSON: a versioned checkpoint with its update time,
 * and one item per drawing holding paths, status, counts, file length and last write time.
 */
using System;
using System.Collections.Generic;

namespace CadBatchPrint.Core
{
    public sealed class BatchCheckpointItem
    {
        public string Path { get; set; }
        public string Root { get; set; }
        public string OutputPath { get; set; }
        public string Status { get; set; }
        public int FrameCount { get; set; }
        public int FontReplacementCount { get; set; }
        public int FontDeferredCount { get; set; }
        public long Length { get; set; }
        public DateTime LastWriteUtc { get; set; }
    }

    public sealed class BatchCheckpoint
    {
        public int Version { get; set; } = 3;
        public DateTime UpdatedUtc { get; set; }
        public List<BatchCheckpointItem> Items { get; set; } = new List<BatchCheckpointItem>();
    }
}
