/*
 * Copies an AutoCAD drawing to a target DWG and places every external reference, raster image and
 * underlay it depends on in a content folder next to it. Paths inside the copy are rewritten
 * relative to the copy, and a JSON manifest records each bundled file's relative path, length and
 * SHA-256 hash. The public entry points all funnel into CreateBundle, which calls
 * SaveBundledDrawing. That method saves through two temporary DWGs and checks a content snapshot
 * at each step. It calls AddDependency for each resolved reference, which recurses into nested
 * xrefs through one shared BundleContext. On any failure the files already written are deleted and
 * the exception is rethrown.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using CadBatchPrint.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace AcadPlotTools
{
	public static class DrawingBundler
	{
		/// <summary>
		/// 将当前 AutoCAD 文档冻结保存为独立副本。
		/// </summary>
		public static List<string> BundleOpenDocument(Document document, string targetPath, string sourcePath)
		{
			// A null document is rejected before the lock is taken.
			if (document == null)
				throw new ArgumentNullException(Resources.LazyStrings.Vi());

			// The document stays locked for the whole bundle, including the before and after
			// system-variable reads.
			using (document.LockDocument())
			{
				Document activeDocument = Application.DocumentManager.MdiActiveDocument;
				bool isActive = activeDocument == document;
				// The system variable is read only for the active document; -1 marks "not read"
				// for an inactive one.
				int modeBefore = isActive ? Convert.ToInt32(Application.GetSystemVariable(Resources.LazyStrings.LookupString1096())) : -1;
				List<string> warnings;
				// The bundle is taken from the file on disk only when the document is active, the
				// variable read 0, and the document's file name is the given source file.
				// Otherwise the in-memory database is saved, so unsaved edits are included.
				if (isActive && modeBefore == 0 && System.IO.File.Exists(sourcePath) &&
					string.Equals(System.IO.Path.GetFullPath(sourcePath), System.IO.Path.GetFullPath(document.Name),
						StringComparison.OrdinalIgnoreCase))
					warnings = BundleSavedDocument(sourcePath, targetPath);
				else
					warnings = CreateBundle(document.Database, targetPath, sourcePath, true, false);
				// Bundling must not switch the active document; a switch is reported as an error
				// rather than left to the caller.
				if (activeDocument != Application.DocumentManager.MdiActiveDocument)
					throw new InvalidOperationException(Resources.LazyStrings.VJ());
				if (isActive)
				{
					// The variable is re-read after bundling so CheckModeChange can reject changes
					// that saving the copy must not cause.
					int modeAfter = Convert.ToInt32(Application.GetSystemVariable(Resources.LazyStrings.LookupString1096()));
					CheckModeChange(modeBefore, modeAfter);
					// A change that CheckModeChange allowed still produces a warning for the
					// caller.
					if (modeAfter != modeBefore) warnings.Add(Resources.LazyStrings.Vj());
				}

				return warnings;
			}
		}

		/// <summary>
		/// Bundles the saved file through a separate side database while the same file stays open
		/// as a document. It makes sure the file on disk did not change while this ran.
		/// </summary>
		private static List<string> BundleSavedDocument(string sourcePath, string targetPath)
		{
			// HashSharedFile is used because it can open a file that another handle holds with
			// write or delete sharing.
			string hashBefore = HashSharedFile(sourcePath);
			using (Database database = new Database(false, true))
			{
				database.ReadDwgFile(sourcePath, FileOpenMode.OpenForReadAndAllShare, true, null);
				database.CloseInput(true);
				// The side database is made the working database for the duration of the bundle
				// and restored in finally, even if bundling throws.
				Database previousDatabase = HostApplicationServices.WorkingDatabase;
				try
				{
					HostApplicationServices.WorkingDatabase = database;
					List<string> warnings = CreateBundle(database, targetPath, sourcePath, true, false);
					// A changed hash means the source file was modified during bundling, so the
					// bundle is not trusted.
					if (!string.Equals(hashBefore, HashSharedFile(sourcePath), StringComparison.OrdinalIgnoreCase))
						throw new System.IO.IOException(Resources.LazyStrings.VK());
					return warnings;
				}
				finally
				{
					HostApplicationServices.WorkingDatabase = previousDatabase;
				}
			}
		}

		/// <summary>
		/// Hashes a file opened with read, write and delete sharing, so a file held open elsewhere
		/// can still be read. The hash text is reformatted by the same resource-string replacement
		/// that ComputeFileHash uses.
		/// </summary>
		private static string HashSharedFile(string path)
		{
			using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open,
				System.IO.FileAccess.Read,
				System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
			using (SHA256 sha = SHA256.Create())
				return BitConverter.ToString(sha.ComputeHash(stream)).Replace(Resources.LazyStrings.LookupString945(), Resources.LazyStrings.GetString42());
		}

		/// <summary>
		/// The first test rejects any bit that was set before and cleared after. The second rejects
		/// any changed bit outside 8 and 16, since -25 is ~24. Example: before 0, after 8 passes;
		/// before 0, after 1 throws; before 8, after 0 throws.
		/// </summary>
		private static void CheckModeChange(int modeBefore, int modeAfter)
		{
			if ((modeBefore & ~modeAfter) != 0 || ((modeBefore ^ modeAfter) & -25) != 0)
				throw new InvalidOperationException(Resources.LazyStrings.Vk() + modeBefore.ToString() + Resources.LazyStrings.Qn() + modeAfter.ToString() +
				                                    Resources.LazyStrings.VL());
		}

		/// <summary>
		/// 从磁盘 DWG 生成独立副本，不激活其他图纸或改变当前文档。
		/// </summary>
		public static List<string> BundleDrawingFile(string sourcePath, string targetPath)
		{
			// The source path must name an existing file before it is normalised to a full path.
			if (string.IsNullOrWhiteSpace(sourcePath) || !System.IO.File.Exists(sourcePath))
				throw new System.IO.FileNotFoundException(Resources.LazyStrings.Vl(), sourcePath);
			sourcePath = System.IO.Path.GetFullPath(sourcePath);
			using (Database database = new Database(false, true))
			{
				// The file is read into a side database only, so no document is opened or
				// activated.
				database.ReadDwgFile(sourcePath, FileOpenMode.OpenForReadAndAllShare, true, null);
				database.CloseInput(true);
				// mapSource and verifySource are both true, so an xref pointing back at the source
				// maps to the target, and the source is hashed before and after saving.
				return CreateBundle(database, targetPath, sourcePath, true, true);
			}
		}

		/// <summary>
		/// 将数据库保存为自包含副本；副本保持为磁盘 DWG 且不修改调用方数据库。
		/// </summary>
		public static List<string> BundleDatabase(Database database, string targetPath, string sourcePath)
		{
			if (database == null) throw new ArgumentNullException(Resources.LazyStrings.LookupString892());
			// mapSource is false, so a reference to the source path is bundled as an ordinary
			// dependency instead of pointing at the target copy.
			return CreateBundle(database, targetPath, sourcePath, false, true);
		}

		/// <summary>
		/// Validates the target, prepares a BundleContext, saves the drawing and its dependencies,
		/// then writes and re-verifies the manifest. It returns an empty list on success. Rollback
		/// deletes the files recorded in CopiedFiles, the manifest, and an empty content folder,
		/// then rethrows the original exception.
		/// </summary>
		private static List<string> CreateBundle(Database database, string targetPath, string sourcePath, bool mapSource = true,
			bool verifySource = true)
		{
			if (string.IsNullOrWhiteSpace(targetPath)) throw new ArgumentException(Resources.LazyStrings.VM());
			string fullTargetPath;
			try
			{
				// A path that is too long is rethrown as a plain IOException with a resource
				// message.
				fullTargetPath = System.IO.Path.GetFullPath(targetPath);
			}
			catch (System.IO.PathTooLongException ex)
			{
				throw new System.IO.IOException(Resources.LazyStrings.Vm(), ex);
			}

			// The manifest path, which is the target plus a suffix, is the longest fixed name, so
			// checking it covers the target too.
			EnsurePathLength(fullTargetPath + Resources.LazyStrings.Um());
			if (System.IO.File.Exists(fullTargetPath))
				throw new System.IO.IOException(Resources.LazyStrings.VN() + fullTargetPath);
			// Overwriting the source with its own bundle is refused; a relative source path is not
			// compared.
			if (!string.IsNullOrEmpty(sourcePath) && System.IO.Path.IsPathRooted(sourcePath) &&
			    string.Equals(fullTargetPath, System.IO.Path.GetFullPath(sourcePath), StringComparison.OrdinalIgnoreCase))
				throw new System.IO.IOException(Resources.LazyStrings.Vn());
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fullTargetPath));
			BundleContext context = new BundleContext(fullTargetPath);
			// An existing manifest or content folder means a previous bundle is in the way, so
			// nothing is mixed into it.
			if (System.IO.File.Exists(context.ManifestPath) || System.IO.Directory.Exists(context.ContentFolder))
				throw new System.IO.IOException(Resources.LazyStrings.VO() + fullTargetPath);
			if (mapSource && !string.IsNullOrWhiteSpace(sourcePath) && System.IO.Path.IsPathRooted(sourcePath))
				context.SourceToBundled[System.IO.Path.GetFullPath(sourcePath)] = fullTargetPath;
			// The main drawing is entered in the manifest map first, with its own kind string, so
			// it is listed and hashed like any dependency.
			context.BundledToSource[fullTargetPath] = Resources.LazyStrings.Vo();
			try
			{
				SaveBundledDrawing(database, fullTargetPath, sourcePath, context, verifySource);
				// Entries are sorted case-insensitively by bundled path so the manifest order does
				// not depend on dictionary order. Each file is hashed and measured after every
				// save has finished.
				List<FrozenDrawingDependency> dependencies =
					context.BundledToSource.OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
						.Select(entry => new FrozenDrawingDependency
						{
							RelativePath = GetRelativePath(context.DirectoryPath, entry.Key),
							Sha256 = ComputeFileHash(entry.Key),
							Length = new System.IO.FileInfo(entry.Key).Length,
							Kind = entry.Value
						}).ToList();
				System.IO.File.WriteAllText(context.ManifestPath, JsonConvert.SerializeObject(dependencies, Formatting.Indented), Encoding.UTF8);
				// The manifest is read back and checked against the files at once, so a bundle is
				// only returned if it verifies.
				VerifyManifest(fullTargetPath);
				return new List<string>();
			}
			catch
			{
				// Files are deleted in reverse creation order; each deletion error is swallowed so
				// the remaining cleanup still runs.
				foreach (string copiedFile in context.CopiedFiles.AsEnumerable().Reverse())
				{
					try
					{
						if (System.IO.File.Exists(copiedFile)) System.IO.File.Delete(copiedFile);
					}
					catch
					{
					}
				}

				try
				{
					if (System.IO.File.Exists(context.ManifestPath)) System.IO.File.Delete(context.ManifestPath);
				}
				catch
				{
				}

				try
				{
					// The content folder is removed only when empty, so files that were not
					// recorded in CopiedFiles are never deleted with it.
					if (System.IO.Directory.Exists(context.ContentFolder) &&
					    !System.IO.Directory.EnumerateFileSystemEntries(context.ContentFolder).Any())
						System.IO.Directory.Delete(context.ContentFolder);
				}
				catch
				{
				}

				// The original exception is rethrown unchanged after cleanup.
				throw;
			}
		}

		/// <summary>
		/// Saves database to targetPath through two temporary files in the target directory. The
		/// first is a plain SaveAs copy, reopened and relinked. The second is the relinked result,
		/// reopened and checked before being moved into place. The caller's database is never
		/// relinked; only the reopened copy is. The same snapshot is compared after each step, so
		/// lost layout content, dictionaries or xref blocks stop the save.
		/// </summary>
		private static void SaveBundledDrawing(Database database, string targetPath, string sourcePath, BundleContext context,
			bool verifySource = true)
		{
			if (System.IO.File.Exists(targetPath)) throw new System.IO.IOException(Resources.LazyStrings.VN() + targetPath);
			// The snapshot is taken before any save, so every later comparison is against the
			// caller's unsaved state.
			SortedDictionary<string, string> snapshot = CaptureSnapshot(database);
			// Both temporary names share an 8-character GUID prefix and differ only by their
			// resource suffixes.
			string suffix = Guid.NewGuid().ToString().Substring(0, 8);
			string bundledTempPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(targetPath),
				Resources.LazyStrings.VP() + suffix + Resources.LazyStrings.Vp());
			string intermediatePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(targetPath),
				Resources.LazyStrings.VP() + suffix + Resources.LazyStrings.oa());
			EnsurePathLength(bundledTempPath);
			if (System.IO.File.Exists(bundledTempPath)) throw new System.IO.IOException(Resources.LazyStrings.VQ() + bundledTempPath);
			if (System.IO.File.Exists(intermediatePath)) throw new System.IO.IOException(Resources.LazyStrings.Vq() + intermediatePath);
			// The database's file name is kept to detect a SaveAs that renamed the caller's
			// database.
			string originalFileName = database.Filename;
			// The source hash is taken only when verification is requested and the file exists;
			// null turns off the final check.
			string sourceHash = verifySource && !string.IsNullOrWhiteSpace(sourcePath) && System.IO.File.Exists(sourcePath)
				? ComputeFileHash(sourcePath)
				: null;
			try
			{
				database.SaveAs(intermediatePath, DwgVersion.Current);
				// Saving must leave the caller's database bound to its original file name,
				// otherwise it is reported as an error.
				if (!string.Equals(originalFileName, database.Filename, StringComparison.Ordinal))
					throw new InvalidOperationException(Resources.LazyStrings.VR());
				// Comparing against the caller's database again shows that the save itself did not
				// alter it.
				CompareSnapshots(snapshot, CaptureSnapshot(database), Resources.LazyStrings.Vr());
				using (Database intermediateDatabase = new Database(false, true))
				{
					intermediateDatabase.ReadDwgFile(intermediatePath, FileOpenMode.OpenForReadAndAllShare, true, null);
					intermediateDatabase.CloseInput(true);
					CompareSnapshots(snapshot, CaptureSnapshot(intermediateDatabase), Resources.LazyStrings.VS());
					// Relinking runs on the reopened copy, while the caller's database is passed
					// only to resolve paths through its xref graph.
					RelinkReferences(intermediateDatabase, database, sourcePath, targetPath, context);
					intermediateDatabase.SaveAs(bundledTempPath, DwgVersion.Current);
				}

				using (Database bundledDatabase = new Database(false, true))
				{
					bundledDatabase.ReadDwgFile(bundledTempPath, FileOpenMode.OpenForReadAndAllShare, true, null);
					bundledDatabase.CloseInput(true);
					CompareSnapshots(snapshot, CaptureSnapshot(bundledDatabase), Resources.LazyStrings.Vs());
				}

				// The move happens only after the reopened bundle matched the snapshot. The target
				// is then recorded in CopiedFiles, so a later failure, including the source check
				// below, deletes it.
				System.IO.File.Move(bundledTempPath, targetPath);
				context.CopiedFiles.Add(targetPath);
				if (sourceHash != null && !string.Equals(sourceHash, ComputeFileHash(sourcePath), StringComparison.OrdinalIgnoreCase))
					throw new System.IO.IOException(Resources.LazyStrings.VT() + sourcePath);
			}
			finally
			{
				// Temporary files are removed whether the save succeeded or failed; deletion
				// errors are ignored.
				try
				{
					if (System.IO.File.Exists(bundledTempPath)) System.IO.File.Delete(bundledTempPath);
				}
				catch
				{
				}

				try
				{
					if (System.IO.File.Exists(intermediatePath)) System.IO.File.Delete(intermediatePath);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// 读取冻结生成记录中的并发修改基线。
		/// </summary>
		public static List<FrozenDrawingDependency> ReadManifest(string drawingPath)
		{
			// The manifest lives beside the drawing, named as the drawing's full path plus the
			// same suffix CreateBundle uses.
			string manifestPath = System.IO.Path.GetFullPath(drawingPath) + Resources.LazyStrings.Um();
			if (!System.IO.File.Exists(manifestPath)) throw new System.IO.FileNotFoundException(Resources.LazyStrings.Vt(), manifestPath);
			List<FrozenDrawingDependency>
				dependencies = JsonConvert.DeserializeObject<List<FrozenDrawingDependency>>(System.IO.File.ReadAllText(manifestPath));
			// An empty or null list is invalid, since a written manifest always includes at least
			// the drawing itself.
			if (dependencies == null || dependencies.Count == 0) throw new System.IO.InvalidDataException(Resources.LazyStrings.VU());
			return dependencies;
		}

		/// <summary>
		/// 校验 DWG 及冻结副本的副车文件仍与冻结记录一致。
		/// </summary>
		public static void VerifyManifest(string drawingPath)
		{
			// Entry paths are resolved against the drawing's own directory, so the bundle can be
			// moved as a whole.
			string baseDirectory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(drawingPath));
			foreach (FrozenDrawingDependency dependency in ReadManifest(drawingPath))
			{
				// Rooted or blank paths are rejected, so every entry must be relative to the
				// drawing.
				if (dependency == null || string.IsNullOrWhiteSpace(dependency.RelativePath) ||
				    System.IO.Path.IsPathRooted(dependency.RelativePath))
					throw new System.IO.InvalidDataException(Resources.LazyStrings.Vu());
				string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDirectory, dependency.RelativePath));
				// The separator is appended so a sibling such as C:\out2 does not pass as inside
				// C:\out. For example, with base C:\out the entry ..\x.dwg becomes C:\x.dwg and is
				// rejected.
				if (!fullPath.StartsWith(baseDirectory + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
					throw new System.IO.InvalidDataException(Resources.LazyStrings.VV());
				// Walks from the file up to the base directory, base included, rejecting any
				// existing element that is a reparse point such as a symbolic link or junction.
				for (string current = fullPath; !string.IsNullOrWhiteSpace(current); current = System.IO.Path.GetDirectoryName(current))
				{
					if ((System.IO.File.Exists(current) || System.IO.Directory.Exists(current)) &&
					    (System.IO.File.GetAttributes(current) & System.IO.FileAttributes.ReparsePoint) != 0)
						throw new System.IO.InvalidDataException(Resources.LazyStrings.Vv() + dependency.RelativePath);
					if (string.Equals(current, baseDirectory, StringComparison.OrdinalIgnoreCase)) break;
				}

				// The length is compared first, so a mismatched file throws without being hashed;
				// a missing file fails the same way.
				if (!System.IO.File.Exists(fullPath) || new System.IO.FileInfo(fullPath).Length != dependency.Length ||
				    !string.Equals(ComputeFileHash(fullPath), dependency.Sha256, StringComparison.OrdinalIgnoreCase))
					throw new System.IO.InvalidDataException(Resources.LazyStrings.VW() + dependency.RelativePath);
			}
		}

		/// <summary>
		/// Returns the bundled path for one dependency, copying it on first use; later calls with
		/// the same full path return the earlier result. The file name is the first 16 characters
		/// of the formatted SHA-256 of the upper-cased full path, plus the original extension.
		/// Paths that differ only in case therefore share one name, matching the case-insensitive
		/// map.
		/// </summary>
		private static string AddDependency(string sourcePath, string kind, BundleContext context)
		{
			sourcePath = System.IO.Path.GetFullPath(sourcePath);
			if (context.SourceToBundled.TryGetValue(sourcePath, out string bundledPath)) return bundledPath;
			// At most 512 entries are allowed, counting the host mapping made by CreateBundle.
			if (context.SourceToBundled.Count >= 512) throw new InvalidOperationException(Resources.LazyStrings.Vw());
			string pathHash;
			using (SHA256 sha = SHA256.Create())
				pathHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sourcePath.ToUpperInvariant())))
					.Replace(Resources.LazyStrings.LookupString945(), Resources.LazyStrings.GetString42()).Substring(0, 16);
			bundledPath = System.IO.Path.Combine(context.ContentFolder, pathHash + System.IO.Path.GetExtension(sourcePath));
			EnsurePathLength(bundledPath);
			System.IO.Directory.CreateDirectory(context.ContentFolder);
			// Both maps are filled before the file is written, so a nested xref that refers back
			// to this one gets this path instead of recursing forever.
			context.SourceToBundled[sourcePath] = bundledPath;
			context.BundledToSource[bundledPath] = kind;
			string sourceHash = ComputeFileHash(sourcePath);
			// Xrefs are bundled as drawings through SaveBundledDrawing, which relinks their own
			// references with the same context. Other kinds are copied byte for byte.
			if (kind == Resources.LazyStrings.LookupString961())
			{
				using (Database xrefDatabase = new Database(false, true))
				{
					xrefDatabase.ReadDwgFile(sourcePath, FileOpenMode.OpenForReadAndAllShare, true, null);
					xrefDatabase.CloseInput(true);
					// Nested bundles land inside the content folder, so their relative paths are
					// computed from that folder.
					SaveBundledDrawing(xrefDatabase, bundledPath, sourcePath, context, true);
				}
			}
			else
			{
				System.IO.File.Copy(sourcePath, bundledPath, false);
				context.CopiedFiles.Add(bundledPath);
				// The copy must hash the same as the source hash taken just before copying.
				if (!string.Equals(sourceHash, ComputeFileHash(bundledPath), StringComparison.OrdinalIgnoreCase))
					throw new System.IO.IOException(Resources.LazyStrings.VX() + sourcePath);
			}

			// The source is hashed again at the end, so a change during copying or nested bundling
			// fails the bundle.
			if (!string.Equals(sourceHash, ComputeFileHash(sourcePath), StringComparison.OrdinalIgnoreCase))
				throw new System.IO.IOException(Resources.LazyStrings.Vx() + sourcePath);
			return bundledPath;
		}

		private static void EnsurePathLength(string path)
		{
			// The full path must be under 259 characters and its directory under 248. For example,
			// a 250-character directory throws however short the file name is.
			if (path.Length >= 259 || System.IO.Path.GetDirectoryName(path).Length >= 248)
				throw new System.IO.IOException(Resources.LazyStrings.VY() + path);
		}

		private static string GetRelativePath(string baseDirectory, string path)
		{
			// The trailing separator makes Uri treat the base as a directory. For example, base
			// C:\out and path C:\out\sub\x.png give sub\x.png.
			string baseWithSeparator = baseDirectory.TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
			// MakeRelativeUri percent-escapes characters such as spaces, so the text is unescaped
			// before slashes are turned back into the platform separator.
			return Uri.UnescapeDataString(new Uri(baseWithSeparator).MakeRelativeUri(new Uri(path)).ToString()).Replace('/',
				System.IO.Path.DirectorySeparatorChar);
		}

		private static string ComputeFileHash(string path)
		{
			using (System.IO.FileStream stream = System.IO.File.OpenRead(path))
			using (SHA256 sha = SHA256.Create())
				return BitConverter.ToString(sha.ComputeHash(stream)).Replace(Resources.LazyStrings.LookupString945(), Resources.LazyStrings.GetString42());
		}

		/// <summary>
		/// Rewrites every xref block path and every raster or underlay definition path in the copy
		/// so that it points at the bundled file. Paths are resolved against the caller's database
		/// and source path rather than the temporary copy. All changes are committed in one
		/// transaction, so none is kept if this throws.
		/// </summary>
		private static void RelinkReferences(Database bundledDatabase, Database sourceDatabase, string sourcePath, string targetPath,
			BundleContext context)
		{
			using (Transaction transaction = bundledDatabase.TransactionManager.StartTransaction())
			{
				BlockTable blockTable = (BlockTable) transaction.GetObject(bundledDatabase.BlockTableId, OpenMode.ForRead);
				foreach (ObjectId blockId in blockTable)
				{
					BlockTableRecord block = (BlockTableRecord) transaction.GetObject(blockId, OpenMode.ForRead);
					if (!block.IsFromExternalReference) continue;
					// An xref block with no stored path cannot be bundled, so it is an error
					// rather than a skipped block.
					if (string.IsNullOrWhiteSpace(block.PathName))
						throw new InvalidOperationException(Resources.LazyStrings.Vy() + block.Name);
					string xrefPath = ResolveXrefPath(sourceDatabase, block.Name, block.PathName, sourcePath);
					string bundledPath = AddDependency(xrefPath, Resources.LazyStrings.LookupString961(), context);
					block.UpgradeOpen();
					// The stored path becomes relative to the directory of the drawing being
					// written.
					block.PathName = GetRelativePath(System.IO.Path.GetDirectoryName(targetPath), bundledPath);
				}

				HashSet<ObjectId> visited = new HashSet<ObjectId>();
				// One visited set is shared for the whole walk of the named objects dictionary, so
				// each object is relinked at most once.
				RelinkDictionaryReferences(transaction, bundledDatabase.NamedObjectsDictionaryId, sourceDatabase, sourcePath, targetPath, context, visited);
				transaction.Commit();
			}
		}

		private static string ResolveXrefPath(Database database, string blockName, string storedPath, string hostPath)
		{
			// Index 0 of the graph is skipped: nodes with no incoming edges are treated as the
			// host by ResolveXrefNodePath. The first node with a matching name that resolves to an
			// existing file wins.
			using (XrefGraph graph = database.GetHostDwgXrefGraph(true))
			{
				for (int index = 1; index < graph.NumNodes; index++)
				{
					XrefGraphNode node = graph.GetXrefNode(index);
					if (!string.Equals(node.Name, blockName, StringComparison.OrdinalIgnoreCase)) continue;
					string resolvedPath = ResolveXrefNodePath(node, database, hostPath, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
					if (!string.IsNullOrWhiteSpace(resolvedPath) && System.IO.File.Exists(resolvedPath)) return resolvedPath;
				}
			}

			// When the graph gives no usable path, the block's stored path is resolved directly.
			return ResolveFilePath(storedPath, database, hostPath, Resources.LazyStrings.VZ() + blockName);
		}

		private static string ResolveXrefNodePath(XrefGraphNode node, Database database, string hostPath, HashSet<string> visiting)
		{
			// A node with no parents is the host drawing; the given host path is preferred over
			// the database's file name.
			if (node.NumIn == 0) return !string.IsNullOrWhiteSpace(hostPath) ? hostPath : database.Filename;
			// A loaded xref database that still points at an existing file gives the most direct
			// answer.
			if (node.Database != null && !string.IsNullOrWhiteSpace(node.Database.Filename) &&
			    System.IO.File.Exists(node.Database.Filename)) return System.IO.Path.GetFullPath(node.Database.Filename);
			// A name already on the current recursion path means a cycle, so this branch resolves
			// to nothing.
			if (!visiting.Add(node.Name)) return null;
			try
			{
				string storedPath;
				HashSet<string> candidates;
				BlockTable blockTable;
				using (Transaction transaction = database.TransactionManager.StartTransaction())
				{
					blockTable = (BlockTable) transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
					// The stored path is looked up by node name in the host database's block
					// table; a node without such a block resolves to null.
					if (!blockTable.Has(node.Name)) return null;
					storedPath = ((BlockTableRecord) transaction.GetObject(blockTable[node.Name], OpenMode.ForRead)).PathName;
				}

				if (System.IO.Path.IsPathRooted(storedPath)) return System.IO.Path.GetFullPath(storedPath);
				candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				// A relative path is tried against each resolved parent's directory. Only existing
				// files count, and equal paths are merged by the case-insensitive set.
				for (int index = 0; index < node.NumIn; index++)
				{
					if (!(node.In(index) is XrefGraphNode parent)) continue;
					string parentPath = ResolveXrefNodePath(parent, database, hostPath, visiting);
					if (string.IsNullOrWhiteSpace(parentPath) || !System.IO.Path.IsPathRooted(parentPath)) continue;
					string candidate = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(parentPath),
						storedPath));
					if (System.IO.File.Exists(candidate)) candidates.Add(candidate);
				}

				// Two different existing files for one xref are ambiguous, so resolution fails
				// rather than picking one.
				if (candidates.Count > 1)
					throw new InvalidOperationException(Resources.LazyStrings.Vz() + node.Name);
				return candidates.FirstOrDefault();
			}
			finally
			{
				// The name is removed on exit, so the guard covers only the current chain and a
				// shared parent can be resolved through another branch.
				visiting.Remove(node.Name);
			}
		}

		private static void RelinkDictionaryReferences(Transaction transaction, ObjectId objectId, Database sourceDatabase, string sourcePath,
			string targetPath, BundleContext context, HashSet<ObjectId> visited)
		{
			// Null ids and objects already visited are skipped, which also stops cycles between
			// dictionaries.
			if (objectId.IsNull || !visited.Add(objectId)) return;
			DBObject dbObject = transaction.GetObject(objectId, OpenMode.ForRead);
			if (dbObject is DBDictionary dictionary)
			{
				foreach (DBDictionaryEntry entry in dictionary) RelinkDictionaryReferences(transaction, entry.Value, sourceDatabase, sourcePath, targetPath, context, visited);
				return;
			}

			string typeName = ((object) dbObject).GetType().Name;
			// Objects whose type name contains a specific resource string are not supported and
			// stop the bundle.
			if (typeName.IndexOf(Resources.LazyStrings.vA(), StringComparison.OrdinalIgnoreCase) >= 0)
				throw new InvalidOperationException(Resources.LazyStrings.va());
			if (!(dbObject is RasterImageDef) && !(dbObject is UnderlayDefinition)) return;
			// The path property is found by reflection, so RasterImageDef and UnderlayDefinition
			// are handled by one code path. It must be public, readable and writable.
			PropertyInfo pathProperty = ((object) dbObject).GetType()
				.GetProperty(Resources.LazyStrings.vB(), BindingFlags.Public | BindingFlags.Instance);
			if (pathProperty == null || !pathProperty.CanRead || !pathProperty.CanWrite)
				throw new InvalidOperationException(Resources.LazyStrings.vb() + typeName);
			string storedPath = Convert.ToString(pathProperty.GetValue(dbObject, null));
			if (string.IsNullOrWhiteSpace(storedPath)) throw new InvalidOperationException(Resources.LazyStrings.vC() + typeName);
			string resolvedPath = ResolveFilePath(storedPath, sourceDatabase, sourcePath, Resources.LazyStrings.vc() + typeName);
			// The manifest kind depends only on whether the object is a raster image definition or
			// an underlay.
			string bundledPath = AddDependency(resolvedPath, dbObject is RasterImageDef ? Resources.LazyStrings.vd() : Resources.LazyStrings.vD(), context);
			dbObject.UpgradeOpen();
			pathProperty.SetValue(dbObject, GetRelativePath(System.IO.Path.GetDirectoryName(targetPath), bundledPath), null);
		}

		/// <summary>
		/// Resolves a stored path in this order: a rooted path as given, then a relative path
		/// against the host file's directory, then the host application's file search. The search
		/// runs only when the earlier result is missing, and any exception from it is swallowed.
		/// </summary>
		private static string ResolveFilePath(string storedPath, Database database, string hostPath, string description)
		{
			string resolvedPath = null;
			if (System.IO.Path.IsPathRooted(storedPath))
				resolvedPath = System.IO.Path.GetFullPath(storedPath);
			else if (!string.IsNullOrWhiteSpace(hostPath) && System.IO.Path.IsPathRooted(hostPath))
				resolvedPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(hostPath), storedPath));
			if (resolvedPath == null || !System.IO.File.Exists(resolvedPath))
			{
				try
				{
					string foundPath = HostApplicationServices.Current.FindFile(storedPath, database, FindFileHint.Default);
					if (!string.IsNullOrWhiteSpace(foundPath) && System.IO.File.Exists(foundPath))
						resolvedPath = System.IO.Path.GetFullPath(foundPath);
				}
				catch
				{
				}
			}

			// Null here means a relative path with no rooted host path and no search hit.
			if (resolvedPath == null)
				throw new InvalidOperationException(Resources.LazyStrings.vE() + description + Resources.LazyStrings.ve() + storedPath + Resources.LazyStrings.vF());
			// A computed path that still does not exist is reported as missing with that path.
			if (!System.IO.File.Exists(resolvedPath))
				throw new System.IO.FileNotFoundException(Resources.LazyStrings.vf() + description + Resources.LazyStrings.vG(), resolvedPath);
			return resolvedPath;
		}

		/// <summary>
		/// Builds a comparable summary of a database as sorted key/value text. Each layout gets the
		/// sorted lines for its non-erased entities: type, layer, text, block name and sorted
		/// attributes. Named dictionaries and xref blocks with their attach or overlay kind are
		/// added too. Geometry is not included, so only content changes such as lost entities, text
		/// or references are detected.
		/// </summary>
		private static SortedDictionary<string, string> CaptureSnapshot(Database database)
		{
			SortedDictionary<string, string> snapshot = new SortedDictionary<string, string>(StringComparer.Ordinal);
			using (Transaction transaction = database.TransactionManager.StartTransaction())
			{
				DBDictionary layouts = (DBDictionary) transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
				foreach (DBDictionaryEntry layoutEntry in layouts)
				{
					Layout layout = (Layout) transaction.GetObject(layoutEntry.Value, OpenMode.ForRead);
					BlockTableRecord layoutBlock = (BlockTableRecord) transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
					List<string> entityLines = new List<string>();
					foreach (ObjectId entityId in layoutBlock)
					{
						Entity entity = transaction.GetObject(entityId, OpenMode.ForRead) as Entity;
						if (entity == null || entity.IsErased) continue;
						string line = ((object) entity).GetType().FullName + Resources.LazyStrings.LookupString959() + entity.Layer;
						if (entity is DBText text) line = line + Resources.LazyStrings.LookupString959() + text.TextString;
						if (entity is MText mtext) line = line + Resources.LazyStrings.LookupString959() + mtext.Contents;
						if (entity is BlockReference blockReference)
						{
							line = line + Resources.LazyStrings.LookupString959() + blockReference.Name;
							List<string> attributes = new List<string>();
							foreach (ObjectId attributeId in blockReference.AttributeCollection)
							{
								if (transaction.GetObject(attributeId, OpenMode.ForRead) is AttributeReference attribute)
									attributes.Add(attribute.Tag + Resources.LazyStrings.LookupString943() + attribute.TextString);
							}

							attributes.Sort(StringComparer.Ordinal);
							line = line + Resources.LazyStrings.LookupString959() + string.Join(Resources.LazyStrings.vg(), attributes);
						}

						entityLines.Add(line);
					}

					// Sorting makes the layout value independent of entity order in the block,
					// which can differ after a save and reopen.
					entityLines.Sort(StringComparer.Ordinal);
					snapshot[Resources.LazyStrings.vH() + layout.LayoutName] = string.Join(Resources.LazyStrings.GetString27(), entityLines);
				}

				// The named objects dictionary is captured recursively under one resource prefix.
				CaptureDictionary(transaction, database.NamedObjectsDictionaryId, Resources.LazyStrings.vh(), snapshot, new HashSet<ObjectId>());
				BlockTable blockTable = (BlockTable) transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
				foreach (ObjectId blockId in blockTable)
				{
					BlockTableRecord block = (BlockTableRecord) transaction.GetObject(blockId, OpenMode.ForRead);
					if (block.IsFromExternalReference)
						snapshot[Resources.LazyStrings.vI() + block.Name] =
							block.IsFromOverlayReference ? Resources.LazyStrings.vJ() : Resources.LazyStrings.vi();
				}

				transaction.Commit();
			}

			return snapshot;
		}

		private static void CaptureDictionary(Transaction transaction, ObjectId dictionaryId, string prefix, SortedDictionary<string, string> snapshot,
			HashSet<ObjectId> visiting)
		{
			// A dictionary already on the current path is skipped, so nested references cannot
			// recurse forever.
			if (!visiting.Add(dictionaryId)) return;
			DBDictionary dictionary = (DBDictionary) transaction.GetObject(dictionaryId, OpenMode.ForRead);
			foreach (DBDictionaryEntry entry in dictionary)
			{
				DBObject entryObject = transaction.GetObject(entry.Value, OpenMode.ForRead);
				string key = prefix + entry.Key;
				// Every entry records its object type name, so a replaced object of another type
				// is detected.
				snapshot[key] = ((object) entryObject).GetType().FullName;
				if (entryObject is DBDictionary) CaptureDictionary(transaction, entry.Value, key + Resources.LazyStrings.LoadString677(), snapshot, visiting);
				// Xrecord data is appended for every Xrecord except the one top-level entry whose
				// key matches a specific resource string.
				if (entryObject is Xrecord xrecord && (!(prefix == Resources.LazyStrings.vh() &&
				                          string.Equals(entry.Key, Resources.LazyStrings.vj(), StringComparison.Ordinal))) &&
				    xrecord.Data != null)
				{
					// ObjectIds are replaced by a fixed resource string because ids differ between
					// database instances. Byte arrays become Base64 and other values
					// invariant-culture text, so the result does not depend on the locale.
					using (ResultBuffer data = xrecord.Data)
						snapshot[key] = snapshot[key] + Resources.LazyStrings.LookupString959() + string.Join(Resources.LazyStrings.vg(),
							         data.AsArray()
								         .Select(value => value.TypeCode.ToString() + Resources.LazyStrings.LookupString943() + (value.Value is ObjectId
									         ? Resources.LazyStrings.acZ()
									         : value.Value is byte[]
										         ? Convert.ToBase64String((byte[]) value.Value)
										         : Convert.ToString(value.Value,
											         System.Globalization.CultureInfo.InvariantCulture)))
								         .ToArray());
				}
			}

			// Removing the id on exit makes the guard apply only to the current recursion path.
			visiting.Remove(dictionaryId);
		}

		/// <summary>
		/// Checks only that each expected key is present with an equal value; keys found only in
		/// actual are ignored. At the two reopen stages, one specific key with one specific value
		/// may be absent.
		/// </summary>
		private static void CompareSnapshots(SortedDictionary<string, string> expected, SortedDictionary<string, string> actual,
			string stage)
		{
			foreach (KeyValuePair<string, string> entry in expected)
			{
				if ((stage == Resources.LazyStrings.VS() || stage == Resources.LazyStrings.Vs()) && entry.Key == Resources.LazyStrings.vK() &&
				    entry.Value == Resources.LazyStrings.vk() && !actual.ContainsKey(entry.Key))
					continue;
				if (!actual.TryGetValue(entry.Key, out string actualValue) ||
				    !string.Equals(entry.Value, actualValue, StringComparison.Ordinal))
					throw new InvalidOperationException(Resources.LazyStrings.vL() + stage + Resources.LazyStrings.vl() + entry.Key + Resources.LazyStrings.vM() +
					                                    entry.Value + Resources.LazyStrings.vm() + (actualValue ?? Resources.LazyStrings.vN()) +
					                                    Resources.LazyStrings.vn());
			}
		}

		/// <summary>
		/// Shared state for one bundle, passed through every nested SaveBundledDrawing and
		/// AddDependency call.
		/// </summary>
		private sealed class BundleContext
		{
			public readonly string DirectoryPath;
			public readonly string ContentFolder;
			/// <summary>
			/// The same suffix as in CreateBundle and ReadManifest, so all three agree on the
			/// manifest location.
			/// </summary>
			public readonly string ManifestPath;
			/// <summary>
			/// Full source path to bundled path, case-insensitive; it is used to reuse an earlier
			/// bundled file and to send host references to the target.
			/// </summary>
			public readonly Dictionary<string, string> SourceToBundled = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			/// <summary>
			/// Bundled path to kind string; despite its name, the values are kinds, and this map
			/// becomes the manifest.
			/// </summary>
			public readonly Dictionary<string, string> BundledToSource = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			/// <summary>
			/// Files written so far, in creation order, deleted in reverse by CreateBundle's
			/// rollback.
			/// </summary>
			public readonly List<string> CopiedFiles = new List<string>();

			public BundleContext(string targetPath)
			{
				DirectoryPath = System.IO.Path.GetDirectoryName(targetPath);
				ContentFolder = targetPath + Resources.LazyStrings.vP();
				ManifestPath = targetPath + Resources.LazyStrings.Um();
			}
		}
	}
}
