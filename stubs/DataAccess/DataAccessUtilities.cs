// Stand-in for the framework's data-access utilities: typed attribute helpers (DAIUtil), factories
// and copies (DataItemsFactoryUtil) and value comparison (CompareUtil).
using System;
using System.Collections;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Bulk;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;
using Zentevik.EvvaVex.Private.Base.Utilities.Brokering;
using Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject;
using DataObjectImpl = Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObject;
using DataAttributeImpl = Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataAttribute;
using DataValueImpl = Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataValue;

namespace Zentevik.EvvaVex.Private.Base.Utilities.DataAccess {

	/// <summary>Typed access to single attributes of any IDataObject.</summary>
	public static class DAIUtil {

		public static IDataAttributeValue GetAttributeValue(IDataObject dataObject, uint tag) {
			return dataObject.GetAttributeValue(tag);
		}

		public static IBulkData GetBulkDataValue(IDataObject dataObject, uint tag) {
			return dataObject.GetAttributeValue(tag) as IBulkData;
		}

		/// <summary>The pms code of the attribute; for a missing attribute the dictionary's, else -1.</summary>
		public static int GetPMSValueRepresentation(IDataObject dataObject, uint tag) {
			IDataAttribute attribute = dataObject.GetAttribute(tag);
			if (attribute != null) {
				return attribute.PMSRepresentation;
			}
			IDataAttributeDefinition definition = DAIDictionaryUtil.GetAttributeDefinition(tag, DictionaryOf(dataObject));
			return definition == null ? -1 : definition.PMSRepresentation;
		}

		/// <summary>The DICOM VR code of the attribute; for a missing attribute the dictionary's, else -1.</summary>
		public static int GetDicomValueRepresentation(IDataObject dataObject, uint tag) {
			IDataAttribute attribute = dataObject.GetAttribute(tag);
			if (attribute != null) {
				return attribute.DICOMRepresentation;
			}
			IDataAttributeDefinition definition = DAIDictionaryUtil.GetAttributeDefinition(tag, DictionaryOf(dataObject));
			return definition == null ? -1 : definition.DICOMRepresentation;
		}

		public static IDataObject[] GetDataObjectArrayValue(IDataObject dataObject, uint tag) {
			return Reader(dataObject).GetDataObject(tag);
		}

		public static int[] GetInt32ArrayValue(IDataObject dataObject, uint tag) {
			return Reader(dataObject).GetInt32(tag);
		}

		/// <summary>The first value, or 0 when the attribute is missing or empty.</summary>
		public static int GetInt32Value(IDataObject dataObject, uint tag) {
			int[] values = Reader(dataObject).GetInt32(tag);
			return values != null && values.Length > 0 ? values[0] : 0;
		}

		/// <summary>The first value, or 0 when the attribute is missing or empty.</summary>
		public static uint GetUInt32Value(IDataObject dataObject, uint tag) {
			uint[] values = Reader(dataObject).GetUInt32(tag);
			return values != null && values.Length > 0 ? values[0] : 0u;
		}

		/// <summary>The first value, or null when the attribute is missing or empty.</summary>
		public static string GetStringValue(IDataObject dataObject, uint tag) {
			if (dataObject == null) {
				return null;
			}
			string[] values = Reader(dataObject).GetString(tag);
			return values != null && values.Length > 0 ? values[0] : null;
		}

		public static void SetInt32Value(IDataObject dataObject, uint tag, int value) {
			Writer(dataObject).SetInt32(tag, 5, DicomVR(dataObject, tag, 16), new int[] { value });
		}

		public static void SetUInt32Value(IDataObject dataObject, uint tag, uint value) {
			Writer(dataObject).SetUInt32(tag, 7, DicomVR(dataObject, tag, 22), new uint[] { value });
		}

		public static void SetStringValue(IDataObject dataObject, uint tag, string value) {
			Writer(dataObject).SetString(tag, 15, DicomVR(dataObject, tag, 10), new string[] { value });
		}

		public static void SetStringArrayValue(IDataObject dataObject, uint tag, string[] values) {
			Writer(dataObject).SetString(tag, 16, DicomVR(dataObject, tag, 10), values);
		}

		public static void SetSingleArrayValue(IDataObject dataObject, uint tag, float[] values) {
			Writer(dataObject).SetSingle(tag, 12, DicomVR(dataObject, tag, 7), values);
		}

