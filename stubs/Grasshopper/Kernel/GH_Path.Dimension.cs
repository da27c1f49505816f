// Stand-in for Grasshopper's GH_Path, written from StreetDataInsight's callers: the Dimension accessor in the VB-style
// form the code calls it.
namespace Grasshopper.Kernel.Data
{
    public partial class GH_Path
    {
        public int get_Dimension(int index) => this[index];
    }
}
