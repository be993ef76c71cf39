// Stand-in for the framework's Display.Basic.Function.SampledFunction: a function y(x) given by
// samples sorted by x, evaluated by linear interpolation between them.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Function {
	public class SampledFunction {
		readonly List<PointF> samples = new List<PointF>();

		public SampledFunction() {
		}

		/// <summary>
		/// Setting adds the sample (x, value), replacing one with the same x. Getting
		/// interpolates linearly between the neighbouring samples and holds the first and last
		/// value beyond the ends; NaN without samples.
		/// </summary>
		public float this[float x] {
			get {
				int n = samples.Count;
				if (n == 0) {
					return float.NaN;
				}
				int i = Find(x);
				if (i >= 0) {
					return samples[i].Y;
				}
				i = ~i;
				if (i == 0) {
					return samples[0].Y;
				}
				if (i == n) {
					return samples[n - 1].Y;
				}
				PointF a = samples[i - 1], b = samples[i];
				return a.Y + (b.Y - a.Y) * (x - a.X) / (b.X - a.X);
			}
			set {
				int i = Find(x);
				if (i >= 0) {
					samples[i] = new PointF(x, value);
				} else {
					samples.Insert(~i, new PointF(x, value));
				}
			}
		}

		int Find(float x) {
			int lo = 0, hi = samples.Count - 1;
			while (lo <= hi) {
				int mid = (lo + hi) / 2;
				float mx = samples[mid].X;
				if (mx == x) {
					return mid;
				}
				if (mx < x) {
					lo = mid + 1;
				} else {
					hi = mid - 1;
				}
			}
			return ~lo;
		}

		/// <summary>
		/// Number of samples.
		/// </summary>
		public int Size {
			get { return samples.Count; }
		}

		/// <summary>
		/// A copy of the samples, sorted by x.
		/// </summary>
		public PointF[] Samples {
			get { return samples.ToArray(); }
		}

		public void Clear() {
			samples.Clear();
		}

		/// <summary>
		/// When set, a consumer combining this function with others should keep it separate and
		/// evaluate it late rather than merge its samples at once (worth it for many samples).
		/// </summary>
		public bool LazyMergePreferred { get; set; }

		public float MinimumX {
			get { return samples.Count == 0 ? float.NaN : samples[0].X; }
		}

		public float MaximumX {
			get { return samples.Count == 0 ? float.NaN : samples[samples.Count - 1].X; }
		}

		public float MinimumY {
			get {
				float min = float.NaN;
				foreach (PointF p in samples) {
					if (float.IsNaN(min) || p.Y < min) {
						min = p.Y;
					}
				}
				return min;
			}
		}

		public float MaximumY {
			get {
				float max = float.NaN;
				foreach (PointF p in samples) {
					if (float.IsNaN(max) || p.Y > max) {
						max = p.Y;
					}
				}
				return max;
			}
		}

		/// <summary>
		/// Maps the x of every sample linearly from [MinimumX, MaximumX] onto [low, high]. With
		/// a single sample it moves to low; without samples nothing changes.
		/// </summary>
		public void ReScaleX(float low, float high) {
			int n = samples.Count;
			if (n == 0) {
				return;
			}
			float min = MinimumX, max = MaximumX;
			for (int i = 0; i < n; i++) {
				float x = max == min ? low : low + (samples[i].X - min) * (high - low) / (max - min);
				samples[i] = new PointF(x, samples[i].Y);
			}
			if (high < low) {
				samples.Reverse();
			}
		}

		/// <summary>
		/// Equal when the other is a SampledFunction with the same samples.
		/// </summary>
		public override bool Equals(object obj) {
			SampledFunction other = obj as SampledFunction;
			if (other == null || other.samples.Count != samples.Count) {
				return false;
			}
			for (int i = 0; i < samples.Count; i++) {
				if (!samples[i].Equals(other.samples[i])) {
					return false;
				}
			}
			return true;
		}

		public override int GetHashCode() {
			int hash = samples.Count;
			foreach (PointF p in samples) {
				hash = hash * 31 + p.GetHashCode();
			}
			return hash;
		}

		public override string ToString() {
			return "SampledFunction[" + samples.Count + " samples" +
				(samples.Count > 0 ? ", x " + MinimumX + ".." + MaximumX + ", y " + MinimumY + ".." + MaximumY : "") + "]";
		}
	}
}
