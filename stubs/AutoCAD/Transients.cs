// Stand-in for the CAD host's transient graphics (Autodesk.AutoCAD.GraphicsInterface), written from the plug-in's
// callers: temporary entities drawn over the drawing without being added to it. The stand-in host draws nothing,
// so it only keeps which entities are shown, in which sub-drawing mode. It is not the host's code.
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum TransientDrawingMode
    {
        DirectShortTerm,
        DirectTopmost,
    }

    public sealed class TransientManager
    {
        private readonly List<(Entity Entity, TransientDrawingMode Mode, int SubMode)> shown = new List<(Entity, TransientDrawingMode, int)>();

        private TransientManager() { }

        public static TransientManager CurrentTransientManager { get; } = new TransientManager();

        /// <summary>Writes into <paramref name="subDrawingMode"/> a sub-mode no transient of that mode uses; returns 0 when none is free.</summary>
        public int GetFreeSubDrawingMode(TransientDrawingMode mode, IntegerCollection viewportNumbers, ref int subDrawingMode)
        {
            int free = 1;
            while (shown.Any(s => s.Mode == mode && s.SubMode == free)) free++;
            subDrawingMode = free;
            return free;
        }

        public bool AddTransient(Entity drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers)
        {
            if (shown.Any(s => s.Entity == drawable)) return false;
            shown.Add((drawable, mode, subDrawingMode));
            return true;
        }

        public bool EraseTransient(Entity drawable, IntegerCollection viewportNumbers) => shown.RemoveAll(s => s.Entity == drawable) > 0;
    }
}
