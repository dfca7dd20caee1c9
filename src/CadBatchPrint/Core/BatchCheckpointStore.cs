/*
 * Saves, loads and deletes the batch checkpoint as indented JSON in the local application-data
 * folder. Load returns an empty BatchCheckpoint when the file is missing, unreadable or
 * deserializes to null. Save stamps the current UTC time and snapshots the items. Clear removes
 * the file. Every failure is swallowed, so checkpointing never stops the batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace CadBatchPrint.Core
{
    public static class BatchCheckpointStore
    {
        public static string FilePath
        {
            get
            {
                string localAppData = WorkbenchTestEnvironment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(localAppData, "Zalbebex", "CadBatchPrint", "batch-checkpoint.json");
            }
        }

        public static BatchCheckpoint Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return new BatchCheckpoint();
                // The JSON text "null" deserializes to null, hence the fallback on the next line.
                var restored = JsonConvert.DeserializeObject<BatchCheckpoint>(File.ReadAllText(FilePath, Encoding.UTF8));
                return restored ?? new BatchCheckpoint();
            }
            catch
            {
                return new BatchCheckpoint();
            }
        }

        public static void Save(IEnumerable<BatchCheckpointItem> items)
        {
            try
            {
                string directory = Path.GetDirectoryName(FilePath);
                // The nested folder may not exist before the first save, and writing the file
                // would fail without it.
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                // ToList captures the items at save time, and a null items argument is saved as an
                // empty list.
                var checkpoint = new BatchCheckpoint
                {
                    UpdatedUtc = DateTime.UtcNow,
                    Items = (items ?? Enumerable.Empty<BatchCheckpointItem>()).ToList()
                };
                AtomicSettingsFile.WriteText(FilePath, JsonConvert.SerializeObject(checkpoint, Formatting.Indented));
            }
            catch
            {
                // 断点文件保存失败不阻断批量处理本身。
            }
        }

        public static void Clear()
        {
            try
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
            }
            catch
            {
                // 下次成功保存时会覆盖；删除失败不影响当前流程。
            }
        }
    }
}
