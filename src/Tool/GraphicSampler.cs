using System;
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.DisplayAdapter.Tool
{
	/// <summary>
	/// Samples the outline of a DICOM ELLIPSE or CIRCLE graphic into a polygon, in the point order
	/// that GfxCodec writes them.
	/// </summary>
	public static class GraphicSampler
	{
		/// <summary>
		/// Returns n points on the ellipse whose major axis runs from majorStart to majorEnd and
		/// whose minor axis runs from minorStart to minorEnd; the centre is the middle of the major axis.
		/// </summary>
		public static PointF[] SampleEllipse(PointF majorStart, PointF majorEnd, PointF minorStart, PointF minorEnd, int n)
		{
			PointF center = new PointF((majorStart.X + majorEnd.X) / 2, (majorStart.Y + majorEnd.Y) / 2);
			PointF major = new PointF((majorEnd.X - majorStart.X) / 2, (majorEnd.Y - majorStart.Y) / 2);
			PointF minor = new PointF((minorEnd.X - minorStart.X) / 2, (minorEnd.Y - minorStart.Y) / 2);
			return Sample(center, major, minor, n);
		}

		/// <summary>
		/// Returns n points on the circle around center that passes through pointOnCircle.
		/// </summary>
		public static PointF[] SampleCircle(PointF center, PointF pointOnCircle, int n)
		{
			PointF radius = new PointF(pointOnCircle.X - center.X, pointOnCircle.Y - center.Y);
			return Sample(center, radius, new PointF(-radius.Y, radius.X), n);
		}

		private static PointF[] Sample(PointF center, PointF axisA, PointF axisB, int n)
		{
			PointF[] points = new PointF[n];
			for (int i = 0; i < n; i++)
			{
				double t = 2 * Math.PI * i / n;
				float c = (float)Math.Cos(t);
				float s = (float)Math.Sin(t);
				points[i] = new PointF(center.X + axisA.X * c + axisB.X * s, center.Y + axisA.Y * c + axisB.Y * s);
			}
			return points;
		}
	}
}
