using System;
using Autodesk.AutoCAD.DatabaseServices;
using DrawingSize = AcadPlotTools.SheetRect;
using DrawingSizeMode = CadBatchPrint.Core.OutputSizingMode;

namespace AcadPlotTools
{
    static class PaperSizeCache
    {
        static System.Collections.Generic.Dictionary<string, (double W, double H, bool IsArchD)> cln;
        static string clo;
        static bool clp;
        public static void LoadPaperSizes(bool aa, string ab)
        {
            // The cache is rebuilt only when the device name (case-insensitive) or the bool passed
            // to PlotSettings changes; callers that read cln directly depend on this having run.
            if (cln != null && clp == aa && string.Equals(clo, ab, StringComparison.OrdinalIgnoreCase)) return;
            cln = new System.Collections.Generic.Dictionary<string, (double, double, bool)>();
            clo = ab; clp = aa;
            PlotSettingsValidator ac = PlotSettingsValidator.Current;
            using (PlotSettings ae = new PlotSettings(aa))
            {
                ac.SetPlotConfigurationName(ae, ab, null);
                ac.RefreshLists(ae);
                foreach (string ag in ac.GetCanonicalMediaNameList(ae))
                {
                    try
                    {
                        ac.SetCanonicalMediaName(ae, ag);
                        ac.SetPlotPaperUnits(ae, PlotPaperUnit.Millimeters);
                        Autodesk.AutoCAD.Geometry.Point2d ah = ae.PlotPaperSize;
                        double ai = Math.Max(ah.X, ah.Y), aj = Math.Min(ah.X, ah.Y);
                        // Media that report a side of 1 mm or less are skipped; stored W is always
                        // the longer side and H the shorter.
                        if (ai <= 1 || aj <= 1) continue;
                        bool ak = ag.IndexOf(Resources.LazyStrings.ArchMediaPrefix(), StringComparison.OrdinalIgnoreCase) >= 0 && ag.IndexOf(Resources.LazyStrings.ArchMediaSizeToken(), StringComparison.OrdinalIgnoreCase) >= 0;
                        cln[ag] = (ai, aj, ak);
                    }
                    catch { }
                }
            }
        }

        public static (string Name, double W, double H) FindPreferredPaper(bool aa, string ab)
        {
            LoadPaperSizes(aa, ab);
            string ac = null; double ad = 0d, ae = 0d, af = 0d;
            foreach (var ah in cln)
            {
                if (!ah.Value.IsArchD) continue;
                double ai = ah.Value.W * ah.Value.H; if (ai > af) { af = ai; ac = ah.Key; ad = ah.Value.W; ae = ah.Value.H; }
            }
            // Falls back to the largest media of any kind when no flagged entry exists; Name is
            // null if the list is empty.
            return ac != null ? (ac, ad, ae) : FindLargestPaper(aa, ab);
        }

        public static (string Name, double W, double H) FindLargestPaper(bool aa, string ab)
        {
            LoadPaperSizes(aa, ab);
            string ac = null; double ad = 0d, ae = 0d, af = 0d;
            foreach (var ah in cln)
            {
                double ai = ah.Value.W * ah.Value.H; if (ai > af) { af = ai; ac = ah.Key; ad = ah.Value.W; ae = ah.Value.H; }
            }
            return (ac, ad, ae);
        }

        public static string FindClosestPaper(double aa, double ab)
        {
            // Returns null until a load has run, instead of loading itself, because no device is
            // given here.
            if (cln == null) return null;
            string ac = null; double ad = double.MaxValue;
            foreach (var ah in cln)
            {
                var (ai, aj, ak) = ah.Value;
                // Both sides, already ordered long then short, may fall short of the request by up
                // to 2 mm. Example: a 297x210 request accepts 295.5x209, waste -2.5.
                if (ai < aa - 2 || aj < ab - 2) continue;
                // Waste is the summed surplus of both sides; the 0.5 bonus only breaks near-ties
                // and cannot beat a fit that wastes 0.5 mm less.
                double al = (ai - aa) + (aj - ab);
                if (ak) al -= 0.5; // 同等浪费时优先出图机原生的 ARCH 纸
                if (al < ad) { ad = al; ac = ah.Key; }
            }
            return ac;
        }

    }
    sealed class EntityHider : IDisposable
    {
        readonly Database clq;
        readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ObjectId,bool>> clr;
        
        
        EntityHider(Database aa, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ObjectId, bool>> ab)
        {
            this.clq = aa; this.clr = ab;
        }

