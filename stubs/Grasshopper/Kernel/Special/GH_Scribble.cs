// Stand-in for Grasshopper's special objects, written from StreetDataInsight's callers. Holds the
// Grasshopper.Kernel.Special namespace (imported by PathClipper, nothing called).
namespace Grasshopper.Kernel.Special
{
    public class GH_Scribble
    {
    }
}
