// Stand-in for the host ORM's (Neo) object context: each context materialises its own entity objects from
// the store's rows and writes changed, new and deleted objects back on SaveChanges.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Neo.Database;

namespace Neo.Core
{
    public enum SortDirection { Ascending, Descending }

    [Flags]
    public enum GetObjectsRules { Default = 0, None = 0, KeepExisting = 1, LoadFromStore = 2, FromDatabase = 2, LazyLoadChild = 4, LoadChild = 8, All = 15, RegisteredCollection = 16 }

    public class PropertyComparer : IComparer, IComparer<object>
    {
        public PropertyComparer(string propertyPath, SortDirection direction = SortDirection.Ascending)
        {
            var parts = propertyPath.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            PropertyPath = parts[0];
            Direction = parts.Length > 1 && parts[1].StartsWith("desc", StringComparison.OrdinalIgnoreCase) ? SortDirection.Descending : direction;
        }

        public string PropertyPath { get; }
        public SortDirection Direction { get; }

        public int Compare(object x, object y)
        {
            var a = Qualifier.Comparable(((IEntityObject)x).GetPropertyPath(PropertyPath, false));
            var b = Qualifier.Comparable(((IEntityObject)y).GetPropertyPath(PropertyPath, false));
            var result = a == null ? (b == null ? 0 : -1) : b == null ? 1 : ((IComparable)a).CompareTo(b);
            return Direction == SortDirection.Descending ? -result : result;
        }
    }

    public class FetchSpecification
    {
        public FetchSpecification(IEntityMap entityMap) { EntityMap = entityMap; }
        public FetchSpecification(Type type) : this(EntityMapFactory.Map(type)) { }

        public IEntityMap EntityMap { get; }
        public Qualifier Qualifier { get; set; }
        public PropertyComparer[] SortOrderings { get; set; }
        public string[] Spans { get; set; }
    }

    public class FetchSpecification<T> : FetchSpecification where T : EntityObject
    {
        private readonly ObjectContext context;

        public FetchSpecification(ObjectContext context) : base(typeof(T)) { this.context = context; }

        public T GetObject() => GetObjects().FirstOrDefault();
        public IEntityObjectList<T> GetObjects() => context.GetObjects<T>(this);
        public IEntityObjectList<T> GetObjects(bool distinct) => GetObjects();
    }

    public class ObjectTable
    {
        private readonly ObjectContext context;
        internal ObjectTable(ObjectContext context) { this.context = context; }

        /// <summary>The objects of a table already in this context.</summary>
        public IEntityObjectList<IEntityObject> GetObjects(string tableName) =>
            new EntityObjectList<IEntityObject>(context.Local(EntityMapFactory.Map(tableName).EntityName));
    }

    public interface IObjectStore
    {
        ObjectTable ObjectTable { get; }
    }

    public partial class ObjectContext : IDisposable, IObjectStore
    {
        [Flags]
        public enum LoadRules { Default = 0, Object = 1, BusinessObject = 2, KeepExisting = 4, LazyLoadChild = 8, LoadChild = 16, DoSecurity = 32, ByUidField = 64, LoadByUid = 128, NoFlags = 0, EntireObject = 256, LoadFromTableOrDatabase = 512, All = 1023, None = 0, FromDatabase = 1024 }

        private readonly Dictionary<string, Dictionary<object, EntityObject>> objects = new Dictionary<string, Dictionary<object, EntityObject>>();
        private readonly HashSet<string> loadedTables = new HashSet<string>();

        public ObjectContext(DataStore store) { Store = store; }

        public static EntityMapFactory EntityMapFactory { get; } = new EntityMapFactory();

        public DataStore Store { get; }
        public ObjectTable ObjectTable => new ObjectTable(this);
        public Hashtable ExtendedProperties { get; } = new Hashtable();

        public ObjectContext CreateSiblingContext() => new ObjectContext(Store);

        public void Dispose() { }

        internal IEnumerable<EntityObject> Local(string table)
        {
            lock (objects) return objects.TryGetValue(table, out var map) ? map.Values.Where(o => !o.Deleted).ToList() : new List<EntityObject>();
        }

        internal void Register(EntityObject entity)
        {
            entity.Context = this;
            lock (objects)
            {
                if (!objects.TryGetValue(entity.Map.EntityName, out var map)) objects[entity.Map.EntityName] = map = new Dictionary<object, EntityObject>();
                map[entity.Key] = entity;
            }
        }

