// Stand-in for the CAD host's drawing-database API (Autodesk.AutoCAD.DatabaseServices): object ids, handles and
// the base of every database object, written from the plug-in's callers. It is not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
        ForNotify = 2,
    }

    /// <summary>A handle: a number unique inside one database, kept in the drawing file.</summary>
    public partial struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
        public override bool Equals(object obj) => obj is Handle h && h.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public static bool operator ==(Handle a, Handle b) => a.Value == b.Value;
        public static bool operator !=(Handle a, Handle b) => a.Value != b.Value;
    }

    /// <summary>An object id: the database plus the object's handle, so it stays the same while the drawing lives.</summary>
    public partial struct ObjectId : IComparable<ObjectId>
    {
        internal ObjectId(Database database, long handle)
        {
            Database = database;
            HandleValue = handle;
        }

        internal long HandleValue { get; }
        public Database Database { get; }
        public static ObjectId Null => default(ObjectId);
        public bool IsNull => Database == null || HandleValue == 0;
        public Handle Handle => new Handle(HandleValue);
        public bool IsValid => !IsNull && Database.Lookup(HandleValue) != null;
        public bool IsErased => IsValid && Database.Lookup(HandleValue).IsErased;
        internal DBObject Target => IsNull ? null : Database.Lookup(HandleValue);

        public DBObject GetObject(OpenMode mode) => GetObject(mode, false);

        public DBObject GetObject(OpenMode mode, bool openErased)
        {
            DBObject obj = Target;
            if (obj == null) throw new Runtime.Exception(Runtime.ErrorStatus.NullObjectId);
            if (obj.IsErased && !openErased) throw new Runtime.Exception(Runtime.ErrorStatus.WasErased);
            Transaction top = Database.TransactionManager.TopTransaction;
            if (top != null) return top.GetObject(this, mode, openErased);
            obj.OpenedFor(mode);
            return obj;
        }

        public int CompareTo(ObjectId other) => HandleValue.CompareTo(other.HandleValue);
        public override bool Equals(object obj) => obj is ObjectId id && id == this;
        public override int GetHashCode() => HandleValue.GetHashCode();
        public override string ToString() => "(" + HandleValue + ")";
        public static bool operator ==(ObjectId a, ObjectId b) =>
            (a.IsNull && b.IsNull) || (a.HandleValue == b.HandleValue && ReferenceEquals(a.Database, b.Database));
        public static bool operator !=(ObjectId a, ObjectId b) => !(a == b);
    }

    /// <summary>The base of every object in a drawing database.</summary>
    public abstract partial class DBObject : IDisposable
    {
        private bool writeEnabled;

        public ObjectId ObjectId { get; internal set; }
        public Database Database => ObjectId.Database;
        public Handle Handle => ObjectId.Handle;
        public ObjectId OwnerId { get; internal set; }
        public bool IsErased { get; internal set; }
        public bool IsWriteEnabled => writeEnabled || ObjectId.IsNull;

        internal void OpenedFor(OpenMode mode)
        {
            if (mode == OpenMode.ForWrite) writeEnabled = true;
        }

        internal void EndOpen()
        {
            writeEnabled = false;
        }

        public void UpgradeOpen()
        {
            Database?.TransactionManager.TopTransaction?.Record(this);
            writeEnabled = true;
        }

        public void Close() => EndOpen();

        public void Erase()
        {
            CheckWrite();
            IsErased = true;
        }

        protected internal void CheckWrite()
        {
            if (!IsWriteEnabled) throw new Runtime.Exception(Runtime.ErrorStatus.NotOpenForWrite);
        }

        /// <summary>Closes an object opened outside a transaction; one opened in a transaction stays open until
        /// the transaction ends.</summary>
        public void Dispose()
        {
            if (Database != null && Database.TransactionManager.TopTransaction == null) EndOpen();
        }

        /// <summary>For an object outside any database (a copy, an exploded part): the database its ids point into.</summary>
        internal Database Source { get; set; }

        internal Database IdBase => Database ?? Source;

        /// <summary>Writes the object's own state, for the drawing file and for undo on abort: every public
        /// property that can be read and set, and what a kind adds in its override.</summary>
        internal virtual void Write(JObject o) => DrawingFile.WriteProperties(this, o);

        /// <summary>Reads back what <see cref="Write"/> wrote.</summary>
        internal virtual void Read(JObject o) => DrawingFile.ReadProperties(this, o);

        /// <summary>The objects this one owns and writes nested inside it in the drawing file.</summary>
        internal virtual IEnumerable<ObjectId> Owned => Enumerable.Empty<ObjectId>();

        /// <summary>Takes back an owned object read from the drawing file.</summary>
        internal virtual void AddOwned(ObjectId id, JObject data) { }
    }
}
