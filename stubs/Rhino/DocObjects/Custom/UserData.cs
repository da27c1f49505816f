// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds the Rhino.DocObjects.Custom
// namespace (imported by HeadingAssistant, nothing called).
namespace Rhino.DocObjects.Custom
{
    public abstract class UserData
    {
    }
}
