// Stand-in for the host framework: the string-to-Guid extension and the framework namespaces that the plan
// sections import.
using System;

namespace AppService.Frameworks.Core.Extensions
{
    public static class StringExtensions
    {
        public static Guid ToGuid(this string text) => new Guid(text);
    }
}

namespace cyviRix.Framework.Managers { internal static class Namespace { } }

namespace cyviRix.Prm.BusinessObject.UnitOfWork { internal static class Namespace { } }
