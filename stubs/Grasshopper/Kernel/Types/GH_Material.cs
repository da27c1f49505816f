// Stand-in for Grasshopper's GH_Material goo (Grasshopper.Kernel.Types), written from StreetDataInsight's callers:
// wraps a render material for a preview.
using Rhino.Render;

namespace Grasshopper.Kernel.Types
{
    public class GH_Material : GH_Goo<RenderMaterial>
    {
        public GH_Material() { }
        public GH_Material(RenderMaterial material) : base(material) { }
    }
}
