// Stand-in for the CAD host's block references (Autodesk.AutoCAD.DatabaseServices.BlockReference): an insert of a
// block with position, rotation, scale, its attributes and dynamic properties, written from the plug-in's callers.
// It is not the host's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Newtonsoft.Json.Linq;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public partial class BlockReference : Entity
    {
        private ObjectId dynamicBlock;

        public BlockReference()
        {
            AttributeCollection = new AttributeCollection { Owner = this };
        }

        public BlockReference(Point3d position, ObjectId blockTableRecord) : this()
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId BlockTableRecord { get; set; }

        /// <summary>The dynamic block this reference shows a variant of; the block itself unless set.</summary>
        [NotSaved]
        public ObjectId DynamicBlockTableRecord
        {
            get => dynamicBlock.IsNull ? BlockTableRecord : dynamicBlock;
            set => dynamicBlock = value;
        }

        public bool IsDynamicBlock => DynamicBlockTableRecord.Target is BlockTableRecord block && block.IsDynamicBlock;

        /// <summary>
        /// Starts empty and takes whatever is added; in AutoCAD the properties are built from the
        /// dynamic block's parameters.
        /// </summary>
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection { get; } =
            new DynamicBlockReferencePropertyCollection();

        public AttributeCollection AttributeCollection { get; }

        /// <summary>The name of the block inserted.</summary>
        public string Name => (BlockTableRecord.Target as BlockTableRecord)?.Name ?? "";

        private BlockTableRecord Definition => BlockTableRecord.Target as BlockTableRecord;

        /// <summary>Block coordinates to the coordinates of the block the reference is in: the block's origin goes to
        /// Position, after scaling and rotating in the plane of Normal.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                Point3d origin = Definition?.Origin ?? Point3d.Origin;
                var scale = new Matrix3d(new double[] { ScaleFactors.X, 0, 0, 0, 0, ScaleFactors.Y, 0, 0, 0, 0, ScaleFactors.Z, 0, 0, 0, 0, 1 });
                return Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.PlaneToWorld(Normal) *
                       Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin) * scale *
                       Matrix3d.Displacement(Point3d.Origin - origin);
            }
        }

        /// <summary>What the reference shows: the block's entities (less its non-constant attribute templates) under
        /// the block transform, and its own attributes.</summary>
        internal override IEnumerable<Point3d> Outline()
        {
            var points = new List<Point3d>();
            BlockTableRecord block = Definition;
            if (block != null)
            {
                Matrix3d transform = BlockTransform;
                foreach (Entity entity in block.Live)
                {
                    if (entity is AttributeDefinition definition && !definition.Constant) continue;
                    points.AddRange(entity.Outline().Select(p => p.TransformBy(transform)));
                }
            }
            foreach (AttributeReference attribute in Attributes) points.AddRange(attribute.Outline());
            return points;
        }

        private IEnumerable<AttributeReference> Attributes => Parts<AttributeReference>(AttributeCollection.Ids);

        internal override void Transform(Matrix3d m)
        {
            Point3d origin = Definition?.Origin ?? Point3d.Origin;
            Matrix3d placed = m * BlockTransform * Matrix3d.Displacement(origin - Point3d.Origin);
            Vector3d z = Vector3d.ZAxis.TransformBy(placed);
            Vector3d normal = z.GetNormal();
            Matrix3d inPlane = Matrix3d.WorldToPlane(normal) * placed;
            Vector3d x = Vector3d.XAxis.TransformBy(inPlane), y = Vector3d.YAxis.TransformBy(inPlane);
            // A mirror shows as a negative X scale.
            double sign = x.X * y.Y - x.Y * y.X < 0 ? -1 : 1;
            Position = Point3d.Origin.TransformBy(placed);
            Normal = normal;
            Rotation = Math.Atan2(sign * x.Y, sign * x.X);
            ScaleFactors = new Scale3d(sign * x.Length, y.Length, z.Length);
            foreach (AttributeReference attribute in Attributes) attribute.Transform(m);
        }

        internal override void Adopt(Entity part) => AttributeCollection.AppendAttribute((AttributeReference)part);

        /// <summary>Copies of the block's entities (attribute templates included, nested references kept whole) under
        /// the block transform; the reference's own attributes are not part of it.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            BlockTableRecord block = Definition ?? throw new Runtime.Exception(Runtime.ErrorStatus.NullObjectId);
            Matrix3d transform = BlockTransform;
            foreach (Entity entity in block.Live)
            {
                var copy = (Entity)entity.Clone();
                copy.Transform(transform);
                entitySet.Add(copy);
            }
        }

        internal override IEnumerable<ObjectId> Owned => AttributeCollection.Ids;
        internal override void AddOwned(ObjectId id, JObject data) => AttributeCollection.Ids.Add(id);

        internal override void Write(JObject o)
        {
            base.Write(o);
            if (!dynamicBlock.IsNull) o["DynamicBlockTableRecord"] = DrawingFile.Json(dynamicBlock);
            if (DynamicBlockReferencePropertyCollection.Count > 0)
                o["DynamicProperties"] = new JArray(DynamicBlockReferencePropertyCollection.Select(p =>
                    new JArray(p.PropertyName, p.Value == null ? null : JToken.FromObject(p.Value))));
        }

        internal override void Read(JObject o)
        {
            base.Read(o);
            dynamicBlock = DrawingFile.Id(IdBase, o["DynamicBlockTableRecord"]);
            DynamicBlockReferencePropertyCollection.Clear();
            if (o["DynamicProperties"] is JArray properties)
                foreach (JArray p in properties)
                    DynamicBlockReferencePropertyCollection.Add(new DynamicBlockReferenceProperty((string)p[0], ((JValue)p[1]).Value));
        }
    }

    /// <summary>The ids of a block reference's attributes.</summary>
    public partial class AttributeCollection : IEnumerable
    {
        internal readonly List<ObjectId> Ids = new List<ObjectId>();
        internal BlockReference Owner;

        public int Count => Ids.Count(id => id.Target != null && !id.Target.IsErased);

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            BlockReference owner = Owner ?? throw new Runtime.Exception(Runtime.ErrorStatus.NoDatabase);
            owner.CheckWrite();
            if (owner.Database == null) throw new Runtime.Exception(Runtime.ErrorStatus.NoDatabase);
            ObjectId id = owner.Database.AddObject(attribute, owner.ObjectId);
            Ids.Add(id);
            attribute.Appended(owner.Database);
            return id;
        }

        public IEnumerator GetEnumerator() =>
            Ids.Where(id => id.Target != null && !id.Target.IsErased).ToList().GetEnumerator();
    }

    public partial class DynamicBlockReferenceProperty
    {
        public DynamicBlockReferenceProperty(string propertyName, object value)
        {
            PropertyName = propertyName;
            Value = value;
        }

        public string PropertyName { get; }
        /// <summary>
        /// Stores any value as given; in AutoCAD a read-only property refuses a new value, and an
        /// accepted one reshapes the reference.
        /// </summary>
        public object Value { get; set; }
    }

    public partial class DynamicBlockReferencePropertyCollection : System.Collections.ObjectModel.Collection<DynamicBlockReferenceProperty> { }
}
