/*
 * Saves plot records as delimited text, with a header line and one row of quoted fields per
 * record. Write fills a temporary file beside the target. It then swaps that file in with
 * File.Replace, or with delete and move, and returns the full path. Any failure returns null
 * instead of throwing. The two public entry points differ only in the file name they pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Resources;

namespace App.BatchPrint
{
    /// <summary>
    /// Each property becomes one column, in the order Write emits them.
    /// </summary>
    public sealed class PlotRecord
    {
        public string Drawing { get; set; }
        public string Layout { get; set; }
        public string Printer { get; set; }
        public string PaperSize { get; set; }
        public int Copies { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long FileSize { get; set; }
        public DateTime PlotTime { get; set; }
    }

    public static class PlotRecordWriter
    {
        public static string WriteTimestamped(string folder, IEnumerable<PlotRecord> records)
        {
            // The name embeds the current local time. Two calls that format to the same time text
            // target the same file, and the later call replaces the earlier file.
            return Write(folder, LazyStrings.PV() + DateTime.Now.ToString(LazyStrings.Pv()) + LazyStrings.PW(), records);
        }

        public static string WriteDefault(string folder, IEnumerable<PlotRecord> records)
        {
            // The fixed name means each call replaces the previous file.
            return Write(folder, LazyStrings.Pw(), records);
        }

        private static string Write(string folder, string fileName, IEnumerable<PlotRecord> records)
        {
            // A blank folder returns null without touching the disk; callers must treat null as
            // not written.
            if (string.IsNullOrWhiteSpace(folder)) return null;
            string path = null;
            string tempPath = null;

            try
            {
                // A relative folder is resolved against the current directory.
                folder = Path.GetFullPath(folder);
                Directory.CreateDirectory(folder);
                path = Path.Combine(folder, fileName);
                tempPath = path + LazyStrings.Oz();
                // UTF8Encoding(true) writes a byte order mark, and append false truncates any
                // leftover temporary file.
                using (StreamWriter writer = new StreamWriter(tempPath, false, new UTF8Encoding(true)))
                {
                    writer.WriteLine(LazyStrings.PX());
                    // Null records write only the header. A null entry still writes a row, with
                    // each field taking Quote's null fallback; times use the current culture's
                    // format.
                    foreach (PlotRecord record in records ?? new PlotRecord[0])
                        writer.WriteLine(string.Join(LazyStrings.LookupString938(), Quote(record?.Drawing), Quote(record?.Layout), Quote(record?.Printer),
                            Quote(record?.PaperSize), Quote((record == null ? LazyStrings.GetString42() : record.Copies.ToString())),
                            Quote((record == null ? LazyStrings.GetString42() : record.Width.ToString())), Quote((record == null ? LazyStrings.GetString42() : record.Height.ToString())),
                            Quote((record == null ? LazyStrings.GetString42() : record.FileSize.ToString())),
                            Quote((record == null ? LazyStrings.GetString42() : record.PlotTime.ToString()))));
                }

                if (File.Exists(path) == true)
                {
                    try
                    {
                        // File.Replace requires an existing destination, which is why the else
                        // branch moves instead.
                        File.Replace(tempPath, path, null);
                    }
                    catch
                    {
                        // Between Delete and Move no file exists at path, and a failing Move ends
                        // in the null return below.
                        File.Delete(path);
                        File.Move(tempPath, path);
                    }
                }
                else
                {
                    File.Move(tempPath, path);
                }

                return path;
            }
            catch
            {
                // The temporary file is removed on failure, and cleanup errors are ignored.
                try
                {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch
                {
                }

                return null;
            }
        }

        private static string Quote(string value)
        {
            value = value ?? LazyStrings.GetString42();
            // Occurrences of the wrapping marker inside the value are replaced by a second string
            // before the value is enclosed.
            return LazyStrings.LookupString948() + value.Replace(LazyStrings.LookupString948(), LazyStrings.LookupString949()) + LazyStrings.LookupString948();
        }
    }
}
