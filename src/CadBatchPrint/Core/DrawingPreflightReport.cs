/*
 * Holds counts gathered from a drawing before plotting (hidden and non-plotting layers, true
 * colors, missing named styles) and formats them as one multi-line block of display text.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace CadBatchPrint.Core
{
    public sealed class DrawingPreflightReport
    {
        public bool UsesColorDependentPlotStyles;
        public int OffLayerCount, FrozenLayerCount, NonPlottableLayerCount;
        public int TrueColorLayerCount, TrueColorEntityCount;
        public int MissingNamedPlotStyleCount;
        /// <summary>
        /// Gives the CTB label when color-dependent styles are in use and the STB label otherwise.
        /// </summary>
        public string PlotStyleModeName { get { return UsesColorDependentPlotStyles ? "CTB（颜色相关）" : "STB（命名样式）"; } }
        public string ToDisplayText()
        {
            return "打印样式模式：" + PlotStyleModeName +
                Environment.NewLine + "关闭图层：" + OffLayerCount +
                Environment.NewLine + "冻结图层：" + FrozenLayerCount +
                Environment.NewLine + "不可打印图层：" + NonPlottableLayerCount +
                Environment.NewLine + "真彩色图层：" + TrueColorLayerCount +
                Environment.NewLine + "真彩色实体：" + TrueColorEntityCount +
                Environment.NewLine + "缺失命名打印样式：" + MissingNamedPlotStyleCount;
        }
    }
}