        public static EntityHider Hide(Database aa, global::Analysis.SheetInfo ab, bool ac)
        {
            var ad = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<ObjectId, bool>>();
            // Returns an empty hider when disabled, with missing input or for landscape sheets, so
            // Dispose has nothing to restore.
            if (!ac || aa == null || ab == null || ab.IsLandscape) return new EntityHider(aa, ad);
            using (Transaction ag = aa.TransactionManager.StartTransaction())
            {
                try
                {
                    ObjectId ah = ObjectId.Null;
                    if (!ab.SheetId.IsNull && ab.SheetId.IsValid)
                    {
                        Layout ain = ag.GetObject(ab.SheetId, OpenMode.ForRead) as Layout;
                        if (ain != null) ah = ain.BlockTableRecordId;
                    }
                    // Falls back to model space when the sheet id is null, invalid or not a
                    // layout.
                    if (ah.IsNull) { var air = (BlockTable)ag.GetObject(aa.BlockTableId, OpenMode.ForRead); ah = air[BlockTableRecord.ModelSpace]; }
                    var ai = (BlockTableRecord)ag.GetObject(ah, OpenMode.ForRead);
                    double aj = ab.Extents.MaxPoint.X - ab.Extents.MinPoint.X, ak = ab.Extents.MaxPoint.Y - ab.Extents.MinPoint.Y;
                    // Tolerance is 0.15% of the shorter extent side, at least 0.01. Example: a
                    // 420x297 extent gives 0.4455.
                    double al = Math.Max(0.01d, Math.Min(aj, ak) * 0.0015d);
                    foreach (ObjectId am in ai)
                    {
                        try
                        {
                            Entity an = ag.GetObject(am, OpenMode.ForRead) as Entity;
                            // Block references and already hidden entities are skipped, so Dispose
                            // only restores what this call hid.
                            if (an == null || an is BlockReference || !an.Visible) continue;
                            bool ao = am == ab.ViewportId || IsFrameBorder(an, ab.Extents, al);
                            if (!ao) continue;
                            an.UpgradeOpen();
                            // The original visibility is recorded before hiding so Dispose
                            // restores the exact prior state.
                            ad.Add(new System.Collections.Generic.KeyValuePair<ObjectId,bool>(am, an.Visible));
                            an.Visible = false;
                        }
                        catch { }
                    }
                    // If the outer body throws, Commit is skipped and the transaction rolls back,
                    // but ad may still list ids whose change was undone; restoring sets them
                    // visible, which they already were.
                    ag.Commit();
                }
                catch { }
            }
            return new EntityHider(aa, ad);
        }

        static bool IsFrameBorder(Entity aa, Autodesk.AutoCAD.DatabaseServices.Extents3d ab, double ac)
        {
            // A line counts when it is near-horizontal within tolerance, spans at least 70% of the
            // extent width and sits on the top or bottom edge, or the same for vertical lines on
            // the left or right edge.
            if (aa is Line) { Line ad = (Line)aa; double ae = Math.Abs(ad.EndPoint.X - ad.StartPoint.X), af = Math.Abs(ad.EndPoint.Y - ad.StartPoint.Y); double ag = ab.MaxPoint.X - ab.MinPoint.X, ah = ab.MaxPoint.Y - ab.MinPoint.Y; if (af <= ac && ae >= ag * 0.7d) { double ai = (ad.StartPoint.Y + ad.EndPoint.Y) * 0.5d; return Math.Abs(ai - ab.MinPoint.Y) <= ac || Math.Abs(ai - ab.MaxPoint.Y) <= ac; } if (ae <= ac && af >= ah * 0.7d) { double aj = (ad.StartPoint.X + ad.EndPoint.X) * 0.5d; return Math.Abs(aj - ab.MinPoint.X) <= ac || Math.Abs(aj - ab.MaxPoint.X) <= ac; } return false; }
            if (!(aa is Polyline || aa is Polyline2d || aa is Polyline3d)) return false;
            // A polyline counts only when its bounding box matches all four extent edges within
            // tolerance.
            try { var ak = aa.GeometricExtents; return Math.Abs(ak.MinPoint.X - ab.MinPoint.X) <= ac && Math.Abs(ak.MinPoint.Y - ab.MinPoint.Y) <= ac && Math.Abs(ak.MaxPoint.X - ab.MaxPoint.X) <= ac && Math.Abs(ak.MaxPoint.Y - ab.MaxPoint.Y) <= ac; } catch { return false; }
        }

