// Stand-in for the host ORM's (Neo) object context members that the clinical CCD sections use: named entity
// queries, scalar procedures, the SQL store's names, sorted copies of lists, and NeoDate's date members.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Neo.Database;

namespace Neo.Core
{
    public interface ISqlDataStore
    {
        string DatabaseServer { get; }
        string Database { get; }
    }

    public class SqlDataStore : ISqlDataStore
    {
        public string DatabaseServer => "localhost";
        public string Database => "PRM";
    }

    public partial class ObjectContext
    {
        public SqlDataStore DbDataStore { get; } = new SqlDataStore();

        /// <summary>Runs a named query (arguments as name, value pairs) and returns its rows as this context's objects.</summary>
        public IList FetchEntityList(string name, object[] arguments)
        {
            var named = new Dictionary<string, object>();
            for (var i = 0; i + 1 < arguments.Length; i += 2) named[(string)arguments[i]] = arguments[i + 1];
            var rows = (IEnumerable<EntityObject>)Store.Run(name, named);
            return rows.Select(r => GetObjectFromTable(r.GetType(), r.Key)).ToList();
        }

        public object ExecuteScalar(DbObjectContextCommand command) => Store.Run(command.Name, command.Parameters);
    }

    public abstract partial class EntityObject
    {
        /// <summary>Deleted in this context and not yet saved.</summary>
        public bool IsDeleted => Deleted;
    }

    public static class Ccd2CoreExtensions
    {
        public static IEntityObjectList<T> GetObjects<T>(this FetchSpecification<T> fs, bool distinct) where T : EntityObject => fs.GetObjects();

        public static void Sort<T>(this IEntityObjectList<T> list, PropertyComparer comparer) => list.Sort(comparer.PropertyPath, comparer.Direction);

        /// <summary>A sorted copy of the list.</summary>
        public static IEntityObjectList<T> GetSortedList<T>(this IEntityObjectList<T> list, string propertyPath, SortDirection direction)
        {
            var copy = new EntityObjectList<T>(list);
            copy.Sort(propertyPath, direction);
            return copy;
        }

        public static string ToShortDateString(this NeoDate date) => date.HasValue ? date.Value.ToShortDateString() : "";

        public static TimeSpan Subtract(this NeoDate date, DateTime other) => (DateTime)date - other;

        /// <summary>NeoDate.Value read as the host's date value, whose DateTime is the date itself.</summary>
        extension<T>(T value) where T : struct, IComparable<DateTime>
        {
            public DateTime DateTime => (DateTime)(object)value;
        }
    }
}
