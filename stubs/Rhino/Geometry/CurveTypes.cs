// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds LineCurve, PolylineCurve, NurbsCurve and ControlPoint.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>A straight segment; domain 0..length.</summary>
    public partial class LineCurve : Curve
    {
        private Line line;
        private Interval domain;

        public LineCurve(Line line)
        {
            this.line = line;
            domain = new Interval(0, line.Length);
        }

        internal override Point3d[] Nodes() => new[] { line.From, line.To };
        internal override double[] NodeParameters() => new[] { domain.T0, domain.T1 };

        public override bool Reverse()
        {
            line = new Line(line.To, line.From);
            domain = new Interval(-domain.T1, -domain.T0);
            return true;
        }

        public override bool Transform(Transform xform) => line.Transform(xform);
        public override GeometryBase Duplicate() => new LineCurve(line) { domain = domain };

        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
    }

    /// <summary>A polyline; the parameter at vertex i is i.</summary>
    public partial class PolylineCurve : Curve
    {
        private Point3d[] points;
        private double[] parameters;

        public PolylineCurve(IEnumerable<Point3d> points)
        {
            this.points = points.ToArray();
            parameters = Enumerable.Range(0, this.points.Length).Select(i => (double)i).ToArray();
        }

        internal override Point3d[] Nodes() => (Point3d[])points.Clone();
        internal override double[] NodeParameters() => (double[])parameters.Clone();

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

        public override GeometryBase Duplicate() => new PolylineCurve(points) { parameters = (double[])parameters.Clone() };

        public int PointCount => points.Length;
        public Point3d Point(int index) => points[index];
    }

    /// <summary>
    /// A NURBS curve kept as degree, control points and knots (Rhino's convention: control point count + degree - 1 knots).
    /// Evaluated as its control polygon, each control point at its Greville parameter: exact for degree 1.
    /// </summary>
    public partial class NurbsCurve : Curve
    {
        private readonly int degree;
        private double[] knots;

        internal NurbsCurve(int degree, IEnumerable<ControlPoint> points, double[] knots)
        {
            this.degree = degree;
            this.knots = knots;
            Points = new NurbsCurvePointList(points);
        }

        public NurbsCurvePointList Points { get; }
        public override int Degree => degree;

        public override int SpanCount
        {
            get
            {
                int spans = 0;
                for (int i = degree - 1; i < Points.Count - 1; i++)
                    if (knots[i + 1] > knots[i]) spans++;
                return spans;
            }
        }

        /// <summary>
        /// Nodes are the control points themselves, so every node-based operation in these stubs
        /// (intersection, offset, join, trim) follows the control polygon; for degree above 1 this
        /// differs from RhinoCommon, which works on the smooth spline inside that polygon.
        /// </summary>
        internal override Point3d[] Nodes() => Points.Select(cp => cp.Location).ToArray();

        /// <summary>
        /// Control point i gets the average of knots i to i+degree-1 (degree 2, knots 0,0,1,2,2
        /// give 0, 0.5, 1.5, 2), a placement this stub uses in place of RhinoCommon's true
        /// evaluation.
        /// </summary>
        internal override double[] NodeParameters()
        {
            var g = new double[Points.Count];
            for (int i = 0; i < g.Length; i++)
            {
                for (int k = 0; k < degree; k++) g[i] += knots[i + k];
                g[i] /= degree;
            }
            return g;
        }

        public override bool Reverse()
        {
            Points.Items.Reverse();
            knots = Enumerable.Reverse(knots).Select(t => -t).ToArray();
            return true;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Points.Count; i++)
            {
                var cp = Points[i];
                var p = cp.Location;
                p.Transform(xform);
                Points.Items[i] = new ControlPoint(p, cp.Weight);
            }
            return true;
        }

        public override GeometryBase Duplicate() => new NurbsCurve(degree, Points, (double[])knots.Clone());
        public override NurbsCurve ToNurbsCurve() => (NurbsCurve)Duplicate();

        /// <summary>Only a degree-1 curve is a polyline.</summary>
        public override bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            return degree == 1 && base.TryGetPolyline(out polyline);
        }
    }

    /// <summary>A control point: its world location and its weight.</summary>
    public struct ControlPoint
    {
        public ControlPoint(Point3d pt, double weight) { Location = pt; Weight = weight; }

        public Point3d Location { get; set; }
        public double Weight { get; set; }
    }
}
