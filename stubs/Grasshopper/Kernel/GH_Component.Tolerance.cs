// Stand-in for Grasshopper's GH_Component, written from StreetDataInsight's callers: the Rhino document angle tolerance.
namespace Grasshopper.Kernel
{
    public abstract partial class GH_Component
    {
        public static double DocumentAngleTolerance() => Rhino.RhinoDoc.ActiveDoc?.ModelAngleToleranceRadians ?? Rhino.RhinoMath.ToRadians(1.0);
    }
}
