// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. More members of LineCurve,
// PolylineCurve, NurbsCurve and NurbsCurvePointList for the street geometry jobs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class LineCurve
    {
        public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
        internal LineCurve(Line line, double t0, double t1) : this(line) { domain = new Interval(t0, t1); }

        internal override Curve FromNodes(Point3d[] nodes, double[] nodeParameters) =>
            nodes.Length == 2 ? new LineCurve(new Line(nodes[0], nodes[1]), nodeParameters[0], nodeParameters[1]) : base.FromNodes(nodes, nodeParameters);
    }

    public partial class PolylineCurve
    {
        internal PolylineCurve(IEnumerable<Point3d> points, double[] parameters) : this(points) { this.parameters = (double[])parameters.Clone(); }

        public int PointCount => points.Length;
        public Point3d Point(int index) => points[index];

        internal override bool SetEnd(Point3d point)
        {
            points[points.Length - 1] = point;
            return true;
        }
    }

    public partial class NurbsCurve
    {
        /// <summary>Periodic: closed, with its first degree control points repeated at the end.</summary>
        public bool IsPeriodic
        {
            get
            {
                int n = Points.Count;
                if (degree < 2 || n < 2 * degree || !IsClosed) return false;
                for (int i = 0; i < degree; i++)
                    if (Points[i].Location != Points[n - degree + i].Location) return false;
                return true;
            }
        }

        /// <summary>
        /// The first parameter in (t0, t1] where the curve is not continuous at the asked level. Degree 1: a node where the
        /// direction turns by more than one degree (C1/G1) or any node (C2). Higher degrees: a knot whose multiplicity leaves
        /// less continuity than asked. Locus levels also test the end of a closed curve.
        /// </summary>
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            t = RhinoMath.UnsetValue;
            int level = ContinuityLevel(continuityType);
            bool locus = continuityType >= Continuity.C0_locus_continuous && continuityType <= Continuity.G2_locus_continuous;
            var tp = NodeParameters();
            var p = Nodes();
            var candidates = new List<double>();
            if (degree == 1)
            {
                for (int i = 1; i < p.Length - 1; i++)
                    if (level >= 2 || Turns(p[i - 1], p[i], p[i + 1])) candidates.Add(tp[i]);
            }
            else
            {
                for (int i = degree; i < knots.Length - degree; i++)
                {
                    int m = knots.Count(k => k == knots[i]);
                    if (degree - m < level && !candidates.Contains(knots[i])) candidates.Add(knots[i]);
                }
            }
            if (locus && IsClosed && level >= 1 && p.Length >= 3 && Turns(p[p.Length - 2], p[0], p[1])) candidates.Add(Domain.T1);
            foreach (double c in candidates.OrderBy(c => c))
                if (c > t0 && c <= t1 && c > Domain.T0) { t = c; return true; }
            return false;
        }

        private static int ContinuityLevel(Continuity c)
        {
            switch (c)
            {
                case Continuity.C0_continuous: case Continuity.C0_locus_continuous: return 0;
                case Continuity.C2_continuous: case Continuity.C2_locus_continuous: case Continuity.G2_continuous: case Continuity.G2_locus_continuous: return 2;
                case Continuity.None: return -1;
                default: return 1;
            }
        }

        private static bool Turns(Point3d a, Point3d b, Point3d c)
        {
            double angle = Vector3d.VectorAngle(b - a, c - b);
            return angle == RhinoMath.UnsetValue || angle > RhinoMath.ToRadians(1.0);
        }

        internal override bool SetEnd(Point3d point)
        {
            var cp = Points[Points.Count - 1];
            return Points.SetPoint(Points.Count - 1, point.X, point.Y, point.Z, cp.Weight);
        }

        /// <summary>Pieces of a NURBS curve are degree-1 NURBS curves through the nodes.</summary>
        internal override Curve FromNodes(Point3d[] nodes, double[] nodeParameters) =>
            new NurbsCurve(1, nodes.Select(q => new ControlPoint(q, 1)), (double[])nodeParameters.Clone());
    }
}

namespace Rhino.Geometry.Collections
{
    public partial class NurbsCurvePointList
    {
        public bool SetPoint(int index, Point3d point, double weight) => SetPoint(index, point.X, point.Y, point.Z, weight);
    }
}
