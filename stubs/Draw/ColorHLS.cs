// Stand-in for the framework's hue/lightness/saturation colour (Display.Basic.Draw.ColorHLS).
using System;
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw {
	/// <summary>A colour given as hue (degrees), lightness and saturation (0..1).</summary>
	public struct ColorHLS {
		private readonly float hue;
		private readonly float lightness;
		private readonly float saturation;

		public ColorHLS(float hue, float lightness, float saturation) {
			this.hue = hue;
			this.lightness = lightness;
			this.saturation = saturation;
		}

		/// <summary>The opaque RGB colour, e.g. (0, 0.5, 1) is red and (120, 0.5, 1) green.</summary>
		public Color Color {
			get {
				float h = hue % 360f;
				if (h < 0) {
					h += 360f;
				}
				float l = Clamp01(lightness);
				float s = Clamp01(saturation);
				if (s == 0) {
					int g = (int)Math.Round(l * 255);
					return Color.FromArgb(255, g, g, g);
				}
				float q = l < 0.5f ? l * (1 + s) : l + s - l * s;
				float p = 2 * l - q;
				float hk = h / 360f;
				return Color.FromArgb(255,
					ToByte(HueToChannel(p, q, hk + 1f / 3f)),
					ToByte(HueToChannel(p, q, hk)),
					ToByte(HueToChannel(p, q, hk - 1f / 3f)));
			}
		}

		private static float HueToChannel(float p, float q, float t) {
			if (t < 0) {
				t += 1;
			}
			if (t > 1) {
				t -= 1;
			}
			if (t < 1f / 6f) {
				return p + (q - p) * 6 * t;
			}
			if (t < 0.5f) {
				return q;
			}
			if (t < 2f / 3f) {
				return p + (q - p) * (2f / 3f - t) * 6;
			}
			return p;
		}

		private static float Clamp01(float v) {
			return v < 0 ? 0 : (v > 1 ? 1 : v);
		}

		private static int ToByte(float v) {
			return (int)Math.Round(Clamp01(v) * 255);
		}
	}
}
