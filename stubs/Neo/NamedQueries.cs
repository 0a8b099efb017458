// Stand-in for the host ORM's (Neo) named queries and stored queries: a registered function returns entity
// rows, which the context takes in as its own objects.
using System;
using System.Collections;
using System.Linq;
using Neo.Database;

namespace Neo.Core
{
    public partial class ObjectContext
    {
        /// <summary>Runs a stored query given as name/value pairs ("@name", value, ...); its rows become this context's objects.</summary>
        public IList GetObjects(string procedureName, params object[] namesAndValues)
        {
            var rows = (IList)Store.Run(procedureName, DataStore.Arguments(namesAndValues));
            var list = (IList)Activator.CreateInstance(rows.GetType());
            foreach (EntityObject row in rows) list.Add(Attach(row.Map, row.Row));
            return list;
        }

        /// <summary>Runs a named query and returns its first object.</summary>
        public EntityObject GetObject(string queryName, params object[] nameValuePairs) => GetObjects(queryName, nameValuePairs).Cast<EntityObject>().FirstOrDefault();

        /// <summary>Runs a named query and returns its objects.</summary>
        public IList FetchEntityList(string queryName, object[] nameValuePairs) => GetObjects(queryName, nameValuePairs);
    }
}
