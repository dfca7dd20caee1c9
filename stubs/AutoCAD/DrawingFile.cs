// Stand-in for the CAD host's drawing file: the stand-in's own JSON format, read by Database.ReadDwgFile and
// written by SaveAs/Wblock. It is not the host's file format or code.
//
// A file is one JSON object:
//   { "format": "stand-in drawing", "version": 1,
//     "header": { "nextHandle": 42, "insunits": 4, "tileMode": true, "blockTable": 1, ... },
//     "objects": [ <object>, ... ] }          the objects the database owns: the tables and the named dictionary
// and each object is
//   { "type": "Line", "handle": 17, <its own properties>, "xdict": <object>, "items": [ <object>, ... ] }
// where "items" holds the objects it owns: a table its records, a block its entities in drawing order, a
// dictionary the objects of its entries (the entries themselves are [key, handle] pairs). Points are [x, y, z]
// arrays, ids are handles (0 for none).
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingFile
    {
        private const string Format = "stand-in drawing";

        public static void Save(Database db, string path)
        {
            var root = new JObject
            {
                ["format"] = Format,
                ["version"] = 1,
                ["header"] = db.WriteHeader(),
            };
            var top = new JArray();
            foreach (ObjectId id in db.TopLevelIds)
                if (id.Target != null && !id.Target.IsErased) top.Add(WriteTree(id.Target));
            root["objects"] = top;
            string full = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, root.ToString(Formatting.Indented));
        }

        public static void Load(Database db, string path)
        {
            JObject root;
            try
            {
                root = JObject.Parse(File.ReadAllText(path));
            }
            catch (JsonException e)
            {
                throw new Runtime.Exception(Runtime.ErrorStatus.DwgNeedsRecovery, e.Message);
            }
            if ((string)root["format"] != Format) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidDwgVersion, path);
            db.Clear();
            foreach (JObject o in (JArray)root["objects"]) ReadTree(db, o, ObjectId.Null);
            db.ReadHeader((JObject)root["header"]);
        }

        private static JObject WriteTree(DBObject obj)
        {
            JObject o = Snapshot(obj);
            o.Remove("erased");
            var items = new JArray();
            foreach (ObjectId id in obj.Owned)
                if (id.Target != null && !id.Target.IsErased) items.Add(WriteTree(id.Target));
            if (items.Count > 0) o["items"] = items;
            if (obj.ExtensionDictionary.Target is DBObject x && !x.IsErased) o["xdict"] = WriteTree(x);
            return o;
        }

        private static DBObject ReadTree(Database db, JObject o, ObjectId owner)
        {
            string typeName = (string)o["type"];
            Type type = typeof(DBObject).Assembly.GetType(typeof(DBObject).Namespace + "." + typeName);
            if (type == null || !typeof(DBObject).IsAssignableFrom(type) || type.IsAbstract)
                throw new Runtime.Exception(Runtime.ErrorStatus.WrongObjectType, typeName);
            var obj = (DBObject)Activator.CreateInstance(type, true);
            db.Register(obj, (long)o["handle"], owner);
            obj.Read(o);
            if (o["xdict"] is JObject x) obj.ExtensionDictionary = ReadTree(db, x, obj.ObjectId).ObjectId;
            if (o["items"] is JArray items)
                foreach (JObject item in items) obj.AddOwned(ReadTree(db, item, obj.ObjectId).ObjectId, item);
            return obj;
        }

        /// <summary>The object's own state (not what it owns).</summary>
        public static JObject Snapshot(DBObject obj)
        {
            var o = new JObject { ["type"] = obj.GetType().Name, ["handle"] = obj.ObjectId.HandleValue };
            obj.Write(o);
            if (obj.IsErased) o["erased"] = true;
            return o;
        }

        public static void Restore(DBObject obj, JObject o)
        {
            obj.Read(o);
            obj.IsErased = (bool?)o["erased"] ?? false;
        }

        public static JToken Json(Point3d p) => new JArray(p.X, p.Y, p.Z);
        public static JToken Json(Point2d p) => new JArray(p.X, p.Y);
        public static JToken Json(Vector3d v) => new JArray(v.X, v.Y, v.Z);
        public static JToken Json(ObjectId id) => id.IsNull ? 0 : id.HandleValue;

        public static Point3d Point(JToken t) =>
            t is JArray a ? new Point3d((double)a[0], (double)a[1], a.Count > 2 ? (double)a[2] : 0) : Point3d.Origin;

        public static Point2d Point2(JToken t) => t is JArray a ? new Point2d((double)a[0], (double)a[1]) : Point2d.Origin;

        public static Vector3d Vector(JToken t, Vector3d fallback) =>
            t is JArray a ? new Vector3d((double)a[0], (double)a[1], (double)a[2]) : fallback;

        public static ObjectId Id(Database db, JToken t)
        {
            long h = t == null || t.Type == JTokenType.Null ? 0 : (long)t;
            return h == 0 ? ObjectId.Null : new ObjectId(db, h);
        }
    }
}
