// Stand-in for the framework's image orientation (Display.Model.Orientation): a rotation followed
// by an optional horizontal mirror. It lives in Display.Model because an Orientation in
// Display.Basic would clash with System.Windows.Forms.Orientation in src/Chart/ChartAxis.cs.
using System;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Model {
	/// <summary>
	/// The image is first turned by the rotation in degrees clockwise (kept in [0..360)), then
	/// mirrored left-right when flipped.
	/// </summary>
	public class Orientation {
		private float rotation;
		private bool flipped;

		/// <summary>Turned by degrees, counter-clockwise when counterClockwise is set.</summary>
		public Orientation(float degrees, bool counterClockwise) {
			rotation = Normalize(counterClockwise ? -degrees : degrees);
		}

		/// <summary>Mirrors the oriented image left-right (a second call undoes it).</summary>
		public void MirrorHorizontal() {
			flipped = !flipped;
		}

		private static float Normalize(float degrees) {
			float result = degrees % 360f;
			if (result < 0) {
				result += 360f;
			}
			return result;
		}

		public override bool Equals(object obj) {
			Orientation other = obj as Orientation;
			return other != null && other.flipped == flipped && Math.Abs(other.rotation - rotation) < 0.0001f;
		}

		public override int GetHashCode() {
			return (int)Math.Round(rotation * 1000) ^ (flipped ? 1 << 30 : 0);
		}

		public override string ToString() {
			return "Orientation(" + rotation + " cw" + (flipped ? ", flipped" : "") + ")";
		}
	}
}
