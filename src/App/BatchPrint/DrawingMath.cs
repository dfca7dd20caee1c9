/*
 * Turns a plot request into a sheet layout. FromRequest resolves the sizing mode and any override,
 * gets a paper rectangle, pads and centers the content extents, picks orientation and scale, and
 * stores the results. CreateLayout then converts those stored values into page, viewport and clip
 * boxes in paper units. The label properties format the stored scale and paper size for display.
 * PaperFormats supplies the name and area helpers used by batch scanning. Because every setter is
 * private, the values are set only inside FromRequest.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using AcadPlotTools;
using CadBatchPrint.Core;
using Resources;
using SizingMode = CadBatchPrint.Core.OutputSizingMode;

namespace App.BatchPrint
{
    public sealed class SheetLayout
    {
        public SheetRect BasePaper { get; private set; }
        public SheetRect Paper { get; private set; }
        public SizingMode Mode { get; private set; }
        public LayoutSource Source { get; private set; }
        public bool UsesFitMode { get { return Source == LayoutSource.Custom; } }
        public bool UsesScale { get { return Mode == SizingMode.FixedScale; } }
        public double Scale { get; private set; }
        public double BaseScale { get; private set; }
        public double ShrinkFactor { get; private set; }
        /// <summary>
        /// The tolerance stops a shrink factor that equals 1 up to rounding from counting as
        /// shrunk.
        /// </summary>
        public bool IsShrunk { get { return ShrinkFactor < 0.999999999; } }
        public double ContentLeft { get; private set; }
        public double ContentTop { get; private set; }
        public double ContentWidth { get; private set; }
        public double ContentHeight { get; private set; }
        public double PaddedWidth { get; private set; }
        public double PaddedHeight { get; private set; }
        public bool IsLandscape { get; private set; }
        /// <summary>
        /// In portrait the paper's width and height swap, so ScaledWidth is always the across-page
        /// side for the chosen orientation.
        /// </summary>
        public double ScaledWidth { get { return IsLandscape ? Paper.Width : Paper.Height; } }
        public double ScaledHeight { get { return IsLandscape ? Paper.Height : Paper.Width; } }
        public string PaperName { get; private set; }
        public LayoutSource PlotKind { get; private set; }
        public string FitLabel { get { return Source == LayoutSource.Custom ? LazyStrings.LoadString634() : (Source == LayoutSource.Standard ? LazyStrings.GetString1648() : LazyStrings.LoadString776()); } }
        public string ScaleLabel { get { return Scale > 0 ? (UsesScale ? (IsShrunk ? LazyStrings.GetString1651() : LazyStrings.LoadString684()) : LazyStrings.GetString1650()) + Scale.ToString(LazyStrings.LoadString685(), CultureInfo.InvariantCulture) : LazyStrings.GetString1649(); } }
        public string SizeLabel { get { return IsShrunk ? LazyStrings.GetString1652() + BaseScale.ToString(LazyStrings.LoadString685(), CultureInfo.InvariantCulture) + LazyStrings.GetString1653() + Scale.ToString(LazyStrings.LoadString685(), CultureInfo.InvariantCulture) + LazyStrings.GetString1654() : LazyStrings.GetString42(); } }
        public string FormatSize { get { return DescribeSize(Paper.Width, Paper.Height); } }
        /// <summary>
        /// Compares Paper with five fixed width/height pairs within 1 unit and returns a prefix
        /// plus the matching pair's index. Failing that, for each of the first four pairs whose
        /// height matches, it tries widths of 1.25, 1.5, 1.75 and 2 times the base width: pair 3
        /// with width 420 accepts 525 with the first suffix. A wider sheet with no exact step gets
        /// a generic suffix. Width is compared only with the first array, so a sheet with swapped
        /// sides falls through to the fallback string.
        /// </summary>
        public string FindStandardSize { get { double[] widthsL = {1189,841,594,420,297}, heightsL={841,594,420,297,210}; for (int i=0;i<widthsL.Length;i++) if (Math.Abs(Paper.Width-widthsL[i])<=1 && Math.Abs(Paper.Height-heightsL[i])<=1) return LazyStrings.GetString1495() + i.ToString(); string[] var={LazyStrings.GetString1655(),LazyStrings.GetString1656(),LazyStrings.GetString1657(),LazyStrings.GetString1658()}; for(int i=0;i<4;i++) if (Math.Abs(Paper.Height-heightsL[i])<=1){ for(int k=1;k<=4;k++) if (Math.Abs(Paper.Width-widthsL[i]*(1+k*0.25))<=1) return LazyStrings.GetString1495() + i.ToString() + var[k-1]; if (Paper.Width>widthsL[i]) return LazyStrings.GetString1495() + i.ToString() + LazyStrings.LookupString1169(); } return LazyStrings.LookupString1135(); } }

        /// <summary>
        /// s is the inverse of Scale, or 0 when Scale is unset. The viewport is shifted so the
        /// content center (cx, cy) lands at the page center. The clip box is the scaled content
        /// centered on the page: with ScaledWidth 420, ContentWidth 200 and s 1, it starts at 110
        /// and is 200 wide.
        /// </summary>
        public PageBounds CreateLayout()
        {
            double s=Scale>0?1.0/Scale:0, cx=ContentLeft+ContentWidth*0.5, cy=ContentTop+ContentHeight*0.5;
            PageBounds e=new PageBounds();
            e.Width=ScaledWidth;
            e.Height=ScaledHeight;
            e.Scale=s;
            e.AutoFit=!UsesScale;
            e.Viewport=new ExtentBox{MinX=ScaledWidth*0.5-cx*s,MinY=ScaledHeight*0.5-cy*s,Width=PaddedWidth*s,Height=PaddedHeight*s};
            e.Clip=new ExtentBox{MinX=(ScaledWidth-ContentWidth*s)*0.5,MinY=(ScaledHeight-ContentHeight*s)*0.5,Width=ContentWidth*s,Height=ContentHeight*s};
            return e;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null request, and ArgumentOutOfRangeException for an
        /// override mode other than Inherit, FixedScale or FixedPaper. Any override that is not
        /// Inherit marks the layout Custom and replaces either the scale factor or the plot width
        /// and height before the paper is computed.
        /// </summary>
        public static SheetLayout FromRequest(SheetPlotOptions request)
        {
            if (request == null) throw new ArgumentNullException(LazyStrings.GetString1659());
            SizingMode mode = request.Layout;
            LayoutSource source = mode == SizingMode.Auto ? LayoutSource.Auto : LayoutSource.Standard;
            double plotWidth = request.PlotWidth;
            double plotHeight = request.PlotHeight;
            double scaleFactor = request.ScaleFactor;
            SheetSizingOverride sizing = request.SizingOverride;
            if (sizing != null && sizing.Mode != SheetSizingOverrideMode.Inherit)
            {
                source = LayoutSource.Custom;
                if (sizing.Mode == SheetSizingOverrideMode.FixedScale)
                {
                    SheetSizingOverride.RequirePositive(sizing.ScaleDenominator, LazyStrings.GetString1660());
                    mode = SizingMode.FixedScale;
                    scaleFactor = sizing.ScaleDenominator;
                }
                else if (sizing.Mode == SheetSizingOverrideMode.FixedPaper)
                {
                    SheetSizingOverride.RequirePositive(sizing.PaperLongMm, LazyStrings.GetString1661());
                    SheetSizingOverride.RequirePositive(sizing.PaperShortMm, LazyStrings.GetString1662());
                    mode = SizingMode.FixedPaper;
                    plotWidth = sizing.PaperLongMm;
                    plotHeight = sizing.PaperShortMm;
                }
                else throw new ArgumentOutOfRangeException(LazyStrings.GetString1663(), LazyStrings.GetString1664());
            }
            SheetRect paper = ScaleCalculator.ComputeDrawingRect(mode, request.LeftMargin, request.BottomMargin, request.PaperWidth, request.PaperHeight, plotWidth, plotHeight, scaleFactor);
            // The unsnapped rectangle is kept so that the later ratio is measured against it
            // rather than against the snapped size.
            SheetRect computed = paper;
            if (request.UseFitToPaper) paper = PaperSizeMatcher.SnapToStandardSize(paper);
            // A right or top value replaces the left or bottom one only when it is positive. This
            // unpadded pair is later stored as PaddedWidth and PaddedHeight.
            double width = request.RightMargin > 0 ? request.RightMargin : request.LeftMargin;
            double height = request.TopMargin > 0 ? request.TopMargin : request.BottomMargin;
            double innerWidth = width, innerHeight = height;
            // Pads are percentages of the base size, with negatives treated as 0: width 200 with
            // OffsetX 10 gives padLeft 20.
            double padLeft = width * Math.Max(0, request.OffsetX) / 100.0;
            double padRight = width * Math.Max(0, request.OffsetY) / 100.0;
            double padBottom = height * Math.Max(0, request.ClipX) / 100.0;
            double padTop = height * Math.Max(0, request.ClipY) / 100.0;
            // The center is taken before widening, so each pad grows the box only on its own side.
            // Width 200 with padLeft 20 gives centerX 90, width 220 and ContentLeft -20, so the
            // content spans -20 to 200.
            double centerX = (width + padRight - padLeft) * 0.5;
            double centerY = (height + padBottom - padTop) * 0.5;
            width += padLeft + padRight;
            height += padBottom + padTop;
            if (request.UseFitToPaper)
            {
                ScaleRatio ratio = PaperSizeMatcher.GetScaleRatio(width, height, computed);
                width *= ratio.Width;
                height *= ratio.Height;
            }
            // When PlotWithLineweights is set, HideObjects alone decides orientation; otherwise a
            // box at least as wide as it is tall is landscape.
            bool landscape = request.PlotWithLineweights ? request.HideObjects : width >= height;
            double across = landscape ? paper.Width : paper.Height;
            double down = landscape ? paper.Height : paper.Width;
            // Fit is the largest factor that keeps both sides on the paper: across 420, down 297
            // and content 840 by 500 give min(0.5, 0.594) = 0.5. Any non-positive size gives 0,
            // and a positive paper scale is used instead of fit.
            double fit = width > 0 && height > 0 && across > 0 && down > 0 ? Math.Min(across / width, down / height) : 0;
            double scale = paper.Scale > 0 ? paper.Scale : fit;
            double shrink = 1;
            // Shrink is applied after scale is chosen, so scale itself stays unshrunk. With a
            // fixed paper scale, shrink is multiplied into that scale; otherwise the content box
            // is enlarged by dividing by it.
            if (request.RotationAngle > 0 && request.PlotInverted)
            {
                shrink = ScaleCalculator.ComputeScaleToFit(across, down, width * scale, height * scale, request.RotationAngle);
                if (paper.Scale > 0) paper.Scale *= shrink;
                else { width /= shrink; height /= shrink; }
            }
            SheetRect output = paper;
            // Without inversion, the rotation angle instead enlarges the output paper by twice its
            // value in each direction, so 5 adds 10 to both width and height.
            if (request.RotationAngle > 0 && !request.PlotInverted)
            {
                output.Width += 2 * request.RotationAngle;
                output.Height += 2 * request.RotationAngle;
            }
            SheetLayout layout = new SheetLayout();
            layout.Mode = mode;
            layout.Source = source;
            layout.BasePaper = paper;
            layout.Paper = output;
            // Both stored scales are reciprocals, and 0 when no scale was found: scale 0.5 with
            // shrink 0.8 gives BaseScale 2 and Scale 2.5.
            layout.BaseScale = scale > 0 ? 1.0 / scale : 0;
            layout.Scale = scale > 0 ? 1.0 / (scale * shrink) : 0;
            layout.ShrinkFactor = shrink;
            layout.ContentLeft = centerX - width * 0.5;
            layout.ContentTop = centerY - height * 0.5;
            layout.ContentWidth = width;
            layout.ContentHeight = height;
            layout.PaddedWidth = innerWidth;
            layout.PaddedHeight = innerHeight;
            layout.IsLandscape = landscape;
            // Validate clears the name and forces Standard. Otherwise a non-blank OutputFile is
            // used and marks the layout Custom, with PlotStyleTable as the fallback.
            layout.PaperName = request.Validate ? null : (string.IsNullOrWhiteSpace(request.OutputFile) ? request.PlotStyleTable : request.OutputFile);
            layout.PlotKind = !(request.Validate || string.IsNullOrWhiteSpace(request.OutputFile)) ? LayoutSource.Custom : LayoutSource.Standard;
            return layout;
        }

        /// <summary>
        /// Uses a 0.01 tolerance, tighter than the one in FindStandardSize, and otherwise prints
        /// both sides in the shared invariant-culture format.
        /// </summary>
        private static string DescribeSize(double width, double height)
        {
            double[] widthsL = {1189,841,594,420,297}, heightsL = {841,594,420,297,210};
            for (int i=0;i<widthsL.Length;i++) if (Math.Abs(width-widthsL[i])<0.01 && Math.Abs(height-heightsL[i])<0.01) return LazyStrings.GetString1495() + i.ToString();
            return width.ToString(LazyStrings.LoadString685(), CultureInfo.InvariantCulture) + LazyStrings.GetString1665() + height.ToString(LazyStrings.LoadString685(), CultureInfo.InvariantCulture) + LazyStrings.GetString1594();
        }
    }

    internal static class PaperFormats
    {
        /// <summary>
        /// Input is trimmed and upper-cased before matching, and null is replaced by a fixed
        /// fallback string. A match yields the captured group, with a suffix added when any of
        /// three markers appears. Otherwise the longer and shorter sides are rounded with
        /// Math.Round's default to-even rule, so 296.5 becomes 296, and a non-positive side gives a
        /// fixed label.
        /// </summary>
        public static string FormatPaperName(string mediaName,double width,double height)
        {
            string v=(mediaName??LazyStrings.GetString42()).Trim().ToUpperInvariant(); var m=pat.Match(v);
            if(m.Success){string a=m.Groups[1].Value; return (v.IndexOf(LazyStrings.GetString1665(),StringComparison.Ordinal)>=0||v.IndexOf(LazyStrings.GetString1666(),StringComparison.Ordinal)>=0||v.IndexOf(LazyStrings.LookupString1169(),StringComparison.Ordinal)>=0)?a+LazyStrings.GetString1667():a;}
            double w=Math.Max(width,height), h=Math.Min(width,height); return w>0&&h>0?string.Format(LazyStrings.GetString1669(),Math.Round(w),Math.Round(h)):LazyStrings.GetString1668();
        }
        /// <summary>
        /// Each side falls back on its own: a non-positive actual width takes the larger fallback
        /// side, and a non-positive height the smaller. 420 by 297 gives 0.12474, and if either
        /// resulting side is not positive the result is 0.
        /// </summary>
        public static double SheetArea(double actualWidth,double actualHeight,double fallbackWidth,double fallbackHeight)
        {
            double w=actualWidth>0?actualWidth:Math.Max(fallbackWidth,fallbackHeight), h=actualHeight>0?actualHeight:Math.Min(fallbackWidth,fallbackHeight);
            return w>0&&h>0?w*h/1000000.0:0;
        }
        /// <summary>
        /// Non-positive input returns 0 instead of being divided.
        /// </summary>
        public static double ConvertUnits(double mm) { return mm<=0?0:mm/0.06237;}
        /// <summary>
        /// Built once and shared by every call; as a static field it is initialized before
        /// FormatPaperName first uses it.
        /// </summary>
        static readonly Regex pat=new Regex(LazyStrings.GetString1670(),RegexOptions.IgnoreCase);
    }
}
