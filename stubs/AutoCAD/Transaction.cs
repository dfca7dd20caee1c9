// Stand-in for the CAD host's transactions (Autodesk.AutoCAD.DatabaseServices), written from the plug-in's
// callers: objects opened for write are recorded and restored on Abort, new objects removed. Not the host's code.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class TransactionManager
    {
        private readonly List<Transaction> stack = new List<Transaction>();

        internal TransactionManager(Database database)
        {
            Database = database;
        }

        internal Database Database { get; }
        public Transaction TopTransaction => stack.Count == 0 ? null : stack[stack.Count - 1];

        public Transaction StartTransaction()
        {
            var t = new Transaction(this);
            stack.Add(t);
            return t;
        }

        /// <summary>
        /// This stub pushes an open-close transaction onto the same stack as ordinary ones, so
        /// TopTransaction can return it and it nests like them, unlike AutoCAD, which keeps an
        /// OpenCloseTransaction off the manager's transaction stack.
        /// </summary>
        public OpenCloseTransaction StartOpenCloseTransaction()
        {
            var t = new OpenCloseTransaction(this);
            stack.Add(t);
            return t;
        }

        internal void End(Transaction t, bool commit)
        {
            int index = stack.LastIndexOf(t);
            if (index < 0) return;
            // Transactions started inside this one and left open end with it.
            for (int i = stack.Count - 1; i > index; i--) stack[i].Abort();
            stack.RemoveAt(index);
            Transaction outer = TopTransaction;
            if (commit && outer != null) outer.TakeOver(t);
        }

    }

    public partial class Transaction : IDisposable
    {
        // The state of each object before this transaction changed it (null for an object it created).
        private readonly Dictionary<long, JObject> before = new Dictionary<long, JObject>();
        private readonly List<DBObject> opened = new List<DBObject>();
        private bool ended;

        internal Transaction(TransactionManager manager)
        {
            TransactionManager = manager;
        }

        public TransactionManager TransactionManager { get; }
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false, false);
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

        /// <summary>
        /// This stub ignores forceOpenOnLockedLayer and has no locked-layer check, so opening for
        /// write succeeds on a locked layer, unlike AutoCAD, which throws OnLockedLayer unless that
        /// flag is true.
        /// </summary>
        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (ended) throw new InvalidOperationException("The transaction has ended.");
            if (id.IsNull) throw new Runtime.Exception(Runtime.ErrorStatus.NullObjectId);
            DBObject obj = id.Target;
            if (obj == null) throw new Runtime.Exception(Runtime.ErrorStatus.NullObjectId);
            if (obj.IsErased && !openErased) throw new Runtime.Exception(Runtime.ErrorStatus.WasErased);
            if (mode == OpenMode.ForWrite) Record(obj);
            obj.OpenedFor(mode);
            opened.Add(obj);
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.ObjectId.IsNull) return;
            if (add)
            {
                if (!before.ContainsKey(obj.ObjectId.HandleValue)) before[obj.ObjectId.HandleValue] = null;
                opened.Add(obj);
            }
            else
            {
                obj.Database.RemoveObject(obj.ObjectId.HandleValue);
            }
        }

        /// <summary>Keeps the state an object had before its first change in this transaction.</summary>
        internal void Record(DBObject obj)
        {
            long h = obj.ObjectId.HandleValue;
            if (h == 0 || before.ContainsKey(h)) return;
            before[h] = DrawingFile.Snapshot(obj);
        }

        internal void RecordCreated(DBObject obj)
        {
            before[obj.ObjectId.HandleValue] = null;
            opened.Add(obj);
        }

        internal void TakeOver(Transaction inner)
        {
            foreach (var pair in inner.before)
                if (!before.ContainsKey(pair.Key)) before[pair.Key] = pair.Value;
            opened.AddRange(inner.opened);
        }

        public virtual void Commit()
        {
            if (ended) throw new InvalidOperationException("The transaction has ended.");
            Finish(true);
        }

        public virtual void Abort()
        {
            if (ended) return;
            Database db = TransactionManager.Database;
            foreach (var pair in before)
            {
                DBObject obj = db.Lookup(pair.Key);
                if (obj == null) continue;
                if (pair.Value == null) db.RemoveObject(pair.Key);
                else DrawingFile.Restore(obj, pair.Value);
            }
            Finish(false);
        }

        private void Finish(bool commit)
        {
            ended = true;
            TransactionManager.End(this, commit);
            if (TransactionManager.TopTransaction == null)
                foreach (DBObject obj in opened) obj.EndOpen();
        }

        public void Dispose()
        {
            if (!ended) Abort();
        }
    }

    public partial class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(TransactionManager manager) : base(manager) { }
    }
}
