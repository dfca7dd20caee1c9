// Stand-in for the CAD host's collections and data records (Autodesk.AutoCAD.DatabaseServices): id and object
// collections, Xrecords with their result buffers of typed values, written from the plug-in's callers. It is not
// the host's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class ObjectIdCollection : System.Collections.ObjectModel.Collection<ObjectId>
    {
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) : base(ids.ToList()) { }
    }

    public partial class DBObjectCollection : System.Collections.ObjectModel.Collection<DBObject>, IDisposable
    {
        /// <summary>Disposes the objects that are not in a database.</summary>
        public void Dispose()
        {
            foreach (DBObject obj in this) if (obj.ObjectId.IsNull) obj.Dispose();
        }
    }

    /// <summary>Group codes of typed values (the ones the plug-in names).</summary>
    public enum DxfCode
    {
        Start = 0,
        Operator = -4,
    }

    public partial struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public partial class ResultBuffer : IEnumerable, IDisposable
    {
        private readonly List<TypedValue> values = new List<TypedValue>();

        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { this.values.AddRange(values); }

        public void Add(TypedValue value) => values.Add(value);
        public TypedValue[] AsArray() => values.ToArray();
        public IEnumerator GetEnumerator() => values.GetEnumerator();
        public void Dispose() { }

        /// <summary>Each value as [code, kind, value]; kind is the value's type, so it reads back as the same type.</summary>
        internal JArray ToJson() => new JArray(values.Select(v =>
        {
            switch (v.Value)
            {
                case ObjectId id: return new JArray(v.TypeCode, "id", DrawingFile.Json(id));
                case Point3d p: return new JArray(v.TypeCode, "point", DrawingFile.Json(p));
                case byte[] b: return new JArray(v.TypeCode, "bytes", Convert.ToBase64String(b));
                case null: return new JArray(v.TypeCode, "null", null);
                default: return new JArray(v.TypeCode, v.Value.GetType().Name, JToken.FromObject(v.Value));
            }
        }));

        internal static ResultBuffer FromJson(JArray array, Database db)
        {
            var buffer = new ResultBuffer();
            foreach (JArray v in array)
            {
                string kind = (string)v[1];
                object value =
                    kind == "id" ? DrawingFile.Id(db, v[2]) :
                    kind == "point" ? DrawingFile.Point(v[2]) :
                    kind == "bytes" ? Convert.FromBase64String((string)v[2]) :
                    kind == "null" ? null :
                    v[2].ToObject(Type.GetType("System." + kind) ?? typeof(string));
                buffer.Add(new TypedValue((short)v[0], value));
            }
            return buffer;
        }
    }

    /// <summary>A record of typed values kept in a dictionary.</summary>
    public partial class Xrecord : DBObject
    {
        private ResultBuffer data;

        /// <summary>A copy of the values (the caller disposes it); setting replaces them.</summary>
        public ResultBuffer Data
        {
            get => data == null ? null : new ResultBuffer(data.AsArray());
            set => data = value == null ? null : new ResultBuffer(value.AsArray());
        }

        internal override void Write(JObject o)
        {
            base.Write(o);
            if (data != null) o["Data"] = data.ToJson();
        }

        internal override void Read(JObject o)
        {
            base.Read(o);
            data = o["Data"] is JArray array ? ResultBuffer.FromJson(array, IdBase) : null;
        }
    }
}
