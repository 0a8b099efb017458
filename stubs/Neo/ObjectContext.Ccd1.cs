// Stand-in for the host ORM's (Neo) factories: a factory's first object of a fetch specification.
using System.Linq;

namespace Neo.Core
{
    public partial class EntityFactory<T>
    {
        public T FindFirst(FetchSpecification fetchSpecification) => Context.GetObjects<T>(fetchSpecification).FirstOrDefault();
    }
}
