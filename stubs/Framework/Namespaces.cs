// Stand-in for two host namespaces that the project imports and uses nothing from (a namespace exists only
// through a type in it).
namespace Neo.Core.CodeDom { internal static class Namespace { } }
namespace cyviRix.Framework.reports { internal static class Namespace { } }
