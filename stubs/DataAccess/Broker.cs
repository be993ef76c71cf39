// Stand-in for the framework's broker: creates implementations by alias within a named context
// (data objects, attributes, values, dictionary provider, query, DICOM streaming).
using System;
using System.Collections.Generic;
using Zentevik.EvvaVex.Public.Base.Foundation.ToolKit.DataAccess;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.Bulk;
using Zentevik.EvvaVex.Private.Base.DataAccess.DataObject;
using Zentevik.EvvaVex.Private.Base.DataAccess.Query;
using Zentevik.EvvaVex.Private.Base.Utilities.DataAccess;
using DataObjectImpl = Zentevik.EvvaVex.Private.Base.DataAccess.DataObject.DataObject;

namespace Zentevik.EvvaVex.Public.Interfaces.Miscellaneous {

	public interface IBroker {
		object CreateInstance(string alias);
		object CreateInstanceFromCache(string alias);
	}
}

namespace Zentevik.EvvaVex.Private.Base.Utilities.Brokering {

	using Zentevik.EvvaVex.Public.Interfaces.Miscellaneous;

	/// <summary>
	/// A broker per context ("DEFAULT", "DICOM", "DICOM_MEDIA", ...). Known aliases give the data-access
	/// implementations; any other name gives a flat data object of that type.
	/// </summary>
	public class Broker : IBroker {
		private static readonly Dictionary<string, Broker> brokers = new Dictionary<string, Broker>(StringComparer.OrdinalIgnoreCase);

		private readonly string context;
		private readonly Dictionary<string, object> cache = new Dictionary<string, object>();

		private Broker(string context) {
			this.context = context;
		}

		/// <summary>The broker of context (one instance per context name).</summary>
		public static Broker GetBroker(string context) {
			if (context == null) {
				context = "DEFAULT";
			}
			lock (brokers) {
				Broker broker;
				if (!brokers.TryGetValue(context, out broker)) {
					broker = new Broker(context);
					brokers.Add(context, broker);
				}
				return broker;
			}
		}

		public object CreateInstance(string alias) {
			if (alias == null) {
				throw new ArgumentNullException("alias");
			}
			switch (alias) {
				case DataAccessAliases.IDataAttributeAlias:
					return new DataAttribute();
				case DataAccessAliases.IDataObjectAlias:
					return new DataObjectImpl();
				case DataAccessAliases.IHierarchicalDataObjectAlias:
					return new HierarchicalDataObject();
				case DataAccessAliases.IPersistentDataObjectAlias:
					return new PersistentDataObject();
				case "IDataObjectArray":
					return new DataObjectArray();
				case "IBulkData":
					return new BulkDataRandom();
				case "IGetDataDictionary":
					return new DictionaryProvider(context);
				case "IDataQuery":
					return new DataQuery();
				case "IDataObjectDICOMStreaming":
					return new Zentevik.EvvaVex.Private.Base.Utilities.IO.DicomStreaming();
			}
			int pms = Array.IndexOf(PMSValueRepresentationStrings.pmsVRInterfaceStrings, alias);
			if (pms >= 0) {
				return new DataValue(Array.CreateInstance(ValueConverter.ElementTypeOf(pms) ?? typeof(string), 0));
			}
			DataObjectImpl dataObject = new DataObjectImpl();
			dataObject.Init(alias);
			return dataObject;
		}

		/// <summary>One shared instance per alias in this context.</summary>
		public object CreateInstanceFromCache(string alias) {
			lock (cache) {
				object instance;
				if (!cache.TryGetValue(alias, out instance)) {
					instance = CreateInstance(alias);
					cache.Add(alias, instance);
				}
				return instance;
			}
		}

		/// <summary>Gives the dictionary of a context: DICOM contexts the DICOM dictionary, others the complete one.</summary>
		private class DictionaryProvider : IGetDataDictionary {
			private readonly string context;

			public DictionaryProvider(string context) {
				this.context = context;
			}

			public IDataDictionary Dictionary {
				get {
					return context.StartsWith("DICOM", StringComparison.OrdinalIgnoreCase) ?
						DAIDictionaryUtil.DICOMDictionary : DAIDictionaryUtil.CompleteMultiDictionary;
				}
			}
		}
	}
}
