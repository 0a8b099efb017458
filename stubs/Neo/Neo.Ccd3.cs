// Stand-in for the host ORM (Neo): the entity list without its element type, and the ORM namespaces that the
// plan sections import.
namespace Neo.Core
{
    /// <summary>An entity list without its element type.</summary>
    public interface IEntityObjectList : System.Collections.IList { }
}

namespace Neo.Framework
{
    public class WorkflowResult { }
}

namespace Neo.Workflow { internal static class Namespace { } }

namespace Neo.Cca.ObjectContext { internal static class Namespace { } }
