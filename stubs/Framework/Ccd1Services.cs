// Stand-in for the host's services that the CCD header sections call (the care plan service is in
// Entities/Ccd3CarePlan.cs): unloading a type from an object context for a while, and the host namespaces
// that the sections import without using any of their members (one empty type each, so that the imports
// resolve).
using System;
using Neo.Core;

namespace Neo.Core.Util
{
    /// <summary>While it lives, queries of the type read the store even if the context had it marked as loaded.</summary>
    public class ObjectContextUnloadType : IDisposable
    {
        private readonly ObjectContext objectContext;
        private readonly Type type;
        private readonly bool wasLoaded;

        public ObjectContextUnloadType(ObjectContext objectContext, Type type)
        {
            this.objectContext = objectContext;
            this.type = type;
            wasLoaded = objectContext.IsMarkedAsLoaded(type);
            objectContext.UnMarkAsLoaded(type);
        }

        public void Dispose()
        {
            if (wasLoaded) objectContext.MarkAsLoaded(type);
        }
    }
}

namespace cyviRix.Framework.Utility { public static class StringExtensions { } }
namespace cyviRix.Framework.PersistentObjects { internal static class Namespace { } }
namespace cyviRix.Framework.BusinessObject.Interface.Person.Patient { internal static class Namespace { } }
namespace cyviRix.Framework.BusinessObject.Person.Visit { internal static class Namespace { } }
namespace cyviRix.Framework.BusinessObject.Qrda { internal static class Namespace { } }
namespace cyviRix.Framework.BusinessObject.Task.MedApp { internal static class Namespace { } }
namespace cyviRix.Fwk.BusinessObject.MedApp { internal static class Namespace { } }
namespace cyviRix.Fwk.BusinessObject.Task { internal static class Namespace { } }
namespace cyviRix.Fwk.Interface.Billing { internal static class Namespace { } }
namespace Framework.BusinessObject.Venue { internal static class Namespace { } }
namespace Neo.ApplicationFramework.Interfaces { internal static class Namespace { } }
