// Stand-in for the framework's Display.Basic.DataConverter: bit-order reversal of packed bits,
// element-wise copy with a bit shift between arrays of (possibly different) integer types, and
// signed/unsigned reinterpretation of 16-bit tables. Element types are tested with GetType(), since
// the runtime lets short[] pass an "is ushort[]" test.
using System;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic {
	public static class DataConverter {
		static readonly byte[] reversed = BuildReversed();

		static byte[] BuildReversed() {
			byte[] table = new byte[256];
			for (int i = 0; i < 256; i++) {
				int r = 0;
				for (int bit = 0; bit < 8; bit++) {
					if ((i & (1 << bit)) != 0) {
						r |= 0x80 >> bit;
					}
				}
				table[i] = (byte)r;
			}
			return table;
		}

		/// <summary>
		/// Reverses the bit order of every byte in place (0x01 becomes 0x80), turning DICOM's
		/// least-significant-bit-first packing into most-significant-bit-first and back.
		/// </summary>
		public static void Flip(byte[] bits) {
			if (bits == null) {
				return;
			}
			for (int i = 0; i < bits.Length; i++) {
				bits[i] = reversed[bits[i]];
			}
		}

		/// <summary>
		/// Copies count elements from src[srcIndex..] to dst[dstIndex..], shifting each value left
		/// by shift bits (a negative shift shifts right). The arrays may have different integer
		/// element types; values are sign-extended from signed sources and truncated to the
		/// destination type. src and dst may be the same array.
		/// </summary>
		public static void Shift(Array src, int srcIndex, Array dst, int dstIndex, int count, int shift) {
			if (src == null || dst == null) {
				throw new ArgumentNullException(src == null ? "src" : "dst");
			}
			if (count < 0 || srcIndex < 0 || dstIndex < 0 || srcIndex + count > src.Length || dstIndex + count > dst.Length) {
				throw new ArgumentOutOfRangeException("count");
			}
			byte[] srcBytes = src.GetType() == typeof(byte[]) ? (byte[])src : null;
			byte[] dstBytes = dst.GetType() == typeof(byte[]) ? (byte[])dst : null;
			if (srcBytes != null && dstBytes != null) {
				for (int i = 0; i < count; i++) {
					int v = srcBytes[srcIndex + i];
					dstBytes[dstIndex + i] = (byte)(shift >= 0 ? v << shift : v >> -shift);
				}
				return;
			}
			ushort[] srcWords = src.GetType() == typeof(ushort[]) ? (ushort[])src : null;
			if (srcWords != null && dstBytes != null) {
				for (int i = 0; i < count; i++) {
					int v = srcWords[srcIndex + i];
					dstBytes[dstIndex + i] = (byte)(shift >= 0 ? v << shift : v >> -shift);
				}
				return;
			}
			Func<int, long> get = Reader(src);
			Action<int, long> set = Writer(dst);
			bool backwards = ReferenceEquals(src, dst) && dstIndex > srcIndex;
			for (int k = 0; k < count; k++) {
				int i = backwards ? count - 1 - k : k;
				long v = get(srcIndex + i);
				set(dstIndex + i, shift >= 0 ? v << shift : v >> -shift);
			}
		}

		static Func<int, long> Reader(Array a) {
			if (a.GetType() == typeof(byte[])) { byte[] t = (byte[])a; return i => t[i]; }
			if (a.GetType() == typeof(sbyte[])) { sbyte[] t = (sbyte[])a; return i => t[i]; }
			if (a.GetType() == typeof(ushort[])) { ushort[] t = (ushort[])a; return i => t[i]; }
			if (a.GetType() == typeof(short[])) { short[] t = (short[])a; return i => t[i]; }
			if (a.GetType() == typeof(uint[])) { uint[] t = (uint[])a; return i => t[i]; }
			if (a.GetType() == typeof(int[])) { int[] t = (int[])a; return i => t[i]; }
			if (a.GetType() == typeof(long[])) { long[] t = (long[])a; return i => t[i]; }
			if (a.GetType() == typeof(ulong[])) { ulong[] t = (ulong[])a; return i => (long)t[i]; }
			throw new ArgumentException("Unsupported array type: " + a.GetType());
		}

		static Action<int, long> Writer(Array a) {
			unchecked {
				if (a.GetType() == typeof(byte[])) { byte[] t = (byte[])a; return (i, v) => t[i] = (byte)v; }
				if (a.GetType() == typeof(sbyte[])) { sbyte[] t = (sbyte[])a; return (i, v) => t[i] = (sbyte)v; }
				if (a.GetType() == typeof(ushort[])) { ushort[] t = (ushort[])a; return (i, v) => t[i] = (ushort)v; }
				if (a.GetType() == typeof(short[])) { short[] t = (short[])a; return (i, v) => t[i] = (short)v; }
				if (a.GetType() == typeof(uint[])) { uint[] t = (uint[])a; return (i, v) => t[i] = (uint)v; }
				if (a.GetType() == typeof(int[])) { int[] t = (int[])a; return (i, v) => t[i] = (int)v; }
				if (a.GetType() == typeof(long[])) { long[] t = (long[])a; return (i, v) => t[i] = v; }
				if (a.GetType() == typeof(ulong[])) { ulong[] t = (ulong[])a; return (i, v) => t[i] = (ulong)v; }
			}
			throw new ArgumentException("Unsupported array type: " + a.GetType());
		}

		/// <summary>
		/// The same bits read as signed: ushort[] gives short[], byte[] sbyte[], uint[] int[].
		/// Already signed arrays are returned as they are; null gives null.
		/// </summary>
		public static Array ToSigned(Array a) {
			if (a == null) {
				return null;
			}
			Array result;
			if (a.GetType() == typeof(ushort[])) {
				result = new short[a.Length];
			} else if (a.GetType() == typeof(byte[])) {
				result = new sbyte[a.Length];
			} else if (a.GetType() == typeof(uint[])) {
				result = new int[a.Length];
			} else {
				return a;
			}
			Buffer.BlockCopy(a, 0, result, 0, Buffer.ByteLength(a));
			return result;
		}

		/// <summary>
		/// The same bits read as unsigned: short[] gives ushort[], sbyte[] byte[], int[] uint[].
		/// Already unsigned arrays are returned as they are; null gives null.
		/// </summary>
		public static Array ToUnsigned(Array a) {
			if (a == null) {
				return null;
			}
			Array result;
			if (a.GetType() == typeof(short[])) {
				result = new ushort[a.Length];
			} else if (a.GetType() == typeof(sbyte[])) {
				result = new byte[a.Length];
			} else if (a.GetType() == typeof(int[])) {
				result = new uint[a.Length];
			} else {
				return a;
			}
			Buffer.BlockCopy(a, 0, result, 0, Buffer.ByteLength(a));
			return result;
		}
	}
}
