// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds ConstructionPlane (a plane with grid settings).
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class ConstructionPlane
    {
        public Plane Plane { get; set; } = Plane.WorldXY;
        public double GridSpacing { get; set; } = 1.0;
        public double SnapSpacing { get; set; } = 1.0;
        public int GridLineCount { get; set; } = 70;
        public int ThickLineFrequency { get; set; } = 5;
    }
}
