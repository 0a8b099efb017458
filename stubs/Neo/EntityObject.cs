// Stand-in for the host ORM's (Neo) entity objects, entity maps and entity lists. Entities keep their
// columns in a row; navigation goes by naming convention (Person <- PersonUid; ObservationValueVisit <- the
// ObservationValue rows whose VisitUid is this key).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Neo.Database;

namespace Neo.Core
{
    public interface IEntityObject
    {
        ObjectContext Context { get; }
        object GetPropertyPath(string path, bool throwOnError = true);
        T GetPrimaryKeyValue<T>();
    }

    public interface IEntityMap
    {
        string TableName { get; }
        Type EntityType { get; }
        string[] PrimaryKeyColumns { get; }
    }

    /// <summary>An entity list without its element type.</summary>
    public interface IEntityObjectList : IList { }

    public interface IGeneralObject
    {
        object GetPropertyPath(string path, bool throwOnError = true);
    }

    public interface IEntityObjectList<T> : IList<T>, IList, IEntityObjectList
    {
        new int Count { get; }
        new T this[int index] { get; set; }
        new void Clear();
        new void RemoveAt(int index);
        void Sort(string propertyPath, SortDirection direction);
        void Sort(PropertyComparer comparer);
        IEntityObjectList<T> Find(string qualifierFormat, params object[] parameters);
        T FindFirst(string qualifierFormat, params object[] parameters);
    }

