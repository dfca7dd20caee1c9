// Stand-in for the CAD host's block write-out (Autodesk.AutoCAD.DatabaseServices.Database.Wblock): copies
// entities into a new drawing with the blocks, layers and text styles they use, written from the plug-in's
// callers. It is not the host's code.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class Database
    {
        /// <summary>A new drawing holding copies of the entities in its model space, moved so that the base point
        /// becomes its origin, with the blocks, layers and text styles they use.</summary>
        public Database Wblock(ObjectIdCollection outObjIds, Point3d basePoint)
        {
            var target = new Database(true, true) { Insunits = Insunits, PlotStyleMode = PlotStyleMode };
            foreach (DBObject obj in target.objects.Values) obj.OpenedFor(OpenMode.ForWrite);
            var copier = new Copier(this, target);
            Matrix3d move = Matrix3d.Displacement(Point3d.Origin - basePoint);
            foreach (ObjectId id in outObjIds)
            {
                if (!(id.Target is Entity entity) || entity.IsErased) continue;
                Entity copy = copier.Copy(entity);
                copy.Transform(move);
                target.ModelSpaceRecord.AppendEntity(copy);
            }
            foreach (DBObject obj in target.objects.Values) obj.EndOpen();
            return target;
        }

        /// <summary>Copies entities from one drawing into another, bringing the records their ids point at (by name)
        /// and the layers they name.</summary>
        private sealed class Copier
        {
            private readonly Database source, target;
            private readonly Dictionary<ObjectId, ObjectId> map = new Dictionary<ObjectId, ObjectId>();

            public Copier(Database source, Database target)
            {
                this.source = source;
                this.target = target;
            }

            /// <summary>A copy of the entity (and of its parts) whose ids point into the target.</summary>
            public Entity Copy(Entity entity)
            {
                var copy = (Entity)entity.Clone();
                Remap(copy);
                return copy;
            }

            private void Remap(Entity copy)
            {
                copy.Source = target;
                Layer(copy.Layer);
                foreach (PropertyInfo p in copy.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                    if (p.PropertyType == typeof(ObjectId) && p.CanRead && p.GetSetMethod() != null)
                        p.SetValue(copy, Bring((ObjectId)p.GetValue(copy, null)), null);
                foreach (Entity part in copy.Detached) Remap(part);
            }

            private void Layer(string name)
            {
                var layers = (LayerTable)target.LayerTableId.Target;
                if (string.IsNullOrEmpty(name) || layers.Has(name)) return;
                var original = (source.LayerTableId.Target as LayerTable)?.Find(name);
                if (original != null) Bring(original.ObjectId);
                else layers.Add(new LayerTableRecord { Name = name });
            }

            /// <summary>The target's record of the same name as the source record (copied over when missing).</summary>
            private ObjectId Bring(ObjectId id)
            {
                if (id.IsNull || id.Database != source || !(id.Target is SymbolTableRecord record)) return id.Database == target ? id : ObjectId.Null;
                if (map.TryGetValue(id, out ObjectId done)) return done;
                SymbolTable table = Table(record);
                if (table == null) return ObjectId.Null;
                SymbolTableRecord existing = table.Find(record.Name);
                if (existing != null) return map[id] = existing.ObjectId;
                var copy = (SymbolTableRecord)System.Activator.CreateInstance(record.GetType(), true);
                copy.Source = source;
                copy.Read(DrawingFile.Snapshot(record));
                copy.Source = null;
                ObjectId added = table.Add(copy);
                map[id] = added;
                if (record is BlockTableRecord block && copy is BlockTableRecord into)
                {
                    into.LayoutId = ObjectId.Null;
                    foreach (Entity entity in block.Live.ToList()) into.AppendEntity(Copy(entity));
                }
                return added;
            }

            private SymbolTable Table(SymbolTableRecord record)
            {
                ObjectId id = record is BlockTableRecord ? target.BlockTableId
                    : record is LayerTableRecord ? target.LayerTableId
                    : record is TextStyleTableRecord ? target.TextStyleTableId
                    : record is LinetypeTableRecord ? target.LinetypeTableId
                    : ObjectId.Null;
                return id.Target as SymbolTable;
            }
        }
    }
}
