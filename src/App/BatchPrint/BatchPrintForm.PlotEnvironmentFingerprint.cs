/*
 * Builds a fingerprint of the environment a sheet will be plotted in. It also provides a dialog
 * for applying a print scheme and two toolbar entry points. BuildFontMapJson hashes the device
 * configuration file, the files in its referenced directories and the page-setup file into a
 * case-insensitively sorted dictionary. FillFontMap then adds one entry per text-style font file
 * and per typeface descriptor, and the whole map is serialized to JSON. Font data comes from
 * CollectFontSnapshot, which scans the snapshot drawing and its dependency drawings, and from
 * BuildSnapshotResult, which hashes every matching font file it can locate; the result is cached
 * in ControlInfoMap and reused while its Label still matches. ReadAcadSetting and ReadAcadProperty
 * supply search paths, either through acedGetEnv inside the AutoCAD process or through the
 * application preference objects by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.PlottingServices;
using Microsoft.Win32;
using Newtonsoft.Json;
using CadBatchPrint.Core;
using AcadPlotTools;
using Resources;
using PrintSchemeStore = AcadPlotTools.PrintSchemeStore;

namespace App.BatchPrint
{
    public partial class BatchPrintForm : Form
    {
        /// <summary>
        /// Returns JSON whose keys are kept in case-insensitive order by the SortedDictionary, so
        /// two identical environments serialize to identical text whatever order the entries were
        /// added in.
        /// </summary>
        private string BuildFontMapJson(
            SheetEntry item,
            BatchOutputOptions options,
            string device,
            string sheet)
        {
            var substitutions = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Picks the first configured plot device whose name matches ignoring case. When none
            // matches, the path falls back to the GetString42 string, which the File.Exists checks
            // below then have to deal with.
            var configuration = PlotConfigManager.Devices
                .Cast<PlotConfigInfo>()
                .FirstOrDefault(candidate => string.Equals(
                    candidate.DeviceName,
                    device,
                    StringComparison.OrdinalIgnoreCase));
            var configurationPath = configuration == null
                ? LazyStrings.GetString42()
                : configuration.FullPath;

            // Only device names ending with the LoadString473 suffix are treated as configuration
            // files whose content and referenced files are hashed. Every other device records just
            // its name under the same key.
            if (device.EndsWith(
                LazyStrings.LoadString473(),
                StringComparison.OrdinalIgnoreCase))
            {
                // When the matched path is missing, the file is searched for in the
                // LookupString950 setting directories and then the plotter folder. If both
                // searches fail, FileNotFoundException is thrown with the device name as the file
                // name, so no fingerprint is produced for an unresolvable device.
                if (!File.Exists(configurationPath))
                    configurationPath = ResolveFilePath(
                        device,
                        LazyStrings.LookupString950(),
                        PlotterConfigInstaller.GetPlotterFolder());
                if (!File.Exists(configurationPath))
                    throw new FileNotFoundException(
                        LazyStrings.LookupString951(),
                        device);

                // The content hash, not the path, goes into the map, so editing the configuration
                // file changes the fingerprint even though the device name stays the same.
                substitutions[LazyStrings.LoadString707()] = PrintSourceIdentity.Capture(configurationPath).Sha256;
                // The semicolon-separated search path is extended with the LookupString953
                // subfolder beside the configuration file. Nonexistent directories are dropped,
                // and duplicates differing only in case are merged so each directory is scanned
                // once.
                var searchPath = ReadAcadSetting(LazyStrings.LookupString952());
                var referencedDirectories = searchPath.Split(';')
                    .Concat(new[] {
                        Path.Combine(Path.GetDirectoryName(configurationPath), LazyStrings.LookupString953())
                    })
                    .Where(Directory.Exists)
                    .Distinct(StringComparer.OrdinalIgnoreCase);
                // Every file matching the LookupString954 pattern in those directories is hashed
                // under its path prefixed with LookupString955. Adding, removing or editing any
                // such file therefore alters the map.
                foreach (var directory in referencedDirectories)
                    foreach (var reference in Directory.GetFiles(directory, LazyStrings.LookupString954()))
                        substitutions[LazyStrings.LookupString955() + reference] = PrintSourceIdentity.Capture(reference).Sha256;
            }
            else
                substitutions[LazyStrings.LoadString707()] = device ?? LazyStrings.GetString42();

            // The resolved PaperName is looked up as a file in the LookupString956 setting
            // directories and then the plot style folder. A blank name skips this entry entirely,
            // while a non-blank name that cannot be found throws.
            var pageSetup = options.ResolveFor(
                    item.layout,
                    sheet,
                    true)
                .PaperName;
            if (!string.IsNullOrWhiteSpace(pageSetup))
            {
                var pageSetupPath = ResolveFilePath(
                    pageSetup,
                    LazyStrings.LookupString956(),
                    PlotStyleInstaller.GetPlotStyleFolder());
                if (!File.Exists(pageSetupPath))
                    throw new FileNotFoundException(
                        LazyStrings.LookupString957(),
                        pageSetup);
                substitutions[LazyStrings.LoadString706()] = PrintSourceIdentity.Capture(pageSetupPath).Sha256;
            }
            // Font entries are written into the same dictionary before serialization, so the
            // returned JSON covers both plot files and fonts.
            FillFontMap(substitutions, item.drawing.taskSource, options);
            return JsonConvert.SerializeObject(substitutions);
        }

        /// <summary>
        /// Fills the map from a cached font index when that index is still current, otherwise from
        /// a freshly collected one, writing one entry per identified font file and per pending
        /// typeface descriptor.
        /// </summary>
        private void FillFontMap(
            IDictionary<string, string> substitutions,
            PrintTaskSource source,
            BatchOutputOptions options)
        {
            // The cache key is the JSON of the snapshot hash, snapshot path, frozen dependencies
            // and the three repair options. Changing any of them uses a separate ControlInfoMap
            // slot.
            var signature = JsonConvert.SerializeObject(new
            {
                Sha256 = source.SnapshotSha256,
                Snapshot = source.SnapshotPath,
                Dependencies = source.FrozenDependencies,
                Repair = options.RepairFontsDuringPrint,
                ShxFont = options.PreferredShxFont,
                BigFont = options.PreferredBigFont
            });
            ExportIndex cached;
            SnapshotResult settings = null;
            // A cached index is rehashed through BuildSnapshotResult, so files on disk are re-read
            // even on a cache hit.
            if (ControlInfoMap.TryGetValue(signature, out cached))
                settings = BuildSnapshotResult(cached);
            // The index is recollected when the source reads the open document, when nothing was
            // cached, or when the recomputed Label differs from the stored GroupKey. A differing
            // Label means a resolved file, a file hash, the font roots or a descriptor match has
            // changed.
            if (source.ReadCurrentDocument
                || cached == null
                || settings.Label != cached.GroupKey)
            {
                cached = CollectFontSnapshot(source, options);
                settings = BuildSnapshotResult(cached);
                // Storing the Label as GroupKey is what lets the next call detect drift by
                // comparing the two strings.
                cached.GroupKey = settings.Label;
                ControlInfoMap[signature] = cached;
            }
            // Each identified font file maps to a JSON object holding the file name as written in
            // the style. Path is LookupString958 when the file was never resolved; otherwise it is
            // the hash recorded in SortedNames for the full form of the resolved path.
            foreach (var drawing in cached.SourceEntries)
                substitutions[drawing.SourcePath] = JsonConvert.SerializeObject(
                    new
                    {
                        Relative = drawing.TargetPath2,
                        Path = string.IsNullOrWhiteSpace(drawing.StagedPath2)
                            ? LazyStrings.LookupString958()
                            : settings.SortedNames[Path.GetFullPath(
                                drawing.StagedPath2)]
                    });
            // Each pending descriptor maps to its key, followed by the LookupString959 separator
            // and the joined hashes, or paths, of the matching installed fonts.
            foreach (var font in cached.PendingEntries)
                substitutions[font.SheetId2] = font.ToKey() + LazyStrings.LookupString959() + settings.SortedValues[font.ToKey()];
        }
        /// <summary>
        /// Increments RetryCount on every fresh collection, then gathers font names, resolved
        /// paths, search directories and descriptors for either the open document or the snapshot
        /// drawings.
        /// </summary>
        private ExportIndex CollectFontSnapshot(PrintTaskSource source, BatchOutputOptions options)
        {
            RetryCount++;
            var result = new ExportIndex();
            List<KeyValuePair<string, string>> snapshots;
            // For open-document sources, the matching entry must exist, because First throws
            // otherwise. The document is locked while its text styles are scanned twice: first to
            // record names, paths and descriptors, then with identify set to add per-style
            // entries. No repair preview is applied in this path.
            if (source.ReadCurrentDocument)
            {
                var item = entries.First(candidate => candidate.taskSource == source);
                var document = FindOpenDocument(item);
                using (document.LockDocument())
                {
                    // The document folder is recorded as a search directory only when its name is
                    // a rooted path; an unsaved drawing has no folder to add.
                    if (Path.IsPathRooted(document.Name))
                        result.seenIds.Add(Path.GetDirectoryName(document.Name));
                    CollectTextStyleFonts(document.Database, LazyStrings.LookupString960(), result, false, false);
                    CollectTextStyleFonts(document.Database, LazyStrings.LookupString960(), result, true, false);
                }
                return result;
            }
            // With repair enabled, the preferred SHX and big font names, plus seven fixed names,
            // join seenNames so their files are hashed too. A null preference is replaced with the
            // GetString42 fallback.
            if (options.RepairFontsDuringPrint)
                foreach (var name in (new[]
                {
                    options.PreferredShxFont,
                    options.PreferredBigFont,
                    LazyStrings.GetString328(),
                    LazyStrings.GetString329(),
                    LazyStrings.GetString330(),
                    LazyStrings.GetString331(),
                    LazyStrings.GetString332(),
                    LazyStrings.GetString333(),
                    LazyStrings.GetString334()
                }))
                    result.seenNames.Add(name ?? LazyStrings.GetString42());
            // Each pair is a drawing key and a full path. The snapshot itself uses the
            // LookupString960 key; dependencies of the LookupString961 kind use their relative
            // path as key, resolved against the snapshot folder. A null dependency list is treated
            // as empty.
            snapshots = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(LazyStrings.LookupString960(), source.SnapshotPath)
            };
            foreach (var dependency in source.FrozenDependencies
                         ?? new List<FrozenDrawingDependency>())
                if (string.Equals(
                    dependency.Kind,
                    LazyStrings.LookupString961(),
                    StringComparison.OrdinalIgnoreCase))
                    snapshots.Add(new KeyValuePair<string, string>(
                        dependency.RelativePath,
                        Path.GetFullPath(Path.Combine(
                            Path.GetDirectoryName(source.SnapshotPath),
                            dependency.RelativePath))));
            foreach (var snapshot in snapshots)
            {
                // Each drawing folder becomes a search directory that BuildSnapshotResult later
                // combines with unresolved font names.
                result.seenIds.Add(Path.GetDirectoryName(snapshot.Value));
                // The database is created without a default drawing and without a document.
                // CloseInput(true) loads all objects so the file is no longer needed while the
                // styles are read.
                using (var database = new Database(false, true))
                {
                    database.ReadDwgFile(
                        snapshot.Value,
                        FileShare.Read,
                        true,
                        LazyStrings.GetString42());
                    database.CloseInput(true);
                    // The working database is switched so host services such as FindFile resolve
                    // against this drawing. The finally block restores the previous one even if
                    // scanning throws.
                    var previous = HostApplicationServices.WorkingDatabase;
                    HostApplicationServices.WorkingDatabase = database;
                    try
                    {
                        // The first pass records what the drawing references. For the main
                        // snapshot with repair enabled, PreviewTextStyleFix then alters the styles
                        // of this in-memory database. The identifying second pass therefore
                        // records the fonts as they will be after repair.
                        CollectTextStyleFonts(
                            database,
                            snapshot.Key,
                            result,
                            false,
                            options.RepairFontsDuringPrint);
                        if (snapshot.Key == LazyStrings.LookupString960()
                            && options.RepairFontsDuringPrint)
                            TextStyleFixer.PreviewTextStyleFix(
                                database,
                                options.PreferredShxFont,
                                options.PreferredBigFont);
                        CollectTextStyleFonts(
                            database,
                            snapshot.Key,
                            result,
                            true,
                            false);
                    }
                    finally
                    {
                        HostApplicationServices.WorkingDatabase = previous;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Walks every text style record inside an open-close transaction, which needs no commit
        /// for these read-only opens. It records font names and resolved paths, and optionally
        /// identified entries keyed by drawing and style.
        /// </summary>
        private static void CollectTextStyleFonts(
            Database database,
            string drawingId,
            ExportIndex info,
            bool identify,
            bool repair)
        {
            using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
            foreach (ObjectId id in (SymbolTable)transaction.GetObject(
                         database.TextStyleTableId,
                         OpenMode.ForRead))
            {
                var style = (TextStyleTableRecord)transaction.GetObject(
                    id,
                    OpenMode.ForRead);
                // The identity combines drawingId and style name between fixed LookupString962 and
                // LookupString963 markers. This keeps keys from different drawings, or different
                // styles with the same font, apart.
                var identity = LazyStrings.LookupString962() + drawingId + LazyStrings.LookupString963() + style.Name + LazyStrings.LookupString963();
                var files = new[]
                {
                    style.FileName,
                    style.BigFontFileName
                };
                // Index 0 is the main font file and index 1 the big font file; the index picks the
                // LookupString965 or LookupString964 suffix for the entry key. Blank names are
                // skipped.
                for (var index = 0; index < files.Length; index++)
                {
                    var name = files[index] ?? LazyStrings.GetString42();
                    if (string.IsNullOrWhiteSpace(name))
                        continue;
                    info.seenNames.Add(name);
                    var resolved = ResolveFontFile(
                        database,
                        name);
                    // Only resolved paths are recorded here. Unresolved names stay in seenNames so
                    // BuildSnapshotResult can search wider directories for them.
                    if (!string.IsNullOrWhiteSpace(resolved))
                        info.seenPaths.Add(resolved);
                    if (identify)
                        info.SourceEntries.Add(new FontFileEntry
                        {
                            SourcePath = identity
                                       + (index == 0
                                           ? LazyStrings.LookupString965()
                                           : LazyStrings.LookupString964()),
                            TargetPath2 = name,
                            StagedPath2 = resolved
                        });
                }
                // A style with a non-blank typeface yields a descriptor carrying the typeface with
                // its bold and italic flags. Because styles are scanned twice per drawing,
                // SheetEntries gets duplicates, which BuildSnapshotResult removes by grouping on
                // ToKey.
                var font = style.Font;
                if (!string.IsNullOrWhiteSpace(font.TypeFace))
                {
                    var descriptor = new CacheKeyParts
                    {
                        SheetId2 = identity + LazyStrings.LookupString966(),
                        SourceGuid = font.TypeFace,
                        ReadCurrent = font.Bold,
                        IncludeWarnings = font.Italic
                    };
                    info.SheetEntries.Add(descriptor);
                    if (identify)
                        info.PendingEntries.Add(descriptor);
                }
                // Under repair, an extra descriptor with the LookupString967 typeface and this
                // style's bold and italic flags is added without a SheetId2. Its matching fonts
                // are hashed into the Label, but no map entry is produced for it.
                if (repair)
                    info.SheetEntries.Add(new CacheKeyParts
                    {
                        SourceGuid = LazyStrings.LookupString967(),
                        ReadCurrent = font.Bold,
                        IncludeWarnings = font.Italic
                    });
            }
        }
        /// <summary>
        /// Tries each FileLocator candidate in turn. A rooted existing candidate is returned
        /// directly; otherwise the host FindFile is asked, and exceptions from it just move on to
        /// the next candidate. Returns null when nothing resolves, and database may be null.
        /// </summary>
        private static string ResolveFontFile(Database database, string fileName)
        {
            foreach (var candidate in FileLocator.CandidateNames(fileName))
            {
                if (Path.IsPathRooted(candidate) && File.Exists(candidate))
                    return Path.GetFullPath(candidate);
                try
                {
                    var resolved = HostApplicationServices.Current.FindFile(
                        candidate,
                        database,
                        FindFileHint.Default);
                    if (!string.IsNullOrWhiteSpace(resolved) && File.Exists(resolved))
                        return Path.GetFullPath(resolved);
                }
                catch { }
            }
            return null;
        }
        /// <summary>
        /// Hashes every font file that could be used and matches typeface descriptors to installed
        /// fonts. The Label serializes the roots, the hashes and the matches, so any change in them
        /// yields a different Label.
        /// </summary>
        private static SnapshotResult BuildSnapshotResult(
            ExportIndex info)
        {
            var result = new SnapshotResult();
            var roots = ReadAcadSetting(LazyStrings.LookupString968());
            var systemFonts = TextStyleFixer.GetFontStoreFolder();
            var preferred = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                LazyStrings.LookupString969());
            // Search directories are the LookupString968 setting split on semicolons, then the
            // drawing folders, then the Windows Fonts folder. Blanks are dropped, surrounding
            // spaces and quotes trimmed, and case-insensitive duplicates removed.
            var directories = roots.Split(';')
                .Concat(info.seenIds)
                .Concat(new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts) })
                .Where(directory => !string.IsNullOrWhiteSpace(directory))
                .Select(directory => directory.Trim().Trim('"'))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Ignores blank or missing paths and hashes each full path at most once, so repeated
            // candidates cost nothing extra.
            System.Action<string> add = value =>
            {
                if (string.IsNullOrWhiteSpace(value) || !File.Exists(value))
                    return;
                var fullPath = Path.GetFullPath(value);
                if (!result.SortedNames.ContainsKey(fullPath))
                    result.SortedNames[fullPath] = PrintSourceIdentity.Capture(fullPath).Sha256;
            };

            foreach (var path in info.seenPaths)
                add(path);
            // Only names that are neither an existing file nor a rooted path are searched. A
            // relative name that happens to exist from the current directory, or a rooted name
            // that is missing, is skipped here.
            foreach (var name in info.seenNames.Where(name =>
                         !File.Exists(name)
                         && !Path.IsPathRooted(name)))
            {
                // Every hit is hashed rather than just the first, so any copy the host might pick
                // up from the font store, the application LookupString969 folder, the search
                // directories or FindFile affects the Label.
                foreach (var candidate in FileLocator.EnumerateCandidates(
                             name,
                             systemFonts,
                             preferred))
                    add(candidate);
                foreach (var candidate in FileLocator.CandidateNames(name))
                {
                    if (Path.IsPathRooted(candidate))
                    {
                        add(candidate);
                        continue;
                    }
                    foreach (var directory in directories)
                        add(Path.Combine(directory, candidate));
                }
                add(ResolveFontFile(null, name));
            }
            var mappings = ReadFontRegistry();
            // Descriptors are deduplicated by ToKey ignoring case, keeping the first of each
            // group.
            foreach (var font in info.SheetEntries
                         .GroupBy(
                             font => font.ToKey(),
                             StringComparer.OrdinalIgnoreCase)
                         .Select(group => group.First()))
            {
                var candidates = FindMatchingFonts(
                    mappings,
                    font.SourceGuid,
                    font.ReadCurrent,
                    font.IncludeWarnings);
                foreach (var address in candidates)
                    add(address);
                // Example: two registry matches where only the first file exists on disk give the
                // first file's hash, the LookupString959 separator, then the second raw path. No
                // match at all gives LookupString958.
                result.SortedValues[font.ToKey()] = candidates.Count == 0
                    ? LazyStrings.LookupString958()
                    : string.Join(
                        LazyStrings.LookupString959(),
                        candidates.Select(path =>
                            result.SortedNames.TryGetValue(Path.GetFullPath(path), out var hash)
                                ? hash
                                : path));
            }
            result.Label = JsonConvert.SerializeObject(new
            {
                Roots = roots,
                Dependencies = result.SortedNames,
                Descriptor = result.SortedValues
            });
            return result;
        }

        /// <summary>
        /// Reads the font list under the LookupString970 key from HKLM, then HKCU. A value name
        /// present in both ends up with the HKCU path, and only string values count.
        /// </summary>
        private static Dictionary<string, string> ReadFontRegistry()
        {
            var result = new Dictionary<string, string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (var root in new[]
            {
                Registry.LocalMachine,
                Registry.CurrentUser
            })
            using (var key = root.OpenSubKey(LazyStrings.LookupString970(), false))
            {
                if (key == null)
                    continue;
                foreach (var valueName in key.GetValueNames())
                {
                    var value = key.GetValue(valueName) as string;
                    if (string.IsNullOrWhiteSpace(value))
                        continue;
                    // Environment variables are expanded first. A value that is still relative is
                    // taken as a file name inside the Windows Fonts folder.
                    value = Environment.ExpandEnvironmentVariables(
                        value);
                    result[valueName] = Path.IsPathRooted(value)
                        ? value
                        : Path.Combine(
                            Environment.GetFolderPath(
                                Environment.SpecialFolder.Fonts),
                            value);
                }
            }
            return result;
        }

        /// <summary>
        /// Selects registry paths whose value name starts with the family and whose presence of
        /// "Bold" and "Italic" matches the requested flags. The result is deduplicated and sorted
        /// so the order is stable between runs.
        /// </summary>
        private static List<string> FindMatchingFonts(
            Dictionary<string, string> mappings,
            string family,
            bool bold,
            bool italic)
        {
            // Example: family "Arial" with bold set and italic clear matches "Arial Bold
            // (TrueType)" but not "Arial Bold Italic (TrueType)". Because the test is a prefix
            // match, any family name beginning with "Arial" and containing "Bold" also qualifies.
            var result = mappings
                .Where(pair => pair.Key.StartsWith(family, StringComparison.OrdinalIgnoreCase)
                    && (pair.Key.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0) == bold
                    && (pair.Key.IndexOf("Italic", StringComparison.OrdinalIgnoreCase) >= 0) == italic)
                .Select(pair => pair.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // When a bold or italic variant has no match, the search retries once for the regular
            // face. The retry passes both flags clear, so it cannot recurse further.
            if (result.Count == 0
                && (bold || italic))
                return FindMatchingFonts(mappings, family, false, false);
            return result;
        }

        /// <summary>
        /// Returns a rooted existing value unchanged. Otherwise it tries each directory of the
        /// named setting, then applicationValue, each trimmed of spaces and quotes, and finally
        /// host FindFile. A FindFile result is not checked for existence here; BuildFontMapJson
        /// checks it with File.Exists.
        /// </summary>
        private static string ResolveFilePath(
            string value,
            string cadValue,
            string applicationValue)
        {
            if (Path.IsPathRooted(value) && File.Exists(value))
                return value;
            foreach (var directory in ReadAcadSetting(cadValue).Split(';')
                .Concat(new[] { applicationValue }))
            {
                if (string.IsNullOrWhiteSpace(directory))
                    continue;
                var candidate = Path.Combine(
                    directory.Trim().Trim('"'),
                    value);
                if (File.Exists(candidate))
                    return candidate;
            }
            try
            {
                return HostApplicationServices.Current.FindFile(
                    value,
                    HostApplicationServices.WorkingDatabase,
                    FindFileHint.Default);
            }
            catch
            {
                return LazyStrings.GetString42();
            }
        }

        /// <summary>
        /// Inside the AutoCAD process, the four known setting names are mapped to native
        /// environment names and read through acedGetEnv. The value is accepted only when the call
        /// returns 5100 and the buffer is non-empty. Outside the process, the reflection-based
        /// ReadAcadProperty is used instead.
        /// </summary>
        private static string ReadAcadSetting(string name)
        {
            if (IsAcadProcess())
            {
                var nativeName = name == LazyStrings.LookupString950()
                    ? LazyStrings.LookupString974()
                    : name == LazyStrings.LookupString952()
                        ? LazyStrings.LookupString973()
                        : name == LazyStrings.LookupString956()
                            ? LazyStrings.LookupString972()
                            : name == LazyStrings.LookupString968()
                                ? LazyStrings.LookupString971()
                                : LazyStrings.GetString42();
                if (nativeName.Length > 0)
                {
                    // The buffer capacity and the size passed to acedGetEnv are both 32768, so the
                    // native call is told exactly how much room it has.
                    var buffer = new StringBuilder(32768);
                    try
                    {
                        if (acedGetEnv(
                                nativeName,
                                buffer,
                                (nuint)32768) == 5100
                            && buffer.Length > 0)
                            return buffer.ToString();
                    }
                    catch (DllNotFoundException) { }
                    catch (EntryPointNotFoundException) { }
                }
                // When the native read fails or the entry point is missing, each known name falls
                // back to a folder derived from the installers or, for LookupString968, the
                // LookupString975 system variable. Unknown names get the GetString42 fallback.
                var result = PlotterConfigInstaller.GetPlotterFolder();
                if (name == LazyStrings.LookupString950())
                    return result;
                if (name == LazyStrings.LookupString952())
                    return Path.Combine(result, LazyStrings.LookupString953());
                if (name == LazyStrings.LookupString956())
                    return PlotStyleInstaller.GetPlotStyleFolder();
                if (name == LazyStrings.LookupString968())
                {
                    try
                    {
                        return Convert.ToString(
                            Autodesk.AutoCAD.ApplicationServices.Core.Application
                                .GetSystemVariable(LazyStrings.LookupString975()))
                            ?? LazyStrings.GetString42();
                    }
                    catch
                    {
                        return LazyStrings.GetString42();
                    }
                }
                return LazyStrings.GetString42();
            }
            return ReadAcadProperty(name);
        }

        /// <summary>
        /// Compares the current process name with LookupString976 ignoring case, disposing the
        /// Process object afterwards.
        /// </summary>
        private static bool IsAcadProcess()
        {
            using (var process = System.Diagnostics.Process.GetCurrentProcess())
            {
                return string.Equals(
                    process.ProcessName,
                    LazyStrings.LookupString976(),
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// NoInlining keeps this body, and the AutoCAD application types it touches, from being
        /// folded into ReadAcadSetting, so they are only used when this method actually runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ReadAcadProperty(string name)
        {
            try
            {
                // Walks the late-bound chain from the application object through the
                // LookupString977 and LookupString978 properties to the property called name. Any
                // failure along the chain yields the GetString42 fallback.
                var application = Autodesk.AutoCAD.ApplicationServices.Application
                    .AcadApplication;
                var preferences = application.GetType().InvokeMember(
                    LazyStrings.LookupString977(),
                    BindingFlags.GetProperty,
                    null,
                    application,
                    null);
                var files = preferences.GetType().InvokeMember(
                    LazyStrings.LookupString978(),
                    BindingFlags.GetProperty,
                    null,
                    preferences,
                    null);
                return Convert.ToString(files.GetType().InvokeMember(
                        name,
                        BindingFlags.GetProperty,
                        null,
                        files,
                        null))
                    ?? LazyStrings.GetString42();
            }
            catch
            {
                return LazyStrings.GetString42();
            }
        }

        /// <summary>
        /// Compares the scheme built from the current form with the incoming one and checks the
        /// incoming scheme's device and style against those installed. It shows both results in a
        /// modal dialog and applies the scheme only when the user confirms. Calls made while busy
        /// are ignored.
        /// </summary>
        private void ShowSchemeDialog(PrintScheme scheme)
        {
            if (isBusy)
                return;
            try
            {
                var stored = BuildSchemeFromForm(LogFolder);
                var parameters = PrintSchemeStore.DiffSchemes(stored, scheme);
                var deviceList = PlotSettingsValidator.Current
                    .GetPlotDeviceList()
                    .Cast<string>();
           var styleList = PlotSettingsValidator.Current
                    .GetPlotStyleSheetList()
                    .Cast<string>();
                var companions = PrintSchemeStore.FindPlotIssues(
                    scheme,
                    deviceList,
                    styleList);
                // The dialog is disposed in the finally block, including on the early return when
                // the user cancels.
                var dialog = new Form
                {
                    Text = LazyStrings.LookupString979() + scheme.Name,
                    Width = 780,
                    Height = 520,
                    StartPosition = FormStartPosition.CenterParent,
                    Font = ControlFactory.CreateFont(9f, FontStyle.Regular),
                    BackColor = ControlFactory.PageBackColor,
                    AutoScaleMode = AutoScaleMode.Dpi,
                    AutoScaleDimensions = new SizeF(96F, 96F),
                    Icon = Icon
                };
                try
                {
                var panel = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    Padding = new Padding(16),
                    RowCount = 3,
                    ColumnCount = 1
                };
                panel.RowStyles.Add(
                    new RowStyle(SizeType.AutoSize));
                panel.RowStyles.Add(
                    new RowStyle(SizeType.Percent, 100));
                panel.RowStyles.Add(
                    new RowStyle(SizeType.AutoSize));
                // With plot issues, the label lists their messages joined by the GetString27
                // separator in the error colour; without issues it shows LookupString980.
                var status = ControlFactory.CreateLabel(
                    companions.Count > 0
                        ? string.Join(
                            LazyStrings.GetString27(),
                            companions.Select(item => item.Message))
                        : LazyStrings.LookupString980(),
                    10,
                    false,
                    companions.Count > 0
                        ? ControlFactory.ErrorColor
                        : ControlFactory.TextDark);
                status.Dock = DockStyle.Fill;
                status.Margin = new Padding(0, 0, 0, 12);
                panel.Controls.Add(status, 0, 0);
                var grid = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    AllowUserToAddRows = false,
                    AllowUserToDeleteRows = false,
                    ReadOnly = true,
                    RowHeadersVisible = false,
                    AutoSizeColumnsMode =
                        DataGridViewAutoSizeColumnsMode.Fill,
                    ScrollBars = ScrollBars.Vertical
                };
                ControlFactory.StyleGrid(grid);
                grid.Columns.Add(
                    LazyStrings.LookupString981(),
                    LazyStrings.LookupString982());
                grid.Columns.Add(
                    LazyStrings.LookupString983(),
                    LazyStrings.LookupString984());
                grid.Columns.Add(
                    LazyStrings.LookupString985(),
                    LazyStrings.LookupString986());
                // Each changed field becomes a row with its localized label and the before and
                // after values translated by ResolveOptionValue.
                foreach (var parameter in parameters)
                    grid.Rows.Add(
                        LocalizeFontLabel(parameter.Field),
                        ResolveOptionValue(
                            parameter.Field,
                            parameter.Before),
                        ResolveOptionValue(
                            parameter.Field,
                            parameter.After));
                panel.Controls.Add(grid, 0, 1);
                var buttons = new FlowLayoutPanel
                {
                    AutoSize = true,
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(0, 12, 0, 0)
                };
                // The confirm button only changes its caption when issues exist; it still returns
                // OK, so a scheme with issues can still be applied.
                var saveAs = CreateActionButton(
                    companions.Count > 0
                        ? LazyStrings.LookupString988()
                        : LazyStrings.LookupString987(),
                    null,
                    true,
                    190);
                saveAs.DialogResult = DialogResult.OK;
                var cancel = CreateActionButton(
                    LazyStrings.LookupString989(),
                    null,
                    false,
                    90);
                cancel.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(saveAs);
                buttons.Controls.Add(cancel);
                panel.Controls.Add(buttons, 0, 2);
                dialog.Controls.Add(panel);
                dialog.CancelButton = cancel;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                }
                finally { if (dialog != null) ((IDisposable)dialog).Dispose(); }
                // isLoading is cleared in finally, so it is reset even if LoadSchemeIntoForm or
                // PrepareForStorage throws. The merged scheme is loaded, while BackupScheme keeps
                // the incoming scheme as prepared for storage.
                isLoading = true;
                try
                {
                    LoadSchemeIntoForm(
                        PrintSchemeStore.MergeSchemes(
                            stored,
                            scheme));
                    BackupScheme = PrintSchemeStore.PrepareForStorage(scheme);
                }
                finally
                {
                    isLoading = false;
                }
                // Views are refreshed and settings saved only after a successful load. The log
                // line records the scheme name, the number of changed fields and whether issues
                // were present.
                RefreshViews();
                SaveQuietly();
                LogMessage(LazyStrings.LookupString990()
                    + scheme.Name
                    + LazyStrings.LookupString991()
                    + parameters.Count
                    + LazyStrings.LookupString992()
                    + (companions.Count > 0
                        ? LazyStrings.LookupString994()
                        : LazyStrings.LookupString993()));
            }
            catch (Exception error)
            {
                ShowError(LazyStrings.LookupString995(), error);
            }
        }

        /// <summary>
        /// Maps a field name to its display label, returning unknown names unchanged. The table is
        /// built on every call, and indexer initializers overwrite rather than throw if two keys
        /// coincide.
        /// </summary>
        private static string LocalizeFontLabel(string name)
        {
            var names = new Dictionary<string, string>
            {
                [LazyStrings.LookupString996()] = LazyStrings.LookupString997(),
                [LazyStrings.LookupString998()] = LazyStrings.GetString145(),
                [LazyStrings.LookupString999()] = LazyStrings.LookupString1000(),
                [LazyStrings.LookupString1001()] = LazyStrings.GetString139(),
                [LazyStrings.LookupString1002()] = LazyStrings.GetString140(),
                [LazyStrings.LookupString1003()] = LazyStrings.LookupString1004(),
                [LazyStrings.LookupString1005()] = LazyStrings.LookupString1006(),
                [LazyStrings.LookupString1007()] = LazyStrings.LookupString1008(),
                [LazyStrings.LookupString1009()] = LazyStrings.LookupString1010(),
                [LazyStrings.LookupString1011()] = LazyStrings.LookupString1012(),
                [LazyStrings.LookupString1013()] = LazyStrings.LookupString1014(),
                [LazyStrings.LookupString1015()] = LazyStrings.LookupString1016(),
                [LazyStrings.LookupString1017()] = LazyStrings.LookupString1018(),
                [LazyStrings.LookupString1019()] = LazyStrings.GetString315(),
                [LazyStrings.LookupString1020()] = LazyStrings.LoadString734(),
                [LazyStrings.LookupString1021()] = LazyStrings.GetString151(),
                [LazyStrings.LookupString1022()] = LazyStrings.GetString150(),
                [LazyStrings.LookupString1023()] = LazyStrings.LookupString1024(),
                [LazyStrings.LookupString1025()] = LazyStrings.LookupString1026(),
                [LazyStrings.LookupString1027()] = LazyStrings.LookupString1028(),
                [LazyStrings.LookupString1029()] = LazyStrings.LookupString1030(),
                [LazyStrings.LookupString1031()] = LazyStrings.LookupString1032(),
                [LazyStrings.LookupString1033()] = LazyStrings.LookupString1034(),
                [LazyStrings.LookupString1035()] = LazyStrings.LookupString1036(),
                [LazyStrings.LookupString1037()] = LazyStrings.LookupString1038(),
                [LazyStrings.LookupString1039()] = LazyStrings.LookupString1040(),
                [LazyStrings.LookupString1041()] = LazyStrings.LookupString1042(),
                [LazyStrings.LookupString1043()] = LazyStrings.LookupString1044(),
                [LazyStrings.LookupString1045()] = LazyStrings.LookupString1046(),
                [LazyStrings.LookupString1047()] = LazyStrings.LookupString1048(),
                [LazyStrings.LookupString1049()] = LazyStrings.LoadString786(),
                [LazyStrings.LookupString1050()] = LazyStrings.LookupString1051(),
                [LazyStrings.LookupString1052()] = LazyStrings.LookupString1053(),
                [LazyStrings.LookupString1054()] = LazyStrings.GetString370(),
                [LazyStrings.LookupString1055()] = LazyStrings.LookupString1056(),
                [LazyStrings.LookupString1057()] = LazyStrings.LookupString1058(),
                [LazyStrings.LookupString1059()] = LazyStrings.LookupString1060(),
                [LazyStrings.LookupString1061()] = LazyStrings.LookupString1062(),
                [LazyStrings.LookupString1063()] = LazyStrings.LookupString1064(),
                [LazyStrings.LookupString1065()] = LazyStrings.GetString316()
            };
            return names.TryGetValue(name, out var result)
                ? result
                : name;
        }

        /// <summary>
        /// Two special values are translated first. A non-integer is returned as is, with blank
        /// shown as LookupString1080. An integer indexes the choice list of five specific fields.
        /// Example: "2" for the LookupString1020 field gives GetString151, while "3" or "-1" return
        /// the raw text.
        /// </summary>
        private static string ResolveOptionValue(string name, string value)
        {
            if (value == LazyStrings.LookupString1066())
                return LazyStrings.LookupString1067();
            if (value == LazyStrings.LookupString1068())
                return LazyStrings.GetString220();
            int index;
            if (!int.TryParse(value, out index))
                return string.IsNullOrWhiteSpace(value)
                    ? LazyStrings.LookupString1080()
                    : value;
            var choices = name == LazyStrings.LookupString1020()
                ? new[]
                {
                    LazyStrings.GetString149(),
                    LazyStrings.GetString150(),
                    LazyStrings.GetString151()
                }
                : name == LazyStrings.LookupString999()
                    ? new[]
                    {
                        LazyStrings.GetString137(),
                        LazyStrings.GetString138()
                    }
                    : name == LazyStrings.LookupString1023()
                        ? new[]
                        {
                            LazyStrings.LookupString1077(),
                            LazyStrings.LookupString1078(),
                            LazyStrings.LookupString1079()
                        }
                        : name == LazyStrings.LookupString1049()
                            ? new[]
                            {
                                LazyStrings.LookupString1071(),
                                LazyStrings.LookupString1072(),
                                LazyStrings.LookupString1073(),
                                LazyStrings.LookupString1074(),
                                LazyStrings.LookupString1075(),
                                LazyStrings.LookupString1076()
                            }
                            : name == LazyStrings.LookupString1050()
                                ? new[]
                                {
                                    LazyStrings.LookupString1069(),
                                    LazyStrings.LookupString1070()
                                }
                                : null;
            return choices == null || index < 0 || index >= choices.Length
                ? value
                : choices[index];
        }

        /// <summary>
        /// Requires a free form, granted access and an active drawing. It adds the active drawing
        /// through OpenFileCore, then opens the review for whichever entry maps to that open
        /// document, doing nothing more if none does.
        /// </summary>
        private void OnPrintClick(object sender, EventArgs eventArgs)
        {
            if (isBusy
                || !ValidateAccess(
                    LazyStrings.GetString14(),
                    LazyStrings.LookupString1081()))
                return;
            var document = Autodesk.AutoCAD.ApplicationServices.Core
                .Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                MessageBox.Show(
                    this,
                    LazyStrings.LookupString1082(),
                    LazyStrings.LookupString1081());
                return;
            }
            try
            {
                OpenFileCore(
                    document.Name,
                    null,
                    document,
                    true);
                var added = entries.FirstOrDefault(item =>
                    FindOpenDocument(item) == document);
                if (added != null)
                    ShowReview(document, added, false);
            }
            catch (Exception error)
            {
                ShowError(LazyStrings.LookupString1083(), error);
            }
        }

        /// <summary>
        /// Lets the user pick several files at once and passes every chosen name to AddFiles;
        /// cancelling changes nothing.
        /// </summary>
        private void OnBrowseFilesClick(object sender, EventArgs eventArgs)
        {
            if (isBusy
                || !ValidateAccess(
                    LazyStrings.GetString17(),
                    LazyStrings.LookupString1084()))
                return;
            using (var dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = LazyStrings.LookupString1085();
                dialog.Multiselect = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                AddFiles(dialog.FileNames, null);
            }
        }
    }
}