        private EntityObject Attach(EntityMap map, Dictionary<string, object> row)
        {
            lock (objects)
            {
                var key = row[map.PrimaryKeyColumns[0]];
                if (objects.TryGetValue(map.EntityName, out var table) && table.TryGetValue(key, out var existing)) return existing;
                var entity = EntityObject.Materialise(map.EntityType, row, this);
                Register(entity);
                return entity;
            }
        }

        public T GetObjectFromTable<T>(object key, LoadRules rules = LoadRules.Default) where T : EntityObject => (T)GetObjectFromTable(typeof(T), key);

        public EntityObject GetObjectFromTable(Type type, object key)
        {
            var map = EntityMapFactory.Map(type);
            key = DataStore.ConvertTo(key, map.Column(map.PrimaryKeyColumns[0]).PropertyType);
            if (key == null) return null;
            lock (objects)
                if (objects.TryGetValue(map.EntityName, out var table) && table.TryGetValue(key, out var existing))
                    return existing.Deleted ? null : existing;
            Dictionary<string, object> row;
            lock (Store.SyncRoot) row = Store.Table(map.TableName).FirstOrDefault(r => Equals(r.TryGetValue(map.PrimaryKeyColumns[0], out var k) ? k : null, key));
            return row == null ? null : Attach(map, row);
        }

        public IEntityObjectList<T> GetObjects<T>(FetchSpecification fs, bool distinct = false, GetObjectsRules rules = GetObjectsRules.Default, int max = -1) where T : EntityObject =>
            (IEntityObjectList<T>)GetObjects(fs, distinct, rules, max);

        /// <summary>The matching rows of the store, each as this context's object, sorted; spans are loaded too.</summary>
        public IList GetObjects(FetchSpecification fs, bool distinct = false, GetObjectsRules relationshipDepth = GetObjectsRules.Default, int maxObjectCount = -1)
        {
            var map = EntityMapFactory.Map(fs.EntityMap.EntityType);
            if (loadedTables.Contains(map.EntityName)) return GetLocalObjects(fs);
            var key = map.PrimaryKeyColumns[0];
            var scratch = new ObjectContext(Store);
            List<Dictionary<string, object>> rows;
            lock (Store.SyncRoot) rows = Store.Table(map.TableName).ToList();
            Dictionary<object, EntityObject> local;
            lock (objects) local = objects.TryGetValue(map.EntityName, out var t) ? new Dictionary<object, EntityObject>(t) : new Dictionary<object, EntityObject>();
            bool Matches(EntityObject o) => fs.Qualifier == null || fs.Qualifier.Evaluate(o);
            var found = new List<EntityObject>();
            foreach (var row in rows)
            {
                if (local.TryGetValue(row[key], out var existing))
                {
                    if (!existing.Deleted && Matches(existing)) found.Add(existing);
                    local.Remove(row[key]);
                }
                else if (Matches(EntityObject.Materialise(map.EntityType, row, scratch))) found.Add(Attach(map, row));
            }
            found.AddRange(local.Values.Where(o => !o.Deleted && Matches(o)));
            foreach (var span in fs.Spans ?? new string[0])
                foreach (var entity in found) entity.GetPropertyPath(span, false);
            return Sorted(map, found, fs, maxObjectCount);
        }

        public T GetObject<T>(FetchSpecification fs) where T : EntityObject => GetObjects<T>(fs).FirstOrDefault();

        /// <summary>Loads the matching rows afresh from the store, replacing this context's objects of them.</summary>
        public IList ReplaceObjects(FetchSpecification fs)
        {
            var map = EntityMapFactory.Map(fs.EntityMap.EntityType);
            lock (objects) objects.Remove(map.EntityName);
            return GetObjects(fs);
        }

        /// <summary>The matching objects already in this context.</summary>
        public IList GetLocalObjects(FetchSpecification fs)
        {
            var map = EntityMapFactory.Map(fs.EntityMap.EntityType);
            return Sorted(map, Local(map.EntityName).Where(o => fs.Qualifier == null || fs.Qualifier.Evaluate(o)).ToList(), fs, -1);
        }

