/*
 * Finds a free output path using the given existence check (file existence by default), trying the
 * path itself first and then numbered variants with full-width parentheses; a blank path is
 * returned unchanged.
 */
using System;
using System.IO;

namespace CadBatchPrint.Core
{
    internal static class UniqueOutputPath
    {
        // 如果 desiredPath 已被占用，返回带自增后缀的下一个可用路径。
        // 后缀形如 "文件名（1）.pdf"，从 1 开始递增，未被占用时不带后缀。
        public static string NextAvailable(string desiredPath, Func<string, bool> exists = null)
        {
            if (string.IsNullOrWhiteSpace(desiredPath)) return desiredPath;
            if (exists == null) exists = File.Exists;
            if (!exists(desiredPath)) return desiredPath;

            var dir  = Path.GetDirectoryName(desiredPath) ?? "";
            var stem = Path.GetFileNameWithoutExtension(desiredPath);
            var ext  = Path.GetExtension(desiredPath);
            // Numbering starts at 1 and keeps the directory, so with report.pdf and report（1）.pdf
            // both taken the result is report（2）.pdf.
            for (var counter = 1; counter < int.MaxValue; counter++)
            {
                var candidate = Path.Combine(dir, stem + "（" + counter + "）" + ext);
                if (!exists(candidate)) return candidate;
            }

            throw new IOException("无法为输出文件生成可用的递增名称：" + desiredPath);
        }
    }
}
