// Stand-in for the host namespaces that the CCD header sections import without using any of their members
// (one empty type each, so that the imports resolve). The care plan service they call is in
// Entities/Ccd3CarePlan.cs.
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
