// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds Curve, PointContainment and AreaMassProperties.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum PointContainment { Unset, Inside, Outside, Coincident }

    /// <summary>
    /// Base of the curve classes. Every curve here is evaluated through its nodes: the vertices of a piecewise-linear
    /// form with their curve parameters (a line's ends, a polyline's vertices, a NURBS curve's control points at their
    /// Greville parameters). That is exact for lines, polylines and degree-1 NURBS; higher-degree NURBS are evaluated as
    /// their control polygon.
    /// </summary>
    public abstract partial class Curve : GeometryBase
    {
        internal abstract Point3d[] Nodes();
        internal abstract double[] NodeParameters();
        internal override IEnumerable<Point3d> BoxPoints() => Nodes();

        public Interval Domain
        {
            get
            {
                var t = NodeParameters();
                return t.Length == 0 ? Interval.Unset : new Interval(t[0], t[t.Length - 1]);
            }
        }

        public virtual int Degree => 1;
        public virtual int SpanCount => Math.Max(0, NodeParameters().Length - 1);

        public Point3d PointAtStart
        {
            get { var p = Nodes(); return p.Length == 0 ? Point3d.Unset : p[0]; }
        }

        public Point3d PointAtEnd
        {
            get { var p = Nodes(); return p.Length == 0 ? Point3d.Unset : p[p.Length - 1]; }
        }

        public Vector3d TangentAtStart => TangentAt(Domain.T0);

        public override bool IsValid
        {
            get
            {
                var p = Nodes();
                var t = NodeParameters();
                if (p.Length < 2 || p.Length != t.Length || !(t[t.Length - 1] > t[0])) return false;
                for (int i = 0; i < p.Length; i++)
                    if (!p[i].IsValid || (i > 0 && t[i] < t[i - 1])) return false;
                return GetLength() > 0;
            }
        }

        /// <summary>Start meets end and the curve has at least three segments' worth of points.</summary>
        public bool IsClosed
        {
            get { var p = Nodes(); return p.Length >= 4 && Near(p[0], p[p.Length - 1]); }
        }

        public Point3d PointAt(double t)
        {
            var p = Nodes();
            var tp = NodeParameters();
            if (p.Length == 0) return Point3d.Unset;
            if (p.Length == 1) return p[0];
            int i = Span(tp, t);
            double dt = tp[i + 1] - tp[i];
            double f = dt > 0 ? (t - tp[i]) / dt : 0;
            return p[i] + f * (p[i + 1] - p[i]);
        }

        /// <summary>Unit tangent; at a vertex, the direction of the segment that starts there (the last one at the end).</summary>
        public Vector3d TangentAt(double t)
        {
            var p = Nodes();
            if (p.Length < 2) return Vector3d.Zero;
            int i = Span(NodeParameters(), t);
            for (int k = i; k < p.Length - 1; k++)
                if (p[k + 1] != p[k]) return Unit(p[k + 1] - p[k]);
            for (int k = i - 1; k >= 0; k--)
                if (p[k + 1] != p[k]) return Unit(p[k + 1] - p[k]);
            return Vector3d.Zero;
        }

        public double GetLength()
        {
            var c = Cumulative(Nodes());
            return c.Length == 0 ? 0 : c[c.Length - 1];
        }

        public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);

        /// <summary>Every node lies within tolerance of the segment from start to end.</summary>
        public bool IsLinear(double tolerance)
        {
            var p = Nodes();
            if (p.Length < 2 || Near(p[0], p[p.Length - 1])) return false;
            foreach (var q in p)
                if (DistanceToSegment(q, p[0], p[p.Length - 1]) > tolerance) return false;
            return true;
        }

        /// <summary>A plane holding the curve within tolerance (a line gets the plane whose normal is nearest world Z).</summary>
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            var p = Nodes();
            if (p.Length < 2) return false;
            if (IsLinear(tolerance))
            {
                var x = p[p.Length - 1] - p[0];
                var y = Vector3d.CrossProduct(Vector3d.ZAxis, x);
                if (!(y.Length > RhinoMath.ZeroTolerance * x.Length)) y = Vector3d.XAxis;
                plane = new Plane(p[0], x, y);
                return true;
            }
            if (Plane.FitPlaneToPoints(p, out var fit) == PlaneFitResult.Failure) return false;
            foreach (var q in p)
                if (Math.Abs((q - fit.Origin) * fit.ZAxis) > tolerance) return false;
            fit.Origin = p[0];
            plane = fit;
            return true;
        }

        public bool ClosestPoint(Point3d testPoint, out double t)
        {
            var p = Nodes();
            var tp = NodeParameters();
            t = tp.Length > 0 ? tp[0] : RhinoMath.UnsetValue;
            if (p.Length == 0 || !testPoint.IsValid) return false;
            double best = double.MaxValue;
            for (int i = 0; i < p.Length - 1; i++)
            {
                var d = p[i + 1] - p[i];
                double l2 = d * d;
                double f = l2 > 0 ? Math.Max(0, Math.Min(1, ((testPoint - p[i]) * d) / l2)) : 0;
                double dist = (testPoint - (p[i] + f * d)).Length;
                if (dist < best) { best = dist; t = tp[i] + f * (tp[i + 1] - tp[i]); }
            }
            return true;
        }

        /// <summary>Parameters of points at equal arc lengths; a closed curve does not repeat its start at the end.</summary>
        public double[] DivideByCount(int segmentCount, bool includeEnds)
        {
            var p = Nodes();
            var tp = NodeParameters();
            var c = Cumulative(p);
            if (segmentCount < 1 || p.Length < 2 || !(c[c.Length - 1] > 0)) return null;
            double length = c[c.Length - 1];
            bool closed = IsClosed;
            int first = includeEnds ? 0 : 1;
            int last = closed ? segmentCount - 1 : includeEnds ? segmentCount : segmentCount - 1;
            var result = new List<double>();
            for (int k = first; k <= last; k++)
                result.Add(k == segmentCount ? tp[tp.Length - 1] : ParameterAtLength(p, tp, c, k * length / segmentCount));
            return result.ToArray();
        }

        /// <summary>
        /// Parameters of points every segmentLength along the curve from its start (the start itself when includeEnds;
        /// the end only when the length is a whole multiple). Null when the curve is shorter than one segment.
        /// </summary>
        public double[] DivideByLength(double segmentLength, bool includeEnds)
        {
            var p = Nodes();
            var tp = NodeParameters();
            var c = Cumulative(p);
            if (!(segmentLength > 0) || p.Length < 2) return null;
            double length = c[c.Length - 1];
            if (!(length > 0) || segmentLength > length * (1 + 1e-12)) return null;
            bool closed = IsClosed;
            int count = (int)Math.Floor(length / segmentLength * (1 + 1e-12));
            var result = new List<double>();
            if (includeEnds) result.Add(tp[0]);
            for (int k = 1; k <= count; k++)
            {
                double s = k * segmentLength;
                if (s < length * (1 - 1e-12)) result.Add(ParameterAtLength(p, tp, c, s));
                else if (includeEnds && !closed) result.Add(tp[tp.Length - 1]);
            }
            return result.ToArray();
        }

        /// <summary>The parameter at an arc length from the start.</summary>
        public bool LengthParameter(double segmentLength, out double t)
        {
            var p = Nodes();
            var tp = NodeParameters();
            var c = Cumulative(p);
            t = RhinoMath.UnsetValue;
            if (p.Length < 2) return false;
            double length = c[c.Length - 1], tol = 1e-10 * Math.Max(1, length);
            if (!(segmentLength >= -tol && segmentLength <= length + tol)) return false;
            t = ParameterAtLength(p, tp, c, segmentLength);
            return true;
        }

        /// <summary>The parameter at a fraction (0..1) of the length.</summary>
        public bool NormalizedLengthParameter(double s, out double t)
        {
            t = RhinoMath.UnsetValue;
            if (!(s >= -1e-10 && s <= 1 + 1e-10)) return false;
            return LengthParameter(s * GetLength(), out t);
        }

        public virtual bool TryGetPolyline(out Polyline polyline)
        {
            polyline = new Polyline(Nodes());
            return polyline.Count >= 2;
        }

        /// <summary>Point-in-curve test in a plane for a closed curve (Unset when the curve is open).</summary>
        public PointContainment Contains(Point3d testPoint, Plane plane, double tolerance)
        {
            if (!IsClosed || !testPoint.IsValid) return PointContainment.Unset;
            var p = Nodes().Select(q => { plane.ClosestParameter(q, out double s, out double u); return new Point3d(s, u, 0); }).ToArray();
            plane.ClosestParameter(testPoint, out double x, out double y);
            var test = new Point3d(x, y, 0);
            bool inside = false;
            for (int i = 0; i < p.Length - 1; i++)
            {
                Point3d a = p[i], b = p[i + 1];
                if (DistanceToSegment(test, a, b) <= tolerance) return PointContainment.Coincident;
                if ((a.Y > y) != (b.Y > y) && x < a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inside = !inside;
            }
            return inside ? PointContainment.Inside : PointContainment.Outside;
        }

        /// <summary>Reverses the direction; the domain [a, b] becomes [-b, -a].</summary>
        public abstract bool Reverse();

        public Curve DuplicateCurve() => (Curve)Duplicate();

        /// <summary>A degree-1 NURBS through the nodes, knots at their parameters.</summary>
        public virtual NurbsCurve ToNurbsCurve() =>
            new NurbsCurve(1, Nodes().Select(q => new ControlPoint(q, 1)), NodeParameters());

        /// <summary>
        /// Chains curves whose ends meet (reversing pieces where needed) into polyline curves; each chain stops once it closes.
        /// </summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves)
        {
            var left = (inputCurves ?? Enumerable.Empty<Curve>()).Where(c => c != null && c.Nodes().Length >= 2)
                .Select(c => c.Nodes().ToList()).ToList();
            var result = new List<Curve>();
            while (left.Count > 0)
            {
                var chain = left[0];
                left.RemoveAt(0);
                bool grew = true;
                while (grew && !(chain.Count >= 4 && Near(chain[0], chain[chain.Count - 1])))
                {
                    grew = false;
                    for (int i = 0; i < left.Count && !grew; i++)
                    {
                        var piece = left[i];
                        var reversed = Enumerable.Reverse(piece).ToList();
                        if (Near(chain[chain.Count - 1], piece[0])) chain.AddRange(piece.Skip(1));
                        else if (Near(chain[chain.Count - 1], piece[piece.Count - 1])) chain.AddRange(reversed.Skip(1));
                        else if (Near(chain[0], piece[piece.Count - 1])) chain.InsertRange(0, piece.Take(piece.Count - 1));
                        else if (Near(chain[0], piece[0])) chain.InsertRange(0, reversed.Take(piece.Count - 1));
                        else continue;
                        left.RemoveAt(i);
                        grew = true;
                    }
                }
                if (chain.Count >= 4 && Near(chain[0], chain[chain.Count - 1])) chain[chain.Count - 1] = chain[0];
                result.Add(new PolylineCurve(chain));
            }
            return result.ToArray();
        }

        internal static bool Near(Point3d a, Point3d b) =>
            a.DistanceTo(b) <= 2.1 * RhinoMath.ZeroTolerance * (1 + Math.Max(Math.Abs(a.X), Math.Max(Math.Abs(a.Y), Math.Abs(a.Z))));

        private static Vector3d Unit(Vector3d v)
        {
            v.Unitize();
            return v;
        }

        private static double DistanceToSegment(Point3d q, Point3d a, Point3d b)
        {
            var d = b - a;
            double l2 = d * d;
            double f = l2 > 0 ? Math.Max(0, Math.Min(1, ((q - a) * d) / l2)) : 0;
            return q.DistanceTo(a + f * d);
        }

        /// <summary>Index i of the node span [t_i, t_i+1] holding t (ends extend the first and last span).</summary>
        private static int Span(double[] tp, double t)
        {
            int i = 0;
            while (i < tp.Length - 2 && t >= tp[i + 1]) i++;
            while (i < tp.Length - 2 && tp[i + 1] <= tp[i]) i++;
            while (i > 0 && tp[i + 1] <= tp[i]) i--;
            return i;
        }

        private static double[] Cumulative(Point3d[] p)
        {
            var c = new double[p.Length];
            for (int i = 1; i < p.Length; i++) c[i] = c[i - 1] + p[i - 1].DistanceTo(p[i]);
            return c;
        }

        private static double ParameterAtLength(Point3d[] p, double[] tp, double[] c, double s)
        {
            if (s <= 0) return tp[0];
            for (int i = 0; i < p.Length - 1; i++)
                if (s <= c[i + 1] && c[i + 1] > c[i])
                    return tp[i] + (s - c[i]) / (c[i + 1] - c[i]) * (tp[i + 1] - tp[i]);
            return tp[tp.Length - 1];
        }

        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, RhinoMath.ZeroTolerance);
    }

    /// <summary>Area of a closed planar curve.</summary>
    public sealed partial class AreaMassProperties
    {
        private AreaMassProperties(double area) { Area = area; }

        public double Area { get; }

        /// <summary>Null when the curve is open or not planar.</summary>
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed) return null;
            if (!closedPlanarCurve.TryGetPlane(out var plane, 1e-6 * Math.Max(1e-3, closedPlanarCurve.GetLength()))) return null;
            var p = closedPlanarCurve.Nodes();
            double twice = 0;
            for (int i = 0; i < p.Length - 1; i++)
            {
                plane.ClosestParameter(p[i], out double x0, out double y0);
                plane.ClosestParameter(p[i + 1], out double x1, out double y1);
                twice += x0 * y1 - x1 * y0;
            }
            return new AreaMassProperties(Math.Abs(twice) / 2) { Centroid = AreaCentroid(p, plane), AreaError = PolygonAreaError(plane, p) };
        }

        /// <summary>Centre of the area enclosed by the curve.</summary>
        public Point3d Centroid { get; private set; }

        private static Point3d AreaCentroid(Point3d[] p, Plane plane)
        {
            double twice = 0, cx = 0, cy = 0;
            for (int i = 0; i < p.Length - 1; i++)
            {
                plane.ClosestParameter(p[i], out double x0, out double y0);
                plane.ClosestParameter(p[i + 1], out double x1, out double y1);
                double cross = x0 * y1 - x1 * y0;
                twice += cross;
                cx += (x0 + x1) * cross;
                cy += (y0 + y1) * cross;
            }
            return twice == 0 ? plane.Origin : plane.PointAt(cx / (3 * twice), cy / (3 * twice));
        }
    }
}
