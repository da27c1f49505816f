// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers (OSM_CityBlockBuilder,
// OSM_StreetNetwork, KMZ_CurveDecoder). Holds the planar regions bounded by a set of curves
// (Curve.CreateBooleanRegions, CurveBooleanRegions), offsets of closed planar curves (through Clipper2), joining
// with a tolerance, trimming, discontinuities and the point at a normalized length.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    public enum CurveOffsetCornerStyle { None, Sharp, Round, Smooth, Chamfer }

    public enum Continuity { None, C0_continuous, C1_continuous, C0_locus_continuous, C1_locus_continuous }

    /// <summary>The regions made by Curve.CreateBooleanRegions.</summary>
    public class CurveBooleanRegions
    {
        private readonly List<Curve[]> regions;

        internal CurveBooleanRegions(List<Curve[]> regions) { this.regions = regions; }

        public int RegionCount => regions.Count;

        /// <summary>The boundary curves of a region (here one closed, counter-clockwise curve: islands make no holes).</summary>
        public Curve[] RegionCurves(int regionIndex) => regions[regionIndex].Select(c => c.DuplicateCurve()).ToArray();
    }

    public abstract partial class Curve
    {
        public Point3d PointAtNormalizedLength(double length) =>
            NormalizedLengthParameter(length, out double t) ? PointAt(t) : Point3d.Unset;

        /// <summary>The part of the curve over an interval of its domain, as a degree-1 NURBS curve.</summary>
        public Curve Trim(Interval domain)
        {
            var p = Nodes();
            var tp = NodeParameters();
            double a = domain.Min, b = domain.Max;
            var points = new List<ControlPoint> { new ControlPoint(PointAt(a), 1) };
            var knots = new List<double> { a };
            for (int i = 0; i < p.Length; i++)
                if (tp[i] > a && tp[i] < b) { points.Add(new ControlPoint(p[i], 1)); knots.Add(tp[i]); }
            points.Add(new ControlPoint(PointAt(b), 1));
            knots.Add(b);
            return new NurbsCurve(1, points, knots.ToArray());
        }

        /// <summary>
        /// The first node parameter in (t0, t1) where the curve is not continuous to the requested level: for the
        /// C1 levels, where the direction of the span ending there differs from the one starting there.
        /// </summary>
        public bool GetNextDiscontinuity(Continuity continuityType, double t0, double t1, out double t)
        {
            t = RhinoMath.UnsetValue;
            if (continuityType != Continuity.C1_continuous && continuityType != Continuity.C1_locus_continuous) return false;
            var p = Nodes();
            var tp = NodeParameters();
            for (int i = 1; i < p.Length - 1; i++)
            {
                if (!(tp[i] > t0 && tp[i] < t1)) continue;
                Vector3d before = p[i] - p[i - 1], after = p[i + 1] - p[i];
                if (before.Length == 0 || after.Length == 0 || before.IsParallelTo(after, 1e-9) != 1) { t = tp[i]; return true; }
            }
            return false;
        }

        /// <summary>Joins curves whose ends lie within tolerance of each other (ends are first moved onto each other).</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            var ends = new List<Point3d>();
            var snapped = new List<Curve>();
            foreach (var c in inputCurves ?? Enumerable.Empty<Curve>())
            {
                if (c == null) continue;
                var p = c.Nodes();
                if (p.Length < 2) continue;
                p[0] = Snap(ends, p[0], joinTolerance);
                p[p.Length - 1] = Snap(ends, p[p.Length - 1], joinTolerance);
                snapped.Add(new PolylineCurve(p));
            }
            return JoinCurves(snapped);
        }

        private static Point3d Snap(List<Point3d> ends, Point3d p, double tolerance)
        {
            foreach (var e in ends)
                if (e.DistanceTo(p) <= tolerance) return e;
            ends.Add(p);
            return p;
        }

        /// <summary>
        /// Offsets a closed planar curve by a distance in a plane, positive to the right of the curve's direction
        /// (outward for a counter-clockwise curve). Sharp corners are mitred; the others are rounded. Null for an open
        /// curve or when nothing is left.
        /// </summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            if (!IsClosed) return null;
            var p = Nodes();
            var path = new PathD(p.Length - 1);
            for (int i = 0; i < p.Length - 1; i++)
            {
                plane.ClosestParameter(p[i], out double u, out double v);
                path.Add(new PointD(u, v));
            }
            double area = Clipper.Area(path);
            if (area == 0) return null;
            double extent = path.Max(q => Math.Max(Math.Abs(q.x), Math.Abs(q.y))) + Math.Abs(distance);
            int precision = Math.Max(0, Math.Min(8, 15 - (int)Math.Ceiling(Math.Log10(Math.Max(1, extent)))));
            var join = cornerStyle == CurveOffsetCornerStyle.Sharp ? JoinType.Miter : JoinType.Round;
            var result = Clipper.InflatePaths(new PathsD { path }, distance * Math.Sign(area), join, EndType.Polygon, 1000, precision);
            if (result.Count == 0) return null;
            return result.Select(r =>
            {
                var pts = r.Select(q => plane.PointAt(q.x, q.y)).ToList();
                pts.Add(pts[0]);
                return (Curve)new PolylineCurve(pts);
            }).ToArray();
        }

        /// <summary>
        /// The planar regions bounded by the curves, as in Rhino's region tool: the curves are split where they cross,
        /// loose ends are dropped, and each bounded face of what is left is a region. With points given, only the regions
        /// holding one of them. Regions are not combined and an island inside a region makes no hole.
        /// </summary>
        public static CurveBooleanRegions CreateBooleanRegions(IEnumerable<Curve> curves, Plane plane, IEnumerable<Point3d> points, bool combineRegions, double tolerance)
        {
            // Segments in plane coordinates.
            var segments = new List<(PointD A, PointD B)>();
            foreach (var c in curves ?? Enumerable.Empty<Curve>())
            {
                if (c == null) continue;
                var p = c.Nodes().Select(q => { plane.ClosestParameter(q, out double u, out double v); return new PointD(u, v); }).ToList();
                for (int i = 0; i + 1 < p.Count; i++)
                    if (Dist(p[i], p[i + 1]) > tolerance) segments.Add((p[i], p[i + 1]));
            }

            // Split every segment where another one meets it.
            var cuts = segments.Select(s => new List<double> { 0, 1 }).ToList();
            for (int i = 0; i < segments.Count; i++)
                for (int j = i + 1; j < segments.Count; j++)
                    Meet(segments[i], segments[j], cuts[i], cuts[j], tolerance);

            var vertices = new List<PointD>();
            int Vertex(PointD q)
            {
                for (int k = 0; k < vertices.Count; k++) if (Dist(vertices[k], q) <= tolerance) return k;
                vertices.Add(q);
                return vertices.Count - 1;
            }
            var edges = new HashSet<(int, int)>();
            for (int i = 0; i < segments.Count; i++)
            {
                var (a, b) = segments[i];
                var ts = cuts[i].Distinct().OrderBy(t => t).Select(t => Vertex(new PointD(a.x + t * (b.x - a.x), a.y + t * (b.y - a.y)))).ToList();
                for (int k = 0; k + 1 < ts.Count; k++)
                    if (ts[k] != ts[k + 1]) edges.Add((Math.Min(ts[k], ts[k + 1]), Math.Max(ts[k], ts[k + 1])));
            }

            // Drop loose ends until every vertex closes a loop.
            var neighbours = Enumerable.Range(0, vertices.Count).Select(_ => new HashSet<int>()).ToList();
            foreach (var (a, b) in edges) { neighbours[a].Add(b); neighbours[b].Add(a); }
            var loose = new Stack<int>(Enumerable.Range(0, vertices.Count).Where(v => neighbours[v].Count == 1));
            while (loose.Count > 0)
            {
                int v = loose.Pop();
                foreach (int w in neighbours[v].ToList())
                {
                    neighbours[w].Remove(v);
                    if (neighbours[w].Count == 1) loose.Push(w);
                }
                neighbours[v].Clear();
            }

            // Walk the faces: from each directed edge u->v turn to the edge at v just clockwise of v->u.
            var around = neighbours.Select((n, v) => n.OrderBy(w => Math.Atan2(vertices[w].y - vertices[v].y, vertices[w].x - vertices[v].x)).ToList()).ToList();
            var used = new HashSet<(int, int)>();
            var tests = (points ?? Enumerable.Empty<Point3d>()).Select(q => { plane.ClosestParameter(q, out double u, out double v); return new PointD(u, v); }).ToList();
            var regions = new List<Curve[]>();
            for (int start = 0; start < vertices.Count; start++)
            {
                foreach (int next in around[start])
                {
                    if (used.Contains((start, next))) continue;
                    var loop = new List<int>();
                    int u = start, v = next;
                    while (used.Add((u, v)))
                    {
                        loop.Add(u);
                        var at = around[v];
                        int w = at[(at.IndexOf(u) - 1 + at.Count) % at.Count];
                        u = v;
                        v = w;
                    }
                    var ring = new PathD(loop.Select(k => vertices[k]));
                    if (Clipper.Area(ring) <= tolerance * tolerance) continue; // the outside of a set of loops
                    if (tests.Count > 0 && !tests.Any(q => Clipper.PointInPolygon(q, ring) != PointInPolygonResult.IsOutside)) continue;
                    var pts = loop.Select(k => plane.PointAt(vertices[k].x, vertices[k].y)).ToList();
                    pts.Add(pts[0]);
                    regions.Add(new Curve[] { new PolylineCurve(pts) });
                }
            }
            return new CurveBooleanRegions(regions);
        }

        private static double Dist(PointD a, PointD b) => Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));

        /// <summary>Adds to each segment's cut list the parameters where the other segment touches it within tolerance.</summary>
        private static void Meet((PointD A, PointD B) s, (PointD A, PointD B) r, List<double> sCuts, List<double> rCuts, double tolerance)
        {
            double dx = s.B.x - s.A.x, dy = s.B.y - s.A.y, ex = r.B.x - r.A.x, ey = r.B.y - r.A.y;
            double den = dx * ey - dy * ex;
            if (Math.Abs(den) > 1e-12 * Math.Sqrt((dx * dx + dy * dy) * (ex * ex + ey * ey)))
            {
                double fx = r.A.x - s.A.x, fy = r.A.y - s.A.y;
                double t = (fx * ey - fy * ex) / den, q = (fx * dy - fy * dx) / den;
                double ts = tolerance / Math.Sqrt(dx * dx + dy * dy), tr = tolerance / Math.Sqrt(ex * ex + ey * ey);
                if (t >= -ts && t <= 1 + ts && q >= -tr && q <= 1 + tr)
                {
                    sCuts.Add(Math.Max(0, Math.Min(1, t)));
                    rCuts.Add(Math.Max(0, Math.Min(1, q)));
                }
                return;
            }
            // Parallel: the ends of each that lie on the other.
            OnSegment(s, r.A, sCuts, tolerance); OnSegment(s, r.B, sCuts, tolerance);
            OnSegment(r, s.A, rCuts, tolerance); OnSegment(r, s.B, rCuts, tolerance);
        }

        private static void OnSegment((PointD A, PointD B) s, PointD p, List<double> cuts, double tolerance)
        {
            double dx = s.B.x - s.A.x, dy = s.B.y - s.A.y, l2 = dx * dx + dy * dy;
            double t = ((p.x - s.A.x) * dx + (p.y - s.A.y) * dy) / l2;
            if (t < 0 || t > 1) return;
            if (Dist(new PointD(s.A.x + t * dx, s.A.y + t * dy), p) <= tolerance) cuts.Add(t);
        }
    }
}
