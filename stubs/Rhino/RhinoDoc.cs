// Stand-in for RhinoCommon's RhinoDoc (Rhino 3D's API), written from StreetDataInsight's callers: the active document
// with its model tolerance and its views (one view, one viewport camera).
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public class RhinoDoc
    {
        /// <summary>Rhino always has a document open while Grasshopper runs; here it is made on first use.</summary>
        public static RhinoDoc ActiveDoc { get; set; } = new RhinoDoc();

        /// <summary>Rhino's default absolute tolerance.</summary>
        public double ModelAbsoluteTolerance { get; set; } = 0.001;

        public ViewTable Views { get; } = new ViewTable();

        /// <summary>Rhino's default angle tolerance (1 degree).</summary>
        public double ModelAngleToleranceRadians { get; set; } = RhinoMath.ToRadians(1.0);
        public MaterialTable Materials { get; } = new MaterialTable();
    }
}
