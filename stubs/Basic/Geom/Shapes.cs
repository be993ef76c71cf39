// Stand-in for the framework's Display.Basic.Geom 2D/3D helpers: LineF (a line segment),
// Util2D (PointF arithmetic, also as extension methods, and box connection points), Util3D and
// RectangleFList (a set of regions that must not overlap).
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom {
	/// <summary>
	/// A line segment from (X1, Y1) to (X2, Y2).
	/// </summary>
	public struct LineF {
		public LineF(PointF p1, PointF p2) {
			X1 = p1.X;
			Y1 = p1.Y;
			X2 = p2.X;
			Y2 = p2.Y;
		}

		public float X1 { get; set; }
		public float Y1 { get; set; }
		public float X2 { get; set; }
		public float Y2 { get; set; }

		public PointF P1 {
			get { return new PointF(X1, Y1); }
		}

		public PointF P2 {
			get { return new PointF(X2, Y2); }
		}

		public PointF Center {
			get { return new PointF((X1 + X2) / 2, (Y1 + Y2) / 2); }
		}

		/// <summary>
		/// The length. Setting it keeps the centre and the direction; a segment of length 0 has
		/// no direction and stays as it is.
		/// </summary>
		public float Size {
			get {
				double dx = X2 - X1, dy = Y2 - Y1;
				return (float)Math.Sqrt(dx * dx + dy * dy);
			}
			set {
				float length = Size;
				if (length == 0) {
					return;
				}
				PointF c = Center;
				float f = value / length / 2;
				float hx = (X2 - X1) * f, hy = (Y2 - Y1) * f;
				X1 = c.X - hx;
				Y1 = c.Y - hy;
				X2 = c.X + hx;
				Y2 = c.Y + hy;
			}
		}

		public override string ToString() {
			return "LineF[" + P1 + " - " + P2 + "]";
		}
	}

	public static class Util2D {
		/// <summary>
		/// A point with NaN coordinates, standing for "not set".
		/// </summary>
		public static readonly PointF NaNPointF = new PointF(float.NaN, float.NaN);

		public static PointF Add(this PointF a, PointF b) {
			return new PointF(a.X + b.X, a.Y + b.Y);
		}

		public static PointF Subtract(this PointF a, PointF b) {
			return new PointF(a.X - b.X, a.Y - b.Y);
		}

		/// <summary>
		/// Where a line from the centre of the rectangle towards p leaves the rectangle, i.e.
		/// the point at which a connector from p should meet the box. The rectangle may have
		/// negative width or height. When p lies inside, the centre is returned.
		/// </summary>
		public static PointF GetConnectionPoint(RectangleF rect, PointF p) {
			float left = Math.Min(rect.Left, rect.Right), right = Math.Max(rect.Left, rect.Right);
			float top = Math.Min(rect.Top, rect.Bottom), bottom = Math.Max(rect.Top, rect.Bottom);
			PointF c = new PointF((left + right) / 2, (top + bottom) / 2);
			float dx = p.X - c.X, dy = p.Y - c.Y;
			float hw = (right - left) / 2, hh = (bottom - top) / 2;
			if (Math.Abs(dx) <= hw && Math.Abs(dy) <= hh) {
				return c;
			}
			// The smallest scale at which (dx, dy) reaches a side.
			float tx = dx != 0 ? hw / Math.Abs(dx) : float.PositiveInfinity;
			float ty = dy != 0 ? hh / Math.Abs(dy) : float.PositiveInfinity;
			float t = Math.Min(tx, ty);
			return new PointF(c.X + dx * t, c.Y + dy * t);
		}
	}

	public static class Util3D {
		/// <summary>
		/// The outer (cross) product a x b.
		/// </summary>
		public static Point3F OutVector(Point3F a, Point3F b) {
			return Point3F.CrossProduct(a, b);
		}
	}

	/// <summary>
	/// Regions already taken, e.g. by text labels.
	/// </summary>
	public class RectangleFList {
		readonly List<RectangleF> rectangles = new List<RectangleF>();

		/// <summary>
		/// True when r intersects any region in the list.
		/// </summary>
		public bool Overlaps(RectangleF r) {
			foreach (RectangleF taken in rectangles) {
				if (taken.IntersectsWith(r)) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Adds r unless it overlaps a region already in the list; tells whether it was added.
		/// </summary>
		public bool AddRectWithoutOverlap(RectangleF r) {
			if (Overlaps(r)) {
				return false;
			}
			rectangles.Add(r);
			return true;
		}
	}
}
