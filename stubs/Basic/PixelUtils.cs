// Stand-in for the framework's Display.Basic.PixelUtils: 8-bit colour conversions between RGB,
// YBR_FULL (4:4:4 and 4:2:2, DICOM PS3.3 C.7.6.3.1.2) and gray, inversion, band/pixel
// interleaving, the RGB565 palette and unpacking of packed ARGB words.
using System;
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic {
	public static class PixelUtils {
		static ushort[][] rgb565Palette;

		/// <summary>
		/// Replaces every sample v by maxValue - v, in place (integer arrays of any width).
		/// </summary>
		public static void Invert(Array pixels, int maxValue) {
			if (pixels == null) {
				return;
			}
			Type t = pixels.GetType();
			if (t == typeof(byte[])) {
				byte[] p = (byte[])pixels;
				for (int i = 0; i < p.Length; i++) p[i] = (byte)(maxValue - p[i]);
			} else if (t == typeof(ushort[])) {
				ushort[] p = (ushort[])pixels;
				for (int i = 0; i < p.Length; i++) p[i] = (ushort)(maxValue - p[i]);
			} else if (t == typeof(short[])) {
				short[] p = (short[])pixels;
				for (int i = 0; i < p.Length; i++) p[i] = (short)(maxValue - p[i]);
			} else if (t == typeof(sbyte[])) {
				sbyte[] p = (sbyte[])pixels;
				for (int i = 0; i < p.Length; i++) p[i] = (sbyte)(maxValue - p[i]);
			} else if (t == typeof(int[])) {
				int[] p = (int[])pixels;
				for (int i = 0; i < p.Length; i++) p[i] = maxValue - p[i];
			} else if (t == typeof(uint[])) {
				uint[] p = (uint[])pixels;
				for (int i = 0; i < p.Length; i++) p[i] = (uint)(maxValue - p[i]);
			} else {
				throw new ArgumentException("Unsupported pixel type: " + t);
			}
		}

		static byte Clamp(double v) {
			if (v <= 0) return 0;
			if (v >= 255) return 255;
			return (byte)(v + 0.5);
		}

		static byte Luma(int r, int g, int b) {
			return Clamp(0.299 * r + 0.587 * g + 0.114 * b);
		}

		static byte Cb(int r, int g, int b) {
			return Clamp(-0.168736 * r - 0.331264 * g + 0.5 * b + 128);
		}

		static byte Cr(int r, int g, int b) {
			return Clamp(0.5 * r - 0.418688 * g - 0.081312 * b + 128);
		}

		/// <summary>
		/// Pixel-interleaved RGB (R,G,B per pixel) to one luminance byte per pixel. All frames
		/// in the array are converted; size is the frame size.
		/// </summary>
		public static byte[] ConvertRGB8ToGray8(byte[] rgb, Size size) {
			int n = rgb.Length / 3;
			byte[] gray = new byte[n];
			for (int i = 0, j = 0; i < n; i++, j += 3) {
				gray[i] = Luma(rgb[j], rgb[j + 1], rgb[j + 2]);
			}
			return gray;
		}

		/// <summary>
		/// Pixel-interleaved RGB to pixel-interleaved YBR_FULL (Y,Cb,Cr per pixel).
		/// </summary>
		public static byte[] ConvertRGB8ToYBR444(byte[] rgb, Size size) {
			byte[] ybr = new byte[rgb.Length / 3 * 3];
			for (int j = 0; j + 2 < rgb.Length; j += 3) {
				int r = rgb[j], g = rgb[j + 1], b = rgb[j + 2];
				ybr[j] = Luma(r, g, b);
				ybr[j + 1] = Cb(r, g, b);
				ybr[j + 2] = Cr(r, g, b);
			}
			return ybr;
		}

		/// <summary>
		/// Pixel-interleaved YBR_FULL to pixel-interleaved RGB.
		/// </summary>
		public static byte[] ConvertYBR444ToRGB8(byte[] ybr, Size size) {
			byte[] rgb = new byte[ybr.Length / 3 * 3];
			for (int j = 0; j + 2 < ybr.Length; j += 3) {
				ToRGB(ybr[j], ybr[j + 1], ybr[j + 2], rgb, j);
			}
			return rgb;
		}

		static void ToRGB(int y, int cb, int cr, byte[] rgb, int at) {
			double u = cb - 128, v = cr - 128;
			rgb[at] = Clamp(y + 1.402 * v);
			rgb[at + 1] = Clamp(y - 0.344136 * u - 0.714136 * v);
			rgb[at + 2] = Clamp(y + 1.772 * u);
		}

		/// <summary>
		/// Pixel-interleaved RGB to YBR_FULL_422: each horizontal pair of pixels in a row becomes
		/// Y1,Y2,Cb,Cr with the chroma averaged over the pair. An odd last pixel of a row is
		/// paired with itself. Rows follow from size.Width, so several frames may be converted.
		/// </summary>
		public static byte[] ConvertRGB8ToYBR422(byte[] rgb, Size size) {
			int width = Math.Max(1, size.Width);
			int rows = rgb.Length / 3 / width;
			int pairs = (width + 1) / 2;
			byte[] ybr = new byte[rows * pairs * 4];
			int o = 0;
			for (int row = 0; row < rows; row++) {
				int rowStart = row * width * 3;
				for (int x = 0; x < width; x += 2) {
					int a = rowStart + x * 3;
					int b = x + 1 < width ? a + 3 : a;
					int r1 = rgb[a], g1 = rgb[a + 1], b1 = rgb[a + 2];
					int r2 = rgb[b], g2 = rgb[b + 1], b2 = rgb[b + 2];
					ybr[o++] = Luma(r1, g1, b1);
					ybr[o++] = Luma(r2, g2, b2);
					ybr[o++] = Clamp((Cb(r1, g1, b1) + Cb(r2, g2, b2)) / 2.0);
					ybr[o++] = Clamp((Cr(r1, g1, b1) + Cr(r2, g2, b2)) / 2.0);
				}
			}
			return ybr;
		}

		/// <summary>
		/// YBR_FULL_422 (Y1,Y2,Cb,Cr per horizontal pair) to pixel-interleaved RGB; the inverse
		/// of ConvertRGB8ToYBR422.
		/// </summary>
		public static byte[] ConvertYBR422ToRGB8(byte[] ybr, Size size) {
			int width = Math.Max(1, size.Width);
			int pairs = (width + 1) / 2;
			int rows = ybr.Length / 4 / pairs;
			byte[] rgb = new byte[rows * width * 3];
			int i = 0;
			for (int row = 0; row < rows; row++) {
				int rowStart = row * width * 3;
				for (int x = 0; x < width; x += 2) {
					int y1 = ybr[i], y2 = ybr[i + 1], cb = ybr[i + 2], cr = ybr[i + 3];
					i += 4;
					ToRGB(y1, cb, cr, rgb, rowStart + x * 3);
					if (x + 1 < width) {
						ToRGB(y2, cb, cr, rgb, rowStart + (x + 1) * 3);
					}
				}
			}
			return rgb;
		}

		/// <summary>
		/// Three colour planes (all R, then all G, then all B) to R,G,B per pixel.
		/// </summary>
		public static byte[] ConvertBandToPixelInterleaved(byte[] bands) {
			int n = bands.Length / 3;
			byte[] pixels = new byte[n * 3];
			for (int i = 0; i < n; i++) {
				pixels[3 * i] = bands[i];
				pixels[3 * i + 1] = bands[n + i];
				pixels[3 * i + 2] = bands[2 * n + i];
			}
			return pixels;
		}

		/// <summary>
		/// R,G,B per pixel to three colour planes.
		/// </summary>
		public static byte[] ConvertPixelToBandInterleaved(byte[] pixels) {
			int n = pixels.Length / 3;
			byte[] bands = new byte[n * 3];
			for (int i = 0; i < n; i++) {
				bands[i] = pixels[3 * i];
				bands[n + i] = pixels[3 * i + 1];
				bands[2 * n + i] = pixels[3 * i + 2];
			}
			return bands;
		}

		/// <summary>
		/// Red, green and blue palettes of 65536 16-bit entries that decode an RGB565 word
		/// (rrrrrggggggbbbbb) used as palette index.
		/// </summary>
		public static ushort[][] RGB565Palette16Bit {
			get {
				if (rgb565Palette == null) {
					ushort[] red = new ushort[65536];
					ushort[] green = new ushort[65536];
					ushort[] blue = new ushort[65536];
					for (int i = 0; i < 65536; i++) {
						red[i] = (ushort)(((i >> 11) & 0x1F) * 65535 / 31);
						green[i] = (ushort)(((i >> 5) & 0x3F) * 65535 / 63);
						blue[i] = (ushort)((i & 0x1F) * 65535 / 31);
					}
					rgb565Palette = new ushort[][] { red, green, blue };
				}
				return rgb565Palette;
			}
		}

		/// <summary>
		/// Packed 0xAARRGGBB words to R,G,B bytes per pixel (alpha dropped).
		/// </summary>
		public static Array ConvertPackedToPixelInterleaved(uint[] packed) {
			byte[] rgb = new byte[packed.Length * 3];
			for (int i = 0; i < packed.Length; i++) {
				uint p = packed[i];
				rgb[3 * i] = (byte)(p >> 16);
				rgb[3 * i + 1] = (byte)(p >> 8);
				rgb[3 * i + 2] = (byte)p;
			}
			return rgb;
		}
	}
}
