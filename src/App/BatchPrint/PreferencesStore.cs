/*
 * Loads and saves the user's print preferences as indented JSON in a per-user application data
 * file, and copies them to and from a PrintScheme. When the JSON file is absent, reads fall back
 * to defaults plus a one-field migration from a legacy sibling file, and any read error yields
 * plain defaults. Saves go through AtomicFileWriter, after first checking that any existing file
 * can still be read.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace App.BatchPrint
{
    public static class PreferencesStore
    {
        /// <summary>用户级偏好文件路径，跨图纸保存。</summary>
        public static string GetPreferencesPath()
        {
            return Path.Combine(global::AcadPlotTools.EnvironmentPaths.GetSpecialFolderPath(Environment.SpecialFolder.ApplicationData),
                Resources.LazyStrings.Ou(), Resources.LazyStrings.OV(), Resources.LazyStrings.Ov());
        }

        /// <summary>读取用户级兼容设置；读取异常时返回可用默认值。</summary>
        public static CadBatchPrint.Core.AppPreferences LoadOrDefault()
        {
            // Any failure, including a corrupt file or a newer-schema file rejected by LoadFrom,
            // is swallowed here and plain defaults are returned.
            try
            {
                if (File.Exists(GetPreferencesPath())) return LoadFrom(GetPreferencesPath());
                // Without the JSON file, only OpenOutputFolderAfterPrint comes from the legacy
                // file, and only as true when its trimmed text matches exactly with an ordinal,
                // case-sensitive comparison; every other field keeps its class default, and
                // nothing is written back here.
                CadBatchPrint.Core.AppPreferences migrated = new CadBatchPrint.Core.AppPreferences();
                string legacy = Path.Combine(Path.GetDirectoryName(GetPreferencesPath()), Resources.LazyStrings.OW());
                if (File.Exists(legacy))
                    migrated.OpenOutputFolderAfterPrint = string.Equals(File.ReadAllText(legacy).Trim(), Resources.LazyStrings.GetString65(), StringComparison.Ordinal);
                return migrated;
            }
            catch { return new CadBatchPrint.Core.AppPreferences(); }
        }

        public static CadBatchPrint.Core.AppPreferences LoadFrom(string filePath)
        {
            if (!File.Exists(filePath)) return new CadBatchPrint.Core.AppPreferences();
            var p = Newtonsoft.Json.JsonConvert.DeserializeObject<CadBatchPrint.Core.AppPreferences>(File.ReadAllText(filePath, System.Text.Encoding.UTF8));
            // A JSON null literal deserializes to null. A SchemaVersion above 1 is rejected rather
            // than read with fields this code doesn't know.
            if (p == null || p.SchemaVersion > 1)
                throw new InvalidDataException(Resources.LazyStrings.Ow());
            return p;
        }

        public static void Save(CadBatchPrint.Core.AppPreferences preferences)
        {
            SaveTo(GetPreferencesPath(), preferences);
        }

        public static void SaveTo(string filePath, CadBatchPrint.Core.AppPreferences preferences)
        {
            if (preferences == null) throw new ArgumentNullException(Resources.LazyStrings.OX());
            // Loads an existing file only to validate it: if it is unreadable, null or has a newer
            // SchemaVersion, LoadFrom throws and the file is not overwritten.
            if (File.Exists(filePath)) LoadFrom(filePath);
            AtomicFileWriter.WriteAllText(filePath, Newtonsoft.Json.JsonConvert.SerializeObject(preferences, Newtonsoft.Json.Formatting.Indented));
        }

        public static void CopyToScheme(CadBatchPrint.Core.PrintScheme s, CadBatchPrint.Core.AppPreferences p)
        {
            // Copies the eight options both types share; review mode, frame review settings and
            // last print settings are left out. Null font names become the default string.
            if (s == null || p == null) throw new ArgumentNullException();
            s.BatchReviewEachFile = p.BatchReviewEachFile; s.CloseBatchDocuments = p.CloseBatchDocuments; s.OpenOutputFolderAfterPrint = p.OpenOutputFolderAfterPrint;
            s.RepairFontsDuringPrint = p.RepairFontsDuringPrint;
            s.PreferredShxFont = p.PreferredShxFont ?? Resources.LazyStrings.V();
            s.PreferredBigFont = p.PreferredBigFont ?? Resources.LazyStrings.V();
            s.PickFrameLayers = p.PickFrameLayers; s.PickFrameBlocks = p.PickFrameBlocks;
        }

        public static CadBatchPrint.Core.AppPreferences FromScheme(CadBatchPrint.Core.PrintScheme s, CadBatchPrint.Core.TaskReviewMode m)
        {
            if (s == null) throw new ArgumentNullException(Resources.LazyStrings.Ox());
            // Fields not taken from the scheme, such as the frame review settings and last printer
            // values, get the defaults declared in AppPreferences, not any values already saved.
            return new CadBatchPrint.Core.AppPreferences { DefaultReviewMode = m, BatchReviewEachFile = s.BatchReviewEachFile, CloseBatchDocuments = s.CloseBatchDocuments, OpenOutputFolderAfterPrint = s.OpenOutputFolderAfterPrint, RepairFontsDuringPrint = s.RepairFontsDuringPrint, PreferredShxFont = s.PreferredShxFont ?? Resources.LazyStrings.V(), PreferredBigFont = s.PreferredBigFont ?? Resources.LazyStrings.V(), PickFrameLayers = s.PickFrameLayers, PickFrameBlocks = s.PickFrameBlocks };
        }
    }
}
