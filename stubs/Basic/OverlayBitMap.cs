// Stand-in for the framework's Display.Basic.OverlayBitMap: a one-bit-per-pixel overlay plane,
// packed row after row without padding, most significant bit first.
using System;
using System.Drawing;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic {
	public class OverlayBitMap {
		readonly byte[] bits;
		readonly Size size;

		/// <summary>
		/// Takes already packed bits (most significant bit first, no row padding). The data is
		/// copied, so the caller may reuse its array.
		/// </summary>
		public OverlayBitMap(Array packedBits, int columns, int rows) {
			size = new Size(columns, rows);
			int length = (int)(((long)columns * rows + 7) / 8);
			bits = new byte[length];
			if (packedBits != null) {
				Buffer.BlockCopy(packedBits, 0, bits, 0, Math.Min(length, Buffer.ByteLength(packedBits)));
			}
		}

		/// <summary>
		/// Picks bit bitPosition out of every sample of an integer pixel array (one sample per
		/// pixel, row after row) and packs the result.
		/// </summary>
		public OverlayBitMap(Array pixels, int bitPosition, int columns, int rows) {
			size = new Size(columns, rows);
			long count = (long)columns * rows;
			bits = new byte[(count + 7) / 8];
			if (pixels == null) {
				return;
			}
			count = Math.Min(count, pixels.Length);
			for (long i = 0; i < count; i++) {
				long sample = Convert.ToInt64(pixels.GetValue(i));
				if (((sample >> bitPosition) & 1) != 0) {
					bits[i >> 3] |= (byte)(0x80 >> (int)(i & 7));
				}
			}
		}

		public Size Size {
			get { return size; }
		}

		/// <summary>
		/// The packed bits themselves (not a copy).
		/// </summary>
		public byte[] Bits {
			get { return bits; }
		}

		/// <summary>
		/// Placement relative to the image edges; null when the overlay covers the image exactly.
		/// </summary>
		public Insets Insets { get; set; }
	}
}
