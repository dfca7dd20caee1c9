/*
 * Merges PDF files into one document with PdfSharp and adds outline entries (bookmarks). Merge and
 * MergeWithBookmarks pass through to MergeCore, which checks free disk space and copies each
 * source page into a new document. When a target size is given for a file and its page differs,
 * MergeCore instead draws that single page onto a new page of the target size. The result is saved
 * to a temporary path and then moved to the output. AddBookmarksToFile adds outlines to an
 * existing file through a temporary copy and File.Replace.
 */
using System;
using System.IO;
using System.Collections.Generic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace AcadPlotTools {
    internal static class PdfMerger {
        internal static void AddBookmarksToFile(string pdfPath, IList<string> bookmarks) {
            // A null or empty list leaves the file untouched.
            if (bookmarks==null||bookmarks.Count==0)return;
            string tempPath=pdfPath+Resources.LazyStrings.Tt()+Guid.NewGuid().ToString()+Resources.LazyStrings.Oz();
            try {
                using(PdfDocument document=PdfReader.Open(pdfPath,PdfDocumentOpenMode.Modify)) {
                    // Title i goes on page i, and blank titles are skipped; with 3 pages and 5
                    // titles, only the first 3 titles are used.
                    int count=Math.Min(document.PageCount,bookmarks.Count);
                    for(int i=0;i<count;i++)if(!string.IsNullOrWhiteSpace(bookmarks[i]))document.Outlines.Add(bookmarks[i],document.Pages[i],true);
                    document.Save(tempPath);
                }
                // The original is only replaced after the new copy is fully saved and the document
                // is closed, in one step, so a failed replace leaves it in place.
                File.Replace(tempPath,pdfPath,null);
            }
            finally {
                // After a success the temp file is already gone; after a failure this removes the
                // partial copy, and its own errors are swallowed so they don't hide the original
                // exception.
                try { if(File.Exists(tempPath))File.Delete(tempPath); } catch { }
            }
        }
        public static int Merge(IList<string> files,string outputPath) {
            return PdfMerger.MergeWithBookmarks(files,outputPath,null);
        }
        public static int MergeWithBookmarks(IList<string> files,string outputPath,IList<string> bookmarks) {
            return PdfMerger.MergeCore(files,outputPath,bookmarks,null,null);
        }
        /// <summary>
        /// targetSizes, when not null, is indexed by file position, so it needs an entry for every
        /// file; progress is reported once per file and once before saving.
        /// </summary>
        internal static int MergeCore(IList<string> files,string outputPath,IList<string> bookmarks,IList<Dimensions> targetSizes,Action<string> progress) {
            long totalSize=0;
            // Missing files add nothing here and throw later in the loop.
            foreach(string file in files)if(File.Exists(file))totalSize+=new FileInfo(file).Length;
            // Requires twice the input size but at least 64 MiB, so 10 MiB of inputs still needs
            // 64 MiB and 50 MiB needs 100 MiB.
            FileSafety.EnsureDiskSpace(outputPath,Math.Max(64L*1024*1024,totalSize*2));

            // Forms are held until the output has been saved, then disposed in the finally block.
            List<XPdfForm> forms=new List<XPdfForm>();
            string tempPath=outputPath+Resources.LazyStrings.OZ()+Guid.NewGuid().ToString()+Resources.LazyStrings.Oz();
            try {
                using(PdfDocument output=new PdfDocument()) {
                    for(int fileIndex=0;fileIndex<files.Count;fileIndex++) {
                        string file=files[fileIndex];
                        if(!File.Exists(file))throw new FileNotFoundException(Resources.LazyStrings.TU(),file);
                        if(progress!=null)progress(string.Format(Resources.LazyStrings.Tu(),fileIndex+1,files.Count));
                        using(PdfDocument source=PdfReader.Open(file,PdfDocumentOpenMode.Import)) {
                            Dimensions targetSize=targetSizes==null?null:targetSizes[fileIndex];
                            // Resizing handles only single-page sources, so a multi-page file with
                            // a target size throws.
                            if(targetSize!=null&&source.PageCount!=1)throw new InvalidDataException(Resources.LazyStrings.TK());
                            PdfPage firstPage=null;
                            for(int pageIndex=0;pageIndex<source.PageCount;pageIndex++) {
                                PdfPage page;
                                //// 无目标尺寸或尺寸一致：AddPage克隆原页
                                if(targetSize==null||PdfPageProcessor.IsPageSizeMatching(source.Pages[pageIndex],targetSize.Width,targetSize.Height))page=output.AddPage(source.Pages[pageIndex]);
                                else {
                                    //// 尺寸不一致：按目标尺寸放置源页面内容
                                    XPdfForm form=XPdfForm.FromFile(file);
                                    // The form is opened from the whole file; the check above
                                    // guarantees it holds exactly one page.
                                    forms.Add(form);
                                    double pageWidth,pageHeight;PdfPageProcessor.GetPageDimensions(source.Pages[pageIndex],out pageWidth,out pageHeight);
                                    page=PdfPageProcessor.AddImagePage(output,form,pageWidth,pageHeight,targetSize.Width,targetSize.Height);
                                }
                                // Keeps the first output page of each source so that source's
                                // bookmark can point to it.
                                if(firstPage==null)firstPage=page;
                            }
                            //// 只为每个源文件的第一页添加书签
                            if(firstPage!=null&&bookmarks!=null&&fileIndex<bookmarks.Count&&!string.IsNullOrWhiteSpace(bookmarks[fileIndex]))output.Outlines.Add(bookmarks[fileIndex],firstPage,true);
                        }
                    }
                    int pageCount=output.PageCount;
                    // An empty file list, or sources with no pages, is an error rather than an
                    // empty PDF.
                    if(pageCount==0)throw new InvalidDataException(Resources.LazyStrings.TV());
                    if(progress!=null)progress(string.Format(Resources.LazyStrings.Tv(),pageCount));
                    output.Save(tempPath);
                    // File.Move throws if outputPath already exists, and the finally block then
                    // deletes the temp copy.
                    File.Move(tempPath,outputPath);
                    return pageCount;
                }
            }
            finally {
                foreach(XPdfForm form in forms)form.Dispose();
                try { if(File.Exists(tempPath))File.Delete(tempPath); } catch { }
            }
        }
    }
}
