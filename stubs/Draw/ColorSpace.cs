// Stand-in for the framework's quantised RGB colour space (Display.Basic.Draw.ColorSpace).
using System;
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw {
	/// <summary>
	/// A regular grid of colours with the given number of levels per channel, spread evenly over
	/// 0..255. ColorSpace(7, 6, 6) has 7 x 6 x 6 = 252 colours. Index = (r * greens + g) * blues + b,
	/// where r, g, b are level numbers.
	/// </summary>
	public class ColorSpace {
		private readonly int reds;
		private readonly int greens;
		private readonly int blues;

		public ColorSpace(int reds, int greens, int blues) {
			if (reds < 2 || greens < 2 || blues < 2) {
				throw new ArgumentException("a colour space needs at least two levels per channel");
			}
			this.reds = reds;
			this.greens = greens;
			this.blues = blues;
		}

		/// <summary>
		/// The colour at a palette index; indices past the last colour (e.g. 252..255 for 7,6,6)
		/// give black.
		/// </summary>
		public Color GetColorAt(int index) {
			if (index < 0 || index >= reds * greens * blues) {
				return Color.FromArgb(255, 0, 0, 0);
			}
			int b = index % blues;
			int g = (index / blues) % greens;
			int r = index / (blues * greens);
			return Color.FromArgb(255, LevelValue(r, reds), LevelValue(g, greens), LevelValue(b, blues));
		}

		/// <summary>The index of the nearest colour in the space.</summary>
		public int GetMapIndexFor(byte red, byte green, byte blue) {
			int r = NearestLevel(red, reds);
			int g = NearestLevel(green, greens);
			int b = NearestLevel(blue, blues);
			return (r * greens + g) * blues + b;
		}

		private static int LevelValue(int level, int levels) {
			return (int)Math.Round(level * 255.0 / (levels - 1));
		}

		private static int NearestLevel(byte value, int levels) {
			return (int)Math.Round(value * (levels - 1) / 255.0);
		}
	}
}
