// Stand-in for host namespaces that the intermediate patient reports import and use nothing from (a
// namespace exists only through a type in it).
namespace cyviRix.Framework.Context.Appointment { internal static class Namespace { } }
namespace cyviRix.Framework.Context.ClinicalData { internal static class Namespace { } }
namespace cyviRix.Framework.Permission { internal static class Namespace { } }
namespace cyviRix.Framework.Session { internal static class Namespace { } }
namespace cyviRix.Prm.BusinessObject.ClinicalData { internal static class Namespace { } }
namespace cyviRix.Prm.Helper { internal static class Namespace { } }
namespace cyviRix.Prm.Helper.UtilityObjects.Account { internal static class Namespace { } }
namespace cyviRix.Prm.Helper.Security { internal static class Namespace { } }
namespace Neo.Data { internal static class Namespace { } }
namespace Neo.Data.Attributes { internal static class Namespace { } }
namespace Neo.Xml { internal static class Namespace { } }
namespace Neo.Core.Qualifiers { internal static class Namespace { } }
