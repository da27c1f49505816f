// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Intersections for the street
// geometry jobs: curve-curve (points and overlaps, segment by segment over the curves' nodes), curve self-intersection,
// curve-Brep, plane-plane, points projected onto Breps and mesh-ray.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Intersect
{
    internal enum IntersectionEventType { Point = 1, Overlap = 2 }

    public class IntersectionEvent
    {
        internal IntersectionEventType Type;

        public bool IsOverlap => Type == IntersectionEventType.Overlap;
        public Point3d PointA { get; internal set; }
        public Point3d PointA2 { get; internal set; }
        public Point3d PointB { get; internal set; }
        public Point3d PointB2 { get; internal set; }
        public double ParameterA { get; internal set; }
        /// <summary>
        /// ParameterB is internal in this stub, while RhinoCommon's IntersectionEvent exposes it
        /// publicly, so callers can read curve B's position only through PointB, PointB2 or
        /// OverlapB.
        /// </summary>
        internal double ParameterB { get; set; }
        /// <summary>The stretch of curve A in the event ([ParameterA, ParameterA] for a point).</summary>
        public Interval OverlapA { get; internal set; }
        /// <summary>The stretch of curve B, running the way curve A runs.</summary>
        public Interval OverlapB { get; internal set; }

        /// <summary>Distance between the closest points (for choosing among near duplicates).</summary>
        internal double Gap;
    }

    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        private readonly List<IntersectionEvent> events;
        internal CurveIntersections(List<IntersectionEvent> events) { this.events = events; }

        public int Count => events.Count;
        public IntersectionEvent this[int index] => events[index];
        public IEnumerator<IntersectionEvent> GetEnumerator() => events.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static partial class Intersection
    {
        /// <summary>
        /// Points where the curves come within the tolerance, and overlaps: stretches where they run together within the
        /// overlap tolerance for longer than the tolerance. Events are sorted along curve A.
        /// </summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            if (curveA == null || curveB == null) return null;
            return new CurveIntersections(Intersect(curveA, curveB, tolerance, overlapTolerance, (i, j) => true));
        }

        /// <summary>Where a curve crosses itself (segments that are not neighbours); ParameterA &lt; ParameterB.</summary>
        public static CurveIntersections CurveSelf(Curve curve, double tolerance)
        {
            if (curve == null) return null;
            int n = curve.Nodes().Length - 1;
            bool closed = curve.IsClosed;
            var events = Intersect(curve, curve, tolerance, tolerance, (i, j) => j > i + 1 && !(closed && i == 0 && j == n - 1));
            return new CurveIntersections(events);
        }

        private static List<IntersectionEvent> Intersect(Curve a, Curve b, double tol, double overlapTol, Func<int, int, bool> pair)
        {
            // Both curves become straight segments between their nodes, so a NURBS curve of degree
            // above 1 is intersected as its control polygon, unlike RhinoCommon, which intersects
            // the true curves; events on such a curve can then lie off it.
            Point3d[] pa = a.Nodes(), pb = b.Nodes();
            double[] ta = a.NodeParameters(), tb = b.NodeParameters();
            tol = Math.Max(tol, 0);
            overlapTol = Math.Max(overlapTol, tol);
            var points = new List<IntersectionEvent>();
            var overlaps = new List<IntersectionEvent>();
            var boxB = new BoundingBox[Math.Max(0, pb.Length - 1)];
            for (int j = 0; j < boxB.Length; j++) boxB[j] = BoundingBox.Of(new[] { pb[j], pb[j + 1] });
            for (int i = 0; i < pa.Length - 1; i++)
            {
                Point3d a0 = pa[i], a1 = pa[i + 1];
                if (a0 == a1) continue;
                var boxA = BoundingBox.Of(new[] { a0, a1 });
                for (int j = 0; j < pb.Length - 1; j++)
                {
                    Point3d b0 = pb[j], b1 = pb[j + 1];
                    if (b0 == b1 || !pair(i, j) || !Near(boxA, boxB[j], overlapTol)) continue;
                    Func<double, double> paramA = s => ta[i] + s * (ta[i + 1] - ta[i]);
                    Func<double, double> paramB = s => tb[j] + s * (tb[j + 1] - tb[j]);
                    if (Collinear(a0, a1, b0, b1, overlapTol))
                    {
                        var d = a1 - a0;
                        double l2 = d * d, s0 = ((b0 - a0) * d) / l2, s1 = ((b1 - a0) * d) / l2;
                        double lo = Math.Max(0, Math.Min(s0, s1)), hi = Math.Min(1, Math.Max(s0, s1));
                        double length = (hi - lo) * Math.Sqrt(l2);
                        if (length > tol)
                        {
                            Point3d pA = a0 + lo * d, pA2 = a0 + hi * d;
                            double u0 = SegmentParameter(pA, b0, b1), u1 = SegmentParameter(pA2, b0, b1);
                            overlaps.Add(new IntersectionEvent
                            {
                                Type = IntersectionEventType.Overlap, PointA = pA, PointA2 = pA2, PointB = b0 + u0 * (b1 - b0), PointB2 = b0 + u1 * (b1 - b0),
                                ParameterA = paramA(lo), ParameterB = paramB(u0), OverlapA = new Interval(paramA(lo), paramA(hi)), OverlapB = new Interval(paramB(u0), paramB(u1)),
                            });
                            continue;
                        }
                    }
                    ClosestPoints(a0, a1, b0, b1, out double sa, out double sb);
                    Point3d qa = a0 + sa * (a1 - a0), qb = b0 + sb * (b1 - b0);
                    double gap = qa.DistanceTo(qb);
                    if (gap > tol) continue;
                    points.Add(new IntersectionEvent
                    {
                        Type = IntersectionEventType.Point, PointA = qa, PointA2 = qa, PointB = qb, PointB2 = qb, Gap = gap,
                        ParameterA = paramA(sa), ParameterB = paramB(sb), OverlapA = new Interval(paramA(sa), paramA(sa)), OverlapB = new Interval(paramB(sb), paramB(sb)),
                    });
                }
            }
            var merged = MergeOverlaps(overlaps, tol);
            var kept = points.Where(p => !merged.Any(o => OnOverlap(p, o, tol))).OrderBy(p => p.ParameterA).ToList();
            var clusters = new List<List<IntersectionEvent>>();
            foreach (var p in kept)
            {
                var c = clusters.FirstOrDefault(cl => cl.Any(q => q.PointA.DistanceTo(p.PointA) <= tol && q.PointB.DistanceTo(p.PointB) <= Math.Max(tol, 2 * q.Gap + 2 * p.Gap)));
                if (c != null) c.Add(p); else clusters.Add(new List<IntersectionEvent> { p });
            }
            return clusters.Select(cl => cl.OrderBy(p => p.Gap).First()).Concat(merged).OrderBy(e => e.ParameterA).ToList();
        }

        private static bool Near(BoundingBox a, BoundingBox b, double tol) =>
            a.Min.X <= b.Max.X + tol && b.Min.X <= a.Max.X + tol && a.Min.Y <= b.Max.Y + tol && b.Min.Y <= a.Max.Y + tol && a.Min.Z <= b.Max.Z + tol && b.Min.Z <= a.Max.Z + tol;

        /// <summary>Each segment's ends lie within the tolerance of the other's line.</summary>
        private static bool Collinear(Point3d a0, Point3d a1, Point3d b0, Point3d b1, double tol) =>
            LineDistance(b0, a0, a1) <= tol && LineDistance(b1, a0, a1) <= tol && LineDistance(a0, b0, b1) <= tol && LineDistance(a1, b0, b1) <= tol;

        private static double LineDistance(Point3d p, Point3d a, Point3d b)
        {
            var d = b - a;
            return Vector3d.CrossProduct(p - a, d).Length / d.Length;
        }

        private static double SegmentParameter(Point3d p, Point3d a, Point3d b)
        {
            var d = b - a;
            return Math.Max(0, Math.Min(1, ((p - a) * d) / (d * d)));
        }

        /// <summary>Parameters (0..1) of the closest points of two segments (Ericson 5.1.9).</summary>
        private static void ClosestPoints(Point3d p1, Point3d q1, Point3d p2, Point3d q2, out double s, out double t)
        {
            Vector3d d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            double a = d1 * d1, e = d2 * d2, f = d2 * r;
            double c = d1 * r, b = d1 * d2, denom = a * e - b * b;
            s = denom > 1e-300 * a * e && denom > 0 ? Clamp((b * f - c * e) / denom) : 0;
            t = (b * s + f) / e;
            if (t < 0) { t = 0; s = Clamp(-c / a); }
            else if (t > 1) { t = 1; s = Clamp((b - c) / a); }
        }

        private static double Clamp(double x) => x < 0 ? 0 : x > 1 ? 1 : x;

        /// <summary>Joins overlaps that continue one another on both curves.</summary>
        private static List<IntersectionEvent> MergeOverlaps(List<IntersectionEvent> overlaps, double tol)
        {
            var sorted = overlaps.OrderBy(o => o.OverlapA.T0).ToList();
            var merged = new List<IntersectionEvent>();
            foreach (var o in sorted)
            {
                var last = merged.Count > 0 ? merged[merged.Count - 1] : null;
                if (last != null && last.PointA2.DistanceTo(o.PointA) <= tol && last.PointB2.DistanceTo(o.PointB) <= tol)
                {
                    last.PointA2 = o.PointA2;
                    last.PointB2 = o.PointB2;
                    last.OverlapA = new Interval(last.OverlapA.T0, o.OverlapA.T1);
                    last.OverlapB = new Interval(last.OverlapB.T0, o.OverlapB.T1);
                }
                else merged.Add(o);
            }
            return merged;
        }

        private static bool OnOverlap(IntersectionEvent p, IntersectionEvent o, double tol) =>
            (p.ParameterA >= o.OverlapA.Min && p.ParameterA <= o.OverlapA.Max) || p.PointA.DistanceTo(o.PointA) <= tol || p.PointA.DistanceTo(o.PointA2) <= tol;

        /// <summary>Points where the curve meets the Brep's faces (curves lying in a face are not reported as overlaps here).</summary>
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            overlapCurves = new Curve[0];
            intersectionPoints = new Point3d[0];
            if (curve == null || brep == null) return false;
            // The curve is tested as straight segments between its nodes, so a NURBS curve of
            // degree above 1 meets the Brep where its control polygon does, not where
            // RhinoCommon's true curve would.
            var p = curve.Nodes();
            var hits = new List<Point3d>();
            for (int i = 0; i < p.Length - 1; i++)
                foreach (var face in brep.Faces)
                    foreach (var h in face.Hits(p[i], p[i + 1] - p[i], 0, 1))
                        if (!hits.Any(q => q.DistanceTo(h.Point) <= tolerance)) hits.Add(h.Point);
            intersectionPoints = hits.ToArray();
            return true;
        }

        /// <summary>The line where two planes meet, through the point of it nearest plane A's origin.</summary>
        public static bool PlanePlane(Plane planeA, Plane planeB, out Line intersectionLine)
        {
            intersectionLine = new Line(Point3d.Unset, Point3d.Unset);
            Vector3d na = planeA.ZAxis, nb = planeB.ZAxis;
            var dir = Vector3d.CrossProduct(na, nb);
            double l2 = dir * dir;
            if (!(l2 > 1e-24)) return false;
            double da = na * new Vector3d(planeA.Origin), db = nb * new Vector3d(planeB.Origin), ab = na * nb;
            var p = (1 / l2) * ((da * (nb * nb) - db * ab) * na + (db * (na * na) - da * ab) * nb);
            var point = new Point3d(p);
            point = point + ((planeA.Origin - point) * dir / l2) * dir;
            dir.Unitize();
            intersectionLine = new Line(point, point + dir);
            return true;
        }

        /// <summary>
        /// Carries each point along the direction (both ways along the line) onto the Breps; indices[k] is the index of the
        /// point whose projection is result[k].
        /// </summary>
        public static Point3d[] ProjectPointsToBrepsEx(IEnumerable<Brep> breps, IEnumerable<Point3d> points, Vector3d direction, double tolerance, out int[] indices)
        {
            var result = new List<Point3d>();
            var idx = new List<int>();
            var b = breps?.Where(x => x != null).ToList() ?? new List<Brep>();
            var pts = points?.ToList() ?? new List<Point3d>();
            for (int i = 0; i < pts.Count; i++)
            {
                var found = new List<Point3d>();
                foreach (var brep in b)
                    foreach (var face in brep.Faces)
                        foreach (var h in face.LineHits(pts[i], direction))
                            if (!found.Any(q => q.DistanceTo(h.Point) <= tolerance)) found.Add(h.Point);
                result.AddRange(found);
                idx.AddRange(found.Select(_ => i));
            }
            indices = idx.ToArray();
            return result.ToArray();
        }

        /// <summary>The ray parameter of the first mesh face the ray meets (quads as two triangles), or -1.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            if (mesh == null) return -1;
            double best = double.MaxValue;
            var v = mesh.Vertices.Items;
            foreach (var f in mesh.Faces)
            {
                if (!f.IsIn(v.Count)) continue;
                var tris = f.IsTriangle ? new[] { new[] { f.A, f.B, f.C } } : new[] { new[] { f.A, f.B, f.C }, new[] { f.A, f.C, f.D } };
                foreach (var t in tris)
                {
                    var tri = new SurfaceTriangle { P0 = v[t[0]], P1 = v[t[1]], P2 = v[t[2]] };
                    if (tri.Hit(ray.Position, ray.Direction, out double s, out _, out _) && s >= 0 && s < best) best = s;
                }
            }
            return best < double.MaxValue ? best : -1;
        }
    }
}
