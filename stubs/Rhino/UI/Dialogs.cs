// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds the Rhino.UI namespace
// (imported by BlockSelector, nothing called).
namespace Rhino.UI
{
    public static class Dialogs
    {
    }
}
