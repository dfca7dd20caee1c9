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
        OpenForReadAndAllShare = 3,
    }

    public enum DwgVersion
    {
        Current = 0,
    }

    public partial class Database : IDisposable
    {
        private readonly Dictionary<long, DBObject> objects = new Dictionary<long, DBObject>();
        private long nextHandle = 1;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing) BuildDefaultDrawing();
        }

        public TransactionManager TransactionManager { get; }
        public string Filename { get; internal set; } = "";
        public bool IsDisposed { get; private set; }

        [Saved]
        public ObjectId BlockTableId { get; internal set; }
        [Saved]
        public ObjectId LayerTableId { get; internal set; }
        [Saved]
        public ObjectId TextStyleTableId { get; internal set; }
        [Saved]
        public ObjectId LinetypeTableId { get; internal set; }
        [Saved]
        public ObjectId ViewportTableId { get; internal set; }
        [Saved]
        public ObjectId NamedObjectsDictionaryId { get; internal set; }
        [Saved]
        public ObjectId LayoutDictionaryId { get; internal set; }
        [Saved]
        public ObjectId PlotStyleNameDictionaryId { get; internal set; }

        /// <summary>The current layer.</summary>
        public ObjectId Clayer { get; set; }
        /// <summary>The current text style.</summary>
        public ObjectId Textstyle { get; set; }
        public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;
        /// <summary>True while model space is the current space.</summary>
        public bool TileMode { get; set; } = true;
        /// <summary>True: colour-dependent plot styles (CTB); false: named plot styles (STB).</summary>
        public bool PlotStyleMode { get; set; } = true;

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

        /// <summary>The active viewport of model space.</summary>
        public ObjectId CurrentViewportTableRecordId =>
            (ViewportTableId.Target as ViewportTable)?.Find("*Active")?.ObjectId ?? ObjectId.Null;

        /// <summary>The box of model space's visible entities; (1e20, 1e20, 1e20) to (-1e20, -1e20, -1e20) when
        /// it has none.</summary>
        public Point3d Extmin => ModelExtents(true);

        public Point3d Extmax => ModelExtents(false);

        private Point3d ModelExtents(bool min)
        {
            var box = new Extents3d();
            bool any = false;
            foreach (Entity entity in ModelSpaceRecord?.Live ?? Enumerable.Empty<Entity>())
            {
                if (!entity.Visible) continue;
                try { box.AddExtents(entity.GeometricExtents); any = true; }
                catch (Runtime.Exception) { }
            }
            if (!any) return min ? new Point3d(1e20, 1e20, 1e20) : new Point3d(-1e20, -1e20, -1e20);
            return min ? box.MinPoint : box.MaxPoint;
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
            var viewports = new ViewportTable();
            ViewportTableId = AddObject(viewports, ObjectId.Null);
            viewports.Add(new ViewportTableRecord { Name = "*Active" });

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
            foreach (DBObject obj in objects.Values) obj.EndOpen();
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

        /// <summary>Writes the file; the database keeps the name it was read under (the plug-in checks that).</summary>
        public void SaveAs(string fileName, DwgVersion version) => DrawingFile.Save(this, fileName);

        /// <summary>The objects the database itself owns: the tables and the named objects dictionary.</summary>
        internal IEnumerable<ObjectId> TopLevelIds =>
            new[] { BlockTableId, LayerTableId, TextStyleTableId, LinetypeTableId, ViewportTableId, NamedObjectsDictionaryId };

        internal JObject WriteHeader()
        {
            var header = new JObject { ["NextHandle"] = nextHandle };
            DrawingFile.WriteProperties(this, header);
            return header;
        }

        internal void ReadHeader(JObject header)
        {
            nextHandle = Math.Max(nextHandle, (long)header["NextHandle"]);
            DrawingFile.ReadProperties(this, header);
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
        MicroInches = 8,
        Mils = 9,
        Yards = 10,
        Microns = 13,
        Decimeters = 14,
    }

    public partial class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }
}
