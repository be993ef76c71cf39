// Stand-in for the framework's Display.Basic.Geom point and size types: Point3F (a 3D point or
// vector in single precision), Point3 and Size3 (integer voxel offset and extent).
using System;
using System.Globalization;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom {
	public struct Point3F : IEquatable<Point3F> {
		readonly float x, y, z;

		/// <summary>
		/// The origin (0, 0, 0).
		/// </summary>
		public static readonly Point3F Empty = new Point3F(0, 0, 0);

		/// <summary>
		/// A point with all coordinates NaN, standing for "not set".
		/// </summary>
		public static readonly Point3F Undefined = new Point3F(float.NaN, float.NaN, float.NaN);

		public Point3F(float x, float y, float z) {
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public float X { get { return x; } }
		public float Y { get { return y; } }
		public float Z { get { return z; } }

		/// <summary>
		/// True when any coordinate is NaN.
		/// </summary>
		internal bool IsUndefined {
			get { return float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z); }
		}

		internal float Length {
			get { return (float)Math.Sqrt((double)x * x + (double)y * y + (double)z * z); }
		}

		/// <summary>
		/// The vector scaled to length 1; a zero vector stays zero.
		/// </summary>
		public Point3F AsUnitVector {
			get {
				float length = Length;
				if (length == 0) {
					return this;
				}
				return new Point3F(x / length, y / length, z / length);
			}
		}

		public static Point3F CrossProduct(Point3F a, Point3F b) {
			return new Point3F(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
		}

		internal static float DotProduct(Point3F a, Point3F b) {
			return a.x * b.x + a.y * b.y + a.z * b.z;
		}

		public static Point3F operator +(Point3F a, Point3F b) {
			return new Point3F(a.x + b.x, a.y + b.y, a.z + b.z);
		}

		public static Point3F operator *(Point3F a, float f) {
			return new Point3F(a.x * f, a.y * f, a.z * f);
		}

		/// <summary>
		/// The point transformed by the affine (or projective) matrix m.
		/// </summary>
		public static Point3F operator *(Point3F p, Matrix3D m) {
			return m.Transform(p);
		}

		public bool Equals(Point3F other) {
			return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
		}

		public override bool Equals(object obj) {
			return obj is Point3F && Equals((Point3F)obj);
		}

		public override int GetHashCode() {
			return (x.GetHashCode() * 31 + y.GetHashCode()) * 31 + z.GetHashCode();
		}

		public override string ToString() {
			return "(" + x.ToString(CultureInfo.InvariantCulture) + ", " + y.ToString(CultureInfo.InvariantCulture) + ", " + z.ToString(CultureInfo.InvariantCulture) + ")";
		}
	}

	public struct Point3 : IEquatable<Point3> {
		public Point3(int x, int y, int z) {
			X = x;
			Y = y;
			Z = z;
		}

		public int X { get; }
		public int Y { get; }
		public int Z { get; }

		public bool Equals(Point3 other) {
			return X == other.X && Y == other.Y && Z == other.Z;
		}

		public override bool Equals(object obj) {
			return obj is Point3 && Equals((Point3)obj);
		}

		public override int GetHashCode() {
			return (X * 31 + Y) * 31 + Z;
		}

		public override string ToString() {
			return "(" + X + ", " + Y + ", " + Z + ")";
		}
	}

	public struct Size3 : IEquatable<Size3> {
		public Size3(int width, int height, int depth) {
			Width = width;
			Height = height;
			Depth = depth;
		}

		public int Width { get; }
		public int Height { get; }
		public int Depth { get; }

		public bool Equals(Size3 other) {
			return Width == other.Width && Height == other.Height && Depth == other.Depth;
		}

		public override bool Equals(object obj) {
			return obj is Size3 && Equals((Size3)obj);
		}

		public override int GetHashCode() {
			return (Width * 31 + Height) * 31 + Depth;
		}

		public override string ToString() {
			return Width + "x" + Height + "x" + Depth;
		}
	}
}
