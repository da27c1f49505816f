// Stand-in for Grasshopper's Grasshopper.Kernel.Special namespace (sliders, panels, groups). StreetDataInsight's files
// import it but call nothing in it, so it holds only this internal marker that makes the namespace exist.
namespace Grasshopper.Kernel.Special
{
    internal static class NamespaceMarker { }
}
