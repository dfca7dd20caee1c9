// Stand-in for the CAD host's entities (Autodesk.AutoCAD.DatabaseServices.Entity): the base of everything drawn
// in a block, with its layer, colour and geometric extents, written from the plug-in's callers. Not the host's code.
using System;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract partial class Entity : DBObject
    {
        public string Layer { get; set; } = "0";

        /// <summary>The block that holds the entity (model space, a paper space or a block definition).</summary>
        public ObjectId BlockId => OwnerId;

        /// <summary>The entity's bounding box in the coordinates of its block.</summary>
        public virtual Extents3d GeometricExtents =>
            throw new Runtime.Exception(Runtime.ErrorStatus.InvalidExtents);

        /// <summary>Moves, rotates or scales the entity's geometry.</summary>
        public virtual void TransformBy(Matrix3d transform)
        {
            throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable);
        }

        internal override void Write(JObject o)
        {
            o["layer"] = Layer;
        }

        internal override void Read(JObject o)
        {
            Layer = (string)o["layer"] ?? "0";
        }
    }
}
