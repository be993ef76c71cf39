// Stand-in for the framework's GDI+ drawing helpers (Display.Basic.Draw.GdiGraphicsUtil).
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw {
	/// <summary>
	/// Drawing on a Graphics with float coordinates. Rectangles may have a negative width or height
	/// (they are normalised first); lines may carry markers at their ends.
	/// </summary>
	public static class GdiGraphicsUtil {
		public static void FillRectangle(Graphics g, Brush brush, float x, float y, float width, float height) {
			RectangleF r = Normalize(x, y, width, height);
			g.FillRectangle(brush, r.X, r.Y, r.Width, r.Height);
		}

		public static void DrawRectangle(Graphics g, Pen pen, float x, float y, float width, float height) {
			RectangleF r = Normalize(x, y, width, height);
			g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);
		}

		/// <summary>Draws a marker of the given size (pixels across) centred on the point.</summary>
		public static void DrawMarker(Graphics g, float size, Pen pen, Marker marker, PointF point) {
			DrawMarker(g, size, pen, marker, point, -90f);
		}

		/// <summary>
		/// The marker a GDI+ line cap stands for: ArrowAnchor is Arrow, RoundAnchor Dot,
		/// SquareAnchor FilledRectangle, DiamondAnchor FilledDiamond, Triangle Triangle; all other
		/// caps (Flat, Square, Round, NoAnchor, Custom) are None.
		/// </summary>
		public static Marker LineCapToMarker(LineCap cap) {
			switch (cap) {
				case LineCap.ArrowAnchor: return Marker.Arrow;
				case LineCap.RoundAnchor: return Marker.Dot;
				case LineCap.SquareAnchor: return Marker.FilledRectangle;
				case LineCap.DiamondAnchor: return Marker.FilledDiamond;
				case LineCap.Triangle: return Marker.Triangle;
				default: return Marker.None;
			}
		}

		public static void DrawLine(Graphics g, Pen pen, float x1, float y1, float x2, float y2) {
			g.DrawLine(pen, x1, y1, x2, y2);
		}

		/// <summary>
		/// Draws the line and a marker at each end; directed markers (arrows, triangles) point
		/// away from the line. The marker size is four pen widths, at least 6 pixels.
		/// </summary>
		public static void DrawLine(Graphics g, Pen pen, float x1, float y1, float x2, float y2, Marker startMarker, Marker endMarker) {
			g.DrawLine(pen, x1, y1, x2, y2);
			float size = Math.Max(pen.Width * 4, 6f);
			float angle = (float)(Math.Atan2(y2 - y1, x2 - x1) * 180.0 / Math.PI);
			DrawMarker(g, size, pen, startMarker, new PointF(x1, y1), angle + 180f);
			DrawMarker(g, size, pen, endMarker, new PointF(x2, y2), angle);
		}

		public static void FillPath(Graphics g, Brush brush, GraphicsPath path) {
			if (path.PointCount > 0) {
				g.FillPath(brush, path);
			}
		}

		public static void DrawPath(Graphics g, Pen pen, GraphicsPath path) {
			if (path.PointCount > 0) {
				g.DrawPath(pen, path);
			}
		}

		private static RectangleF Normalize(float x, float y, float width, float height) {
			if (width < 0) {
				x += width;
				width = -width;
			}
			if (height < 0) {
				y += height;
				height = -height;
			}
			return new RectangleF(x, y, width, height);
		}

		/// <summary>
		/// Draws a marker centred on the point; angle (degrees, GDI+ sense) is the direction a
		/// directed marker points to (-90 = up).
		/// </summary>
		private static void DrawMarker(Graphics g, float size, Pen pen, Marker marker, PointF point, float angle) {
			if (marker == Marker.None || size <= 0) {
				return;
			}
			float h = size / 2;
			GraphicsState state = g.Save();
			try {
				g.TranslateTransform(point.X, point.Y);
				g.RotateTransform(angle);
				using (Pen thin = new Pen(pen.Color, Math.Max(1f, pen.Width / 2)))
				using (Brush brush = new SolidBrush(pen.Color)) {
					// In the rotated frame the marker points along +x.
					if (marker == Marker.Arrow || marker == Marker.ARROWHEAD) {
						g.DrawLine(thin, 0, 0, -size, -h);
						g.DrawLine(thin, 0, 0, -size, h);
					} else if (marker == Marker.Triangle) {
						g.FillPolygon(brush, new[] { new PointF(h, 0), new PointF(-h, -h), new PointF(-h, h) });
					} else if (marker == Marker.Dot) {
						g.FillEllipse(brush, -h, -h, size, size);
					} else if (marker == Marker.Ring) {
						g.DrawEllipse(thin, -h, -h, size, size);
					} else if (marker == Marker.FilledRectangle || marker == Marker.FilledBox) {
						g.FillRectangle(brush, -h, -h, size, size);
					} else if (marker == Marker.FilledDiamond) {
						g.FillPolygon(brush, new[] { new PointF(h, 0), new PointF(0, -h), new PointF(-h, 0), new PointF(0, h) });
					} else if (marker == Marker.Cross) {
						g.DrawLine(thin, -h, 0, h, 0);
						g.DrawLine(thin, 0, -h, 0, h);
					} else if (marker == Marker.ClosedCross) {
						g.DrawLine(thin, -h, 0, h, 0);
						g.DrawLine(thin, 0, -h, 0, h);
						g.DrawEllipse(thin, -h, -h, size, size);
					}
				}
			} finally {
				g.Restore(state);
			}
		}
	}
}
