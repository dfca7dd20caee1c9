/*
 * Keeps named print schemes in one XML file under the user's application data folder, and offers
 * clone, merge, diff and plot-policy checks on them. Every read and write passes each scheme
 * through PrepareForStorage, which resets the machine- or run-bound fields to defaults, trims the
 * name, assigns an Id if blank and stamps SchemaVersion 2 and ReusableOnly. Save, remove and merge
 * each read the whole file, change the list and rewrite it while holding one static lock, matching
 * schemes by name without regard to case. Field handling uses reflection over PrintScheme's public
 * instance fields, so a new field is cloned, merged and diffed automatically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using CadBatchPrint.Core;

namespace AcadPlotTools
{
    public static class PrintSchemeStore
    {
        /// <summary>
        /// Serialises the read-modify-write cycles of this process; it does not coordinate other
        /// processes touching the same file.
        /// </summary>
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Bookkeeping fields that IsPortableField rejects, so MergeSchemes never copies them and
        /// DiffSchemes never reports them.
        /// </summary>
        private static readonly HashSet<string> IdentityFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "Id", "Name", "Revision", "UpdatedUtc", "ReusableOnly", "SchemaVersion"
        };

        public static string GetSchemesFilePath()
        {
            return Path.Combine(EnvironmentPaths.GetSpecialFolderPath(Environment.SpecialFolder.ApplicationData),
                CadBatchPrint.Core.UiText.ApplicationProductFolderName,
                CadBatchPrint.Core.UiText.ApplicationHelpFolderName,
                CadBatchPrint.Core.UiText.SchemeFileName);
        }

        /// <summary>
        /// Any read or parse failure yields an empty list, so a damaged file looks the same as no
        /// schemes; the other entry points let such errors propagate.
        /// </summary>
        public static List<PrintScheme> LoadSchemes()
        {
            try { return ReadSchemes(GetSchemesFilePath()); }
            catch { return new List<PrintScheme>(); }
        }

        public static void SaveScheme(PrintScheme scheme)
        {
            SaveSchemeTo(GetSchemesFilePath(), scheme);
        }

        public static void SaveSchemeTo(string path, PrintScheme scheme)
        {
            if (scheme == null || string.IsNullOrWhiteSpace(scheme.Name)) throw new ArgumentException(CadBatchPrint.Core.UiText.SchemeNameRequired);
            lock (SyncRoot)
            {
                var list = ReadSchemes(path);
                var reusableScheme = PrepareForStorage(scheme);
                // Both names are trimmed by PrepareForStorage, so "A3 " and "a3" name the same
                // scheme.
                var index = list.FindIndex(item => string.Equals(item.Name, reusableScheme.Name, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    // Replacing keeps the stored Id and counts up from the stored revision,
                    // ignoring the incoming one: stored Revision 3 gives 4.
                    reusableScheme.Id = string.IsNullOrWhiteSpace(list[index].Id) ? reusableScheme.Id : list[index].Id;
                    reusableScheme.Revision = Math.Max(1, list[index].Revision + 1);
                    list[index] = reusableScheme;
                }
                else
                {
                    reusableScheme.Revision = Math.Max(1, reusableScheme.Revision);
                    list.Add(reusableScheme);
                }
                // Set on the object already in the list, and CloneScheme copies it, so the written
                // file carries this time.
                reusableScheme.UpdatedUtc = DateTime.UtcNow;
                WriteSchemes(path, list);
            }
        }

        public static bool RemoveScheme(string name)
        {
            lock (SyncRoot)
            {
                var list = ReadSchemes(GetSchemesFilePath());
                // A null or unknown name removes nothing, and then the file is not rewritten and
                // false is returned.
                var count = list.RemoveAll(item => string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase));
                if (count > 0) WriteSchemes(GetSchemesFilePath(), list);
                return count > 0;
            }
        }

        /// <summary>
        /// Copies the current store's schemes to path, normalised and sorted; the store file itself
        /// is not changed.
        /// </summary>
        public static void RefreshSchemesFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException(CadBatchPrint.Core.UiText.SchemeExportPathRequired);
            WriteSchemes(path, ReadSchemes(GetSchemesFilePath()));
        }

        public static int ImportSchemes(string filePath, bool overwriteSameName)
        {
            return MergeSchemesInto(filePath, overwriteSameName, GetSchemesFilePath());
        }

        public static int MergeSchemesInto(string filePath, bool overwriteSameName, string destinationPath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) throw new FileNotFoundException(CadBatchPrint.Core.UiText.ImportSchemeFileNotFound, filePath);
            // Parsed outside the lock, since only the destination file is shared; incoming schemes
            // are already normalised by ReadSchemes.
            var imported = ReadSchemes(filePath);
            lock (SyncRoot)
            {
                var target = ReadSchemes(destinationPath);
                var count = 0;
                foreach (var incoming in imported)
                {
                    // Target grows as schemes are added, so a second same-named scheme in the
                    // import file matches the first one and is skipped or overwrites it.
                    var index = target.FindIndex(item => string.Equals(item.Name, incoming.Name, StringComparison.OrdinalIgnoreCase));
                    if (index >= 0)
                    {
                        if (!overwriteSameName) continue;
                        incoming.Id = string.IsNullOrWhiteSpace(target[index].Id) ? incoming.Id : target[index].Id;
                        // The higher revision wins: target 5 and incoming 2 give 6, target 1 and
                        // incoming 9 give 9.
                        incoming.Revision = Math.Max(target[index].Revision + 1, incoming.Revision);
                        target[index] = incoming;
                    }
                    else target.Add(incoming);
                    // Counts only schemes added or replaced; skipped same-name schemes are not
                    // counted and leave the file unwritten if nothing else changed.
                    count++;
                }
                if (count > 0) WriteSchemes(destinationPath, target);
                return count;
            }
        }

        public static List<PrintScheme> ReadSchemes(string path)
        {
            if (!File.Exists(path)) return new List<PrintScheme>();
            var serializer = new XmlSerializer(typeof(PrintSchemeDocument));
            using (var stream = File.OpenRead(path))
            {
                var document = serializer.Deserialize(stream) as PrintSchemeDocument;
                // A missing Schemes element or a scheme without a name is dropped instead of
                // failing the whole read.
                return (document == null ? new List<PrintScheme>() : (document.Schemes ?? new List<PrintScheme>()))
                    .Where(scheme => scheme != null && !string.IsNullOrWhiteSpace(scheme.Name))
                    .Select(PrepareForStorage)
                    .ToList();
            }
        }

        public static void WriteSchemes(string path, IEnumerable<PrintScheme> schemes)
        {
            var serializer = new XmlSerializer(typeof(PrintSchemeDocument));
            var document = new PrintSchemeDocument
            {
                Schemes = (schemes ?? Enumerable.Empty<PrintScheme>())
                    .Where(scheme => scheme != null)
                    .Select(PrepareForStorage)
                    .OrderBy(scheme => scheme.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList()
            };
            App.BatchPrint.AtomicFileWriter.WriteAtomically(path, stream => serializer.Serialize(stream, document));
        }

        /// <summary>
        /// Shallow field-by-field copy, except that List&lt;string&gt; fields get new lists so
        /// edits to the clone's lists never reach the source; a null source gives a default scheme.
        /// </summary>
        public static PrintScheme CloneScheme(PrintScheme source)
        {
            if (source == null) return new PrintScheme();
            var clone = new PrintScheme();
            foreach (var field in typeof(PrintScheme).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var value = field.GetValue(source);
                var list = value as List<string>;
                // A list field holding null stays null, since the as-cast yields null and the
                // value is copied as is.
                field.SetValue(clone, list == null ? value : new List<string>(list));
            }
            return clone;
        }

        /// <summary>
        /// True only for a public PrintScheme field that is neither an identity field nor a
        /// non-reusable one; an unknown name gives false.
        /// </summary>
        public static bool IsPortableField(string fieldName)
        {
            return !NonReusableFields.Contains(fieldName) && !IdentityFields.Contains(fieldName) && typeof(PrintScheme).GetField(fieldName) != null;
        }
        /// <summary>
        /// Each name must match a public PrintScheme field, because PrepareForStorage looks each
        /// one up and writes to it without checking.
        /// </summary>
        private static readonly HashSet<string> NonReusableFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "ScopeIndex","UseSourceDirectory","OutputDirectory","PreserveDirectoryStructure","RepairFontsDuringPrint",
            "PreferredShxFont","PreferredBigFont","PickFrameLayers","PickFrameBlocks","BatchReviewEachFile",
            "CloseBatchDocuments","OpenOutputFolderAfterPrint"
        };
        public static PrintScheme PrepareForStorage(PrintScheme scheme)
        {
            var reusable = CloneScheme(scheme);
            // A fresh PrintScheme supplies the defaults, e.g. OutputDirectory becomes empty and
            // UseSourceDirectory becomes true.
            var identity = new PrintScheme();
            foreach (var name in NonReusableFields)
            {
                var field = typeof(PrintScheme).GetField(name);
                field.SetValue(reusable, field.GetValue(identity));
            }
            reusable.Name = (reusable.Name ?? string.Empty).Trim();
            // A new Id is a GUID in "N" format, 32 hex digits without dashes.
            reusable.Id = string.IsNullOrWhiteSpace(reusable.Id) ? Guid.NewGuid().ToString("N") : reusable.Id;
            reusable.Revision = Math.Max(1, reusable.Revision);
            reusable.SchemaVersion = 2;
            // ReusableOnly is XmlIgnore, so schemes read back start with false until this method
            // sets it again.
            reusable.ReusableOnly = true;
            return reusable;
        }

        /// <summary>
        /// The result starts as a copy of target, which may be null and then gives defaults, and
        /// takes only portable fields from reusableSource; identity and non-reusable fields stay
        /// the target's. ReusableOnly is cleared so every field is serialised again.
        /// </summary>
        public static PrintScheme MergeSchemes(PrintScheme target, PrintScheme reusableSource)
        {
            if (reusableSource == null) throw new ArgumentNullException("reusableSource");
            var result = CloneScheme(target);
            var incoming = CloneScheme(reusableSource);
            foreach (var field in typeof(PrintScheme).GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (IsPortableField(field.Name)) field.SetValue(result, field.GetValue(incoming));
            result.ReusableOnly = false;
            return result;
        }

        /// <summary>
        /// Compares only portable fields, as text; null sides count as default schemes, and the
        /// result lists each differing field with both texts.
        /// </summary>
        public static List<SchemeDifference> DiffSchemes(PrintScheme left, PrintScheme right)
        {
            var leftScheme = left ?? new PrintScheme();
            var rightScheme = right ?? new PrintScheme();
            var result = new List<SchemeDifference>();
            foreach (var field in typeof(PrintScheme).GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!IsPortableField(field.Name)) continue;
                var leftText = FormatForComparison(field.GetValue(leftScheme));
                var rightText = FormatForComparison(field.GetValue(rightScheme));
                if (!string.Equals(leftText, rightText, StringComparison.Ordinal))
                    result.Add(new SchemeDifference { Field = field.Name, Before = leftText, After = rightText });
            }
            return result;
        }

        public static List<PlotIssue> FindPlotIssues(PrintScheme scheme, IEnumerable<string> printerNames, IEnumerable<string> plotStyleNames)
        {
            if (scheme == null) throw new ArgumentNullException("scheme");
            var issues = new List<PlotIssue>();
            var printers = new HashSet<string>(printerNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var styles = new HashSet<string>(plotStyleNames ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // A printer is required and must appear among printerNames ignoring case; an empty one
            // gets the missing message, an unlisted one the unavailable message plus its name.
            if (string.IsNullOrWhiteSpace(scheme.Printer) || !printers.Contains(scheme.Printer))
                issues.Add(new PlotIssue {
                    Key = UiText.PolicyPrinter, Value = scheme.Printer,
                    Message = string.IsNullOrWhiteSpace(scheme.Printer) ? UiText.PolicyPrinterMissing : UiText.PolicyPrinterUnavailable + scheme.Printer
                });
            // The plot style is optional and checked only when set.
            if (!string.IsNullOrWhiteSpace(scheme.PlotStyle) && !styles.Contains(scheme.PlotStyle))
                issues.Add(new PlotIssue { Key = UiText.PolicyPlotStyle, Value = scheme.PlotStyle, Message = UiText.PolicyPlotStyleUnavailable + scheme.PlotStyle });
            return issues;
        }

        private static string FormatForComparison(object value)
        {
            var values = value as IEnumerable<string>;
            // A string is IEnumerable<char>, not IEnumerable<string>, so it takes the Convert
            // path; only the list fields are joined, with U+001F between items, and null becomes
            // an empty string.
            return values == null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : string.Join("\u001f", values);
        }
    }

    /// <summary>
    /// One field that DiffSchemes found different, with its formatted text from the left and right
    /// scheme.
    /// </summary>
    public sealed class SchemeDifference
    {
        public string Field;
        public string Before;
        public string After;
    }

    /// <summary>
    /// One problem from FindPlotIssues: a UiText label, the offending value, which may be null or
    /// empty, and a user-facing message.
    /// </summary>
    public sealed class PlotIssue
    {
        public string Key;
        public string Value;
        public string Message;
    }
}
