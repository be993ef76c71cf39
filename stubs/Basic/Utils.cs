// Stand-in for the framework's small Display.Basic helpers: Utils (ids, file extensions, hex,
// emptiness tests, parsing), StringUtils (splitting at a character) and Tag (DICOM tag parts).
using System;
using System.Collections;
using System.Globalization;
using System.IO;

namespace Zentevik.EvvaVex.Private.Viewing.Display.Basic {
	public static class Utils {
		/// <summary>
		/// A short identification of an object: its type name and identity hash, e.g.
		/// "DICOMCodec@2a4f1c". Null gives "null".
		/// </summary>
		public static string Id(object o) {
			if (o == null) {
				return "null";
			}
			return o.GetType().Name + "@" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o).ToString("x");
		}

		/// <summary>
		/// The extension of a file name in lower case without the dot ("a/b.DCM" gives "dcm");
		/// "" when there is none, null for a null name.
		/// </summary>
		public static string GetExtension(string fileName) {
			if (fileName == null) {
				return null;
			}
			int slash = Math.Max(fileName.LastIndexOf('/'), fileName.LastIndexOf('\\'));
			int dot = fileName.LastIndexOf('.');
			if (dot <= slash || dot == fileName.Length - 1) {
				return "";
			}
			return fileName.Substring(dot + 1).ToLowerInvariant();
		}

		/// <summary>
		/// Upper-case hexadecimal, padded with zeros to at least the given number of digits.
		/// </summary>
		public static string ToHex(int value, int digits) {
			return value.ToString("X" + digits, CultureInfo.InvariantCulture);
		}

		public static bool IsNullOrEmpty<T>(T collection) where T : ICollection {
			return collection == null || collection.Count == 0;
		}

		/// <summary>
		/// A new list holding the elements of the array; null gives an empty list.
		/// </summary>
		public static IList MakeList(object[] array) {
			ArrayList list = new ArrayList();
			if (array != null) {
				list.AddRange(array);
			}
			return list;
		}

		/// <summary>
		/// Clamps value into [low, high].
		/// </summary>
		public static float Bound(float low, float value, float high) {
			if (value < low) {
				return low;
			}
			if (value > high) {
				return high;
			}
			return value;
		}

		/// <summary>
		/// Parses a decimal integer (surrounding blanks allowed, invariant culture).
		/// Throws FormatException or OverflowException like int.Parse.
		/// </summary>
		public static int ParseInt(string s) {
			if (s == null) {
				throw new FormatException("null is not an integer");
			}
			return int.Parse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
		}
	}

	public static class StringUtils {
		/// <summary>
		/// The part before the first occurrence of c; the whole string when c does not occur.
		/// </summary>
		public static string LeftString(string s, char c) {
			if (s == null) {
				return null;
			}
			int i = s.IndexOf(c);
			return i < 0 ? s : s.Substring(0, i);
		}

		/// <summary>
		/// The part after the first occurrence of c; "" when c does not occur.
		/// </summary>
		public static string RightString(string s, char c) {
			if (s == null) {
				return null;
			}
			int i = s.IndexOf(c);
			return i < 0 ? "" : s.Substring(i + 1);
		}
	}

	public static class Tag {
		/// <summary>
		/// The group number of a DICOM tag (the upper 16 bits), e.g. 0x00280010 gives 0x0028.
		/// </summary>
		public static uint GetGroup(uint tag) {
			return tag >> 16;
		}
	}
}
