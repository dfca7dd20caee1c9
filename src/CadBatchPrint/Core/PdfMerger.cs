/*
 * Checks disk space and PDF completeness, computes centered crops, and merges or bookmarks PDF
 * files through PdfSharp. Merge sizes a free-space check from its inputs, then imports each input
 * in order. It copies pages directly or redraws them through PdfCropper onto a target size, and
 * bookmarks the first page each input contributes. Merge and AddBookmarks both save to a
 * GUID-named temporary file next to the destination and only then move or replace it into place.
 */
namespace CadBatchPrint.Core;

static class PdfOutputStorage
{
    /// <summary>
    /// Throws when the drive holding path has less than minimumBytes free (64 MiB by default); the
    /// message reports the remaining space in MB with one decimal.
    /// </summary>
    internal static void RequireFreeSpace(string path, long minimumBytes = 64L * 1024 * 1024)
    {
        string root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(path));
        // DriveInfo does not accept UNC share roots, so paths on network shares skip the check.
        if (root.StartsWith("\\\\")) return;
        var drive = new System.IO.DriveInfo(root);
        // A drive that is not ready passes without a check.
        if (drive.IsReady && drive.AvailableFreeSpace < minimumBytes)
            throw new System.IO.IOException("磁盘 " + root + " 空间不足（剩余 " +
                (drive.AvailableFreeSpace / 1048576.0).ToString("0.0") + " MB）。请释放空间或更换输出位置后重试，本次不会交付不完整的 PDF。");
    }
    /// <summary>
    /// Returns a per-task path inside a hidden folder beside the output file; the task subpath
    /// itself is not created here.
    /// </summary>
    internal static string CacheDirectory(string outputPath, string taskId)
    {
        string dir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(
            System.IO.Path.GetFullPath(outputPath)), ".zalbebex-print");
        RequireFreeSpace(dir);
        System.IO.Directory.CreateDirectory(dir);
        try
        {
            // Hiding the folder is best effort; an attribute failure is ignored and the path is
            // still returned.
            System.IO.File.SetAttributes(dir, System.IO.File.GetAttributes(dir) |
                System.IO.FileAttributes.Hidden);
        }
        catch { }
        return System.IO.Path.Combine(dir, taskId);
    }
    /// <summary>
    /// Checks only the two ends of the file, a %PDF- header at the start and a %%EOF marker in the
    /// last 4 KB, and throws InvalidDataException if either is missing.
    /// </summary>
    internal static void RequireCompletePdf(string path)
    {
        using (var stream = new System.IO.FileStream(path, System.IO.FileMode.Open,
            System.IO.FileAccess.Read, System.IO.FileShare.Read))
        {
            var header = new byte[5];
            // A file shorter than five bytes fails here because the read returns fewer bytes.
            if (stream.Read(header, 0, header.Length) != header.Length ||
                System.Text.Encoding.ASCII.GetString(header) != "%PDF-")
                throw new System.IO.InvalidDataException("出图设备未生成有效的 PDF：" + path);
            // For files under 4096 bytes the whole file is read; a 1000-byte file seeks back 1000
            // bytes to its start.
            int len = (int)System.Math.Min(4096, stream.Length);
            stream.Seek(-len, System.IO.SeekOrigin.End);
            var tail = new byte[len];
            int read = stream.Read(tail, 0, len);
            if (System.Text.Encoding.ASCII.GetString(tail, 0, read).IndexOf("%%EOF",
                System.StringComparison.Ordinal) < 0)
                throw new System.IO.InvalidDataException("PDF 未写入完整（缺少结束标记）。" +
                    "请检查磁盘空间后重试，原始分图已保留：" + path);
        }
    }
}

static class PdfPageSizeMath
{
    /// <summary>
    /// Returns the largest centered rectangle with the target's aspect ratio that fits in the
    /// source. For a 1000x500 source and a 300x200 target (aspect 1.5), the source is wider, so
    /// height stays 500, width becomes 750, X is 125 and Y is 0.
    /// </summary>
    public static PdfPageCrop CenteredCrop(double sourceWidth, double sourceHeight,
        double targetWidth, double targetHeight)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0)
            throw new System.ArgumentOutOfRangeException(nameof(sourceWidth), "承载页尺寸必须大于零。");
        if (targetWidth <= 0 || targetHeight <= 0)
            throw new System.ArgumentOutOfRangeException(nameof(targetWidth), "目标页尺寸必须大于零。");
        double targetAspect = targetWidth / targetHeight;
        double sourceAspect = sourceWidth / sourceHeight;
        double width, height;
        // Otherwise the width is kept: a 400x800 source with aspect 1.5 gives a height of about
        // 266.7 and a Y of about 266.7.
        if (sourceAspect > targetAspect) { height = sourceHeight; width = height * targetAspect; }
        else { width = sourceWidth; height = width / targetAspect; }
        return new PdfPageCrop { X = (sourceWidth - width) * 0.5, Y = (sourceHeight - height) * 0.5,
            Width = width, Height = height };
    }
}

/// <summary>
/// Target page dimensions for one merge input, passed to PdfCropper unchanged.
/// </summary>
sealed class PdfPageTarget
{
    internal double Width, Height;
    internal PdfPageTarget(double width, double height) { Width = width; Height = height; }
}

