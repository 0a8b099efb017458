// Stand-in for host namespaces that the clinical CCD sections import but use nothing from: each holds one
// internal marker so that the import resolves.
namespace Neo.Core.BusinessFramework { internal static class Namespace { } }
namespace Neo.Core.Enums { internal static class Namespace { } }
namespace Neo.Framework.EntityShared { internal static class Namespace { } }
namespace Neo.Framework.Fixed.CodedColumns { internal static class Namespace { } }
namespace Neo.ApplicationFramework.Common { internal static class Namespace { } }
namespace Neo.Common.XmlWriters { internal static class Namespace { } }
namespace Neo.Common.Enums { internal static class Namespace { } }
namespace Neo.Extension { internal static class Namespace { } }
namespace Neo.Logging { internal static class Namespace { } }
namespace cyviRix.Framework.Model.Fixed.CodedColumns { internal static class Namespace { } }
namespace cyviRix.Prm.BusinessObject.ListTableItems { internal static class Namespace { } }
