// Stand-in for the framework's data-access interfaces: data objects, attributes, values, events,
// hierarchy, persistence, repository and query (public and private interface namespaces).
using System.Collections;
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject {

	/// <summary>Outcome of IDataAttributeValue.Compare.</summary>
	public enum CompareResult {
		EQUALS,
		NOT_EQUALS,
		CouldNotBeCompared
	}

	/// <summary>The value of an attribute (typed values, sequences, bulk data).</summary>
	public interface IDataAttributeValue {
		void InitFrom(IDataAttributeValue dataAttributeValue);
		int NrOfElements { get; }
		CompareResult Compare(IDataAttributeValue compareValue);
	}

	/// <summary>A tagged attribute with its representations and value.</summary>
	public interface IDataAttribute {
		uint Tag { get; }
		IDataAttributeValue Value { get; }
		int PMSRepresentation { get; }
		int DICOMRepresentation { get; }
		void InitFrom(IDataAttribute dataAttribute);
	}

	/// <summary>A typed set of attributes keyed by tag.</summary>
	public interface IDataObject {
		void Init(string type);
		void InitFrom(IDataObject dataObject);
		string Type { get; }
		bool IsKindOfType(string type);
		bool HasAttribute(uint tag);
		IDataAttribute GetAttribute(uint tag);
		IDataAttributeValue GetAttributeValue(uint tag);
		int NumberOfAttributes { get; }
		uint[] AttributeTags { get; }
		IList Attributes { get; }
	}

	/// <summary>A sequence value: an array of data objects.</summary>
	public interface IDataObjectArray : IDataAttributeValue {
		void Init(int size);
		IDataObject this[int index] { get; set; }
		IDataObject get_Element(int index);
		IDataObject[] GetElementsRange(int from, int toInclusive);
		void SetElementsRange(int from, int toInclusive, IDataObject[] elements);
	}

	public interface IString : IDataAttributeValue {
		string Value { get; set; }
	}

	public interface IStringArray : IDataAttributeValue {
		string[] GetElementsRange(int from, int toInclusive);
	}

	public interface IUInt32 : IDataAttributeValue {
	}

	/// <summary>Typed reads; null when the tag is missing.</summary>
	public interface IDataObjectReadAccess : IDataObject {
		short[] GetInt16(uint tag);
		ushort[] GetUInt16(uint tag);
		int[] GetInt32(uint tag);
		uint[] GetUInt32(uint tag);
		long[] GetInt64(uint tag);
		float[] GetSingle(uint tag);
		double[] GetDouble(uint tag);
		string[] GetString(uint tag);
		byte[] GetByte(uint tag);
		IDataObject[] GetDataObject(uint tag);
	}

	/// <summary>Typed writes with pms and DICOM value representation codes.</summary>
	public interface IDataObjectWriteAccess {
		void SetInt16(uint tag, int pmsVR, int dicomVR, short[] values);
		void SetUInt16(uint tag, int pmsVR, int dicomVR, ushort[] values);
		void SetInt32(uint tag, int pmsVR, int dicomVR, int[] values);
		void SetUInt32(uint tag, int pmsVR, int dicomVR, uint[] values);
		void SetInt64(uint tag, int pmsVR, int dicomVR, long[] values);
		void SetSingle(uint tag, int pmsVR, int dicomVR, float[] values);
		void SetDouble(uint tag, int pmsVR, int dicomVR, double[] values);
		void SetString(uint tag, int pmsVR, int dicomVR, string[] values);
		void SetByte(uint tag, int pmsVR, int dicomVR, byte[] values);
		void SetDataObject(uint tag, int pmsVR, int dicomVR, IDataObject[] values);
		void RemoveTag(uint tag);
	}

	public interface IDataAttributeModifyValue {
		IDataAttributeValue Value { set; }
	}

	/// <summary>Replaces the content of an attribute (or of a sequence value).</summary>
	public interface IDataAttributeWriteAccess {
		string[] String { set; }
		byte[] Byte { set; }
		IDataObject[] DataObject { set; }
	}

	public interface IDataAttributeDefinition {
		string Name { get; }
		int PMSRepresentation { get; }
		int DICOMRepresentation { get; }
	}

	public interface IDataDictionary {
		/// <summary>The definition of tag, or null when the dictionary does not know it.</summary>
		IDataAttributeDefinition GetAttributeDefinition(uint tag);
	}

	public interface IGetDataDictionary {
		IDataDictionary Dictionary { get; }
	}

	public delegate void DataAttributeEventHandler(IDataObject dataObject, uint[] tags, IDataAttributeValue[] values);

	public delegate void NestedDataObjectEventHandler(IDataObject dataObject, uint[] tags, IDataObject[][] values);

	public interface IActiveDataObjectEvents {
		event DataAttributeEventHandler DataAttributeAdded;
		event DataAttributeEventHandler DataAttributeRemoved;
		event DataAttributeEventHandler DataAttributeChanged;
		event DataAttributeEventHandler DataAttributeTransientAdded;
		event DataAttributeEventHandler DataAttributeTransientRemoved;
		event DataAttributeEventHandler DataAttributeTransientChanged;
		event NestedDataObjectEventHandler NestedDataObjectAdded;
		event NestedDataObjectEventHandler NestedDataObjectRemoved;
		event NestedDataObjectEventHandler NestedDataObjectChanged;
		event NestedDataObjectEventHandler NestedDataObjectTransientChanged;
	}

	/// <summary>Nestable update bracket: events are held back until the outermost EndUpdate.</summary>
	public interface IUpdateTransaction {
		void BeginUpdate();
		void EndUpdate();
	}

	public interface IHierarchicalDataObject : IDataObject {
		IList Children { get; }
		int NumberOfChildren { get; }
		int GetNumberOfChildrenOfType(string type);
		IHierarchicalDataObject Parent { get; }
	}
}

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels {

	public interface IPersistentDataObject : IDataObject {
		string ROID { get; }
		string ParentROID { get; }
		void Load();
		void ForceLoad();
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.DataObject {

	public interface IDataObjectModify {
		void AddAttribute(IDataAttribute attribute);
	}

	public interface IDataObjectAttributeModify {
		void SetAttributeValue(uint tag, int pmsVR, int dicomVR, IDataAttributeValue value);
	}

	public interface IPkgDataObject {
		string Type { set; }
		void CopyFrom(IDataObject dataObject);
	}

	public interface IPkgDataAttribute {
		void Init(uint tag, IDataDictionary dictionary);
	}

	public interface ISetDictionary {
		IDataDictionary Dictionary { set; }
	}

	public interface ISetOperator {
		void Union(IDataObject dataObject);
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.InformationModels {

	public interface IHierarchicalDataObjectModify {
		IHierarchicalDataObject Parent { set; }
		void AddChild(IDataObject child);
		void RemoveChild(IDataObject child);
	}

	public interface IPersistentDataObjectInit {
		string ROID { set; }
	}
}

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository {

	/// <summary>A connection to a data repository (a server; the stand-in is DataRepositoryConnection in Repository.cs).</summary>
	public interface IDataRepositoryConnection {
	}

	public interface IDataAccess {
		IDataObject AccessObject(string roid);
	}
}

namespace Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query {

	public interface IDataQueryExpression {
	}

	public interface IDataQuery {
		IDataQueryExpression Expression { get; set; }
		string ObjectType { get; set; }
	}

	public interface IDataQueryExpressionFactory {
		IDataQueryExpression Equals(uint tag, IDataAttributeValue value);
		IDataQueryExpression Matches(uint tag, string pattern);
	}

	public interface IGetDataQueryExpressionFactory {
		IDataQueryExpressionFactory DataQueryExpressionFactory { get; }
	}

	public interface IDataQueryEvaluate {
		IList Evaluate(IDataQuery query);
		IList EvaluateRestrictedDomain(IDataQuery query, List<IDataObject> domain);
	}
}

namespace Zentevik.EvvaVex.Private.Interfaces.DataAccess.Repository {

	public interface IRepositoryClient {
		string RepositoryID { get; }
	}

	public interface IStorableObject {
		IRepositoryClient RepositoryClient { get; }
	}
}
