// Stand-in for the CAD host's drawing file: the stand-in's own JSON format, read by Database.ReadDwgFile and
// written by SaveAs/Wblock. It is not the host's file format or code.
//
// A file is one JSON object:
//   { "format": "stand-in drawing", "version": 1,
//     "header": { "NextHandle": 42, "Insunits": "Millimeters", "TileMode": true, "BlockTableId": 1, ... },
//     "objects": [ <object>, ... ] }          the objects the database owns: the tables and the named dictionary
// and each object is
//   { "type": "Line", "handle": 17, <its properties by their API names>, "items": [ <object>, ... ] }
// where "items" holds the objects it owns: a table its records, a block its entities in drawing order, a
// dictionary the objects of its entries (the entries themselves are [key, handle] pairs), a block reference its
// attributes, an old-style polyline its vertices. Points, vectors and scales are [x, y, z] arrays, ids are handles
// (0 for none), colours [method, index, red, green, blue], enums their names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.GraphicsInterface;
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

        /// <summary>Writes every property that has a public getter and setter (or is marked Saved) and is not
        /// marked NotSaved.</summary>
        public static void WriteProperties(object target, JObject o)
        {
            foreach (PropertyInfo p in Saved(target.GetType()))
            {
                JToken value = ToJson(p.GetValue(target, null));
                if (value != null) o[p.Name] = value;
            }
        }

        public static void ReadProperties(object target, JObject o)
        {
            Database db = target as Database ?? ((DBObject)target).IdBase;
            foreach (PropertyInfo p in Saved(target.GetType()))
            {
                if (!o.TryGetValue(p.Name, out JToken token)) continue;
                p.SetValue(target, FromJson(token, p.PropertyType, db), null);
            }
        }

        private static IEnumerable<PropertyInfo> Saved(Type type) =>
            type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 &&
                            (p.GetSetMethod() != null || p.GetCustomAttribute<SavedAttribute>() != null && p.GetSetMethod(true) != null) &&
                            p.GetCustomAttribute<NotSavedAttribute>() == null && Supported(p.PropertyType));

        private static bool Supported(Type t) =>
            t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(Point3d) || t == typeof(Point2d) ||
            t == typeof(Vector3d) || t == typeof(Scale3d) || t == typeof(ObjectId) || t == typeof(Color) ||
            t == typeof(Transparency) || t == typeof(FontDescriptor);

        private static JToken ToJson(object v)
        {
            switch (v)
            {
                case null: return JValue.CreateNull();
                case Point3d p: return Json(p);
                case Point2d p: return Json(p);
                case Vector3d p: return Json(p);
                case Scale3d s: return new JArray(s.X, s.Y, s.Z);
                case ObjectId id: return Json(id);
                case Color c: return c.ToJson();
                case Transparency t: return t.IsByLayer ? JValue.CreateNull() : new JValue(t.Alpha);
                case FontDescriptor f: return new JArray(f.TypeFace, f.Bold, f.Italic, f.CharacterSet, f.PitchAndFamily);
                case Enum e: return e.ToString();
                default: return new JValue(v);
            }
        }

        private static object FromJson(JToken t, Type type, Database db)
        {
            if (type == typeof(Point3d)) return Point(t);
            if (type == typeof(Point2d)) return Point2(t);
            if (type == typeof(Vector3d)) return Vector(t, Vector3d.ZAxis);
            if (type == typeof(Scale3d)) return new Scale3d((double)t[0], (double)t[1], (double)t[2]);
            if (type == typeof(ObjectId)) return Id(db, t);
            if (type == typeof(Color)) return Color.FromJson(t);
            if (type == typeof(Transparency)) return t.Type == JTokenType.Null ? Transparency.ByLayer : new Transparency((byte)t);
            if (type == typeof(FontDescriptor))
                return new FontDescriptor((string)t[0], (bool)t[1], (bool)t[2], (int)t[3], (int)t[4]);
            if (type.IsEnum) return Enum.Parse(type, (string)t);
            return t.Type == JTokenType.Null ? null : t.ToObject(type);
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
