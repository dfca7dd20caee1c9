/*
 * Walks a folder tree for drawing files, opens each one for reading into a database with no
 * document, analyzes its sheets, and totals them into size buckets before writing a text report
 * into the scanned folder. ScanFolder drives the run: EnumerateDwgFiles supplies the paths, the
 * analysis and filter calls supply the sheets, PaperFormats turns each sheet into a bucket label
 * and an area, and BuildReport renders the finished BatchResult. Failures on one file are counted
 * and logged rather than thrown, so one bad drawing does not stop the batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Analysis;
using Resources;

namespace App.BatchPrint
{
    /// <summary>
    /// One bucket per distinct label; Count and Area accumulate every sheet that mapped to that
    /// label.
    /// </summary>
    internal sealed class SizeBucket
    {
        public string SizeKey;
        public int Count;
        public double Area;
        public SizeBucket(){}
    }

    internal sealed class BatchResult
    {
        public string FolderPath;
        public int FileCount;
        public int ProcessedCount;
        public int FailedCount;
        public int EmptyFileCount;
        public int DrawingCount;
        /// <summary>
        /// Sum of the per-sheet areas from SheetArea. TotalArea passes it through ConvertUnits on
        /// every read, and the report prints both values.
        /// </summary>
        public double rawTotalArea;
        public string ReportPath;
        public double TotalArea { get { return PaperFormats.ConvertUnits(rawTotalArea); } }
        public readonly List<SizeBucket> Groups=new List<SizeBucket>();
        public readonly List<string> Errors=new List<string>();
    }

    internal static class BatchScanner
    {
        /// <summary>
        /// Throws when the folder path is blank or the folder does not exist; after that, scanning
        /// problems go into Errors instead. The progress callback gets the 1-based index, the file
        /// count and the path before that file is opened, e.g. (1, 12, path) for the first of
        /// twelve files.
        /// </summary>
        public static BatchResult ScanFolder(string folderPath, Action<int,int,string> progress=null)
        {
            if(string.IsNullOrWhiteSpace(folderPath)||!Directory.Exists(folderPath)) throw new DirectoryNotFoundException(LazyStrings.GetString1671()+folderPath);
            // ToArray runs the lazy walk to the end up front, so FileCount is known and any
            // directory errors are recorded before the first drawing is read. The case-insensitive
            // sort makes the order independent of the walk order.
            var summary=new BatchResult{FolderPath=folderPath}; var files=EnumerateDwgFiles(folderPath,summary.Errors).OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToArray(); summary.FileCount=files.Length;
            // Case-insensitive keys mean labels that differ only in letter case share one bucket.
            var aggregate=new Dictionary<string,SizeBucket>(StringComparer.OrdinalIgnoreCase);
            for(int i=0;i<files.Length;i++)
            {
                string file=files[i]; if(progress!=null) progress(i+1,files.Length,file);
                try
                {
                    // The database is created without a default drawing and without a document,
                    // and the using block disposes it even when reading or analysis throws.
                    using(var db=new Database(false,true))
                    {
                        db.ReadDwgFile(file,FileOpenMode.OpenForReadAndAllShare,true,null);
                        var options=new SizingOptions{RotationMode=Analysis.FilterMode.Model,UseScaleCache=true,EnableLogging=false};
                        List<SheetInfo> sheets=EntityGrouper.AnalyzeDatabase(db,options);
                        sheets=EntityGrouper.FilterCandidates(sheets);
                        // ProcessedCount rises only after analysis and filtering return; a file
                        // with no remaining sheets counts as both processed and empty.
                        summary.ProcessedCount++;
                        if(sheets.Count==0) summary.EmptyFileCount++;
                        foreach(var s in sheets)
                        {
                            string label=PaperFormats.FormatPaperName(s.PaperSize,s.Rotation,s.ScaleFactor);
                            double area=PaperFormats.SheetArea(s.Rotation,s.ScaleFactor,s.Width,s.Height);
                            SizeBucket item;
                            if(!aggregate.TryGetValue(label,out item)){item=new SizeBucket{SizeKey=label};aggregate.Add(label,item);}
                            item.Count++;item.Area+=area;summary.DrawingCount++;summary.rawTotalArea+=area;
                        }
                    }
                }catch(Exception ex){summary.FailedCount++;summary.Errors.Add(Path.GetFileName(file)+LazyStrings.GetString108()+ex.GetType().Name+LazyStrings.GetString1672()+ex.Message);}
            }
            // Buckets are ordered by SizeRank, then by label ignoring case. The report is written
            // with a UTF-8 byte order mark, and a write failure reaches the caller only after
            // every file has been scanned.
            summary.Groups.AddRange(aggregate.Values.OrderBy(x=>SizeRank(x.SizeKey)).ThenBy(x=>x.SizeKey,StringComparer.OrdinalIgnoreCase)); summary.ReportPath=Path.Combine(folderPath,LazyStrings.GetString1673()); File.WriteAllText(summary.ReportPath,BuildReport(summary),new UTF8Encoding(true));
            return summary;
        }
        public static string BuildReport(BatchResult s)
        {
            var b=new StringBuilder(); b.AppendLine(LazyStrings.GetString1674()); b.AppendLine(LazyStrings.GetString1675()+s.FolderPath); b.AppendLine(LazyStrings.GetString1676()+DateTime.Now.ToString(LazyStrings.GetString1677())); b.AppendLine(); b.AppendLine(string.Format(LazyStrings.GetString1678(),s.FileCount,s.ProcessedCount,s.FailedCount)); b.AppendLine(string.Format(LazyStrings.GetString1679(),s.DrawingCount,s.EmptyFileCount)); b.AppendLine(string.Format(LazyStrings.GetString1680(),s.rawTotalArea,s.TotalArea));
            b.AppendLine(); b.AppendLine(LazyStrings.GetString1681());
            foreach(var size in s.Groups) b.AppendLine(string.Format(LazyStrings.GetString1682(),size.SizeKey,size.Count,size.Area));
            if(s.Errors.Count>0) { b.AppendLine(); b.AppendLine(LazyStrings.GetString1683()); foreach(string e in s.Errors) b.AppendLine(LazyStrings.GetString1684()+e); }
            b.AppendLine(); b.AppendLine(LazyStrings.GetString1685());
            return b.ToString();
        }

        /// <summary>
        /// Depth-first walk that uses an explicit stack instead of recursion. When a directory's
        /// files or subdirectories cannot be listed, the problem is noted in errors and the walk
        /// goes on with the rest. Because this is an iterator, errors are added only as the caller
        /// enumerates.
        /// </summary>
        private static IEnumerable<string> EnumerateDwgFiles(string rootPath, List<string> errors)
        {
            var pending=new Stack<string>();
            pending.Push(rootPath);
            while(pending.Count>0)
            {
                string directory=pending.Pop();
                string[] files=new string[0];
                string[] subdirectories=new string[0];
                try{files=Directory.GetFiles(directory,LazyStrings.GetString53(),SearchOption.TopDirectoryOnly);}
                catch(Exception ex){errors.Add(directory+LazyStrings.GetString2986()+ex.Message);}
                foreach(string file in files) yield return file;
                try{subdirectories=Directory.GetDirectories(directory);}
                catch(Exception ex){errors.Add(directory+LazyStrings.GetString2987()+ex.Message);}
                foreach(string subdirectory in subdirectories) pending.Push(subdirectory);
            }
        }

        /// <summary>
        /// Tests six prefixes in a fixed order and returns the rank of the first match, so when one
        /// label matches two prefixes the order of the checks decides. Labels matching none get
        /// rank 6 and sort last.
        /// </summary>
        private static int SizeRank(string sizeKey)
        {
            if(sizeKey.StartsWith(LazyStrings.GetString171(),StringComparison.OrdinalIgnoreCase)) return 0;
            if(sizeKey.StartsWith(LazyStrings.GetString170(),StringComparison.OrdinalIgnoreCase)) return 1;
            if(sizeKey.StartsWith(LazyStrings.GetString169(),StringComparison.OrdinalIgnoreCase)) return 2;
            if(sizeKey.StartsWith(LazyStrings.GetString168(),StringComparison.OrdinalIgnoreCase)) return 3;
            if(sizeKey.StartsWith(LazyStrings.GetString167(),StringComparison.OrdinalIgnoreCase)) return 4;
            if(sizeKey.StartsWith(LazyStrings.GetString1404(),StringComparison.OrdinalIgnoreCase)) return 5;
            return 6;
        }
    }
}
