// Stand-in for the framework's DICOM streamer (broker alias "IDataObjectDICOMStreaming") and its
// interfaces. It reads and writes DICOM Part 10: a 128-byte preamble, "DICM", the group 0002 meta
// header in explicit VR little endian, then the dataset in explicit or implicit VR little endian
// (the two uncompressed little endian transfer syntaxes; others are refused).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zentevik.EvvaVex.Private.Base.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.Dicom;
using Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess;
using Zentevik.EvvaVex.Private.Interfaces.Utilities.IO;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom.DataAccess {

	/// <summary>Writes and reads a data object (with its meta header) as a DICOM stream.</summary>
	public interface IDataObjectDICOMStreaming {
		void WriteDataObject(IByteOutputStream output, IDataObject metaHeader, IDataObject dataObject);
		void ReadDataObject(IByteInputStream input, IDataObjectModify metaHeader, IDataObjectModify dataObject);
	}

	/// <summary>Reads a data object from a named file.</summary>
	public interface IDataObjectURLInput {
		void ReadDataObject(string url, IDataObjectModify metaHeader, IDataObjectModify dataObject);
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.Dicom {

	public interface IDICOMConnection {
		/// <summary>Whether group length attributes (gggg,0000) are written for the dataset groups.</summary>
		bool AddDataGroupLengthAttributes { get; set; }
	}

	public interface IImportContext {
		bool ImportContext { get; set; }
	}

	public interface IDICOMHomeDir {
		/// <summary>The directory relative file names are read from.</summary>
		string DICOMHomeDir { get; set; }
	}
}

namespace Zentevik.EvvaVex.Private.Base.Utilities.IO {

	/// <summary>
	/// DICOM Part 10 reader and writer over the in-memory data objects. Strings keep their text
	/// (multiple values split at '\'), binary VRs become typed arrays, pixel and overlay data
	/// become bulk values, sequences become object arrays. A stream without "DICM" is read as a
	/// bare dataset (explicit or implicit VR, guessed from the first element).
	/// </summary>
	public class DicomStreaming : IDataObjectDICOMStreaming, IDataObjectURLInput, IDICOMConnection, IImportContext, IDICOMHomeDir {
		public const string ExplicitVRLittleEndian = "1.2.840.10008.1.2.1";
		public const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";

		// DICOM VR codes (alphabetical, see DataDictionary).
		private const int AT = 2, CS = 3, DS = 5, FL = 7, FD = 8, IS = 9, LO = 10, LT = 11, OB = 12, OW = 13,
			SL = 16, SQ = 17, SS = 18, ST = 19, UI = 21, UL = 22, UN = 23, US = 24, UT = 25;
		private static readonly string[] vrNames = {
			"AE", "AS", "AT", "CS", "DA", "DS", "DT", "FL", "FD", "IS", "LO", "LT", "OB",
			"OW", "PN", "SH", "SL", "SQ", "SS", "ST", "TM", "UI", "UL", "UN", "US", "UT"
		};
		private const uint Item = 0xFFFEE000, ItemDelimiter = 0xFFFEE00D, SequenceDelimiter = 0xFFFEE0DD;
		private const uint UndefinedLength = 0xFFFFFFFF;
		private const uint PixelData = 0x7FE00010;

		private static readonly Encoding latin1 = Encoding.GetEncoding(28591);
		private Encoding encoding = latin1;

		public bool AddDataGroupLengthAttributes { get; set; }

		/// <summary>Kept for the caller; the plain reader reads the same way in either context.</summary>
		public bool ImportContext { get; set; }

		public string DICOMHomeDir { get; set; }

		#region write

		/// <summary>
		/// Writes preamble, "DICM", the group 0002 attributes of metaHeader (of dataObject when
		/// metaHeader is null) and the dataset in the transfer syntax they name (explicit VR little
		/// endian when none). Without any group 0002 attribute only the dataset is written, in
		/// explicit VR little endian.
		/// </summary>
		public void WriteDataObject(IByteOutputStream output, IDataObject metaHeader, IDataObject dataObject) {
			IDataObject meta = metaHeader != null ? metaHeader : (HasMetaGroup(dataObject) ? dataObject : null);
			MemoryStream buffer = new MemoryStream();
			BinaryWriter w = new BinaryWriter(buffer);
			bool explicitVR = true;
			if (meta != null) {
				string syntax = GetTrimmedString(meta, 0x00020010);
				if (syntax == null) {
					syntax = ExplicitVRLittleEndian;
				}
				explicitVR = IsExplicit(syntax);
				encoding = Encoding.ASCII;
				MemoryStream group = new MemoryStream();
				BinaryWriter g = new BinaryWriter(group);
				bool syntaxWritten = meta.HasAttribute(0x00020010);
				foreach (uint tag in SortedTags(meta)) {
					if ((tag >> 16) == 2 && (tag & 0xFFFF) != 0) {
						if (!syntaxWritten && tag > 0x00020010) {
							WriteElement(g, 0x00020010, UI, EncodeStrings(new[] { syntax }, UI), true);
							syntaxWritten = true;
						}
						WriteAttribute(g, meta, meta.GetAttribute(tag), true);
					}
				}
				if (!syntaxWritten) {
					WriteElement(g, 0x00020010, UI, EncodeStrings(new[] { syntax }, UI), true);
				}
				w.Write(new byte[128]);
				w.Write(Encoding.ASCII.GetBytes("DICM"));
				WriteElement(w, 0x00020000, UL, BitConverter.GetBytes((uint)group.Length), true);
				group.WriteTo(buffer);
			}
			encoding = CharacterSet(dataObject);
			WriteDataSet(w, dataObject, explicitVR, AddDataGroupLengthAttributes);
			w.Flush();
			output.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
			output.Flush();
		}

		private static bool HasMetaGroup(IDataObject obj) {
			foreach (uint tag in obj.AttributeTags) {
				if ((tag >> 16) == 2) {
					return true;
				}
			}
			return false;
		}

		private static uint[] SortedTags(IDataObject obj) {
			uint[] tags = (uint[])obj.AttributeTags.Clone();
			Array.Sort(tags);
			return tags;
		}

		/// <summary>The dataset attributes in tag order; group 0002, group lengths and item tags are left out.</summary>
		private void WriteDataSet(BinaryWriter w, IDataObject obj, bool explicitVR, bool groupLengths) {
			uint[] tags = SortedTags(obj);
			int i = 0;
			while (i < tags.Length) {
				uint group = tags[i] >> 16;
				MemoryStream groupBuffer = new MemoryStream();
				BinaryWriter g = new BinaryWriter(groupBuffer);
				for (; i < tags.Length && (tags[i] >> 16) == group; i++) {
					if (group != 2 && group != 0xFFFE && (tags[i] & 0xFFFF) != 0) {
						WriteAttribute(g, obj, obj.GetAttribute(tags[i]), explicitVR);
					}
				}
				g.Flush();
				if (groupBuffer.Length > 0) {
					if (groupLengths) {
						WriteElement(w, group << 16, UL, BitConverter.GetBytes((uint)groupBuffer.Length), explicitVR);
					}
					w.Flush();
					groupBuffer.WriteTo(w.BaseStream);
				}
			}
		}

		private void WriteAttribute(BinaryWriter w, IDataObject obj, IDataAttribute attribute, bool explicitVR) {
			uint tag = attribute.Tag;
			int pms = attribute.PMSRepresentation;
			int vr = attribute.DICOMRepresentation;
			IDataAttributeValue value = attribute.Value;
			if (value is IDataObjectArray || value is IDataObject || pms == 19 || pms == 20) {
				vr = SQ;
			} else if (vr < 0 || vr >= vrNames.Length) {
				vr = VRForPms(pms);
			}
			if (vr == SQ) {
				WriteSequence(w, tag, value, explicitVR);
				return;
			}
			bool stringValue = pms >= 15 && pms <= 18;
			if (stringValue && (vr == OB || vr == OW || vr == UN)) {
				vr = LO; // text stays text when read back
			}
			byte[] bytes = EncodeValue(obj, tag, vr, pms, value);
			if (explicitVR && !IsLongForm(vr) && bytes.Length > 0xFFFE) {
				vr = IsBinary(vr) ? UN : UT; // too long for a 16-bit length
			}
			WriteElement(w, tag, vr, bytes, explicitVR);
		}

		/// <summary>A VR for an attribute without a DICOM representation, from its pms code.</summary>
		private static int VRForPms(int pms) {
			switch (pms) {
				case 1: case 2: return SS;
				case 3: case 4: return US;
				case 5: case 6: return SL;
				case 7: case 8: case 9: case 10: return UL;
				case 11: case 12: return FL;
				case 13: case 14: return FD;
				case 15: case 16: case 17: case 18: return LO;
				case 19: case 20: return SQ;
				case 21: return OW;
				default: return OB;
			}
		}

		/// <summary>The value bytes of one attribute, padded to even length.</summary>
		private byte[] EncodeValue(IDataObject obj, uint tag, int vr, int pms, IDataAttributeValue value) {
			IDataObjectReadAccess read = (IDataObjectReadAccess)obj;
			bool stringValue = pms >= 15 && pms <= 18;
			MemoryStream m = new MemoryStream();
			BinaryWriter b = new BinaryWriter(m);
			switch (vr) {
				case AT:
					foreach (uint t in read.GetUInt32(tag) ?? new uint[0]) {
						b.Write((ushort)(t >> 16));
						b.Write((ushort)t);
					}
					break;
				case US:
					foreach (ushort v in read.GetUInt16(tag) ?? new ushort[0]) b.Write(v);
					break;
				case SS:
					foreach (short v in read.GetInt16(tag) ?? new short[0]) b.Write(v);
					break;
				case UL:
					foreach (uint v in read.GetUInt32(tag) ?? new uint[0]) b.Write(v);
					break;
				case SL:
					foreach (int v in read.GetInt32(tag) ?? new int[0]) b.Write(v);
					break;
				case FL:
					foreach (float v in read.GetSingle(tag) ?? new float[0]) b.Write(v);
					break;
				case FD:
					foreach (double v in read.GetDouble(tag) ?? new double[0]) b.Write(v);
					break;
				case OB: case OW: case UN:
					byte[] raw = value is IBulkData ? BulkBytes(value) : read.GetByte(tag);
					if (raw != null) b.Write(raw);
					break;
				case DS:
					if (!stringValue) {
						double[] numbers = read.GetDouble(tag) ?? new double[0];
						return EncodeStrings(Array.ConvertAll(numbers, FormatDecimalString), vr);
					}
					return EncodeStrings(read.GetString(tag), vr);
				case IS:
					if (!stringValue) {
						long[] numbers = read.GetInt64(tag) ?? new long[0];
						return EncodeStrings(Array.ConvertAll(numbers, n => n.ToString(System.Globalization.CultureInfo.InvariantCulture)), vr);
					}
					return EncodeStrings(read.GetString(tag), vr);
				default:
					return EncodeStrings(read.GetString(tag), vr);
			}
			b.Flush();
			if (m.Length % 2 != 0) {
				m.WriteByte(0);
			}
			return m.ToArray();
		}

		/// <summary>DS allows 16 characters: the shortest round-trip form, else fewer digits.</summary>
		private static string FormatDecimalString(double d) {
			string s = d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
			for (int digits = 15; s.Length > 16 && digits > 0; digits--) {
				s = d.ToString("G" + digits, System.Globalization.CultureInfo.InvariantCulture);
			}
			return s;
		}

		/// <summary>Values joined with '\', padded to even length (UI with NUL, others with a space).</summary>
		private byte[] EncodeStrings(string[] values, int vr) {
			string text = values == null ? "" : string.Join("\\", values);
			byte[] bytes = encoding.GetBytes(text);
			if (bytes.Length % 2 != 0) {
				Array.Resize(ref bytes, bytes.Length + 1);
				bytes[bytes.Length - 1] = vr == UI ? (byte)0 : (byte)' ';
			}
			return bytes;
		}

		/// <summary>All bytes of a bulk value, whatever access it offers.</summary>
		private static byte[] BulkBytes(IDataAttributeValue value) {
			if (value is IBulkDataMemory) {
				return ((IBulkDataMemory)value).BulkDataByReference;
			}
			long size = ((IBulkData)value).Size;
			byte[] bytes = new byte[size];
			if (value is IBulkDataRandomAccess) {
				((IBulkDataRandomAccess)value).GetBulkSegment(0, size, ref bytes, 0);
			} else if (value is IBulkDataAccess) {
				((IBulkDataAccess)value).GetBulk(size, ref bytes);
			} else if (value is IBulkDataStreamAccess) {
				using (Stream s = ((IBulkDataStreamAccess)value).OpenStream()) {
					int total = 0;
					int n;
					while (total < bytes.Length && (n = s.Read(bytes, total, bytes.Length - total)) > 0) {
						total += n;
					}
				}
			} else {
				throw new IOException("bulk value without access: " + value.GetType().Name);
			}
			return bytes;
		}

		/// <summary>A sequence with undefined length, each item with undefined length.</summary>
		private void WriteSequence(BinaryWriter w, uint tag, IDataAttributeValue value, bool explicitVR) {
			WriteTag(w, tag);
			if (explicitVR) {
				w.Write(Encoding.ASCII.GetBytes("SQ"));
				w.Write((ushort)0);
			}
			w.Write(UndefinedLength);
			foreach (IDataObject item in Items(value)) {
				WriteTag(w, Item);
				w.Write(UndefinedLength);
				if (item != null) {
					WriteDataSet(w, item, explicitVR, false);
				}
				WriteTag(w, ItemDelimiter);
				w.Write(0u);
			}
			WriteTag(w, SequenceDelimiter);
			w.Write(0u);
		}

		internal static IDataObject[] Items(IDataAttributeValue value) {
			IDataObjectArray array = value as IDataObjectArray;
			if (array != null) {
				IDataObject[] items = new IDataObject[array.NrOfElements];
				for (int i = 0; i < items.Length; i++) {
					items[i] = array[i];
				}
				return items;
			}
			if (value is IDataObject) {
				return new[] { (IDataObject)value };
			}
			return new IDataObject[0];
		}

		private static void WriteTag(BinaryWriter w, uint tag) {
			w.Write((ushort)(tag >> 16));
			w.Write((ushort)tag);
		}

		private static void WriteElement(BinaryWriter w, uint tag, int vr, byte[] bytes, bool explicitVR) {
			WriteTag(w, tag);
			if (explicitVR) {
				w.Write(Encoding.ASCII.GetBytes(vrNames[vr]));
				if (IsLongForm(vr)) {
					w.Write((ushort)0);
					w.Write((uint)bytes.Length);
				} else {
					w.Write((ushort)bytes.Length);
				}
			} else {
				w.Write((uint)bytes.Length);
			}
			w.Write(bytes);
		}

		private static bool IsBinary(int vr) {
			return vr == AT || vr == FL || vr == FD || vr == OB || vr == OW || vr == SL || vr == SS ||
				vr == UL || vr == UN || vr == US;
		}

		/// <summary>VRs written with 2 reserved bytes and a 32-bit length in explicit VR.</summary>
		private static bool IsLongForm(int vr) {
			return vr == OB || vr == OW || vr == SQ || vr == UN || vr == UT;
		}

		#endregion

		#region read

		/// <summary>
		/// Reads the whole stream. Group 0002 goes into metaHeader, the dataset into dataObject; a
		/// dataObject without a type becomes "FOREIGN".
		/// </summary>
		public void ReadDataObject(IByteInputStream input, IDataObjectModify metaHeader, IDataObjectModify dataObject) {
			byte[] data = ReadAll(input);
			int pos = 0;
			bool explicitVR;
			encoding = latin1;
			if (data.Length >= 132 && data[128] == 'D' && data[129] == 'I' && data[130] == 'C' && data[131] == 'M') {
				pos = ReadElements(data, 132, data.Length, (IDataObject)metaHeader, true, true);
				string syntax = GetTrimmedString((IDataObject)metaHeader, 0x00020010);
				explicitVR = IsExplicit(syntax == null ? ExplicitVRLittleEndian : syntax);
			} else {
				explicitVR = data.Length >= 6 && VRCode(data, 4) >= 0;
			}
			ReadElements(data, pos, data.Length, (IDataObject)dataObject, explicitVR, false);
			IDataObject obj = (IDataObject)dataObject;
			if (string.IsNullOrEmpty(obj.Type) && obj is IPkgDataObject) {
				((IPkgDataObject)obj).Type = "FOREIGN";
			}
		}

		/// <summary>Reads the file url (relative names below DICOMHomeDir).</summary>
		public void ReadDataObject(string url, IDataObjectModify metaHeader, IDataObjectModify dataObject) {
			string path = url;
			if (!string.IsNullOrEmpty(DICOMHomeDir) && !Path.IsPathRooted(url)) {
				path = Path.Combine(DICOMHomeDir, url);
			}
			using (Stream stream = File.OpenRead(path)) {
				ReadDataObject(new StreamToByteInputStreamConverter(stream), metaHeader, dataObject);
			}
		}

		private static byte[] ReadAll(IByteInputStream input) {
			MemoryStream m = new MemoryStream();
			byte[] buffer = new byte[64 * 1024];
			int n;
			while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
				m.Write(buffer, 0, n);
			}
			return m.ToArray();
		}

		private static bool IsExplicit(string syntax) {
			if (syntax == ExplicitVRLittleEndian) {
				return true;
			}
			if (syntax == ImplicitVRLittleEndian) {
				return false;
			}
			throw new IOException("transfer syntax not supported: " + syntax);
		}

		private static string GetTrimmedString(IDataObject obj, uint tag) {
			string[] values = obj.HasAttribute(tag) ? ((IDataObjectReadAccess)obj).GetString(tag) : null;
			return values == null || values.Length == 0 ? null : values[0].Trim(' ', '\0');
		}

		/// <summary>The encoding of the specific character set 0008,0005 (UTF-8 for ISO_IR 192, else Latin-1).</summary>
		private static Encoding CharacterSet(IDataObject obj) {
			string set = GetTrimmedString(obj, 0x00080005);
			return set != null && set.Contains("ISO_IR 192") ? Encoding.UTF8 : latin1;
		}

		/// <summary>
		/// Reads elements from pos up to end into target, or up to an item delimiter (consumed).
		/// With metaOnly it stops before the first element outside group 0002. Returns the position after.
		/// </summary>
		private int ReadElements(byte[] data, int pos, int end, IDataObject target, bool explicitVR, bool metaOnly) {
			IDataDictionary dictionary = target is IGetDataDictionary ? ((IGetDataDictionary)target).Dictionary : null;
			while (pos < end) {
				Need(data, pos, 8);
				uint tag = Tag(data, pos);
				if (metaOnly && (tag >> 16) != 2) {
					break;
				}
				if (tag == ItemDelimiter) {
					return pos + 8;
				}
				int vr;
				uint length;
				if (explicitVR && (tag >> 16) != 0xFFFE) {
					vr = VRCode(data, pos + 4);
					if (vr == -1) {
						throw new IOException(string.Format("bad VR at offset {0}", pos + 4));
					}
					if (IsLongForm(data, pos + 4)) {
						Need(data, pos, 12);
						length = BitConverter.ToUInt32(data, pos + 8);
						pos += 12;
					} else {
						length = BitConverter.ToUInt16(data, pos + 6);
						pos += 8;
					}
				} else {
					length = BitConverter.ToUInt32(data, pos + 4);
					pos += 8;
					vr = DictionaryVR(tag, dictionary);
				}
				if (length == UndefinedLength) {
					if (tag == PixelData) {
						throw new IOException("encapsulated pixel data is not supported");
					}
					List<IDataObject> items = new List<IDataObject>();
					pos = ReadItems(data, pos, -1, dictionary, vr == UN ? false : explicitVR, items);
					((IDataObjectWriteAccess)target).SetDataObject(tag, 20, SQ, items.ToArray());
				} else {
					if (length > data.Length - pos) {
						throw new IOException(string.Format("value of {0:X8} runs past the end", tag));
					}
					if (vr == SQ) {
						List<IDataObject> items = new List<IDataObject>();
						ReadItems(data, pos, pos + (int)length, dictionary, explicitVR, items);
						((IDataObjectWriteAccess)target).SetDataObject(tag, 20, SQ, items.ToArray());
					} else if ((tag & 0xFFFF) != 0) {
						SetValue(target, tag, vr, data, pos, (int)length);
					}
					pos += (int)length;
				}
			}
			return pos;
		}

		/// <summary>Reads sequence items up to end, or up to the sequence delimiter when end is -1.</summary>
		private int ReadItems(byte[] data, int pos, int end, IDataDictionary dictionary, bool explicitVR, List<IDataObject> items) {
			while (end < 0 || pos < end) {
				Need(data, pos, 8);
				uint tag = Tag(data, pos);
				uint length = BitConverter.ToUInt32(data, pos + 4);
				pos += 8;
				if (tag == SequenceDelimiter) {
					break;
				}
				if (tag != Item) {
					throw new IOException(string.Format("item expected at offset {0}", pos - 8));
				}
				Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObject item =
					new Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObject();
				item.Dictionary = dictionary;
				if (length == UndefinedLength) {
					pos = ReadElements(data, pos, data.Length, item, explicitVR, false);
				} else {
					if (length > data.Length - pos) {
						throw new IOException("item runs past the end");
					}
					ReadElements(data, pos, pos + (int)length, item, explicitVR, false);
					pos += (int)length;
				}
				items.Add(item);
			}
			return pos;
		}

		/// <summary>Stores one value: strings by text, binary VRs as typed arrays, pixel/overlay/volume data as bulk.</summary>
		private void SetValue(IDataObject target, uint tag, int vr, byte[] data, int pos, int length) {
			IDataObjectWriteAccess w = (IDataObjectWriteAccess)target;
			switch (vr) {
				case AT: {
					uint[] v = new uint[length / 4];
					for (int i = 0; i < v.Length; i++) {
						v[i] = Tag(data, pos + 4 * i);
					}
					w.SetUInt32(tag, Pms(7, v.Length), vr, v);
					break;
				}
				case US: w.SetUInt16(tag, Pms(3, length / 2), vr, (ushort[])Numbers(data, pos, length, typeof(ushort))); break;
				case SS: w.SetInt16(tag, Pms(1, length / 2), vr, (short[])Numbers(data, pos, length, typeof(short))); break;
				case UL: w.SetUInt32(tag, Pms(7, length / 4), vr, (uint[])Numbers(data, pos, length, typeof(uint))); break;
				case SL: w.SetInt32(tag, Pms(5, length / 4), vr, (int[])Numbers(data, pos, length, typeof(int))); break;
				case FL: w.SetSingle(tag, Pms(11, length / 4), vr, (float[])Numbers(data, pos, length, typeof(float))); break;
				case FD: w.SetDouble(tag, Pms(13, length / 8), vr, (double[])Numbers(data, pos, length, typeof(double))); break;
				case OB: case OW: case UN: {
					byte[] bytes = new byte[length];
					Buffer.BlockCopy(data, pos, bytes, 0, length);
					if (IsBulkTag(tag)) {
						BulkDataRandom bulk = new BulkDataRandom();
						bulk.Init(bytes);
						((IDataObjectAttributeModify)target).SetAttributeValue(tag, 21, vr, bulk);
					} else if (vr == OW) {
						w.SetUInt16(tag, Pms(3, length / 2), vr, (ushort[])Numbers(data, pos, length, typeof(ushort)));
					} else {
						w.SetByte(tag, 0, vr, bytes);
					}
					break;
				}
				default: {
					string text = encoding.GetString(data, pos, length);
					bool textVR = vr == LT || vr == ST || vr == UT;
					string[] values = textVR ? new[] { text } : text.Split('\\');
					for (int i = 0; i < values.Length; i++) {
						values[i] = textVR ? values[i].TrimEnd(' ', '\0') : values[i].Trim(' ', '\0');
					}
					w.SetString(tag, values.Length == 1 ? 15 : 16, vr, values);
					if (tag == 0x00080005) {
						encoding = CharacterSet(target);
					}
					break;
				}
			}
		}

		/// <summary>Tags whose binary value is kept as bulk: pixel data, overlay data (60xx,3000) and volume data.</summary>
		private static bool IsBulkTag(uint tag) {
			return tag == PixelData || (tag & 0xFF01FFFF) == 0x60003000 ||
				tag == VizRenderPresentationStatePublicTags.VolumeData;
		}

		/// <summary>The single-value pms code for one value, the array code otherwise.</summary>
		private static int Pms(int single, int count) {
			return count == 1 ? single : single + 1;
		}

		/// <summary>Little endian numbers (the host is little endian like the stream).</summary>
		private static Array Numbers(byte[] data, int pos, int length, Type elementType) {
			int size = Buffer.ByteLength(Array.CreateInstance(elementType, 1));
			Array values = Array.CreateInstance(elementType, length / size);
			Buffer.BlockCopy(data, pos, values, 0, values.Length * size);
			return values;
		}

		/// <summary>
		/// The VR of tag in implicit VR: the dictionary's, UL for group lengths, CS for the specific
		/// character set (needed to decode the strings), UN when unknown.
		/// </summary>
		private static int DictionaryVR(uint tag, IDataDictionary dictionary) {
			if ((tag & 0xFFFF) == 0) {
				return UL;
			}
			if (tag == 0x00080005) {
				return CS;
			}
			IDataAttributeDefinition definition = DAIDictionaryUtil.GetAttributeDefinition(tag, dictionary);
			int vr = definition == null ? UN : definition.DICOMRepresentation;
			return vr >= 0 && vr < vrNames.Length ? vr : UN;
		}

		/// <summary>
		/// The VR code of the two characters at pos, -1 when they are no VR. VRs outside the 26 map
		/// to the nearest kept one: UC to LO, UR to UT, the other binary ones to UN.
		/// </summary>
		private static int VRCode(byte[] data, int pos) {
			string name = Encoding.ASCII.GetString(data, pos, 2);
			int code = Array.IndexOf(vrNames, name);
			if (code >= 0) {
				return code;
			}
			switch (name) {
				case "UC": return LO;
				case "UR": return UT;
				case "OD": case "OF": case "OL": case "OV": case "SV": case "UV": return UN;
				default: return -1;
			}
		}

		private static bool IsLongForm(byte[] data, int pos) {
			switch (Encoding.ASCII.GetString(data, pos, 2)) {
				case "OB": case "OW": case "SQ": case "UN": case "UT": case "UC": case "UR":
				case "OD": case "OF": case "OL": case "OV": case "SV": case "UV":
					return true;
				default:
					return false;
			}
		}

		private static uint Tag(byte[] data, int pos) {
			return (uint)BitConverter.ToUInt16(data, pos) << 16 | BitConverter.ToUInt16(data, pos + 2);
		}

		private static void Need(byte[] data, int pos, int count) {
			if (pos + count > data.Length) {
				throw new IOException(string.Format("stream ends inside an element header at offset {0}", pos));
			}
		}

		#endregion
	}
}
