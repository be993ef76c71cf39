// Stand-in for the framework's data query and repository connection: a query (type + expression)
// evaluated over data objects handed to the stand-in connection (the real repository is a server).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.DataObject;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.InformationModels;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Repository;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Query {

	public class DataQuery : IDataQuery {
		public IDataQueryExpression Expression { get; set; }
		public string ObjectType { get; set; }
	}

	/// <summary>Builds expressions on one attribute.</summary>
	public class DataQueryExpressionFactory : IDataQueryExpressionFactory {

		/// <summary>Objects whose value of tag compares equal to value.</summary>
		public IDataQueryExpression Equals(uint tag, IDataAttributeValue value) {
			return new Expression(o => {
				IDataAttributeValue v = o.GetAttributeValue(tag);
				return v != null && value != null && value.Compare(v) == CompareResult.EQUALS;
			});
		}

		/// <summary>Objects whose string value of tag matches pattern (DICOM wildcards * and ?).</summary>
		public IDataQueryExpression Matches(uint tag, string pattern) {
			Regex regex = new Regex("^" + Regex.Escape(pattern ?? "").Replace("\\*", ".*").Replace("\\?", ".") + "$");
			return new Expression(o => {
				IDataObjectReadAccess reader = o as IDataObjectReadAccess;
				string[] values = reader == null ? null : reader.GetString(tag);
				if (values == null) {
					return false;
				}
				foreach (string s in values) {
					if (s != null && regex.IsMatch(s.TrimEnd(' ', '\0'))) {
						return true;
					}
				}
				return false;
			});
		}

		private class Expression : IDataQueryExpression {
			private readonly Func<IDataObject, bool> test;

			public Expression(Func<IDataObject, bool> test) {
				this.test = test;
			}

			public bool Matches(IDataObject dataObject) {
				return dataObject != null && test(dataObject);
			}
		}
	}

	/// <summary>
	/// Stand-in repository connection over the object trees handed in: queries visit the objects,
	/// their children and the items of their sequences; AccessObject finds an object by ROID.
	/// </summary>
	public class DataRepositoryConnection : IDataRepositoryConnection, IDataAccess, IDataQueryEvaluate, IGetDataQueryExpressionFactory {
		private readonly List<IDataObject> roots;
		private readonly DataQueryExpressionFactory factory = new DataQueryExpressionFactory();

		public DataRepositoryConnection(IEnumerable<IDataObject> roots) {
			this.roots = new List<IDataObject>(roots);
		}

		public IDataQueryExpressionFactory DataQueryExpressionFactory {
			get { return factory; }
		}

		public IDataObject AccessObject(string roid) {
			foreach (IDataObject o in All(roots)) {
				IPersistentDataObject p = o as IPersistentDataObject;
				if (p != null && p.ROID == roid) {
					return o;
				}
			}
			return null;
		}

		public IList Evaluate(IDataQuery query) {
			return Select(query, roots);
		}

		/// <summary>Evaluates over the domain objects and what lies below them.</summary>
		public IList EvaluateRestrictedDomain(IDataQuery query, List<IDataObject> domain) {
			return Select(query, domain);
		}

		private static IList Select(IDataQuery query, IEnumerable<IDataObject> from) {
			ArrayList result = new ArrayList();
			foreach (IDataObject o in All(from)) {
				if ((query.ObjectType == null || o.IsKindOfType(query.ObjectType)) &&
					(query.Expression == null || query.Expression.Matches(o))) {
					result.Add(o);
				}
			}
			return result;
		}

		/// <summary>Every object of the trees, depth first in order (children, then sequence items), each once.</summary>
		private static List<IDataObject> All(IEnumerable<IDataObject> from) {
			List<IDataObject> all = new List<IDataObject>();
			HashSet<IDataObject> seen = new HashSet<IDataObject>();
			Stack<IDataObject> todo = new Stack<IDataObject>();
			List<IDataObject> start = new List<IDataObject>(from);
			for (int i = start.Count - 1; i >= 0; i--) {
				todo.Push(start[i]);
			}
			while (todo.Count > 0) {
				IDataObject o = todo.Pop();
				if (o == null || !seen.Add(o)) {
					continue;
				}
				all.Add(o);
				List<IDataObject> below = new List<IDataObject>();
				IHierarchicalDataObject h = o as IHierarchicalDataObject;
				if (h != null) {
					foreach (IDataObject child in h.Children) {
						below.Add(child);
					}
				}
				foreach (IDataAttribute attribute in o.Attributes) {
					IDataObjectArray items = attribute.Value as IDataObjectArray;
					if (items != null) {
						for (int i = 0; i < items.NrOfElements; i++) {
							below.Add(items[i]);
						}
					}
				}
				for (int i = below.Count - 1; i >= 0; i--) {
					todo.Push(below[i]);
				}
			}
			return all;
		}
	}
}
