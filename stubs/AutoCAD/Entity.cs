// Stand-in for the CAD host's entities (Autodesk.AutoCAD.DatabaseServices.Entity): the base of everything drawn
// in a block, with its layer, colour, visibility and geometric extents, written from the plug-in's callers.
// Not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public Transparency Transparency { get; set; } = Transparency.ByLayer;
        public string PlotStyleName { get; set; } = "ByLayer";
        public bool Visible { get; set; } = true;

        [NotSaved]
        public short ColorIndex
        {
            get => Color.ColorIndex;
            set => Color = Color.FromColorIndex(value == 256 ? ColorMethod.ByLayer : value == 0 ? ColorMethod.ByBlock : ColorMethod.ByAci, value);
        }

        /// <summary>The block that holds the entity (model space, a paper space or a block definition).</summary>
        public ObjectId BlockId => OwnerId;

        /// <summary>The current layer of the database, by layer colour, and what each kind adds.</summary>
        public void SetDatabaseDefaults(Database database)
        {
            if (database?.Clayer.Target is LayerTableRecord layer) Layer = layer.Name;
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            SetKindDefaults(database);
        }

        public void SetDatabaseDefaults() => SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);

        internal virtual void SetKindDefaults(Database database) { }

        /// <summary>What an entity takes from the database it is added to (a text its style, when it has none); a
        /// copy's parts (attributes, vertices) become objects of their own there.</summary>
        internal virtual void Appended(Database database)
        {
            foreach (Entity part in Detached) Adopt(part);
            Detached.Clear();
        }

        /// <summary>The parts of a copy that is not in a database yet.</summary>
        internal List<Entity> Detached { get; private set; } = new List<Entity>();

        /// <summary>The entity's live parts: the owned objects in a database, else the copy's parts.</summary>
        internal IEnumerable<T> Parts<T>(IEnumerable<ObjectId> ids) where T : Entity =>
            Database == null ? Detached.OfType<T>() : ids.Select(id => id.Target).OfType<T>().Where(e => !e.IsErased);

        /// <summary>Takes a part of a copy as an owned object.</summary>
        internal virtual void Adopt(Entity part) { }

        /// <summary>Points of the entity, in the coordinates of its block, whose box is its extents (curves are
        /// sampled finely and include their exact extreme points).</summary>
        internal virtual IEnumerable<Point3d> Outline() => Enumerable.Empty<Point3d>();

        /// <summary>The entity's bounding box in the coordinates of its block.</summary>
        public virtual Extents3d GeometricExtents => ExtentsUnder(Matrix3d.Identity);

        /// <summary>The box of the entity's geometry after the transform (exact for straight geometry).</summary>
        internal Extents3d ExtentsUnder(Matrix3d transform)
        {
            var box = new Extents3d();
            bool any = false;
            foreach (Point3d p in Outline())
            {
                box.AddPoint(p.TransformBy(transform));
                any = true;
            }
            if (!any) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidExtents);
            return box;
        }

        /// <summary>Moves, rotates, mirrors or scales the entity's geometry.</summary>
        public void TransformBy(Matrix3d transform)
        {
            CheckWrite();
            Transform(transform);
        }

        internal virtual void Transform(Matrix3d transform) =>
            throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, GetType().Name);

        /// <summary>Adds the simpler entities this one breaks into; they are new and not in any database.</summary>
        public virtual void Explode(DBObjectCollection entitySet) =>
            throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, GetType().Name);

        /// <summary>A copy outside any database, with the same properties.</summary>
        public virtual object Clone()
        {
            var copy = (Entity)Activator.CreateInstance(GetType(), true);
            copy.Source = IdBase;
            copy.Read(DrawingFile.Snapshot(this));
            copy.Detached = Parts<Entity>(Owned).Select(part => (Entity)part.Clone()).ToList();
            return copy;
        }
    }

    /// <summary>Marks a property that is derived from others and so not written to the drawing file.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class NotSavedAttribute : Attribute { }

    /// <summary>Marks a property without a public setter that is written to the drawing file all the same.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class SavedAttribute : Attribute { }
}
