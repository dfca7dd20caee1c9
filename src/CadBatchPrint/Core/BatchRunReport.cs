/*
 * Writes a batch's per-drawing results as a UTF-8 CSV file with a byte-order mark, one header row
 * and one row per item. Write names each file with the local time down to milliseconds, while
 * WriteSnapshot reuses one fixed name so each call replaces the previous snapshot. Both go through
 * WriteCore, which fills a .tmp file first and only then moves it onto the final name, returning
 * that path or null on any failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CadBatchPrint.Core
{
    public sealed class BatchRunReportItem
    {
        public string Path { get; set; }
        public string Root { get; set; }
        public string OutputPath { get; set; }
        public string Status { get; set; }
        public int FrameCount { get; set; }
        public int FontReplacementCount { get; set; }
        public int FontDeferredCount { get; set; }
        public long Length { get; set; }
        /// <summary>
        /// Written with the round-trip "o" format so the DateTime kind and full tick precision
        /// survive in the CSV.
        /// </summary>
        public DateTime LastWriteUtc { get; set; }
    }

    public static class BatchRunReport
    {
        public static string Write(string directory, IEnumerable<BatchRunReportItem> items)
        {
            return WriteCore(directory, "春晖批打_批次结果_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".csv", items);
        }

        public static string WriteSnapshot(string directory, IEnumerable<BatchRunReportItem> items)
        {
            return WriteCore(directory, "春晖批打_当前批次结果.csv", items);
        }

        private static string WriteCore(string directory, string fileName, IEnumerable<BatchRunReportItem> items)
        {
            // A blank directory means no report is wanted; null comes back without touching the
            // disk.
            if (string.IsNullOrWhiteSpace(directory)) return null;
            string path = null;
            string temp = null;
            try
            {
                directory = System.IO.Path.GetFullPath(directory);
                Directory.CreateDirectory(directory);
                path = System.IO.Path.Combine(directory, fileName);
                temp = path + ".tmp";
                using (var writer = new StreamWriter(temp, false, new UTF8Encoding(true)))
                {
                    writer.WriteLine("文件路径,来源目录,输出路径,处理状态,识别图框数,自动修复字体数,待人工字体数,文件大小,文件最后修改时间(UTC)");
                    // Null items yield a file with only the header, and a null entry yields a row
                    // of nine empty quoted fields.
                    foreach (var item in items ?? new BatchRunReportItem[0])
                    {
                        writer.WriteLine(string.Join(",", new[] {
                            Csv(item == null ? "" : item.Path), Csv(item == null ? "" : item.Root), Csv(item == null ? "" : item.OutputPath), Csv(item == null ? "" : item.Status),
                            Csv(item == null ? "" : item.FrameCount.ToString()), Csv(item == null ? "" : item.FontReplacementCount.ToString()), Csv(item == null ? "" : item.FontDeferredCount.ToString()),
                            Csv(item == null ? "" : item.Length.ToString()), Csv(item == null ? "" : item.LastWriteUtc.ToString("o"))
                        }));
                    }
                }
                // An existing file is swapped with File.Replace, and if that fails it is deleted
                // and the temp moved in, so the final path only ever receives a fully written
                // report.
                if (File.Exists(path)) { try { File.Replace(temp, path, null); } catch { File.Delete(path); File.Move(temp, path); } }
                else File.Move(temp, path);
                return path;
            }
            catch
            {
                try { if (File.Exists(temp)) File.Delete(temp); } catch { }
                return null;
            }
        }

        private static string Csv(string value)
        {
            // Every field is quoted and inner quotes are doubled, so a value like a"b,c.dwg is
            // written as "a""b,c.dwg" and its comma stays inside one column.
            value = value ?? "";
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
    }
}
