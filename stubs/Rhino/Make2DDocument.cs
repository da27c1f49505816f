// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers (the Make2D components): the
// active document with its model tolerance and views, and RhinoApp.Wait.
using Rhino.Display;

namespace Rhino
{
    public partial class RhinoDoc
    {
        private static RhinoDoc activeDoc;

        /// <summary>The one document the host has open.</summary>
        public static RhinoDoc ActiveDoc => activeDoc ?? (activeDoc = new RhinoDoc());

        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public ViewTable Views { get; } = new ViewTable();
    }

    public static partial class RhinoApp
    {
        /// <summary>Rhino lets pending window messages run here; the stand-in's views have no windows, so there is nothing to wait for.</summary>
        public static void Wait() { }
    }
}
