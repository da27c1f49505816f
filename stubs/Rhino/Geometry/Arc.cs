// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds Arc, Circle and ArcCurve.
// Arc and Circle are exact; an ArcCurve, like every curve here, is evaluated through nodes: one per degree of turn.
using System;
using System.Collections.Generic;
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
            ArcCurve.Sample(this, out var points, out var angles);
            return new NurbsCurve(1, points.Select(p => new ControlPoint(p, 1)), angles);
        }
    }

    public struct Circle
    {
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius) { }
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }

        public Plane Plane { get; }
        public double Radius { get; }
    }

    /// <summary>An arc or circle as a curve; domain 0..angle (radians), one node per degree of turn.</summary>
    public class ArcCurve : Curve
    {
        private Point3d[] points;
        private double[] parameters;

        public ArcCurve(Arc arc)
        {
            Sample(arc, out points, out parameters);
        }

        public ArcCurve(Circle circle) : this(new Arc(circle.Plane, circle.Radius, 2 * Math.PI)) { }

        private ArcCurve(Point3d[] points, double[] parameters) { this.points = points; this.parameters = parameters; }

        internal override Point3d[] Nodes() => (Point3d[])points.Clone();
        internal override double[] NodeParameters() => (double[])parameters.Clone();
        public override int Degree => 2;

        /// <summary>An arc is never a polyline.</summary>
        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            return false;
        }

        public override bool Reverse()
        {
            Array.Reverse(points);
            parameters = Enumerable.Reverse(parameters).Select(t => -t).ToArray();
            return true;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < points.Length; i++) points[i].Transform(xform);
            return true;
        }

        public override GeometryBase Duplicate() => new ArcCurve((Point3d[])points.Clone(), (double[])parameters.Clone());
        internal override Curve FromNodes(Point3d[] nodes, double[] nodeParameters) => new ArcCurve(nodes, nodeParameters);

        /// <summary>Nodes at equal angles, at most one degree apart; a full circle ends exactly on its start.</summary>
        internal static void Sample(Arc arc, out Point3d[] points, out double[] angles)
        {
            int n = Math.Max(4, (int)Math.Ceiling(arc.AngleRadians / (Math.PI / 180) - 1e-9));
            points = new Point3d[n + 1];
            angles = new double[n + 1];
            for (int i = 0; i <= n; i++)
            {
                angles[i] = arc.AngleRadians * i / n;
                points[i] = arc.PointAt(angles[i]);
            }
            if (Math.Abs(arc.AngleRadians - 2 * Math.PI) < 1e-12) points[n] = points[0];
        }
    }
}
