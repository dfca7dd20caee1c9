/*
 * Saves batch-print progress as indented JSON under the local application-data folder so that a
 * run can be reloaded later. Loading returns an empty checkpoint when the file is absent or
 * unreadable, or when it deserializes to null. Saving stamps the current UTC time, creates the
 * folder if needed and writes through AtomicFileWriter, and deleting removes the file. All three
 * methods swallow exceptions, so callers never see I/O errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AcadPlotTools;
using CadBatchPrint.Core;
using Newtonsoft.Json;
using Resources;

namespace App.BatchPrint
{
    public static class CheckpointStore
    {
        public static string GetCheckpointPath()
        {
            var folder = EnvironmentPaths.GetSpecialFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The path is rebuilt on every call instead of being cached.
            return Path.Combine(folder, LazyStrings.AppDataRootFolder(), LazyStrings.AppDataSubFolder(), LazyStrings.CheckpointFileName());
        }

        public static BatchCheckpoint LoadCheckpoint()
        {
            try
            {
                if (!File.Exists(GetCheckpointPath())) return new BatchCheckpoint();
                var checkpoint = JsonConvert.DeserializeObject<BatchCheckpoint>(File.ReadAllText(GetCheckpointPath(), Encoding.UTF8));
                return checkpoint ?? new BatchCheckpoint();
            }
            catch
            {
                return new BatchCheckpoint();
            }
        }

        public static void SaveCheckpoint(IEnumerable<BatchCheckpointItem> items)
        {
            try
            {
                var directory = Path.GetDirectoryName(GetCheckpointPath());
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                var checkpoint = new BatchCheckpoint
                {
                    UpdatedUtc = DateTime.UtcNow,
                    Items = (items ?? Enumerable.Empty<BatchCheckpointItem>()).ToList()
                };
                AtomicFileWriter.WriteAllText(GetCheckpointPath(), JsonConvert.SerializeObject(checkpoint, Newtonsoft.Json.Formatting.Indented));
            }
            catch { }
        }

        public static void DeleteCheckpoint()
        {
            try
            {
                if (File.Exists(GetCheckpointPath())) File.Delete(GetCheckpointPath());
            }
            catch { }
        }
    }
}
