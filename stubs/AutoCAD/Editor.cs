// Stand-in for the CAD host's command line (Autodesk.AutoCAD.EditorInput), written from the plug-in's callers:
// messages go to standard output, and each prompt is answered by the next typed input line (an empty line or the
// end of input cancels). Selections are computed from the document's database. It is not the host's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK,
        Cancel,
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status) { Status = status; }
        public PromptStatus Status { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value) : base(status) { Value = value; }
        public Point3d Value { get; }
    }

    public sealed class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status) { Value = value; }
        public SelectionSet Value { get; }
    }

    public sealed class PromptCornerOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint)
        {
            Message = message;
            BasePoint = basePoint;
        }

        public string Message { get; }
        public Point3d BasePoint { get; }
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
    }

    /// <summary>Which entities a selection keeps: type names (code 0), combined with -4 operators.</summary>
    public sealed class SelectionFilter
    {
        private readonly TypedValue[] values;

        public SelectionFilter(TypedValue[] value) { values = value ?? new TypedValue[0]; }

        internal bool Accepts(Entity entity)
        {
            int index = 0;
            return Evaluate(entity, ref index, "AND>");
        }

        // Every term up to the closing operator must hold ("AND>") or one of them ("OR>").
        private bool Evaluate(Entity entity, ref int index, string close)
        {
            bool any = false, all = true;
            while (index < values.Length)
            {
                TypedValue value = values[index++];
                string text = Convert.ToString(value.Value, CultureInfo.InvariantCulture) ?? "";
                bool result;
                if (value.TypeCode == (short)DxfCode.Operator)
                {
                    string op = text.Trim().ToUpperInvariant();
                    if (op == close) break;
                    if (op == "<OR") result = Evaluate(entity, ref index, "OR>");
                    else if (op == "<AND") result = Evaluate(entity, ref index, "AND>");
                    else if (op == "<NOT") result = !Evaluate(entity, ref index, "NOT>");
                    else throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown filter operator: " + text);
                }
                else if (value.TypeCode == (short)DxfCode.Start) result = Matches(DxfName(entity), text);
                else throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unsupported filter code: " + value.TypeCode);
                any |= result;
                all &= result;
            }
            return close == "OR>" ? any : all;
        }

        private static bool Matches(string name, string patterns) =>
            patterns.Split(',').Any(p => string.Equals(p.Trim(), name, StringComparison.OrdinalIgnoreCase) || p.Trim() == "*");

        private static readonly Dictionary<string, string> DxfNames = new Dictionary<string, string>
        {
            ["Polyline"] = "LWPOLYLINE", ["Polyline2d"] = "POLYLINE", ["Polyline3d"] = "POLYLINE",
            ["DBText"] = "TEXT", ["AttributeDefinition"] = "ATTDEF", ["AttributeReference"] = "ATTRIB",
            ["BlockReference"] = "INSERT",
        };

        /// <summary>The entity's type name as the drawing exchange format spells it (LINE, TEXT, INSERT...).</summary>
        internal static string DxfName(Entity entity) =>
            DxfNames.TryGetValue(entity.GetType().Name, out string name) ? name : entity.GetType().Name.ToUpperInvariant();
    }

    /// <summary>The entities a selection prompt picked, in the order picked.</summary>
    public sealed class SelectionSet
    {
        private readonly ObjectId[] ids;

        internal SelectionSet(ObjectId[] ids) { this.ids = ids; }

        public ObjectId[] GetObjectIds() => (ObjectId[])ids.Clone();
    }

    /// <summary>A document's command line.</summary>
    public sealed class Editor
    {
        private static readonly Queue<string> sent = new Queue<string>();

        internal Editor(Document document) { Document = document; }

        /// <summary>Where typed lines come from; the stand-in host sets it to its standard input.</summary>
        public static TextReader Input { get; set; } = Console.In;

        /// <summary>The next typed line: first what SendStringToExecute queued, then <see cref="Input"/>. Null at the end of input.</summary>
        public static string ReadLine() => sent.Count > 0 ? sent.Dequeue() : Input?.ReadLine();

        internal static void Send(string text)
        {
            string entry = "";
            foreach (char c in text ?? "")
            {
                if (c == ' ' || c == '\n' || c == '\r')
                {
                    sent.Enqueue(entry);
                    entry = "";
                }
                else if (c != '\u0003') entry += c;
            }
        }

        internal Document Document { get; }

        /// <summary>The user coordinate system: prompts return points in it.</summary>
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        public void WriteMessage(string message) => Console.Out.Write(message);

        /// <summary>
        /// Model space is current on the Model tab; the stand-in has no model space inside layout viewports, so on a
        /// layout there is none to enter.
        /// </summary>
        public void SwitchToModelSpace()
        {
            if (!Document.Database.TileMode)
                throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "There is no active model space viewport.");
        }

        /// <summary>Paper space is current on every layout; the Model tab has none.</summary>
        public void SwitchToPaperSpace()
        {
            if (Document.Database.TileMode)
                throw new Runtime.Exception(Runtime.ErrorStatus.NotApplicable, "Not allowed on the Model tab.");
        }

        /// <summary>A copy of what the active model-space viewport shows.</summary>
        public ViewTableRecord GetCurrentView()
        {
            var viewport = (ViewportTableRecord)Document.Database.CurrentViewportTableRecordId.GetObject(OpenMode.ForRead);
            return new ViewTableRecord
            {
                CenterPoint = viewport.CenterPoint, Height = viewport.Height, Width = viewport.Width,
                Target = viewport.Target, ViewDirection = viewport.ViewDirection, ViewTwist = viewport.ViewTwist,
            };
        }

        /// <summary>Makes the active model-space viewport show the view.</summary>
        public void SetCurrentView(ViewTableRecord value)
        {
            var viewport = (ViewportTableRecord)Document.Database.CurrentViewportTableRecordId.GetObject(OpenMode.ForWrite);
            viewport.CenterPoint = value.CenterPoint;
            viewport.Height = value.Height;
            viewport.Width = value.Width;
            viewport.Target = value.Target;
            viewport.ViewDirection = value.ViewDirection;
            viewport.ViewTwist = value.ViewTwist;
        }

        /// <summary>Nothing is drawn: regenerating and updating the screen have nothing to do.</summary>
        public void Regen() { }

        public void UpdateScreen() { }

        /// <summary>Would show the entities as picked (grips); nothing is drawn, so nothing is kept.</summary>
        public void SetImpliedSelection(ObjectId[] selectedObjects) { }

        /// <summary>Asks for a point, typed as x,y or x,y,z.</summary>
        public PromptPointResult GetPoint(string message)
        {
            while (true)
            {
                string line = Ask(message);
                if (line == null) return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
                if (TryParsePoint(line, out Point3d point)) return new PromptPointResult(PromptStatus.OK, point);
                WriteMessage("\nInvalid point.");
            }
        }

        /// <summary>Asks for the opposite corner of a rectangle that starts at the base point.</summary>
        public PromptPointResult GetCorner(PromptCornerOptions options) => GetPoint(options.Message);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        /// <summary>
        /// Asks for entities of the current space: ALL, or two corners "x1,y1 x2,y2" (left to right picks what lies
        /// inside, right to left what the window touches), or entity handles in hex. The filter drops the others.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            while (true)
            {
                string line = Ask(options?.MessageForAdding ?? "\nSelect objects: ");
                if (line == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                List<Entity> picked = Pick(line.Trim());
                if (picked == null)
                {
                    WriteMessage("\nInvalid selection.");
                    continue;
                }
                ObjectId[] ids = picked.Where(e => filter == null || filter.Accepts(e)).Select(e => e.ObjectId).Distinct().ToArray();
                WriteMessage("\n" + ids.Length + " found\n");
                if (ids.Length == 0) return new PromptSelectionResult(PromptStatus.Cancel, null);
                return new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
            }
        }

        // The entities the answer names, or null when it cannot be read.
        private List<Entity> Pick(string answer)
        {
            var space = Document.Database.CurrentSpaceId.GetObject(OpenMode.ForRead) as BlockTableRecord;
            List<Entity> entities = space == null ? new List<Entity>()
                : space.Cast<ObjectId>().Select(id => (Entity)id.GetObject(OpenMode.ForRead)).ToList();
            if (string.Equals(answer, "ALL", StringComparison.OrdinalIgnoreCase)) return entities;
            string[] parts = answer.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && TryParsePoint(parts[0], out Point3d a) && TryParsePoint(parts[1], out Point3d b))
            {
                Point3d p = a.TransformBy(CurrentUserCoordinateSystem), q = b.TransformBy(CurrentUserCoordinateSystem);
                bool crossing = b.X < a.X;
                double minX = Math.Min(p.X, q.X), maxX = Math.Max(p.X, q.X), minY = Math.Min(p.Y, q.Y), maxY = Math.Max(p.Y, q.Y);
                return entities.Where(e =>
                {
                    Extents3d box;
                    try { box = e.GeometricExtents; }
                    catch (Runtime.Exception) { return false; }
                    return crossing
                        ? box.MinPoint.X <= maxX && box.MaxPoint.X >= minX && box.MinPoint.Y <= maxY && box.MaxPoint.Y >= minY
                        : box.MinPoint.X >= minX && box.MaxPoint.X <= maxX && box.MinPoint.Y >= minY && box.MaxPoint.Y <= maxY;
                }).ToList();
            }
            var byHandle = new List<Entity>();
            foreach (string part in parts)
            {
                if (!long.TryParse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long handle)) return null;
                Entity entity = entities.FirstOrDefault(e => e.Handle.Value == handle);
                if (entity != null) byHandle.Add(entity);
            }
            return byHandle;
        }

        // Writes the prompt, reads the answer and echoes it; null when the answer is empty or input has ended.
        private string Ask(string message)
        {
            WriteMessage(message ?? "");
            string line = ReadLine();
            Console.Out.WriteLine(line ?? "");
            return string.IsNullOrWhiteSpace(line) ? null : line;
        }

        private static bool TryParsePoint(string text, out Point3d point)
        {
            point = Point3d.Origin;
            string[] parts = text.Trim().Split(',');
            var values = new double[3];
            if (parts.Length < 2 || parts.Length > 3) return false;
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }
    }
}
