// Stand-in for the framework's grey-level colour (Display.Basic.Draw.ColorGray).
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw {
	/// <summary>A grey level 0..255 and the opaque colour it stands for.</summary>
	public class ColorGray {
		private readonly byte level;

		private ColorGray(byte level) {
			this.level = level;
		}

		/// <summary>The grey of the given level, e.g. 128 gives RGB (128,128,128).</summary>
		public static ColorGray Level(byte level) {
			return new ColorGray(level);
		}

		public Color Color {
			get { return Color.FromArgb(255, level, level, level); }
		}
	}
}
