// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. More DisplayPipeline draw calls
// (arrows, arcs, dots) for the street geometry previews; like the others they only record their names in Drawn.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public partial class DisplayPipeline
    {
        public void DrawLineArrow(Line line, Color color, int thickness, double size) => Drawn.Add("DrawLineArrow");
        public void DrawArc(Arc arc, Color color, int thickness) => Drawn.Add("DrawArc");
        public void DrawArrowHead(Point3d tip, Vector3d direction, Color color, double screenSize, double worldSize) => Drawn.Add("DrawArrowHead");
        public void DrawDot(Point3d location, string text) => Drawn.Add("DrawDot");
    }
}
