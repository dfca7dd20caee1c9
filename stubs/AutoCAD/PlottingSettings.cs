// Stand-in for the CAD host's plot settings and layouts (Autodesk.AutoCAD.DatabaseServices), written from the
// plug-in's callers: PlotSettings, the Layout that owns a space's plot settings, the validator that changes them
// against the device and media lists (see PlottingServices.cs), and the LayoutManager that switches layouts.
// It is not the host's code.
using System;
using System.Collections.Specialized;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Plot settings hold the device, media, plot area, scale and rotation, and are saved to and
    /// copied through JSON. PlotSettingsValidator changes them after CheckWrite and checks names
    /// against the device, media and style-table lists. LayoutManager switches the working database
    /// between model space and paper-space layouts. The host's PlotType also offers Display, Limits
    /// and View, but this stub has only Extents, Layout and Window.
    /// </summary>
    public enum PlotType
    {
        Extents,
        Layout,
        Window,
    }

    /// <summary>
    /// The host's StdScaleType also lists the fixed standard scales; this stub has only ScaleToFit.
    /// </summary>
    public enum StdScaleType
    {
        ScaleToFit,
    }

    /// <summary>
    /// Unlike the host's PlotRotation, this stub has no Degrees180.
    /// </summary>
    public enum PlotRotation
    {
        Degrees000,
        Degrees090,
        Degrees270,
    }

    /// <summary>
    /// The host's PlotPaperUnit also has Inches and Pixels; this stub has only Millimeters.
    /// </summary>
    public enum PlotPaperUnit
    {
        Millimeters,
    }

    /// <summary>A plot scale: so many paper units for so many drawing units.</summary>
    public struct CustomScale
    {
        public CustomScale(double numerator, double denominator)
        {
            Numerator = numerator;
            Denominator = denominator;
        }

        public double Numerator { get; }
        public double Denominator { get; }
    }

    /// <summary>How a space is plotted: device, media, area, scale, rotation and style table.</summary>
    public partial class PlotSettings : DBObject
    {
        public PlotSettings(bool modelType)
        {
            ModelType = modelType;
            PlotType = modelType ? PlotType.Extents : PlotType.Layout;
        }

        public bool ModelType { get; private set; }
        /// <summary>
        /// The host exposes this property and the ones down to PlotCentered as public read-only
        /// properties. In this stub they are internal, so code outside this assembly cannot read
        /// them.
        /// </summary>
        internal string PlotConfigurationName { get; set; } = PlotDevices.None;
        internal string CanonicalMediaName { get; set; } = PlotDevices.DefaultMedia;
        internal PlotPaperUnit PlotPaperUnits { get; set; } = PlotPaperUnit.Millimeters;
        internal PlotType PlotType { get; set; }
        internal Extents2d PlotWindowArea { get; set; }
        internal bool UseStandardScale { get; set; } = true;
        internal StdScaleType StdScaleType { get; set; } = StdScaleType.ScaleToFit;
        internal CustomScale CustomPrintScale { get; set; } = new CustomScale(1, 1);
        internal Point2d PlotOrigin { get; set; }
        internal bool PlotCentered { get; set; }
        public PlotRotation PlotRotation { get; internal set; }
        public string CurrentStyleSheet { get; internal set; } = "";
        public bool PlotPlotStyles { get; set; } = true;
        public bool PrintLineweights { get; set; } = true;
        public bool PlotTransparency { get; set; }

        /// <summary>The media's width and height in millimetres, as the media is defined (not turned by the rotation).</summary>
        public Point2d PlotPaperSize => PlotDevices.MediaSize(CanonicalMediaName);

        public void CopyFrom(PlotSettings other)
        {
            CheckWrite();
            var o = new JObject();
            other.WritePlot(o);
            ReadPlot(o);
        }

        internal override void Write(JObject o) => WritePlot(o);

        internal override void Read(JObject o) => ReadPlot(o);

        private void WritePlot(JObject o)
        {
            o["modelType"] = ModelType;
            o["device"] = PlotConfigurationName;
            o["media"] = CanonicalMediaName;
            o["paperUnits"] = (int)PlotPaperUnits;
            o["plotType"] = (int)PlotType;
            o["window"] = new JArray(PlotWindowArea.MinPoint.X, PlotWindowArea.MinPoint.Y, PlotWindowArea.MaxPoint.X, PlotWindowArea.MaxPoint.Y);
            o["useStandardScale"] = UseStandardScale;
            o["stdScaleType"] = (int)StdScaleType;
            o["customScale"] = new JArray(CustomPrintScale.Numerator, CustomPrintScale.Denominator);
            o["origin"] = DrawingFile.Json(PlotOrigin);
            o["centered"] = PlotCentered;
            o["rotation"] = (int)PlotRotation;
            o["styleSheet"] = CurrentStyleSheet;
            o["plotStyles"] = PlotPlotStyles;
            o["lineweights"] = PrintLineweights;
            o["transparency"] = PlotTransparency;
        }

        private void ReadPlot(JObject o)
        {
            ModelType = (bool)o["modelType"];
            PlotConfigurationName = (string)o["device"];
            CanonicalMediaName = (string)o["media"];
            PlotPaperUnits = (PlotPaperUnit)(int)o["paperUnits"];
            PlotType = (PlotType)(int)o["plotType"];
            var w = (JArray)o["window"];
            PlotWindowArea = new Extents2d((double)w[0], (double)w[1], (double)w[2], (double)w[3]);
            UseStandardScale = (bool)o["useStandardScale"];
            StdScaleType = (StdScaleType)(int)o["stdScaleType"];
            var s = (JArray)o["customScale"];
            CustomPrintScale = new CustomScale((double)s[0], (double)s[1]);
            PlotOrigin = DrawingFile.Point2(o["origin"]);
            PlotCentered = (bool)o["centered"];
            PlotRotation = (PlotRotation)(int)o["rotation"];
            CurrentStyleSheet = (string)o["styleSheet"];
            PlotPlotStyles = (bool)o["plotStyles"];
            PrintLineweights = (bool)o["lineweights"];
            PlotTransparency = (bool)o["transparency"];
        }
    }

    /// <summary>A layout: a named tab that shows one space (model space or a paper space) and keeps its plot settings.</summary>
    public partial class Layout : PlotSettings
    {
        private Layout() : base(false) { }

        internal Layout(string name, BlockTableRecord space, int tabOrder) : base(space.Name == BlockTableRecord.ModelSpace)
        {
            LayoutName = name;
            BlockTableRecordId = space.ObjectId;
            TabOrder = tabOrder;
        }

        public string LayoutName { get; private set; }
        public ObjectId BlockTableRecordId { get; private set; }
        /// <summary>
        /// The host's Layout has a public read-write TabOrder; in this stub it is internal and
        /// read-only.
        /// </summary>
        internal int TabOrder { get; private set; }

        internal override void Write(JObject o)
        {
            base.Write(o);
            o["name"] = LayoutName;
            o["block"] = DrawingFile.Json(BlockTableRecordId);
            o["tabOrder"] = TabOrder;
        }

        internal override void Read(JObject o)
        {
            base.Read(o);
            LayoutName = (string)o["name"];
            BlockTableRecordId = DrawingFile.Id(Database, o["block"]);
            TabOrder = (int)o["tabOrder"];
        }
    }

    public partial class Database
    {
        /// <summary>A new drawing has the layouts "Model" (model space) and "Layout1" (the paper space).</summary>
        partial void CreateDefaultLayouts(DBDictionary layouts, BlockTableRecord modelSpace, BlockTableRecord paperSpace)
        {
            modelSpace.LayoutId = layouts.SetAt("Model", new Layout("Model", modelSpace, 0));
            paperSpace.LayoutId = layouts.SetAt("Layout1", new Layout("Layout1", paperSpace, 1));
        }
    }

    /// <summary>Switches the current layout of the working database.</summary>
    public sealed class LayoutManager
    {
        private LayoutManager() { }

        public static LayoutManager Current { get; } = new LayoutManager();

        /// <summary>
        /// "Model" while model space is current, else the layout of the current paper space. Setting a paper-space
        /// layout gives its block the name *Paper_Space, the block that was current takes the layout's old name.
        /// </summary>
        public string CurrentLayout
        {
            get
            {
                Database db = WorkingDatabase();
                ObjectId space = db.CurrentSpaceId;
                return space.IsNull ? "" : ((Layout)((BlockTableRecord)space.GetObject(OpenMode.ForRead)).LayoutId.GetObject(OpenMode.ForRead)).LayoutName;
            }
            set
            {
                Database db = WorkingDatabase();
                var layouts = (DBDictionary)db.LayoutDictionaryId.GetObject(OpenMode.ForRead);
                if (!layouts.Contains(value)) throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, "No layout " + value);
                var layout = (Layout)layouts.GetAt(value).GetObject(OpenMode.ForRead);
                if (layout.ModelType)
                {
                    db.TileMode = true;
                    return;
                }
                var block = (BlockTableRecord)layout.BlockTableRecordId.GetObject(OpenMode.ForWrite);
                var blocks = (BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead);
                var current = blocks.Has(BlockTableRecord.PaperSpace)
                    ? (BlockTableRecord)blocks[BlockTableRecord.PaperSpace].GetObject(OpenMode.ForWrite) : null;
                if (current != null && current != block)
                {
                    current.Name = block.Name;
                    block.Name = BlockTableRecord.PaperSpace;
                }
                db.TileMode = false;
            }
        }

        private static Database WorkingDatabase() =>
            HostApplicationServices.WorkingDatabase ?? throw new Runtime.Exception(Runtime.ErrorStatus.NoDatabase);
    }

    /// <summary>Changes plot settings, checking devices, media and style tables against the host's lists.</summary>
    public sealed class PlotSettingsValidator
    {
        private PlotSettingsValidator() { }

        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        public StringCollection GetPlotDeviceList() => Collection(PlotDevices.DeviceNames());

        public StringCollection GetPlotStyleSheetList() => Collection(PlotDevices.StyleSheets());

        /// <summary>
        /// The plotSettings argument is ignored, so every device gets the same media list. The host
        /// returns the media of the settings' device.
        /// </summary>
        public StringCollection GetCanonicalMediaNameList(PlotSettings plotSettings) => Collection(PlotDevices.MediaNames());

        /// <summary>The lists are read from the folders each time they are asked for, so there is nothing to refresh.</summary>
        public void RefreshLists(PlotSettings plotSettings) { }

        /// <summary>Sets the device; a null media name keeps the current media when the device has it.</summary>
        public void SetPlotConfigurationName(PlotSettings plotSettings, string plotDeviceName, string mediaName)
        {
            string device = PlotDevices.DeviceNames().FirstOrDefault(d => string.Equals(d, plotDeviceName, StringComparison.OrdinalIgnoreCase))
                ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "No plot device " + plotDeviceName);
            Change(plotSettings).PlotConfigurationName = device;
            if (mediaName != null) SetCanonicalMediaName(plotSettings, mediaName);
            else if (!PlotDevices.IsMedia(plotSettings.CanonicalMediaName)) plotSettings.CanonicalMediaName = PlotDevices.DefaultMedia;
        }

        public void SetCanonicalMediaName(PlotSettings plotSettings, string mediaName)
        {
            if (!PlotDevices.IsMedia(mediaName))
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, plotSettings.PlotConfigurationName + " has no media " + mediaName);
            Change(plotSettings).CanonicalMediaName = mediaName;
        }

        public void SetPlotPaperUnits(PlotSettings plotSettings, PlotPaperUnit units) => Change(plotSettings).PlotPaperUnits = units;

        public void SetPlotWindowArea(PlotSettings plotSettings, Extents2d window) => Change(plotSettings).PlotWindowArea = window;

        public void SetPlotType(PlotSettings plotSettings, PlotType plotType) => Change(plotSettings).PlotType = plotType;

        public void SetUseStandardScale(PlotSettings plotSettings, bool useStandard) => Change(plotSettings).UseStandardScale = useStandard;

        public void SetStdScaleType(PlotSettings plotSettings, StdScaleType scaleType)
        {
            Change(plotSettings).StdScaleType = scaleType;
            plotSettings.UseStandardScale = true;
        }

        public void SetCustomPrintScale(PlotSettings plotSettings, CustomScale scale)
        {
            if (scale.Numerator <= 0 || scale.Denominator <= 0)
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "A plot scale must be positive.");
            Change(plotSettings).CustomPrintScale = scale;
            plotSettings.UseStandardScale = false;
        }

        public void SetPlotOrigin(PlotSettings plotSettings, Point2d origin) => Change(plotSettings).PlotOrigin = origin;

        public void SetPlotCentered(PlotSettings plotSettings, bool isCentered) => Change(plotSettings).PlotCentered = isCentered;

        public void SetPlotRotation(PlotSettings plotSettings, PlotRotation rotationType) => Change(plotSettings).PlotRotation = rotationType;

        public void SetCurrentStyleSheet(PlotSettings plotSettings, string styleSheetName)
        {
            string name = PlotDevices.StyleSheets().FirstOrDefault(s => string.Equals(s, styleSheetName, StringComparison.OrdinalIgnoreCase))
                ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "No plot style table " + styleSheetName);
            Change(plotSettings).CurrentStyleSheet = name;
        }

        private static PlotSettings Change(PlotSettings plotSettings)
        {
            plotSettings.CheckWrite();
            return plotSettings;
        }

        private static StringCollection Collection(System.Collections.Generic.IEnumerable<string> items)
        {
            var collection = new StringCollection();
            collection.AddRange(items.ToArray());
            return collection;
        }
    }
}
