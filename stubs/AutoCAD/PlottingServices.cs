// Stand-in for the CAD host's plotting API (Autodesk.AutoCAD.PlottingServices), written from the plug-in's callers.
// The plot devices are the plotter configuration files (*.pc3) in the profile's Plotters folder (the stand-in writes
// its built-in PDF device there when it is missing) plus "None"; every device writes PDF, with the media of one small
// table. The engine writes one PDF page per plotted page, of the media's size; nothing is drawn on the pages.
// It is not the host's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Autodesk.AutoCAD.PlottingServices
{
    /// <summary>The devices and their media.</summary>
    internal static class PlotDevices
    {
        public const string None = "None";
        public const string BuiltInPdf = "DWG To PDF.pc3";

        /// <summary>Canonical media names with their width and height in millimetres.</summary>
        private static readonly (string Name, double Width, double Height)[] Media = BuildMedia();

        private static (string, double, double)[] BuildMedia()
        {
            var sizes = new[] { ("A0", 1189d, 841d), ("A1", 841d, 594d), ("A2", 594d, 420d), ("A3", 420d, 297d), ("A4", 297d, 210d) };
            var media = new List<(string, double, double)>();
            foreach (string prefix in new[] { "ISO_full_bleed_", "ISO_" })
                foreach (var (name, longSide, shortSide) in sizes)
                {
                    media.Add((string.Format("{0}{1}_({2:0.00}_x_{3:0.00}_MM)", prefix, name, longSide, shortSide), longSide, shortSide));
                    media.Add((string.Format("{0}{1}_({2:0.00}_x_{3:0.00}_MM)", prefix, name, shortSide, longSide), shortSide, longSide));
                }
            return media.ToArray();
        }

        public static string DefaultMedia => "ISO_A4_(297.00_x_210.00_MM)";

        /// <summary>The configuration files in the Plotters folder, the built-in PDF device's file written first if missing.</summary>
        public static List<PlotConfigInfo> Configurations()
        {
            string folder = SystemVariables.PlotterFolder;
            Directory.CreateDirectory(folder);
            string builtIn = Path.Combine(folder, BuiltInPdf);
            if (!File.Exists(builtIn)) File.WriteAllText(builtIn, "{ \"format\": \"stand-in plotter\", \"driver\": \"pdf\" }\n");
            return Directory.GetFiles(folder, "*.pc3").OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .Select(f => new PlotConfigInfo(Path.GetFileName(f), f)).ToList();
        }

        public static List<string> DeviceNames() =>
            new[] { None }.Concat(Configurations().Select(c => c.DeviceName)).ToList();

        public static bool IsDevice(string name) =>
            DeviceNames().Any(d => string.Equals(d, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Every device, "None" included, offers the same media.</summary>
        public static IEnumerable<string> MediaNames() => Media.Select(m => m.Name);

        public static bool IsMedia(string name) => Media.Any(m => m.Name == name);

        public static Point2d MediaSize(string name)
        {
            var media = Media.FirstOrDefault(m => m.Name == name);
            return media.Name == null ? new Point2d(0, 0) : new Point2d(media.Width, media.Height);
        }

        public static List<string> StyleSheets()
        {
            string folder = SystemVariables.PlotStyleFolder;
            if (!Directory.Exists(folder)) return new List<string>();
            return Directory.GetFiles(folder).Where(f => f.EndsWith(".ctb", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".stb", StringComparison.OrdinalIgnoreCase))
                .Select(Path.GetFileName).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    public sealed class PlotConfigInfo
    {
        internal PlotConfigInfo(string deviceName, string fullPath)
        {
            DeviceName = deviceName;
            FullPath = fullPath;
        }

        public string DeviceName { get; }
        public string FullPath { get; }
    }

    public enum RefreshCode
    {
        DevicesList,
        RefreshDevicesList,
        RefreshStyleList,
    }

    public static class PlotConfigManager
    {
        public static IEnumerable<PlotConfigInfo> Devices => PlotDevices.Configurations();

        /// <summary>The lists are read from the folders each time they are asked for, so there is nothing to refresh.</summary>
        public static void RefreshList(RefreshCode refreshCode) { }
    }

    public enum ProcessPlotState
    {
        NotPlotting,
        ForegroundPlotting,
    }

    public enum MatchingPolicy
    {
        MatchEnabled,
    }

    /// <summary>What to plot: a layout, with settings that override the layout's own for this plot.</summary>
    public sealed class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }

        /// <summary>The settings the plot uses, set by <see cref="PlotInfoValidator.Validate"/>.</summary>
        internal PlotSettings ValidatedSettings { get; set; }
    }

    public sealed class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }

        /// <summary>Checks that the settings name a device that can plot and one of its media.</summary>
        public void Validate(PlotInfo info)
        {
            if (!(info.Layout.GetObject(OpenMode.ForRead) is Layout layout))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The plot info names no layout.");
            PlotSettings settings = info.OverrideSettings ?? layout;
            if (string.Equals(settings.PlotConfigurationName, PlotDevices.None, StringComparison.OrdinalIgnoreCase) || !PlotDevices.IsDevice(settings.PlotConfigurationName))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "No plot device: " + settings.PlotConfigurationName);
            if (!PlotDevices.IsMedia(settings.CanonicalMediaName))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The device has no media " + settings.CanonicalMediaName);
            info.ValidatedSettings = settings;
        }
    }

    public sealed class PlotPageInfo { }

    /// <summary>The progress window of a plot; the stand-in host shows none, it only keeps the state.</summary>
    public sealed class PlotProgressDialog : IDisposable
    {
        public PlotProgressDialog(bool isPreview, int numberOfSheets, bool showCancelSheetButton) { }

        public int LowerPlotProgressRange { get; set; }
        public int UpperPlotProgressRange { get; set; }
        public int PlotProgressPos { get; set; }
        public bool IsVisible { get; set; }

        public void OnBeginPlot() { }
        public void OnEndPlot() { }
        public void OnBeginSheet() { }
        public void OnEndSheet() { }
        public void Dispose() { }
    }

    public static class PlotFactory
    {
        public static ProcessPlotState ProcessPlotState { get; internal set; }

        public static PlotEngine CreatePublishEngine() => new PlotEngine();
    }

    /// <summary>Plots documents of pages: each document becomes one PDF file, each page one page of the media's size.</summary>
    public sealed class PlotEngine
    {
        private PdfDocument pdf;
        private string pdfPath;
        private PlotInfo pageInfo;

        internal PlotEngine() { }

        public bool IsBackgroundPackaging => false;

        public void BeginPlot(PlotProgressDialog dialog, object parameters)
        {
            if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "A plot is already running.");
            PlotFactory.ProcessPlotState = ProcessPlotState.ForegroundPlotting;
        }

        /// <summary>
        /// Starts a PDF file: <paramref name="fileName"/> when plotting to a file, else the device's own output, named
        /// after the drawing and the layout beside the drawing.
        /// </summary>
        public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            if (PlotFactory.ProcessPlotState == ProcessPlotState.NotPlotting)
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "BeginPlot has not been called.");
            if (pdf != null) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "A plot document is already open.");
            if (plotInfo.ValidatedSettings == null) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The plot info has not been validated.");
            if (!plotToFile || string.IsNullOrWhiteSpace(fileName))
            {
                var layout = (Layout)plotInfo.Layout.GetObject(OpenMode.ForRead);
                string drawing = string.IsNullOrWhiteSpace(documentName) ? "Drawing1" : Path.GetFileNameWithoutExtension(documentName);
                string folder = string.IsNullOrWhiteSpace(documentName) ? "" : Path.GetDirectoryName(Path.GetFullPath(documentName));
                fileName = Path.Combine(folder, drawing + "-" + layout.LayoutName + ".pdf");
            }
            pdfPath = Path.GetFullPath(fileName);
            pdf = new PdfDocument();
            pdf.Info.Title = documentName ?? "";
        }

        public void BeginPage(PlotPageInfo info, PlotInfo plotInfo, bool lastPage, object parameters)
        {
            if (pdf == null) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "BeginDocument has not been called.");
            if (plotInfo.ValidatedSettings == null) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The plot info has not been validated.");
            pageInfo = plotInfo;
        }

        public void BeginGenerateGraphics(object parameters) { }

        public void EndGenerateGraphics(object parameters) { }

        /// <summary>Adds the page, turned by the plot rotation.</summary>
        public void EndPage(object parameters)
        {
            if (pageInfo == null) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "BeginPage has not been called.");
            PlotSettings settings = pageInfo.ValidatedSettings;
            Point2d size = settings.PlotPaperSize;
            bool turned = settings.PlotRotation == PlotRotation.Degrees090 || settings.PlotRotation == PlotRotation.Degrees270;
            PdfPage page = pdf.AddPage();
            page.Width = XUnit.FromMillimeter(turned ? size.Y : size.X);
            page.Height = XUnit.FromMillimeter(turned ? size.X : size.Y);
            pageInfo = null;
        }

        public void EndDocument(object parameters)
        {
            if (pdf == null) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "BeginDocument has not been called.");
            try
            {
                if (pdf.PageCount > 0)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(pdfPath));
                    pdf.Save(pdfPath);
                }
            }
            finally
            {
                pdf.Dispose();
                pdf = null;
                pageInfo = null;
            }
        }

        public void EndPlot(object parameters) => PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;

        public void Destroy()
        {
            pdf?.Dispose();
            pdf = null;
            PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;
        }
    }
}
