// Stand-in for the framework's in-memory data object: typed attributes by tag, sequences, bulk
// values, dictionary, change events with nestable update transactions, and (in the derived
// classes) parent/children and a repository id.
using System;
using System.Collections;
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Exceptions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Private.Interfaces.Utilities;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.DataObject {

	/// <summary>
	/// A flat data object: a type name and attributes by tag. Attribute changes raise the
	/// IActiveDataObjectEvents events; a change inside a sequence item raises NestedDataObjectChanged
	/// (with the sequence tag) on every object holding that sequence, up the nesting. Between
	/// BeginUpdate and the outermost EndUpdate events are collected and raised once per kind.
	/// </summary>
	public class DataObject : IDataObjectReadAccess, IDataObjectWriteAccess, IDataObjectModify, IDataObjectAttributeModify,
		IPkgDataObject, IGetDataDictionary, ISetDictionary, ISetOperator, IActiveDataObjectEvents, IUpdateTransaction, IReferenceCount {

		/// <summary>Type names that are kinds of a more general type (type -> general type).</summary>
		private static readonly Dictionary<string, string> kindOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
			{ "SFImage", "Image" },
			{ "MFImage", "Image" },
			{ "EMRImage", "Image" },
			{ "EnhancedFrame", "Frame" },
		};

		private enum EventKind { Added, Removed, Changed, Nested }

		private struct PendingEvent {
			public EventKind Kind;
			public uint Tag;
			public IDataAttributeValue Value;
			public IDataObject[] Items;
		}

		private readonly object sync = new object();
		private readonly SortedDictionary<uint, IDataAttribute> attributes = new SortedDictionary<uint, IDataAttribute>();
		private readonly List<DataObjectArray> containers = new List<DataObjectArray>();
		private string type;
		private IDataDictionary dictionary;
		private int updateDepth;
		private List<PendingEvent> pending;
		private int referenceCount;

		public event DataAttributeEventHandler DataAttributeAdded;
		public event DataAttributeEventHandler DataAttributeRemoved;
		public event DataAttributeEventHandler DataAttributeChanged;
		public event DataAttributeEventHandler DataAttributeTransientAdded;
		public event DataAttributeEventHandler DataAttributeTransientRemoved;
		public event DataAttributeEventHandler DataAttributeTransientChanged;
		public event NestedDataObjectEventHandler NestedDataObjectAdded;
		public event NestedDataObjectEventHandler NestedDataObjectRemoved;
		public event NestedDataObjectEventHandler NestedDataObjectChanged;
		public event NestedDataObjectEventHandler NestedDataObjectTransientChanged;

		#region type

		public void Init(string type) {
			this.type = type;
		}

		public string Type {
			get { return type; }
			set { type = value; }
		}

		/// <summary>A type is a kind of itself (ignoring case) and of the types it specializes (SFImage is an Image).</summary>
		public bool IsKindOfType(string kind) {
			if (kind == null) {
				return false;
			}
			string t = type;
			while (t != null) {
				if (string.Equals(t, kind, StringComparison.OrdinalIgnoreCase)) {
					return true;
				}
				string general;
				t = kindOf.TryGetValue(t, out general) ? general : null;
			}
			return false;
		}

		public IDataDictionary Dictionary {
			get { return dictionary; }
			set { dictionary = value; }
		}

		#endregion

		#region read

		public bool HasAttribute(uint tag) {
			lock (sync) {
				return attributes.ContainsKey(tag);
			}
		}

		public IDataAttribute GetAttribute(uint tag) {
			lock (sync) {
				IDataAttribute attribute;
				return attributes.TryGetValue(tag, out attribute) ? attribute : null;
			}
		}

		public IDataAttributeValue GetAttributeValue(uint tag) {
			IDataAttribute attribute = GetAttribute(tag);
			return attribute == null ? null : attribute.Value;
		}

		public int NumberOfAttributes {
			get { lock (sync) { return attributes.Count; } }
		}

		/// <summary>The tags in ascending order (a snapshot).</summary>
		public uint[] AttributeTags {
			get {
				lock (sync) {
					uint[] tags = new uint[attributes.Count];
					attributes.Keys.CopyTo(tags, 0);
					return tags;
				}
			}
		}

		/// <summary>The attributes in tag order (a snapshot list).</summary>
		public IList Attributes {
			get {
				lock (sync) {
					return new ArrayList(attributes.Values);
				}
			}
		}

		public short[] GetInt16(uint tag) { return (short[])GetValues(tag, typeof(short)); }
		public ushort[] GetUInt16(uint tag) { return (ushort[])GetValues(tag, typeof(ushort)); }
		public int[] GetInt32(uint tag) { return (int[])GetValues(tag, typeof(int)); }
		public uint[] GetUInt32(uint tag) { return (uint[])GetValues(tag, typeof(uint)); }
		public long[] GetInt64(uint tag) { return (long[])GetValues(tag, typeof(long)); }
		public float[] GetSingle(uint tag) { return (float[])GetValues(tag, typeof(float)); }
		public double[] GetDouble(uint tag) { return (double[])GetValues(tag, typeof(double)); }
		public string[] GetString(uint tag) { return (string[])GetValues(tag, typeof(string)); }
		public byte[] GetByte(uint tag) { return (byte[])GetValues(tag, typeof(byte)); }

		public IDataObject[] GetDataObject(uint tag) {
			IDataObjectArray array = GetAttributeValue(tag) as IDataObjectArray;
			if (array == null) {
				return null;
			}
			int n = array.NrOfElements;
			return n > 0 ? array.GetElementsRange(0, n - 1) : new IDataObject[0];
		}

		/// <summary>The value of tag as an array of elementType; null when missing or not convertible.</summary>
		private Array GetValues(uint tag, Type elementType) {
			IDataAttributeValue value = GetAttributeValue(tag);
			if (value is DataValue) {
				return ((DataValue)value).GetValues(elementType);
			}
			if (elementType == typeof(string)) {
				if (value is IStringArray) {
					int n = value.NrOfElements;
					return n > 0 ? ((IStringArray)value).GetElementsRange(0, n - 1) : new string[0];
				}
				if (value is IString) {
					return new string[] { ((IString)value).Value };
				}
				return null;
			}
			byte[] bytes = null;
			if (value is IBulkDataMemory) {
				bytes = ((IBulkDataMemory)value).BulkDataByReference;
			} else if (value is IBulkDataRandomAccess && value is IBulkData) {
				bytes = new byte[((IBulkData)value).Size];
				((IBulkDataRandomAccess)value).GetBulkSegment(0, bytes.LongLength, ref bytes, 0);
			}
			if (bytes == null || elementType == typeof(byte)) {
				return bytes;
			}
			// Raw bulk read as wider numbers (OW data): the bytes are reinterpreted.
			return ValueConverter.Convert(bytes, elementType);
		}

		#endregion

		#region write

		public void SetInt16(uint tag, int pmsVR, int dicomVR, short[] values) { SetValues(tag, pmsVR, dicomVR, values, typeof(short)); }
		public void SetUInt16(uint tag, int pmsVR, int dicomVR, ushort[] values) { SetValues(tag, pmsVR, dicomVR, values, typeof(ushort)); }
		public void SetInt32(uint tag, int pmsVR, int dicomVR, int[] values) { SetValues(tag, pmsVR, dicomVR, values, typeof(int)); }
		public void SetUInt32(uint tag, int pmsVR, int dicomVR, uint[] values) { SetValues(tag, pmsVR, dicomVR, values, typeof(uint)); }
		public void SetInt64(uint tag, int pmsVR, int dicomVR, long[] values) { SetValues(tag, pmsVR, dicomVR, values, typeof(long)); }
		public void SetSingle(uint tag, int pmsVR, int dicomVR, float[] values) { SetValues(tag, pmsVR, dicomVR, values, typeof(float)); }
		public void SetDouble(uint tag, int pmsVR, int dicomVR, double[] values) { SetValues(tag, pmsVR, dicomVR, values, typeof(double)); }
		public void SetString(uint tag, int pmsVR, int dicomVR, string[] values) { SetValues(tag, pmsVR, dicomVR, values, typeof(string)); }
		public void SetByte(uint tag, int pmsVR, int dicomVR, byte[] values) { SetValues(tag, pmsVR, dicomVR, values, typeof(byte)); }

		public void SetDataObject(uint tag, int pmsVR, int dicomVR, IDataObject[] values) {
			DataObjectArray array = new DataObjectArray();
			((IDataAttributeWriteAccess)array).DataObject = values;
			SetAttributeValue(tag, pmsVR, dicomVR, array);
		}

		private void SetValues(uint tag, int pmsVR, int dicomVR, Array values, Type elementType) {
			Array copy = values == null ? Array.CreateInstance(elementType, 0) : (Array)values.Clone();
			SetAttributeValue(tag, pmsVR, dicomVR, new DataValue(copy));
		}

		/// <summary>
		/// Stores value under tag in a new attribute (an attribute shared with another object is not
		/// changed). A negative pms code is taken from the value, a negative DICOM code from the dictionary.
		/// </summary>
		public void SetAttributeValue(uint tag, int pmsVR, int dicomVR, IDataAttributeValue value) {
			if (pmsVR < 0) {
				pmsVR = InferPms(value);
			}
			if (dicomVR < 0) {
				IDataAttributeDefinition definition = DAIDictionaryUtil.GetAttributeDefinition(tag, dictionary);
				dicomVR = definition != null ? definition.DICOMRepresentation : (pmsVR == 20 ? 17 : 23);
			}
			Put(new DataAttribute(tag, pmsVR, dicomVR, value, dictionary));
		}

		/// <summary>Adds the attribute itself (shared, not copied), replacing one with the same tag.</summary>
		public void AddAttribute(IDataAttribute attribute) {
			if (attribute == null) {
				throw new ArgumentNullException("attribute");
			}
			Put(attribute);
		}

		public void RemoveTag(uint tag) {
			IDataAttribute old;
			lock (sync) {
				if (!attributes.TryGetValue(tag, out old)) {
					return;
				}
				attributes.Remove(tag);
			}
			if (old is DataAttribute) {
				((DataAttribute)old).RemoveOwner(this);
			}
			Raise(EventKind.Removed, tag, old.Value, null);
		}

		private void Put(IDataAttribute attribute) {
			IDataAttribute old;
			lock (sync) {
				attributes.TryGetValue(attribute.Tag, out old);
				attributes[attribute.Tag] = attribute;
			}
			if (old is DataAttribute && !ReferenceEquals(old, attribute)) {
				((DataAttribute)old).RemoveOwner(this);
			}
			if (attribute is DataAttribute) {
				((DataAttribute)attribute).AddOwner(this);
			}
			Raise(old == null ? EventKind.Added : EventKind.Changed, attribute.Tag, attribute.Value, null);
		}

		/// <summary>The pms code that fits a value: 20 for sequences, 21 for bulk, the element type for typed values.</summary>
		internal static int InferPms(IDataAttributeValue value) {
			if (value is IDataObjectArray) {
				return 20;
			}
			if (value is DataValue) {
				return ValueConverter.PmsOf(((DataValue)value).Values);
			}
			if (value is IString) {
				return 15;
			}
			if (value is IDataObject) {
				return 19;
			}
			return 21;
		}

		#endregion

		#region copy

		/// <summary>Becomes a copy of dataObject: type, dictionary and deep copies of its attributes (not its children or id).</summary>
		public void InitFrom(IDataObject dataObject) {
			if (dataObject == null) {
				throw new ArgumentNullException("dataObject");
			}
			foreach (uint tag in AttributeTags) {
				RemoveTag(tag);
			}
			type = dataObject.Type;
			if (dataObject is IGetDataDictionary) {
				dictionary = ((IGetDataDictionary)dataObject).Dictionary;
			}
			CopyAttributes(dataObject);
		}

		/// <summary>Copies (deeply) all attributes of dataObject over this object's, and its children when both are hierarchical.</summary>
		public void CopyFrom(IDataObject dataObject) {
			if (dataObject == null) {
				return;
			}
			if (type == null) {
				type = dataObject.Type;
			}
			CopyAttributes(dataObject);
			IHierarchicalDataObjectModify self = this as IHierarchicalDataObjectModify;
			IHierarchicalDataObject source = dataObject as IHierarchicalDataObject;
			if (self != null && source != null) {
				foreach (IDataObject child in source.Children) {
					IDataObject copy = CopyOf(child);
					self.AddChild(copy);
					if (copy is IHierarchicalDataObjectModify) {
						((IHierarchicalDataObjectModify)copy).Parent = (IHierarchicalDataObject)this;
					}
				}
			}
		}

		/// <summary>Adds the attributes of dataObject whose tags this object does not have (shared, not copied).</summary>
		public void Union(IDataObject dataObject) {
			if (dataObject == null) {
				return;
			}
			foreach (IDataAttribute attribute in dataObject.Attributes) {
				if (!HasAttribute(attribute.Tag)) {
					Put(attribute);
				}
			}
		}

		private void CopyAttributes(IDataObject dataObject) {
			foreach (IDataAttribute attribute in dataObject.Attributes) {
				DataAttribute copy = new DataAttribute();
				copy.InitFrom(attribute);
				Put(copy);
			}
		}

		/// <summary>A new, empty object of the same class.</summary>
		protected virtual DataObject NewInstance() {
			return new DataObject();
		}

		/// <summary>A copy of a (sequence item) object: same class when it is one of these, attributes deep-copied.</summary>
		internal static IDataObject CopyOf(IDataObject source) {
			if (source == null) {
				return null;
			}
			DataObject copy = source is DataObject ? ((DataObject)source).NewInstance() : new DataObject();
			copy.InitFrom(source);
			return copy;
		}

		#endregion

		#region events

		public void BeginUpdate() {
			lock (sync) {
				updateDepth++;
			}
		}

		public void EndUpdate() {
			List<PendingEvent> events = null;
			lock (sync) {
				if (updateDepth == 0) {
					throw new InvalidOperationException("EndUpdate without BeginUpdate");
				}
				updateDepth--;
				if (updateDepth == 0 && pending != null) {
					events = pending;
					pending = null;
				}
			}
			if (events != null) {
				FireAll(events);
				NotifyContainers();
			}
		}

		internal void OnAttributeValueChanged(DataAttribute attribute) {
			Raise(EventKind.Changed, attribute.Tag, attribute.Value, null);
		}

		internal void OnNestedChanged(uint tag, IDataObject[] items) {
			Raise(EventKind.Nested, tag, null, items);
		}

		internal void AddContainer(DataObjectArray array) {
			lock (containers) {
				if (!containers.Contains(array)) {
					containers.Add(array);
				}
			}
		}

		internal void RemoveContainer(DataObjectArray array) {
			lock (containers) {
				containers.Remove(array);
			}
		}

		private void Raise(EventKind kind, uint tag, IDataAttributeValue value, IDataObject[] items) {
			PendingEvent e = new PendingEvent { Kind = kind, Tag = tag, Value = value, Items = items };
			lock (sync) {
				if (updateDepth > 0) {
					if (pending == null) {
						pending = new List<PendingEvent>();
					}
					pending.Add(e);
					return;
				}
			}
			Fire(kind, new List<PendingEvent> { e });
			NotifyContainers();
		}

		/// <summary>
		/// Raises the collected events: one event per kind with the distinct tags. Attribute events
		/// are folded per tag (added then changed is added, added then removed is nothing, removed
		/// then added is changed, ...); the value is the latest one.
		/// </summary>
		private void FireAll(List<PendingEvent> events) {
			List<uint> order = new List<uint>();
			Dictionary<uint, EventKind> net = new Dictionary<uint, EventKind>();
			Dictionary<uint, PendingEvent> latest = new Dictionary<uint, PendingEvent>();
			List<PendingEvent> nested = new List<PendingEvent>();
			foreach (PendingEvent e in events) {
				if (e.Kind == EventKind.Nested) {
					nested.Add(e);
					continue;
				}
				EventKind before;
				if (!net.TryGetValue(e.Tag, out before)) {
					order.Add(e.Tag);
					net[e.Tag] = e.Kind;
				} else if (before == EventKind.Added && e.Kind == EventKind.Removed) {
					net.Remove(e.Tag);
					order.Remove(e.Tag);
				} else if (before == EventKind.Removed && e.Kind == EventKind.Added) {
					net[e.Tag] = EventKind.Changed;
				} else if (before != EventKind.Added) {
					net[e.Tag] = e.Kind;
				}
				latest[e.Tag] = e;
			}
			List<PendingEvent> folded = new List<PendingEvent>();
			foreach (uint tag in order) {
				PendingEvent e = latest[tag];
				e.Kind = net[tag];
				folded.Add(e);
			}
			Fire(EventKind.Added, folded);
			Fire(EventKind.Removed, folded);
			Fire(EventKind.Changed, folded);
			Fire(EventKind.Nested, nested);
		}

		/// <summary>Raises one event of kind with the distinct tags of the events (last value per tag).</summary>
		private void Fire(EventKind kind, List<PendingEvent> events) {
			List<uint> tags = new List<uint>();
			List<PendingEvent> last = new List<PendingEvent>();
			foreach (PendingEvent e in events) {
				if (e.Kind != kind) {
					continue;
				}
				int index = tags.IndexOf(e.Tag);
				if (index < 0) {
					tags.Add(e.Tag);
					last.Add(e);
				} else {
					last[index] = e;
				}
			}
			if (tags.Count == 0) {
				return;
			}
			if (kind == EventKind.Nested) {
				NestedDataObjectEventHandler handler = NestedDataObjectChanged;
				if (handler != null) {
					IDataObject[][] items = new IDataObject[last.Count][];
					for (int i = 0; i < items.Length; i++) {
						items[i] = last[i].Items;
					}
					handler(this, tags.ToArray(), items);
				}
				return;
			}
			DataAttributeEventHandler attributeHandler =
				kind == EventKind.Added ? DataAttributeAdded :
				kind == EventKind.Removed ? DataAttributeRemoved : DataAttributeChanged;
			if (attributeHandler != null) {
				IDataAttributeValue[] values = new IDataAttributeValue[last.Count];
				for (int i = 0; i < values.Length; i++) {
					values[i] = last[i].Value;
				}
				attributeHandler(this, tags.ToArray(), values);
			}
		}

		/// <summary>This object changed: every sequence holding it reports a nested change to its owners.</summary>
		private void NotifyContainers() {
			DataObjectArray[] current;
			lock (containers) {
				current = containers.ToArray();
			}
			foreach (DataObjectArray array in current) {
				if (array.IsAttached) {
					array.NotifyOwners();
				} else {
					RemoveContainer(array);
				}
			}
		}

		#endregion

		#region reference count

		public void Reference(string owner) {
			lock (sync) {
				referenceCount++;
			}
		}

		public void Dereference(string owner) {
			lock (sync) {
				if (referenceCount == 0) {
					throw new InvalidOperationException("Dereference without Reference");
				}
				referenceCount--;
			}
		}

		#endregion

		public override string ToString() {
			return (type ?? "null") + "[" + NumberOfAttributes + " attributes]";
		}
	}

	/// <summary>A data object with a parent and children.</summary>
	public class HierarchicalDataObject : DataObject, IHierarchicalDataObject, IHierarchicalDataObjectModify {
		private readonly List<IDataObject> children = new List<IDataObject>();
		private IHierarchicalDataObject parent;

		public IHierarchicalDataObject Parent {
			get { return parent; }
			set { parent = value; }
		}

		/// <summary>The children in the order they were added (a snapshot list).</summary>
		public IList Children {
			get { lock (children) { return new ArrayList(children); } }
		}

		public int NumberOfChildren {
			get { lock (children) { return children.Count; } }
		}

		public int GetNumberOfChildrenOfType(string type) {
			if (type == null) {
				throw new FailException("type may not be null");
			}
			int count = 0;
			lock (children) {
				foreach (IDataObject child in children) {
					if (child != null && child.IsKindOfType(type)) {
						count++;
					}
				}
			}
			return count;
		}

		/// <summary>Appends child (once); the caller sets the child's parent.</summary>
		public void AddChild(IDataObject child) {
			if (child == null) {
				throw new ArgumentNullException("child");
			}
			lock (children) {
				foreach (IDataObject c in children) {
					if (ReferenceEquals(c, child)) {
						return;
					}
				}
				children.Add(child);
			}
		}

		public void RemoveChild(IDataObject child) {
			lock (children) {
				for (int i = 0; i < children.Count; i++) {
					if (ReferenceEquals(children[i], child)) {
						children.RemoveAt(i);
						return;
					}
				}
			}
		}

		protected override DataObject NewInstance() {
			return new HierarchicalDataObject();
		}
	}

	/// <summary>A hierarchical data object with a repository object id (ROID). It is always loaded.</summary>
	public class PersistentDataObject : HierarchicalDataObject, IPersistentDataObject, IPersistentDataObjectInit {
		private string roid;

		public string ROID {
			get { return roid; }
			set { roid = value; }
		}

		public string ParentROID {
			get {
				IPersistentDataObject p = Parent as IPersistentDataObject;
				return p == null ? null : p.ROID;
			}
		}

		public void Load() {
		}

		public void ForceLoad() {
		}

		protected override DataObject NewInstance() {
			return new PersistentDataObject();
		}
	}
}
