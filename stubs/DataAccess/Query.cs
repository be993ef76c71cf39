// Stand-in for the framework's data query and repository connection: a query (type + expression)
// evaluated over data objects handed to the stand-in connection (the real repository is a server).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Query {

	public class DataQuery : IDataQuery {
		public IDataQueryExpression Expression { get; set; }
		public string ObjectType { get; set; }
	}
}
