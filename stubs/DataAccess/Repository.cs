// Stand-in for the framework's repository connection (a server that the hosting program hands in):
// an in-memory store of data object trees, queried by object type and an expression on one attribute,
// and read back by ROID.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Repository {

	/// <summary>Builds expressions on one attribute of a data object.</summary>
	public class DataQueryExpressionFactory : IDataQueryExpressionFactory {

		/// <summary>Objects whose value of tag compares equal to value.</summary>
		public IDataQueryExpression Equals(uint tag, IDataAttributeValue value) {
			return new Expression(o => {
				IDataAttributeValue v = o.GetAttributeValue(tag);
				return v != null && value.Compare(v) == CompareResult.EQUALS;
			});
		}

		/// <summary>Objects with a string value of tag matching pattern (DICOM wildcards * and ?).</summary>
		public IDataQueryExpression Matches(uint tag, string pattern) {
			Regex regex = new Regex("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$");
			return new Expression(o => {
				string[] values = o is IDataObjectReadAccess ? ((IDataObjectReadAccess)o).GetString(tag) : null;
				return values != null && Array.Exists(values, s => s != null && regex.IsMatch(s.TrimEnd(' ', '\0')));
			});
		}

		internal class Expression : IDataQueryExpression {
			internal readonly Func<IDataObject, bool> Test;

			internal Expression(Func<IDataObject, bool> test) {
				Test = test;
			}
		}
	}

	/// <summary>A repository connection over the object trees handed to Store.</summary>
	public class DataRepositoryConnection : IDataRepositoryConnection, IDataAccess, IDataQueryEvaluate, IGetDataQueryExpressionFactory {
		private readonly List<IDataObject> stored = new List<IDataObject>();
		private readonly DataQueryExpressionFactory factory = new DataQueryExpressionFactory();

		/// <summary>Stores dataObject with its children.</summary>
		public void Store(IDataObject dataObject) {
			stored.Add(dataObject);
		}

		public IDataQueryExpressionFactory DataQueryExpressionFactory {
			get { return factory; }
		}

		/// <summary>The stored object (at any depth) with this ROID, or null.</summary>
		public IDataObject AccessObject(string roid) {
			foreach (IDataObject o in Trees(stored)) {
				if (o is IPersistentDataObject && ((IPersistentDataObject)o).ROID == roid) {
					return o;
				}
			}
			return null;
		}

		public IList Evaluate(IDataQuery query) {
			return EvaluateRestrictedDomain(query, stored);
		}

		/// <summary>The objects of the query's type matching its expression, in the domain objects' trees.</summary>
		public IList EvaluateRestrictedDomain(IDataQuery query, List<IDataObject> domain) {
			ArrayList result = new ArrayList();
			foreach (IDataObject o in Trees(domain)) {
				if (o.IsKindOfType(query.ObjectType) && ((DataQueryExpressionFactory.Expression)query.Expression).Test(o)) {
					result.Add(o);
				}
			}
			return result;
		}

		/// <summary>The objects and their descendants, depth first.</summary>
		private static IEnumerable<IDataObject> Trees(IEnumerable objects) {
			foreach (IDataObject o in objects) {
				yield return o;
				if (o is IHierarchicalDataObject) {
					foreach (IDataObject child in Trees(((IHierarchicalDataObject)o).Children)) {
						yield return child;
					}
				}
			}
		}
	}
}
