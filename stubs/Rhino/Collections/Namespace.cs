// Stand-in for RhinoCommon's Rhino.Collections namespace (Point3dList, CurveList...). StreetDataInsight's files import it
// but call nothing in it, so it holds only this internal marker that makes the namespace exist.
namespace Rhino.Collections
{
    internal static class NamespaceMarker { }
}
