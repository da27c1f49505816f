// Stand-in for RhinoCommon's TextDot (Rhino 3D's API), written from StreetDataInsight's callers: a text label at a point.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public partial class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location) { Text = text; Point = location; }

        public string Text { get; set; }
        public Point3d Point { get; set; }

        public override GeometryBase Duplicate() => new TextDot(Text, Point);

        public override bool Transform(Transform xform)
        {
            var p = Point;
            p.Transform(xform);
            Point = p;
            return true;
        }

        internal override IEnumerable<Point3d> BoxPoints() { yield return Point; }
    }
}
