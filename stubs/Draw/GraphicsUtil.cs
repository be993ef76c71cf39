// Stand-in for the framework's text drawing helper (Display.Basic.Draw.GraphicsUtil).
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Forms;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw {
	public static class GraphicsUtil {
		/// <summary>
		/// Draws the text into the area: first the background over the area (unless empty), then
		/// the text in the shadow colour one pixel down and right (unless empty), then the text.
		/// </summary>
		public static void DrawString(RenderEventArgs ev, Brush brush, Font font, string text, RectangleF area, StringFormat format, Color shadowColor, Color background) {
			Graphics g = ev.Graphics;
			if (!background.IsEmpty) {
				using (Brush back = new SolidBrush(background)) {
					g.FillRectangle(back, area);
				}
			}
			if (string.IsNullOrEmpty(text)) {
				return;
			}
			if (!shadowColor.IsEmpty) {
				using (Brush shadow = new SolidBrush(shadowColor)) {
					RectangleF shadowArea = area;
					shadowArea.Offset(1, 1);
					g.DrawString(text, font, shadow, shadowArea, format);
				}
			}
			g.DrawString(text, font, brush, area, format);
		}
	}
}
