// Stand-in for the CAD host's drawing database (Autodesk.AutoCAD.DatabaseServices.Database), written from the
// plug-in's callers: objects in memory by handle, the symbol tables and dictionaries of a drawing, and the
// drawing file (JSON, see DrawingFile.cs). It is not the host's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum FileOpenMode
    {
        OpenForReadAndReadShare = 1,
        OpenForReadAndWriteNoShare = 2,
        OpenForReadAndAllShare = 3,
        OpenTryForReadShare = 4,
    }

    public enum DwgVersion
    {
        Current = 0,
        Newest = 0,
    }

    public partial class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long nextHandle = 1;

        public Database() : this(true, false) { }

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) BuildDefaultDrawing();
        }

        public TransactionManager TransactionManager { get; }
        public string Filename { get; internal set; } = "";
        public bool IsDisposed { get; private set; }

        public ObjectId BlockTableId { get; internal set; }
        public ObjectId LayerTableId { get; internal set; }
        public ObjectId TextStyleTableId { get; internal set; }
        public ObjectId LinetypeTableId { get; internal set; }
        public ObjectId NamedObjectsDictionaryId { get; internal set; }
        public ObjectId LayoutDictionaryId { get; internal set; }
        public ObjectId PlotStyleNameDictionaryId { get; internal set; }

        /// <summary>The current layer.</summary>
        public ObjectId Clayer { get; set; }
        /// <summary>The current text style.</summary>
        public ObjectId Textstyle { get; set; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        /// <summary>True while model space is the current space.</summary>
        public bool TileMode { get; set; } = true;
        /// <summary>False: colour-dependent plot styles (CTB); true: named plot styles (STB).</summary>
        public bool PlotStyleMode { get; set; }

        internal DBObject Lookup(long handle) => objects.TryGetValue(handle, out DBObject obj) ? obj : null;

        /// <summary>Gives a new object its handle and owner, and records it with the open transaction.</summary>
        internal ObjectId AddObject(DBObject obj, ObjectId owner)
        {
            if (!obj.ObjectId.IsNull) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "The object is already in a database.");
            long handle = nextHandle++;
            obj.ObjectId = new ObjectId(this, handle);
            obj.OwnerId = owner;
            objects[handle] = obj;
            obj.OpenedFor(OpenMode.ForWrite);
            TransactionManager.TopTransaction?.RecordCreated(obj);
            return obj.ObjectId;
        }

        /// <summary>Puts an object read from a file under its own handle.</summary>
        internal void Register(DBObject obj, long handle, ObjectId owner)
        {
            obj.ObjectId = new ObjectId(this, handle);
            obj.OwnerId = owner;
            objects[handle] = obj;
            nextHandle = Math.Max(nextHandle, handle + 1);
        }

        internal void RemoveObject(long handle) => objects.Remove(handle);

        internal void Clear()
        {
            objects.Clear();
            nextHandle = 1;
        }

        internal long NextHandle { get => nextHandle; set => nextHandle = value; }

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            if (objects.ContainsKey(objHandle.Value)) return new ObjectId(this, objHandle.Value);
            throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, objHandle.ToString());
        }

        public bool TryGetObjectId(Handle objHandle, out ObjectId id)
        {
            id = objects.ContainsKey(objHandle.Value) ? new ObjectId(this, objHandle.Value) : ObjectId.Null;
            return !id.IsNull;
        }

        internal T Get<T>(ObjectId id) where T : DBObject => id.Target as T;

        internal BlockTable Blocks => Get<BlockTable>(BlockTableId);

        internal BlockTableRecord ModelSpaceRecord => Blocks?.Find(BlockTableRecord.ModelSpace) as BlockTableRecord;

        /// <summary>Model space while TILEMODE is on, else the paper space of the current layout.</summary>
        public ObjectId CurrentSpaceId
        {
            get
            {
                if (TileMode || Blocks == null) return ModelSpaceRecord?.ObjectId ?? ObjectId.Null;
                return (Blocks.Find(BlockTableRecord.PaperSpace) ?? ModelSpaceRecord)?.ObjectId ?? ObjectId.Null;
            }
        }

        private void BuildDefaultDrawing()
        {
            var blocks = new BlockTable();
            BlockTableId = AddObject(blocks, ObjectId.Null);
            var layers = new LayerTable();
            LayerTableId = AddObject(layers, ObjectId.Null);
            var styles = new TextStyleTable();
            TextStyleTableId = AddObject(styles, ObjectId.Null);
            var linetypes = new LinetypeTable();
            LinetypeTableId = AddObject(linetypes, ObjectId.Null);
            foreach (string name in new[] { "ByBlock", "ByLayer", "Continuous" })
                linetypes.Add(new LinetypeTableRecord { Name = name });
            Clayer = layers.Add(new LayerTableRecord { Name = "0" });
            Textstyle = styles.Add(new TextStyleTableRecord { Name = "Standard", FileName = "txt.shx" });

            var named = new DBDictionary();
            NamedObjectsDictionaryId = AddObject(named, ObjectId.Null);
            var layouts = new DBDictionary();
            LayoutDictionaryId = named.SetAt("ACAD_LAYOUT", layouts);
            var plotStyles = new DBDictionary();
            PlotStyleNameDictionaryId = named.SetAt("ACAD_PLOTSTYLENAME", plotStyles);

            var model = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            blocks.Add(model);
            var paper = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
            blocks.Add(paper);
            CreateDefaultLayouts(layouts, model, paper);
            foreach (DBObject obj in objects.Values) obj.Closed();
        }

        /// <summary>Hangs the layouts "Model" and "Layout1" off the two spaces (written with the plot classes).</summary>
        partial void CreateDefaultLayouts(DBDictionary layouts, BlockTableRecord modelSpace, BlockTableRecord paperSpace);

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password) =>
            ReadDwgFile(fileName, FileShare.Read, allowCPConversion, password);

        public void ReadDwgFile(string fileName, FileShare share, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new Runtime.Exception(Runtime.ErrorStatus.FileNotFound, fileName);
            DrawingFile.Load(this, fileName);
            Filename = Path.GetFullPath(fileName);
        }

        /// <summary>The whole file is read by ReadDwgFile, so the file is never held open.</summary>
        public void CloseInput(bool closeFile) { }

        public void SaveAs(string fileName, DwgVersion version)
        {
            DrawingFile.Save(this, fileName);
            Filename = Path.GetFullPath(fileName);
        }

        /// <summary>The objects the database itself owns: the tables and the named objects dictionary.</summary>
        internal IEnumerable<ObjectId> TopLevelIds =>
            new[] { BlockTableId, LayerTableId, TextStyleTableId, LinetypeTableId, NamedObjectsDictionaryId };

        internal JObject WriteHeader() => new JObject
        {
            ["nextHandle"] = nextHandle,
            ["blockTable"] = DrawingFile.Json(BlockTableId),
            ["layerTable"] = DrawingFile.Json(LayerTableId),
            ["textStyleTable"] = DrawingFile.Json(TextStyleTableId),
            ["linetypeTable"] = DrawingFile.Json(LinetypeTableId),
            ["namedObjects"] = DrawingFile.Json(NamedObjectsDictionaryId),
            ["layouts"] = DrawingFile.Json(LayoutDictionaryId),
            ["plotStyleNames"] = DrawingFile.Json(PlotStyleNameDictionaryId),
            ["clayer"] = DrawingFile.Json(Clayer),
            ["textstyle"] = DrawingFile.Json(Textstyle),
            ["insunits"] = (int)Insunits,
            ["tileMode"] = TileMode,
            ["plotStyleMode"] = PlotStyleMode,
        };

        internal void ReadHeader(JObject h)
        {
            nextHandle = Math.Max(nextHandle, (long)h["nextHandle"]);
            BlockTableId = DrawingFile.Id(this, h["blockTable"]);
            LayerTableId = DrawingFile.Id(this, h["layerTable"]);
            TextStyleTableId = DrawingFile.Id(this, h["textStyleTable"]);
            LinetypeTableId = DrawingFile.Id(this, h["linetypeTable"]);
            NamedObjectsDictionaryId = DrawingFile.Id(this, h["namedObjects"]);
            LayoutDictionaryId = DrawingFile.Id(this, h["layouts"]);
            PlotStyleNameDictionaryId = DrawingFile.Id(this, h["plotStyleNames"]);
            Clayer = DrawingFile.Id(this, h["clayer"]);
            Textstyle = DrawingFile.Id(this, h["textstyle"]);
            Insunits = (UnitsValue)(int)h["insunits"];
            TileMode = (bool)h["tileMode"];
            PlotStyleMode = (bool)h["plotStyleMode"];
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    /// <summary>The drawing's insertion units (INSUNITS).</summary>
    public enum UnitsValue
    {
        Undefined = 0,
        Inches = 1,
        Feet = 2,
        Miles = 3,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6,
        Kilometers = 7,
    }

    public partial class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }
}
