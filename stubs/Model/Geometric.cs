// Stand-in for the framework's geometric value types (Public.Viewing.Foundation.Types.Geometric):
// double-precision points, voxel counts and oriented bricks in patient space.
using System;

namespace Zentevik.EvvaVex.Public.Viewing.Foundation.Types.Geometric {
	/// <summary>A point or vector in patient space (mm).</summary>
	public struct Point3d : IEquatable<Point3d> {
		public Point3d(double x, double y, double z) {
			X = x;
			Y = y;
			Z = z;
		}

		public double X { get; set; }

		public double Y { get; set; }

		public double Z { get; set; }

		public bool Equals(Point3d other) {
			return X.Equals(other.X) && Y.Equals(other.Y) && Z.Equals(other.Z);
		}

		public override bool Equals(object obj) {
			return obj is Point3d && Equals((Point3d)obj);
		}

		public override int GetHashCode() {
			return X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 961);
		}

		public override string ToString() {
			return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0}, {1}, {2})", X, Y, Z);
		}
	}

	/// <summary>Voxel counts along the three volume axes.</summary>
	public struct Size3i {
		public Size3i(int x, int y, int z) {
			X = x;
			Y = y;
			Z = z;
		}

		public int X { get; set; }

		public int Y { get; set; }

		public int Z { get; set; }
	}

	/// <summary>
	/// An oriented box: its centre, the unit directions of its X and Y edges and its size (mm)
	/// along X, Y and Z (Z = X × Y).
	/// </summary>
	public class Brick3d {
		public Brick3d(Point3d center, Point3d xAxis, Point3d yAxis, Point3d size) {
			Center = center;
			XAxis = xAxis;
			YAxis = yAxis;
			Size = size;
		}

		public Point3d Center { get; private set; }

		public Point3d XAxis { get; private set; }

		public Point3d YAxis { get; private set; }

		public Point3d Size { get; private set; }
	}
}