		public static void SetDataObjectArrayValue(IDataObject dataObject, uint tag, IDataObject[] values) {
			Writer(dataObject).SetDataObject(tag, 20, 17, values);
		}

		private static IDataObjectReadAccess Reader(IDataObject dataObject) {
			IDataObjectReadAccess reader = dataObject as IDataObjectReadAccess;
			if (reader == null) {
				throw new InvalidOperationException("data object has no read access");
			}
			return reader;
		}

		private static IDataObjectWriteAccess Writer(IDataObject dataObject) {
			IDataObjectWriteAccess writer = dataObject as IDataObjectWriteAccess;
			if (writer == null) {
				throw new InvalidOperationException("data object has no write access");
			}
			return writer;
		}

		private static IDataDictionary DictionaryOf(IDataObject dataObject) {
			IGetDataDictionary d = dataObject as IGetDataDictionary;
			return d == null ? null : d.Dictionary;
		}

		/// <summary>The DICOM VR of tag: the attribute's, the dictionary's, else fallback.</summary>
		private static int DicomVR(IDataObject dataObject, uint tag, int fallback) {
			int vr = GetDicomValueRepresentation(dataObject, tag);
			return vr < 0 ? fallback : vr;
		}
	}

	/// <summary>Factories and copies of data objects, attributes and values.</summary>
	public static class DataItemsFactoryUtil {

		/// <summary>Copies the given tags (all when null) from source to target; sequences are deep-copied.</summary>
		public static void CopyAttributesViaReadAccess(IDataObjectReadAccess source, IDataObjectWriteAccess target,
			IDataDictionary dictionary, uint[] tags, IBroker broker, string brokerContext) {
			if (tags == null) {
				tags = source.AttributeTags;
			}
			foreach (uint tag in tags) {
				IDataAttribute attribute = source.GetAttribute(tag);
				if (attribute == null) {
					continue;
				}
				DataAttributeImpl copy = new DataAttributeImpl();
				copy.InitFrom(attribute);
				if (target is IDataObjectModify) {
					((IDataObjectModify)target).AddAttribute(copy);
				} else if (target is IDataObjectAttributeModify) {
					((IDataObjectAttributeModify)target).SetAttributeValue(tag, copy.PMSRepresentation, copy.DICOMRepresentation, copy.Value);
				} else {
					throw new InvalidOperationException("target cannot take attributes");
				}
			}
		}

		/// <summary>A new attribute; negative representation codes are taken from the dictionary.</summary>
		public static IDataAttribute CreateDataAttribute(uint tag, int pmsVR, int dicomVR, IDataAttributeValue value,
			IDataDictionary dictionary, string brokerContext) {
			if (pmsVR < 0 || dicomVR < 0) {
				IDataAttributeDefinition definition = DAIDictionaryUtil.GetAttributeDefinition(tag, dictionary);
				if (definition != null) {
					if (pmsVR < 0) pmsVR = definition.PMSRepresentation;
					if (dicomVR < 0) dicomVR = definition.DICOMRepresentation;
				}
			}
			return new DataAttributeImpl(tag, pmsVR, dicomVR, value, dictionary);
		}

		public static IDataObject CreateIDataObject(IBroker broker) {
			return (IDataObject)broker.CreateInstance(PMSValueRepresentationStrings.pmsVRInterfaceStrings[19]);
		}

		/// <summary>A flat data object of type with dictionary.</summary>
		public static IDataObject CreateDataObject(string type, IDataDictionary dictionary, string brokerContext) {
			IDataObject dataObject = CreateIDataObject(Broker.GetBroker(brokerContext ?? "DEFAULT"));
			dataObject.Init(type);
			if (dataObject is ISetDictionary) {
				((ISetDictionary)dataObject).Dictionary = dictionary;
			}
			return dataObject;
		}

		public static IUInt32 CreateIUInt32(uint value, IBroker broker) {
			return new DataValueImpl(new uint[] { value });
		}

		public static void SetIInt32Array(IDataObjectWriteAccess target, uint tag, int[] values) {
			int dicomVR = -1;
			if (target is IDataObject) {
				dicomVR = DAIUtil.GetDicomValueRepresentation((IDataObject)target, tag);
			}
			target.SetInt32(tag, 6, dicomVR < 0 ? 16 : dicomVR, values);
		}

