// Stand-in for the framework's Display.Basic.Memory: ArrayFactory (creating, copying and
// reshaping arrays) and Garbage (a cache of shared objects that does not keep them alive).
using System;
using System.Collections.Generic;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic.Memory {
	public static class ArrayFactory {
		/// <summary>
		/// A new zeroed array of the element type.
		/// </summary>
		public static Array Create(Type elementType, long length) {
			return Array.CreateInstance(elementType, length);
		}

		/// <summary>
		/// Hands an array back that the caller no longer uses. This stand-in keeps no pool: the
		/// array is left to the garbage collector, so it is never handed out again.
		/// </summary>
		public static void ReUse(Array array) {
		}

		/// <summary>
		/// Copies length elements; the arrays may be the same.
		/// </summary>
		public static void Copy(Array src, long srcIndex, Array dst, long dstIndex, long length) {
			Array.Copy(src, srcIndex, dst, dstIndex, length);
		}

		/// <summary>
		/// Copies bytes between unmanaged (or pinned) memory blocks.
		/// </summary>
		public static unsafe void Copy(IntPtr src, IntPtr dst, long bytes) {
			if (bytes <= 0) {
				return;
			}
			if (src == IntPtr.Zero || dst == IntPtr.Zero) {
				throw new ArgumentNullException(src == IntPtr.Zero ? "src" : "dst");
			}
			Buffer.MemoryCopy(src.ToPointer(), dst.ToPointer(), bytes, bytes);
		}

		/// <summary>
		/// A new array with the elements of a followed by those of b, of a's element type (b's
		/// when a is null). A null argument counts as empty; both null give null.
		/// </summary>
		public static Array Concatenate(Array a, Array b) {
			if (a == null && b == null) {
				return null;
			}
			Type elementType = (a ?? b).GetType().GetElementType();
			int la = a == null ? 0 : a.Length;
			int lb = b == null ? 0 : b.Length;
			Array result = Array.CreateInstance(elementType, la + lb);
			if (la > 0) {
				Array.Copy(a, 0, result, 0, la);
			}
			if (lb > 0) {
				Array.Copy(b, 0, result, la, lb);
			}
			return result;
		}

		/// <summary>
		/// A shallow copy; null gives null.
		/// </summary>
		public static Array Clone(Array a) {
			return a == null ? null : (Array)a.Clone();
		}

		/// <summary>
		/// A new array one longer, with element appended. A null array gives a one-element array
		/// of the element's type.
		/// </summary>
		public static Array AddElement(Array array, object element) {
			if (array == null) {
				Array single = Array.CreateInstance(element == null ? typeof(object) : element.GetType(), 1);
				single.SetValue(element, 0);
				return single;
			}
			Array result = Array.CreateInstance(array.GetType().GetElementType(), array.Length + 1);
			Array.Copy(array, result, array.Length);
			result.SetValue(element, array.Length);
			return result;
		}

		/// <summary>
		/// A new array without the element at index (an empty array when it was the only one).
		/// An index out of range gives an unchanged copy; null gives null.
		/// </summary>
		public static Array RemoveElement(Array array, int index) {
			if (array == null) {
				return null;
			}
			if (index < 0 || index >= array.Length) {
				return (Array)array.Clone();
			}
			Array result = Array.CreateInstance(array.GetType().GetElementType(), array.Length - 1);
			Array.Copy(array, 0, result, 0, index);
			Array.Copy(array, index + 1, result, index, array.Length - index - 1);
			return result;
		}

		/// <summary>
		/// A new array without the first element equal to element (an empty array when it was
		/// the only one); an unchanged copy when there is none. Null gives null.
		/// </summary>
		public static Array RemoveElement(Array array, object element) {
			if (array == null) {
				return null;
			}
			int index = Array.IndexOf(array, element);
			return RemoveElement(array, index);
		}

		/// <summary>
		/// A new array of the given length holding the first elements of array (padded with
		/// default values when longer).
		/// </summary>
		public static Array Resize(Array array, int length) {
			if (array == null) {
				return null;
			}
			Array result = Array.CreateInstance(array.GetType().GetElementType(), length);
			Array.Copy(array, result, Math.Min(length, array.Length));
			return result;
		}
	}

	/// <summary>
	/// A process-wide cache of shared objects by key. It holds them weakly: an entry disappears
	/// once nothing else uses its object, and Get then returns null.
	/// </summary>
	public static class Garbage {
		static readonly Dictionary<string, WeakReference> entries = new Dictionary<string, WeakReference>();

		public static object Get(string key) {
			lock (entries) {
				WeakReference r;
				if (key == null || !entries.TryGetValue(key, out r)) {
					return null;
				}
				object o = r.Target;
				if (o == null) {
					entries.Remove(key);
				}
				return o;
			}
		}

		public static void Put(string key, object value) {
			if (key == null) {
				throw new ArgumentNullException("key");
			}
			lock (entries) {
				if (value == null) {
					entries.Remove(key);
				} else {
					entries[key] = new WeakReference(value);
				}
			}
		}

		public static void Remove(string key) {
			if (key == null) {
				return;
			}
			lock (entries) {
				entries.Remove(key);
			}
		}
	}
}
