// Stand-in for Grasshopper's GH_Component.DocumentTolerance, written from StreetDataInsight's callers (OSM_StreetNetwork).
namespace Grasshopper.Kernel
{
    public abstract partial class GH_Component
    {
        /// <summary>The active Rhino document's absolute tolerance (0.001 without one).</summary>
        public static double DocumentTolerance() => Rhino.RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001;
    }
}
