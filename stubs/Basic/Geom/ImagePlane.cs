// Stand-in for the framework's Display.Basic.Geom.ImagePlane: a raster placed in patient space
// and the matrices from patient (world, mm) coordinates into it. Row vectors, as in Matrix3D.
using System;
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom {
	public class ImagePlane : IImagePlane {
		/// <summary>
		/// A plane with nothing known: undefined origin and axes, NaN spacing and thickness,
		/// empty size.
		/// </summary>
		public ImagePlane() {
			Origin = Point3F.Undefined;
			AxisX = Point3F.Undefined;
			AxisY = Point3F.Undefined;
			Thickness = float.NaN;
			CellWidth = float.NaN;
			CellHeight = float.NaN;
		}

		public ImagePlane(IImagePlane plane) : this() {
			if (plane != null) {
				Origin = plane.Origin;
				AxisX = plane.AxisX;
				AxisY = plane.AxisY;
				Size = plane.Size;
				Thickness = plane.Thickness;
				CellWidth = plane.CellWidth;
				CellHeight = plane.CellHeight;
			}
		}

		/// <summary>
		/// Centre of the first pixel, in mm.
		/// </summary>
		public Point3F Origin { get; set; }

		/// <summary>
		/// Direction of a row (increasing column index).
		/// </summary>
		public Point3F AxisX { get; set; }

		/// <summary>
		/// Direction of a column (increasing row index).
		/// </summary>
		public Point3F AxisY { get; set; }

		/// <summary>
		/// Columns and rows.
		/// </summary>
		public Size Size { get; set; }

		public float Thickness { get; set; }

		/// <summary>
		/// Distance between columns, in mm.
		/// </summary>
		public float CellWidth { get; set; }

		/// <summary>
		/// Distance between rows, in mm.
		/// </summary>
		public float CellHeight { get; set; }

		/// <summary>
		/// World (mm) to plane coordinates (mm): x along AxisX and y along AxisY from Origin, z
		/// along the normal AxisX x AxisY. The axes are normalised. Null when the origin or the
		/// axes are undefined, or the axes are zero or parallel.
		/// </summary>
		public Matrix3D WorldToPlane {
			get {
				if (Origin.IsUndefined || AxisX.IsUndefined || AxisY.IsUndefined) {
					return null;
				}
				Point3F ax = AxisX.AsUnitVector;
				Point3F ay = AxisY.AsUnitVector;
				Point3F n = Point3F.CrossProduct(ax, ay);
				if (n.Length < 1e-6f) {
					return null;
				}
				n = n.AsUnitVector;
				Point3F o = Origin;
				// Columns are the axes; row 3 translates by -origin.
				Matrix3D m = new Matrix3D(
					ax.X, ay.X, n.X, 0,
					ax.Y, ay.Y, n.Y, 0,
					ax.Z, ay.Z, n.Z, 0);
				m[3, 0] = -Point3F.DotProduct(o, ax);
				m[3, 1] = -Point3F.DotProduct(o, ay);
				m[3, 2] = -Point3F.DotProduct(o, n);
				return m;
			}
		}

		/// <summary>
		/// World (mm) to pixel coordinates of the plane: the first pixel's centre is (0, 0), x
		/// counts columns and y rows; z stays in mm along the normal. Null when WorldToPlane is
		/// null or the spacing is not a positive number.
		/// </summary>
		public Matrix3D WorldToPlanePixels {
			get {
				Matrix3D toPlane = WorldToPlane;
				if (toPlane == null || !(CellWidth > 0) || !(CellHeight > 0)) {
					return null;
				}
				Matrix3D scale = new Matrix3D(
					1 / CellWidth, 0, 0, 0,
					0, 1 / CellHeight, 0, 0,
					0, 0, 1, 0);
				return toPlane * scale;
			}
		}

		/// <summary>
		/// Width and height of the raster in mm (columns times CellWidth, rows times
		/// CellHeight).
		/// </summary>
		public SizeF SizeInMM {
			get { return new SizeF(Size.Width * CellWidth, Size.Height * CellHeight); }
		}

		public override string ToString() {
			return "ImagePlane[origin=" + Origin + ", x=" + AxisX + ", y=" + AxisY + ", size=" + Size.Width + "x" + Size.Height +
				", cell=" + CellWidth + "x" + CellHeight + ", thickness=" + Thickness + "]";
		}
	}
}
