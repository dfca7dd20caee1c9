// Stand-in for the CAD host's dictionaries (Autodesk.AutoCAD.DatabaseServices): named entries pointing at owned
// objects, written from the plug-in's callers. It is not the host's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        // Keys in the order they were set; lookups ignore case.
        private readonly List<DBDictionaryEntry> entries = new List<DBDictionaryEntry>();

        private IEnumerable<DBDictionaryEntry> Live =>
            entries.Where(e => e.Value.Target != null && !e.Value.Target.IsErased);

        public int Count => Live.Count();

        public bool Contains(string key) => Find(key) != null;
        public bool Contains(ObjectId id) => Live.Any(e => e.Value == id);

        public ObjectId GetAt(string key) =>
            Find(key)?.Value ?? throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, key);

        private DBDictionaryEntry? Find(string key) =>
            Live.Cast<DBDictionaryEntry?>().FirstOrDefault(e => string.Equals(e.Value.Key, key, StringComparison.OrdinalIgnoreCase));

        public ObjectId SetAt(string key, DBObject value)
        {
            CheckWrite();
            if (Database == null) throw new Runtime.Exception(Runtime.ErrorStatus.NoDatabase);
            ObjectId id = value.ObjectId.IsNull ? Database.AddObject(value, ObjectId) : value.ObjectId;
            entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
            entries.Add(new DBDictionaryEntry(key, id));
            return id;
        }

        /// <summary>
        /// Returns nothing in this stub, unlike AutoCAD's Remove(string), which returns the id of
        /// the entry it removed.
        /// </summary>
        public void Remove(string key)
        {
            CheckWrite();
            if (Find(key) == null) throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound, key);
            entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        internal override IEnumerable<ObjectId> Owned =>
            entries.Select(e => e.Value).Where(id => id.Target != null && id.Target.OwnerId == ObjectId);

        internal override void Write(JObject o)
        {
            var map = new JArray();
            foreach (DBDictionaryEntry e in entries) map.Add(new JArray(e.Key, e.Value.HandleValue));
            o["Entries"] = map;
        }

        internal override void Read(JObject o)
        {
            entries.Clear();
            foreach (JArray e in (JArray)o["Entries"])
                entries.Add(new DBDictionaryEntry((string)e[0], new ObjectId(Database, (long)e[1])));
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator() => Live.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