        private static IList Sorted(EntityMap map, List<EntityObject> found, FetchSpecification fs, int max)
        {
            IEnumerable<EntityObject> result = found;
            if (fs.SortOrderings != null && fs.SortOrderings.Length > 0)
            {
                IOrderedEnumerable<EntityObject> ordered = result.OrderBy(x => x, fs.SortOrderings[0]);
                foreach (var comparer in fs.SortOrderings.Skip(1)) ordered = ordered.ThenBy(x => x, comparer);
                result = ordered;
            }
            if (max > 0) result = result.Take(max);
            var list = (IList)Activator.CreateInstance(typeof(EntityObjectList<>).MakeGenericType(map.EntityType));
            foreach (var entity in result) list.Add(entity);
            return list;
        }

        /// <summary>From now on queries of this table are answered from the objects already in the context.</summary>
        public void MarkAsLoaded(Type type) { lock (objects) loadedTables.Add(EntityMapFactory.Map(type).EntityName); }

        public void UnMarkAsLoaded(Type type) { lock (objects) loadedTables.Remove(EntityMapFactory.Map(type).EntityName); }

        public int SaveChanges() => SaveChanges(false, 0);

        public int SaveChanges(bool force, int timeout, object beforeSave, object afterSave) => SaveChanges(force, timeout);

        public int SaveChanges(bool force, int timeout)
        {
            var changed = 0;
            lock (Store.SyncRoot)
                lock (objects)
                    foreach (var table in objects.ToList())
                    {
                        if (table.Value.Count == 0) continue;
                        var rows = Store.Table(table.Value.Values.First().Map.TableName);
                        foreach (var entity in table.Value.Values.ToList())
                        {
                            var keyColumn = entity.Map.PrimaryKeyColumns[0];
                            var index = rows.FindIndex(r => Equals(r.TryGetValue(keyColumn, out var k) ? k : null, entity.Key));
                            if (entity.Deleted)
                            {
                                if (index >= 0) rows.RemoveAt(index);
                                table.Value.Remove(entity.Key);
                                changed++;
                                continue;
                            }
                            // Like an SQL update, only the columns changed in this context are written.
                            var columns = entity.Row.Where(c => entity.Original == null || !entity.Original.TryGetValue(c.Key, out var o) || !Equals(o, c.Value)).ToList();
                            if (columns.Count == 0 && entity.Original != null)
                                continue;
                            if (index < 0 || entity.Original == null) rows.Add(new Dictionary<string, object>(entity.Row));
                            else
                            {
                                var row = rows[index] = new Dictionary<string, object>(rows[index]);
                                foreach (var column in columns) row[column.Key] = column.Value;
                            }
                            entity.Original = new Dictionary<string, object>(entity.Row);
                            changed++;
                        }
                    }
            return changed;
        }
    }

    /// <summary>Base of the XxxFactory classes: finds objects of one table in a context.</summary>
    public partial class EntityFactory<T> where T : EntityObject
    {
        public EntityFactory(ObjectContext context) { Context = context; }

        public ObjectContext Context { get; }

        public T FindObject(object key) => Context.GetObjectFromTable<T>(key);

        public IEntityObjectList<T> Find(string qualifierFormat, params object[] parameters) =>
            Context.GetObjects<T>(new FetchSpecification(typeof(T)) { Qualifier = Qualifier.Format(qualifierFormat, parameters) });

        public T FindFirst(string qualifierFormat, params object[] parameters) => Find(qualifierFormat, parameters).FirstOrDefault();

        public T FindFirst(FetchSpecification fetchSpecification) => Context.GetObjects<T>(fetchSpecification).FirstOrDefault();

        public T FindUnique(string qualifierFormat, params object[] parameters)
        {
            var found = Find(qualifierFormat, parameters);
            if (found.Count > 1) throw new InvalidOperationException("More than one " + typeof(T).Name + " matches " + qualifierFormat);
            return found.FirstOrDefault();
        }

        public IEntityObjectList<T> FindAllObjects() => Context.GetObjects<T>(new FetchSpecification(typeof(T)));
    }

    /// <summary>While it lives, queries of the type are answered from the store again, not from the objects already loaded.</summary>
    public class ObjectContextUnloadType : IDisposable
    {
        private readonly ObjectContext context;
        private readonly Type type;

        public ObjectContextUnloadType(ObjectContext context, Type type)
        {
            this.context = context;
            this.type = type;
            context.UnMarkAsLoaded(type);
        }

        public void Dispose() => context.MarkAsLoaded(type);
    }
}
