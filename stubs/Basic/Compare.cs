// Stand-in for the framework's Display.Basic.Compare: null-safe equality helpers, float comparison
// with a small relative tolerance, and element-wise comparison of arrays and lists.
using System;
using System.Collections;
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic {
	public static class Compare {
		const float FloatTolerance = 1e-6f;
		const double DoubleTolerance = 1e-12;

		/// <summary>
		/// Equal when both are NaN, exactly equal, or within a relative tolerance of 1e-6.
		/// A comparison with 0 is therefore exact.
		/// </summary>
		public static bool Equals(float a, float b) {
			return Floats(a, b) == 0;
		}

		public static bool Equals(double a, double b) {
			if (a == b || (double.IsNaN(a) && double.IsNaN(b))) {
				return true;
			}
			if (double.IsNaN(a) || double.IsNaN(b) || double.IsInfinity(a) || double.IsInfinity(b)) {
				return false;
			}
			return Math.Abs(a - b) <= DoubleTolerance * Math.Max(Math.Abs(a), Math.Abs(b));
		}

		/// <summary>
		/// Orders two floats with the tolerance of Equals(float,float): 0 when equal, otherwise
		/// -1 or 1. NaN sorts below every number.
		/// </summary>
		public static int Floats(float a, float b) {
			if (a == b || (float.IsNaN(a) && float.IsNaN(b))) {
				return 0;
			}
			if (float.IsNaN(a)) {
				return -1;
			}
			if (float.IsNaN(b)) {
				return 1;
			}
			if (!float.IsInfinity(a) && !float.IsInfinity(b) &&
				Math.Abs(a - b) <= FloatTolerance * Math.Max(Math.Abs(a), Math.Abs(b))) {
				return 0;
			}
			return a < b ? -1 : 1;
		}

		/// <summary>
		/// Points are equal when both coordinates differ by at most the tolerance.
		/// </summary>
		public static bool Equals(PointF a, PointF b, float tolerance) {
			return Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= tolerance;
		}

		/// <summary>
		/// Null-safe equality. Arrays and lists are compared element by element, in order,
		/// and nested arrays recursively; floats and doubles use the tolerant comparison.
		/// </summary>
		public static new bool Equals(object a, object b) {
			return Equals(a, b, false);
		}

		/// <summary>
		/// As Equals(object,object); with anyOrder set, collections are equal when they hold the
		/// same elements the same number of times, whatever their order.
		/// </summary>
		public static bool Equals(object a, object b, bool anyOrder) {
			if (ReferenceEquals(a, b)) {
				return true;
			}
			if (a == null || b == null) {
				return false;
			}
			if (a is float && b is float) {
				return Equals((float)a, (float)b);
			}
			if (a is double && b is double) {
				return Equals((double)a, (double)b);
			}
			if (a is string || b is string) {
				return a.Equals(b);
			}
			IList la = a as IList;
			IList lb = b as IList;
			if (la != null && lb != null) {
				return anyOrder ? SameElements(la, lb) : SameSequence(la, lb);
			}
			return a.Equals(b);
		}

		public static bool EqualsIgnoreCase(string a, string b) {
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		static bool SameSequence(IList a, IList b) {
			if (a.Count != b.Count) {
				return false;
			}
			for (int i = 0; i < a.Count; i++) {
				if (!Equals(a[i], b[i], false)) {
					return false;
				}
			}
			return true;
		}

		static bool SameElements(IList a, IList b) {
			if (a.Count != b.Count) {
				return false;
			}
			bool[] used = new bool[b.Count];
			for (int i = 0; i < a.Count; i++) {
				bool found = false;
				for (int j = 0; j < b.Count && !found; j++) {
					if (!used[j] && Equals(a[i], b[j], true)) {
						used[j] = true;
						found = true;
					}
				}
				if (!found) {
					return false;
				}
			}
			return true;
		}
	}
}
