// Stand-in for the framework's colour scale (Display.Basic.Draw.ColorScale).
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw {
	/// <summary>
	/// A colour map: colours set at positions on a domain (0..1 until ReScaleX), read back at any
	/// position by linear interpolation between the neighbouring points, in RGB or, for an HLS
	/// scale, in hue/lightness/saturation. Positions outside the points take the nearest end colour.
	/// </summary>
	public class ColorScale {
		private readonly bool isHLS;
		private readonly SortedList<float, Color> points = new SortedList<float, Color>();
		private float low = 0f;
		private float high = 1f;

		public ColorScale(bool isHLS) {
			this.isHLS = isHLS;
		}

		public string Name { get; set; }

		/// <summary>
		/// Sets a control point, or reads the interpolated colour; a scale without points gives
		/// Color.Empty.
		/// </summary>
		public Color this[float x] {
			get {
				int n = points.Count;
				if (n == 0) {
					return Color.Empty;
				}
				IList<float> keys = points.Keys;
				IList<Color> values = points.Values;
				if (x <= keys[0]) {
					return values[0];
				}
				if (x >= keys[n - 1]) {
					return values[n - 1];
				}
				int hi = 1;
				while (keys[hi] < x) {
					hi++;
				}
				float x0 = keys[hi - 1];
				float x1 = keys[hi];
				float t = (x - x0) / (x1 - x0);
				return isHLS ? InterpolateHLS(values[hi - 1], values[hi], t) : InterpolateRGB(values[hi - 1], values[hi], t);
			}
			set {
				points[x] = value;
			}
		}

		/// <summary>
		/// Maps the domain linearly onto newLow..newHigh, moving the points with it: a point at
		/// 0.5 of the 0..1 domain moves to 2047.5 by ReScaleX(0, 4095).
		/// </summary>
		public void ReScaleX(float newLow, float newHigh) {
			float span = high - low;
			List<KeyValuePair<float, Color>> old = new List<KeyValuePair<float, Color>>(points);
			points.Clear();
			foreach (KeyValuePair<float, Color> p in old) {
				float f = span == 0 ? 0 : (p.Key - low) / span;
				points[newLow + f * (newHigh - newLow)] = p.Value;
			}
			low = newLow;
			high = newHigh;
		}

		private static Color InterpolateRGB(Color c0, Color c1, float t) {
			return Color.FromArgb(
				Lerp(c0.A, c1.A, t), Lerp(c0.R, c1.R, t), Lerp(c0.G, c1.G, t), Lerp(c0.B, c1.B, t));
		}

		private static Color InterpolateHLS(Color c0, Color c1, float t) {
			float h0 = c0.GetHue();
			float h1 = c1.GetHue();
			float h = h0 + (h1 - h0) * t;
			float l = c0.GetBrightness() + (c1.GetBrightness() - c0.GetBrightness()) * t;
			float s = c0.GetSaturation() + (c1.GetSaturation() - c0.GetSaturation()) * t;
			Color rgb = new ColorHLS(h, l, s).Color;
			return Color.FromArgb(Lerp(c0.A, c1.A, t), rgb.R, rgb.G, rgb.B);
		}

		private static int Lerp(int a, int b, float t) {
			return (int)Math.Round(a + (b - a) * t);
		}
	}
}
