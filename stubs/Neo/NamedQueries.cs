// Stand-in for the host ORM's (Neo) named queries: a registered function returns entity rows, which the
// context takes in as its own objects.
using System.Collections;
using System.Linq;
using Neo.Database;

namespace Neo.Core
{
    public partial class ObjectContext
    {
        /// <summary>Runs a named query (name, then parameter name/value pairs) and returns its first object.</summary>
        public EntityObject GetObject(string queryName, params object[] nameValuePairs) =>
            ((IEnumerable)Store.Run(queryName, DataStore.Arguments(nameValuePairs))).Cast<EntityObject>()
                .Select(e => Attach(e.Map, e.Row)).FirstOrDefault();
    }
}
