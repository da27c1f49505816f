// Stand-in for RhinoCommon's ArcCurve (Rhino 3D's API), written from StreetDataInsight's callers (OSM_CityBlockBuilder
// only tests whether a curve is one and duplicates it): a circular arc in a plane, from a start angle to an end angle,
// evaluated through points every degree of its sweep.
using System;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class ArcCurve : Curve
    {
        private Plane plane;
        private double radius, angle0, angle1;
        private bool reversed;

        internal ArcCurve(Plane plane, double radius, double startAngleRadians, double endAngleRadians)
        {
            this.plane = plane; this.radius = radius; angle0 = startAngleRadians; angle1 = endAngleRadians;
        }

        private int Steps => Math.Max(2, (int)Math.Ceiling(Math.Abs(angle1 - angle0) / (Math.PI / 180)));

        internal override Point3d[] Nodes()
        {
            var p = Enumerable.Range(0, Steps + 1).Select(i => angle0 + (angle1 - angle0) * i / Steps)
                .Select(a => plane.PointAt(radius * Math.Cos(a), radius * Math.Sin(a))).ToArray();
            if (reversed) Array.Reverse(p);
            return p;
        }

        /// <summary>The domain is the angle interval (negated when reversed).</summary>
        internal override double[] NodeParameters() =>
            Enumerable.Range(0, Steps + 1).Select(i => reversed ? -angle1 + (angle1 - angle0) * i / Steps : angle0 + (angle1 - angle0) * i / Steps).ToArray();

        public override bool Reverse()
        {
            reversed = !reversed;
            return true;
        }

        /// <summary>Moves the plane; the radius follows the scaling of the plane's X axis.</summary>
        public override bool Transform(Transform xform)
        {
            Point3d o = plane.Origin, px = plane.Origin + plane.XAxis;
            o.Transform(xform); px.Transform(xform);
            radius *= o.DistanceTo(px);
            return plane.Transform(xform);
        }
        public override GeometryBase Duplicate() => new ArcCurve(plane, radius, angle0, angle1) { reversed = reversed };
    }
}
