/*
 * Describes a computed page in millimetres: its size, a scale from drawing units to paper with a
 * flag for estimates, and where the content and plot window rectangles fall on it.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CadBatchPrint.Core {
	public sealed class SheetLayoutGeometry {
		public double PageWidthMm { get; internal set; }

		public double PageHeightMm { get; internal set; }

		public double ScaleMmPerDrawingUnit { get; internal set; }

		public bool IsScaleEstimate { get; internal set; }

		public SheetLayoutRectangle ContentBounds { get; internal set; }

		public SheetLayoutRectangle PlotWindowBounds { get; internal set; }

		/// <summary>
		/// The 0.000001 tolerance keeps rounding noise from flagging content that sits exactly on
		/// an edge; LeftMm of -0.0000005 is not clipped.
		/// </summary>
		public bool ContentClipped {
			get {
				return ContentBounds.LeftMm < -0.000001
					|| ContentBounds.BottomMm < -0.000001
					|| ContentBounds.RightMm > PageWidthMm + 0.000001
					|| ContentBounds.TopMm > PageHeightMm + 0.000001;
			}
		}
	}

	public struct SheetLayoutRectangle {
		public double LeftMm;
		public double BottomMm;
		public double WidthMm;
		public double HeightMm;

		public double RightMm => LeftMm + WidthMm;
		public double TopMm => BottomMm + HeightMm;
	}
}
