// Stand-in for RhinoCommon's RenderMaterial (Rhino.Render), written from StreetDataInsight's callers: a render
// material made from a document material, carrying its bitmap texture.
using Rhino.DocObjects;

namespace Rhino.Render
{
    public class RenderMaterial
    {
        private RenderMaterial(Material material) { SimulatedMaterial = material; }

        /// <summary>The document material the render material was made from.</summary>
        public Material SimulatedMaterial { get; }

        public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc) => material == null ? null : new RenderMaterial(material);

        public override string ToString() => $"Basic material {SimulatedMaterial.Index} (bitmap {SimulatedMaterial.GetTexture(TextureType.Bitmap)?.FileName ?? "none"})";
    }
}
