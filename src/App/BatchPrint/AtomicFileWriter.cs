/*
 * Writes a file by streaming into a uniquely named temporary file beside the target. It flushes
 * that file to disk and only then swaps it in with File.Replace or File.Move, so a failed write
 * leaves the previous target as it was.
 */
using System;
using System.IO;
using System.Text;

namespace App.BatchPrint
{
    /// <summary>先写同目录临时文件，只有完整落盘后才原子替换目标文件。</summary>
    internal static class AtomicFileWriter
    {
        public static void WriteAtomically(string filePath, Action<Stream> writer)
        {
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException(Resources.LazyStrings.OY(), Resources.LazyStrings.GetString181());
            if (writer == null) throw new ArgumentNullException(Resources.LazyStrings.Oy());
            string full = Path.GetFullPath(filePath);
            string dir = Path.GetDirectoryName(full);
            // Creates the target folder first, because the temporary file is placed in that same
            // directory for the final replace or move.
            Directory.CreateDirectory(dir);
            string tmp = Path.Combine(dir, Resources.LazyStrings.OZ() + Path.GetFileName(full)
                + Resources.LazyStrings.OZ() + Guid.NewGuid().ToString() + Resources.LazyStrings.Oz());
            try
            {
                // CreateNew together with the Guid in the name means the temporary stream never
                // overwrites a file that already exists.
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    writer(fs); fs.Flush(true);
                }
                if (File.Exists(full)) File.Replace(tmp, full, null);
                else File.Move(tmp, full);
            }
            finally
            {
                // Cleanup only matters when the writer or the swap threw, since a successful swap
                // consumes the temporary file. Delete errors are swallowed so they cannot replace
                // the exception already in flight.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        public static void WriteAllText(string filePath, string content)
        {
            // Encodes as UTF-8 without a byte order mark, and a null content is written as the
            // default resource string.
            WriteAtomically(filePath, s => { byte[] b = new UTF8Encoding(false).GetBytes(content ?? Resources.LazyStrings.V()); s.Write(b, 0, b.Length); });
        }
    }
}
