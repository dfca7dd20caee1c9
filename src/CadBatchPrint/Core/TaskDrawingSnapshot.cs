/*
 * Makes a frozen copy of a DWG drawing for a print task. The source database is saved to a hidden
 * staging file and reopened, and every external reference, raster image and underlay it uses is
 * copied into a sibling "_assets" folder with its path rewritten as relative. A ".assets.json"
 * manifest then records the relative path, SHA-256 hash, length and kind of each file. The three
 * public Create* entry points all lead into Create, which owns one FreezeContext shared by the
 * mutually recursive CreateDatabase and FreezeFile calls. A structural fingerprint is compared
 * after each save and reopen, and a failure deletes what was created. VerifyFrozenDependencies
 * rechecks a finished copy against its manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadBatchPrint.Core
{
    public static class TaskDrawingSnapshot
    {
        /// <summary>
        /// Captures a drawing open in the editor, in one of two ways. The saved file is read from
        /// disk only when doc is active, DBMOD reads 0, the original exists, and it resolves to the
        /// same full path as doc.Name. In every other case the live database is captured with
        /// verifyOriginalFile false, so the disk file is not hashed around the save.
        /// </summary>
        public static List<string> CreateFromOpenDocument(Autodesk.AutoCAD.ApplicationServices.Document doc, string destinationDwg, string originalPath)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            // The document lock is held across the capture and the post-checks below, not just the
            // capture.
            using (doc.LockDocument())
            {
                var active = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                // DBMOD comes from GetSystemVariable, which reflects the active document, so it is
                // read only when doc is active; otherwise before stays -1 and the checks at the
                // end are skipped.
                bool clean = active == doc;
                int before = clean ? Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("DBMOD")) : -1;
                var warnings = clean && before == 0 && File.Exists(originalPath)
                    && string.Equals(Path.GetFullPath(originalPath), Path.GetFullPath(doc.Name), StringComparison.OrdinalIgnoreCase)
                    ? CreateCleanSavedDocument(originalPath, destinationDwg) : Create(doc.Database, destinationDwg, originalPath, true, false);
                try
                {
                    // A change of active document during capture discards the finished copy
                    // through the catch below.
                    if (active != Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument)
                        throw new InvalidOperationException("捕获期间活动图纸发生切换，请切回原图后重试。");
                    if (clean)
                    {
                        // ValidateModificationState throws on a disallowed DBMOD change. An
                        // allowed but different value only adds a warning.
                        int after = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("DBMOD"));
                        ValidateModificationState(before, after);
                        if (after != before) warnings.Add("捕获期间窗口或视图状态更新；原有未保存标志已保留。");
                    }
                }
                catch
                {
                    // Create has already returned successfully here, so its own rollback list is
                    // gone; DeleteSnapshot finds the assets again through the manifest.
                    DeleteSnapshot(destinationDwg);
                    throw;
                }
                return warnings;
            }
        }

        /// <summary>
        /// Every step is guarded on its own, so one failed deletion does not stop the rest. If the
        /// manifest cannot be read, ReadFrozenDependencies throws and no assets are removed, but
        /// the drawing, manifest and folder are still attempted. The manifest also lists the
        /// drawing itself, so the loop may already delete it before the explicit delete below.
        /// </summary>
        private static void DeleteSnapshot(string destinationDwg)
        {
            // Removes the copy, its listed assets and manifest written by this run.
            string destination = Path.GetFullPath(destinationDwg);
            string baseDirectory = Path.GetDirectoryName(destination);
            try
            {
                foreach (var dependency in ReadFrozenDependencies(destination))
                    try { if (dependency != null && !string.IsNullOrWhiteSpace(dependency.RelativePath)) File.Delete(Path.Combine(baseDirectory, dependency.RelativePath)); } catch { }
            }
            catch { }
            try { if (File.Exists(destination)) File.Delete(destination); } catch { }
            try { if (File.Exists(destination + ".assets.json")) File.Delete(destination + ".assets.json"); } catch { }
            // The asset folder is removed only when empty, so any file not named in the manifest
            // keeps it in place.
            try { if (Directory.Exists(destination + "_assets") && !Directory.EnumerateFileSystemEntries(destination + "_assets").Any()) Directory.Delete(destination + "_assets"); } catch { }
        }

        /// <summary>
        /// Reads the saved original into a side database and makes it the working database while
        /// Create runs. The finally block restores the previous working database even when Create
        /// throws. The disk file is hashed before and after, so a write to it during capture raises
        /// an IOException.
        /// </summary>
        private static List<string> CreateCleanSavedDocument(string originalPath, string destinationDwg)
        {
            string originalHash = HashSharedSource(originalPath);
            using (var helper = new Database(false, true))
            {
                // CloseInput(true) finishes loading the whole file and releases it, so the drawing
                // file is not held open while the copy is built.
                helper.ReadDwgFile(originalPath, FileOpenMode.OpenForReadAndReadShare, true, null);
                helper.CloseInput(true);
                var previous = HostApplicationServices.WorkingDatabase;
                try
                {
                    HostApplicationServices.WorkingDatabase = helper;
                    var warnings = Create(helper, destinationDwg, originalPath, true, false);
                    if (!string.Equals(originalHash, HashSharedSource(originalPath), StringComparison.OrdinalIgnoreCase))
                        throw new IOException("捕获期间磁盘原图发生变化，请重新加入。");
                    return warnings;
                }
                finally { HostApplicationServices.WorkingDatabase = previous; }
            }
        }

        /// <summary>
        /// Opens with FileShare.ReadWrite | FileShare.Delete, so hashing still works while another
        /// handle holds the file open for writing. File.OpenRead, used by HashFile, would fail in
        /// that case. Returns 64 uppercase hex characters.
        /// </summary>
        private static string HashSharedSource(string path)
        {
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
        }

        /// <summary>
        /// Compares two DBMOD bitmasks. The first test fails when a bit set before is now clear.
        /// The second fails when any bit other than 0x08 and 0x10 differs. For example, before 1
        /// and after 0x19 passes, because only those two bits were added. Before 1 and after 0
        /// fails the first test, and before 0 and after 4 fails the second.
        /// </summary>
        private static void ValidateModificationState(int before, int after)
        {
            if ((before & ~after) != 0 || ((before ^ after) & ~0x18) != 0)
                throw new InvalidOperationException("捕获期间原图内容或未保存状态发生变化（DBMOD " + before + " → " + after + "），任务副本未加入。请保留原图现场。");
        }

        /// <summary>
        /// Checks that the file exists, then normalizes the path before reading it. Create keeps
        /// its defaults here: the original path maps to the copy, and the original file is hashed
        /// before and after the save.
        /// </summary>
        public static List<string> CreateFromFile(string originalPath, string destinationDwg)
        {
            if (string.IsNullOrWhiteSpace(originalPath) || !File.Exists(originalPath))
                throw new FileNotFoundException("原 DWG 文件不存在，无法加入任务。", originalPath);
            originalPath = Path.GetFullPath(originalPath);
            using (var db = new Database(false, true))
            {
                db.ReadDwgFile(originalPath, FileOpenMode.OpenForReadAndReadShare, true, null);
                db.CloseInput(true);
                return Create(db, destinationDwg, originalPath);
            }
        }

        /// <summary>
        /// mapOriginalAsDestination is false, so a reference pointing back at originalPath is
        /// frozen as a separate asset rather than redirected to the copy.
        /// </summary>
        public static List<string> CreateFromDatabase(Database source, string destinationDwg, string originalPath)
        {
            if (source == null) throw new ArgumentNullException("source");
            return Create(source, destinationDwg, originalPath, false);
        }

        /// <summary>
        /// Checks that the destination is non-empty, resolvable and short enough, and that neither
        /// the copy nor its manifest or asset folder already exists. It must also not equal the
        /// original. Create then seeds the context, runs CreateDatabase, and writes the manifest
        /// from Kinds. It verifies the result by reading the manifest back. Any exception deletes
        /// the recorded files, the manifest and an empty asset folder, then rethrows.
        /// </summary>
        private static List<string> Create(Database source, string destinationDwg, string originalPath,
            bool mapOriginalAsDestination = true, bool verifyOriginalFile = true)
        {
            if (string.IsNullOrWhiteSpace(destinationDwg)) throw new ArgumentException("任务副本路径不能为空。");
            string destination;
            try { destination = Path.GetFullPath(destinationDwg); }
            catch (PathTooLongException ex) { throw new IOException("任务文件路径过长，请使用更短的任务目录或图名后重试。", ex); }
            // ".assets.json" is the longest name derived from the destination, so checking it also
            // covers the "_assets" folder.
            RequireWritablePathLength(destination + ".assets.json");
            if (File.Exists(destination))
                throw new IOException("任务副本已存在，未覆盖：" + destination);
            if (!string.IsNullOrEmpty(originalPath) && Path.IsPathRooted(originalPath) &&
                string.Equals(destination, Path.GetFullPath(originalPath), StringComparison.OrdinalIgnoreCase))
                throw new IOException("任务副本不能与原图使用同一路径。");
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            var context = new FreezeContext(destination);
            if (File.Exists(context.ManifestPath) || Directory.Exists(context.AssetDirectory))
                throw new IOException("此任务副本已有资源或清单，未覆盖：" + destination);
            // Mapping the original to the destination makes FreezeFile return the copy itself when
            // an xref refers back to the original drawing. Without it, a second copy of the same
            // drawing would be frozen.
            if (mapOriginalAsDestination && !string.IsNullOrWhiteSpace(originalPath) && Path.IsPathRooted(originalPath))
                context.Targets[Path.GetFullPath(originalPath)] = destination;
            // Registering the destination as "drawing" puts the main copy into the manifest next
            // to its assets.
            context.Kinds[destination] = "drawing";
            List<FrozenDrawingDependency> manifest;
            List<string> warnings;
            try
            {
                CreateDatabase(source, destination, originalPath, context, verifyOriginalFile);
                // Entries are sorted by full path and hashed only after every file has been
                // written, so the manifest records the final bytes.
                manifest = context.Kinds.OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(item => new FrozenDrawingDependency { RelativePath = RelativePath(context.BaseDirectory, item.Key), Sha256 = HashFile(item.Key), Length = new FileInfo(item.Key).Length, Kind = item.Value }).ToList();
                File.WriteAllText(context.ManifestPath, Newtonsoft.Json.JsonConvert.SerializeObject(manifest, Newtonsoft.Json.Formatting.Indented), System.Text.Encoding.UTF8);
                // Verifying right away proves that the manifest just written matches the files on
                // disk.
                VerifyFrozenDependencies(destination);
                warnings = new List<string>();
            }
            catch
            {
                // Deletes in reverse order of creation. The manifest is deleted separately because
                // it is never added to CreatedFiles.
                foreach (string created in context.CreatedFiles.AsEnumerable().Reverse())
                    try { if (File.Exists(created)) File.Delete(created); } catch { }
                try { if (File.Exists(context.ManifestPath)) File.Delete(context.ManifestPath); } catch { }
                try { if (Directory.Exists(context.AssetDirectory) && !Directory.EnumerateFileSystemEntries(context.AssetDirectory).Any()) Directory.Delete(context.AssetDirectory); } catch { }
                throw;
            }
            return warnings;
        }

        /// <summary>
        /// Fingerprints the source, saves it to a staging file, and checks that the source's
        /// Filename and fingerprint are unchanged. It reopens the staging file, checks it, rewrites
        /// dependency paths into that copy, and saves it to a second staging file. It then reopens
        /// that file, checks it once more, and moves it into place. The fingerprint leaves out xref
        /// paths and image or underlay file names, so the rewriting does not trip the later checks.
        /// </summary>
        private static void CreateDatabase(Database source, string destination, string originalPath, FreezeContext context,
            bool verifyOriginalFile = true)
        {
            if (File.Exists(destination)) throw new IOException("任务副本已存在，未覆盖：" + destination);
            var expected = CaptureStructure(source);
            // Eight hex characters of a GUID give the two staging names, ".ch-" + stage + ".dwg"
            // and ".ch-" + stage + ".part.dwg", in the destination's folder.
            string stage = Guid.NewGuid().ToString("N").Substring(0, 8);
            string temporary = Path.Combine(Path.GetDirectoryName(destination), ".ch-" + stage + ".part.dwg");
            string saved = Path.Combine(Path.GetDirectoryName(destination), ".ch-" + stage + ".dwg");
            // Only the ".part.dwg" name is length-checked because it is the longer of the two
            // staging names.
            RequireWritablePathLength(temporary);
            if (File.Exists(temporary)) throw new IOException("发现未完成的任务副本，请先检查：" + temporary);
            if (File.Exists(saved)) throw new IOException("发现未完成的图纸捕获，请先检查：" + saved);
            string originalName = source.Filename;
            // The original is hashed before SaveAs so any change on disk during the capture can be
            // detected once the copy is in place.
            string originalHash = verifyOriginalFile && !string.IsNullOrWhiteSpace(originalPath) && File.Exists(originalPath) ? HashFile(originalPath) : null;
            try
            {
                source.SaveAs(saved, DwgVersion.Current);
                if (!string.Equals(originalName, source.Filename, StringComparison.Ordinal))
                    throw new InvalidOperationException("捕获过程改变了原库文件身份。");
                CheckStructure(expected, CaptureStructure(source), "捕获后原库");
                using (var copy = new Database(false, true))
                {
                    copy.ReadDwgFile(saved, FileOpenMode.OpenForReadAndReadShare, true, null);
                    copy.CloseInput(true);
                    CheckStructure(expected, CaptureStructure(copy), "捕获重开");
                    // The copy was loaded from the staging path, so dependency paths are resolved
                    // against source and originalPath instead.
                    FreezeDependencies(copy, source, originalPath, destination, context);
                    copy.SaveAs(temporary, DwgVersion.Current);
                }
                using (var verification = new Database(false, true))
                {
                    verification.ReadDwgFile(temporary, FileOpenMode.OpenForReadAndReadShare, true, null);
                    verification.CloseInput(true);
                    CheckStructure(expected, CaptureStructure(verification), "保存重开");
                }
                // File.Move does not overwrite, so a destination created meanwhile makes this
                // throw. The file is recorded right after the move so Create's rollback removes it
                // if the hash check below fails.
                File.Move(temporary, destination);
                context.CreatedFiles.Add(destination);
                if (originalHash != null && !string.Equals(originalHash, HashFile(originalPath), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("捕获期间原图文件发生变化，请重新加入：" + originalPath);
            }
            finally
            {
                // Staging files are removed whether or not the capture succeeded.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
                try { if (File.Exists(saved)) File.Delete(saved); } catch { }
            }
        }

        /// <summary>
        /// The manifest path is the drawing's full path plus ".assets.json". A missing file, a null
        /// result or an empty list all throw. Create always lists the drawing itself, so any
        /// manifest it wrote has at least one entry.
        /// </summary>
        public static List<FrozenDrawingDependency> ReadFrozenDependencies(string destinationDwg)
        {
            string manifest = Path.GetFullPath(destinationDwg) + ".assets.json";
            if (!File.Exists(manifest)) throw new FileNotFoundException("任务缺少附图冻结清单，请重新加入源图。", manifest);
            var list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<FrozenDrawingDependency>>(File.ReadAllText(manifest));
            if (list == null || list.Count == 0) throw new InvalidDataException("任务附图冻结清单为空。");
            return list;
        }

        /// <summary>
        /// Each entry must be a non-empty, unrooted relative path that resolves inside the
        /// drawing's folder. No part of it from the file up to that folder may be a reparse point.
        /// The file must also match the recorded length and hash. For example, "..\\x.dwg" resolves
        /// outside the folder and throws.
        /// </summary>
        public static void VerifyFrozenDependencies(string destinationDwg)
        {
            string baseDirectory = Path.GetDirectoryName(Path.GetFullPath(destinationDwg));
            foreach (var dependency in ReadFrozenDependencies(destinationDwg))
            {
                if (dependency == null || string.IsNullOrWhiteSpace(dependency.RelativePath) || Path.IsPathRooted(dependency.RelativePath))
                    throw new InvalidDataException("任务附图清单包含无效相对路径。");
                string path = Path.GetFullPath(Path.Combine(baseDirectory, dependency.RelativePath));
                // Appending the separator stops a sibling folder such as "C:\\task2" from passing
                // as inside "C:\\task".
                if (!path.StartsWith(baseDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("任务附图清单路径超出任务源目录。");
                // Walks from the file upward through GetDirectoryName and checks the base folder
                // itself before stopping. If the walk reaches a drive root, GetDirectoryName
                // returns null and the loop ends.
                for (string check = path; !string.IsNullOrWhiteSpace(check); check = Path.GetDirectoryName(check))
                {
                    if ((File.Exists(check) || Directory.Exists(check)) &&
                        (File.GetAttributes(check) & FileAttributes.ReparsePoint) != 0)
                        throw new InvalidDataException("任务附图路径包含链接，需重新加入：" + dependency.RelativePath);
                    if (string.Equals(check, baseDirectory, StringComparison.OrdinalIgnoreCase)) break;
                }
                if (!File.Exists(path) || new FileInfo(path).Length != dependency.Length ||
                    !string.Equals(HashFile(path), dependency.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("任务图纸或附图已改变/缺失，需重新加入并检查：" + dependency.RelativePath);
            }
        }

        /// <summary>
        /// Returns the frozen path for a source file and freezes each distinct full path at most
        /// once, matching case-insensitively. The asset name is the first 16 hex characters of
        /// SHA-256 over the upper-cased full path plus the original extension, so the same file
        /// always gets the same name. Xrefs are copied through CreateDatabase, which freezes their
        /// own dependencies with the same context. Other files are copied byte for byte and the
        /// copy's hash is checked. The source is hashed again at the end.
        /// </summary>
        private static string FreezeFile(string sourcePath, string kind, FreezeContext context)
        {
            sourcePath = Path.GetFullPath(sourcePath);
            string existing;
            // A repeated or circular reference returns the target already reserved for that
            // source.
            if (context.Targets.TryGetValue(sourcePath, out existing)) return existing;
            // The count includes the original-drawing mapping when Create added it.
            if (context.Targets.Count >= 512)
                throw new InvalidOperationException("图纸外部依赖超过 512 项，已停止加入，避免生成不完整任务。");
            string hash;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sourcePath.ToUpperInvariant()))).Replace("-", "").Substring(0, 16);
            string destination = Path.Combine(context.AssetDirectory, hash + Path.GetExtension(sourcePath));
            RequireWritablePathLength(destination);
            Directory.CreateDirectory(context.AssetDirectory);
            // The target is reserved before the copy starts, so a nested xref that loops back to
            // this file resolves to it instead of recursing forever.
            context.Targets[sourcePath] = destination;
            context.Kinds[destination] = kind;
            string before = HashFile(sourcePath);
            if (kind == "xref")
            {
                using (var helper = new Database(false, true))
                {
                    helper.ReadDwgFile(sourcePath, FileOpenMode.OpenForReadAndReadShare, true, null);
                    helper.CloseInput(true);
                    CreateDatabase(helper, destination, sourcePath, context);
                }
            }
            else
            {
                // overwrite is false, so an existing asset with the same name makes the copy
                // throw.
                File.Copy(sourcePath, destination, false);
                context.CreatedFiles.Add(destination);
                if (!string.Equals(before, HashFile(destination), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("复制附图时文件发生变化：" + sourcePath);
            }
            if (!string.Equals(before, HashFile(sourcePath), StringComparison.OrdinalIgnoreCase))
                throw new IOException("冻结期间原附图发生变化，请重新加入：" + sourcePath);
            return destination;
        }

        /// <summary>
        /// Rejects a full path of 259 characters or more, or a directory name of 248 or more. These
        /// limits keep paths within the classic Windows length limits.
        /// </summary>
        private static void RequireWritablePathLength(string path)
        {
            if (path.Length >= 259 || Path.GetDirectoryName(path).Length >= 248)
                throw new IOException("任务或附图路径过长，请选择更短的保存目录或图名后重试：" + path);
        }

        /// <summary>
        /// Adds a trailing separator so the base is treated as a folder by Uri.MakeRelativeUri. The
        /// result is unescaped, turning "%20" back into a space, and forward slashes become
        /// backslashes. For example, base "C:\\T" and "C:\\T\\job.dwg_assets\\ab.png" give
        /// "job.dwg_assets\\ab.png".
        /// </summary>
        private static string RelativePath(string directory, string path)
        {
            string baseDir = directory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return Uri.UnescapeDataString(new Uri(baseDir).MakeRelativeUri(new Uri(path)).ToString())
                .Replace('/', Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Returns 64 uppercase hex characters. All comparisons of these hashes ignore case.
        /// </summary>
        private static string HashFile(string path)
        {
            using (var stream = File.OpenRead(path)) using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        /// <summary>
        /// One transaction on the copy covers every path rewrite. Each xref block is resolved
        /// against the source, frozen, and given a PathName relative to the destination's folder.
        /// The named objects dictionary is then walked for image and underlay definitions. If
        /// anything throws, the transaction is disposed uncommitted and the copy is never saved.
        /// </summary>
        private static void FreezeDependencies(Database copy, Database source, string originalPath, string destination, FreezeContext context)
        {
            using (var tr = copy.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)tr.GetObject(copy.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in blocks)
                {
                    var block = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (!block.IsFromExternalReference) continue;
                    if (string.IsNullOrWhiteSpace(block.PathName))
                        throw new InvalidOperationException("外部参照缺少来源路径，无法冻结：" + block.Name);
                    // Resolution goes through the source database because the copy's own file name
                    // is the staging path.
                    string actual = ResolveXrefPath(source, block.Name, block.PathName, originalPath);
                    string frozen = FreezeFile(actual, "xref", context);
                    block.UpgradeOpen();
                    block.PathName = RelativePath(Path.GetDirectoryName(destination), frozen);
                }
                var visited = new HashSet<ObjectId>();
                NormalizeDictionary(tr, copy.NamedObjectsDictionaryId, source, originalPath,
                    destination, context, visited);
                tr.Commit();
            }
        }

        /// <summary>
        /// Builds the source's xref graph and, starting at node 1, tries every node whose name
        /// matches the block. The first node whose resolved file exists wins. If none resolves, it
        /// falls back to the block's stored path through ResolvePath.
        /// </summary>
        private static string ResolveXrefPath(Database source, string name, string reference, string originalPath)
        {
            using (var graph = source.GetHostDwgXrefGraph(true))
                for (int node = 1; node < graph.NumNodes; node++)
                {
                    var xref = graph.GetXrefNode(node);
                    if (!string.Equals(xref.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    string actual = ResolveGraphPath(xref, source, originalPath, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                    if (!string.IsNullOrWhiteSpace(actual) && File.Exists(actual)) return actual;
                }
            return ResolvePath(reference, source, originalPath, "外部参照 " + name);
        }

        /// <summary>
        /// A node with no incoming edges is the host and maps to originalPath, or else
        /// source.Filename. A loaded node with an existing file uses that file. Otherwise the
        /// node's block PathName is taken from the source: a rooted path is used as is, and a
        /// relative one is joined to each parent's resolved folder. More than one distinct existing
        /// candidate throws, and none returns null.
        /// </summary>
        private static string ResolveGraphPath(Autodesk.AutoCAD.DatabaseServices.XrefGraphNode node,
            Database source, string originalPath, HashSet<string> ancestors)
        {
            if (node.NumIn == 0)
                return !string.IsNullOrWhiteSpace(originalPath) ? originalPath : source.Filename;
            if (node.Database != null && !string.IsNullOrWhiteSpace(node.Database.Filename) && File.Exists(node.Database.Filename))
                return Path.GetFullPath(node.Database.Filename);
            // ancestors holds the names on the current chain, so a cycle returns null. The finally
            // removes the name so sibling branches may visit it again.
            if (!ancestors.Add(node.Name)) return null;
            try
            {
                string reference;
                using (var tr = source.TransactionManager.StartTransaction())
                {
                    var blocks = (BlockTable)tr.GetObject(source.BlockTableId, OpenMode.ForRead);
                    // The transaction only reads, so leaving early without a commit changes
                    // nothing.
                    if (!blocks.Has(node.Name)) return null;
                    reference = ((BlockTableRecord)tr.GetObject(blocks[node.Name], OpenMode.ForRead)).PathName;
                }
                if (Path.IsPathRooted(reference)) return Path.GetFullPath(reference);
                var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < node.NumIn; i++)
                {
                    var parent = node.In(i) as Autodesk.AutoCAD.DatabaseServices.XrefGraphNode;
                    if (parent == null) continue;
                    string parentPath = ResolveGraphPath(parent, source, originalPath, ancestors);
                    if (!string.IsNullOrWhiteSpace(parentPath) && Path.IsPathRooted(parentPath))
                    {
                        string candidate = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(parentPath), reference));
                        if (File.Exists(candidate)) candidates.Add(candidate);
                    }
                }
                if (candidates.Count > 1)
                    throw new InvalidOperationException("嵌套外参存在多个实际文件，无法安全冻结：" + node.Name);
                return candidates.FirstOrDefault();
            }
            finally { ancestors.Remove(node.Name); }
        }

        /// <summary>
        /// Recurses through dictionaries, and visited stops an entry from being handled twice. Any
        /// object whose type name contains "PointCloud" is rejected. Only RasterImageDef and
        /// UnderlayDefinition entries are changed. Their SourceFileName is read and written by
        /// reflection, so the property must be public with both get and set. It is resolved, frozen
        /// as "image" or "underlay", and replaced with a path relative to the destination's folder.
        /// </summary>
        private static void NormalizeDictionary(Transaction tr, ObjectId id, Database source, string originalPath,
            string destination, FreezeContext context, HashSet<ObjectId> visited)
        {
            if (id.IsNull || !visited.Add(id)) return;
            DBObject obj = tr.GetObject(id, OpenMode.ForRead);
            var dictionary = obj as DBDictionary;
            if (dictionary != null)
            {
                foreach (DBDictionaryEntry entry in dictionary)
                    NormalizeDictionary(tr, entry.Value, source, originalPath, destination, context, visited);
                return;
            }
            string typeName = obj.GetType().Name;
            if (typeName.IndexOf("PointCloud", StringComparison.OrdinalIgnoreCase) >= 0)
                throw new InvalidOperationException("暂不支持冻结点云外部依赖，请先转换或移除点云后加入任务。");
            if (!(obj is RasterImageDef || obj is UnderlayDefinition)) return;
            var property = obj.GetType().GetProperty("SourceFileName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (property == null || !property.CanRead || !property.CanWrite)
                throw new InvalidOperationException("无法保存附图来源路径：" + typeName);
            string reference = Convert.ToString(property.GetValue(obj, null));
            if (string.IsNullOrWhiteSpace(reference)) throw new InvalidOperationException("附图缺少来源路径，无法冻结：" + typeName);
            string actual = ResolvePath(reference, source, originalPath, "附图 " + typeName);
            string frozen = FreezeFile(actual, obj is RasterImageDef ? "image" : "underlay", context);
            // The object was opened for read, so it must be upgraded before the property is set.
            obj.UpgradeOpen();
            property.SetValue(obj, RelativePath(Path.GetDirectoryName(destination), frozen), null);
        }

        /// <summary>
        /// A rooted reference is used directly. A relative one is joined to a rooted original's
        /// folder, so "img\\a.png" with "D:\\p\\x.dwg" gives "D:\\p\\img\\a.png". When that yields
        /// nothing or a missing file, the host's FindFile search is tried, and its exceptions are
        /// ignored so the checks below still decide.
        /// </summary>
        private static string ResolvePath(string reference, Database source, string originalPath, string label)
        {
            string path = null;
            if (Path.IsPathRooted(reference)) path = Path.GetFullPath(reference);
            else if (!string.IsNullOrWhiteSpace(originalPath) && Path.IsPathRooted(originalPath))
                path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(originalPath), reference));
            if (path == null || !File.Exists(path))
            {
                try
                {
                    string found = HostApplicationServices.Current.FindFile(reference, source, FindFileHint.Default);
                    if (!string.IsNullOrWhiteSpace(found) && File.Exists(found)) path = Path.GetFullPath(found);
                }
                catch { }
            }
            // A null path means the reference was relative, the original had no rooted path and
            // FindFile found nothing.
            if (path == null) throw new InvalidOperationException("原图尚未保存，无法确定" + label + "的相对路径：" + reference + "。请先定位该附图。");
            if (!File.Exists(path)) throw new FileNotFoundException("无法冻结缺少的附图：" + label + "。请重新定位后加入任务。", path);
            return path;
        }

        /// <summary>
        /// Builds a fingerprint keyed by "layout:", "dictionary:" and "xref:" entries. Each layout
        /// maps to the sorted descriptors of its non-erased entities, such as
        /// "Autodesk.AutoCAD.DatabaseServices.DBText|0|Title". Block references add their name and
        /// sorted tag=value attributes. Sorting makes the result independent of storage order.
        /// Geometry is not included.
        /// </summary>
        private static SortedDictionary<string, string> CaptureStructure(Database db)
        {
            var result = new SortedDictionary<string, string>(StringComparer.Ordinal);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var layouts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry de in layouts)
                {
                    var layout = (Layout)tr.GetObject(de.Value, OpenMode.ForRead);
                    var space = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                    var entities = new List<string>();
                    foreach (ObjectId id in space)
                    {
                        var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity == null || entity.IsErased) continue;
                        string item = entity.GetType().FullName + "|" + entity.Layer;
                        var text = entity as DBText; if (text != null) item += "|" + text.TextString;
                        var mtext = entity as MText; if (mtext != null) item += "|" + mtext.Contents;
                        var block = entity as BlockReference;
                        if (block != null)
                        {
                            item += "|" + block.Name;
                            var attrs = new List<string>();
                            foreach (ObjectId aid in block.AttributeCollection)
                            {
                                var attr = tr.GetObject(aid, OpenMode.ForRead) as AttributeReference;
                                if (attr != null) attrs.Add(attr.Tag + "=" + attr.TextString);
                            }
                            attrs.Sort(StringComparer.Ordinal);
                            item += "|" + string.Join(";", attrs);
                        }
                        entities.Add(item);
                    }
                    entities.Sort(StringComparer.Ordinal);
                    result["layout:" + layout.LayoutName] = string.Join("\n", entities);
                }
                CaptureDictionary(tr, db.NamedObjectsDictionaryId, "dictionary:", result, new HashSet<ObjectId>());
                var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in blocks)
                {
                    var block = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // Only whether each xref is an overlay or an attachment is recorded, not its
                    // path, so freezing may rewrite paths.
                    if (block.IsFromExternalReference) result["xref:" + block.Name] = block.IsFromOverlayReference ? "overlay" : "attach";
                }
                tr.Commit();
            }
            return result;
        }

        /// <summary>
        /// Records each entry under a path such as "dictionary:NAME/CHILD" with its type name.
        /// Xrecord data is appended as typecode=value pairs, with object IDs replaced by a fixed
        /// token and byte arrays in Base64. The top-level ACAD_LAST_SAVED_VERSION_INFO keeps only
        /// its type. visited is cleared on the way out, so it only blocks cycles on the current
        /// path.
        /// </summary>
        private static void CaptureDictionary(Transaction tr, ObjectId id, string path,
            SortedDictionary<string, string> result, HashSet<ObjectId> visited)
        {
            if (!visited.Add(id)) return;
            var dict = (DBDictionary)tr.GetObject(id, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in dict)
            {
                var item = tr.GetObject(entry.Value, OpenMode.ForRead);
                string p = path + entry.Key;
                result[p] = item.GetType().FullName;
                if (item is DBDictionary) CaptureDictionary(tr, entry.Value, p + "/", result, visited);
                var xrec = item as Xrecord;
                if (xrec != null && path == "dictionary:" && string.Equals(entry.Key, "ACAD_LAST_SAVED_VERSION_INFO", StringComparison.Ordinal))
                    continue;
                if (xrec != null && xrec.Data != null)
                    using (var data = xrec.Data) result[p] += "|" + string.Join(";", data.AsArray().Select(item2 =>
                        item2.TypeCode + "=" + (item2.Value is ObjectId ? "ObjectReference" : item2.Value is byte[] ? Convert.ToBase64String((byte[])item2.Value) : Convert.ToString(item2.Value, System.Globalization.CultureInfo.InvariantCulture))));
            }
            visited.Remove(id);
        }

        /// <summary>
        /// Checks in one direction only. Every expected key must exist with an identical value,
        /// while extra keys in actual pass. In the two reopen stages, a missing MARKUPASSISTMODE
        /// variable entry of type ImpDBObject is tolerated.
        /// </summary>
        private static void CheckStructure(SortedDictionary<string, string> expected, SortedDictionary<string, string> actual, string stage)
        {
            foreach (var item in expected)
            {
                if ((stage == "捕获重开" || stage == "保存重开") &&
                    item.Key == "dictionary:AcDbVariableDictionary/MARKUPASSISTMODE" &&
                    item.Value == "Autodesk.AutoCAD.DatabaseServices.ImpDBObject" && !actual.ContainsKey(item.Key))
                    continue;
                string other;
                if (!actual.TryGetValue(item.Key, out other) || !string.Equals(item.Value, other, StringComparison.Ordinal))
                    throw new InvalidOperationException("任务副本完整性检查未通过（" + stage + "）：" + item.Key +
                        "（原项=" + item.Value + "；副本=" + (other ?? "缺失") + "）。未将不完整副本加入任务。");
            }
        }

        /// <summary>
        /// Shared by one Create call and all its nested freezes. Targets maps a source full path to
        /// its frozen path and is used for de-duplication and cycle control. Kinds maps each output
        /// file to the kind written to the manifest, and CreatedFiles lists outputs for rollback.
        /// Both maps ignore case.
        /// </summary>
        private sealed class FreezeContext
        {
            public readonly string BaseDirectory;
            public readonly string AssetDirectory;
            public readonly string ManifestPath;
            public readonly Dictionary<string, string> Targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Kinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly List<string> CreatedFiles = new List<string>();
            public FreezeContext(string destination) { BaseDirectory = Path.GetDirectoryName(destination); AssetDirectory = destination + "_assets"; ManifestPath = destination + ".assets.json"; }
        }
    }
}
