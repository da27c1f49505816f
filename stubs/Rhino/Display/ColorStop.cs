// Stand-in for RhinoCommon's ColorStop (Rhino.Display), written from StreetDataInsight's callers: one colour of a
// gradient at a position 0..1.
using System.Drawing;

namespace Rhino.Display
{
    public struct ColorStop
    {
        public ColorStop(Color color, double t) { Color = color; Position = (float)t; }

        public Color Color { get; set; }
        public float Position { get; set; }
    }
}
