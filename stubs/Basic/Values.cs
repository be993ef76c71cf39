// Stand-in for the framework's small Display.Basic value types: ThreeState, Range, Insets,
// InterpolationMethod, TransformationMode, TimeStamp and the string-keyed HashMap.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Threading;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic {
	/// <summary>
	/// A boolean that may also be undefined (the default value).
	/// </summary>
	public struct ThreeState : IEquatable<ThreeState> {
		// 0 undefined, 1 true, 2 false, so default(ThreeState) is Undefined.
		readonly byte state;

		public static readonly ThreeState Undefined = new ThreeState();
		public static readonly ThreeState True = new ThreeState(true);
		public static readonly ThreeState False = new ThreeState(false);

		public ThreeState(bool value) {
			state = value ? (byte)1 : (byte)2;
		}

		public bool IsTrue { get { return state == 1; } }
		public bool IsFalse { get { return state == 2; } }
		public bool IsDefined { get { return state != 0; } }

		public bool Equals(ThreeState other) {
			return state == other.state;
		}

		public override bool Equals(object obj) {
			return obj is ThreeState && Equals((ThreeState)obj);
		}

		public override int GetHashCode() {
			return state;
		}

		public override string ToString() {
			return IsTrue ? "True" : IsFalse ? "False" : "Undefined";
		}
	}

	/// <summary>
	/// A closed interval [Low, High] of floats. It is empty when Low equals High (or either is NaN).
	/// </summary>
	public struct Range : IEquatable<Range> {
		readonly float low;
		readonly float high;

		public static readonly Range Empty = new Range(0, 0);

		public Range(float low, float high) {
			this.low = low;
			this.high = high;
		}

		public float Low { get { return low; } }
		public float High { get { return high; } }

		public bool IsEmpty {
			get { return low == high || float.IsNaN(low) || float.IsNaN(high); }
		}

		public bool Equals(Range other) {
			return low.Equals(other.low) && high.Equals(other.high);
		}

		public override bool Equals(object obj) {
			return obj is Range && Equals((Range)obj);
		}

		public override int GetHashCode() {
			return low.GetHashCode() * 31 + high.GetHashCode();
		}

		public override string ToString() {
			return "[" + low.ToString(CultureInfo.InvariantCulture) + ", " + high.ToString(CultureInfo.InvariantCulture) + "]";
		}
	}

	/// <summary>
	/// Distances from the four edges of an area, in pixels; negative values reach outside.
	/// </summary>
	public class Insets {
		public Insets(int top, int left, int bottom, int right) {
			Top = top;
			Left = left;
			Bottom = bottom;
			Right = right;
		}

		public int Top { get; }
		public int Left { get; }
		public int Bottom { get; }
		public int Right { get; }

		public override bool Equals(object obj) {
			Insets o = obj as Insets;
			return o != null && o.Top == Top && o.Left == Left && o.Bottom == Bottom && o.Right == Right;
		}

		public override int GetHashCode() {
			return ((Top * 31 + Left) * 31 + Bottom) * 31 + Right;
		}

		public override string ToString() {
			return "Insets[top=" + Top + ",left=" + Left + ",bottom=" + Bottom + ",right=" + Right + "]";
		}
	}

	/// <summary>
	/// Image interpolation as a numbered method: 0 default, 1 replicate (nearest neighbour),
	/// 2 bilinear, 3 bicubic.
	/// </summary>
	public class InterpolationMethod {
		public static readonly InterpolationMethod Default = new InterpolationMethod(0);

		readonly int method;

		public InterpolationMethod(int method) {
			this.method = method;
		}

		public override bool Equals(object obj) {
			InterpolationMethod o = obj as InterpolationMethod;
			return o != null && o.method == method;
		}

		public override int GetHashCode() {
			return method;
		}

		public override string ToString() {
			return "InterpolationMethod(" + method + ")";
		}
	}

	/// <summary>
	/// How an image is scaled into its view.
	/// </summary>
	public enum TransformationMode {
		SCALE_TO_FIT,
		MAGNIFY,
		TRUE_SIZE
	}

	/// <summary>
	/// A point in time, unique per process: Next never returns the same value twice and always
	/// a larger one than before.
	/// </summary>
	public class TimeStamp {
		static long last;
		readonly long ticks;

		TimeStamp(long ticks) {
			this.ticks = ticks;
		}

		public static TimeStamp Next {
			get {
				long now = DateTime.UtcNow.Ticks;
				long previous, next;
				do {
					previous = Interlocked.Read(ref last);
					next = Math.Max(now, previous + 1);
				} while (Interlocked.CompareExchange(ref last, next, previous) != previous);
				return new TimeStamp(next);
			}
		}

		public override bool Equals(object obj) {
			TimeStamp o = obj as TimeStamp;
			return o != null && o.ticks == ticks;
		}

		public override int GetHashCode() {
			return ticks.GetHashCode();
		}

		public override string ToString() {
			return new DateTime(ticks, DateTimeKind.Utc).ToString("o", CultureInfo.InvariantCulture);
		}
	}

	/// <summary>
	/// String-keyed map that keeps insertion order; a missing key reads as null.
	/// </summary>
	public class HashMap : OrderedDictionary {
		public object this[string key] {
			get { return base[(object)key]; }
			set { base[(object)key] = value; }
		}
	}
}
