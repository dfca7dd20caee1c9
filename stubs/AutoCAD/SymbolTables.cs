// Stand-in for the CAD host's symbol tables (Autodesk.AutoCAD.DatabaseServices): block, layer, text style and
// line type tables and their records, written from the plug-in's callers. It is not the host's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A table of named records; enumerating it gives the ids of the records not erased.</summary>
    public abstract partial class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<ObjectId> Items = new List<ObjectId>();

        internal IEnumerable<SymbolTableRecord> Records =>
            Items.Select(id => id.Target as SymbolTableRecord).Where(r => r != null && !r.IsErased);

        public bool Has(string name) => Find(name) != null;
        public bool Has(ObjectId id) => Records.Any(r => r.ObjectId == id);

        public ObjectId this[string name] =>
            Find(name)?.ObjectId ?? throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, name);

        internal SymbolTableRecord Find(string name) =>
            Records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public ObjectId Add(SymbolTableRecord record)
        {
            CheckWrite();
            if (Database == null) throw new Runtime.Exception(Runtime.ErrorStatus.NoDatabase);
            if (string.IsNullOrEmpty(record.Name) || Has(record.Name))
                throw new Runtime.Exception(Runtime.ErrorStatus.DuplicateKey, record.Name);
            ObjectId id = Database.AddObject(record, ObjectId);
            Items.Add(id);
            return id;
        }

        internal override IEnumerable<ObjectId> Owned => Items;
        internal override void AddOwned(ObjectId id, JObject data) => Items.Add(id);

        public IEnumerator<ObjectId> GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class SymbolTableRecord : DBObject
    {
        public virtual string Name { get; set; }
        public bool IsDependent => Name != null && Name.IndexOf('|') > 0;
    }

    public partial class BlockTable : SymbolTable { }

    public partial class LayerTable : SymbolTable { }

    public partial class TextStyleTable : SymbolTable { }

    public partial class LinetypeTable : SymbolTable { }

    /// <summary>A block: its entities in drawing order. Model space and each paper space are blocks too.</summary>
    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        internal readonly List<ObjectId> Entities = new List<ObjectId>();

        public Point3d Origin { get; set; }
        public ObjectId LayoutId { get; set; }

        /// <summary>The drawing an external reference shows; empty for any other block.</summary>
        public string PathName { get; set; } = "";
        public bool IsFromExternalReference => !string.IsNullOrEmpty(PathName);
        /// <summary>An overlaid (not attached) external reference.</summary>
        public bool IsFromOverlayReference { get; set; }
        /// <summary>A block whose references can show variants with their own properties.</summary>
        public bool IsDynamicBlock { get; set; }
        public bool IsLayout => Name != null && Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Name, ModelSpace, StringComparison.OrdinalIgnoreCase);

        public ObjectId AppendEntity(Entity entity)
        {
            CheckWrite();
            if (Database == null) throw new Runtime.Exception(Runtime.ErrorStatus.NoDatabase);
            ObjectId id = Database.AddObject(entity, ObjectId);
            Entities.Add(id);
            entity.Appended(Database);
            return id;
        }

        internal IEnumerable<Entity> Live =>
            Entities.Select(id => id.Target as Entity).Where(e => e != null && !e.IsErased);

        internal override IEnumerable<ObjectId> Owned => Entities;
        internal override void AddOwned(ObjectId id, JObject data) => Entities.Add(id);

        public IEnumerator<ObjectId> GetEnumerator() => Live.Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsOff { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public bool IsPlottable { get; set; } = true;
    }

    public partial class TextStyleTableRecord : SymbolTableRecord
    {
        /// <summary>The shape (SHX) or TrueType file of the style; empty when the face is given by Font.</summary>
        public string FileName { get; set; } = "";
        public string BigFontFileName { get; set; } = "";
        public FontDescriptor Font { get; set; } = new FontDescriptor("", false, false, 0, 0);
    }

    public partial class LinetypeTableRecord : SymbolTableRecord { }

    public partial class ViewportTable : SymbolTable { }

    /// <summary>What a view looks at: the view's centre and size in display coordinates, and its target, direction
    /// and twist.</summary>
    public abstract partial class AbstractViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 297;
        public double Width { get; set; } = 420;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
        public double ViewTwist { get; set; }
    }

    public partial class ViewportTableRecord : AbstractViewTableRecord { }

    public partial class ViewTableRecord : AbstractViewTableRecord { }
}
