/*
 * Provides output-file naming and the page-size arithmetic used around a plot.
 * OutputFileNameTemplate turns a template with {token} placeholders into a Windows file name.
 * OutputFolderPreferenceStore keeps one on/off flag in a small text file. OutputFolderLauncher
 * shows an output file or folder in Explorer. OutputSizingMath holds pure formulas for white
 * margins, fitting a target page into a carrier page, nominal scale, and the requested paper size
 * per sizing mode. The preference store and launcher catch their errors and fall back to false or
 * silence, while the sizing math throws on invalid margins or page sizes.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace CadBatchPrint.Core
{
    /// <summary>渲染单个图框输出文件名模板的纯逻辑。</summary>
    internal static class OutputFileNameTemplate
    {
        public const string Default = "{dwg}_{index}_{drawingNo}_{drawingName}";

        public static string Render(string template, string dwgName, int index,
            string drawingNo, string drawingName, string paper, string layout)
        {
            // A null, empty or blank template falls back to Default. Otherwise surrounding
            // whitespace is trimmed before tokens are substituted.
            string name = string.IsNullOrWhiteSpace(template) ? Default : template.Trim();
            name = Replace(name, "dwg", dwgName);
            // The index is clamped to at least 1 and padded to three digits. Example: 7 gives
            // "007", 0 or -3 gives "001", and 1234 stays "1234".
            name = Replace(name, "index", Math.Max(1, index).ToString("000"));
            name = Replace(name, "drawingNo", drawingNo);
            name = Replace(name, "drawingName", drawingName);
            name = Replace(name, "paper", paper);
            name = Replace(name, "layout", layout);
            // Braced words left after the known tokens are removed, so a misspelled placeholder
            // disappears instead of appearing literally. Nested braces are not matched by this
            // pattern.
            name = Regex.Replace(name, @"\{[^{}]+\}", "");
            char[] invalid = Path.GetInvalidFileNameChars();
            // Every character invalid in Windows file names becomes an underscore.
            foreach (char ch in invalid) name = name.Replace(ch, '_');
            name = name.Replace('×', 'x').Replace(':', '比');
            // Runs of two or more spaces, underscores or hyphens collapse into one underscore,
            // then spaces, dots, underscores and hyphens are trimmed from both ends. Example:
            // "plan__003_" (empty drawingNo) becomes "plan_003".
            name = Regex.Replace(name, @"[\s_\-]{2,}", "_").Trim(' ', '.', '_', '-');
            // If nothing usable is left, the name falls back to a fixed prefix plus the padded
            // index.
            if (string.IsNullOrWhiteSpace(name)) name = "图纸_" + Math.Max(1, index).ToString("000");
            // Names are capped at 120 characters. The trailing trim runs again because the cut can
            // expose a space or dot.
            return name.Length > 120 ? name.Substring(0, 120).TrimEnd(' ', '.') : name;
        }

        private static string Replace(string input, string token, string value)
        {
            // Matching ignores case, so {DWG} and {Dwg} also work. A match evaluator is used, so a
            // '$' in the value is inserted literally instead of being read as a substitution
            // pattern. Null values become empty.
            return Regex.Replace(input, "\\{" + Regex.Escape(token) + "\\}",
                _ => value ?? "", RegexOptions.IgnoreCase);
        }
    }

    internal static class OutputFolderPreferenceStore
    {
        private static string FilePath
        {
            get
            {
                // The flag file lives at a fixed path under the application-data folder returned
                // by WorkbenchTestEnvironment.
                return Path.Combine(WorkbenchTestEnvironment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Zalbebex", "CadBatchPrint", "open-output-folder.txt");
            }
        }

        public static bool Load()
        {
            try
            {
                // Only content that is exactly "1" after trimming means enabled. A missing file,
                // any other content, or a read error gives false.
                return File.Exists(FilePath) && string.Equals(File.ReadAllText(FilePath, System.Text.Encoding.ASCII).Trim(), "1", StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }

        public static void Save(bool enabled)
        {
            try
            {
                string dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);
                // The flag is written as a single ASCII "1" or "0", which is the form Load
                // accepts.
                File.WriteAllText(FilePath, enabled ? "1" : "0", System.Text.Encoding.ASCII);
            }
            catch
            {
                // 打印成功后的便利功能不能阻断用户关闭窗口。
            }
        }
    }

    internal static class OutputFolderLauncher
    {
        public static bool Open(string outputPath, Action<string> log = null)
        {
            try
            {
                // A blank path, or one starting with "printer:", opens nothing and returns false.
                if (string.IsNullOrWhiteSpace(outputPath) || outputPath.StartsWith("printer:", StringComparison.OrdinalIgnoreCase)) return false;
                string path = Path.GetFullPath(outputPath.Trim());
                string arguments;
                // For an existing file, Explorer opens with /select so the file is highlighted.
                // For an existing folder, that folder opens. Otherwise the parent folder opens if
                // it exists, and the logged path becomes the parent.
                if (File.Exists(path))
                {
                    arguments = "/select," + Quote(path);
                }
                else if (Directory.Exists(path))
                {
                    arguments = Quote(path);
                }
                else
                {
                    string parent = Path.GetDirectoryName(path);
                    if (string.IsNullOrWhiteSpace(parent) || !Directory.Exists(parent)) return false;
                    arguments = Quote(parent);
                    path = parent;
                }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = arguments,
                    UseShellExecute = true
                });
                if (log != null) log("已打开输出位置：" + path);
                return true;
            }
            catch (Exception ex)
            {
                if (log != null) log("打开输出文件夹失败：" + ex.Message);
                return false;
            }
        }

        private static string Quote(string path)
        {
            // Embedded quotes are stripped rather than escaped, so the argument always stays one
            // quoted token. A null path gives "\"\"".
            return "\"" + (path ?? string.Empty).Replace("\"", string.Empty) + "\"";
        }
    }

    /// <summary>
    /// 纯函数集中处理出图物理纸张与最终 PDF 页面的尺寸关系。
    /// </summary>
    public static class OutputSizingMath
    {
        /// <summary>
        /// 白边边距必须小于物理纸张短边的一半。
        /// 采用 min(可用宽/图纸宽, 可用高/图纸高) 且不超过 1，两个方向共用一个比例。
        /// </summary>
        public static double WhiteMarginScaleFactor(double pageWidth, double pageHeight, double contentWidth, double contentHeight, double marginMm)
        {
            // Example: a 420×297 page, 841×594 content and a 10 mm margin give min(1, 400/841 =
            // 0.4756, 277/594 = 0.4663) = 0.4663. On that page a margin of 148.5 or more throws.
            if (!IsFinitePositive(pageWidth) || !IsFinitePositive(pageHeight) || !IsFinitePositive(contentWidth) || !IsFinitePositive(contentHeight) || !IsFinitePositive(marginMm) || marginMm * 2 >= Math.Min(pageWidth, pageHeight))
                throw new ArgumentOutOfRangeException("marginMm", "打印白边必须小于纸张短边的一半，且图纸尺寸必须有效。");
            return Math.Min(1.0, Math.Min((pageWidth - 2 * marginMm) / contentWidth, (pageHeight - 2 * marginMm) / contentHeight));
        }

        /// <summary>把目标页放进承载页时两个方向共用的比例 min(承载宽/目标宽, 承载高/目标高)。</summary>
        public static double PdfCarrierScaleFactor(double targetWidth, double targetHeight, double carrierWidth, double carrierHeight)
        {
            if (!IsFinitePositive(targetWidth) || !IsFinitePositive(targetHeight) || !IsFinitePositive(carrierWidth) || !IsFinitePositive(carrierHeight))
                throw new ArgumentOutOfRangeException("targetWidth", "PDF 目标页和承载页尺寸必须有效。");
            // Unlike the margin factor, this is not capped at 1, so a larger carrier scales the
            // target up.
            return Math.Min(carrierWidth / targetWidth, carrierHeight / targetHeight);
        }

        /// <summary>
        /// 图纸内容相对原图的比例分母（实际绘图单位/图纸毫米）。
        /// 无效输入返回 0，避免把非有限/负尺寸误判成 1:1。
        /// </summary>
        public static double NominalFitScaleDenominator(double frameWidth, double frameHeight, double paperLong, double paperShort)
        {
            if (!IsFinitePositive(frameWidth) || !IsFinitePositive(frameHeight) || !IsFinitePositive(paperLong) || !IsFinitePositive(paperShort)) return 0;
            // The frame is compared long side to long side and short side to short side, and the
            // larger ratio wins. Example: 84100×59400 units on 841×594 paper gives 100, while
            // 90000×59400 gives max(107.0, 100) = 107.0.
            return Math.Max(Math.Max(frameWidth, frameHeight) / Math.Max(paperLong, paperShort),
                            Math.Min(frameWidth, frameHeight) / Math.Min(paperLong, paperShort));
        }

        public static OutputPaperRequest Calculate(OutputSizingMode mode, double frameWidth, double frameHeight,
            double detectedPaperLong, double detectedPaperShort, double fixedPaperLong, double fixedPaperShort, double fixedScaleDenominator)
        {
            // FixedPaper ignores the frame size and reports no scale (0).
            if (mode == OutputSizingMode.FixedPaper) return Normalize(fixedPaperLong, fixedPaperShort, 0);
            if (mode == OutputSizingMode.FixedScale)
            {
                // A non-positive or non-finite denominator falls back to 100. Example: a
                // 42000×29700 frame at 1:100 requests 420×297 mm at 0.01 mm per drawing unit.
                double denominator = IsFinitePositive(fixedScaleDenominator) ? fixedScaleDenominator : 100.0;
                return Normalize(frameWidth / denominator, frameHeight / denominator, 1.0 / denominator);
            }
            // Any mode other than FixedPaper and FixedScale uses the detected paper size.
            return Normalize(detectedPaperLong, detectedPaperShort, 0);
        }
        private static OutputPaperRequest Normalize(double first, double second, double scale)
        {
            // Invalid dimensions become 0, so a caller sees 0 rather than NaN or a negative value.
            first = IsFinitePositive(first) ? first : 0;
            second = IsFinitePositive(second) ? second : 0;
            // Orientation is discarded: the larger value always becomes LongMm.
            return new OutputPaperRequest { LongMm = Math.Max(first, second), ShortMm = Math.Min(first, second), ScaleMmPerDrawingUnit = IsFinitePositive(scale) ? scale : 0 };
        }
        private static bool IsFinitePositive(double value) { return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value); }
    }
}