    /// <summary>Names a primary key column that does not follow the &lt;Table&gt;Uid convention.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute(string column) { Column = column; }
        public string Column { get; }
    }

    /// <summary>A host view: an entity whose rows are those of another table.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ViewOfAttribute : Attribute
    {
        public ViewOfAttribute(string table) { Table = table; }
        public string Table { get; }
    }

    public abstract partial class EntityObject : IEntityObject, IGeneralObject
    {
        internal Dictionary<string, object> Row = new Dictionary<string, object>();
        internal Dictionary<string, object> Original;
        internal bool Deleted;

        public ObjectContext Context { get; internal set; }
        internal EntityMap Map => EntityMapFactory.Map(GetType());
        internal object Key => Row.TryGetValue(Map.PrimaryKeyColumns[0], out var key) ? key : null;
        public IEntityMap EntityMap => Map;

        /// <summary>Deleted in this context and not yet saved.</summary>
        public bool IsDeleted => Deleted;

        /// <summary>Creates a new object in a context; it is inserted on SaveChanges.</summary>
        public static T Create<T>(ObjectContext context) where T : EntityObject, new()
        {
            var entity = new T();
            var key = entity.Map.Column(entity.Map.PrimaryKeyColumns[0]);
            if (key.PropertyType == typeof(Guid)) entity.Row[key.Name] = Guid.NewGuid();
            context.Register(entity);
            return entity;
        }

        internal static EntityObject Materialise(Type type, Dictionary<string, object> row, ObjectContext context)
        {
            var entity = (EntityObject)Activator.CreateInstance(type, true);
            entity.Row = new Dictionary<string, object>(row);
            // A bool column that the row leaves out is false, as a NOT NULL column of the host database is.
            foreach (var column in EntityMapFactory.Map(type).Columns.Where(c => c.PropertyType == typeof(bool) && (!entity.Row.TryGetValue(c.Name, out var value) || value == null)))
                entity.Row[column.Name] = false;
            entity.Original = new Dictionary<string, object>(entity.Row);
            entity.Context = context;
            return entity;
        }

        protected T Get<T>([CallerMemberName] string column = null)
        {
            Row.TryGetValue(column, out var value);
            value = DataStore.ConvertTo(value, typeof(T));
            return value == null ? default(T) : (T)value;
        }

        protected void Set(object value, [CallerMemberName] string column = null)
        {
            if (column.EndsWith("Null") && Map.HasColumn(column.Substring(0, column.Length - 4))) column = column.Substring(0, column.Length - 4);
            Row[column] = DataStore.ConvertTo(value, Map.Column(column).PropertyType);
        }

        /// <summary>The row whose key equals this object's &lt;name&gt;Uid (or the given column).</summary>
        protected T Parent<T>([CallerMemberName] string name = null, string foreignKey = null) where T : EntityObject
        {
            Row.TryGetValue(foreignKey ?? name + "Uid", out var key);
            return key == null || Context == null ? null : Context.GetObjectFromTable<T>(key);
        }

        /// <summary>The rows of T whose &lt;Role&gt;Uid equals this key, the role being the property name less T's name.</summary>
        protected IEntityObjectList<T> Children<T>([CallerMemberName] string name = null, string foreignKey = null) where T : EntityObject
        {
            foreignKey = foreignKey ?? name.Substring(typeof(T).Name.Length) + "Uid";
            if (Context == null) return new EntityObjectList<T>();
            var fs = new FetchSpecification(typeof(T)) { Qualifier = Qualifier.Format(foreignKey + " = {0}", Key) };
            return (IEntityObjectList<T>)Context.GetObjects(fs);
        }

        public T GetPrimaryKeyValue<T>() => (T)DataStore.ConvertTo(Key, typeof(T));

        public object GetPropertyPath(string path, bool throwOnError = true)
        {
            object current = this;
            foreach (var part in path.Split('.'))
            {
                if (current == null) return null;
                if (current is EntityObject entity && entity.Map.HasColumn(part.Trim()))
                {
                    current = entity.Row.TryGetValue(entity.Map.Column(part.Trim()).Name, out var raw) ? raw : null;
                    continue;
                }
                var property = current.GetType().GetProperty(part.Trim(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null)
                {
                    if (throwOnError) throw new ArgumentException("No property " + part + " on " + current.GetType().Name);
                    return null;
                }
                current = property.GetValue(current);
            }
            return current;
        }

        /// <summary>A column's stored value (null when unset), or else the property's value.</summary>
        internal object ColumnValue(string name)
        {
            if (Map.HasColumn(name)) return Row.TryGetValue(Map.Column(name).Name, out var raw) ? raw : null;
            var property = GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (property == null) throw new ArgumentException("No property " + name + " on " + GetType().Name);
            return property.GetValue(this);
        }

        public void Delete()
        {
            Deleted = true;
        }
    }

    public class EntityObjectList<T> : List<T>, IEntityObjectList<T>
    {
        public EntityObjectList() { }
        public EntityObjectList(IEnumerable<T> items) : base(items) { }

        public void Sort(string propertyPath, SortDirection direction)
        {
            var sorted = this.OrderBy(x => x, new PropertyComparer(propertyPath, direction)).ToList();
            Clear();
            AddRange(sorted);
        }

        public void Sort(PropertyComparer comparer) => Sort(comparer.PropertyPath, comparer.Direction);

        public IEntityObjectList<T> Find(string qualifierFormat, params object[] parameters)
        {
            var qualifier = Qualifier.Format(qualifierFormat, parameters);
            return new EntityObjectList<T>(this.Where(x => qualifier.Evaluate(x)));
        }

        public T FindFirst(string qualifierFormat, params object[] parameters) => Find(qualifierFormat, parameters).FirstOrDefault();
    }

    public class EntityMap : IEntityMap
    {
        private readonly Dictionary<string, PropertyInfo> columns;

        internal EntityMap(Type type)
        {
            EntityType = type;
            EntityName = type.Name;
            TableName = type.GetCustomAttribute<ViewOfAttribute>(true)?.Table ?? type.Name;
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            columns = properties
                .Where(p => p.CanWrite && p.GetSetMethod() != null && IsScalar(p.PropertyType))
                .Where(p => !(p.Name.EndsWith("Null") && properties.Any(o => o.Name == p.Name.Substring(0, p.Name.Length - 4))))
                .GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var key = type.GetCustomAttribute<PrimaryKeyAttribute>(true)?.Column ?? EntityName + "Uid";
            PrimaryKeyColumns = new[] { key };
        }

        public string TableName { get; }
        public string EntityName { get; }
        public Type EntityType { get; }
        public string[] PrimaryKeyColumns { get; }

        public bool HasColumn(string name) => columns.ContainsKey(name);

        public IEnumerable<PropertyInfo> Columns => columns.Values;

        public PropertyInfo Column(string name)
        {
            if (columns.TryGetValue(name, out var property)) return property;
            throw new ArgumentException("The entity " + TableName + " has no column " + name);
        }

        public object Parse(string column, string text) => DataStore.ConvertTo(text, Column(column).PropertyType);

        private static bool IsScalar(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime)
                   || type == typeof(decimal) || type == typeof(NeoDate) || type == typeof(byte[]);
        }
    }

    public class EntityMapFactory
    {
        private static readonly Dictionary<Type, EntityMap> maps = new Dictionary<Type, EntityMap>();
        private static Dictionary<string, Type> types;
        private static bool proceduresRegistered;

        /// <summary>Runs the static constructors of the procedure classes (types with a static Register method).</summary>
        internal static void EnsureProcedures()
        {
            if (proceduresRegistered) return;
            proceduresRegistered = true;
            foreach (var type in typeof(EntityMapFactory).Assembly.GetTypes())
                type.GetMethod("RegisterProcedures", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
        }

        internal static Type EntityType(string name)
        {
            lock (maps)
            {
                if (types == null)
                    types = typeof(EntityObject).Assembly.GetTypes()
                        .Where(t => typeof(EntityObject).IsAssignableFrom(t) && !t.IsAbstract)
                        .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.OrderBy(t => t.Namespace == "cyviRix.Prm.BusinessObject" ? 0 : 1).First());
            }
            if (types.TryGetValue(name, out var type)) return type;
            throw new ArgumentException("No entity named " + name);
        }

        internal static EntityMap Map(Type type)
        {
            lock (maps)
            {
                if (!maps.TryGetValue(type, out var map)) maps[type] = map = new EntityMap(type);
                return map;
            }
        }

        internal static EntityMap Map(string name) => Map(EntityType(name));

        public IEntityMap GetMap(string name) => Map(name);

        public IEntityObjectList<T> CreateEntityList<T>() => new EntityObjectList<T>();
    }
}
