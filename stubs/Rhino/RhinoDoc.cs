// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds RhinoDoc: the active
// document and its model tolerances (Rhino's defaults for a model in metres).
namespace Rhino
{
    public class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = RhinoMath.ToRadians(1.0);
    }
}
