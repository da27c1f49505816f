// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds Arc and Circle (exact), and
// the ArcCurve of a circle; as NURBS an arc is evaluated through nodes, one per degree of turn.
using System;
using System.Linq;

namespace Rhino.Geometry
{
    /// <summary>A circular arc: its plane (origin at the center, X axis toward the start), radius and sweep angle.</summary>
    public struct Arc
    {
        /// <summary>The arc that starts at pointA with the tangent tangentA and ends at pointB (invalid when B lies on the tangent line).</summary>
        public Arc(Point3d pointA, Vector3d tangentA, Point3d pointB)
        {
            var t = tangentA;
            var d = pointB - pointA;
            var n = Vector3d.CrossProduct(t, d);
            if (!t.Unitize() || !n.Unitize())
            {
                Plane = Plane.Unset; Radius = 0; AngleRadians = 0;
                return;
            }
            var p = Vector3d.CrossProduct(n, t);          // unit, toward the center and B's side
            double r = (d * d) / (2 * (p * d));
            var center = pointA + r * p;
            Plane = new Plane(center, -p, t);               // X toward the start, Y = start tangent
            Radius = r;
            AngleRadians = 2 * Vector3d.VectorAngle(t, d);  // tangent-chord angle is half the arc
        }

        internal Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; AngleRadians = angleRadians; }

        public Plane Plane { get; }
        public double Radius { get; }
        public double AngleRadians { get; }
        public double AngleDegrees => RhinoMath.ToDegrees(AngleRadians);
        public bool IsValid => Plane.IsValid && Radius > 0 && AngleRadians > 0 && AngleRadians <= 2 * Math.PI && RhinoMath.IsValidDouble(Radius);

        public Point3d MidPoint => PointAt(0.5 * AngleRadians);

        /// <summary>The point at an angle (radians) from the start.</summary>
        public Point3d PointAt(double t) => Plane.Origin + Radius * Math.Cos(t) * Plane.XAxis + Radius * Math.Sin(t) * Plane.YAxis;

        public NurbsCurve ToNurbsCurve()
        {
            if (!IsValid) return null;
            var arc = this;
            int n = Math.Max(4, (int)Math.Ceiling(AngleRadians / (Math.PI / 180) - 1e-9));
            var angles = Enumerable.Range(0, n + 1).Select(i => arc.AngleRadians * i / n).ToArray();
            return new NurbsCurve(1, angles.Select(a => new ControlPoint(arc.PointAt(a), 1)), angles);
        }
    }

    public struct Circle
    {
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius) { }
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }

        public Plane Plane { get; }
        public double Radius { get; }
        public static Circle Unset => new Circle(Plane.Unset, RhinoMath.UnsetValue);
    }

    public partial class ArcCurve
    {
        public ArcCurve(Circle circle) : this(circle.Plane, circle.Radius, 0, 2 * Math.PI) { }
    }
}
