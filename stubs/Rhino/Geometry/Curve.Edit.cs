// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. More Curve members for the street
// geometry jobs: split, segments, join within a tolerance, closing, perpendicular frames, simplify, interpolation,
// planar boolean union (Clipper2) and projection onto Breps. All work on the curve's nodes (see Curve).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract partial class Curve
    {
        /// <summary>Moves the end node (false for curves whose ends can't move).</summary>
        internal virtual bool SetEnd(Point3d point) => false;

        /// <summary>Splits at the parameters (the domain ends are added): one piece per non-empty interval between them.</summary>
        public Curve[] Split(IEnumerable<double> t)
        {
            var d = Domain;
            var parameters = (t ?? Enumerable.Empty<double>()).ToList();
            parameters.Add(d.Min);
            parameters.Add(d.Max);
            parameters.Sort();
            var pieces = new List<Curve>();
            for (int i = 0; i < parameters.Count - 1; i++)
            {
                double start = parameters[i], end = parameters[i + 1];
                if (end - start > RhinoMath.ZeroTolerance)
                {
                    var piece = Trim(new Interval(start, end));
                    if (piece != null) pieces.Add(piece);
                }
            }
            return pieces.Count == 0 ? null : pieces.ToArray();
        }

        /// <summary>Closes an open curve of three or more segments whose gap is within the tolerance (any gap when it is 0 or less) by moving its end.</summary>
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            var p = Nodes();
            if (p.Length < 4) return false;
            if (tolerance > 0 && p[0].DistanceTo(p[p.Length - 1]) > tolerance) return false;
            return SetEnd(p[0]);
        }

        /// <summary>The curve's pieces: polylines give one line per segment, poly curves their segments, other curves a copy.</summary>
        public Curve[] DuplicateSegments()
        {
            if (this is PolyCurve pc) return pc.Explode();
            if (this is ArcCurve || this is LineCurve || Degree > 1) return new[] { DuplicateCurve() };
            var p = Nodes();
            var segments = new List<Curve>();
            for (int i = 0; i < p.Length - 1; i++)
                if (p[i] != p[i + 1]) segments.Add(new LineCurve(p[i], p[i + 1]));
            return segments.ToArray();
        }

        /// <summary>Chains curves whose ends lie within the tolerance (reversing pieces where needed) into polyline curves.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);

        /// <summary>
        /// Rotation-minimizing frames at increasing parameters: each frame's Z axis is the tangent. The first frame's X axis
        /// is world Z made perpendicular to the tangent (world X when the tangent is vertical); the next frames carry it along
        /// the curve by double reflection through every node in between.
        /// </summary>
        public Plane[] GetPerpendicularFrames(IEnumerable<double> parameters)
        {
            var ts = parameters?.ToArray();
            if (ts == null || ts.Length == 0) return null;
            for (int i = 1; i < ts.Length; i++) if (ts[i] < ts[i - 1]) return null;
            var tp = NodeParameters();
            var frames = new Plane[ts.Length];
            var x = PointAt(ts[0]);
            var tan = TangentAt(ts[0]);
            if (tan.IsZero) return null;
            var r = StartReference(tan);
            frames[0] = new Plane(x, r, Vector3d.CrossProduct(tan, r));
            for (int k = 1; k < ts.Length; k++)
            {
                foreach (double tn in tp.Where(t => t > ts[k - 1] && t < ts[k]))
                {
                    Reflect(ref x, ref tan, ref r, PointAt(tn), tan);        // along the segment
                    Reflect(ref x, ref tan, ref r, x, TangentAt(tn));        // turn at the node
                }
                Reflect(ref x, ref tan, ref r, PointAt(ts[k]), tan);
                Reflect(ref x, ref tan, ref r, x, TangentAt(ts[k]));
                frames[k] = new Plane(x, r, Vector3d.CrossProduct(tan, r));
            }
            return frames;
        }

        private static Vector3d StartReference(Vector3d tan)
        {
            var up = Math.Abs(tan * Vector3d.ZAxis) < 1 - 1e-12 ? Vector3d.ZAxis : Vector3d.XAxis;
            var r = up - (up * tan) * tan;
            r.Unitize();
            return r;
        }

        /// <summary>One double-reflection step (Wang et al. 2008) from (x, t, r) to the point x1 with tangent t1.</summary>
        private static void Reflect(ref Point3d x, ref Vector3d t, ref Vector3d r, Point3d x1, Vector3d t1)
        {
            var v1 = x1 - x;
            double c1 = v1 * v1;
            Vector3d rL = r, tL = t;
            if (c1 > 0)
            {
                rL = r - (2 / c1) * (v1 * r) * v1;
                tL = t - (2 / c1) * (v1 * t) * v1;
            }
            var v2 = t1 - tL;
            double c2 = v2 * v2;
            r = c2 > 0 ? rL - (2 / c2) * (v2 * rL) * v2 : rL;
            r.Unitize();
            x = x1;
            t = t1;
        }

        /// <summary>
        /// Merges runs of nearly collinear segments: removes inner nodes that turn by at most the angle tolerance and lie
        /// within the distance tolerance of their neighbours' chord, and nodes closer than it to a neighbour. A curve that
        /// is a line within tolerance becomes a line. Null when nothing changes.
        /// </summary>
        public Curve Simplify(CurveSimplifyOptions options, double distanceTolerance, double angleToleranceRadians)
        {
            if (!(this is LineCurve) && !IsClosed && IsLinear(distanceTolerance) && (options & CurveSimplifyOptions.RebuildLines) != 0)
                return new LineCurve(PointAtStart, PointAtEnd);
            if (Degree > 1 || (options & CurveSimplifyOptions.Merge) == 0) return null;
            var p = Nodes().ToList();
            int before = p.Count;
            bool removed = true;
            while (removed && p.Count > 2)
            {
                removed = false;
                for (int i = 1; i < p.Count - 1; i++)
                {
                    Vector3d a = p[i] - p[i - 1], b = p[i + 1] - p[i];
                    bool tooClose = a.Length <= distanceTolerance || b.Length <= distanceTolerance;
                    bool straight = a.Length > 0 && b.Length > 0 && Vector3d.VectorAngle(a, b) <= angleToleranceRadians
                                    && DistanceToSegment(p[i], p[i - 1], p[i + 1]) <= distanceTolerance;
                    if (tooClose || straight) { p.RemoveAt(i); removed = true; break; }
                }
            }
            if (p.Count == before) return null;
            return p.Count == 2 ? (Curve)new LineCurve(p[0], p[1]) : new PolylineCurve(p);
        }

        /// <summary>Division points at equal arc lengths, with their parameters.</summary>
        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            var t = DivideByCount(segmentCount, includeEnds);
            points = t?.Select(PointAt).ToArray();
            return t;
        }

        /// <summary>An interpolating curve: degree 1 goes through the points with knots spaced by the style (other degrees are not supported here).</summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree, CurveKnotStyle knots)
        {
            if (degree != 1) throw new NotSupportedException("The Rhino stand-in interpolates with degree 1 only.");
            var p = new List<Point3d>();
            foreach (var q in points ?? Enumerable.Empty<Point3d>())
                if (p.Count == 0 || p[p.Count - 1] != q) p.Add(q);
            bool periodic = knots == CurveKnotStyle.UniformPeriodic || knots == CurveKnotStyle.ChordPeriodic || knots == CurveKnotStyle.ChordSquareRootPeriodic;
            if (periodic && p.Count > 2 && p[0] != p[p.Count - 1]) p.Add(p[0]);
            if (p.Count < 2) return null;
            var k = new double[p.Count];
            for (int i = 1; i < p.Count; i++)
            {
                double step = p[i - 1].DistanceTo(p[i]);
                if (knots == CurveKnotStyle.Uniform || knots == CurveKnotStyle.UniformPeriodic) step = 1;
                else if (knots == CurveKnotStyle.ChordSquareRoot || knots == CurveKnotStyle.ChordSquareRootPeriodic) step = Math.Sqrt(step);
                k[i] = k[i - 1] + step;
            }
            return new NurbsCurve(1, p.Select(q => new ControlPoint(q, 1)), k);
        }

        public bool IsPlanar() => IsPlanar(RhinoMath.ZeroTolerance);

        public bool IsPlanar(double tolerance)
        {
            var box = GetBoundingBox(true);
            double size = box.IsValid ? box.Min.DistanceTo(box.Max) : 0;
            return TryGetPlane(out _, Math.Max(tolerance, 1e-12 * size));
        }

        /// <summary>
        /// Boolean union of closed coplanar curves (in the first curve's plane) through Clipper2: the outer boundaries and
        /// holes of the united region, as closed polylines. Empty when the curves are not closed, planar and coplanar.
        /// </summary>
        public static Curve[] CreateBooleanUnion(IEnumerable<Curve> curves, double tolerance)
        {
            var list = curves?.Where(c => c != null).ToList() ?? new List<Curve>();
            if (list.Count == 0 || list.Any(c => !c.IsClosed)) return new Curve[0];
            if (!list[0].TryGetPlane(out var plane, Math.Max(tolerance, 1e-9))) return new Curve[0];
            var loops = new List<List<Point2d>>();
            foreach (var c in list)
            {
                var loop = new List<Point2d>();
                foreach (var q in c.Nodes())
                {
                    if (Math.Abs(plane.DistanceTo(q)) > Math.Max(tolerance, 1e-9)) return new Curve[0];
                    plane.ClosestParameter(q, out double s, out double t);
                    loop.Add(new Point2d(s, t));
                }
                loops.Add(loop);
            }
            return PlanarRegions.Union(loops)
                .Select(loop => (Curve)new PolylineCurve(loop.Concat(new[] { loop[0] }).Select(q => plane.PointAt(q.X, q.Y))))
                .ToArray();
        }

        /// <summary>
        /// Projects a curve onto a Brep along a direction (both ways along the line): the curve is sampled finely, each sample
        /// is carried along the direction to the faces, and runs of samples landing on one face become polylines.
        /// </summary>
        public static Curve[] ProjectToBrep(Curve curve, Brep brep, Vector3d direction, double tolerance)
        {
            if (curve == null || brep == null || direction.IsZero) return new Curve[0];
            var box = brep.GetBoundingBox(true);
            double step = Math.Max(box.Min.DistanceTo(box.Max) / 200, Math.Max(tolerance, 1e-9));
            var samples = new List<Point3d>();
            var p = curve.Nodes();
            for (int i = 0; i < p.Length - 1; i++)
            {
                int n = Math.Max(1, (int)Math.Ceiling(p[i].DistanceTo(p[i + 1]) / step));
                for (int k = 0; k < n; k++) samples.Add(p[i] + (double)k / n * (p[i + 1] - p[i]));
            }
            samples.Add(p[p.Length - 1]);
            var result = new List<Curve>();
            foreach (var face in brep.Faces)
            {
                var run = new List<Point3d>();
                var runs = new List<List<Point3d>>();
                foreach (var s in samples)
                {
                    var hits = face.LineHits(s, direction);
                    if (hits.Count == 0) hits = face.NearHits(s, direction, tolerance);
                    if (hits.Count > 0) run.Add(hits.OrderBy(h => h.Point.DistanceTo(s)).First().Point);
                    else if (run.Count > 0) { runs.Add(run); run = new List<Point3d>(); }
                }
                if (run.Count > 0) runs.Add(run);
                if (curve.IsClosed && runs.Count > 1 && runs[0].Count > 0 && runs[runs.Count - 1].Count > 0
                    && runs[0][0].DistanceTo(runs[runs.Count - 1][runs[runs.Count - 1].Count - 1]) <= 1e-9 * (1 + step))
                {
                    runs[0].InsertRange(0, runs[runs.Count - 1]);
                    runs.RemoveAt(runs.Count - 1);
                }
                foreach (var r in runs.Where(r => r.Count >= 2)) result.Add(new PolylineCurve(r));
            }
            return result.ToArray();
        }

        public override string ToString()
        {
            var p = Nodes();
            if (p.Length == 0) return GetType().Name + " (empty)";
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1}{2} nodes, length {3:0.######}) {4} .. {5}",
                GetType().Name, IsClosed ? "closed, " : "", p.Length, GetLength(), Round(p[0]), Round(p[p.Length - 1]));
        }

        internal static string Round(Point3d p) =>
            string.Format(CultureInfo.InvariantCulture, "{0:0.######},{1:0.######},{2:0.######}", p.X, p.Y, p.Z);
    }
}
