// Stand-in for the framework's data query: an object type and an expression, handed to a repository
// connection (the real repository is a server that the hosting program hands in).
using Zentevik.EvvaVex.Public.Interfaces.DataAccess.Query;

namespace Zentevik.EvvaVex.Private.Base.DataAccess.Query {

	public class DataQuery : IDataQuery {
		public IDataQueryExpression Expression { get; set; }
		public string ObjectType { get; set; }
	}
}
