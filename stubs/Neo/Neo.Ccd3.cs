// Stand-in for the host ORM (Neo): fetching with the distinct flag, a date's short text, and the ORM
// namespaces that the plan sections import.
using System;

namespace Neo.Core
{
    public static class Ccd3Extensions
    {
        public static IEntityObjectList<T> GetObjects<T>(this FetchSpecification<T> fetchSpecification, bool distinct) where T : EntityObject => fetchSpecification.GetObjects();

        public static string ToShortDateString(this NeoDate date) => date.HasValue ? date.Value.ToShortDateString() : "";
    }

    /// <summary>An entity list without its element type.</summary>
    public interface IEntityObjectList : System.Collections.IList { }
}

namespace Neo.Framework
{
    public class WorkflowResult { }
}

namespace Neo.Workflow { internal static class Namespace { } }

namespace Neo.Cca.ObjectContext { internal static class Namespace { } }
