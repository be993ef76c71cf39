// Stand-in for the renderer's geometry helpers (Display.Render.RenderMath).
using System;
using System.Drawing;
using System.Windows.Forms;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Geom;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Render {
	/// <summary>
	/// The geometry the renderer would use, computed from the arguments alone. View pixels have
	/// their origin at the top-left corner of the view; a cluster matrix maps image pixels to
	/// view pixels (row vectors: p * M).
	/// </summary>
	public static class RenderMath {
		/// <summary>
		/// World (patient, mm) to view pixels: world to the input plane's pixels, then the
		/// cluster's image-to-view matrix. Null without a plane or a matrix. The view's origin is
		/// its top-left corner, so the view size does not change the result.
		/// </summary>
		public static Matrix3D GetWorldToViewPixels(IImagePlane inputPlane, Matrix2D clusterToView, Size viewSize) {
			if (inputPlane == null || clusterToView == null) {
				return null;
			}
			Matrix3D worldToPlanePixels = new ImagePlane(inputPlane).WorldToPlanePixels;
			return worldToPlanePixels * new Matrix3D(clusterToView);
		}

		/// <summary>
		/// The view's pixel grid: one cell per screen pixel of the control, square, with the
		/// width of a pixel at the control's dpi (25.4 / dpi mm; 96 dpi until the control has a
		/// window). Null without a control.
		/// </summary>
		public static IGrid GetOutputGrid(Control view) {
			if (view == null) {
				return null;
			}
			float dpi = 96f;
			if (view.IsHandleCreated) {
				using (Graphics g = view.CreateGraphics()) {
					if (g.DpiX > 0) {
						dpi = g.DpiX;
					}
				}
			}
			return new Grid(view.Width, view.Height, 25.4f / dpi, 1f);
		}

		/// <summary>
		/// The part of the image (in image pixels) the view shows: the bounding box of the view's
		/// corners mapped back through the inverse cluster matrix. Empty without a matrix or view.
		/// </summary>
		public static RectangleF GetVisibleImageRect(Matrix2D clusterToView, Control view) {
			if (clusterToView == null || view == null) {
				return RectangleF.Empty;
			}
			Matrix2D viewToImage = clusterToView.CreateInverse();
			PointF[] corners = {
				new PointF(0, 0) * viewToImage,
				new PointF(view.Width, 0) * viewToImage,
				new PointF(0, view.Height) * viewToImage,
				new PointF(view.Width, view.Height) * viewToImage
			};
			float left = float.MaxValue, top = float.MaxValue, right = float.MinValue, bottom = float.MinValue;
			foreach (PointF c in corners) {
				left = Math.Min(left, c.X);
				top = Math.Min(top, c.Y);
				right = Math.Max(right, c.X);
				bottom = Math.Max(bottom, c.Y);
			}
			return RectangleF.FromLTRB(left, top, right, bottom);
		}

		/// <summary>
		/// The plane the image lies in, in world space: the image model's own plane. The
		/// presentation does not move the image in world space here. Null without an image.
		/// </summary>
		public static IImagePlane GetInputPlane(IPresentationModel presentation, IImageModel image) {
			if (image == null) {
				return null;
			}
			return image.ImagePlane;
		}
	}
}