        public void Dispose()
        {
            if (clq == null || clr.Count == 0) return;
            try
            {
                using (Transaction ab = clq.TransactionManager.StartTransaction())
                {
                    foreach (var ad in clr)
                    {
                        try
                        {
                            // Erased or invalid ids are skipped so restoring after entities were
                            // deleted does not throw.
                            if (ad.Key.IsNull || !ad.Key.IsValid || ad.Key.IsErased) continue;
                            Entity ae = ab.GetObject(ad.Key, OpenMode.ForWrite) as Entity; if (ae != null) ae.Visible = ad.Value;
                        }
                        catch { }
                    }
                    ab.Commit();
                }
            }
            catch { }
        }
    }
    static class FileNameBuilder
    {
        public const string FileNameTemplate = "{dwg}_{index}_{drawingNo}_{drawingName}";

        public static string BuildFileName(string aa, string ab, int ac, string ad, string ae, string af, string ag)
        {
            string ah = string.IsNullOrWhiteSpace(aa) ? Resources.LazyStrings.GetString353() : aa.Trim();
            ah = ReplaceToken(ah, Resources.LazyStrings.DwgToken(), ab); ah = ReplaceToken(ah, Resources.LazyStrings.IndexToken(), Math.Max(1, ac).ToString(Resources.LazyStrings.IndexFormat())); ah = ReplaceToken(ah, Resources.LazyStrings.DrawingNoToken(), ad); ah = ReplaceToken(ah, Resources.LazyStrings.DrawingNameToken(), ae); ah = ReplaceToken(ah, Resources.LazyStrings.LoadString704(), af); ah = ReplaceToken(ah, Resources.LazyStrings.ExtraFieldToken(), ag); ah = System.Text.RegularExpressions.Regex.Replace(ah, Resources.LazyStrings.UnresolvedTokenPattern(), Resources.LazyStrings.GetString42());
            // Invalid file name characters become underscores, then separator runs are collapsed
            // and ends trimmed; an empty result falls back to a prefix plus the index.
            foreach (char ai in System.IO.Path.GetInvalidFileNameChars()) ah = ah.Replace(ai, '_'); ah = ah.Replace('×','x').Replace(':','比'); ah = System.Text.RegularExpressions.Regex.Replace(ah, Resources.LazyStrings.SeparatorRunPattern(), Resources.LazyStrings.GetString61()).Trim(' ', '.', '_', '-'); if (string.IsNullOrWhiteSpace(ah)) ah = Resources.LazyStrings.FallbackNamePrefix() + Math.Max(1, ac).ToString(Resources.LazyStrings.IndexFormat());
            // Names are capped at 120 characters and the cut end loses trailing spaces and dots,
            // which Windows does not allow at the end of a name.
            return ah.Length <= 120 ? ah : ah.Substring(0, 120).TrimEnd(' ', '.');
        }

