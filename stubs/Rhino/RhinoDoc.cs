// Stand-in for RhinoCommon's RhinoDoc (Rhino 3D's open model), written from StreetDataInsight's callers: the active
// document with its tolerances, its material table and its views.
using System;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; set; } = new RhinoDoc();

        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;
        public MaterialTable Materials { get; } = new MaterialTable();
        public ViewTable Views { get; } = new ViewTable();
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's materials, by index.</summary>
    public class MaterialTable
    {
        private readonly System.Collections.Generic.List<Material> materials = new System.Collections.Generic.List<Material>();

        public int Count => materials.Count;
        public Material this[int index] => materials[index];

        /// <summary>Adds a default material and returns its index.</summary>
        public int Add()
        {
            materials.Add(new Material { Index = materials.Count });
            return materials.Count - 1;
        }
    }

    /// <summary>The document's views; Redraw only counts the requests (nothing is drawn here).</summary>
    public class ViewTable
    {
        public int RedrawCount { get; private set; }
        public void Redraw() => RedrawCount++;
    }
}
