/*
 * Copies a print task and every file it depends on into a fresh package folder next to the task
 * document, then writes the copy with its paths pointing into that package. SaveCopy validates the
 * task, deep-copies it, and copies each source's snapshot tree and each existing output file. DWG
 * outputs go through CopyDwgOutput, which checks a hash manifest of the drawing and its
 * dependencies before copying anything. The path helpers keep every resolved dependency inside its
 * source directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using AcadPlotTools;

namespace CadBatchPrint.Core
{
    public static class PrintTaskPackage
    {
        /// <summary>
        /// Returns the repointed copy; the caller's task object is never modified, because all
        /// rewriting happens on a JSON round-trip clone.
        /// </summary>
        public static PrintTaskDocument SaveCopy(string documentPath, PrintTaskDocument original)
        {
            var originalIssues = PrintTaskFiles.CollectTaskIssues(original, null);
            if (originalIssues.Any(i => i.IsProblem)) throw new InvalidDataException(string.Join("\n", originalIssues.Where(i => i.IsProblem).Select(i => i.Message)));
            PrintTaskDocument task = JsonConvert.DeserializeObject<PrintTaskDocument>(JsonConvert.SerializeObject(original));
            string fullDocument = Path.GetFullPath(documentPath);
            string packageRoot = Path.Combine(Path.GetDirectoryName(fullDocument),Path.GetFileNameWithoutExtension(fullDocument)+".files",Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(packageRoot); int sourceIndex = 0;
            // Each source gets its own numbered folder (0000, 0001, ...) holding the snapshot, its
            // frozen dependencies at the same relative paths, and an optional .assets.json
            // manifest. A dependency resolving outside the snapshot's folder throws. Distinct
            // drops duplicates case-insensitively so File.Copy, which refuses to overwrite, is not
            // called twice for one file.
            foreach (PrintTaskSource source in task.Sources) { string sourceDirectory=Path.GetDirectoryName(source.SnapshotPath); string sourceRoot=Path.Combine(packageRoot,"sources",sourceIndex++.ToString("0000")); Directory.CreateDirectory(sourceRoot); var assetFiles=new List<string>{source.SnapshotPath}; foreach(FrozenDrawingDependency d in source.FrozenDependencies ?? new List<FrozenDrawingDependency>()){string p=Path.GetFullPath(Path.Combine(sourceDirectory,d.RelativePath));RequireChild(sourceDirectory,p);assetFiles.Add(p);} string manifest=source.SnapshotPath+".assets.json"; if(File.Exists(manifest))assetFiles.Add(manifest); foreach(string rawPath in assetFiles.Distinct(StringComparer.OrdinalIgnoreCase)){string rel=RelativeChild(sourceDirectory,rawPath);string target=Path.Combine(sourceRoot,rel);Directory.CreateDirectory(Path.GetDirectoryName(target));File.Copy(rawPath,target,false);} source.SnapshotPath=Path.Combine(sourceRoot,Path.GetFileName(source.SnapshotPath)); }
            Dictionary<string,string> outputMap=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            // Blank paths and "printer:" targets pass through unchanged (null becomes ""), as do
            // files that no longer exist. Results are memoized, so a file named by several sheets
            // or sources is copied once into outputs\NNNN, where NNNN is the map's count when it
            // is first seen.
            Func<string,string> copyOutput=p=>{if(string.IsNullOrWhiteSpace(p)||p.StartsWith("printer:",StringComparison.OrdinalIgnoreCase))return p??""; string result; if(outputMap.TryGetValue(p,out result))return result; if(!File.Exists(p))return p; string dir=Path.Combine(packageRoot,"outputs",outputMap.Count.ToString("0000"));Directory.CreateDirectory(dir);result=Path.Combine(dir,Path.GetFileName(p));if(string.Equals(Path.GetExtension(p),".dwg",StringComparison.OrdinalIgnoreCase))CopyDwgOutput(p,result);else File.Copy(p,result,false);outputMap.Add(p,result);return result;};
            foreach(PrintTaskSheet sheet in task.Sheets)sheet.OutputPath=copyOutput(sheet.OutputPath);
            foreach(PrintTaskSource source in task.Sources){source.OutputPath=copyOutput(source.OutputPath);source.OutputFiles=(source.OutputFiles??new List<string>()).Select(copyOutput).ToList();}
            task.OutputFiles=(task.OutputFiles??new List<string>()).Select(copyOutput).ToList();
            // Validates again after repointing, to confirm the copied paths are still acceptable
            // to the task checks.
            var copyIssues=PrintTaskFiles.CollectTaskIssues(task, null);if(copyIssues.Any(i=>i.IsProblem))throw new InvalidDataException("任务复制后校验失败："+string.Join("\n",copyIssues.Where(i=>i.IsProblem).Select(i=>i.Message)));
            PrintTaskFiles.WriteTaskFile(fullDocument,task); return task;
        }

        /// <summary>
        /// Copies a DWG output with every dependency in its frozen manifest. Every entry is
        /// validated and hash-checked before any file is copied, and each copy is hashed again
        /// afterwards.
        /// </summary>
        private static void CopyDwgOutput(string source,string target)
        {
            source=Path.GetFullPath(source); target=Path.GetFullPath(target);
            string[] parts=WorkbenchDwgDelivery.Paths(source); string sourceDirectory=Path.GetDirectoryName(source); string targetDirectory=Path.GetDirectoryName(target);
            if(!File.Exists(parts[2])) throw new FileNotFoundException("DWG 输出缺少附图冻结清单，无法保存完整任务包。",parts[2]);
            RequireNoReparsePoints(sourceDirectory,parts[2]);
            string manifestText=File.ReadAllText(parts[2]); List<FrozenDrawingDependency> dependencies=JsonConvert.DeserializeObject<List<FrozenDrawingDependency>>(manifestText);
            if(dependencies==null||dependencies.Count==0) throw new InvalidDataException("DWG 输出附图清单为空。");
            HashSet<string> copied=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach(FrozenDrawingDependency dependency in dependencies)
            {
                // Rejects rooted paths, drive colons, ".." segments, negative lengths and SHA-256
                // values that are not 64 hex characters.
                if(dependency==null||string.IsNullOrWhiteSpace(dependency.RelativePath)||Path.IsPathRooted(dependency.RelativePath)||dependency.RelativePath.IndexOf(':')>=0||dependency.RelativePath.Split('\\','/').Any(part=>part=="..")||dependency.Length<0||string.IsNullOrEmpty(dependency.Sha256)||dependency.Sha256.Length!=64||dependency.Sha256.Any(c=>!Uri.IsHexDigit(c))) throw new InvalidDataException("DWG 输出附图清单包含无效路径或校验值。");
                // The main drawing only has to sit under the source folder; every other entry must
                // also lie under parts[1].
                string path=Path.GetFullPath(Path.Combine(sourceDirectory,dependency.RelativePath)); RequireChild(sourceDirectory,path); if(!string.Equals(path,source,StringComparison.OrdinalIgnoreCase))RequireChild(parts[1],path);
                if(!copied.Add(path)) throw new InvalidDataException("DWG 输出附图清单存在重复路径。"); RequireNoReparsePoints(sourceDirectory,path); VerifyOutputDependency(path,dependency);
            }
            // The manifest must list the main drawing itself, otherwise its integrity would never
            // be checked.
            if(!copied.Contains(source))throw new InvalidDataException("DWG 输出附图清单未包含主图纸，无法核验完整性。");
            foreach(FrozenDrawingDependency dependency in dependencies)
            {
                string path=Path.GetFullPath(Path.Combine(sourceDirectory,dependency.RelativePath));string relative=RelativeChild(sourceDirectory,path);string output=Path.Combine(targetDirectory,relative);Directory.CreateDirectory(Path.GetDirectoryName(output));File.Copy(path,output,false);VerifyOutputDependency(output,dependency);
            }
            // Only the asset directory creation depends on parts[1] existing; the manifest text is
            // written beside the target every time.
            if(Directory.Exists(parts[1]))Directory.CreateDirectory(WorkbenchDwgDelivery.AssetsPath(target));File.WriteAllText(WorkbenchDwgDelivery.ManifestPath(target),manifestText);
        }

        /// <summary>
        /// Compares length and SHA-256 (case-insensitive hex) captured from the file on disk
        /// against the manifest entry.
        /// </summary>
        private static void VerifyOutputDependency(string path,FrozenDrawingDependency dependency)
        {
            if(!File.Exists(path))throw new FileNotFoundException("DWG 输出附图缺失，无法保存完整任务包。",path);PrintSourceIdentity actual=PrintSourceIdentity.Capture(path);if(actual.Length!=dependency.Length||!string.Equals(actual.Sha256,dependency.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("DWG 输出或附图已变化，无法保存完整任务包："+path);
        }
        private static void RequireNoReparsePoints(string directory,string path)
        {
            // Walks from path up through its parents, including root itself, and throws on any
            // existing entry marked as a reparse point. If root is never reached, the walk ends at
            // the drive root.
            string root=Path.GetFullPath(directory);for(string current=path;!string.IsNullOrWhiteSpace(current);current=Path.GetDirectoryName(current)){if((File.Exists(current)||Directory.Exists(current))&&(File.GetAttributes(current)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("DWG 输出附图不能通过链接指向包外文件。");if(string.Equals(current,root,StringComparison.OrdinalIgnoreCase))return;}
        }
        private static void RequireChild(string directory,string path)
        {
            // The trailing separator stops a sibling such as C:\a\bc from matching root C:\a\b; a
            // path equal to the directory itself is also rejected.
            string root=Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar)+Path.DirectorySeparatorChar;
            if(!Path.GetFullPath(path).StartsWith(root,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("任务依赖路径超出源目录。");
        }
        /// <summary>
        /// The root length plus one skips the separator: directory C:\jobs\A and path
        /// C:\jobs\A\xref\b.dwg give xref\b.dwg.
        /// </summary>
        private static string RelativeChild(string directory,string path){RequireChild(directory,path);return Path.GetFullPath(path).Substring(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar).Length+1);}
    }
}