        static string ReplaceToken(string aa, string ab, string ac)
        {
            // The replacement is a delegate so '$' in the value is inserted literally rather than
            // read as a group reference; a null value becomes the shared default.
            return System.Text.RegularExpressions.Regex.Replace(aa, Resources.LazyStrings.TokenPatternPrefix() + System.Text.RegularExpressions.Regex.Escape(ab) + Resources.LazyStrings.TokenPatternSuffix(), m => ac ?? Resources.LazyStrings.GetString42(), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }

    static class SettingsFlag
    {
        static string FlagFilePath() => System.IO.Path.Combine(EnvironmentPaths.GetSpecialFolderPath(Environment.SpecialFolder.ApplicationData), Resources.LazyStrings.AppDataFolder(), Resources.LazyStrings.AppSubFolder(), Resources.LazyStrings.FlagFileName());

        public static bool IsFlagSet()
        {
            // Any read error counts as not set; the text must equal the stored marker exactly
            // after trimming.
            try { return System.IO.File.Exists(FlagFilePath()) && string.Equals(System.IO.File.ReadAllText(FlagFilePath(), System.Text.Encoding.ASCII).Trim(), Resources.LazyStrings.GetString65(), StringComparison.Ordinal); }
            catch { return false; }
        }

        public static void SetFlag(bool aa)
        {
            try { string ab = System.IO.Path.GetDirectoryName(FlagFilePath()); if (!string.IsNullOrWhiteSpace(ab)) System.IO.Directory.CreateDirectory(ab); System.IO.File.WriteAllText(FlagFilePath(), aa ? Resources.LazyStrings.GetString65() : Resources.LazyStrings.LookupString918(), System.Text.Encoding.ASCII); }
            catch { }
        }
    }

    static class ExplorerLauncher
    {
        public static bool OpenInExplorer(string aa, System.Action<string> ab = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(aa) || aa.StartsWith(Resources.LazyStrings.GetString425(), StringComparison.OrdinalIgnoreCase)) return false;

                string ac = System.IO.Path.GetFullPath(aa.Trim());
                string ad;
                if (System.IO.File.Exists(ac)) ad = Resources.LazyStrings.SelectArgumentPrefix() + Quote(ac);
                else if (System.IO.Directory.Exists(ac)) ad = Quote(ac);
                else { string ai = System.IO.Path.GetDirectoryName(ac); if (string.IsNullOrWhiteSpace(ai) || !System.IO.Directory.Exists(ai)) return false; ad = Quote(ai); ac = ai; }

                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = Resources.LazyStrings.ExplorerFileName(), Arguments = ad, UseShellExecute = true });
                ab?.Invoke(Resources.LazyStrings.ExplorerOpenedMessage() + ac);
                return true;
            }
            catch (Exception ak) { ab?.Invoke(Resources.LazyStrings.ExplorerErrorMessage() + ak.Message); return false; }
        }

        /// <summary>
        /// Quote characters inside the path are removed so the path stays one argument.
        /// </summary>
        static string Quote(string aa) { return Resources.LazyStrings.LookupString948() + (aa ?? string.Empty).Replace(Resources.LazyStrings.LookupString948(), string.Empty) + Resources.LazyStrings.LookupString948(); }
    }
    public static class ScaleCalculator
    {
        public static double ComputeScaleToFit(double aa, double ab, double ac, double ad, double ae)
        {
            // The margin ae must leave room on both sides of the shorter page side; the result
            // never exceeds 1, so content is shrunk but never enlarged.
            if (!(IsPositive(aa) && IsPositive(ab) && IsPositive(ac) && IsPositive(ad) && IsPositive(ae)) || ae * 2d >= Math.Min(aa, ab)) throw new ArgumentOutOfRangeException(Resources.LazyStrings.ScaleToFitParamName(), Resources.LazyStrings.ScaleToFitRangeMessage());
            return Math.Min(1d, Math.Min((aa - 2d * ae) / ac, (ab - 2d * ae) / ad));
        }

        public static double ComputeScaleFactor(double aa, double ab, double ac, double ad)
        {
            if (!(IsPositive(aa) && IsPositive(ab) && IsPositive(ac)) || !IsPositive(ad)) throw new ArgumentOutOfRangeException(Resources.LazyStrings.ScaleFactorParamName(), Resources.LazyStrings.ScaleFactorRangeMessage());
            return Math.Min(ac / aa, ad / ab);
        }

        public static double ComputeFitRatio(double aa, double ab, double ac, double ad)
        {
            if (!(IsPositive(aa) && IsPositive(ab) && IsPositive(ac)) || !IsPositive(ad)) return 0d;
            // Compares long side to long side and short to short, so orientation does not matter;
            // a result above 1 means the content does not fit. Invalid input gives 0.
            return Math.Max(Math.Max(aa, ab) / Math.Max(ac, ad), Math.Min(aa, ab) / Math.Min(ac, ad));
        }

        public static DrawingSize ComputeDrawingRect(DrawingSizeMode aa, double ab, double ac, double ad, double ae, double af, double ag, double ah)
        {
            if (aa == DrawingSizeMode.FixedSize) return Normalize(af, ag, 0d);
            // ScaledExtents divides by ah, defaulting to 100 when ah is not a positive finite
            // number; the reported scale is its reciprocal.
            if (aa == DrawingSizeMode.ScaledExtents) { var ak = IsPositive(ah) ? ah : 100d; return Normalize(ab / ak, ac / ak, 1d / ak); }
            return Normalize(ad, ae, 0d);
        }
        /// <summary>
        /// Non-positive or non-finite sides become 0, and width is always the longer side.
        /// </summary>
        static DrawingSize Normalize(double aa, double ab, double ac) { aa = IsPositive(aa) ? aa : 0d; ab = IsPositive(ab) ? ab : 0d; return new DrawingSize { Width = Math.Max(aa, ab), Height = Math.Min(aa, ab), Scale = IsPositive(ac) ? ac : 0d }; }
        static bool IsPositive(double aa) { return aa > 0d && !double.IsNaN(aa) && !double.IsInfinity(aa); }
    }

    static class PdfPageProcessor
    {
        public static void CropPagesToSize(string aa, double ab, double ac)
        {
            if (ab <= 0 || ac <= 0) return;
            // Each page's boxes are clamped to the smaller of the request and its own size, so
            // cropping never enlarges a page; boxes are anchored at the origin.
            using (PdfSharp.Pdf.PdfDocument ae = PdfSharp.Pdf.IO.PdfReader.Open(aa, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify)) { foreach (PdfSharp.Pdf.PdfPage ag in ae.Pages) { double ah = Math.Min(ab, ag.Width.Point), ai = Math.Min(ac, ag.Height.Point); var aj = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(0,0), new PdfSharp.Drawing.XPoint(ah,ai)); ag.MediaBox = aj; ag.CropBox = aj; } ae.Save(aa); } 
        }

        public static void FitImageToPage(string aa, double ab, double ac, double ad, double ae)
        {
            if (ab <= 0 || ac <= 0) return;
            if (ad <= 0 || ae <= 0) { CropPagesToSize(aa, ab, ac); return; }
            // Cropping first makes page one exactly ab by ac (or smaller if the page was smaller),
            // so the fit below scales from that size. Example: 200x100 into 300x300 gives factor
            // 1.5, a 300x150 image offset 75 down.
            CropPagesToSize(aa, ab, ac);
            string af = aa + Resources.LazyStrings.FitTempSuffix();
            try {
                using (PdfSharp.Drawing.XPdfForm ai = PdfSharp.Drawing.XPdfForm.FromFile(aa)) using (PdfSharp.Pdf.PdfDocument aj = new PdfSharp.Pdf.PdfDocument()) {
                ai.PageNumber = 1; var ak = aj.AddPage(); ak.Width = PdfSharp.Drawing.XUnit.FromPoint(ad); ak.Height = PdfSharp.Drawing.XUnit.FromPoint(ae);
                double al = Math.Min(ad / ai.PointWidth, ae / ai.PointHeight), am = ai.PointWidth * al, an = ai.PointHeight * al, ao = (ad - am) * 0.5, ap = (ae - an) * 0.5;
                using (var aq = PdfSharp.Drawing.XGraphics.FromPdfPage(ak)) aq.DrawImage(ai, ao, ap, am, an);
                aj.Save(af); }
                // The original is replaced in one step, so if the replace fails the source stays
                // in place and the finally block removes the temp file.
                System.IO.File.Replace(af, aa, null);
            } finally { try { if (System.IO.File.Exists(af)) System.IO.File.Delete(af); } catch { } }
        }

        /// <summary>把单页 PDF 规范化为外包纸原点矩形；翻转并去除非原点 PageBox。</summary>
        public static void ResizePageToSize(string aa, double ab, double ac)
        {
            if (ab <= 0 || ac <= 0) throw new ArgumentOutOfRangeException(Resources.LazyStrings.PageSizeParamName(), Resources.LazyStrings.PageSizeRangeMessage());
            double ad, ae; FitRectangle af;
            // A page that already matches size, origin, crop box and zero rotation returns before
            // any temp file is made, so repeated calls on a normalized file leave it untouched.
            using (PdfSharp.Pdf.PdfDocument ai = PdfSharp.Pdf.IO.PdfReader.Open(aa, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)) { if (ai.PageCount != 1) throw new System.IO.InvalidDataException(Resources.LazyStrings.SinglePageRequiredMessage()); if (IsPageSizeMatching(ai.Pages[0], ab, ac)) return; GetPageDimensions(ai.Pages[0], out ad, out ae); }
            af = PageFitCalculator.ComputeFitRectangle(ad, ae, ab, ac); string ag = aa + Resources.LazyStrings.ResizeTempSuffix();
            try { using (PdfSharp.Drawing.XPdfForm al = PdfSharp.Drawing.XPdfForm.FromFile(aa)) using (PdfSharp.Pdf.PdfDocument am = new PdfSharp.Pdf.PdfDocument()) {
                al.PageNumber = 1; var an = am.AddPage(); an.Width = PdfSharp.Drawing.XUnit.FromPoint(ab); an.Height = PdfSharp.Drawing.XUnit.FromPoint(ac);
                // The drawn form is scaled by the fit factor and shifted so the fit rectangle's
                // corner lands at the page origin; the Y term converts from the source's
                // bottom-left coordinates to XGraphics' top-down origin using the source media
                // height.
                double ao = Math.Min(ab / af.Width, ac / af.Height), ap = -af.X * ao, aq = (ae - al.PointHeight - af.Y) * ao, ar = al.PointWidth * ao, @as = al.PointHeight * ao;
                using (var at = PdfSharp.Drawing.XGraphics.FromPdfPage(an)) at.DrawImage(al, ap, aq, ar, @as); am.Save(ag); }
                // The new file is reopened and checked against the target within
                // 2.834645669291339 points, which is one millimetre at 72 points per inch; a
                // mismatch throws before the original is replaced.
                VerifyPageSize(ag, ab, ac, 2.834645669291339); System.IO.File.Replace(ag, aa, null);
            } finally { try { if (System.IO.File.Exists(ag)) System.IO.File.Delete(ag); } catch { } }
        }
        internal static bool IsPageSizeMatching(PdfSharp.Pdf.PdfPage aa, double ab, double ac)
        {
            PdfSharp.Pdf.PdfRectangle ad = GetInheritedBox(aa, Resources.LazyStrings.MediaBoxKey(), aa.MediaBox), ae = ad; PdfSharp.Pdf.PdfDictionary af = aa;
            // Crop box is looked up through the Parent chain and defaults to the media box; the
            // 64-step cap stops a cyclic page tree from looping forever.
            for (int ai = 0; af != null && ai < 64; ai++) { if (af.Elements.ContainsKey(Resources.LazyStrings.CropBoxKey())) { ae = af.Elements.GetRectangle(Resources.LazyStrings.CropBoxKey()); break; } af = af.Elements.GetDictionary(Resources.LazyStrings.ParentKey()); }
            // Matching needs zero rotation, size within 0.01 points, a media box starting at the
            // origin, and a crop box equal to the media box; any difference forces a rewrite.
            double ag, ah; GetPageDimensions(aa, out ag, out ah); return GetRotation(aa) == 0 && Math.Abs(ag-ab)<=0.01 && Math.Abs(ah-ac)<=0.01 && Math.Abs(ad.X1)<=0.01 && Math.Abs(ad.Y1)<=0.01 && Math.Abs(ae.X1-ad.X1)<=0.01 && Math.Abs(ae.Y1-ad.Y1)<=0.01 && Math.Abs(ae.X2-ad.X2)<=0.01 && Math.Abs(ae.Y2-ad.Y2)<=0.01;
        }
        internal static void GetPageDimensions(PdfSharp.Pdf.PdfPage aa, out double ab, out double ac)
        {
            // Width and height are swapped for 90 and 270 rotation so callers get the displayed
            // size, not the stored box size.
            PdfSharp.Pdf.PdfRectangle ad = GetInheritedBox(aa, Resources.LazyStrings.MediaBoxKey(), aa.MediaBox); ab = Math.Abs(ad.X2 - ad.X1); ac = Math.Abs(ad.Y2 - ad.Y1); int ae = GetRotation(aa); if (ae == 90 || ae == 270) { double ag = ab; ab = ac; ac = ag; }
        }
        /// <summary>
        /// Rotation is normalized into 0..359, so -90 becomes 270; a value that is not a multiple
        /// of 90 throws rather than being treated as upright.
        /// </summary>
        static int GetRotation(PdfSharp.Pdf.PdfPage aa) { PdfSharp.Pdf.PdfDictionary ab = aa; for (int ac = 0; ab != null && ac < 64; ac++) { if (ab.Elements.ContainsKey(Resources.LazyStrings.RotateKey())) { int ae=((ab.Elements.GetInteger(Resources.LazyStrings.RotateKey())%360)+360)%360; if (ae%90!=0) throw new System.IO.InvalidDataException(Resources.LazyStrings.InvalidRotationMessage()); return ae; } ab = ab.Elements.GetDictionary(Resources.LazyStrings.ParentKey()); } return 0; }
        static PdfSharp.Pdf.PdfRectangle GetInheritedBox(PdfSharp.Pdf.PdfPage aa, string ab, PdfSharp.Pdf.PdfRectangle ac) { PdfSharp.Pdf.PdfDictionary ad = aa; for (int ae = 0; ad != null && ae < 64; ae++) { if (ad.Elements.ContainsKey(ab)) return ad.Elements.GetRectangle(ab); ad = ad.Elements.GetDictionary(Resources.LazyStrings.ParentKey()); } return ac; }
        internal static PdfSharp.Pdf.PdfPage AddImagePage(PdfSharp.Pdf.PdfDocument aa, PdfSharp.Drawing.XPdfForm ab, double ac, double ad, double ae, double af)
        {
            FitRectangle ag = PageFitCalculator.ComputeFitRectangle(ac, ad, ae, af); ab.PageNumber = 1; PdfSharp.Pdf.PdfPage ah = aa.AddPage(); ah.Width = PdfSharp.Drawing.XUnit.FromPoint(ae); ah.Height = PdfSharp.Drawing.XUnit.FromPoint(af);
            double ai = Math.Min(ae / ag.Width, af / ag.Height);
            // Same placement as in ResizePageToSize: the fit rectangle's corner goes to the origin
            // and Y is flipped using the source height ad.
            using (var aj = PdfSharp.Drawing.XGraphics.FromPdfPage(ah)) aj.DrawImage(ab, -ag.X*ai, (ad-ab.PointHeight-ag.Y)*ai, ab.PointWidth*ai, ab.PointHeight*ai);
            return ah;
        }
        static void VerifyPageSize(string aa, double ab, double ac, double ad) { using (PdfSharp.Pdf.PdfDocument ae = PdfSharp.Pdf.IO.PdfReader.Open(aa, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)) { if (ae.PageCount!=1) throw new System.IO.InvalidDataException(Resources.LazyStrings.VerifySinglePageMessage()); var af=ae.Pages[0]; if (Math.Abs(af.Width.Point-ab)>ad || Math.Abs(af.Height.Point-ac)>ad) throw new System.IO.InvalidDataException(Resources.LazyStrings.PageSizeMismatchMessage()); } }

        public static void ForcePageRatio(string aa, double ab)
        {
            if (ab <= 0) return;
            // The ratio ab is applied as width over height for landscape pages and inverted for
            // portrait ones; the box is centred and the longer side trimmed. Example: 400x200 at
            // ratio 1.5 keeps 300x200 starting at x=50.
            using (PdfSharp.Pdf.PdfDocument ad = PdfSharp.Pdf.IO.PdfReader.Open(aa, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify)) { foreach (PdfSharp.Pdf.PdfPage af in ad.Pages) { double ag = af.Width.Point, ah = af.Height.Point; if (ag <= 0 || ah <= 0) continue; double ai = ag >= ah ? ab : 1 / ab, aj, ak; if (ag / ah > ai) { ak = ah; aj = ah * ai; } else { aj = ag; ak = ag / ai; } double al = (ag - aj) / 2, am = (ah - ak) / 2; var an = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(al, am), new PdfSharp.Drawing.XPoint(al + aj, am + ak)); af.MediaBox = an; af.CropBox = an; } ad.Save(aa); }
        }
    }

    static class FileSafety
    {
        /// <summary>
        /// UNC roots are not checked; a drive that is not ready passes. The default minimum is 64
        /// MiB.
        /// </summary>
        internal static void EnsureDiskSpace(string aa, long ab = 67108864) { string ac = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(aa)); if (ac.StartsWith(Resources.LazyStrings.UncPrefix())) return; System.IO.DriveInfo ad = new System.IO.DriveInfo(ac); if (ad.IsReady && ad.AvailableFreeSpace < ab) throw new System.IO.IOException(Resources.LazyStrings.DiskSpacePrefix()+ac+Resources.LazyStrings.DiskSpaceMiddle()+(ad.AvailableFreeSpace/1048576.0).ToString(Resources.LazyStrings.FreeSpaceFormat())+Resources.LazyStrings.DiskSpaceSuffix()); }
        /// <summary>
        /// The temp folder sits next to the target file so later moves stay on one volume; failing
        /// to set the hidden attribute is ignored.
        /// </summary>
        internal static string CreateHiddenTempDir(string aa, string ab) { string ac = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(aa)), Resources.LazyStrings.TempDirName()); EnsureDiskSpace(ac); System.IO.Directory.CreateDirectory(ac); try { System.IO.File.SetAttributes(ac, System.IO.File.GetAttributes(ac)|System.IO.FileAttributes.Hidden);}catch{} return System.IO.Path.Combine(ac, ab); }
        /// <summary>
        /// Checks the first five bytes and searches only the last 4096 bytes (or the whole file if
        /// smaller) for the end marker, so a truncated write is caught.
        /// </summary>
        internal static void ValidatePdfHeader(string aa) { using (System.IO.FileStream ab = new System.IO.FileStream(aa, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) { byte[] ac=new byte[5]; if (ab.Read(ac,0,5)!=5 || System.Text.Encoding.ASCII.GetString(ac)!=Resources.LazyStrings.PdfHeader()) throw new System.IO.InvalidDataException(Resources.LazyStrings.InvalidPdfHeaderMessage()+aa); int ad=(int)Math.Min(4096L, ab.Length); ab.Seek(-ad, System.IO.SeekOrigin.End); byte[] ae=new byte[ad]; int af=ab.Read(ae,0,ad); if (System.Text.Encoding.ASCII.GetString(ae,0,af).IndexOf(Resources.LazyStrings.PdfEofMarker(), StringComparison.Ordinal)<0) throw new System.IO.InvalidDataException(Resources.LazyStrings.MissingPdfEofMessage()+aa); } }
    }
    sealed class Dimensions
    {
        internal double Width;
        internal double Height;
        internal Dimensions(double aa, double ab) { Width = aa; Height = ab; }
    }

}
