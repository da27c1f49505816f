// Stand-in for Grasshopper namespaces that StreetDataInsight's files import but take no type from
// (Grasshopper.Kernel.Special, Grasshopper.Documentation, Grasshopper.GUI.Canvas.Interaction, Grasshopper.GUI.Gradient):
// each holds one internal marker so that the namespace exists.
namespace Grasshopper.Kernel.Special { internal static class NamespaceMarker { } }
namespace Grasshopper.Documentation { internal static class NamespaceMarker { } }
namespace Grasshopper.GUI.Canvas.Interaction { internal static class NamespaceMarker { } }
namespace Grasshopper.GUI.Gradient { internal static class NamespaceMarker { } }
