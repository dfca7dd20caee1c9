/*
 * Models the workbench's in-memory view: a source pairs an optional open AutoCAD document with its
 * persisted task state, and a sheet links one detected frame to its source and its own persisted
 * state.
 */
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using CadBatchPrint.Core;
using CadBatchPrint.Core.Frames;
using CadBatchPrint.Core.Pdf;
using CadBatchPrint.Core.Tasks;
using CadBatchPrint.Interop;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace CadBatchPrint.UI
{
    internal sealed class WorkbenchSource
    {
        internal Document LiveDocument;
        internal string DisplayPath
        {
            // Falls back to the display name when the original path is empty or whitespace.
            get { return String.IsNullOrWhiteSpace(State.OriginalPath) ? State.DisplayName : State.OriginalPath; }
        }
        /// <summary>
        /// Initialised inline so a new source starts with a non-null state.
        /// </summary>
        internal CadBatchPrint.Core.PrintTaskSource State = new CadBatchPrint.Core.PrintTaskSource();
    }

    internal sealed class WorkbenchSheet
    {
        internal WorkbenchSource Source;
        internal FrameCandidate Frame;
        internal PrintTaskSheet State;
    }
}
