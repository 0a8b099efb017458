// Stand-in for the host ORM's (Neo) object context and factories: objects from a stored query and a
// factory's first object of a fetch specification.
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
    }

    public partial class EntityFactory<T>
    {
        public T FindFirst(FetchSpecification fetchSpecification) => Context.GetObjects<T>(fetchSpecification).FirstOrDefault();
    }
}
