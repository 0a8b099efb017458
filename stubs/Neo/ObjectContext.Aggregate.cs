// Stand-in for the host ORM's (Neo) parts that the aggregate report generators use: the object store and
// general object interfaces they cast to, the save with its callbacks, and the scope that unloads one type
// from a context for a while.
using System;

namespace Neo.Core
{
    public interface IObjectStore
    {
        ObjectTable ObjectTable { get; }
    }

    public interface IGeneralObject
    {
        object GetPropertyPath(string path, bool throwOnError = true);
    }

    public partial class ObjectContext : IObjectStore
    {
        public int SaveChanges(bool force, int timeout, object beforeSave, object afterSave) => SaveChanges(force, timeout);
    }

    public abstract partial class EntityObject : IGeneralObject { }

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

// A host namespace that the HEDIS generator imports without using anything from it.
namespace Neo.Framework.Core { internal static class Namespace { } }
