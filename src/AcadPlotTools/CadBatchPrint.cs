/*
 * Supports batch plotting to PDF on AutoCAD with several groups of helpers. One caches each plot
 * device's paper sizes and picks a sheet from them. Another hides a portrait sheet's frame border
 * until it is disposed. Others build output file names, keep a flag file, open Explorer at a
 * result, and work out scales and drawing sizes. The rest reshape PDF pages and check free disk
 * space and PDF files. The media cache is static shared state: FindClosestPaper reads whatever the
 * last LoadPaperSizes call built, so a load for the right device must come first.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using DrawingSize = AcadPlotTools.SheetRect;
using DrawingSizeMode = CadBatchPrint.Core.OutputSizingMode;

namespace AcadPlotTools
{
    /// <summary>
    /// Holds the media list of one plot device at a time, in millimetres, keyed by canonical media
    /// name.
    /// </summary>
    static class PaperSizeCache
    {
        /// <summary>
        /// Each value holds the long side, the short side and whether the name matched both arch
        /// strings. It is null until the first load and is replaced as a whole when the device
        /// changes.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, (double W, double H, bool IsArchD)> mediaSizes;
        /// <summary>
        /// Cache key, together with cachedModelType; compared case-insensitively in LoadPaperSizes.
        /// </summary>
        static string cachedDeviceName;
        static bool cachedModelType;
        /// <summary>
        /// Builds a throwaway PlotSettings, binds it to the device, then sets each canonical media
        /// name in turn and reads back its paper size. Only sizes that set without error and are
        /// larger than 1 mm on both sides are kept.
        /// </summary>
        public static void LoadPaperSizes(bool modelType, string deviceName)
        {
            // The cache is rebuilt only when the device name (case-insensitive) or the bool passed
            // to PlotSettings changes; callers that read mediaSizes directly depend on this having run.
            if (mediaSizes != null && cachedModelType == modelType && string.Equals(cachedDeviceName, deviceName, StringComparison.OrdinalIgnoreCase)) return;
            // The key fields are set together with the new dictionary, so the next call with the
            // same arguments takes the early return above.
            mediaSizes = new System.Collections.Generic.Dictionary<string, (double, double, bool)>();
            cachedDeviceName = deviceName; cachedModelType = modelType;
            PlotSettingsValidator validator = PlotSettingsValidator.Current;
            using (PlotSettings settings = new PlotSettings(modelType))
            {
                // No media is chosen here; the loop sets each media itself.
                validator.SetPlotConfigurationName(settings, deviceName, null);
                // Refreshing the lists after changing the device makes the canonical media list
                // below belong to this device.
                validator.RefreshLists(settings);
                foreach (string mediaName in validator.GetCanonicalMediaNameList(settings))
                {
                    // Each media is tried on its own, so one name that the device rejects only
                    // drops that entry.
                    try
                    {
                        validator.SetCanonicalMediaName(settings, mediaName);
                        // Units are set after each media change so that PlotPaperSize is read in
                        // millimetres.
                        validator.SetPlotPaperUnits(settings, PlotPaperUnit.Millimeters);
                        Autodesk.AutoCAD.Geometry.Point2d paperSize = settings.PlotPaperSize;
                        // Orientation is dropped: a 210 by 297 media and a 297 by 210 media are
                        // both stored as (297, 210).
                        double longSide = Math.Max(paperSize.X, paperSize.Y), shortSide = Math.Min(paperSize.X, paperSize.Y);
                        if (longSide <= 1 || shortSide <= 1) continue;
                        // The flag needs both resource substrings in the name, in any case; either
                        // one alone gives false.
                        bool isArchD = mediaName.IndexOf(Resources.LazyStrings.ArchMediaPrefix(), StringComparison.OrdinalIgnoreCase) >= 0 && mediaName.IndexOf(Resources.LazyStrings.ArchMediaSizeToken(), StringComparison.OrdinalIgnoreCase) >= 0;
                        // Indexer assignment, so a repeated media name keeps the last size read.
                        mediaSizes[mediaName] = (longSide, shortSide, isArchD);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Returns the largest-area media with the arch flag, or, if there is none, the largest
        /// media of any kind. Sides are in millimetres, long first.
        /// </summary>
        public static (string Name, double W, double H) FindPreferredPaper(bool modelType, string deviceName)
        {
            LoadPaperSizes(modelType, deviceName);
            string bestName = null; double bestWidth = 0d, bestHeight = 0d, bestArea = 0d;
            foreach (var entry in mediaSizes)
            {
                if (!entry.Value.IsArchD) continue;
                // The strict comparison keeps the first entry met on equal areas, in dictionary
                // enumeration order.
                double area = entry.Value.W * entry.Value.H; if (area > bestArea) { bestArea = area; bestName = entry.Key; bestWidth = entry.Value.W; bestHeight = entry.Value.H; }
            }
            // With no arch-flagged media the result comes from FindLargestPaper, which also
            // reloads only if the key changed.
            return bestName != null ? (bestName, bestWidth, bestHeight) : FindLargestPaper(modelType, deviceName);
        }

        /// <summary>
        /// Area is long side times short side. On an empty cache the result is (null, 0, 0),
        /// because nothing beats the starting area of zero.
        /// </summary>
        public static (string Name, double W, double H) FindLargestPaper(bool modelType, string deviceName)
        {
            LoadPaperSizes(modelType, deviceName);
            string bestName = null; double bestWidth = 0d, bestHeight = 0d, bestArea = 0d;
            foreach (var entry in mediaSizes)
            {
                double area = entry.Value.W * entry.Value.H; if (area > bestArea) { bestArea = area; bestName = entry.Key; bestWidth = entry.Value.W; bestHeight = entry.Value.H; }
            }
            return (bestName, bestWidth, bestHeight);
        }

        /// <summary>
        /// Expects requestedLong ≥ requestedShort in millimetres, to match how sides are stored.
        /// Returns null when no load has run yet or when no media is large enough.
        /// </summary>
        public static string FindClosestPaper(double requestedLong, double requestedShort)
        {
            if (mediaSizes == null) return null;
            string bestName = null; double leastWaste = double.MaxValue;
            foreach (var entry in mediaSizes)
            {
                var (longSide, shortSide, isArchD) = entry.Value;
                // A media may be up to 2 mm short on either side and still qualify. For example,
                // 419 by 296 passes for a 420 by 297 request.
                if (longSide < requestedLong - 2 || shortSide < requestedShort - 2) continue;
                // Waste is the summed excess of both sides. For a 420 by 297 request, 594 by 420
                // gives 174 + 123 = 297 and 420 by 297 gives 0. A media inside the 2 mm allowance
                // gives a negative waste, which wins.
                double waste = (longSide - requestedLong) + (shortSide - requestedShort);
                if (isArchD) waste -= 0.5; // 同等浪费时优先出图机原生的 ARCH 纸
                // Ties keep the first media met.
                if (waste < leastWaste) { leastWaste = waste; bestName = entry.Key; }
            }
            return bestName;
        }

    }
    /// <summary>
    /// Hides the frame border of a portrait sheet while a caller works, and puts back the recorded
    /// visibility when disposed.
    /// </summary>
    sealed class EntityHider : IDisposable
    {
        readonly Database database;
        /// <summary>
        /// Pairs of entity id and the Visible value it had before being hidden.
        /// </summary>
        readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ObjectId,bool>> hiddenEntities;
        
        
        EntityHider(Database database, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ObjectId, bool>> hiddenEntities)
        {
            this.database = database; this.hiddenEntities = hiddenEntities;
        }

        /// <summary>
        /// Returns a hider with an empty list when the feature is off, an argument is null or the
        /// sheet is landscape, so Dispose then does nothing. Otherwise it scans one space and hides
        /// border-like entities inside a single transaction.
        /// </summary>
        public static EntityHider Hide(Database database, global::Analysis.SheetInfo sheet, bool enabled)
        {
            var hidden = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ObjectId, bool>>();
            if (!enabled || database == null || sheet == null || sheet.IsLandscape) return new EntityHider(database, hidden);
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                try
                {
                    ObjectId spaceId = ObjectId.Null;
                    // The space is the sheet's own layout block when SheetId opens as a Layout; in
                    // every other case it is model space.
                    if (!sheet.SheetId.IsNull && sheet.SheetId.IsValid)
                    {
                        Layout layout = transaction.GetObject(sheet.SheetId, OpenMode.ForRead) as Layout;
                        if (layout != null) spaceId = layout.BlockTableRecordId;
                    }
                    if (spaceId.IsNull) { var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead); spaceId = blockTable[BlockTableRecord.ModelSpace]; }
                    var space = (BlockTableRecord)transaction.GetObject(spaceId, OpenMode.ForRead);
                    double width = sheet.Extents.MaxPoint.X - sheet.Extents.MinPoint.X, height = sheet.Extents.MaxPoint.Y - sheet.Extents.MinPoint.Y;
                    // Border tolerance is 0.15% of the shorter extents side, with a minimum of
                    // 0.01 drawing units. For example, 420 by 297 extents give 297 × 0.0015 =
                    // 0.4455.
                    double tolerance = Math.Max(0.01d, Math.Min(width, height) * 0.0015d);
                    foreach (ObjectId entityId in space)
                    {
                        try
                        {
                            Entity entity = transaction.GetObject(entityId, OpenMode.ForRead) as Entity;
                            // Block references are never hidden. Entities that are already
                            // invisible are skipped, so every recorded value is true.
                            if (entity == null || entity is BlockReference || !entity.Visible) continue;
                            // The sheet's viewport entity is hidden by id whatever its shape; any
                            // other entity must pass the geometry test.
                            bool isBorder = entityId == sheet.ViewportId || IsFrameBorder(entity, sheet.Extents, tolerance);
                            if (!isBorder) continue;
                            // The entity was opened for read, so it must be upgraded before
                            // Visible can be written.
                            entity.UpgradeOpen();
                            // The pair is recorded before the change so that Dispose can restore
                            // it.
                            hidden.Add(new System.Collections.Generic.KeyValuePair<ObjectId,bool>(entityId, entity.Visible));
                            entity.Visible = false;
                        }
                        catch { }
                    }
                    // If the outer body throws, Commit is skipped and the transaction rolls back,
                    // but hidden may still list ids whose change was undone; restoring sets them
                    // visible, which they already were.
                    transaction.Commit();
                }
                catch { }
            }
            return new EntityHider(database, hidden);
        }

        /// <summary>
        /// Decides whether an entity lies on the sheet outline within the tolerance. Only lines and
        /// the three polyline types can qualify; every other entity type returns false.
        /// </summary>
        static bool IsFrameBorder(Entity entity, Autodesk.AutoCAD.DatabaseServices.Extents3d extents, double tolerance)
        {
            // A line counts if it is nearly horizontal, at least 70% of the extents width, and has
            // its mid Y at the bottom or top edge, or the same vertically. For example, with
            // extents 0 to 420 by 0 to 297 and a tolerance of 0.4455, a line from (10, 0.2) to
            // (410, 0.1) has a length of 400 ≥ 294 and a mid Y of 0.15, so it is a border.
            if (entity is Line) { Line line = (Line)entity; double lengthX = Math.Abs(line.EndPoint.X - line.StartPoint.X), lengthY = Math.Abs(line.EndPoint.Y - line.StartPoint.Y); double extentsWidth = extents.MaxPoint.X - extents.MinPoint.X, extentsHeight = extents.MaxPoint.Y - extents.MinPoint.Y; if (lengthY <= tolerance && lengthX >= extentsWidth * 0.7d) { double midY = (line.StartPoint.Y + line.EndPoint.Y) * 0.5d; return Math.Abs(midY - extents.MinPoint.Y) <= tolerance || Math.Abs(midY - extents.MaxPoint.Y) <= tolerance; } if (lengthX <= tolerance && lengthY >= extentsHeight * 0.7d) { double midX = (line.StartPoint.X + line.EndPoint.X) * 0.5d; return Math.Abs(midX - extents.MinPoint.X) <= tolerance || Math.Abs(midX - extents.MaxPoint.X) <= tolerance; } return false; }
            if (!(entity is Polyline || entity is Polyline2d || entity is Polyline3d)) return false;
            // A polyline counts only if all four corners of its bounding box match the extents
            // within the tolerance. Entities whose extents cannot be computed return false.
            try { var bounds = entity.GeometricExtents; return Math.Abs(bounds.MinPoint.X - extents.MinPoint.X) <= tolerance && Math.Abs(bounds.MinPoint.Y - extents.MinPoint.Y) <= tolerance && Math.Abs(bounds.MaxPoint.X - extents.MaxPoint.X) <= tolerance && Math.Abs(bounds.MaxPoint.Y - extents.MaxPoint.Y) <= tolerance; } catch { return false; }
        }

        /// <summary>
        /// Writes each recorded visibility back in one transaction and commits. Ids that are null,
        /// invalid or erased since hiding are skipped, and any error is swallowed, so disposing
        /// never throws.
        /// </summary>
        public void Dispose()
        {
            if (database == null || hiddenEntities.Count == 0) return;
            try
            {
                using (Transaction transaction = database.TransactionManager.StartTransaction())
                {
                    foreach (var pair in hiddenEntities)
                    {
                        try
                        {
                            if (pair.Key.IsNull || !pair.Key.IsValid || pair.Key.IsErased) continue;
                            Entity entity = transaction.GetObject(pair.Key, OpenMode.ForWrite) as Entity; if (entity != null) entity.Visible = pair.Value;
                        }
                        catch { }
                    }
                    transaction.Commit();
                }
            }
            catch { }
        }
    }
    static class FileNameBuilder
    {
        public const string FileNameTemplate = "{dwg}_{index}_{drawingNo}_{drawingName}";

        /// <summary>
        /// Replaces each known token with its value, removes tokens left unresolved, and then makes
        /// the text usable as a file name. That means mapping invalid characters to underscores,
        /// collapsing separator runs, trimming, falling back, and capping the length at 120
        /// characters.
        /// </summary>
        public static string BuildFileName(string template, string dwgName, int index, string drawingNo, string drawingName, string paperSize, string extraField)
        {
            // A blank template falls back to a resource template; any other template is trimmed.
            string name = string.IsNullOrWhiteSpace(template) ? Resources.LazyStrings.GetString353() : template.Trim();
            // The index is clamped to at least 1 before formatting, so 0 and negative values both
            // print as 1. The values are put in before the clean-up below, so characters in
            // drawing numbers and names are cleaned too.
            name = ReplaceToken(name, Resources.LazyStrings.DwgToken(), dwgName); name = ReplaceToken(name, Resources.LazyStrings.IndexToken(), Math.Max(1, index).ToString(Resources.LazyStrings.IndexFormat())); name = ReplaceToken(name, Resources.LazyStrings.DrawingNoToken(), drawingNo); name = ReplaceToken(name, Resources.LazyStrings.DrawingNameToken(), drawingName); name = ReplaceToken(name, Resources.LazyStrings.LoadString704(), paperSize); name = ReplaceToken(name, Resources.LazyStrings.ExtraFieldToken(), extraField); name = System.Text.RegularExpressions.Regex.Replace(name, Resources.LazyStrings.UnresolvedTokenPattern(), Resources.LazyStrings.GetString42());
            // The ends are trimmed of spaces, dots, underscores and hyphens. If nothing is left,
            // the name becomes a fallback prefix plus the formatted index.
            foreach (char invalidChar in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(invalidChar, '_'); name = name.Replace('×','x').Replace(':','比'); name = System.Text.RegularExpressions.Regex.Replace(name, Resources.LazyStrings.SeparatorRunPattern(), Resources.LazyStrings.GetString61()).Trim(' ', '.', '_', '-'); if (string.IsNullOrWhiteSpace(name)) name = Resources.LazyStrings.FallbackNamePrefix() + Math.Max(1, index).ToString(Resources.LazyStrings.IndexFormat());
            // Cutting at 120 characters can leave spaces or dots at the new end, so these are
            // trimmed again.
            return name.Length <= 120 ? name : name.Substring(0, 120).TrimEnd(' ', '.');
        }

        static string ReplaceToken(string text, string token, string value)
        {
            // The token is regex-escaped between a resource prefix and suffix and matched in any
            // case. Because a match evaluator is used, a $ inside the value is inserted literally
            // and not read as a substitution. A null value is replaced with a resource default.
            return System.Text.RegularExpressions.Regex.Replace(text, Resources.LazyStrings.TokenPatternPrefix() + System.Text.RegularExpressions.Regex.Escape(token) + Resources.LazyStrings.TokenPatternSuffix(), m => value ?? Resources.LazyStrings.GetString42(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }

    static class SettingsFlag
    {
        /// <summary>
        /// The flag file sits in a two-level subfolder of the roaming ApplicationData folder.
        /// </summary>
        static string FlagFilePath() => System.IO.Path.Combine(EnvironmentPaths.GetSpecialFolderPath(Environment.SpecialFolder.ApplicationData), Resources.LazyStrings.AppDataFolder(), Resources.LazyStrings.AppSubFolder(), Resources.LazyStrings.FlagFileName());

        public static bool IsFlagSet()
        {
            // True only if the file exists and its trimmed ASCII content equals the "on" resource
            // string exactly; a read error counts as false.
            try { return System.IO.File.Exists(FlagFilePath()) && string.Equals(System.IO.File.ReadAllText(FlagFilePath(), System.Text.Encoding.ASCII).Trim(), Resources.LazyStrings.GetString65(), StringComparison.Ordinal); }
            catch { return false; }
        }

        public static void SetFlag(bool enabled)
        {
            // Creates the folder if needed and writes one of two resource strings; failures are
            // ignored, so the stored state may stay unchanged.
            try { string directory = System.IO.Path.GetDirectoryName(FlagFilePath()); if (!string.IsNullOrWhiteSpace(directory)) System.IO.Directory.CreateDirectory(directory); System.IO.File.WriteAllText(FlagFilePath(), enabled ? Resources.LazyStrings.GetString65() : Resources.LazyStrings.LookupString918(), System.Text.Encoding.ASCII); }
            catch { }
        }
    }

    static class ExplorerLauncher
    {
        /// <summary>
        /// Opens Explorer on a file, on a folder, or, when the path does not exist, on its parent
        /// folder if that exists. It returns false without starting anything for a blank path, a
        /// path starting with a resource prefix, or a missing parent. Exceptions are logged and
        /// also give false.
        /// </summary>
        public static bool OpenInExplorer(string path, System.Action<string> log = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || path.StartsWith(Resources.LazyStrings.GetString425(), StringComparison.OrdinalIgnoreCase)) return false;

                string fullPath = System.IO.Path.GetFullPath(path.Trim());
                string arguments;
                // An existing file gets a resource argument prefix before its quoted path; a
                // folder gets only its quoted path.
                if (System.IO.File.Exists(fullPath)) arguments = Resources.LazyStrings.SelectArgumentPrefix() + Quote(fullPath);
                else if (System.IO.Directory.Exists(fullPath)) arguments = Quote(fullPath);
                else { string parentFolder = System.IO.Path.GetDirectoryName(fullPath); if (string.IsNullOrWhiteSpace(parentFolder) || !System.IO.Directory.Exists(parentFolder)) return false; arguments = Quote(parentFolder); fullPath = parentFolder; }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = Resources.LazyStrings.ExplorerFileName(), Arguments = arguments, UseShellExecute = true });
                // After the fallback, fullPath holds the parent folder, so the log shows what was
                // actually opened.
                log?.Invoke(Resources.LazyStrings.ExplorerOpenedMessage() + fullPath);
                return true;
            }
            catch (Exception ex) { log?.Invoke(Resources.LazyStrings.ExplorerErrorMessage() + ex.Message); return false; }
        }

        /// <summary>
        /// Removes every occurrence of the quote string from the path before wrapping it, and
        /// treats null as empty.
        /// </summary>
        static string Quote(string path) { return Resources.LazyStrings.LookupString948() + (path ?? string.Empty).Replace(Resources.LazyStrings.LookupString948(), string.Empty) + Resources.LazyStrings.LookupString948(); }
    }
    public static class ScaleCalculator
    {
        public static double ComputeScaleToFit(double paperWidth, double paperHeight, double contentWidth, double contentHeight, double margin)
        {
            // The margin must leave room on both sides of the shorter page side; the result
            // never exceeds 1, so content is shrunk but never enlarged.
            if (!(IsPositive(paperWidth) && IsPositive(paperHeight) && IsPositive(contentWidth) && IsPositive(contentHeight) && IsPositive(margin)) || margin * 2d >= Math.Min(paperWidth, paperHeight)) throw new ArgumentOutOfRangeException(Resources.LazyStrings.ScaleToFitParamName(), Resources.LazyStrings.ScaleToFitRangeMessage());
            // For example, paper 420 by 297 with a margin of 10 and content of 800 by 500 gives
            // min(400/800, 277/500) = min(0.5, 0.554) = 0.5.
            return Math.Min(1d, Math.Min((paperWidth - 2d * margin) / contentWidth, (paperHeight - 2d * margin) / contentHeight));
        }

        /// <summary>
        /// Returns the uniform factor that fits the source inside the target, with no cap at 1. For
        /// example, 200 by 100 into 300 by 300 gives min(1.5, 3) = 1.5. Any value that is not
        /// positive and finite throws.
        /// </summary>
        public static double ComputeScaleFactor(double sourceWidth, double sourceHeight, double targetWidth, double targetHeight)
        {
            if (!(IsPositive(sourceWidth) && IsPositive(sourceHeight) && IsPositive(targetWidth)) || !IsPositive(targetHeight)) throw new ArgumentOutOfRangeException(Resources.LazyStrings.ScaleFactorParamName(), Resources.LazyStrings.ScaleFactorRangeMessage());
            return Math.Min(targetWidth / sourceWidth, targetHeight / sourceHeight);
        }

        /// <summary>
        /// Compares long side with long side and short side with short side, so orientation does
        /// not matter. A result above 1 means the content does not fit. For example, 600 by 400 on
        /// 420 by 297 gives max(1.4286, 1.3468) = 1.4286. Invalid input returns 0 and does not
        /// throw.
        /// </summary>
        public static double ComputeFitRatio(double contentWidth, double contentHeight, double pageWidth, double pageHeight)
        {
            if (!(IsPositive(contentWidth) && IsPositive(contentHeight) && IsPositive(pageWidth)) || !IsPositive(pageHeight)) return 0d;
            return Math.Max(Math.Max(contentWidth, contentHeight) / Math.Max(pageWidth, pageHeight), Math.Min(contentWidth, contentHeight) / Math.Min(pageWidth, pageHeight));
        }

        /// <summary>
        /// FixedSize uses the given size, ScaledExtents uses the extents divided by the
        /// denominator, and any other mode uses the paper size. Every result is normalised with the
        /// long side first.
        /// </summary>
        public static DrawingSize ComputeDrawingRect(DrawingSizeMode mode, double extentsWidth, double extentsHeight, double paperWidth, double paperHeight, double fixedWidth, double fixedHeight, double scaleDenominator)
        {
            // A fixed size carries a scale of 0.
            if (mode == DrawingSizeMode.FixedSize) return Normalize(fixedWidth, fixedHeight, 0d);
            // ScaledExtents divides by scaleDenominator, defaulting to 100 when scaleDenominator is not a positive finite
            // number; the reported scale is its reciprocal.
            if (mode == DrawingSizeMode.ScaledExtents) { var denominator = IsPositive(scaleDenominator) ? scaleDenominator : 100d; return Normalize(extentsWidth / denominator, extentsHeight / denominator, 1d / denominator); }
            // A paper-sized result also carries a scale of 0.
            return Normalize(paperWidth, paperHeight, 0d);
        }
        /// <summary>
        /// Values that are not positive and finite become 0, then the sides are ordered. For
        /// example, (297, 420) becomes Width 420 and Height 297.
        /// </summary>
        static DrawingSize Normalize(double width, double height, double scale) { width = IsPositive(width) ? width : 0d; height = IsPositive(height) ? height : 0d; return new DrawingSize { Width = Math.Max(width, height), Height = Math.Min(width, height), Scale = IsPositive(scale) ? scale : 0d }; }
        /// <summary>
        /// Rejects zero, negative values, NaN and both infinities.
        /// </summary>
        static bool IsPositive(double value) { return value > 0d && !double.IsNaN(value) && !double.IsInfinity(value); }
    }

    static class PdfPageProcessor
    {
        /// <summary>
        /// Sets the MediaBox and CropBox of every page to a rectangle at (0, 0), clamped to the
        /// page's own size, and saves over the file. Sizes are in points. For example, a 600 by 400
        /// page cropped to 500 by 500 becomes 500 by 400. A size that is not positive leaves the
        /// file untouched.
        /// </summary>
        public static void CropPagesToSize(string pdfPath, double width, double height)
        {
            if (width <= 0 || height <= 0) return;
            using (PdfSharp.Pdf.PdfDocument document = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify)) { foreach (PdfSharp.Pdf.PdfPage page in document.Pages) { double cropWidth = Math.Min(width, page.Width.Point), cropHeight = Math.Min(height, page.Height.Point); var box = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(0,0), new PdfSharp.Drawing.XPoint(cropWidth,cropHeight)); page.MediaBox = box; page.CropBox = box; } document.Save(pdfPath); } 
        }

        /// <summary>
        /// A page size that is not positive only crops. Otherwise only page one is drawn into a new
        /// single-page document, so any further pages are not carried over.
        /// </summary>
        public static void FitImageToPage(string pdfPath, double cropWidth, double cropHeight, double pageWidth, double pageHeight)
        {
            if (cropWidth <= 0 || cropHeight <= 0) return;
            if (pageWidth <= 0 || pageHeight <= 0) { CropPagesToSize(pdfPath, cropWidth, cropHeight); return; }
            // Cropping first makes page one exactly cropWidth by cropHeight (or smaller if the page was smaller),
            // so the fit below scales from that size. Example: 200x100 into 300x300 gives factor
            // 1.5, a 300x150 image offset 75 down.
            CropPagesToSize(pdfPath, cropWidth, cropHeight);
            // The temp file is written next to the original, on the same volume, so File.Replace
            // can swap them.
            string tempPath = pdfPath + Resources.LazyStrings.FitTempSuffix();
            try {
                using (PdfSharp.Drawing.XPdfForm form = PdfSharp.Drawing.XPdfForm.FromFile(pdfPath)) using (PdfSharp.Pdf.PdfDocument output = new PdfSharp.Pdf.PdfDocument()) {
                form.PageNumber = 1; var page = output.AddPage(); page.Width = PdfSharp.Drawing.XUnit.FromPoint(pageWidth); page.Height = PdfSharp.Drawing.XUnit.FromPoint(pageHeight);
                // The same factor is used on both axes, and the image is centred on the new page.
                double scale = Math.Min(pageWidth / form.PointWidth, pageHeight / form.PointHeight), drawWidth = form.PointWidth * scale, drawHeight = form.PointHeight * scale, offsetX = (pageWidth - drawWidth) * 0.5, offsetY = (pageHeight - drawHeight) * 0.5;
                using (var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page)) graphics.DrawImage(form, offsetX, offsetY, drawWidth, drawHeight);
                output.Save(tempPath); }
                // The original is replaced in one step, so if the replace fails the source stays
                // in place and the finally block removes the temp file.
                System.IO.File.Replace(tempPath, pdfPath, null);
            } finally { try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); } catch { } }
        }

        /// <summary>把单页 PDF 规范化为外包纸原点矩形；翻转并去除非原点 PageBox。</summary>
        public static void ResizePageToSize(string pdfPath, double targetWidth, double targetHeight)
        {
            // Targets that are not positive throw. The source must have exactly one page, and a
            // page that already matches per IsPageSizeMatching returns without rewriting.
            if (targetWidth <= 0 || targetHeight <= 0) throw new ArgumentOutOfRangeException(Resources.LazyStrings.PageSizeParamName(), Resources.LazyStrings.PageSizeRangeMessage());
            double sourceWidth, sourceHeight; FitRectangle fit;
            // The source is opened only to read its rotation-aware size. The file is closed before
            // XPdfForm reopens it.
            using (PdfSharp.Pdf.PdfDocument source = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)) { if (source.PageCount != 1) throw new System.IO.InvalidDataException(Resources.LazyStrings.SinglePageRequiredMessage()); if (IsPageSizeMatching(source.Pages[0], targetWidth, targetHeight)) return; GetPageDimensions(source.Pages[0], out sourceWidth, out sourceHeight); }
            fit = PageFitCalculator.ComputeFitRectangle(sourceWidth, sourceHeight, targetWidth, targetHeight); string tempPath = pdfPath + Resources.LazyStrings.ResizeTempSuffix();
            try { using (PdfSharp.Drawing.XPdfForm form = PdfSharp.Drawing.XPdfForm.FromFile(pdfPath)) using (PdfSharp.Pdf.PdfDocument output = new PdfSharp.Pdf.PdfDocument()) {
                form.PageNumber = 1; var page = output.AddPage(); page.Width = PdfSharp.Drawing.XUnit.FromPoint(targetWidth); page.Height = PdfSharp.Drawing.XUnit.FromPoint(targetHeight);
                // For example, with fit (10, 20, 180, 90), a 200 by 100 source and form, and a 360
                // by 180 target, the scale is min(2, 2) = 2. This gives offsetX = -20 and offsetY
                // = (100 − 100 − 20) × 2 = −40.
                double scale = Math.Min(targetWidth / fit.Width, targetHeight / fit.Height), offsetX = -fit.X * scale, offsetY = (sourceHeight - form.PointHeight - fit.Y) * scale, drawWidth = form.PointWidth * scale, drawHeight = form.PointHeight * scale;
                using (var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page)) graphics.DrawImage(form, offsetX, offsetY, drawWidth, drawHeight); output.Save(tempPath); }
                // The new file is reopened and checked against the target within
                // 2.834645669291339 points, which is one millimetre at 72 points per inch; a
                // mismatch throws before the original is replaced.
                VerifyPageSize(tempPath, targetWidth, targetHeight, 2.834645669291339); System.IO.File.Replace(tempPath, pdfPath, null);
            } finally { try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); } catch { } }
        }
        /// <summary>
        /// True only if the page has no rotation and matches the target within 0.01 points. The
        /// inherited MediaBox must also start at the origin, and the CropBox must equal the
        /// MediaBox, each within 0.01.
        /// </summary>
        internal static bool IsPageSizeMatching(PdfSharp.Pdf.PdfPage page, double targetWidth, double targetHeight)
        {
            PdfSharp.Pdf.PdfRectangle mediaBox = GetInheritedBox(page, Resources.LazyStrings.MediaBoxKey(), page.MediaBox), cropBox = mediaBox; PdfSharp.Pdf.PdfDictionary node = page;
            // Walks from the page up the Parent chain, for at most 64 levels, and stops at the
            // nearest CropBox. If none is found, the MediaBox is used, which passes the equality
            // test.
            for (int depth = 0; node != null && depth < 64; depth++) { if (node.Elements.ContainsKey(Resources.LazyStrings.CropBoxKey())) { cropBox = node.Elements.GetRectangle(Resources.LazyStrings.CropBoxKey()); break; } node = node.Elements.GetDictionary(Resources.LazyStrings.ParentKey()); }
            double actualWidth, actualHeight; GetPageDimensions(page, out actualWidth, out actualHeight); return GetRotation(page) == 0 && Math.Abs(actualWidth-targetWidth)<=0.01 && Math.Abs(actualHeight-targetHeight)<=0.01 && Math.Abs(mediaBox.X1)<=0.01 && Math.Abs(mediaBox.Y1)<=0.01 && Math.Abs(cropBox.X1-mediaBox.X1)<=0.01 && Math.Abs(cropBox.Y1-mediaBox.Y1)<=0.01 && Math.Abs(cropBox.X2-mediaBox.X2)<=0.01 && Math.Abs(cropBox.Y2-mediaBox.Y2)<=0.01;
        }
        internal static void GetPageDimensions(PdfSharp.Pdf.PdfPage page, out double width, out double height)
        {
            // Sizes come from the inherited MediaBox as absolute differences, so reversed corners
            // still give positive sizes. They are swapped for 90 and 270 degree rotation.
            PdfSharp.Pdf.PdfRectangle mediaBox = GetInheritedBox(page, Resources.LazyStrings.MediaBoxKey(), page.MediaBox); width = Math.Abs(mediaBox.X2 - mediaBox.X1); height = Math.Abs(mediaBox.Y2 - mediaBox.Y1); int rotation = GetRotation(page); if (rotation == 90 || rotation == 270) { double swap = width; width = height; height = swap; }
        }
        /// <summary>
        /// Takes the nearest Rotate in the Parent chain and folds it into the range 0 to 359, so
        /// -90 becomes 270 and 450 becomes 90. A value that is not a multiple of 90 throws, and no
        /// entry means 0.
        /// </summary>
        static int GetRotation(PdfSharp.Pdf.PdfPage page) { PdfSharp.Pdf.PdfDictionary node = page; for (int depth = 0; node != null && depth < 64; depth++) { if (node.Elements.ContainsKey(Resources.LazyStrings.RotateKey())) { int rotation=((node.Elements.GetInteger(Resources.LazyStrings.RotateKey())%360)+360)%360; if (rotation%90!=0) throw new System.IO.InvalidDataException(Resources.LazyStrings.InvalidRotationMessage()); return rotation; } node = node.Elements.GetDictionary(Resources.LazyStrings.ParentKey()); } return 0; }
        /// <summary>
        /// Returns the value for the key from the nearest dictionary in the chain that has it, or
        /// the fallback after 64 levels or at the root.
        /// </summary>
        static PdfSharp.Pdf.PdfRectangle GetInheritedBox(PdfSharp.Pdf.PdfPage page, string key, PdfSharp.Pdf.PdfRectangle fallback) { PdfSharp.Pdf.PdfDictionary node = page; for (int depth = 0; node != null && depth < 64; depth++) { if (node.Elements.ContainsKey(key)) return node.Elements.GetRectangle(key); node = node.Elements.GetDictionary(Resources.LazyStrings.ParentKey()); } return fallback; }
        /// <summary>
        /// Adds one target-sized page showing the form's first page to the caller's document.
        /// Saving and disposing are left to the caller.
        /// </summary>
        internal static PdfSharp.Pdf.PdfPage AddImagePage(PdfSharp.Pdf.PdfDocument document, PdfSharp.Drawing.XPdfForm form, double sourceWidth, double sourceHeight, double targetWidth, double targetHeight)
        {
            FitRectangle fit = PageFitCalculator.ComputeFitRectangle(sourceWidth, sourceHeight, targetWidth, targetHeight); form.PageNumber = 1; PdfSharp.Pdf.PdfPage page = document.AddPage(); page.Width = PdfSharp.Drawing.XUnit.FromPoint(targetWidth); page.Height = PdfSharp.Drawing.XUnit.FromPoint(targetHeight);
            double scale = Math.Min(targetWidth / fit.Width, targetHeight / fit.Height);
            // Same placement as in ResizePageToSize: the fit rectangle's corner goes to the origin
            // and Y is flipped using the source height, sourceHeight.
            using (var graphics = PdfSharp.Drawing.XGraphics.FromPdfPage(page)) graphics.DrawImage(form, -fit.X*scale, (sourceHeight-form.PointHeight-fit.Y)*scale, form.PointWidth*scale, form.PointHeight*scale);
            return page;
        }
        /// <summary>
        /// Reopens the written file and throws if it has more than one page or either side is off
        /// by more than the tolerance.
        /// </summary>
        static void VerifyPageSize(string pdfPath, double expectedWidth, double expectedHeight, double tolerance) { using (PdfSharp.Pdf.PdfDocument document = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)) { if (document.PageCount!=1) throw new System.IO.InvalidDataException(Resources.LazyStrings.VerifySinglePageMessage()); var page=document.Pages[0]; if (Math.Abs(page.Width.Point-expectedWidth)>tolerance || Math.Abs(page.Height.Point-expectedHeight)>tolerance) throw new System.IO.InvalidDataException(Resources.LazyStrings.PageSizeMismatchMessage()); } }

        public static void ForcePageRatio(string pdfPath, double ratio)
        {
            // A ratio that is not positive is a no-op. Pages with a zero side are skipped, and the
            // result is saved over the file. The centred box does not start at the origin, unlike
            // in the crop methods.
            if (ratio <= 0) return;
            // The ratio is applied as width over height for landscape pages and inverted for
            // portrait ones; the box is centred and the longer side trimmed. Example: 400x200 at
            // ratio 1.5 keeps 300x200 starting at x=50.
            using (PdfSharp.Pdf.PdfDocument document = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify)) { foreach (PdfSharp.Pdf.PdfPage page in document.Pages) { double width = page.Width.Point, height = page.Height.Point; if (width <= 0 || height <= 0) continue; double pageRatio = width >= height ? ratio : 1 / ratio, boxWidth, boxHeight; if (width / height > pageRatio) { boxHeight = height; boxWidth = height * pageRatio; } else { boxWidth = width; boxHeight = width / pageRatio; } double left = (width - boxWidth) / 2, bottom = (height - boxHeight) / 2; var box = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(left, bottom), new PdfSharp.Drawing.XPoint(left + boxWidth, bottom + boxHeight)); page.MediaBox = box; page.CropBox = box; } document.Save(pdfPath); }
        }
    }

    static class FileSafety
    {
        /// <summary>
        /// The default of 67108864 bytes is 64 MiB. Roots that start with the UNC prefix, and
        /// drives that are not ready, skip the check. The message shows the free space in MiB.
        /// </summary>
        internal static void EnsureDiskSpace(string path, long minimumFreeBytes = 67108864) { string root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(path)); if (root.StartsWith(Resources.LazyStrings.UncPrefix())) return; System.IO.DriveInfo drive = new System.IO.DriveInfo(root); if (drive.IsReady && drive.AvailableFreeSpace < minimumFreeBytes) throw new System.IO.IOException(Resources.LazyStrings.DiskSpacePrefix()+root+Resources.LazyStrings.DiskSpaceMiddle()+(drive.AvailableFreeSpace/1048576.0).ToString(Resources.LazyStrings.FreeSpaceFormat())+Resources.LazyStrings.DiskSpaceSuffix()); }
        /// <summary>
        /// Uses a fixed-name folder beside the target path and checks its drive for space before
        /// creating it. Setting the hidden attribute is best effort. The returned path is only
        /// combined and is not created.
        /// </summary>
        internal static string CreateHiddenTempDir(string targetPath, string name) { string tempDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(targetPath)), Resources.LazyStrings.TempDirName()); EnsureDiskSpace(tempDir); System.IO.Directory.CreateDirectory(tempDir); try { System.IO.File.SetAttributes(tempDir, System.IO.File.GetAttributes(tempDir)|System.IO.FileAttributes.Hidden);}catch{} return System.IO.Path.Combine(tempDir, name); }
        /// <summary>
        /// Throws unless the first 5 bytes equal the header string and the last 4096 bytes (or the
        /// whole file, if shorter) contain the end marker. A file shorter than 5 bytes fails the
        /// header check.
        /// </summary>
        internal static void ValidatePdfHeader(string pdfPath) { using (System.IO.FileStream stream = new System.IO.FileStream(pdfPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) { byte[] header=new byte[5]; if (stream.Read(header,0,5)!=5 || System.Text.Encoding.ASCII.GetString(header)!=Resources.LazyStrings.PdfHeader()) throw new System.IO.InvalidDataException(Resources.LazyStrings.InvalidPdfHeaderMessage()+pdfPath); int tailLength=(int)Math.Min(4096L, stream.Length); stream.Seek(-tailLength, System.IO.SeekOrigin.End); byte[] tail=new byte[tailLength]; int bytesRead=stream.Read(tail,0,tailLength); if (System.Text.Encoding.ASCII.GetString(tail,0,bytesRead).IndexOf(Resources.LazyStrings.PdfEofMarker(), StringComparison.Ordinal)<0) throw new System.IO.InvalidDataException(Resources.LazyStrings.MissingPdfEofMessage()+pdfPath); } }
    }
    sealed class Dimensions
    {
        internal double Width;
        internal double Height;
        internal Dimensions(double width, double height) { Width = width; Height = height; }
    }

}
