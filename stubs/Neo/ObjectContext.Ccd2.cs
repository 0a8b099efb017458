// Stand-in for the host ORM's (Neo) object context members that the clinical CCD sections use: named entity
// queries, the entity's deleted state, and the date of NeoDate's value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Neo.Database;

namespace Neo.Core
{
    public partial class ObjectContext
    {
        /// <summary>Runs a named query (name/value pairs) and returns its rows as this context's objects.</summary>
        public IList FetchEntityList(string queryName, object[] nameValuePairs) =>
            ((IEnumerable)Store.Run(queryName, DataStore.Arguments(nameValuePairs))).Cast<EntityObject>().Select(e => Attach(e.Map, e.Row)).ToList();
    }

    public abstract partial class EntityObject
    {
        /// <summary>Deleted in this context and not yet saved.</summary>
        public bool IsDeleted => Deleted;
    }

    public static class Ccd2CoreExtensions
    {
        /// <summary>NeoDate.Value read as the host's date value, whose DateTime is the date itself.</summary>
        extension<T>(T value) where T : struct, IComparable<DateTime>
        {
            public DateTime DateTime => (DateTime)(object)value;
        }
    }
}
