// Stand-in for the framework's in-memory attribute values: typed values, sequences (object arrays)
// and attributes, with the conversions between the stored and the requested element types.
using System;
using System.Collections.Generic;
using System.Globalization;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject {

	/// <summary>Element types of the pms representation codes and conversions between typed arrays.</summary>
	internal static class ValueConverter {

		internal static Type ElementTypeOf(int pmsVR) {
			switch (pmsVR) {
				case 0: return typeof(byte);
				case 1: case 2: return typeof(short);
				case 3: case 4: return typeof(ushort);
				case 5: case 6: return typeof(int);
				case 7: case 8: return typeof(uint);
				case 9: case 10: return typeof(long);
				case 11: case 12: return typeof(float);
				case 13: case 14: return typeof(double);
				case 15: case 16: case 17: case 18: return typeof(string);
				default: return null;
			}
		}

		/// <summary>The pms code of a typed array (single or multiple value form).</summary>
		internal static int PmsOf(Array values) {
			Type t = values.GetType().GetElementType();
			int single;
			if (t == typeof(byte)) return 0;
			else if (t == typeof(short)) single = 1;
			else if (t == typeof(ushort)) single = 3;
			else if (t == typeof(int)) single = 5;
			else if (t == typeof(uint)) single = 7;
			else if (t == typeof(long)) single = 9;
			else if (t == typeof(float)) single = 11;
			else if (t == typeof(double)) single = 13;
			else single = 15;
			return values.Length == 1 ? single : single + 1;
		}

		private static bool IsNumeric(Type t) {
			return t == typeof(byte) || t == typeof(short) || t == typeof(ushort) || t == typeof(int) ||
				t == typeof(uint) || t == typeof(long) || t == typeof(float) || t == typeof(double);
		}

		/// <summary>
		/// Converts source to an array of target elements. Raw bytes and wider numbers are
		/// reinterpreted (little endian, as OB/OW data); strings are split at '\' and parsed;
		/// numbers are converted element by element.
		/// </summary>
		internal static Array Convert(Array source, Type target) {
			if (source == null) {
				return null;
			}
			Type st = source.GetType().GetElementType();
			if (st == target) {
				return (Array)source.Clone();
			}
			if (IsNumeric(st) && IsNumeric(target) && (st == typeof(byte) || target == typeof(byte))) {
				int size = Buffer.ByteLength(Array.CreateInstance(target, 1));
				Array result = Array.CreateInstance(target, Buffer.ByteLength(source) / size);
				Buffer.BlockCopy(source, 0, result, 0, result.Length * size);
				return result;
			}
			List<object> items = new List<object>();
			foreach (object item in source) {
				if (item is string && target != typeof(string)) {
					foreach (string part in ((string)item).Split('\\')) {
						string p = part.Trim(' ', '\0');
						if (p.Length > 0) {
							items.Add(Parse(p, target));
						}
					}
				} else {
					items.Add(ToElement(item, target));
				}
			}
			Array converted = Array.CreateInstance(target, items.Count);
			for (int i = 0; i < items.Count; i++) {
				converted.SetValue(items[i], i);
			}
			return converted;
		}

		private static object Parse(string s, Type target) {
			if (target == typeof(float) || target == typeof(double)) {
				return ToElement(double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture), target);
			}
			long l;
			if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) {
				return ToElement(l, target);
			}
			return ToElement(double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture), target);
		}

		private static object ToElement(object value, Type target) {
			if (target == typeof(string)) {
				if (value == null) return null;
				if (value is float) return ((float)value).ToString("R", CultureInfo.InvariantCulture);
				if (value is double) return ((double)value).ToString("R", CultureInfo.InvariantCulture);
				return System.Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			if (target == typeof(double)) return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
			if (target == typeof(float)) return (float)System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
			long l = (value is float || value is double) ?
				(long)Math.Round(System.Convert.ToDouble(value)) : System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
			unchecked {
				if (target == typeof(byte)) return (byte)l;
				if (target == typeof(short)) return (short)l;
				if (target == typeof(ushort)) return (ushort)l;
				if (target == typeof(int)) return (int)l;
				if (target == typeof(uint)) return (uint)l;
				return l;
			}
		}

		/// <summary>The values as numbers, or null when one of them is not a number.</summary>
		internal static double[] AsNumbers(Array values) {
			try {
				return (double[])Convert(values, typeof(double));
			} catch (FormatException) {
				return null;
			} catch (InvalidCastException) {
				return null;
			}
		}
	}

	/// <summary>A typed attribute value: an array of numbers or strings.</summary>
	public class DataValue : IDataAttributeValue, IString, IStringArray, IUInt32 {
		private Array values;

		public DataValue(Array values) {
			if (values == null) {
				throw new ArgumentNullException("values");
			}
			this.values = values;
		}

		/// <summary>The stored array itself.</summary>
		public Array Values {
			get { return values; }
		}

		/// <summary>The stored values converted to elementType (a new array).</summary>
		public Array GetValues(Type elementType) {
			return ValueConverter.Convert(values, elementType);
		}

		public int NrOfElements {
			get { return values.Length; }
		}

		public void InitFrom(IDataAttributeValue dataAttributeValue) {
			if (dataAttributeValue is DataValue) {
				values = (Array)((DataValue)dataAttributeValue).values.Clone();
			} else if (dataAttributeValue is IStringArray) {
				IStringArray strings = (IStringArray)dataAttributeValue;
				int n = dataAttributeValue.NrOfElements;
				values = n > 0 ? strings.GetElementsRange(0, n - 1) : new string[0];
			} else if (dataAttributeValue is IString) {
				values = new string[] { ((IString)dataAttributeValue).Value };
			} else {
				throw new NotSupportedException("cannot initialize a typed value from " +
					(dataAttributeValue == null ? "null" : dataAttributeValue.GetType().Name));
			}
		}

		public CompareResult Compare(IDataAttributeValue compareValue) {
			DataValue other = compareValue as DataValue;
			if (other == null) {
				return CompareResult.CouldNotBeCompared;
			}
			if (values.Length != other.values.Length) {
				return CompareResult.NOT_EQUALS;
			}
			Type t1 = values.GetType().GetElementType();
			Type t2 = other.values.GetType().GetElementType();
			if (t1 != typeof(string) || t2 != typeof(string)) {
				double[] a = ValueConverter.AsNumbers(values);
				double[] b = ValueConverter.AsNumbers(other.values);
				if (a != null && b != null) {
					if (a.Length != b.Length) {
						return CompareResult.NOT_EQUALS;
					}
					for (int i = 0; i < a.Length; i++) {
						if (!a[i].Equals(b[i])) {
							return CompareResult.NOT_EQUALS;
						}
					}
					return CompareResult.EQUALS;
				}
			}
			string[] s1 = (string[])ValueConverter.Convert(values, typeof(string));
			string[] s2 = (string[])ValueConverter.Convert(other.values, typeof(string));
			for (int i = 0; i < s1.Length; i++) {
				string x = s1[i] == null ? null : s1[i].TrimEnd(' ', '\0');
				string y = s2[i] == null ? null : s2[i].TrimEnd(' ', '\0');
				if (!string.Equals(x, y, StringComparison.Ordinal)) {
					return CompareResult.NOT_EQUALS;
				}
			}
			return CompareResult.EQUALS;
		}

		/// <summary>IString: the single string, or the values joined with '\' (DICOM multi-value).</summary>
		public string Value {
			get {
				string[] s = (string[])ValueConverter.Convert(values, typeof(string));
				return s.Length == 1 ? s[0] : string.Join("\\", s);
			}
			set {
				values = new string[] { value };
			}
		}

		public string[] GetElementsRange(int from, int toInclusive) {
			string[] s = (string[])ValueConverter.Convert(values, typeof(string));
			string[] range = new string[toInclusive - from + 1];
			Array.Copy(s, from, range, 0, range.Length);
			return range;
		}

		public override string ToString() {
			return Value;
		}
	}

	/// <summary>A sequence value. Changes of the array or of its items are reported by the owning objects.</summary>
	public class DataObjectArray : IDataObjectArray, IDataAttributeWriteAccess {
		private readonly List<IDataObject> elements = new List<IDataObject>();
		private readonly List<DataAttribute> owners = new List<DataAttribute>();

		public void Init(int size) {
			IDataObject[] old;
			lock (elements) {
				old = elements.ToArray();
				elements.Clear();
				for (int i = 0; i < size; i++) {
					elements.Add(null);
				}
			}
			Unlink(old);
			NotifyOwners();
		}

		public int NrOfElements {
			get { lock (elements) { return elements.Count; } }
		}

		public IDataObject this[int index] {
			get { lock (elements) { return elements[index]; } }
			set {
				IDataObject old;
				lock (elements) {
					old = elements[index];
					elements[index] = value;
				}
				Unlink(old);
				Link(value);
				NotifyOwners();
			}
		}

		public IDataObject get_Element(int index) {
			return this[index];
		}

		public IDataObject[] GetElementsRange(int from, int toInclusive) {
			lock (elements) {
				return elements.GetRange(from, toInclusive - from + 1).ToArray();
			}
		}

		public void SetElementsRange(int from, int toInclusive, IDataObject[] newElements) {
			List<IDataObject> old = new List<IDataObject>();
			lock (elements) {
				for (int i = from; i <= toInclusive; i++) {
					IDataObject value = newElements[i - from];
					if (i < elements.Count) {
						old.Add(elements[i]);
						elements[i] = value;
					} else {
						while (elements.Count < i) {
							elements.Add(null);
						}
						elements.Add(value);
					}
				}
			}
			foreach (IDataObject o in old) {
				Unlink(o);
			}
			for (int i = from; i <= toInclusive; i++) {
				Link(newElements[i - from]);
			}
			NotifyOwners();
		}

		IDataObject[] IDataAttributeWriteAccess.DataObject {
			set {
				IDataObject[] old;
				lock (elements) {
					old = elements.ToArray();
					elements.Clear();
					if (value != null) {
						elements.AddRange(value);
					}
				}
				Unlink(old);
				if (value != null) {
					foreach (IDataObject o in value) {
						Link(o);
					}
				}
				NotifyOwners();
			}
		}

		string[] IDataAttributeWriteAccess.String {
			set { throw new NotSupportedException("a sequence holds data objects only"); }
		}

		byte[] IDataAttributeWriteAccess.Byte {
			set { throw new NotSupportedException("a sequence holds data objects only"); }
		}

		/// <summary>Deep copy: the items are copied, not shared.</summary>
		public void InitFrom(IDataAttributeValue dataAttributeValue) {
			IDataObjectArray source = dataAttributeValue as IDataObjectArray;
			if (source == null) {
				throw new NotSupportedException("a sequence can only be initialized from a sequence");
			}
			int n = source.NrOfElements;
			IDataObject[] copies = new IDataObject[n];
			for (int i = 0; i < n; i++) {
				copies[i] = DataObject.CopyOf(source[i]);
			}
			((IDataAttributeWriteAccess)this).DataObject = copies;
		}

		/// <summary>Equal when both hold the same number of items and the items are equal attribute by attribute.</summary>
		public CompareResult Compare(IDataAttributeValue compareValue) {
			IDataObjectArray other = compareValue as IDataObjectArray;
			if (other == null) {
				return CompareResult.CouldNotBeCompared;
			}
			int n = NrOfElements;
			if (n != other.NrOfElements) {
				return CompareResult.NOT_EQUALS;
			}
			for (int i = 0; i < n; i++) {
				if (!CompareUtil.ObjectsEqual(this[i], other[i])) {
					return CompareResult.NOT_EQUALS;
				}
			}
			return CompareResult.EQUALS;
		}

		internal void AddOwner(DataAttribute attribute) {
			lock (owners) {
				if (!owners.Contains(attribute)) {
					owners.Add(attribute);
				}
			}
		}

		internal void RemoveOwner(DataAttribute attribute) {
			lock (owners) {
				owners.Remove(attribute);
			}
		}

		/// <summary>True while an object holds this sequence (through one of its attributes).</summary>
		internal bool IsAttached {
			get {
				lock (owners) {
					foreach (DataAttribute attribute in owners) {
						if (attribute.HasOwners) {
							return true;
						}
					}
					return false;
				}
			}
		}

		/// <summary>Makes the items report their changes to this sequence again.</summary>
		internal void LinkItems() {
			foreach (IDataObject item in Items()) {
				Link(item);
			}
		}

		/// <summary>Stops the items reporting to this sequence (it is no longer held by an object).</summary>
		internal void UnlinkItems() {
			Unlink(Items());
		}

		private IDataObject[] Items() {
			lock (elements) {
				return elements.ToArray();
			}
		}

		/// <summary>Tells every object holding this sequence that its items changed.</summary>
		internal void NotifyOwners() {
			DataAttribute[] current;
			lock (owners) {
				current = owners.ToArray();
			}
			IDataObject[] items = null;
			foreach (DataAttribute attribute in current) {
				if (items == null) {
					lock (elements) {
						items = elements.ToArray();
					}
				}
				attribute.NotifyNestedChanged(items);
			}
		}

		private void Link(IDataObject item) {
			DataObject impl = item as DataObject;
			if (impl != null) {
				impl.AddContainer(this);
			}
		}

		private void Unlink(IDataObject item) {
			DataObject impl = item as DataObject;
			if (impl != null) {
				impl.RemoveContainer(this);
			}
		}

		private void Unlink(IDataObject[] items) {
			foreach (IDataObject item in items) {
				Unlink(item);
			}
		}
	}

	/// <summary>An attribute: tag, pms and DICOM representation, value and dictionary.</summary>
	public class DataAttribute : IDataAttribute, IDataAttributeModifyValue, IDataAttributeWriteAccess, IPkgDataAttribute, IGetDataDictionary {
		private uint tag;
		private int pmsRepresentation = -1;
		private int dicomRepresentation = -1;
		private IDataAttributeValue value;
		private IDataDictionary dictionary;
		private readonly List<DataObject> owners = new List<DataObject>();

		public DataAttribute() {
		}

		public DataAttribute(uint tag, int pmsRepresentation, int dicomRepresentation, IDataAttributeValue value, IDataDictionary dictionary) {
			this.tag = tag;
			this.pmsRepresentation = pmsRepresentation;
			this.dicomRepresentation = dicomRepresentation;
			this.dictionary = dictionary;
			SetValue(value);
		}

		public uint Tag {
			get { return tag; }
		}

		public int PMSRepresentation {
			get { return pmsRepresentation; }
		}

		public int DICOMRepresentation {
			get { return dicomRepresentation; }
		}

		public IDataDictionary Dictionary {
			get { return dictionary; }
		}

		/// <summary>Setting the value reports a change through every object holding this attribute.</summary>
		public IDataAttributeValue Value {
			get { return value; }
			set {
				SetValue(value);
				if (pmsRepresentation < 0 && value != null) {
					pmsRepresentation = DataObject.InferPms(value);
				}
				NotifyChanged();
			}
		}

		public void Init(uint tag, IDataDictionary dictionary) {
			this.tag = tag;
			this.dictionary = dictionary;
			IDataAttributeDefinition definition = DAIDictionaryUtil.GetAttributeDefinition(tag, dictionary);
			if (definition != null) {
				pmsRepresentation = definition.PMSRepresentation;
				dicomRepresentation = definition.DICOMRepresentation;
			}
		}

		/// <summary>Copies tag, representations and dictionary; typed values and sequences are deep-copied, bulk values shared.</summary>
		public void InitFrom(IDataAttribute dataAttribute) {
			tag = dataAttribute.Tag;
			pmsRepresentation = dataAttribute.PMSRepresentation;
			dicomRepresentation = dataAttribute.DICOMRepresentation;
			IGetDataDictionary dict = dataAttribute as IGetDataDictionary;
			if (dict != null) {
				dictionary = dict.Dictionary;
			}
			SetValue(CopyValue(dataAttribute.Value));
			NotifyChanged();
		}

		public string[] String {
			set {
				if (dicomRepresentation < 0) {
					dicomRepresentation = 10; // LO
				}
				pmsRepresentation = value != null && value.Length == 1 ? 15 : 16;
				Value = new DataValue(value == null ? new string[0] : (string[])value.Clone());
			}
		}

		public byte[] Byte {
			set {
				if (dicomRepresentation < 0) {
					dicomRepresentation = 12; // OB
				}
				pmsRepresentation = 0;
				Value = new DataValue(value == null ? new byte[0] : (byte[])value.Clone());
			}
		}

		IDataObject[] IDataAttributeWriteAccess.DataObject {
			set {
				pmsRepresentation = 20;
				dicomRepresentation = 17; // SQ
				DataObjectArray array = new DataObjectArray();
				((IDataAttributeWriteAccess)array).DataObject = value;
				Value = array;
			}
		}

		/// <summary>A copy of a value: typed values and sequences are copied, other values (bulk) shared.</summary>
		internal static IDataAttributeValue CopyValue(IDataAttributeValue value) {
			if (value is DataValue) {
				return new DataValue((Array)((DataValue)value).Values.Clone());
			}
			if (value is IDataObjectArray) {
				DataObjectArray copy = new DataObjectArray();
				copy.InitFrom(value);
				return copy;
			}
			return value;
		}

		internal bool HasOwners {
			get { lock (owners) { return owners.Count > 0; } }
		}

		internal void AddOwner(DataObject owner) {
			lock (owners) {
				if (!owners.Contains(owner)) {
					owners.Add(owner);
				}
			}
			DataObjectArray array = value as DataObjectArray;
			if (array != null) {
				array.LinkItems();
			}
		}

		/// <summary>Detaches the attribute from owner; a sequence no object holds any more lets go of its items.</summary>
		internal void RemoveOwner(DataObject owner) {
			bool detached;
			lock (owners) {
				owners.Remove(owner);
				detached = owners.Count == 0;
			}
			DataObjectArray array = value as DataObjectArray;
			if (detached && array != null && !array.IsAttached) {
				array.UnlinkItems();
			}
		}

		internal void NotifyNestedChanged(IDataObject[] items) {
			foreach (DataObject owner in Owners()) {
				owner.OnNestedChanged(tag, items);
			}
		}

		private void NotifyChanged() {
			foreach (DataObject owner in Owners()) {
				owner.OnAttributeValueChanged(this);
			}
		}

		private DataObject[] Owners() {
			lock (owners) {
				return owners.ToArray();
			}
		}

		private void SetValue(IDataAttributeValue newValue) {
			DataObjectArray old = value as DataObjectArray;
			if (old != null && !ReferenceEquals(old, newValue)) {
				old.RemoveOwner(this);
			}
			value = newValue;
			DataObjectArray array = newValue as DataObjectArray;
			if (array != null) {
				array.AddOwner(this);
			}
		}
	}
}
