/*
 * Groups the selected sheets of a PDF print task into output requests and gives each request one
 * unique absolute file path before anything is plotted. Create validates the document, maps
 * sources by guid, resolves each sheet's output directory and builds a group key from the split
 * mode. The first sheet of a group reserves its path, and later sheets of that group only append
 * their id and display identity. ValidateOutputs rechecks those requests against the disk.
 * PlanKeys hashes plan and sheet data into a cache key, and GridIndex buckets points into square
 * cells for neighbourhood lookups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using App.BatchPrint;
using CadBatchPrint.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resources;

namespace AcadPlotTools
{
    /// <summary>Print plan with one request for each output group.</summary>
    public sealed class PrintPlan
    {
        /// <summary>
        /// One request per distinct group key, in the order the groups are first met; each
        /// request's Files and Names lists grow together, so they stay parallel.
        /// </summary>
        public List<BatchRequest> Entries = new List<BatchRequest>();
        /// <summary>
        /// Set only after every selected sheet has been placed, so a plan that throws partway never
        /// reports a count.
        /// </summary>
        public int SheetCount;

        /// <summary>Builds and validates the complete plan before the plotter is touched.</summary>
        public static PrintPlan Create(PrintTaskDocument document, IDictionary<string, SheetLayout> layoutsBySheetId,
            Func<string, bool> pathExists = null)
        {
            if (document == null) throw new ArgumentNullException(LazyStrings.Ut());
            if (document.Settings == null)
                throw new ArgumentException(LazyStrings.WB(), LazyStrings.Ut());
            if (document.OutputKind != PrintTaskOutputKind.Pdf)
                throw new ArgumentException(
                    LazyStrings.Wb(),
                    LazyStrings.Ut());
            // Modes: 0 groups per source, 1 per sheet, 2 to 4 by paper size or scale inside one
            // directory, 5 into a single output; any other value is rejected before any sheet is
            // read.
            int splitMode = document.Settings.PdfSplitMode;
            if (splitMode < 0 || splitMode > 5)
                throw new ArgumentOutOfRangeException(
                    LazyStrings.WC(), LazyStrings.Wc());

            var plan = new PrintPlan();
            // Null and unselected sheets are dropped, and OrderBy is stable, so sheets with equal
            // Order keep their document order; the 1-based index used later counts positions in
            // this list.
            var selected = (document.Sheets ?? new List<PrintTaskSheet>())
                .Where(sheet => sheet != null && sheet.Selected)
                .OrderBy(sheet => sheet.Order)
                .ToList();
            // An empty selection returns an empty plan before the layout map is checked, so a null
            // map is accepted in that case.
            if (selected.Count == 0) return plan;
            if (layoutsBySheetId == null)
                throw new ArgumentNullException(LazyStrings.WD());
            // Sheet ids key the layout lookup and end up in request Files, so they must be
            // non-blank and distinct under ordinal comparison.
            if (selected.Any(sheet => String.IsNullOrWhiteSpace(sheet.SheetId)) ||
                selected.Select(sheet => sheet.SheetId).Distinct(StringComparer.Ordinal).Count() != selected.Count)
                throw new ArgumentException(LazyStrings.Wd(), LazyStrings.Ut());

            // Sources with a blank guid are skipped rather than rejected, so a sheet that points
            // at one fails later with the missing-source error.
            var sourcesByGuid = new Dictionary<string, PrintTaskSource>(StringComparer.Ordinal);
            foreach (var source in document.Sources ?? new List<PrintTaskSource>())
            {
                if (source == null || string.IsNullOrWhiteSpace(source.SourceGuid)) continue;
                if (sourcesByGuid.ContainsKey(source.SourceGuid))
                    throw new ArgumentException(LazyStrings.WE(), LazyStrings.Ut());
                sourcesByGuid.Add(source.SourceGuid, source);
            }
            // With an explicit output root and preserved structure, sources can resolve to
            // different subfolders, which the single-output mode cannot hold, so that combination
            // is refused up front.
            if (splitMode == 5 &&
                !document.Settings.UseSourceDirectory &&
                document.Settings.PreserveDirectoryStructure)
                throw new ArgumentException(
                    LazyStrings.We(),
                    LazyStrings.Ut());

            var groups = new Dictionary<string, BatchRequest>(StringComparer.Ordinal);
            // Paths handed out earlier in this plan, compared case-insensitively, so two groups
            // never get the same file even though neither exists on disk yet.
            var reservedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The file-versus-directory probe below runs only with the default disk check; a
            // caller-supplied predicate keeps that probe off the disk.
            var usesDefaultCheck = pathExists == null;
            pathExists = pathExists ?? new Func<string, bool>(PathExists);
            string firstDirectory = null;
            int index = 0;
            foreach (var sheet in selected)
            {
                index++;
                PrintTaskSource source;
                // Dictionary lookups throw on a null key, so a null SourceGuid is replaced first
                // and then fails through the normal not-found error.
                if (!sourcesByGuid.TryGetValue(sheet.SourceGuid ?? LazyStrings.GetString42(), out source))
                    throw new ArgumentException(
                        LazyStrings.WF() + sheet.SheetId,
                        LazyStrings.Ut());

                SheetLayout layout;
                if (!layoutsBySheetId.TryGetValue(sheet.SheetId, out layout) || layout == null)
                    throw new ArgumentException(
                        LazyStrings.Wf() + sheet.SheetId,
                        LazyStrings.WD());

                // Validate sheet geometry before path grouping.
                RequirePositiveFinite(layout.Paper.Width, LazyStrings.WG());
                RequirePositiveFinite(layout.Paper.Height, LazyStrings.Wg());
                string outputDirectory = ResolveOutputDirectory(document.Settings, source);
                // A file sitting where the output directory should be would make every path in it
                // unusable, so this is reported per sheet before grouping.
                if (usesDefaultCheck && File.Exists(outputDirectory)) throw new IOException(LazyStrings.WH() + outputDirectory);
                string canonicalStem = GetSourceStem(source);
                string groupKey, baseName;
                BatchRequest request;
                if (splitMode == 0)
                {
                    // Mode 0 keys by source guid, so all sheets of one drawing share a file named
                    // after its stem.
                    groupKey = LazyStrings.Wh() + source.SourceGuid;
                    baseName = canonicalStem;
                }
                else if (splitMode == 1)
                {
                    groupKey = LazyStrings.WI() + sheet.SheetId;
                    // Mode 1 gives every sheet its own group and names it from the template, using
                    // SpaceName when LayoutName is blank.
                    baseName = FileNameBuilder.BuildFileName(document.Settings.SinglePdfNameTemplate, canonicalStem, index, sheet.DrawingNumber, sheet.DrawingName, layout.FormatSize, string.IsNullOrWhiteSpace(sheet.LayoutName) ? sheet.SpaceName : sheet.LayoutName);
                }
                else if (splitMode == 5)
                {
                    // The first sheet fixes the directory, and every later sheet must resolve to
                    // the same one, compared case-insensitively.
                    if (firstDirectory == null)
                        firstDirectory = outputDirectory;
                    else if (!string.Equals(firstDirectory, outputDirectory, StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException(
                            LazyStrings.Wi(),
                            LazyStrings.Ut());
                    groupKey = LazyStrings.WJ();
                    baseName = GetDocumentName(document);
                }
                else
                {
                    string sizeKey;
                    // Mode 2 keys on height alone and mode 3 on width and height, each rounded to
                    // 3 decimals, so heights of 297.0004 and 296.9996 both become 297 and share a
                    // file.
                    if (splitMode == 2)
                        sizeKey = LazyStrings.Pq() + FormatNumber(layout.Paper.Height, 3) + LazyStrings.PR();
                    else if (splitMode == 3)
                        sizeKey = FormatNumber(layout.Paper.Width, 3) + LazyStrings.Wj() + FormatNumber(layout.Paper.Height, 3) + LazyStrings.PR();
                    else
                    {
                        // The scale goes into the key with 6 decimals, so two layouts
                        // differing only beyond that rounding share one output.
                        RequirePositiveFinite(layout.Scale, LazyStrings.WK());
                        sizeKey = LazyStrings.PS() + FormatNumber(layout.Scale, 6);
                    }
                    // The directory is upper-cased inside the key, so spellings differing only in
                    // case share a group; the directory is part of the key so equal sizes in
                    // different folders stay apart.
                    groupKey = LazyStrings.Wk() + outputDirectory.ToUpperInvariant() + LazyStrings.LookupString959() + sizeKey;
                    baseName = GetDocumentName(document) + LazyStrings.GetString61() + sizeKey;
                }
                // Only the first sheet of a group creates the request and picks its path; later
                // sheets just append.
                if (!groups.TryGetValue(groupKey, out request))
                {
                    string candidatePath = Path.GetFullPath(Path.Combine(outputDirectory, BuildSafeStem(baseName) + LazyStrings.LoadString855()));
                    // The predicate treats both reserved and existing paths as taken, so the
                    // unique name avoids files on disk and names already given in this plan.
                    string outputPath = FileNameHelper.GetUniqueFileName(candidatePath, path => reservedPaths.Contains(path) || pathExists(path));
                    reservedPaths.Add(outputPath);
                    request = new BatchRequest { Title = outputPath };
                    groups.Add(groupKey, request);
                    plan.Entries.Add(request);
                }
                // Files and Names are appended as a pair; ValidateOutputs rejects any request
                // where their counts differ.
                request.Files.Add(sheet.SheetId);
                request.Names.Add(BuildSheetIdentity(sheet, index));
            }
            plan.SheetCount = selected.Count;
            return plan;
        }

        /// <summary>Revalidates output identity and collision invariants.</summary>
        public void ValidateOutputs(Func<string, bool> pathExists = null)
        {
            // Every request must have a well-formed absolute title, at least one file and matching
            // Files and Names counts; then each full path must be unseen in this plan and absent
            // on disk, so running this after the outputs have been written throws.
            pathExists = pathExists ?? new Func<string, bool>(PathExists);
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var request in Entries)
            {
                if (request == null || string.IsNullOrWhiteSpace(request.Title) || !IsAbsoluteLocalPath(request.Title) ||
                    request.Files == null || request.Names == null || request.Files.Count == 0 ||
                    request.Files.Count != request.Names.Count)
                    throw new InvalidDataException(LazyStrings.WL());
                string fullPath = Path.GetFullPath(request.Title);
                if (!seenPaths.Add(fullPath) || pathExists(fullPath))
                    throw new IOException(LazyStrings.Wl() + fullPath);
            }
        }

        /// <summary>
        /// With UseSourceDirectory the drawing's own folder is used and a source without an
        /// absolute original path is an error. Otherwise the output root is used, and with
        /// preserved structure the source's path below its root is mirrored: root D:\Src, original
        /// D:\Src\A\B\x.dwg, output E:\Out gives sourceDirectory D:\Src\A\B, prefix D:\Src\,
        /// relative A\B and result E:\Out\A\B.
        /// </summary>
        private static string ResolveOutputDirectory(PrintScheme settings, PrintTaskSource source)
        {
            string sourceDirectory = GetSourceDirectory(source);
            if (settings.UseSourceDirectory)
            {
                if (sourceDirectory == null)
                    throw new ArgumentException(LazyStrings.WM() + GetSourceStem(source) + LazyStrings.Wm());
                return sourceDirectory;
            }
            if (String.IsNullOrWhiteSpace(settings.OutputDirectory) || !IsAbsoluteLocalPath(settings.OutputDirectory))
                throw new ArgumentException(LazyStrings.WN());
            string outputRoot = Path.GetFullPath(settings.OutputDirectory);
            // Without structure preservation, a usable source directory or a source root, there is
            // nothing to mirror and the root itself is returned.
            if (!settings.PreserveDirectoryStructure || sourceDirectory == null || String.IsNullOrWhiteSpace(source.SourceRoot))
                return outputRoot;
            if (!IsAbsoluteLocalPath(source.SourceRoot))
                throw new ArgumentException(LazyStrings.Wn());
            string sourceRoot = Path.GetFullPath(source.SourceRoot);
            if (PathEquals(sourceRoot, sourceDirectory))
                return outputRoot;
            // The separator is appended so that a root of D:\Src does not claim D:\Src2\x as one
            // of its subfolders.
            string prefix = sourceRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            if (!sourceDirectory.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(LazyStrings.WO() + source.DisplayName);
            string relative = sourceDirectory.Substring(prefix.Length);
            return Path.GetFullPath(Path.Combine(outputRoot, relative));
        }

        private static string GetSourceDirectory(PrintTaskSource source)
        {
            // Null means the source has no absolute original path, which callers treat as "no
            // source directory".
            if (String.IsNullOrWhiteSpace(source.OriginalPath) || !IsAbsoluteLocalPath(source.OriginalPath)) return null;
            return Path.GetDirectoryName(Path.GetFullPath(source.OriginalPath));
        }

        /// <summary>Normalized equality check for preserved source roots and resolved source directories.</summary>
        private static bool PathEquals(string left, string right)
        {
            // Trailing separators are trimmed so D:\Src and D:\Src\ compare equal, ignoring case.
            string leftTrimmed = left.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string rightTrimmed = right.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return StringComparer.OrdinalIgnoreCase.Equals(leftTrimmed, rightTrimmed);
        }

        private static string GetSourceStem(PrintTaskSource source)
        {
            // The original path is preferred over the display name, and a fixed fallback stem
            // covers the case where neither yields a file name.
            string raw = !String.IsNullOrWhiteSpace(source.OriginalPath) ? source.OriginalPath : source.DisplayName;
            string stem = Path.GetFileNameWithoutExtension(raw ?? LazyStrings.GetString42());
            return String.IsNullOrWhiteSpace(stem) ? LazyStrings.Wo() : stem;
        }

        private static string GetDocumentName(PrintTaskDocument document)
        {
            return String.IsNullOrWhiteSpace(document.Name) ? LazyStrings.WP() : document.Name;
        }

        private static string BuildSheetIdentity(PrintTaskSheet sheet, int order)
        {
            string number = (sheet.DrawingNumber ?? LazyStrings.GetString42()).Trim();
            string name = (sheet.DrawingName ?? LazyStrings.GetString42()).Trim();
            // Number and name joined when both are present, else whichever one exists, else a
            // fallback built from the 1-based order formatted with the invariant culture.
            return number.Length > 0 && name.Length > 0 ? number + LazyStrings.GetString78() + name
                : number.Length > 0 ? number : name.Length > 0 ? name : LazyStrings.Wp() + order.ToString(LazyStrings.Pk(), CultureInfo.InvariantCulture) + LazyStrings.WQ();
        }

        private static string BuildSafeStem(string baseName)
        {
            // The base name is rendered through the file name builder with index 1 and empty
            // fields, so it gets that builder's handling of characters.
            string rendered = FileNameBuilder.BuildFileName(
                LazyStrings.Wq(), baseName, 1, LazyStrings.GetString42(), LazyStrings.GetString42(), LazyStrings.GetString42(), LazyStrings.GetString42());
            // Only the part before the first dot, upper-cased, is checked, so a name with an
            // extension is tested on its stem.
            string canonical = rendered.Split('.')[0].ToUpperInvariant();
            // A stem equal to one of four fixed names, or four characters long with one of two
            // fixed prefixes and a digit 1 to 9 in its fourth position, gets a prefix so it no
            // longer matches.
            if (canonical == LazyStrings.WR() || canonical == LazyStrings.Wr() || canonical == LazyStrings.WS() || canonical == LazyStrings.Ws() ||
                (canonical.Length == 4 && (canonical.StartsWith(LazyStrings.WT(), StringComparison.Ordinal) ||
                    canonical.StartsWith(LazyStrings.Wt(), StringComparison.Ordinal)) &&
                    canonical[3] >= '1' && canonical[3] <= '9'))
                rendered = LazyStrings.GetString61() + rendered;
            return rendered;
        }

        private static string FormatNumber(double value, int decimals)
        {
            // Rounding happens before formatting, so two values equal after Math.Round, which
            // rounds midpoints to even by default, produce identical key text.
            double rounded = Math.Round(value, decimals);
            return rounded.ToString(LazyStrings.WU() + new string('#', decimals), CultureInfo.InvariantCulture);
        }

        private static bool PathExists(string path)
        {
            // An existing directory counts as taken too, so an output file never takes the name of
            // a folder.
            return File.Exists(path) || Directory.Exists(path);
        }

        private static bool IsAbsoluteLocalPath(string path)
        {
            if (String.IsNullOrWhiteSpace(path)) return false;
            // Accepts drive paths such as C:\x or C:/x, and paths from the root where "/" is the
            // separator, such as /home/x; other forms must start with one of the two prefixes and
            // contain at least two segments, as in a server and share.
            if (Path.DirectorySeparatorChar == '/' && path[0] == '/')
                return true;
            // A drive letter, a colon and either separator, such as C:\ or C:/, counts as
            // absolute; C:x does not.
            if (path.Length >= 3 && Char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/'))
                return true;
            if (path.StartsWith(LazyStrings.To(), StringComparison.Ordinal) ||
                path.StartsWith(LazyStrings.Wu(), StringComparison.Ordinal))
                return path.TrimStart('\\', '/')
                    .Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).Length >= 2;
            return false;
        }

        private static void RequirePositiveFinite(double value, string name)
        {
            // NaN fails every comparison, so it needs its own check; an infinite value is rejected
            // because it cannot be a sheet dimension.
            if (value <= 0 || Double.IsNaN(value) || Double.IsInfinity(value))
                throw new ArgumentException(name + LazyStrings.WV());
        }
    }

    public static class PlanKeys
    {
        /// <summary>
        /// Converts the value to a JSON object and removes a fixed set of top-level properties;
        /// names that are absent are ignored, and nested objects are left as they are.
        /// </summary>
        public static JObject ToSanitizedJObject(object value)
        {
            if (value == null) throw new ArgumentNullException(LazyStrings.Wv());
            JObject result = JObject.FromObject(value);
            string[] removedKeys = { LazyStrings.UB(), LazyStrings.Ub(), LazyStrings.UC(), LazyStrings.WW(), LazyStrings.LookupString1063(), LazyStrings.Ww(), LazyStrings.LookupString1065(), LazyStrings.UG() };
            for (int index = 0; index < removedKeys.Length; index++) result.Remove(removedKeys[index]);
            return result;
        }

        public static string ComputeCacheKey(object plan, PrintTaskSource source, PrintTaskSheet sheet,
            string outputName, string sameDirectoryProvenance, string groupKey, string target)
        {
            if (source == null) throw new ArgumentNullException(LazyStrings.LookupString892());
            if (sheet == null) throw new ArgumentNullException(LazyStrings.WX());
            // The anonymous object is serialized with its properties in declaration order, so
            // renaming or reordering members here changes every key. Any change in the source
            // snapshot, dependencies, grouping, target, sanitized plan or listed sheet fields
            // gives a different hash.
            var material = new
            {
                source.SnapshotSha256,
                FrozenDependencies = source.FrozenDependencies,
                GroupKey = groupKey,
                Target = target,
                Plan = ToSanitizedJObject(plan),
                OutputName = outputName,
                SameDirectoryProvenance = sameDirectoryProvenance,
                Sheet = new
                {
                    sheet.SourceHandle, sheet.LayoutName, sheet.SpaceName,
                    sheet.Bounds, sheet.BoundaryXY, sheet.WidthMm, sheet.HeightMm,
                    sheet.PaperLongMm, sheet.PaperShortMm, sheet.Rotation,
                    sheet.OutputOverride, sheet.PlotWholeLayout,
                },
            };
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(material)));
                // BitConverter writes the 32 hash bytes as uppercase hex pairs joined by a
                // separator, which the Replace then rewrites.
                return BitConverter.ToString(hash).Replace(LazyStrings.LookupString945(), LazyStrings.GetString42());
            }
        }
    }

    internal static class EnvironmentPaths
    {
        /// <summary>
        /// A thin pass-through to Environment.GetFolderPath with no caching or checks of its own.
        /// </summary>
        public static string GetSpecialFolderPath(Environment.SpecialFolder folder)
        {
            return Environment.GetFolderPath(folder);
        }
    }

    /// <summary>
    /// Buckets points into square cells of side cellSize. Query returns every value in the 5 by 5
    /// block of cells around the query point, which covers every point within two cell sizes on
    /// each axis plus some further away, so callers must filter by real distance themselves.
    /// Duplicate points and values are kept.
    /// </summary>
    internal sealed class GridIndex<T>
    {
        private struct CellKey : IEquatable<CellKey>
        {
            public long Column;
            public long Row;

            public bool Equals(CellKey other)
            {
                return Column == other.Column && Row == other.Row;
            }

            public override bool Equals(object obj)
            {
                return obj is CellKey && Equals((CellKey)obj);
            }

            public override int GetHashCode()
            {
                // 397 is an odd multiplier that spreads the column before the XOR, so that Column
                // and Row equal to each other do not cancel; unchecked allows the product to wrap.
                return unchecked((Column.GetHashCode() * 397) ^ Row.GetHashCode());
            }
        }

        private sealed class CellEntry
        {
            public double X;
            public double Y;
            public T Value;
        }

        private readonly double cellSize;
        private readonly Dictionary<CellKey, List<CellEntry>> cells;

        public GridIndex(double cellSize)
        {
            cells = new Dictionary<CellKey, List<CellEntry>>();
            // A zero, negative or non-finite size would make Floor(x / cellSize) meaningless, so
            // it is rejected at construction.
            if (Double.IsNaN(cellSize) || Double.IsInfinity(cellSize) || cellSize <= 0)
                throw new ArgumentOutOfRangeException(LazyStrings.Wx());
            this.cellSize = cellSize;
        }

        private bool TryGetCellKey(double x, double y, out CellKey key)
        {
            key = default(CellKey);
            // Floor rather than truncation puts negative coordinates in the lower cell: with size
            // 1, x = -0.5 gives column -1, not 0.
            double column = Math.Floor(x / cellSize);
            double row = Math.Floor(y / cellSize);
            // NaN and infinite coordinates, and any cell index at or beyond 9e18 in size, are
            // refused, because casting a double outside the long range to long gives no usable
            // index.
            if (Double.IsNaN(column) || Double.IsNaN(row) ||
                Math.Abs(column) >= 9.0E18 || Math.Abs(row) >= 9.0E18)
                return false;
            key.Column = (long)column;
            key.Row = (long)row;
            return true;
        }

        /// <summary>Adds a value at a coordinate; coordinates outside the cell range are ignored.</summary>
        public void Add(double x, double y, T value)
        {
            CellKey key;
            if (!TryGetCellKey(x, y, out key)) return;
            List<CellEntry> entries;
            if (!cells.TryGetValue(key, out entries))
                cells.Add(key, entries = new List<CellEntry>());
            // The exact coordinates are stored alongside the value, but Query returns only the
            // value.
            entries.Add(new CellEntry { X = x, Y = y, Value = value });
        }

        public IEnumerable<T> Query(double x, double y)
        {
            CellKey center;
            if (!TryGetCellKey(x, y, out center))
                yield break;
            // The offsets reach two cells either way; because the center index stays below 9e18,
            // adding them cannot overflow a long.
            for (long columnOffset = -2; columnOffset <= 2; columnOffset++)
            {
                for (long rowOffset = -2; rowOffset <= 2; rowOffset++)
                {
                    List<CellEntry> entries;
                    if (!cells.TryGetValue(new CellKey { Column = center.Column + columnOffset, Row = center.Row + rowOffset }, out entries)) continue;
                    for (int index = 0; index < entries.Count; index++) yield return entries[index].Value;
                }
            }
        }
    }
}
