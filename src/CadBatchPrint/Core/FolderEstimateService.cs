/*
 * Estimates the paper that a folder of DWG drawings would print on. Every .dwg under the folder,
 * subfolders included, is opened for reading and its frames are detected. Each frame is grouped
 * under a pricing label, and its paper area is added up. FolderEstimateMath supplies the label,
 * area and A4-equivalent rules, and FolderEstimateReport collects counts, groups and warnings.
 * Scan writes the ToText summary beside the drawings before returning the report, and unreadable
 * directories or failing files become warnings instead of stopping the scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using CadBatchPrint.Core.Frames;

namespace CadBatchPrint.Core
{
    internal static class FolderEstimateMath
    {
        /// <summary>
        /// Anchored at the start, so a label counts as standard when it begins with A0 to A4,
        /// whatever follows.
        /// </summary>
        static readonly Regex StandardPaper = new Regex("^(A[0-4])", RegexOptions.IgnoreCase);

        /// <summary>
        /// Example: 'a3' gives 'A3', and 'A1加长' gives 'A1 加长'. An unlabelled 600.4 by 400.6 frame
        /// gives '非标准 600×401mm', and with no usable size the result is '尺寸待确认'.
        /// </summary>
        public static string PricingLabel(string paperLabel, double longMm, double shortMm)
        {
            string label = (paperLabel ?? "").Trim().ToUpperInvariant();
            Match m = StandardPaper.Match(label);
            if (m.Success)
            {
                // 标准 A 档按一级纸型汇总；带尺寸或加长标记的归为加长。
                // 真正非 A 档才保留各边毫米。
                string baseSize = m.Groups[1].Value;
                // The label is already upper-cased, so checking for 'X' also catches a lowercase x
                // used as a size separator.
                return (label.IndexOf("×", StringComparison.Ordinal) >= 0 || label.IndexOf("X", StringComparison.Ordinal) >= 0 || label.IndexOf("加长", StringComparison.Ordinal) >= 0)
                    ? baseSize + " 加长"
                    : baseSize;
            }
            // The sides are reordered so the label does not depend on which value was passed as
            // long.
            double l = Math.Max(longMm, shortMm);
            double s = Math.Min(longMm, shortMm);
            return l > 0 && s > 0 ? string.Format("非标准 {0}×{1}mm", Math.Round(l), Math.Round(s)) : "尺寸待确认";
        }

        /// <summary>
        /// Each side falls back to the frame side on its own when the paper side is not positive,
        /// and mm² are divided by 1,000,000. Example: 420 by 297 gives 0.12474 m².
        /// </summary>
        public static double PaperAreaSquareMetres(double paperLongMm, double paperShortMm, double frameWidthMm, double frameHeightMm)
        {
            double l = paperLongMm > 0 ? paperLongMm : Math.Max(frameWidthMm, frameHeightMm);
            double s = paperShortMm > 0 ? paperShortMm : Math.Min(frameWidthMm, frameHeightMm);
            return l > 0 && s > 0 ? l * s / 1000000.0 : 0;
        }

        /// <summary>
        /// A4 is 0.06237 m², so an A3 area of 0.12474 counts as 2.0; non-positive areas give 0.
        /// </summary>
        public static double A4Equivalent(double areaSquareMetres)
        {
            const double a4 = 210.0 * 297.0 / 1000000.0;
            return areaSquareMetres <= 0 ? 0 : areaSquareMetres / a4;
        }
    }

    /// <summary>
    /// One row of the paper distribution: the number of frames and their summed area under one
    /// pricing label.
    /// </summary>
    internal sealed class FolderEstimatePaperGroup
    {
        public string Label;
        public int Count;
        public double AreaSquareMetres;
    }

    /// <summary>
    /// The counts are per file, except SheetCount, which counts frames; ZeroFrameFileCount counts
    /// files that were read but had no frames.
    /// </summary>
    internal sealed class FolderEstimateReport
    {
        public string Folder;
        public int FileCount;
        public int ReadableFileCount;
        public int ErrorFileCount;
        public int ZeroFrameFileCount;
        public int SheetCount;
        public double TotalAreaSquareMetres;
        public double A4Equivalent { get { return FolderEstimateMath.A4Equivalent(TotalAreaSquareMetres); } }
        public readonly List<FolderEstimatePaperGroup> PaperGroups = new List<FolderEstimatePaperGroup>();
        public readonly List<string> Warnings = new List<string>();
        public string ReportPath;
    }

    internal static class FolderEstimateService
    {
        /// <summary>
        /// Throws DirectoryNotFoundException for a blank or missing folder. Before each file is
        /// opened, progress receives the 1-based file index, the total and the path.
        /// </summary>
        public static FolderEstimateReport Scan(string folder, Action<int, int, string> progress = null)
        {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                throw new DirectoryNotFoundException("估价扫描目录不存在：" + folder);
            var report = new FolderEstimateReport { Folder = folder };
            // Enumeration is lazy, but sorting forces the whole tree to be walked first, so
            // directory warnings are collected before any file is read, and files are processed in
            // case-insensitive path order.
            string[] files = EnumerateDwgFiles(folder, report.Warnings).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
            report.FileCount = files.Length;
            // Case-insensitive keys merge labels that differ only in case into one group.
            var groups = new Dictionary<string, FolderEstimatePaperGroup>(StringComparer.OrdinalIgnoreCase);
            for (int fileIndex = 0; fileIndex < files.Length; fileIndex++)
            {
                string file = files[fileIndex];
                if (progress != null) progress(fileIndex + 1, files.Length, file);
                try
                {
                    // A side database with no document: the drawing is read into memory without
                    // opening it in the editor, and the using block disposes it when done.
                    using (var db = new Database(false, true))
                    {
                        db.ReadDwgFile(file, FileOpenMode.OpenForReadAndAllShare, true, null);
                        var options = new FrameDetectOptions
                        {
                            DetectScope = FrameDetectScope.ModelAndLayout,
                            IncludeLayouts = true,
                            ExcludeEmpty = false
                        };
                        var frames = FrameDetector.Detect(db, options);
                        frames = FrameDetector.RefineAfterMetadata(frames);
                        // Counted only after detection succeeds, so a file that fails to load or
                        // detect counts as an error, not as readable.
                        report.ReadableFileCount++;
                        if (frames.Count == 0) report.ZeroFrameFileCount++;
                        foreach (var frame in frames)
                        {
                            string key = FolderEstimateMath.PricingLabel(frame.PaperLabel, frame.PaperLongMm, frame.PaperShortMm);
                            double area = FolderEstimateMath.PaperAreaSquareMetres(
                                frame.PaperLongMm, frame.PaperShortMm, frame.WidthMm, frame.HeightMm);
                            FolderEstimatePaperGroup group;
                            if (!groups.TryGetValue(key, out group))
                            {
                                group = new FolderEstimatePaperGroup { Label = key };
                                groups.Add(key, group);
                            }
                            // 按图框张数计数，另累计面积用于估价。
                            group.Count++;
                            group.AreaSquareMetres += area;
                            report.SheetCount++;
                            report.TotalAreaSquareMetres += area;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A per-file failure records the file name, exception type and message, and
                    // the loop goes on with the next file.
                    report.ErrorFileCount++;
                    report.Warnings.Add(Path.GetFileName(file) + "：" + ex.GetType().Name + " - " + ex.Message);
                }
            }
            // Groups run A0 to A4, then nonstandard sizes, then the rest, with the label breaking
            // ties.
            report.PaperGroups.AddRange(groups.Values.OrderBy(x => PaperOrder(x.Label)).ThenBy(
                x => x.Label, StringComparer.OrdinalIgnoreCase));
            // Overwrites any earlier summary in the scanned folder and writes it as UTF-8 with a
            // byte-order mark; a write failure is not caught and leaves Scan.
            report.ReportPath = Path.Combine(folder, "_图纸估价汇总.txt");
            File.WriteAllText(report.ReportPath, ToText(report), new UTF8Encoding(true));
            return report;
        }

        /// <summary>
        /// The timestamp is local time at the moment of formatting, and the review section appears
        /// only when there are warnings.
        /// </summary>
        public static string ToText(FolderEstimateReport report)
        {
            var sb = new StringBuilder();
            sb.AppendLine("春晖批打 - 文件夹图纸估价汇总");
            sb.AppendLine("目录：" + report.Folder);
            sb.AppendLine("生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine();
            sb.AppendLine(string.Format("DWG 文件：{0} 个；成功读取：{1} 个；读取失败：{2} 个", report.FileCount, report.ReadableFileCount, report.ErrorFileCount));
            sb.AppendLine(string.Format("识别图纸：{0} 张；未识别到图框：{1} 个 DWG", report.SheetCount, report.ZeroFrameFileCount));
            sb.AppendLine(string.Format("估算纸张总面积：{0:F2} ㎡；约合 A4：{1:F1} 张", report.TotalAreaSquareMetres, report.A4Equivalent));
            sb.AppendLine();
            sb.AppendLine("图幅分布：");
            foreach (var group in report.PaperGroups)
                sb.AppendLine(string.Format("  {0,-18} {1,6} 张   {2,10:F2} ㎡", group.Label, group.Count, group.AreaSquareMetres));
            if (report.Warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("需要人工复核：");
                foreach (string warning in report.Warnings) sb.AppendLine("  - " + warning);
            }
            sb.AppendLine();
            sb.AppendLine("说明：结果依据 DWG 中识别到的图框和物理图幅估算，仅供报价参考；未识别、非标准或损坏图纸需人工复核。");
            return sb.ToString();
        }

        private static IEnumerable<string> EnumerateDwgFiles(string root, List<string> warnings)
        {
            // Depth-first walk with an explicit stack: each directory's files are yielded before
            // its subdirectories are pushed. A failed file or subdirectory listing adds a warning
            // and gives nothing for that part.
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                string current = stack.Pop();
                string[] files = new string[0];
                string[] dirs = new string[0];
                try
                {
                    files = Directory.GetFiles(current, "*.dwg", SearchOption.TopDirectoryOnly);
                }
                catch (Exception ex)
                {
                    warnings.Add(current + "：无法读取文件 - " + ex.Message);
                }
                foreach (string file in files) yield return file;

                try
                {
                    dirs = Directory.GetDirectories(current);
                }
                catch (Exception ex)
                {
                    warnings.Add(current + "：无法读取子目录 - " + ex.Message);
                }
                foreach (string dir in dirs) stack.Push(dir);
            }
        }

        /// <summary>
        /// Sort rank for pricing labels: A0 to A4 take 0 to 4, nonstandard sizes 5, and anything
        /// else, such as sizes still to be confirmed, 6.
        /// </summary>
        private static int PaperOrder(string label)
        {
            if (label.StartsWith("A0", StringComparison.OrdinalIgnoreCase)) return 0;
            if (label.StartsWith("A1", StringComparison.OrdinalIgnoreCase)) return 1;
            if (label.StartsWith("A2", StringComparison.OrdinalIgnoreCase)) return 2;
            if (label.StartsWith("A3", StringComparison.OrdinalIgnoreCase)) return 3;
            if (label.StartsWith("A4", StringComparison.OrdinalIgnoreCase)) return 4;
            if (label.StartsWith("非标准", StringComparison.OrdinalIgnoreCase)) return 5;
            return 6;
        }
    }
}
