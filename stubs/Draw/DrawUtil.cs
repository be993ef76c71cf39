// Stand-in for the framework's pen and brush factory (Display.Basic.Draw.DrawUtil).
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw {
	/// <summary>Creates GDI+ pens and brushes; the caller owns (and should dispose) them.</summary>
	public static class DrawUtil {
		public static Pen CreatePen(Color color) {
			return new Pen(color);
		}

		public static Pen CreatePen(Color color, float width) {
			return new Pen(color, width);
		}

		public static Pen CreatePen(Color color, DashStyle dashStyle, float width) {
			Pen pen = new Pen(color, width);
			pen.DashStyle = dashStyle;
			return pen;
		}

		public static Brush CreateBrush(Color color) {
			return new SolidBrush(color);
		}

		/// <summary>
		/// A solid brush; a contrasted brush ignores the colour's transparency (alpha 255) so the
		/// graphics stand out from the image.
		/// </summary>
		public static Brush CreateBrush(Color color, bool contrasted) {
			if (contrasted && !color.IsEmpty) {
				color = Color.FromArgb(255, color.R, color.G, color.B);
			}
			return new SolidBrush(color);
		}
	}
}
