// Stand-in for RhinoCommon's material table (Rhino 3D's API), written from StreetDataInsight's callers: the document's
// materials, by index.
using System.Collections.Generic;

namespace Rhino.DocObjects.Tables
{
    public class MaterialTable
    {
        private readonly List<Material> materials = new List<Material>();

        public int Count => materials.Count;
        public Material this[int index] => materials[index];

        /// <summary>Adds a default material and returns its index.</summary>
        public int Add()
        {
            materials.Add(new Material { Index = materials.Count });
            return materials.Count - 1;
        }
    }
}
