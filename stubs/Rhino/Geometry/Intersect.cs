// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds the Rhino.Geometry.Intersect namespace (imported, nothing called).
namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
    }
}
