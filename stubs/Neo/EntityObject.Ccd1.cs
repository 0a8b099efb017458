// Stand-in for the host ORM's (Neo) entity objects: the entity map that an object exposes.
namespace Neo.Core
{
    public abstract partial class EntityObject
    {
        public IEntityMap EntityMap => Map;
    }
}
