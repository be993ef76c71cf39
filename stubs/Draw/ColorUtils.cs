// Stand-in for the framework's colour helpers (Display.Basic.Draw.ColorUtils).
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw {
	public static class ColorUtils {
		/// <summary>True when red, green and blue are equal (the alpha is ignored).</summary>
		public static bool IsGray(Color color) {
			return color.R == color.G && color.G == color.B;
		}

		/// <summary>
		/// Black for a light colour and white for a dark one, judged by the luma
		/// 0.299 R + 0.587 G + 0.114 B against 128; the alpha is kept.
		/// </summary>
		public static Color Contrast(Color color) {
			double luma = 0.299 * color.R + 0.587 * color.G + 0.114 * color.B;
			return luma >= 128 ? Color.FromArgb(color.A, 0, 0, 0) : Color.FromArgb(color.A, 255, 255, 255);
		}

		/// <summary>
		/// The colour of a drop shadow that sets the given text colour off its background: the
		/// contrasting colour (black or white) at 60% of the text's opacity. An empty colour has
		/// no shadow.
		/// </summary>
		public static Color CreateShadowColor(Color color) {
			if (color.IsEmpty) {
				return Color.Empty;
			}
			Color contrast = Contrast(color);
			return Color.FromArgb(color.A * 3 / 5, contrast.R, contrast.G, contrast.B);
		}
	}
}