		/// <summary>A deep copy (attributes and sequences; children of hierarchical objects too) in a writable object.</summary>
		public static IDataObject CopyDataObject(IDataObject dataObject, IDataDictionary dictionary, string brokerContext) {
			if (dataObject == null) {
				return null;
			}
			IDataObject copy = NewLike(dataObject, brokerContext);
			copy.InitFrom(dataObject);
			if (dictionary != null && copy is ISetDictionary) {
				((ISetDictionary)copy).Dictionary = dictionary;
			}
			IHierarchicalDataObject source = dataObject as IHierarchicalDataObject;
			Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.IHierarchicalDataObjectModify target =
				copy as Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.IHierarchicalDataObjectModify;
			if (source != null && target != null) {
				foreach (IDataObject child in source.Children) {
					IDataObject childCopy = CopyDataObject(child, dictionary, brokerContext);
					target.AddChild(childCopy);
					if (childCopy is Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.IHierarchicalDataObjectModify) {
						((Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels.IHierarchicalDataObjectModify)childCopy).Parent =
							(IHierarchicalDataObject)copy;
					}
				}
			}
			return copy;
		}

		/// <summary>A writable object of the same kind holding the same attribute instances (shared, not copied).</summary>
		public static IDataObject ShallowCopyDataObject(IDataObject dataObject, IDataDictionary dictionary, string brokerContext) {
			if (dataObject == null) {
				return null;
			}
			IDataObject copy = NewLike(dataObject, brokerContext);
			copy.Init(dataObject.Type);
			IDataDictionary d = dictionary;
			if (d == null && dataObject is IGetDataDictionary) {
				d = ((IGetDataDictionary)dataObject).Dictionary;
			}
			if (copy is ISetDictionary) {
				((ISetDictionary)copy).Dictionary = d;
			}
			foreach (IDataAttribute attribute in dataObject.Attributes) {
				((IDataObjectModify)copy).AddAttribute(attribute);
			}
			return copy;
		}

		private static IDataObject NewLike(IDataObject dataObject, string brokerContext) {
			IBroker broker = Broker.GetBroker(brokerContext ?? "DEFAULT");
			string alias;
			if (dataObject is Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels.IPersistentDataObject) {
				alias = DataAccessAliases.IPersistentDataObjectAlias;
			} else if (dataObject is IHierarchicalDataObject) {
				alias = DataAccessAliases.IHierarchicalDataObjectAlias;
			} else {
				alias = DataAccessAliases.IDataObjectAlias;
			}
			return (IDataObject)broker.CreateInstance(alias);
		}
	}

	public static class CompareUtil {

		/// <summary>EQUALS when both arrays hold the same bytes (or both are null).</summary>
		public static CompareResult Compare(byte[] bytes1, byte[] bytes2) {
			if (bytes1 == null || bytes2 == null) {
				return bytes1 == bytes2 ? CompareResult.EQUALS : CompareResult.NOT_EQUALS;
			}
			if (bytes1.Length != bytes2.Length) {
				return CompareResult.NOT_EQUALS;
			}
			for (int i = 0; i < bytes1.Length; i++) {
				if (bytes1[i] != bytes2[i]) {
					return CompareResult.NOT_EQUALS;
				}
			}
			return CompareResult.EQUALS;
		}

		/// <summary>Same type (ignoring case), same tags and equal values.</summary>
		internal static bool ObjectsEqual(IDataObject object1, IDataObject object2) {
			if (object1 == null || object2 == null) {
				return object1 == object2;
			}
			if (ReferenceEquals(object1, object2)) {
				return true;
			}
			if (!string.Equals(object1.Type, object2.Type, StringComparison.OrdinalIgnoreCase)) {
				return false;
			}
			uint[] tags1 = object1.AttributeTags;
			uint[] tags2 = object2.AttributeTags;
			if (tags1.Length != tags2.Length) {
				return false;
			}
			foreach (uint tag in tags1) {
				IDataAttributeValue value1 = object1.GetAttributeValue(tag);
				IDataAttributeValue value2 = object2.GetAttributeValue(tag);
				if (value1 == null || value2 == null) {
					if (value1 != value2) {
						return false;
					}
				} else if (!ReferenceEquals(value1, value2) && value1.Compare(value2) != CompareResult.EQUALS) {
					return false;
				}
			}
			return true;
		}
	}
}