static class PdfMerger
{
    /// <summary>
    /// Adds an open outline entry per page, pairing titles[i] with page i. Blank titles are
    /// skipped, and entries beyond the shorter of titles and pages are ignored. Null or empty
    /// titles leave the file untouched.
    /// </summary>
    internal static void AddBookmarks(string path, System.Collections.Generic.IList<string> titles)
    {
        if (titles == null || titles.Count == 0) return;
        string output = path + ".bookmarks." + System.Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var source = PdfSharp.Pdf.IO.PdfReader.Open(
                path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
            {
                int count = System.Math.Min(source.PageCount, titles.Count);
                for (int pageIndex = 0; pageIndex < count; pageIndex++)
                    if (!string.IsNullOrWhiteSpace(titles[pageIndex]))
                        source.Outlines.Add(titles[pageIndex], source.Pages[pageIndex], true);
                source.Save(output);
            }
            // The source is rewritten through a temporary copy; the finally block removes that
            // copy if the replace fails, which leaves the original in place.
            System.IO.File.Replace(output, path, null);
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace an exception from the save or
            // replace.
            try { if (System.IO.File.Exists(output)) System.IO.File.Delete(output); }
            catch { }
        }
    }

    public static int Merge(System.Collections.Generic.IList<string> inputs, string output)
    {
        return Merge(inputs, output, null);
    }

    public static int Merge(System.Collections.Generic.IList<string> inputs, string output,
        System.Collections.Generic.IList<string> bookmarkTitles)
    {
        return Merge(inputs, output, bookmarkTitles, null, null);
    }

    /// <summary>
    /// Concatenates the inputs in order and returns the merged page count. When targets is given,
    /// it is indexed by input position, and a null entry copies that input's pages unchanged.
    /// </summary>
    internal static int Merge(System.Collections.Generic.IList<string> inputs, string output,
        System.Collections.Generic.IList<string> bookmarkTitles,
        System.Collections.Generic.IList<PdfPageTarget> targets, System.Action<string> progress)
    {
        // Missing inputs add nothing here but are rejected with FileNotFoundException once the
        // loop reaches them.
        long sourceBytes = 0;
        foreach (string input in inputs)
            if (System.IO.File.Exists(input))
                sourceBytes += new System.IO.FileInfo(input).Length;
        // Requires twice the total input size or 64 MiB, whichever is larger; inputs totalling 50
        // MiB need 100 MiB free.
        PdfOutputStorage.RequireFreeSpace(output, System.Math.Max(64L * 1024 * 1024,
            sourceBytes * 2));
        // Forms opened for redrawn pages stay open until the finally block, after the merged file
        // has been saved.
        var sourceForms = new System.Collections.Generic.List<PdfSharp.Drawing.XPdfForm>();
        string tempPath = output + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var merged = new PdfSharp.Pdf.PdfDocument())
            {
                for (int inputIndex = 0; inputIndex < inputs.Count; inputIndex++)
                {
                    string input = inputs[inputIndex];
                    if (!System.IO.File.Exists(input))
                        throw new System.IO.FileNotFoundException("合并源 PDF 不存在。", input);
                    if (progress != null) progress("处理并合并页面 " + (inputIndex + 1) +
                        "/" + inputs.Count);
                    using (var source = PdfSharp.Pdf.IO.PdfReader.Open(
                        input, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                    {
                        var target = targets == null ? null : targets[inputIndex];
                        // A sized input must hold exactly one page, so each target maps to one
                        // output page.
                        if (target != null && source.PageCount != 1)
                            throw new System.IO.InvalidDataException("精确尺寸处理前的单框 PDF 页数异常。");
                        PdfSharp.Pdf.PdfPage firstAdded = null;
                        for (int pageIndex = 0; pageIndex < source.PageCount; pageIndex++)
                        {
                            PdfSharp.Pdf.PdfPage added;
                            // Pages that pass the exact-size check are imported as they are.
                            // Others are redrawn from a form of the whole input file, using the
                            // visible page size.
                            if (target == null || PdfCropper.IsPhysicalPageExact(
                                source.Pages[pageIndex], target.Width, target.Height))
                            {
                                added = merged.AddPage(source.Pages[pageIndex]);
                            }
                            else
                            {
                                var sourceForm = PdfSharp.Drawing.XPdfForm.FromFile(input);
                                sourceForms.Add(sourceForm);
                                double width, height;
                                PdfCropper.GetVisiblePageSize(source.Pages[pageIndex],
                                    out width, out height);
                                added = PdfCropper.AppendPhysicalPage(merged, sourceForm, width, height,
                                    target.Width, target.Height);
                            }
                            if (firstAdded == null) firstAdded = added;
                        }
                        // Each input gets at most one bookmark, pointing at the first page it
                        // contributed; a missing or blank title adds none.
                        if (firstAdded != null && bookmarkTitles != null &&
                            inputIndex < bookmarkTitles.Count &&
                            !string.IsNullOrWhiteSpace(bookmarkTitles[inputIndex]))
                            merged.Outlines.Add(bookmarkTitles[inputIndex], firstAdded, true);
                    }
                }
                int pageCount = merged.PageCount;
                // If every input yields zero pages, this throws instead of writing an empty file.
                if (pageCount == 0) throw new System.IO.InvalidDataException("没有可合并的 PDF 页面。");
                if (progress != null) progress("正在保存合并文件（" + pageCount + " 页）");
                merged.Save(tempPath);
                // The merged file appears at output only after a complete save to the temporary
                // path.
                System.IO.File.Move(tempPath, output);
                return pageCount;
            }
        }
        finally
        {
            foreach (var sourceForm in sourceForms) sourceForm.Dispose();
            try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); }
            catch { }
        }
    }
}
