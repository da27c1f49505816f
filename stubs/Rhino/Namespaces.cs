// Stand-in for RhinoCommon namespaces that StreetDataInsight's files import but take no type from (Rhino.PlugIns):
// each holds one internal marker so that the namespace exists.
namespace Rhino.PlugIns { internal static class NamespaceMarker { } }
