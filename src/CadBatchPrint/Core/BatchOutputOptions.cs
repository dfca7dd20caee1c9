/*
 * Holds the settings for a batch print run and turns them into plot layouts for each frame and
 * into PDF output paths. ResolveFor copies frame geometry and option fields into a
 * SheetPlotOptions request and hands it to SheetLayout.FromRequest. ResolvePdfPath picks the
 * output folder, creates it and asks FileNameHelper for a unique PDF name. The fields are public
 * and can be changed. Their defaults give automatic paper sizing, output beside the source drawing
 * and a fixed sheet of 420 by 297 millimetres.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.Geometry;
using AcadPlotTools;
using Analysis;
using App.BatchPrint;
using Resources;

namespace CadBatchPrint.Core
{
    public sealed class BatchOutputOptions
    {
        public SheetLayout ResolveFor(SheetInfo frame, string taskPlotStyle = null,
            bool includeStandardPadding = true)
        {
            if (frame == null) throw new ArgumentNullException(LazyStrings.FrameParameterName());
            // CustomSize maps to CustomSize, MetricLimit maps to AutoAncd and every other mode
            // maps to Auto. Fit-to-paper is on only when both includeStandardPadding and
            // PadToStandardPaper are true.
            var request = new SheetPlotOptions
            {
                LeftMargin = frame.Width,
                BottomMargin = frame.Height,
                RightMargin = frame.Extents.MaxPoint.X - frame.Extents.MinPoint.X,
                TopMargin = frame.Extents.MaxPoint.Y - frame.Extents.MinPoint.Y,
                PaperWidth = frame.Rotation,
                PaperHeight = frame.ScaleFactor,
                Layout = PaperSizing == PaperSizingMode.CustomSize ? OutputSizingMode.CustomSize :
                         PaperSizing == PaperSizingMode.MetricLimit ? OutputSizingMode.AutoAncd : OutputSizingMode.Auto,
                PlotWidth = FixedPaperLongMm,
                PlotHeight = FixedPaperShortMm,
                ScaleFactor = FixedScaleDenominator,
                SizingOverride = frame.SizingOverride,
                UseFitToPaper = includeStandardPadding && PadToStandardPaper,
                RotationAngle = WhiteMarginMm,
                PlotInverted = ScaleContentForWhiteMargin,
                OffsetX = ExpandLeftPercent,
                OffsetY = ExpandRightPercent,
                ClipX = ExpandTopPercent,
                ClipY = ExpandBottomPercent,
                PlotWithLineweights = ForceOrientation,
                HideObjects = LandscapeOrientation,
                PlotStyleTable = taskPlotStyle,
                OutputFile = frame.Category,
                Validate = BlueprintBlueLines
            };
            return SheetLayout.FromRequest(request);
        }

        public string ResolvePdfPath(string dwgPath, string sourceRoot = null)
        {
            var directory = Path.GetDirectoryName(dwgPath);
            // The drawing's own folder is used unless UseSourceDirectory is false and
            // OutputDirectory is non-blank.
            if (!UseSourceDirectory && !string.IsNullOrWhiteSpace(OutputDirectory))
            {
                directory = OutputDirectory;
                if (PreserveDirectoryStructure && !string.IsNullOrWhiteSpace(sourceRoot))
                {
                    // With root C:\A and drawing C:\A\B\C\x.dwg, the relative part B\C is added
                    // under OutputDirectory. Drawings directly in the root or outside it go
                    // straight into OutputDirectory. Trimming handles a root given with a trailing
                    // separator.
                    var root = Path.GetFullPath(sourceRoot).TrimEnd(Path.DirectorySeparatorChar,
                        Path.AltDirectorySeparatorChar);
                    var sourceDirectory = Path.GetFullPath(Path.GetDirectoryName(dwgPath));
                    var rootPrefix = root + Path.DirectorySeparatorChar;
                    if (sourceDirectory.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                        directory = Path.Combine(directory, sourceDirectory.Substring(rootPrefix.Length));
                }
            }

            // CreateDirectory is harmless when the folder already exists, so every call makes sure
            // it is there before the name is chosen.
            Directory.CreateDirectory(directory);
            return FileNameHelper.GetUniqueFileName(Path.Combine(directory, Path.GetFileNameWithoutExtension(dwgPath) + LazyStrings.LoadString855()), null);
        }
        public bool UseSourceDirectory = true;
        public string OutputDirectory =
            LazyStrings.GetString42();
        public bool PreserveDirectoryStructure = false;
        public PaperSizingMode PaperSizing = PaperSizingMode.Automatic;
        /// <summary>
        /// Fixed sheet sides in millimetres, long then short, passed on as the request's plot width
        /// and height.
        /// </summary>
        public double FixedPaperLongMm = 420;
        public double FixedPaperShortMm = 297;
        /// <summary>
        /// Passed on as the request's ScaleFactor.
        /// </summary>
        public double FixedScaleDenominator = 100;
        public OversizeMode Oversize = OversizeMode.Split;
        public double WhiteMarginMm = 0;
        public bool ScaleContentForWhiteMargin = false;
        /// <summary>
        /// These four percentages are passed on as the request's OffsetX, OffsetY, ClipX and ClipY,
        /// in that order.
        /// </summary>
        public double ExpandLeftPercent = 0;
        public double ExpandRightPercent = 0;
        public double ExpandTopPercent = 0;
        public double ExpandBottomPercent = 0;
        public bool PlotLineweights = true;
        public bool PlotTransparency = true;
        public bool ForceOrientation = false;
        public bool LandscapeOrientation = false;
        public bool DoNotPrintOuterFrame = false;
        public bool PadToStandardPaper = true;
        public bool CreatePdfBookmarks = true;
        public bool RepairFontsDuringPrint = true;
        public string PreferredShxFont = LazyStrings.GetString42();
        public string PreferredBigFont = LazyStrings.GetString42();
        public bool ForceOnOffLayers = false;
        public bool ForceThawFrozenLayers = false;
        public bool ForcePlotNonPlottableLayers = false;
        public PdfSplitMode PdfSplit = PdfSplitMode.None;
        public PdfPageSizeMode PdfPageSize = PdfPageSizeMode.Auto;
        public string SinglePdfNameTemplate = LazyStrings.GetString353();
        public string DrawingNumberPrefixOrder = LazyStrings.GetString42();
        /// <summary>
        /// Passed on as the request's Validate setting.
        /// </summary>
        public bool BlueprintBlueLines = false;
        public bool OpenOutputFolderAfterPrint = false;
        public bool KeepIndividualPdfPages = false;
    }
}
