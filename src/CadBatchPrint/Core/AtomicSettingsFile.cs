/*
 * Replaces a settings file all at once. The content goes to a hidden, uniquely named temporary
 * file beside the target and is flushed to disk. It is then swapped in with File.Replace or
 * File.Move, so the target holds either the old content or the complete new content. WriteText
 * stores a string as UTF-8 without a byte-order mark.
 */
using System;
using System.IO;
using System.Text;

namespace CadBatchPrint.Core
{
    internal static class AtomicSettingsFile
    {
        public static void Write(string path, Action<Stream> write)
        {
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("保存路径不能为空。", "path");
            if (write == null) throw new ArgumentNullException("write");
            string fullPath = Path.GetFullPath(path);
            string directory = Path.GetDirectoryName(fullPath);
            Directory.CreateDirectory(directory);
            // For prefs.json this gives ".prefs.json.<32 hex digits>.tmp" in the same folder,
            // which keeps the final replace on one volume.
            string temporary = Path.Combine(directory, "." + Path.GetFileName(fullPath) + "." +
                Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (FileStream stream = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None))
                {
                    write(stream);
                    // Flush(true) pushes the bytes to disk before the swap.
                    stream.Flush(true);
                }
                if (File.Exists(fullPath)) File.Replace(temporary, fullPath, null);
                else File.Move(temporary, fullPath);
            }
            finally
            {
                // After a successful swap the temporary file no longer exists. This step only
                // removes leftovers from a failed write, and it ignores errors.
                try { if (File.Exists(temporary)) File.Delete(temporary); }
                catch { }
            }
        }

        public static void WriteText(string path, string content)
        {
            Write(path, delegate(Stream stream) {
                // A null string produces an empty file.
                byte[] bytes = new UTF8Encoding(false).GetBytes(content ?? "");
                stream.Write(bytes, 0, bytes.Length);
            });
        }
    }
}
