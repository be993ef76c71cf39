// Stand-in for the framework's image geometry (Display.Codec.ImageGeometry): image size, pixel
// format and pixel spacing as read from an image header.
using System;
using System.Drawing;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Interfaces;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Codec {
	public class ImageGeometry {
		public ImageGeometry() {
			PixelAspectRatio = 1f;
		}

		/// <summary>The geometry of a pixel grid (size, cell width and ratio) with the given pixel format.</summary>
		public ImageGeometry(IGrid grid, int bitsStored, int bitsAllocated, bool signedPixels) : this() {
			if (grid == null) {
				throw new ArgumentNullException("grid");
			}
			Size = grid.Size;
			PixelWidth = grid.CellWidth;
			PixelAspectRatio = grid.CellSizeRatio;
			BitsStored = bitsStored;
			BitsAllocated = bitsAllocated;
			SignedPixels = signedPixels;
		}

		/// <summary>Columns (width) and rows (height).</summary>
		public Size Size { get; set; }

		public int BitsStored { get; set; }

		public int BitsAllocated { get; set; }

		public bool SignedPixels { get; set; }

		/// <summary>Column spacing in mm; 0 when unknown.</summary>
		public float PixelWidth { get; set; }

		/// <summary>Pixel height over pixel width.</summary>
		public float PixelAspectRatio { get; set; }

		/// <summary>The pixel grid: size, cell width and cell size ratio.</summary>
		public IGrid Grid {
			get { return new Grid(Size.Width, Size.Height, PixelWidth, PixelAspectRatio); }
		}

		public override bool Equals(object obj) {
			ImageGeometry other = obj as ImageGeometry;
			if (other == null) {
				return false;
			}
			return Size == other.Size &&
				BitsStored == other.BitsStored &&
				BitsAllocated == other.BitsAllocated &&
				SignedPixels == other.SignedPixels &&
				PixelWidth.Equals(other.PixelWidth) &&
				PixelAspectRatio.Equals(other.PixelAspectRatio);
		}

		public override int GetHashCode() {
			return Size.GetHashCode() ^ (BitsStored << 16) ^ (BitsAllocated << 8) ^ (SignedPixels ? 1 : 0);
		}

		public override string ToString() {
			return string.Format(System.Globalization.CultureInfo.InvariantCulture,
				"ImageGeometry[{0}x{1}, bits {2}/{3}, {4}, pixel width {5}, ratio {6}]",
				Size.Width, Size.Height, BitsStored, BitsAllocated, SignedPixels ? "signed" : "unsigned",
				PixelWidth, PixelAspectRatio);
		}
	}
}
