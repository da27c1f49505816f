// Stand-in for Grasshopper's GH_DocumentContext, written from StreetDataInsight's callers (BoundViewport).
namespace Grasshopper.Kernel
{
    public enum GH_DocumentContext { Unknown, Close }
}
