// Stand-in for Grasshopper's object attributes (Grasshopper.Kernel.Attributes), written from StreetDataInsight's callers
// (the Make2D previews read whether their component is selected): the top-level attributes of an object.
namespace Grasshopper.Kernel.Attributes
{
    public abstract partial class GH_Attributes<T>
    {
        /// <summary>The attributes of the object on the canvas: an object's own attributes here, none being nested.</summary>
        public IGH_Attributes GetTopLevel => this;
    }
}
