// Stand-in for the framework's synthetic test image factory (Display.Tool.TestImageFactory): it
// paints named test patterns into in-memory image models of any supported image type.
using System;
using System.Drawing;
using System.Threading;
using Zentevik.EvvaVex.Private.Viewing.Display.Basic.Constants;
using Zentevik.EvvaVex.Private.Viewing.Display.Model;
using Zentevik.EvvaVex.Private.Viewing.Display.Model.Interfaces;
using Zentevik.EvvaVex.Private.Viewing.Display.Pixmap;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Tool {
	/// <summary>
	/// Patterns (case-insensitive; null means CALIBRATE):
	/// CALIBRATE - a full-intensity 1-pixel border; the upper half a left-to-right ramp from 0 to
	///   the maximum; the lower half 11 grey steps of 0, 10, .., 100 % (colour images: bars of red,
	///   green, blue, cyan, magenta and yellow).
	/// GRADIENT - a diagonal ramp from 0 at the top left to the maximum at the bottom right
	///   (colour images: red along x, green along y, blue along the diagonal).
	/// CHECKER - 8 by 8 squares alternating 0 and the maximum.
	/// Pixels are byte[] up to 8 allocated bits, else ushort[]; the maximum is 2^bitsStored - 1.
	/// RGB is pixel-interleaved, RGB_banded band-interleaved, both 3 samples; RGB565Palette16Bit
	/// holds one palette index per pixel (RGB565-coded colours when 16 bits are stored); all other
	/// types are grey with one sample.
	/// </summary>
	public class TestImageFactory {
		private static int counter;

		protected TestImageFactory() {
		}

		/// <summary>The pattern as a 256 x 256, 12-bit MONO2 image.</summary>
		public static IImageModel Create(string id) {
			return Create(id, ImageType.MONO2, 12, 16, new Size(256, 256));
		}

		public static IImageModel Create(string id, ImageType imageType, int bitsStored, int bitsAllocated, Size size) {
			if (size.Width <= 0 || size.Height <= 0) {
				throw new ArgumentException("image size must be positive: " + size);
			}
			if (bitsAllocated != 8 && bitsAllocated != 16) {
				throw new ArgumentException("bitsAllocated must be 8 or 16: " + bitsAllocated);
			}
			if (bitsStored < 1 || bitsStored > bitsAllocated) {
				throw new ArgumentException("bitsStored must be 1.." + bitsAllocated + ": " + bitsStored);
			}
			string pattern = (id ?? "CALIBRATE").ToUpperInvariant();
			if (pattern != "CALIBRATE" && pattern != "GRADIENT" && pattern != "CHECKER") {
				throw new ArgumentException("unknown test pattern: " + id);
			}
			bool color = imageType == ImageType.RGB || imageType == ImageType.RGB_banded;
			int samples = color ? 3 : 1;
			Array pixels = Paint(pattern, imageType, samples, bitsStored, bitsAllocated, size);

			SampleMode sampleMode = SampleMode.none;
			if (imageType == ImageType.RGB) {
				sampleMode = SampleMode.band;
			} else if (imageType == ImageType.RGB_banded) {
				sampleMode = SampleMode.pixel;
			}
			ImageModel model = new ImageModel();
			model.Init(new MemoryPixMap(pixels, size, samples, bitsAllocated, bitsStored, sampleMode));
			model.ImageType = imageType;
			model.UID = "TestImage." + pattern + "." + Interlocked.Increment(ref counter);
			return model;
		}

		private static Array Paint(string pattern, ImageType imageType, int samples, int bitsStored, int bitsAllocated, Size size) {
			int w = size.Width;
			int h = size.Height;
			int max = (1 << bitsStored) - 1;
			long count = (long)w * h * samples;
			byte[] bytes = bitsAllocated <= 8 ? new byte[count] : null;
			ushort[] words = bitsAllocated > 8 ? new ushort[count] : null;
			bool banded = imageType == ImageType.RGB_banded;
			bool rgb565 = imageType == ImageType.RGB565Palette16Bit && bitsStored == 16;
			bool color = samples == 3 || rgb565;
			float[] rgb = new float[3];
			for (int y = 0; y < h; y++) {
				for (int x = 0; x < w; x++) {
					Sample(pattern, x, y, w, h, color, rgb);
					for (int s = 0; s < samples; s++) {
						int value;
						if (rgb565) {
							value = ((int)Math.Round(rgb[0] * 31) << 11) | ((int)Math.Round(rgb[1] * 63) << 5) | (int)Math.Round(rgb[2] * 31);
						} else {
							value = (int)Math.Round(rgb[s] * max);
						}
						long index = banded ? (long)s * w * h + (long)y * w + x : ((long)y * w + x) * samples + s;
						if (bytes != null) {
							bytes[index] = (byte)value;
						} else {
							words[index] = (ushort)value;
						}
					}
				}
			}
			return (Array)bytes ?? words;
		}

		/// <summary>The normalised red, green and blue of the pattern at (x, y); all three equal for grey.</summary>
		private static void Sample(string pattern, int x, int y, int w, int h, bool color, float[] rgb) {
			float fx = w > 1 ? (float)x / (w - 1) : 0f;
			float fy = h > 1 ? (float)y / (h - 1) : 0f;
			if (pattern == "GRADIENT") {
				float diagonal = (w + h > 2) ? (float)(x + y) / (w + h - 2) : 0f;
				if (color) {
					Set(rgb, fx, fy, diagonal);
				} else {
					Set(rgb, diagonal, diagonal, diagonal);
				}
			} else if (pattern == "CHECKER") {
				bool on = ((x * 8 / w) + (y * 8 / h)) % 2 == 1;
				float v = on ? 1f : 0f;
				Set(rgb, v, v, v);
			} else if (x == 0 || y == 0 || x == w - 1 || y == h - 1) {
				Set(rgb, 1f, 1f, 1f);
			} else if (y < h / 2) {
				Set(rgb, fx, fx, fx);
			} else if (color) {
				switch (x * 6 / w) {
					case 0: Set(rgb, 1f, 0f, 0f); break;
					case 1: Set(rgb, 0f, 1f, 0f); break;
					case 2: Set(rgb, 0f, 0f, 1f); break;
					case 3: Set(rgb, 0f, 1f, 1f); break;
					case 4: Set(rgb, 1f, 0f, 1f); break;
					default: Set(rgb, 1f, 1f, 0f); break;
				}
			} else {
				float v = Math.Min(10, x * 11 / w) / 10f;
				Set(rgb, v, v, v);
			}
		}

		private static void Set(float[] rgb, float r, float g, float b) {
			rgb[0] = r;
			rgb[1] = g;
			rgb[2] = b;
		}

		/// <summary>A pixmap over pixels that are already in memory.</summary>
		private sealed class MemoryPixMap : PersistentPixMap {
			private readonly Array data;
			private readonly Size imageSize;
			private readonly int samples;
			private readonly int allocated;
			private readonly int stored;
			private readonly SampleMode mode;

			public MemoryPixMap(Array data, Size imageSize, int samples, int allocated, int stored, SampleMode mode) : base(null) {
				this.data = data;
				this.imageSize = imageSize;
				this.samples = samples;
				this.allocated = allocated;
				this.stored = stored;
				this.mode = mode;
			}

			protected override void InitializeAttributes() {
				Size = imageSize;
				NrOfSamples = samples;
				BitsAllocated = allocated;
				BitsStored = stored;
				SampleMode = mode;
				CellWidth = 0f;
				CellSizeRatio = 1f;
			}

			protected override Array ReadPixels() {
				return data;
			}
		}
	}
}
