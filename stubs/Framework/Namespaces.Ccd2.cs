// Stand-in for host namespaces that the clinical CCD sections import but use nothing from: each holds one
// internal marker so that the import resolves.
namespace Neo.Core.BusinessFramework { internal static class NamespaceMarker { } }
namespace Neo.Core.Enums { internal static class NamespaceMarker { } }
namespace Neo.Framework.Core { internal static class NamespaceMarker { } }
namespace Neo.Framework.EntityShared { internal static class NamespaceMarker { } }
namespace Neo.Framework.Fixed.CodedColumns { internal static class NamespaceMarker { } }
namespace Neo.ApplicationFramework.Common { internal static class NamespaceMarker { } }
namespace Neo.Common.XmlWriters { internal static class NamespaceMarker { } }
namespace Neo.Common.Enums { internal static class NamespaceMarker { } }
namespace Neo.Extension { internal static class NamespaceMarker { } }
namespace Neo.Logging { internal static class NamespaceMarker { } }
namespace cyviRix.Framework.Model.Fixed.CodedColumns { internal static class NamespaceMarker { } }
namespace cyviRix.Prm.BusinessObject.ListTableItems { internal static class NamespaceMarker { } }
namespace cyviRix.Prm.BusinessObject.NonEntityObjects.PatientHistory { internal static class NamespaceMarker { } }
namespace cyviRix.Prm.BusinessObject.NonEntityObjects.ProblemDiagnosis { internal static class NamespaceMarker { } }
namespace cyviRix.FrameworkBO.Util { internal static class NamespaceMarker { } }
