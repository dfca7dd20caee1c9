/*
 * Inspects the text styles of an AutoCAD drawing for normal SHX, big-font SHX or TrueType faces
 * that cannot be found, records one report item per problem, and, when asked, rewrites the style
 * to point at a replacement. Every Diagnose and RepairMissingFonts overload calls Process, passing
 * an apply flag, an optional set of selected text ids, optional preferred fonts and a flag that
 * allows repair of a big font that was never configured. Process first gathers per-style usage
 * from text objects in the same transaction, then walks the style table. Replacements are looked
 * up first in the user font repository that ImportFonts fills, then in the assembly's Fonts
 * folder, then through the host search path, then in fixed fallback lists. A style judged
 * symbol-sensitive is repaired only when a same-named repository font exists.
 * ApplyExplicitMappings applies user-chosen fonts per style name instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;

namespace CadBatchPrint.Core
{
    /// <summary>
    /// Finds CAD text styles that reference missing fonts and optionally maps
    /// them to vetted system equivalents.  Symbol-sensitive fonts such as
    /// GANGJIN are never replaced with a normal Chinese font.
    /// </summary>
    public static class FontSubstitutionService
    {
        /// <summary>
        /// Fallback SHX tried first by ResolveShxReplacement when no alias matches.
        /// </summary>
        private const string DefaultShx = "txt.shx";
        /// <summary>
        /// Fallback big font tried first by ResolveBigFontReplacement.
        /// </summary>
        private const string DefaultChineseBigFont = "gbcbig.shx";
        /// <summary>
        /// Face written into TrueType styles whose typeface is missing; the repair path does not
        /// check that it is installed.
        /// </summary>
        private const string DefaultTrueType = "Microsoft YaHei";
        /// <summary>
        /// Per-user folder that ImportFonts fills and that FindRepositoryFont searches before the
        /// assembly's own Fonts folder: CadBatchPrint\Fonts under the folder
        /// WorkbenchTestEnvironment.GetFolderPath returns for LocalApplicationData.
        /// </summary>
        public static string FontRepositoryDirectory
        {
            get { return Path.Combine(WorkbenchTestEnvironment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadBatchPrint", "Fonts"); }
        }
        /// <summary>
        /// Keys are file names only and are matched case-insensitively, so "ROMS.SHX" maps to
        /// romans.shx. IsReliableAlias reads the same table to label a repair as a reliable
        /// mapping.
        /// </summary>
        private static readonly Dictionary<string, string> ShxAliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Common misspellings of the Roman SHX fonts mapped to the
                // names actually shipped.
                { "roms.shx",     "romans.shx"   },
                { "romsim.shx",   "romans.shx"   },
                { "simple.shx",   "simplex.shx"  }
            };
        /// <summary>
        /// Copies SHX files into the user repository and returns how many were copied; a null
        /// sequence returns 0 without creating the folder.
        /// </summary>
        public static int ImportFonts(IEnumerable<string> sourceFiles)
        {
            if (sourceFiles == null) return 0;
            Directory.CreateDirectory(FontRepositoryDirectory);
            int imported = 0;
            foreach (string source in sourceFiles)
            {
                // Blank entries and paths that do not exist are skipped silently and are not
                // counted.
                if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) continue;
                // Only files ending in .shx are accepted, so TrueType files passed here are
                // ignored.
                if (!source.EndsWith(".shx", StringComparison.OrdinalIgnoreCase)) continue;
                // Only the file name is kept, so two sources with the same name end up as one
                // repository file, and the later one wins.
                string destination = Path.Combine(
                    FontRepositoryDirectory,
                    Path.GetFileName(source));
                // The overwrite flag replaces an existing repository copy. An exception from the
                // copy is not caught here and stops the loop, but files already copied stay.
                File.Copy(source, destination, true);
                imported++;
            }
            return imported;
        }
        public static FontRepairReport Diagnose(Database db)
        {
            // Diagnose runs Process with apply false, so the transaction is never committed and no
            // style is changed.
            return Process(db, false, null, null, null, true);
        }
        public static FontRepairReport Diagnose(Database db, IEnumerable<ObjectId> textIds)
        {
            // With a selection, only styles used by the selected text, or by attributes of
            // selected block references, are reported.
            return Process(db, false, NormalizeIds(textIds), null, null, true);
        }
        public static FontRepairReport RepairMissingFonts(Database db)
        {
            return Process(db, true, null, null, null, true);
        }
        public static FontRepairReport RepairMissingFonts(Database db, string preferredShx, string preferredBigFont)
        {
            return Process(db, true, null, preferredShx, preferredBigFont, true);
        }
        public static FontRepairReport RepairMissingFonts(
            Database db,
            IEnumerable<ObjectId> textIds)
        {
            return Process(db, true, NormalizeIds(textIds), null, null, true);
        }
        public static FontRepairReport RepairMissingFonts(
            Database db,
            IEnumerable<ObjectId> textIds,
            string preferredShx,
            string preferredBigFont)
        {
            return Process(
                db,
                true,
                NormalizeIds(textIds),
                preferredShx,
                preferredBigFont,
                true);
        }

        /// <summary>
        /// The batch variant passes false for CJK configuration repair, so styles whose big-font
        /// slot is merely empty are reported but left unchanged.
        /// </summary>
        public static FontRepairReport RepairMissingFontsForBatch(
            Database db,
            string preferredShx,
            string preferredBigFont)
        {
            return Process(db, true, null, preferredShx, preferredBigFont, false);
        }
        /// <summary>
        /// Applies user-chosen fonts by style name in one transaction and returns how many styles
        /// were written. A message for each mapping that could not be applied goes into failures,
        /// which is always a new list, even when db or mappings is null.
        /// </summary>
        public static int ApplyExplicitMappings(
            Database db,
            IEnumerable<FontStyleMapping> mappings,
            out List<string> failures)
        {
            failures = new List<string>();
            if (db == null || mappings == null) return 0;
            // A mapping is kept only if it names a style and either asks to clear the big font or
            // gives a replacement font. Entries that fail this filter produce no failure message.
            List<FontStyleMapping> pending = mappings
                .Where(x => x != null
                    && !string.IsNullOrWhiteSpace(x.StyleName)
                    && (x.ClearBigFont || !string.IsNullOrWhiteSpace(x.ReplacementFont)))
                .ToList();
            if (pending.Count == 0) return 0;

            int changed = 0;
            // Installed Windows families are read once and used below to decide whether a request
            // names a TrueType family.
            var installedFamilies = InstalledFontFamilies();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                TextStyleTable table = (TextStyleTable)tr.GetObject(
                    db.TextStyleTableId,
                    OpenMode.ForRead);
                foreach (FontStyleMapping mapping in pending)
                {
                    try
                    {
                        // A missing style name adds a failure and does not stop the remaining
                        // mappings.
                        if (!table.Has(mapping.StyleName))
                        {
                            failures.Add("[" + mapping.StyleName + "] 文字样式不存在");
                            continue;
                        }
                        TextStyleTableRecord style = (TextStyleTableRecord)tr.GetObject(
                            table[mapping.StyleName],
                            OpenMode.ForRead);
                        // Styles that depend on an external reference are refused.
                        if (style.IsDependent)
                        {
                            failures.Add("[" + mapping.StyleName + "] 外部参照依赖样式不能修改");
                            continue;
                        }
                        // Clearing takes precedence: when ClearBigFont is set, ReplacementFont is
                        // ignored even if it is filled.
                        if (mapping.ClearBigFont)
                        {
                            style.UpgradeOpen();
                            style.BigFontFileName = string.Empty;
                            changed++;
                            continue;
                        }
                        string requested = mapping.ReplacementFont.Trim();
                        // A rooted existing path is kept as given, a repository copy comes back as
                        // its full path, and a name the host can find is kept as typed. Null means
                        // not found.
                        string resolved = ResolveRequestedFont(db, requested);
                        // A big-font mapping must resolve to a file ending in .shx. For example,
                        // "gbcbig" found only by the host comes back as "gbcbig", has no .shx
                        // ending and is rejected.
                        if (mapping.IsBigFont)
                        {
                            if (string.IsNullOrWhiteSpace(resolved)
                                || !resolved.EndsWith(".shx", StringComparison.OrdinalIgnoreCase))
                            {
                                failures.Add("[" + mapping.StyleName + "] 大字体 " + requested + " 不可用或不是 SHX");
                                continue;
                            }
                            style.UpgradeOpen();
                            style.BigFontFileName = resolved;
                            changed++;
                            continue;
                        }
                        // A request counts as SHX when it ends in .shx, or when it has some other
                        // extension and is not an installed family name. So "romans" with no
                        // extension is treated as a Windows family and fails unless such a family
                        // exists.
                        bool isShxName = requested.EndsWith(".shx", StringComparison.OrdinalIgnoreCase)
                            || (!string.IsNullOrWhiteSpace(Path.GetExtension(requested))
                                && !installedFamilies.Contains(requested));
                        if (isShxName)
                        {
                            if (string.IsNullOrWhiteSpace(resolved))
                            {
                                failures.Add("[" + mapping.StyleName + "] SHX 字体 " + requested + " 未找到");
                                continue;
                            }
                            style.UpgradeOpen();
                            // The style gets the resolved value, which can be a full repository
                            // path rather than the name the user typed.
                            style.FileName = resolved;
                            changed++;
                        }
                        else if (installedFamilies.Contains(requested))
                        {
                            style.UpgradeOpen();
                            var old = style.Font;
                            // Only the face name changes. Bold, italic, character set and pitch
                            // are copied from the current descriptor.
                            style.Font = new FontDescriptor(
                                requested,
                                old.Bold,
                                old.Italic,
                                old.CharacterSet,
                                old.PitchAndFamily);
                            changed++;
                        }
                        else
                        {
                            failures.Add("[" + mapping.StyleName + "] Windows 字体 " + requested + " 未安装");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Any exception is turned into a failure for this mapping only, and the
                        // loop goes on.
                        failures.Add("[" + mapping.StyleName + "] " + ex.Message);
                    }
                }
                // Committed even when some mappings failed, so the successful ones are kept.
                tr.Commit();
            }
            return changed;
        }

        /// <summary>
        /// Turns the caller's ids into a set without null or invalid ids. A null input stays null,
        /// which Process reads as "whole drawing", while an empty input gives an empty selection
        /// that matches no style.
        /// </summary>
        private static HashSet<ObjectId> NormalizeIds(IEnumerable<ObjectId> ids)
        {
            if (ids == null) return null;
            return new HashSet<ObjectId>(
                ids.Where(id => !id.IsNull && id.IsValid));
        }

        /// <summary>
        /// Shared engine for all diagnose and repair entry points. Each style can produce up to two
        /// report items, one for the normal font and one for a missing or empty big font, and
        /// changes are committed only when apply is true.
        /// </summary>
        private static FontRepairReport Process(
            Database db,
            bool apply,
            HashSet<ObjectId> selectedTextIds,
            string preferredShx,
            string preferredBigFont,
            bool allowCjkBigFontConfigurationRepair)
        {
            FontRepairReport report = new FontRepairReport();
            // A null database gives an empty report without opening a transaction.
            if (db == null) return report;

            var installedFamilies = InstalledFontFamilies();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Usage is gathered before the style loop because the symbol, CJK and non-ASCII
                // decisions below depend on the text that uses each style.
                var textUsages = CollectStyleUsages(tr, db, report, selectedTextIds);
                TextStyleTable table = (TextStyleTable)tr.GetObject(
                    db.TextStyleTableId, OpenMode.ForRead);
                foreach (ObjectId id in table)
                {
                    TextStyleTableRecord style = null;
                    try
                    {
                        style = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        if (style.IsDependent)
                        {
                            continue; // Do not mutate symbols owned by xrefs.
                        }
                        // Null file and face names become empty strings so the checks below never
                        // need a null test.
                        string normal = style.FileName ?? "";
                        string big = style.BigFontFileName ?? "";
                        string typeFace = style.Font.TypeFace ?? "";
                        StyleUsage styleUsage;
                        textUsages.TryGetValue(id, out styleUsage);
                        // In selection mode, styles that no selected text uses are skipped
                        // entirely.
                        if (selectedTextIds != null && styleUsage == null) continue;
                        // A style is symbol-sensitive if its text contains a symbol code or
                        // private-use character, or if its style name or font names contain a
                        // symbol marker.
                        bool symbol = (styleUsage != null && styleUsage.SymbolSensitive)
                            || LooksLikeSymbolFont(style.Name, normal, big);

                        bool missingNormal = IsNormalFontMissing(
                            db, normal, typeFace, installedFamilies);
                        // An empty big-font slot is not "missing"; only a named big font that
                        // cannot be found counts.
                        bool missingBig = !string.IsNullOrWhiteSpace(big)
                            && !CanFindFont(db, big);
                        // An SHX style with CJK text but an empty BigFont slot
                        // is treated as a repairable configuration.  TrueType
                        // styles do not use an SHX BigFont.
                        bool missingCjkBigFont = !missingNormal
                            && !missingBig
                            && string.IsNullOrWhiteSpace(big)
                            && styleUsage != null
                            && styleUsage.HasCjkText
                            && IsShxStyle(normal, typeFace);
                        // Styles with nothing wrong produce no report item.
                        if (!missingNormal && !missingBig && !missingCjkBigFont) continue;

                        if (missingNormal)
                        {
                            // A repository file with the same name is the preferred replacement
                            // and is the only kind allowed for symbol-sensitive styles.
                            string repo = FindRepositoryFont(normal);
                            // SHX is needed when the missing name ends in .shx, when the
                            // repository match is an SHX, or when a file name is set but no
                            // TrueType face is set. For example, FileName "foo" with an empty face
                            // needs SHX, while FileName "" with face "FooSans" falls back to the
                            // default TrueType face.
                            bool needsShx = normal.EndsWith(".shx", StringComparison.OrdinalIgnoreCase)
                                || (!string.IsNullOrWhiteSpace(repo)
                                    && repo.EndsWith(".shx", StringComparison.OrdinalIgnoreCase))
                                || (!string.IsNullOrWhiteSpace(normal)
                                    && string.IsNullOrWhiteSpace(typeFace));
                            string requestedShx = needsShx
                                ? ResolveRequestedFont(db, preferredShx)
                                : null;
                            // Order: repository match, then the caller's preferred SHX, then the
                            // alias or SHX fallbacks; non-SHX styles get the default TrueType
                            // face. A null result means no SHX candidate could be found.
                            string replacement = !string.IsNullOrWhiteSpace(repo)
                                ? repo
                                : (needsShx
                                    ? (!string.IsNullOrWhiteSpace(requestedShx)
                                        ? requestedShx
                                        : ResolveShxReplacement(db, normal))
                                    : DefaultTrueType);
                            bool reliableAlias = needsShx
                                && IsReliableAlias(normal, replacement);
                            // Symbol-sensitive styles are repaired only from the repository, so a
                            // generic font never replaces symbol glyphs.
                            bool canRepair = !string.IsNullOrWhiteSpace(replacement)
                                && (!symbol || !string.IsNullOrWhiteSpace(repo));

                            // One item is added whether or not the repair is applied. A style that
                            // cannot be repaired is reported with its reason and CanAutoRepair
                            // false.
                            report.Items.Add(new FontRepairItem
                            {
                                StyleName = style.Name,
                                MissingFont = string.IsNullOrWhiteSpace(normal) ? typeFace : normal,
                                ReplacementFont = canRepair
                                    ? Path.GetFileName(replacement)
                                    : "需提供原字体",
                                Kind = canRepair
                                    ? (needsShx
                                        ? (reliableAlias ? "SHX 可靠映射" : "普通 SHX")
                                        : "TrueType")
                                    : (symbol ? "专用符号字体，已保护" : "没有可用替代字体"),
                                CanAutoRepair = canRepair,
                                SymbolSensitive = symbol,
                                AffectedTextCount = styleUsage != null ? styleUsage.Count : 0,
                                SymbolSample = styleUsage != null ? styleUsage.SymbolSample : null
                            });

                            if (apply && canRepair)
                            {
                                style.UpgradeOpen();
                                if (needsShx)
                                {
                                    style.FileName = replacement;
                                    // A Chinese big font is added only when the slot is empty and
                                    // the style has CJK text or a Chinese-looking name. An
                                    // existing big-font name is never overwritten here.
                                    if (ShouldUseChineseBigFont(
                                        style.Name,
                                        normal,
                                        big,
                                        styleUsage != null
                                            && styleUsage.HasCjkText)
                                        && string.IsNullOrWhiteSpace(big))
                                    {
                                        // The caller's preferred big font must resolve to an SHX.
                                        // Otherwise the fallback list is used, and passing null
                                        // means no repository lookup is done for it.
                                        string requestedBig =
                                            ResolveRequestedBigFont(
                                                db,
                                                preferredBigFont)
                                            ?? ResolveBigFontReplacement(db, null);
                                        if (!string.IsNullOrWhiteSpace(requestedBig))
                                            style.BigFontFileName = requestedBig;
                                    }
                                }
                                else
                                {
                                    // Style attributes other than the face name are copied from
                                    // the current descriptor.
                                    var old = style.Font;
                                    style.Font = new FontDescriptor(
                                        DefaultTrueType,
                                        old.Bold, old.Italic, old.CharacterSet, old.PitchAndFamily);
                                }
                            }
                        }

                        // Handled separately from the normal font, so a style missing both fonts
                        // produces two report items.
                        if (missingBig)
                        {
                            string repo = FindRepositoryFont(big);
                            // The policy decides whether the stale big-font reference can simply
                            // be cleared. It is given whether the normal font is missing, whether
                            // a repository or preferred big font exists, the usage count, whether
                            // any non-ASCII glyph appears, and whether the style is
                            // symbol-sensitive.
                            bool clearMissing = FontRepairPolicy.CanClearStaleBigFont(
                                missingNormal,
                                !string.IsNullOrWhiteSpace(repo),
                                !string.IsNullOrWhiteSpace(preferredBigFont),
                                styleUsage != null ? styleUsage.Count : 0,
                                styleUsage != null && styleUsage.HasNonAsciiGlyph,
                                symbol);
                            string requestedBig = ResolveRequestedBigFont(
                                db, preferredBigFont);
                            // Clearing writes an empty name. Otherwise the order is repository
                            // copy, preferred big font, then the fallback lists via
                            // ResolveBigFontReplacement.
                            string replacement = clearMissing
                                ? string.Empty
                                : (!string.IsNullOrWhiteSpace(repo)
                                    ? repo
                                    : (!string.IsNullOrWhiteSpace(requestedBig)
                                        ? requestedBig
                                        : ResolveBigFontReplacement(db, big)));
                            // Clearing is always allowed once the policy approves it; a
                            // substitution follows the same symbol rule as the normal font.
                            bool canRepair = clearMissing
                                || (!string.IsNullOrWhiteSpace(replacement)
                                    && (!symbol || !string.IsNullOrWhiteSpace(repo)));
                            report.Items.Add(new FontRepairItem
                            {
                                StyleName = style.Name,
                                MissingFont = big,
                                ReplacementFont = clearMissing
                                    ? "清除无效引用"
                                    : (canRepair
                                        ? Path.GetFileName(replacement)
                                        : "需提供原字体"),
                                Kind = clearMissing
                                    ? "仅 ASCII/数字，清除无效大字体引用"
                                    : (canRepair
                                        ? "中文大字体"
                                        : (symbol ? "专用大字体，已保护" : "没有可用中文大字体")),
                                ClearMissingBigFont = clearMissing,
                                CanAutoRepair = canRepair,
                                SymbolSensitive = symbol,
                                AffectedTextCount = styleUsage != null ? styleUsage.Count : 0,
                                SymbolSample = styleUsage != null ? styleUsage.SymbolSample : null
                            });
                            if (apply && canRepair)
                            {
                                // The style may already be writable from the
                                // missing normal font repair above.
                                if (!style.IsWriteEnabled)
                                    style.UpgradeOpen();
                                if (clearMissing)
                                {
                                    style.BigFontFileName = string.Empty;
                                    // The continue only skips the CJK configuration block, which
                                    // cannot apply here because that case requires the big font
                                    // not to be missing.
                                    continue;
                                }
                                // Before a big font is installed, the normal SHX must also be
                                // findable; if it is not, the preferred SHX or an SHX fallback is
                                // written. If nothing is found, the file name stays unchanged.
                                if (string.IsNullOrWhiteSpace(style.FileName)
                                    || !CanFindFont(db, style.FileName))
                                {
                                    string safeNormal = ResolveRequestedFont(
                                        db, preferredShx)
                                        ?? ResolveShxReplacement(db, style.FileName);
                                    if (!string.IsNullOrWhiteSpace(safeNormal))
                                        style.FileName = safeNormal;
                                }
                                style.BigFontFileName = replacement;
                            }
                        }

                        // Covers an SHX style that has CJK text, findable fonts and an empty
                        // big-font slot.
                        if (missingCjkBigFont)
                        {
                            string requestedBig =
                                ResolveRequestedBigFont(db, preferredBigFont)
                                ?? ResolveBigFontReplacement(db, null);
                            // Never repaired for symbol styles or when the caller disallows
                            // configuration repair, as in the batch entry point.
                            bool canRepair = allowCjkBigFontConfigurationRepair
                                && !string.IsNullOrWhiteSpace(requestedBig)
                                && !symbol;
                            report.Items.Add(new FontRepairItem
                            {
                                StyleName = style.Name,
                                MissingFont = "未配置中文大字体",
                                ReplacementFont = canRepair
                                    ? Path.GetFileName(requestedBig)
                                    : "需人工确认大字体",
                                Kind = canRepair
                                    ? "SHX 中文大字体配置"
                                    : (symbol ? "专用符号样式，已保护" : "中文大字体未配置，批打保持原样"),
                                CanAutoRepair = canRepair,
                                SymbolSensitive = symbol,
                                AffectedTextCount = styleUsage != null ? styleUsage.Count : 0,
                                SymbolSample = styleUsage != null ? styleUsage.SymbolSample : null
                            });
                            if (apply && canRepair)
                            {
                                if (!style.IsWriteEnabled)
                                    style.UpgradeOpen();
                                style.BigFontFileName = requestedBig;
                            }
                        }
                    }
                    catch
                    {
                        report.FailedCount++;
                    }
                }
                // Without a commit, disposing the transaction aborts it, so diagnose runs leave
                // the drawing untouched.
                if (apply) tr.Commit();
            }
            return report;
        }

        /// <summary>
        /// A style counts as missing only if it names something and none of it can be found. A
        /// findable file name or an installed face means not missing, and a style with both names
        /// empty is also treated as not missing.
        /// </summary>
        private static bool IsNormalFontMissing(
            Database db,
            string fileName,
            string typeFace,
            HashSet<string> installedFamilies)
        {
            if (!string.IsNullOrWhiteSpace(fileName) && CanFindFont(db, fileName))
                return false;
            if (!string.IsNullOrWhiteSpace(typeFace) && installedFamilies.Contains(typeFace))
                return false;
            return !string.IsNullOrWhiteSpace(fileName) || !string.IsNullOrWhiteSpace(typeFace);
        }

        private static bool CanFindFont(Database db, string font)
        {
            if (string.IsNullOrWhiteSpace(font)) return false;
            // A name without an extension is also tried with .shx, so "gbcbig" checks "gbcbig" and
            // then "gbcbig.shx".
            string[] candidates = string.IsNullOrWhiteSpace(Path.GetExtension(font))
                ? new[] { font, font + ".shx" }
                : new[] { font };
            foreach (string candidate in candidates)
            {
                // Rooted paths are accepted only if the file exists; otherwise the host's font
                // search still runs for them.
                if (Path.IsPathRooted(candidate) && File.Exists(candidate)) return true;
                try
                {
                    // Any exception from the host lookup counts as not found for this candidate.
                    string found = HostApplicationServices.Current.FindFile(candidate, db, FindFileHint.Default);
                    if (!string.IsNullOrWhiteSpace(found) && File.Exists(found)) return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Returns the alias target for a known misspelling if the host can find it. Otherwise it
        /// returns the first findable name in txt.shx, simplex.shx and romans.shx, or null. For
        /// example, "roms.shx" gives "romans.shx" when that file is available.
        /// </summary>
        private static string ResolveShxReplacement(Database db, string missingFont)
        {
            string name = Path.GetFileName(missingFont ?? "");
            string note;
            if (!string.IsNullOrWhiteSpace(name)
                && ShxAliases.TryGetValue(name, out note)
                && CanFindFont(db, note))
            {
                // A reliably spelled Roman font is preferred over the generic
                // fallbacks below.
                return note;
            }
            string[] fallbacks = { DefaultShx, "simplex.shx", "romans.shx" };
            return fallbacks.FirstOrDefault(candidate => CanFindFont(db, candidate));
        }

        /// <summary>
        /// A repository copy of the missing big font wins. Otherwise the first findable Chinese big
        /// font from the fixed list is returned, or null.
        /// </summary>
        private static string ResolveBigFontReplacement(Database db, string missingFont)
        {
            string installed = FindRepositoryFont(missingFont);
            if (!string.IsNullOrWhiteSpace(installed))
            {
                return installed;
            }
            string[] fallbacks = { DefaultChineseBigFont, "hztxt.shx", "hzfs.shx", "china.shx" };
            return fallbacks.FirstOrDefault(candidate => CanFindFont(db, candidate));
        }

        /// <summary>
        /// Accepts the caller's big font only if it resolves to a name ending in .shx; anything
        /// else returns null so callers can fall back.
        /// </summary>
        private static string ResolveRequestedBigFont(Database db, string requested)
        {
            string resolved = ResolveRequestedFont(db, requested);
            return !string.IsNullOrWhiteSpace(resolved)
                && resolved.EndsWith(".shx", StringComparison.OrdinalIgnoreCase)
                ? resolved
                : null;
        }

        /// <summary>
        /// Searches by file name only, the user repository before the assembly's Fonts folder, for
        /// each candidate in turn. For "hztxt" the checks are user\hztxt, assembly\hztxt,
        /// user\hztxt.shx, then assembly\hztxt.shx, and the result is a full path.
        /// </summary>
        private static string FindRepositoryFont(string missingFont)
        {
            string name = Path.GetFileName(missingFont ?? "");
            if (string.IsNullOrWhiteSpace(name)) return null;
            string[] names = string.IsNullOrWhiteSpace(Path.GetExtension(name))
                ? new[] { name, name + ".shx" }
                : new[] { name };
            foreach (string candidateName in names)
            {
                string fromUserRepository = Path.Combine(
                    FontRepositoryDirectory,
                    candidateName);
                if (File.Exists(fromUserRepository)) return fromUserRepository;
                string fromAssemblyRepository = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "Fonts",
                    candidateName);
                if (File.Exists(fromAssemblyRepository)) return fromAssemblyRepository;
            }
            return null;
        }

        /// <summary>Resolves explicit user-provided CAD fonts/SHX paths for batch matching.</summary>
        private static string ResolveRequestedFont(Database db, string requested)
        {
            // Resolution order: an existing rooted path, then a repository copy, then the name as
            // given if the host can find it. Blank input or no match returns null.
            if (string.IsNullOrWhiteSpace(requested)) return null;
            if (Path.IsPathRooted(requested) && File.Exists(requested)) return requested;
            string repo = FindRepositoryFont(requested);
            if (!string.IsNullOrWhiteSpace(repo)) return repo;
            if (CanFindFont(db, requested)) return requested;
            return null;
        }

        /// <summary>
        /// Returns installed family names compared case-insensitively, matching how style typefaces
        /// are looked up.
        /// </summary>
        private static HashSet<string> InstalledFontFamilies()
        {
            try
            {
                using (InstalledFontCollection fonts = new InstalledFontCollection())
                {
                    // The collection is disposed after the names are copied into the set.
                    return new HashSet<string>(
                        fonts.Families.Select(f => f.Name),
                        StringComparer.OrdinalIgnoreCase);
                }
            }
            catch
            {
                // If Windows refuses font enumeration, do not thrash every text style.
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// True when a big font is already named, when the text has CJK characters, or when the
        /// style or normal font name contains a Chinese marker. The markers are plain substrings,
        /// so a style called "GB_DIM" or a font "hztxt.shx" qualifies.
        /// </summary>
        private static bool ShouldUseChineseBigFont(
            string styleName,
            string normal,
            string big,
            bool hasCjkText)
        {
            if (!string.IsNullOrWhiteSpace(big)) return true;
            if (hasCjkText) return true;
            string joined = (styleName + " " + normal).ToUpperInvariant();
            return joined.Contains("HZ")
                || joined.Contains("CHINA")
                || joined.Contains("CHINESE")
                || joined.Contains("GB")
                || joined.Contains("中文")
                || joined.Contains("汉字");
        }

        /// <summary>
        /// SHX means the file name ends in .shx and no TrueType face is set.
        /// </summary>
        private static bool IsShxStyle(string normal, string typeFace)
        {
            return !string.IsNullOrWhiteSpace(normal)
                && normal.EndsWith(".shx", StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrWhiteSpace(typeFace);
        }

        /// <summary>
        /// True only when the missing name is an alias key and the replacement's file name is
        /// exactly that alias target. For example, "romsim.shx" replaced by a full path ending in
        /// romans.shx is a reliable alias.
        /// </summary>
        private static bool IsReliableAlias(string missingFont, string replacement)
        {
            string name = Path.GetFileName(missingFont ?? "");
            string alias;
            return !string.IsNullOrWhiteSpace(name)
                && ShxAliases.TryGetValue(name, out alias)
                && alias.Equals(Path.GetFileName(replacement ?? ""),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Substring match over the upper-cased style name and both font names, so "TSSD_REBAR" or
        /// a big font containing "GJZ" marks the style as symbol-sensitive.
        /// </summary>
        private static bool LooksLikeSymbolFont(string styleName, string normal, string big)
        {
            string value = (styleName + " " + normal + " " + big).ToUpperInvariant();
            string[] markers = { "TSSD", "REBAR", "STEEL", "GANGJIN", "GJZ", "钢筋", "符号", "SYMBOL" };
            return markers.Any(value.Contains);
        }

        /// <summary>
        /// Builds per-style usage keyed by text style id. Count, symbol and CJK flags are gathered
        /// here, and the report's question-mark counters are updated as a side effect.
        /// </summary>
        private static Dictionary<ObjectId, StyleUsage> CollectStyleUsages(
            Transaction tr,
            Database db,
            FontRepairReport report,
            HashSet<ObjectId> selectedTextIds)
        {
            var usages = new Dictionary<ObjectId, StyleUsage>();
            try
            {
                // A selection reads only the given objects and the attributes of any block
                // references among them, and returns without scanning the drawing.
                if (selectedTextIds != null)
                {
                    foreach (ObjectId id in selectedTextIds)
                    {
                        CollectTextObject(tr, id, usages, report);
                        // Attributes are read from the reference because the selection holds the
                        // block reference rather than its attribute ids.
                        BlockReference block = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (block != null)
                        {
                            foreach (ObjectId attrId in block.AttributeCollection)
                                CollectTextObject(tr, attrId, usages, report);
                        }
                    }
                    return usages;
                }
                // Without a selection, every block table record is scanned, including layouts and
                // block definitions. Text inside a definition is counted once, not once per
                // insertion.
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId btrId in bt)
                {
                    BlockTableRecord record = tr.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;
                    if (record == null) continue;
                    foreach (ObjectId entId in record)
                    {
                        try
                        {
                            // Each entity has its own try, so one unreadable entity is skipped
                            // without ending the scan.
                            CollectTextObject(tr, entId, usages, report);
                            BlockReference block = tr.GetObject(entId, OpenMode.ForRead) as BlockReference;
                            if (block != null)
                            {
                                foreach (ObjectId attrId in block.AttributeCollection)
                                {
                                    CollectTextObject(tr, attrId, usages, report);
                                }
                            }
                        }
                        catch { /* corrupt entities must not stop diagnostics */ }
                    }
                }
            }
            catch { }
            return usages;
        }

        /// <summary>
        /// Only DBText and MText objects are counted; attribute references are read through the
        /// DBText cast. Other objects, and text whose style id is null or invalid, are ignored.
        /// </summary>
        private static void CollectTextObject(Transaction tr, ObjectId id,
            Dictionary<ObjectId, StyleUsage> usages, FontRepairReport report)
        {
            if (id.IsNull || !id.IsValid) return;
            DBObject obj = tr.GetObject(id, OpenMode.ForRead);
            string text;
            ObjectId styleId;
            DBText dbText = obj as DBText;
            if (dbText != null) { text = dbText.TextString; styleId = dbText.TextStyleId; }
            else
            {
                MText mtext = obj as MText;
                if (mtext == null) return;
                text = mtext.Contents; styleId = mtext.TextStyleId;
            }
            if (styleId.IsNull || !styleId.IsValid) return;
            StyleUsage usage;
            // The first text that uses a style creates its entry; later text adds to the count and
            // can only set flags, never clear them.
            if (!usages.TryGetValue(styleId, out usage)) usages[styleId] = usage = new StyleUsage();
            usage.Count++;
            // These report counters are per text object, not per style.
            if (FontTextClassifier.HasLossMarker(text)) report.LiteralQuestionTextCount++;
            if (FontTextClassifier.HasIsolatedQuestionCandidate(text))
                report.IsolatedQuestionCandidateTextCount++;
            if (FontTextClassifier.HasCjkText(text)) usage.HasCjkText = true;
            if (FontTextClassifier.HasNonAsciiGlyph(text)) usage.HasNonAsciiGlyph = true;
            string symbol = FindSymbolSample(text);
            if (!string.IsNullOrWhiteSpace(symbol))
            {
                usage.SymbolSensitive = true;
                // Only the first symbol found for a style is kept as its sample.
                if (string.IsNullOrWhiteSpace(usage.SymbolSample)) usage.SymbolSample = symbol;
            }
        }

        /// <summary>
        /// Returns the first symbol evidence found, in this order: a %% code with two or three
        /// digits such as "%%130", a \U+ escape whose code is in the private-use range, or a raw
        /// private-use character. For example, "\U+E001" returns the escape as written, "\U+00B0"
        /// is skipped, and a raw U+E001 character returns "U+E001". Text with none of these returns
        /// null.
        /// </summary>
        private static string FindSymbolSample(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            Match numbered = NumberedSymbol.Match(text);
            if (numbered.Success) return numbered.Value;
            foreach (Match match in UnicodeEscape.Matches(text))
            {
                int code;
                if (int.TryParse(match.Groups[1].Value,
                        NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture,
                        out code)
                    && IsPrivateUse(code))
                    return match.Value;
            }
            foreach (char ch in text)
            {
                if (IsPrivateUse(ch))
                    return string.Format("U+{0:X4}", (int)ch);
            }
            return null;
        }

        /// <summary>
        /// Checks the Basic Multilingual Plane private-use range, U+E000 to U+F8FF inclusive.
        /// </summary>
        private static bool IsPrivateUse(int code)
        {
            return (code >= 0xE000 && code <= 0xF8FF);
        }

        private static readonly Regex NumberedSymbol = new Regex(
            @"%%\d{2,3}",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Only an upper-case U matches, because no ignore-case option is given. The hex digits are
        /// captured in group 1 for parsing.
        /// </summary>
        private static readonly Regex UnicodeEscape = new Regex(
            @"\\U\+([0-9A-Fa-f]{4,8})",
            RegexOptions.Compiled);

        /// <summary>
        /// Usage of one text style. Each flag is true if at least one text using the style
        /// triggered it.
        /// </summary>
        private sealed class StyleUsage
        {
            public int Count;
            public bool SymbolSensitive;
            public string SymbolSample;
            public bool HasCjkText;
            public bool HasNonAsciiGlyph;
        }
    }
}
