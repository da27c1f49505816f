// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds Line.
using System.Globalization;

namespace Rhino.Geometry
{
    public partial struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }

        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public double Length => From.DistanceTo(To);
        public Vector3d Direction => To - From;
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public BoundingBox BoundingBox => BoundingBox.Of(new[] { From, To });

        /// <summary>Point at a normalized parameter (0 = From, 1 = To).</summary>
        public Point3d PointAt(double t) => From + t * Direction;

        public bool Transform(Transform xform)
        {
            Point3d a = From, b = To;
            a.Transform(xform); b.Transform(xform);
            From = a; To = b;
            return IsValid;
        }

        /// <summary>Degree-1 NURBS with domain 0..Length.</summary>
        public NurbsCurve ToNurbsCurve() => new LineCurve(this).ToNurbsCurve();

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", From, To);
    }
}
