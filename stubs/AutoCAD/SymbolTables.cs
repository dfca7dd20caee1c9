// Stand-in for the CAD host's symbol tables (Autodesk.AutoCAD.DatabaseServices): block, layer, text style and
// line type tables and their records, written from the plug-in's callers. It is not the host's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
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

        public SymbolTable IncludingErased => this;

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
        public bool IsResolved => true;

        internal override void Write(JObject o) => o["name"] = Name;
        internal override void Read(JObject o) => Name = (string)o["name"];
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
        public bool IsLayout => Name != null && Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Name, ModelSpace, StringComparison.OrdinalIgnoreCase);
        public bool IsAnonymous => Name != null && Name.StartsWith("*") && !IsLayout;

        public ObjectId AppendEntity(Entity entity)
        {
            CheckWrite();
            if (Database == null) throw new Runtime.Exception(Runtime.ErrorStatus.NoDatabase);
            ObjectId id = Database.AddObject(entity, ObjectId);
            Entities.Add(id);
            return id;
        }

        internal IEnumerable<Entity> Live =>
            Entities.Select(id => id.Target as Entity).Where(e => e != null && !e.IsErased);

        internal override IEnumerable<ObjectId> Owned => Entities;
        internal override void AddOwned(ObjectId id, JObject data) => Entities.Add(id);

        internal override void Write(JObject o)
        {
            base.Write(o);
            o["origin"] = DrawingFile.Json(Origin);
            o["layout"] = DrawingFile.Json(LayoutId);
        }

        internal override void Read(JObject o)
        {
            base.Read(o);
            Origin = DrawingFile.Point(o["origin"]);
            LayoutId = DrawingFile.Id(Database, o["layout"]);
        }

        public IEnumerator<ObjectId> GetEnumerator() => Live.Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class LayerTableRecord : SymbolTableRecord { }

    public partial class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "";

        internal override void Write(JObject o)
        {
            base.Write(o);
            o["fileName"] = FileName;
        }

        internal override void Read(JObject o)
        {
            base.Read(o);
            FileName = (string)o["fileName"];
        }
    }

    public partial class LinetypeTableRecord : SymbolTableRecord { }
}
