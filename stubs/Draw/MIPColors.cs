// Stand-in for the framework's standard colours (Display.Basic.Draw.MIPColors).
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw {
	public static class MIPColors {
		/// <summary>Default colour of graphic layers that carry no colour of their own.</summary>
		public static Color GFX_DEFAULT {
			get { return Color.Yellow; }
		}

		/// <summary>
		/// A new spectrum colour scale on 0..1: black, blue, cyan, green, yellow, red, white at
		/// equal steps. Each read gives a fresh scale, so callers may change theirs.
		/// </summary>
		public static ColorScale SPECTRUM_SCALE {
			get {
				ColorScale scale = new ColorScale(false);
				scale.Name = "Spectrum";
				Color[] colors = { Color.Black, Color.Blue, Color.Cyan, Color.Lime, Color.Yellow, Color.Red, Color.White };
				for (int i = 0; i < colors.Length; i++) {
					scale[i / (float)(colors.Length - 1)] = colors[i];
				}
				return scale;
			}
		}
	}
}
