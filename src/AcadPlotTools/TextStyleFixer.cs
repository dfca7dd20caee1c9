/*
 * Checks and repairs the fonts used by a drawing's text styles. For each non-dependent style it
 * tests whether the main SHX or TrueType font and the big-font SHX can be found, records one
 * DrawingEntry per problem in a DrawingSummary, and, when asked, writes replacement font names
 * inside one transaction. The public Report/Fix/Preview overloads all go through
 * PatchDbFontSubstitutesInternal. That method first runs CollectStyleUsage over DBText and MText
 * to learn how often each style is used and what its text holds, then picks replacements through a
 * chain of resolvers. That chain is the local font store, the plugin Fonts folder, AutoCAD file
 * search and fixed fallback lists. ApplyStyleRequests applies caller-chosen fonts per style
 * instead, and RegisterLocalFonts fills the local store that the resolvers search first.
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

namespace AcadPlotTools
{
    public static partial class TextStyleFixer
    {
        /// <summary>
        /// Main SHX fallback: it is the target of the "hz.shx" override and the second entry in the
        /// ResolveDefaultShxFile order.
        /// </summary>
        private const string DefaultShxFile = "txt.shx";
        /// <summary>
        /// Default big-font SHX: it is an override target for two main-font names and the last
        /// main-font fallback in ResolveDefaultShxFile.
        /// </summary>
        private const string DefaultBigFontFile = "gbcbig.shx";
        /// <summary>
        /// Typeface written into a style whose missing main font is not treated as SHX; bold,
        /// italic, character set and pitch are kept from the old descriptor.
        /// </summary>
        private const string DefaultTypeFace = "Microsoft YaHei";
        private const string LocalFontFolderName = "CadBatchPrint";
        /// <summary>
        /// Subfolder name used twice: under the local font store, and under the application base
        /// directory as the plugin font folder searched by GetLocalSourceShxFilePath.
        /// </summary>
        private const string PluginFiles = "Fonts";

        /// <summary>
        /// 本地字体存放目录
        /// </summary>
        public static string GetFontStoreFolder() => Path.Combine(EnvironmentPaths.GetSpecialFolderPath(System.Environment.SpecialFolder.LocalApplicationData), LocalFontFolderName, PluginFiles);

        /// <summary>
        /// Copies SHX files into the local font store, flattening each to its leaf name and
        /// overwriting an existing copy; returns how many were copied, 0 for null input. Blank,
        /// nonexistent and non-SHX paths are skipped silently. Two sources with the same leaf name
        /// both count, and the later one wins. A File.Copy failure is not caught here, so it stops
        /// the loop and reaches the caller.
        /// </summary>
        public static int RegisterLocalFonts(IEnumerable<string>? fontPaths)
        {
            if (fontPaths is null)
            {
                return 0;
            }

            string dest = GetFontStoreFolder();
            // The store must exist before File.Copy, which does not create missing directories.
            _ = Directory.CreateDirectory(dest);
            int copied = 0;
            foreach (string file in fontPaths)
            {
                if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
                {
                    continue;
                }

                // Only files ending with Shx.FileExtension (case-insensitive) are accepted, since
                // the resolvers look up stored fonts as SHX names.
                if (!file.EndsWith(Shx.FileExtension, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string target = Path.Combine(dest, Path.GetFileName(file));
                File.Copy(file, target, overwrite: true);
                copied++;
            }

            return copied;
        }

        /// <summary>
        /// 检查图纸文字样式的主字体和大字体是否可用，只生成结果，不修改图纸。
        /// </summary>
        public static DrawingSummary ReportTextStyles(Database db)
        {
            // apply is false, so no record is opened for write and the transaction is never
            // committed; only the report is built.
            return PatchDbFontSubstitutesInternal(db, false, null, null, null, true);
        }

        /// <summary>
        /// Limits the report to styles used by the given entities (and attributes of given block
        /// references); an empty sequence gives an empty set, so every style is skipped.
        /// </summary>
        public static DrawingSummary ReportTextStyles(Database db, IEnumerable<ObjectId> sourceEntityIds)
        {
            return PatchDbFontSubstitutesInternal(db, false, ToEntitySet(sourceEntityIds), null, null, true);
        }

        /// <summary>
        /// 重新映射图纸文字样式的缺失字体，优先使用本地字体目录中的 SHX 文件。
        /// </summary>
        public static DrawingSummary FixTextStyles(Database db)
        {
            // Whole drawing, built-in fallbacks only, and empty big-font fields on CJK-using SHX
            // styles are filled as well.
            return PatchDbFontSubstitutesInternal(db, true, null, null, null, true);
        }

        /// <summary>
        /// defaultShx is tried before the built-in list when a missing SHX main font is replaced,
        /// and defaultBigFontShx before the built-in big-font list.
        /// </summary>
        public static DrawingSummary FixTextStyles(Database db, string? defaultShx, string? defaultBigFontShx)
        {
            return PatchDbFontSubstitutesInternal(db, true, null, defaultShx, defaultBigFontShx, true);
        }

        public static DrawingSummary FixTextStyles(Database db, IEnumerable<ObjectId> sourceEntityIds)
        {
            return PatchDbFontSubstitutesInternal(db, true, ToEntitySet(sourceEntityIds), null, null, true);
        }

        public static DrawingSummary FixTextStylesWithFonts(Database db, IEnumerable<ObjectId> sourceEntityIds, string? defaultShx, string? defaultBigFontShx)
        {
            return PatchDbFontSubstitutesInternal(db, true, ToEntitySet(sourceEntityIds), defaultShx, defaultBigFontShx, true);
        }

        /// <summary>
        /// Passes apply = true with applyBigFontDefault = false. Main-font and broken big-font
        /// repairs are therefore written and committed, while empty big-font fields are only
        /// reported, never filled.
        /// </summary>
        public static DrawingSummary PreviewTextStyleFix(Database db, string? defaultShx, string? defaultBigFontShx)
        {
            return PatchDbFontSubstitutesInternal(db, true, null, defaultShx, defaultBigFontShx, false);
        }

        /// <summary>
        /// Applies caller-chosen fonts per style name (request.Key) and returns how many records
        /// were changed, collecting a message for each skipped or failed request. IsLocked clears
        /// the big font. IsEnabled sets the big font from Description. Otherwise Description
        /// becomes the main font, either as an SHX file or as an installed TrueType family. An
        /// exception in one request is recorded and the loop continues; the commit at the end keeps
        /// all changes made before and after it.
        /// </summary>
        public static int ApplyStyleRequests(Database db, IEnumerable<BlockInfo> requests, out List<string> messages)
        {
            messages = new List<string>();
            if (db is null || requests is null)
            {
                return 0;
            }

            // Requests with no key are dropped, and so are requests that have neither IsLocked set
            // nor a Description, because those carry nothing to apply.
            List<BlockInfo> requestList = requests.Where(request =>
                request != null
                && !string.IsNullOrWhiteSpace(request.Key)
                && (request.IsLocked || !string.IsNullOrWhiteSpace(request.Description))).ToList();
            if (requestList.Count == 0)
            {
                return 0;
            }

            int changed = 0;
            // Read once up front; a target counts as a system font only by exact family-name
            // match, ignoring case.
            HashSet<string> systemFonts = GetInstalledSystemFontFamilyNames();
            using Transaction tr = db.TransactionManager.StartTransaction();
            TextStyleTable table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);

            foreach (BlockInfo request in requestList)
            {
                try
                {
                    if (!table.Has(request.Key))
                    {
                        messages.Add($"字体样式“{request.Key}”当前图纸中不存在，已跳过。");
                        continue;
                    }

                    TextStyleTableRecord record = (TextStyleTableRecord)tr.GetObject(table[request.Key], OpenMode.ForRead);
                    // Dependent (xref) styles are skipped because edits to them would not survive
                    // a reload of the external reference.
                    if (record.IsDependent)
                    {
                        messages.Add($"字体样式“{request.Key}”是外部参照依赖样式，已跳过：外部参照请在源文件中转换后再重新引用。");
                        continue;
                    }

                    // IsLocked wins over every other flag: the big-font field is emptied and
                    // Description is ignored.
                    if (request.IsLocked)
                    {
                        record.UpgradeOpen();
                        record.BigFontFileName = string.Empty;
                        changed++;
                        continue;
                    }

                    string target = request.Description.Trim();
                    // Resolved before the branch because both the big-font and the SHX main-font
                    // paths need it; the result is an existing rooted path, a local-store or
                    // plugin-folder path, or the name itself when AutoCAD can find it.
                    string? fallback = ResolveInstalledFontFile(db, target);
                    if (request.IsEnabled)
                    {
                        // A big font must resolve to an SHX name; for example a Description of
                        // "simhei.ttf" is rejected here even if found.
                        if (string.IsNullOrWhiteSpace(fallback) || !fallback!.EndsWith(Shx.FileExtension, StringComparison.OrdinalIgnoreCase))
                        {
                            messages.Add($"字体样式“{request.Key}”的大字体“{target}”无法解析成 BigFont SHX 文件，已跳过。");
                            continue;
                        }

                        record.UpgradeOpen();
                        record.BigFontFileName = fallback;
                        changed++;
                        continue;
                    }

                    // A target is treated as SHX when it ends with the SHX extension, or when it
                    // has some other extension and is not an installed family name. For example,
                    // "hztxt.shx" is SHX, "custom.ttf" not installed is SHX, and "SimSun" without
                    // extension is SHX only if not installed (then it falls to the else branches).
                    bool isShxTarget = target.EndsWith(Shx.FileExtension, StringComparison.OrdinalIgnoreCase)
                        || (!string.IsNullOrWhiteSpace(Path.GetExtension(target)) && !systemFonts.Contains(target));
                    if (isShxTarget)
                    {
                        if (string.IsNullOrWhiteSpace(fallback))
                        {
                            messages.Add($"字体样式“{request.Key}”的字体文件“{target}”无法解析，已跳过。请加入字体包或指定可用的 TTF/OTF 文件名。");
                            continue;
                        }

                        record.UpgradeOpen();
                        record.FileName = fallback;
                        changed++;
                    }
                    else if (systemFonts.Contains(target))
                    {
                        record.UpgradeOpen();
                        FontDescriptor systemDescriptor = record.Font;
                        // Only the typeface changes; the other descriptor fields are copied from
                        // the current font so style and charset stay as they were.
                        record.Font = new FontDescriptor(target, systemDescriptor.Bold, systemDescriptor.Italic, systemDescriptor.CharacterSet, systemDescriptor.PitchAndFamily);
                        changed++;
                    }
                    else
                    {
                        messages.Add($"字体样式“{request.Key}”的字体“{target}”不是本机已安装的 TTF/OTF，且无法按 SHX 文件解析，已跳过。");
                    }
                }
                catch (System.Exception ex)
                {
                    messages.Add($"字体样式“{request.Key}”替换失败：{ex.Message}");
                }
            }

            // Committed even when some requests failed, so every successful change in this call is
            // kept.
            tr.Commit();
            return changed;
        }

        /// <summary>
        /// null stays null, meaning whole drawing; otherwise null or invalid ids are removed and
        /// duplicates collapse.
        /// </summary>
        private static HashSet<ObjectId>? ToEntitySet(IEnumerable<ObjectId>? sourceEntityIds)
        {
            return sourceEntityIds == null ? null : new HashSet<ObjectId>(sourceEntityIds.Where(id => !id.IsNull && id.IsValid));
        }

        /// <summary>
        /// Core of all Report/Fix/Preview overloads. apply controls whether records are written and
        /// the transaction committed, sourceEntityIds restricts work to styles used by those
        /// entities, and the two default names are tried before built-in fallbacks.
        /// applyBigFontDefault allows filling an empty big-font field. Each style can produce up to
        /// three entries: main font missing, big font missing, and big font empty but likely
        /// needed.
        /// </summary>
        private static DrawingSummary PatchDbFontSubstitutesInternal(Database db, bool apply, HashSet<ObjectId>? sourceEntityIds, string? defaultShx, string? defaultBigFontShx, bool applyBigFontDefault)
        {
            DrawingSummary result = new DrawingSummary();
            if (db is null)
            {
                return result;
            }

            // If the installed-font query fails this set is empty, and every TrueType typeface
            // then counts as missing.
            HashSet<string> systemFonts = GetInstalledSystemFontFamilyNames();

            using Transaction tr = db.TransactionManager.StartTransaction();
            // Usage must be collected before the style loop, because the skip rule for selected
            // entities and the big-font heuristics depend on it.
            Dictionary<ObjectId, StyleUsage> usageByStyle = CollectStyleUsage(tr, db, result, sourceEntityIds);
            TextStyleTable table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);

            foreach (ObjectId styleId in table)
            {
                TextStyleTableRecord? record = null;
                try
                {
                    record = (TextStyleTableRecord)tr.GetObject(styleId, OpenMode.ForRead);
                    if (record.IsDependent)
                    {
                        continue;
                    }

                    string currentFileName = record.FileName ?? string.Empty;
                    string currentBigFontFileName = record.BigFontFileName ?? string.Empty;
                    string currentTypeFace = record.Font.TypeFace ?? string.Empty;
                    usageByStyle.TryGetValue(styleId, out StyleUsage? usage);
                    // With an entity selection, styles no selected text uses are left out
                    // entirely, even if their fonts are broken.
                    if (sourceEntityIds != null && usage == null)
                    {
                        continue;
                    }

                    // A hint comes from private-use or code-pattern text found by
                    // CollectEntityUsage, or from keywords in the style, file or big-font names. A
                    // hint blocks automatic replacement unless a same-named local copy exists.
                    bool hasBigFontHint = (usage != null && usage.HasFontReference) || HasBigFontNameHint(record.Name, currentFileName, currentBigFontFileName);
                    bool mainProblem = IsMainFontMissing(db, currentFileName, currentTypeFace, systemFonts);
                    bool bigFontProblem = !string.IsNullOrWhiteSpace(currentBigFontFileName) && !FontFileExists(db, currentBigFontFileName);
                    // Third case: nothing is broken, the big-font field is empty, the style is
                    // SHX-only and its text contains CJK. This is reported so a big font can be
                    // added.
                    bool defaultBigFontProblem = !mainProblem
                        && !bigFontProblem
                        && string.IsNullOrWhiteSpace(currentBigFontFileName)
                        && usage is
                        {
                            ContainsSpecialCharacters: true
                        }
                        && IsShxOnlyStyle(currentFileName, currentTypeFace);

                    if (!mainProblem && !bigFontProblem && !defaultBigFontProblem)
                    {
                        continue;
                    }

                    if (mainProblem)
                    {
                        // A same-named copy in the local store or plugin folder is the preferred
                        // replacement, because it is the exact font the style names.
                        string? existingRegisteredShx = GetLocalSourceShxFilePath(currentFileName);
                        // The replacement stays SHX when the current file is SHX, when the local
                        // copy is SHX, or when a file name is set without a typeface. For example,
                        // FileName "hztxt.shx" gives SHX, while FileName "" with TypeFace "Arial"
                        // gives the TrueType default.
                        bool wantsShx = currentFileName.EndsWith(Shx.FileExtension, StringComparison.OrdinalIgnoreCase)
                                        || (!string.IsNullOrWhiteSpace(existingRegisteredShx) && existingRegisteredShx!.EndsWith(Shx.FileExtension, StringComparison.OrdinalIgnoreCase))
                                        || (!string.IsNullOrWhiteSpace(currentFileName) && string.IsNullOrWhiteSpace(currentTypeFace));
                        string? fallbackShx = wantsShx ? ResolveInstalledFontFile(db, defaultShx) : null;
                        // Order: local copy, then defaultShx, then ResolveDefaultShxFile (override
                        // map, then fixed list). For non-SHX styles, chosen is always
                        // DefaultTypeFace, so patchable then depends only on the hint.
                        string? chosen = !string.IsNullOrWhiteSpace(existingRegisteredShx)
                            ? existingRegisteredShx
                            : wantsShx
                                ? (!string.IsNullOrWhiteSpace(fallbackShx) ? fallbackShx : ResolveDefaultShxFile(db, currentFileName))
                                : DefaultTypeFace;
                        bool isOverride = wantsShx && IsOverrideReplacement(currentFileName, chosen);
                        // Not patchable when nothing resolved, or when a big-font hint exists and
                        // there is no same-named local copy to rely on.
                        bool patchable = !string.IsNullOrWhiteSpace(chosen) && (!hasBigFontHint || !string.IsNullOrWhiteSpace(existingRegisteredShx));

                        // DrawingEntry fields are used as report columns: FileName is the style
                        // name, Layout is the missing font, Plotter is the replacement leaf,
                        // Device is the reason text, Quantity is the use count and Title is the
                        // first detected code.
                        result.Entries.Add(new DrawingEntry
                        {
                            FileName = record.Name,
                            Layout = string.IsNullOrWhiteSpace(currentFileName) ? currentTypeFace : currentFileName,
                            Plotter = patchable ? Path.GetFileName(chosen) : "(未找到)",
                            Device = patchable
                                ? (wantsShx
                                    ? (isOverride ? "样式主 Shx 字体缺失，按替换表改用同类 Shx 字体" : "样式主 Shx 字体缺失，改用同目录或安装路径已注册的本机 fonts 里的 Shx 字体")
                                    : "样式主字体缺失，改用默认 TrueType 字体")
                                : (hasBigFontHint ? "样式主字体缺失，样式疑似需要大字体，未自动替换" : "样式主 Shx 字体缺失并且未在安装字体中找到可用的 Shx 文件"),
                            IsComplete = patchable,
                            HasSheetNote = hasBigFontHint,
                            Quantity = usage?.UseCount ?? 0,
                            Title = usage?.FontNameHint
                        });

                        if (apply && patchable)
                        {
                            record.UpgradeOpen();
                            if (wantsShx)
                            {
                                record.FileName = chosen;
                                // Because the current big font must be empty here,
                                // LooksLikeShxFile decides on CJK use or name keywords. When
                                // either holds, a big font is added along with the new main SHX so
                                // CJK text still renders.
                                if (LooksLikeShxFile(record.Name, currentFileName, currentBigFontFileName, usage?.ContainsSpecialCharacters == true) && string.IsNullOrWhiteSpace(currentBigFontFileName))
                                {
                                    // defaultBigFontShx counts only if it resolves to an SHX name;
                                    // otherwise the fixed big-font list is searched.
                                    string? bigFallback = ResolveShxFile(db, defaultBigFontShx) ?? ResolveDefaultBigFontFile(db, null);
                                    if (!string.IsNullOrWhiteSpace(bigFallback))
                                    {
                                        record.BigFontFileName = bigFallback;
                                    }
                                }
                            }
                            else
                            {
                                // The else branch always writes DefaultTypeFace, even when chosen
                                // came from a local copy.
                                FontDescriptor old = record.Font;
                                record.Font = new FontDescriptor(DefaultTypeFace, old.Bold, old.Italic, old.CharacterSet, old.PitchAndFamily);
                            }
                        }
                    }

                    if (bigFontProblem)
                    {
                        // A same-named local copy of the missing big font is preferred over any
                        // default.
                        string? localBigFont = GetLocalSourceShxFilePath(currentBigFontFileName);
                        string? defaultBigFont = ResolveShxFile(db, defaultBigFontShx);
                        // PlotRules.IsPlainSheet gets the main-font state, whether a local copy
                        // and a default exist, the use count, mixed-text and hint flags; when it
                        // returns true, the big-font field is cleared instead of replaced.
                        bool bigFontRemove = PlotRules.IsPlainSheet(
                            mainProblem,
                            !string.IsNullOrWhiteSpace(localBigFont),
                            !string.IsNullOrWhiteSpace(defaultBigFontShx),
                            usage?.UseCount ?? 0,
                            usage?.ContainsMixedText ?? false,
                            hasBigFontHint);
                        // Replacement order when not clearing: local copy, then defaultBigFontShx
                        // resolved as SHX, then ResolveDefaultBigFontFile, which checks the local
                        // store again and then its fixed list.
                        string? replacementBigFont = bigFontRemove
                            ? string.Empty
                            : !string.IsNullOrWhiteSpace(localBigFont)
                                ? localBigFont
                                : !string.IsNullOrWhiteSpace(defaultBigFont) ? defaultBigFont : ResolveDefaultBigFontFile(db, currentBigFontFileName);
                        // Clearing is always patchable; a real replacement also needs a resolved
                        // name and, when a hint exists, a local copy.
                        bool bigFontPatchable = bigFontRemove || (!string.IsNullOrWhiteSpace(replacementBigFont) && (!hasBigFontHint || !string.IsNullOrWhiteSpace(localBigFont)));

                        result.Entries.Add(new DrawingEntry
                        {
                            FileName = record.Name,
                            Layout = currentBigFontFileName,
                            Plotter = bigFontRemove ? "(清空大字体)" : bigFontPatchable ? Path.GetFileName(replacementBigFont) : "(未找到)",
                            Device = bigFontRemove
                                ? "BigFont SHX 字体文件无法打开(样式未检测到 BigFont 符号)"
                                : bigFontPatchable
                                    ? "BigFont SHX 字体文件无法打开"
                                    : (hasBigFontHint ? "BigFont SHX 字体文件无法打开，样式疑似需要大字体，未自动替换" : "BigFont SHX 字体文件无法打开，且未找到可用的 BigFont SHX 文件"),
                            IsBlocked = bigFontRemove,
                            IsComplete = bigFontPatchable,
                            HasSheetNote = hasBigFontHint,
                            Quantity = usage?.UseCount ?? 0,
                            Title = usage?.FontNameHint
                        });

                        if (apply && bigFontPatchable)
                        {
                            // The main-font block above may already have opened the record for
                            // write, so it is only upgraded if it is not yet write-enabled.
                            if (!record.IsWriteEnabled)
                            {
                                record.UpgradeOpen();
                            }

                            if (bigFontRemove)
                            {
                                record.BigFontFileName = string.Empty;
                                // Moves to the next style; the empty-big-font case cannot also
                                // apply, since it requires no big-font problem.
                                continue;
                            }

                            // Reads record.FileName after the main-font block, so a name already
                            // replaced there is kept. Only a main font that is still empty or
                            // unfindable gets a fallback here, so the new big font is not paired
                            // with a broken main font.
                            if (string.IsNullOrWhiteSpace(record.FileName) || !FontFileExists(db, record.FileName))
                            {
                                string? mainFallback = ResolveInstalledFontFile(db, defaultShx) ?? ResolveDefaultShxFile(db, record.FileName);
                                if (!string.IsNullOrWhiteSpace(mainFallback))
                                {
                                    record.FileName = mainFallback;
                                }
                            }

                            record.BigFontFileName = replacementBigFont;
                        }
                    }

                    if (defaultBigFontProblem)
                    {
                        string? replacementBigFont = ResolveShxFile(db, defaultBigFontShx) ?? ResolveDefaultBigFontFile(db, null);
                        // Filling needs applyBigFontDefault, a resolved SHX big font and no hint;
                        // otherwise the entry is report-only.
                        bool prune = applyBigFontDefault && !string.IsNullOrWhiteSpace(replacementBigFont) && !hasBigFontHint;

                        result.Entries.Add(new DrawingEntry
                        {
                            FileName = record.Name,
                            Layout = "(空/未设置)",
                            Plotter = prune ? Path.GetFileName(replacementBigFont) : "(未替换)",
                            Device = prune
                                ? "样式中含中文字符，疑似需要 SHX 大字体，但大字体字段为空，会影响中文字符显示"
                                : (hasBigFontHint ? "样式中含中文字符且大字体字段为空，样式疑似需要大字体，未自动指定" : "样式中含中文字符且大字体字段为空，未找到可用的 BigFont SHX 文件"),
                            IsComplete = prune,
                            HasSheetNote = hasBigFontHint,
                            Quantity = usage?.UseCount ?? 0,
                            Title = usage?.FontNameHint
                        });

                        if (apply && prune)
                        {
                            if (!record.IsWriteEnabled)
                            {
                                record.UpgradeOpen();
                            }

                            record.BigFontFileName = replacementBigFont;
                        }
                    }
                }
                catch
                {
                    // Any failure on one style is counted and the loop continues. Entries already
                    // added for that style stay in the result.
                    result.FailureCount++;
                }
            }

            // Without apply nothing was written, and disposing the uncommitted transaction ends it
            // without changes.
            if (apply)
            {
                tr.Commit();
            }

            return result;
        }

        /// <summary>
        /// A style is missing its main font only if it names one: true when the file is not found
        /// and the typeface is not installed. A style with both fields empty counts as fine. For
        /// example, FileName "abc.shx" not found with TypeFace "" gives true.
        /// </summary>
        private static bool IsMainFontMissing(Database db, string fileName, string typeFace, HashSet<string> systemFonts)
        {
            if (!string.IsNullOrWhiteSpace(fileName) && FontFileExists(db, fileName))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(typeFace) && systemFonts.Contains(typeFace))
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(fileName) || !string.IsNullOrWhiteSpace(typeFace);
        }

        /// <summary>
        /// Builds per-style usage keyed by the style's ObjectId and also bumps result counters.
        /// With a selection, only those entities and the attributes of selected block references
        /// are read. In that path one failing entity ends collection and the summary so far is
        /// returned. Without a selection, every entity of every block table record (layouts and
        /// block definitions) plus reference attributes is read, skipping failures one by one.
        /// </summary>
        private static Dictionary<ObjectId, StyleUsage> CollectStyleUsage(Transaction tr, Database db, DrawingSummary result, HashSet<ObjectId>? sourceEntityIds)
        {
            Dictionary<ObjectId, StyleUsage> summary = new Dictionary<ObjectId, StyleUsage>();

            try
            {
                if (sourceEntityIds != null)
                {
                    foreach (ObjectId id in sourceEntityIds)
                    {
                        // Attributes are separate objects owned by the reference, so they are read
                        // explicitly; the reference itself is not text and adds nothing.
                        CollectEntityUsage(tr, id, summary, result);

                        BlockReference? owner = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                        if (owner != null)
                        {
                            foreach (ObjectId attributeId in owner.AttributeCollection)
                            {
                                CollectEntityUsage(tr, attributeId, summary, result);
                            }
                        }
                    }

                    return summary;
                }

                BlockTable blockTable = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId blockId in blockTable)
                {
                    BlockTableRecord? blockRecord = tr.GetObject(blockId, OpenMode.ForRead) as BlockTableRecord;
                    if (blockRecord is null)
                    {
                        continue;
                    }

                    foreach (ObjectId entityId in blockRecord)
                    {
                        try
                        {
                            CollectEntityUsage(tr, entityId, summary, result);

                            BlockReference? owner = tr.GetObject(entityId, OpenMode.ForRead) as BlockReference;
                            if (owner is not null)
                            {
                                foreach (ObjectId attributeId in owner.AttributeCollection)
                                {
                                    CollectEntityUsage(tr, attributeId, summary, result);
                                }
                            }
                        }
                        catch
                        {
                            // 单个实体读取失败时继续统计其他实体。
                        }
                    }
                }
            }
            catch
            {
                // 无法读取块表时忽略。
            }

            return summary;
        }

        /// <summary>
        /// Counts one use per DBText or MText and sets the style's flags from its text; other
        /// objects and text with an invalid style id are ignored. result.WarningCount and
        /// result.SkipCount are incremented per matching text, not per style.
        /// </summary>
        private static void CollectEntityUsage(Transaction tr, ObjectId entityId, Dictionary<ObjectId, StyleUsage> summary, DrawingSummary result)
        {
            if (entityId.IsNull || !entityId.IsValid)
            {
                return;
            }

            DBObject? obj = tr.GetObject(entityId, OpenMode.ForRead);
            string text;
            ObjectId styleId;
            switch (obj)
            {
                case DBText dbText:
                    text = dbText.TextString;
                    styleId = dbText.TextStyleId;
                    break;
                case MText mText:
                    // MText.Contents still contains inline format codes, so the pattern checks
                    // below also see those codes.
                    text = mText.Contents;
                    styleId = mText.TextStyleId;
                    break;
                default:
                    return;
            }

            if (styleId.IsNull || !styleId.IsValid)
            {
                return;
            }

            if (!summary.TryGetValue(styleId, out StyleUsage? current))
            {
                current = new StyleUsage();
                // First use of a style creates its entry, so presence in the dictionary means at
                // least one text uses the style.
                summary[styleId] = current;
            }

            current.UseCount++;
            if (TextDetector.IsCjkText(text))
            {
                result.WarningCount++;
            }

            if (TextDetector.MatchesAltPattern(text))
            {
                result.SkipCount++;
            }

            if (TextDetector.ContainsCjk(text))
            {
                current.ContainsSpecialCharacters = true;
            }

            if (TextDetector.ContainsNonAscii(text))
            {
                current.ContainsMixedText = true;
            }

            string? detectedBigFontCode = DetectBigFontSampleCode(text);
            if (!string.IsNullOrWhiteSpace(detectedBigFontCode))
            {
                current.HasFontReference = true;
                if (string.IsNullOrWhiteSpace(current.FontNameHint))
                {
                    // Only the first code found is kept, giving the report one example per style.
                    current.FontNameHint = detectedBigFontCode;
                }
            }
        }

        /// <summary>
        /// Returns a sample that suggests big-font use, or null. Stages in order: a direct pattern
        /// match; a hex-escape match whose group 1 parses as a hex code in the private-use range;
        /// any raw private-use character. For example, a raw U+E0A1 yields "\U+E0A1".
        /// </summary>
        private static string? DetectBigFontSampleCode(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            Match directCode = BigFontCodePattern.Match(text);
            if (directCode.Success)
            {
                return directCode.Value;
            }

            foreach (Match hexMatch in BigFontHexCodePattern.Matches(text))
            {
                // Matches whose group is not valid hex are skipped rather than failing the whole
                // text.
                if (!int.TryParse(hexMatch.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                {
                    continue;
                }

                if (IsLikelyBigFontCjkSymbol(code))
                {
                    return hexMatch.Value;
                }
            }

            foreach (char current in text)
            {
                if (IsLikelyBigFontCjkSymbol(current))
                {
                    return string.Format("\\U+{0:X4}", (int)current);
                }
            }

            return null;
        }

        /// <summary>
        /// The Unicode Private Use Area, 0xE000 to 0xF8FF inclusive.
        /// </summary>
        private static bool IsLikelyBigFontCjkSymbol(int value)
        {
            return value >= 0xE000 && value <= 0xF8FF;
        }

        /// <summary>
        /// Case-insensitive map from an original SHX leaf name to the replacement used by
        /// ResolveDefaultShxFile. IsOverrideReplacement uses the same map to label such a swap in
        /// the report.
        /// </summary>
        private static readonly Dictionary<string, string> ExportOverrideMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "gbtext.shx", DefaultBigFontFile },
            { "ly.shx", DefaultBigFontFile },
            { "hz.shx", DefaultShxFile }
        };

        private static readonly Regex BigFontCodePattern = new Regex(DevUi.DatatransferBigFontCodePattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex BigFontHexCodePattern = new Regex(DevUi.DatatransferBigFontHexCodePattern, RegexOptions.Compiled);

        /// <summary>
        /// Mutable per-style accumulator filled by CollectEntityUsage; flags only ever go from
        /// false to true.
        /// </summary>
        private sealed class StyleUsage
        {
            public int UseCount;
            public bool HasFontReference;
            public string? FontNameHint;
            public bool ContainsSpecialCharacters;
            public bool ContainsMixedText;
        }

        /// <summary>
        /// 按替换表或默认顺序查找可用的主 SHX 字体文件
        /// </summary>
        private static string? ResolveDefaultShxFile(Database db, string? fileName)
        {
            // Only the leaf name is looked up, so "C:\fonts\hz.shx" and "hz.shx" map the same way.
            // The mapped name is used only if AutoCAD can find it; otherwise the fixed list is
            // searched.
            string fallbackLeaf = Path.GetFileName(fileName ?? string.Empty);
            string mapped;
            if (!string.IsNullOrWhiteSpace(fallbackLeaf) && ExportOverrideMap.TryGetValue(fallbackLeaf, out mapped) && FontFileExists(db, mapped))
            {
                return mapped;
            }

            string[] fallbackOrder =
            [
                "kt.shx",
                DefaultShxFile,
                DefaultBigFontFile
            ];

            // Returns a bare file name, not a path, or null when none of the three is findable.
            return fallbackOrder.FirstOrDefault(file => FontFileExists(db, file));
        }

        /// <summary>
        /// 优先使用本地字体目录中的同名大字体，否则按默认顺序查找可用的大字体文件
        /// </summary>
        private static string? ResolveDefaultBigFontFile(Database db, string? fileName)
        {
            // Callers that pass null skip this step, since a blank leaf resolves to nothing.
            string? installedBigFont = GetLocalSourceShxFilePath(fileName);
            if (!string.IsNullOrWhiteSpace(installedBigFont))
            {
                return installedBigFont;
            }

            string[] fallbackOrder =
            [
                "hzs.shx",
                "gbcbig.shx",
                "bigfont.shx",
                "zhongyi.shx"
            ];

            // Returns the first findable name in this order, or null.
            return fallbackOrder.FirstOrDefault(file => FontFileExists(db, file));
        }

        /// <summary>
        /// Like ResolveInstalledFontFile but accepts only results ending with the SHX extension;
        /// for example, an existing "arial.ttf" gives null.
        /// </summary>
        private static string? ResolveShxFile(Database db, string? fileName)
        {
            string? resolved = ResolveInstalledFontFile(db, fileName);
            return !string.IsNullOrWhiteSpace(resolved) && resolved!.EndsWith(Shx.FileExtension, StringComparison.OrdinalIgnoreCase) ? resolved : null;
        }

        /// <summary>
        /// True if the name, or the name with the SHX extension added when it has no extension,
        /// exists either as a rooted path or through AutoCAD's FindFile for this database. For
        /// example, "hztxt" tries "hztxt" and then "hztxt" plus the extension. Lookup exceptions
        /// count as not found for that candidate.
        /// </summary>
        private static bool FontFileExists(Database db, string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return false;
            }

            string[] candidates = string.IsNullOrWhiteSpace(Path.GetExtension(fileName))
                ? new[] { fileName, fileName + Shx.FileExtension }
                : new[] { fileName };

            foreach (string candidate in candidates)
            {
                if (Path.IsPathRooted(candidate) && File.Exists(candidate))
                {
                    return true;
                }

                try
                {
                    string found = HostApplicationServices.Current.FindFile(candidate, db, FindFileHint.Default);
                    // FindFile's result is checked on disk as well, so only a file that actually
                    // exists counts.
                    if (!string.IsNullOrWhiteSpace(found) && File.Exists(found))
                    {
                        return true;
                    }
                }
                catch
                {
                    // AutoCAD 查找可能受宿主环境影响，这里用扩展名/绝对路径补充判断。
                }
            }

            return false;
        }

        /// <summary>
        /// 在本地字体目录和插件目录中查找同名 SHX 文件
        /// </summary>
        private static string? GetLocalSourceShxFilePath(string? sourceName)
        {
            // Only the leaf is used, so any directory in the style's stored path is ignored and
            // the lookup is by name.
            string leaf = Path.GetFileName(sourceName ?? string.Empty);

            if (string.IsNullOrWhiteSpace(leaf))
            {
                return null;
            }

            string[] candidates = string.IsNullOrWhiteSpace(Path.GetExtension(leaf))
                ? new[] { leaf, leaf + Shx.FileExtension }
                : new[] { leaf };

            string installed = GetFontStoreFolder();
            string pluginDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PluginFiles);

            // For each candidate name the local store is checked before the plugin folder, and the
            // exact name before the one with the extension added.
            foreach (string name in candidates)
            {
                string installedPath = Path.Combine(installed, name);
                if (File.Exists(installedPath))
                {
                    return installedPath;
                }

                string local = Path.Combine(pluginDir, name);
                if (File.Exists(local))
                {
                    return local;
                }
            }

            return null;
        }

        /// <summary>
        /// 按绝对路径、本地字体目录、AutoCAD 搜索路径的顺序解析字体文件
        /// </summary>
        private static string? ResolveInstalledFontFile(Database db, string? sourceOrInstalledName)
        {
            if (string.IsNullOrWhiteSpace(sourceOrInstalledName))
            {
                return null;
            }

            // A rooted path that exists is returned unchanged, before any renaming lookup.
            if (Path.IsPathRooted(sourceOrInstalledName) && File.Exists(sourceOrInstalledName))
            {
                return sourceOrInstalledName;
            }

            string? local = GetLocalSourceShxFilePath(sourceOrInstalledName);
            if (!string.IsNullOrWhiteSpace(local))
            {
                return local;
            }

            // Here the original name, not the found path, is returned, so the style keeps a name
            // that AutoCAD resolves on its own.
            if (FontFileExists(db, sourceOrInstalledName!))
            {
                return sourceOrInstalledName;
            }

            return null;
        }

        private static HashSet<string> GetInstalledSystemFontFamilyNames()
        {
            try
            {
                using InstalledFontCollection collection = new InstalledFontCollection();
                // Family names compared ignoring case, so "microsoft yahei" matches
                // DefaultTypeFace.
                return new HashSet<string>(collection.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// True when a big font is already set, when the caller reports CJK use, or when the style
        /// name or file contains one of the keywords. For example, style "Standard" with "txt.shx"
        /// matches "TXT". Despite the name, it never checks a file.
        /// </summary>
        private static bool LooksLikeShxFile(string name, string mappedFile, string? currentBigFontFileName, bool isExportEligible)
        {
            if (!string.IsNullOrWhiteSpace(currentBigFontFileName))
            {
                return true;
            }

            if (isExportEligible)
            {
                return true;
            }

            // The backslash separator keeps the two names from joining into a keyword across their
            // boundary.
            string upper = (name + "\\" + mappedFile).ToUpperInvariant();
            return upper.Contains("HZ") || upper.Contains("GB") || upper.Contains("BIGFONT") || upper.Contains("TXT") || upper.Contains("GBCBIG") || upper.Contains("SIMSUN");
        }

        /// <summary>
        /// True only for a file name ending with the SHX extension and no TrueType typeface.
        /// </summary>
        private static bool IsShxOnlyStyle(string fileName, string typeFace)
        {
            return !string.IsNullOrWhiteSpace(fileName)
                   && fileName.EndsWith(Shx.FileExtension, StringComparison.OrdinalIgnoreCase)
                   && string.IsNullOrWhiteSpace(typeFace);
        }

        /// <summary>
        /// True when the original leaf is a key of ExportOverrideMap and the replacement leaf
        /// equals its mapped value. For example, "hz.shx" replaced by DefaultShxFile gives true,
        /// while the same replacement for an unmapped name gives false.
        /// </summary>
        private static bool IsOverrideReplacement(string? originalFileName, string? replacementFileName)
        {
            string originalLeaf = Path.GetFileName(originalFileName ?? string.Empty);
            string replacementLeaf = Path.GetFileName(replacementFileName ?? string.Empty);
            return !string.IsNullOrWhiteSpace(originalLeaf)
                   && ExportOverrideMap.TryGetValue(originalLeaf, out string mapped)
                   && mapped.Equals(replacementLeaf, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Substring match on the upper-cased style, file and big-font names. It matches inside
        /// longer words too, so a style named "Unicode" matches "UNI" and counts as a hint.
        /// </summary>
        private static bool HasBigFontNameHint(string name, string fileName, string bigFontFileName)
        {
            string upper = (name + "\\" + fileName + "\\" + bigFontFileName).ToUpperInvariant();
            string[] keywords =
            [
                "KT",
                "UNI",
                "CHS",
                "CHN",
                "FANG",
                "SONG",
                "HEI",
                "KAI"
            ];
            return keywords.Any(upper.Contains);
        }
    }
}
