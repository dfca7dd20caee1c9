/*
 * Loads, saves and copies application-wide print preferences kept as indented JSON under the
 * user's application-data folder. Load falls back to defaults, or to one flag from an older
 * plain-text file, and swallows every read error. LoadFrom and SaveTo instead throw when the JSON
 * is null or declares a SchemaVersion above 1. ApplyToTask and Capture copy the same eight fields
 * between the preferences and a PrintScheme, and Capture also records DefaultReviewMode.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace CadBatchPrint.Core
{
    public static class AppPreferencesStore
    {
        public static string FilePath
        {
            get
            {
                return Path.Combine(WorkbenchTestEnvironment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Zalbebex", "CadBatchPrint", "app-preferences.json");
            }
        }

        public static AppPreferences Load()
        {
            // Any failure yields defaults rather than an exception, including a newer-schema file
            // that LoadFrom rejects.
            try
            {
                // The JSON file wins whenever it exists. The legacy text file is read only when
                // the JSON file is absent, and it is never rewritten here.
                if (File.Exists(FilePath)) return LoadFrom(FilePath);
                AppPreferences preferences = new AppPreferences();
                string legacy = Path.Combine(Path.GetDirectoryName(FilePath), "open-output-folder.txt");
                // The legacy flag is on only when the trimmed file text is exactly "1"; any other
                // content leaves the default.
                if (File.Exists(legacy)) preferences.OpenOutputFolderAfterPrint =
                    string.Equals(File.ReadAllText(legacy).Trim(), "1", StringComparison.Ordinal);
                return preferences;
            }
            catch { return new AppPreferences(); }
        }

        public static AppPreferences LoadFrom(string path)
        {
            if (!File.Exists(path)) return new AppPreferences();
            var value = JsonConvert.DeserializeObject<AppPreferences>(File.ReadAllText(path, Encoding.UTF8));
            // A file with a higher SchemaVersion, or one holding the JSON literal null, is
            // rejected instead of being read with missing or misread fields.
            if (value == null || value.SchemaVersion > 1)
                throw new System.IO.InvalidDataException("软件偏好版本无法读取，请保留原文件。 ");
            return value;
        }

        public static void Save(AppPreferences preferences) { SaveTo(FilePath, preferences); }

        public static void SaveTo(string path, AppPreferences preferences)
        {
            if (preferences == null) throw new ArgumentNullException("preferences");
            // The existing file is read first, so the save throws and leaves the file untouched
            // when it has a newer schema or cannot be parsed.
            if (File.Exists(path)) LoadFrom(path);
            AtomicSettingsFile.WriteText(path, JsonConvert.SerializeObject(preferences, Formatting.Indented));
        }

        public static void ApplyToTask(PrintScheme settings, AppPreferences preferences)
        {
            if (settings == null || preferences == null) throw new ArgumentNullException();
            // DefaultReviewMode is not applied to the task; only Capture sets it.
            settings.BatchReviewEachFile = preferences.BatchReviewEachFile;
            settings.CloseBatchDocuments = preferences.CloseBatchDocuments;
            settings.OpenOutputFolderAfterPrint = preferences.OpenOutputFolderAfterPrint;
            settings.RepairFontsDuringPrint = preferences.RepairFontsDuringPrint;
            // Null font names become empty strings, so the task never carries null here.
            settings.PreferredShxFont = preferences.PreferredShxFont ?? "";
            settings.PreferredBigFont = preferences.PreferredBigFont ?? "";
            settings.PickFrameLayers = preferences.PickFrameLayers;
            settings.PickFrameBlocks = preferences.PickFrameBlocks;
        }

        public static AppPreferences Capture(PrintScheme settings, TaskReviewMode defaultReviewMode)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            return new AppPreferences {
                DefaultReviewMode = defaultReviewMode,
                BatchReviewEachFile = settings.BatchReviewEachFile,
                CloseBatchDocuments = settings.CloseBatchDocuments,
                OpenOutputFolderAfterPrint = settings.OpenOutputFolderAfterPrint,
                RepairFontsDuringPrint = settings.RepairFontsDuringPrint,
                PreferredShxFont = settings.PreferredShxFont ?? "",
                PreferredBigFont = settings.PreferredBigFont ?? "",
                PickFrameLayers = settings.PickFrameLayers,
                PickFrameBlocks = settings.PickFrameBlocks
            };
        }
    }
}
