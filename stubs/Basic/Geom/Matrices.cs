// Stand-in for the framework's Display.Basic.Geom matrices. Both use row vectors, as GDI+ does:
// a point p maps to p * M, and A * B applies A first, then B.
// Matrix2D is a 2D affine map with the six GDI+ elements {m11, m12, m21, m22, dx, dy}:
//   x' = x*m11 + y*m21 + dx,  y' = x*m12 + y*m22 + dy.
// Matrix3D is a 4x4 matrix whose last column is (0,0,0,1) for an affine map; the translation
// is row 3.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom {
	public class Matrix2D {
		readonly float[] e;

		/// <summary>
		/// The identity.
		/// </summary>
		public Matrix2D() {
			e = new float[] { 1, 0, 0, 1, 0, 0 };
		}

		/// <summary>
		/// From a cell's transformation: six elements {m11, m12, m21, m22, dx, dy} (float[] or
		/// double[]), a GDI+ Matrix, or another Matrix2D. Null gives the identity.
		/// </summary>
		public Matrix2D(object matrix) : this() {
			if (matrix == null) {
				return;
			}
			Matrix2D m2 = matrix as Matrix2D;
			Matrix gdi = matrix as Matrix;
			Array values = matrix as Array;
			if (m2 != null) {
				Array.Copy(m2.e, e, 6);
			} else if (gdi != null) {
				Array.Copy(gdi.Elements, e, 6);
			} else if (values != null && values.Length == 6) {
				for (int i = 0; i < 6; i++) {
					e[i] = Convert.ToSingle(values.GetValue(i), CultureInfo.InvariantCulture);
				}
			} else {
				throw new ArgumentException("Not a 2D transformation: " + matrix);
			}
		}

		Matrix2D(float[] elements, bool owned) {
			e = elements;
		}

		internal float this[int i] {
			get { return e[i]; }
		}

		/// <summary>
		/// The inverse map. A singular matrix gives a matrix of NaN.
		/// </summary>
		public Matrix2D CreateInverse() {
			double det = (double)e[0] * e[3] - (double)e[1] * e[2];
			if (det == 0) {
				return new Matrix2D(new float[] { float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN }, true);
			}
			double a = e[3] / det, b = -e[1] / det, c = -e[2] / det, d = e[0] / det;
			double dx = -(e[4] * a + e[5] * c);
			double dy = -(e[4] * b + e[5] * d);
			return new Matrix2D(new float[] { (float)a, (float)b, (float)c, (float)d, (float)dx, (float)dy }, true);
		}

		public static PointF operator *(PointF p, Matrix2D m) {
			float[] e = m.e;
			return new PointF(p.X * e[0] + p.Y * e[2] + e[4], p.X * e[1] + p.Y * e[3] + e[5]);
		}

		public override string ToString() {
			return string.Format(CultureInfo.InvariantCulture, "[{0} {1}; {2} {3}; {4} {5}]", e[0], e[1], e[2], e[3], e[4], e[5]);
		}
	}

	public class Matrix3D {
		readonly double[,] m = new double[4, 4];

		/// <summary>
		/// The identity.
		/// </summary>
		public Matrix3D() {
			for (int i = 0; i < 4; i++) {
				m[i, i] = 1;
			}
		}

		/// <summary>
		/// A 2D affine map acting on x and y and leaving z unchanged.
		/// </summary>
		public Matrix3D(Matrix2D m2) : this() {
			m[0, 0] = m2[0];
			m[0, 1] = m2[1];
			m[1, 0] = m2[2];
			m[1, 1] = m2[3];
			m[3, 0] = m2[4];
			m[3, 1] = m2[5];
		}

		/// <summary>
		/// Rows 0 to 2, four elements each; row 3 is (0, 0, 0, 1).
		/// </summary>
		public Matrix3D(float m00, float m01, float m02, float m03,
			float m10, float m11, float m12, float m13,
			float m20, float m21, float m22, float m23) {
			m[0, 0] = m00; m[0, 1] = m01; m[0, 2] = m02; m[0, 3] = m03;
			m[1, 0] = m10; m[1, 1] = m11; m[1, 2] = m12; m[1, 3] = m13;
			m[2, 0] = m20; m[2, 1] = m21; m[2, 2] = m22; m[2, 3] = m23;
			m[3, 3] = 1;
		}

		public float this[int row, int column] {
			get { return (float)m[row, column]; }
			set { m[row, column] = value; }
		}

		/// <summary>
		/// p * M, divided by the homogeneous coordinate when that is neither 0 nor 1.
		/// </summary>
		internal Point3F Transform(Point3F p) {
			double x = p.X, y = p.Y, z = p.Z;
			double rx = x * m[0, 0] + y * m[1, 0] + z * m[2, 0] + m[3, 0];
			double ry = x * m[0, 1] + y * m[1, 1] + z * m[2, 1] + m[3, 1];
			double rz = x * m[0, 2] + y * m[1, 2] + z * m[2, 2] + m[3, 2];
			double w = x * m[0, 3] + y * m[1, 3] + z * m[2, 3] + m[3, 3];
			if (w != 0 && w != 1) {
				rx /= w;
				ry /= w;
				rz /= w;
			}
			return new Point3F((float)rx, (float)ry, (float)rz);
		}

		/// <summary>
		/// The inverse (Gauss-Jordan with partial pivoting). A singular matrix gives a matrix of
		/// NaN.
		/// </summary>
		public Matrix3D CreateInverse() {
			double[,] a = (double[,])m.Clone();
			Matrix3D result = new Matrix3D();
			double[,] inv = result.m;
			for (int col = 0; col < 4; col++) {
				int pivot = col;
				for (int r = col + 1; r < 4; r++) {
					if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) {
						pivot = r;
					}
				}
				if (Math.Abs(a[pivot, col]) < 1e-12) {
					for (int r = 0; r < 4; r++) {
						for (int c = 0; c < 4; c++) {
							inv[r, c] = double.NaN;
						}
					}
					return result;
				}
				if (pivot != col) {
					for (int c = 0; c < 4; c++) {
						double t = a[col, c]; a[col, c] = a[pivot, c]; a[pivot, c] = t;
						t = inv[col, c]; inv[col, c] = inv[pivot, c]; inv[pivot, c] = t;
					}
				}
				double d = a[col, col];
				for (int c = 0; c < 4; c++) {
					a[col, c] /= d;
					inv[col, c] /= d;
				}
				for (int r = 0; r < 4; r++) {
					if (r != col && a[r, col] != 0) {
						double f = a[r, col];
						for (int c = 0; c < 4; c++) {
							a[r, c] -= f * a[col, c];
							inv[r, c] -= f * inv[col, c];
						}
					}
				}
			}
			return result;
		}

		public Matrix3D CreateTransposed() {
			Matrix3D result = new Matrix3D();
			for (int r = 0; r < 4; r++) {
				for (int c = 0; c < 4; c++) {
					result.m[r, c] = m[c, r];
				}
			}
			return result;
		}

		/// <summary>
		/// The matrix product: a * b applies a first, then b.
		/// </summary>
		public static Matrix3D operator *(Matrix3D a, Matrix3D b) {
			Matrix3D result = new Matrix3D();
			for (int r = 0; r < 4; r++) {
				for (int c = 0; c < 4; c++) {
					double s = 0;
					for (int k = 0; k < 4; k++) {
						s += a.m[r, k] * b.m[k, c];
					}
					result.m[r, c] = s;
				}
			}
			return result;
		}

		/// <summary>
		/// True when every element is within tolerance of the identity's.
		/// </summary>
		public bool IsUnity(float tolerance) {
			for (int r = 0; r < 4; r++) {
				for (int c = 0; c < 4; c++) {
					if (!(Math.Abs(m[r, c] - (r == c ? 1 : 0)) <= tolerance)) {
						return false;
					}
				}
			}
			return true;
		}

		public override string ToString() {
			StringBuilder sb = new StringBuilder("[");
			for (int r = 0; r < 4; r++) {
				if (r > 0) {
					sb.Append("; ");
				}
				for (int c = 0; c < 4; c++) {
					if (c > 0) {
						sb.Append(' ');
					}
					sb.Append(m[r, c].ToString("G6", CultureInfo.InvariantCulture));
				}
			}
			return sb.Append(']').ToString();
		}
	}
}
