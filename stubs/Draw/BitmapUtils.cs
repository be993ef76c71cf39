// Stand-in for the framework's bitmap helpers (Display.Basic.Draw.BitmapUtils).
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Draw {
	public static class BitmapUtils {
		/// <summary>
		/// The pixels of the bitmap as 32-bit BGRA bytes, row by row from the top, without row
		/// padding: width * height * 4 bytes.
		/// </summary>
		public static byte[] GetBGRAPixels(Bitmap bitmap) {
			int width = bitmap.Width;
			int height = bitmap.Height;
			int rowBytes = width * 4;
			byte[] pixels = new byte[rowBytes * height];
			BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			try {
				for (int y = 0; y < height; y++) {
					Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * rowBytes, rowBytes);
				}
			} finally {
				bitmap.UnlockBits(data);
			}
			return pixels;
		}
	}
}
