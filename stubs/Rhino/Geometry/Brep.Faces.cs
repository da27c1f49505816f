// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Surface evaluation and the Brep
// face model for the street geometry jobs. A surface is its control grid on the domain 0..1 x 0..1, evaluated piecewise
// linearly: each grid cell is two triangles (the lower one holds s + t &lt;= 1). A Brep face may carry trim loops in
// that (u, v) domain: the outer loop counter-clockwise, holes clockwise. Loops, trims and edges are built from them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum BrepTrimType { Unknown = 0, Boundary = 1, Mated = 2, Seam = 3, Singular = 4, CurveOnSurface = 5, PointOnSurface = 6, Slit = 7 }

    /// <summary>One triangle of a surface: world corners and their (u, v).</summary>
    internal struct SurfaceTriangle
    {
        internal Point3d P0, P1, P2;
        internal Point2d Uv0, Uv1, Uv2;

        internal Point3d At(double b1, double b2) => P0 + b1 * (P1 - P0) + b2 * (P2 - P0);
        internal Point2d UvAt(double b1, double b2) => new Point2d(Uv0.X + b1 * (Uv1.X - Uv0.X) + b2 * (Uv2.X - Uv0.X), Uv0.Y + b1 * (Uv1.Y - Uv0.Y) + b2 * (Uv2.Y - Uv0.Y));

        /// <summary>Intersection with the line origin + t * direction (Moller-Trumbore); false when parallel or outside.</summary>
        internal bool Hit(Point3d origin, Vector3d direction, out double t, out double b1, out double b2)
        {
            t = b1 = b2 = 0;
            var e1 = P1 - P0;
            var e2 = P2 - P0;
            var h = Vector3d.CrossProduct(direction, e2);
            double a = e1 * h;
            double scale = e1.Length * e2.Length * direction.Length;
            if (!(Math.Abs(a) > 1e-14 * scale)) return false;
            double f = 1 / a;
            var s = origin - P0;
            b1 = f * (s * h);
            var q = Vector3d.CrossProduct(s, e1);
            b2 = f * (direction * q);
            const double eps = 1e-10;
            if (b1 < -eps || b2 < -eps || b1 + b2 > 1 + eps) return false;
            t = f * (e2 * q);
            return true;
        }

        /// <summary>Closest point on the triangle (Ericson, Real-Time Collision Detection 5.1.5), as barycentric weights of P1 and P2.</summary>
        internal void Closest(Point3d p, out double b1, out double b2)
        {
            Vector3d ab = P1 - P0, ac = P2 - P0, ap = p - P0;
            double d1 = ab * ap, d2 = ac * ap;
            if (d1 <= 0 && d2 <= 0) { b1 = 0; b2 = 0; return; }
            var bp = p - P1;
            double d3 = ab * bp, d4 = ac * bp;
            if (d3 >= 0 && d4 <= d3) { b1 = 1; b2 = 0; return; }
            double vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0) { b1 = d1 / (d1 - d3); b2 = 0; return; }
            var cp = p - P2;
            double d5 = ab * cp, d6 = ac * cp;
            if (d6 >= 0 && d5 <= d6) { b1 = 0; b2 = 1; return; }
            double vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0) { b1 = 0; b2 = d2 / (d2 - d6); return; }
            double va = d3 * d6 - d5 * d4;
            if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { b2 = (d4 - d3) / ((d4 - d3) + (d5 - d6)); b1 = 1 - b2; return; }
            double denom = 1 / (va + vb + vc);
            b1 = vb * denom;
            b2 = vc * denom;
        }
    }

    /// <summary>A point where a line meets a face, with its line parameter and surface (u, v).</summary>
    internal struct FaceHit
    {
        internal Point3d Point;
        internal double T, U, V;
    }

    public abstract partial class Surface
    {
        /// <summary>The control grid that carries the geometry.</summary>
        internal virtual NurbsSurface Grid => ToNurbsSurface();

        public Interval Domain(int direction) => new Interval(0, 1);

        public Point3d PointAt(double u, double v) => Grid.Eval(u, v, out _, out _);

        public Vector3d NormalAt(double u, double v)
        {
            Grid.Eval(u, v, out var du, out var dv);
            var n = Vector3d.CrossProduct(du, dv);
            n.Unitize();
            return n;
        }

        /// <summary>The point and, for one or more derivatives, the first partial derivatives (d/du, d/dv) of its triangle.</summary>
        public bool Evaluate(double u, double v, int numberDerivatives, out Point3d point, out Vector3d[] derivatives)
        {
            point = Grid.Eval(u, v, out var du, out var dv);
            derivatives = numberDerivatives >= 1 ? new[] { du, dv } : new Vector3d[0];
            return point.IsValid;
        }

        /// <summary>The (u, v) of the surface point closest to the test point.</summary>
        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            u = v = RhinoMath.UnsetValue;
            double best = double.MaxValue;
            foreach (var tri in Grid.Triangles())
            {
                tri.Closest(testPoint, out double b1, out double b2);
                double d = tri.At(b1, b2).DistanceTo(testPoint);
                if (d < best)
                {
                    best = d;
                    var uv = tri.UvAt(b1, b2);
                    u = uv.X; v = uv.Y;
                }
            }
            return best < double.MaxValue;
        }

        /// <summary>Isoparametric curve: direction 0 runs along u at v = constantParameter, direction 1 along v at u = constantParameter.</summary>
        public Curve IsoCurve(int direction, double constantParameter)
        {
            var g = Grid;
            int n = direction == 0 ? g.Points.CountU : g.Points.CountV;
            int m = direction == 0 ? g.Points.CountV : g.Points.CountU;
            double c = Math.Max(0, Math.Min(1, constantParameter));
            double fc = c * (m - 1), frac = fc - Math.Min(Math.Floor(fc), m - 2);
            var ts = new List<double>();
            for (int i = 0; i < n; i++)
            {
                ts.Add((double)i / (n - 1));
                double diagonal = (i + 1 - frac) / (n - 1);       // where the line crosses the cell's diagonal (s + t = 1)
                if (i < n - 1 && frac > 0 && frac < 1) ts.Add(diagonal);
            }
            var points = ts.Select(t => direction == 0 ? PointAt(t, c) : PointAt(c, t)).ToArray();
            return new NurbsCurve(1, points.Select(p => new ControlPoint(p, 1)), ts.ToArray());
        }
    }

    public partial class NurbsSurface
    {
        internal override NurbsSurface Grid => this;

        /// <summary>The point at (u, v), with the partial derivatives of the triangle that holds it.</summary>
        internal Point3d Eval(double u, double v, out Vector3d du, out Vector3d dv)
        {
            int nu = Points.CountU, nv = Points.CountV;
            double fu = Math.Max(0, Math.Min(1, u)) * (nu - 1), fv = Math.Max(0, Math.Min(1, v)) * (nv - 1);
            int i = (int)Math.Min(Math.Floor(fu), nu - 2), j = (int)Math.Min(Math.Floor(fv), nv - 2);
            double s = fu - i, t = fv - j;
            Point3d p00 = Points.Items[i, j].Location, p10 = Points.Items[i + 1, j].Location;
            Point3d p01 = Points.Items[i, j + 1].Location, p11 = Points.Items[i + 1, j + 1].Location;
            if (s + t <= 1)
            {
                du = (nu - 1) * (p10 - p00);
                dv = (nv - 1) * (p01 - p00);
                return p00 + s * (p10 - p00) + t * (p01 - p00);
            }
            du = (nu - 1) * (p11 - p01);
            dv = (nv - 1) * (p11 - p10);
            return p11 + (1 - s) * (p01 - p11) + (1 - t) * (p10 - p11);
        }

        internal IEnumerable<SurfaceTriangle> Triangles()
        {
            int nu = Points.CountU, nv = Points.CountV;
            for (int i = 0; i < nu - 1; i++)
                for (int j = 0; j < nv - 1; j++)
                {
                    double u0 = (double)i / (nu - 1), u1 = (double)(i + 1) / (nu - 1), v0 = (double)j / (nv - 1), v1 = (double)(j + 1) / (nv - 1);
                    Point3d p00 = Points.Items[i, j].Location, p10 = Points.Items[i + 1, j].Location;
                    Point3d p01 = Points.Items[i, j + 1].Location, p11 = Points.Items[i + 1, j + 1].Location;
                    yield return new SurfaceTriangle { P0 = p00, P1 = p10, P2 = p01, Uv0 = new Point2d(u0, v0), Uv1 = new Point2d(u1, v0), Uv2 = new Point2d(u0, v1) };
                    yield return new SurfaceTriangle { P0 = p11, P1 = p01, P2 = p10, Uv0 = new Point2d(u1, v1), Uv1 = new Point2d(u0, v1), Uv2 = new Point2d(u1, v0) };
                }
        }

        /// <summary>True when every control point lies on one plane.</summary>
        internal bool IsFlat()
        {
            var pts = Points.Items.Cast<ControlPoint>().Select(c => c.Location).ToList();
            if (Plane.FitPlaneToPoints(pts, out var plane) == PlaneFitResult.Failure) return true;
            var box = BoundingBox.Of(pts);
            double tol = 1e-9 * (1 + box.Min.DistanceTo(box.Max));
            return pts.All(p => Math.Abs(plane.DistanceTo(p)) <= tol);
        }

        /// <summary>
        /// The ruled surface between two curves: matching points by normalized parameter (the union of both curves'
        /// node parameters), curve A along v = 0 and curve B along v = 1.
        /// </summary>
        public static NurbsSurface CreateRuledSurface(Curve curveA, Curve curveB)
        {
            if (curveA == null || curveB == null || !curveA.IsValid || !curveB.IsValid) return null;
            var s = Normalized(curveA).Concat(Normalized(curveB)).OrderBy(x => x).ToList();
            var merged = new List<double>();
            foreach (double x in s) if (merged.Count == 0 || x - merged[merged.Count - 1] > 1e-12) merged.Add(x);
            var grid = new ControlPoint[merged.Count, 2];
            for (int k = 0; k < merged.Count; k++)
            {
                grid[k, 0] = new ControlPoint(curveA.PointAt(curveA.Domain.ParameterAt(merged[k])), 1);
                grid[k, 1] = new ControlPoint(curveB.PointAt(curveB.Domain.ParameterAt(merged[k])), 1);
            }
            return new NurbsSurface(grid);
        }

        private static IEnumerable<double> Normalized(Curve c)
        {
            var d = c.Domain;
            return c.NodeParameters().Select(t => (t - d.T0) / d.Length);
        }

        /// <summary>A surface with the points as its control grid: points[i * vCount + j] is control point (i, j).</summary>
        public static NurbsSurface CreateFromPoints(IEnumerable<Point3d> points, int uCount, int vCount, int uDegree, int vDegree)
        {
            var p = points?.ToArray();
            if (p == null || uCount < 2 || vCount < 2 || p.Length != uCount * vCount || uDegree < 1 || vDegree < 1) return null;
            var grid = new ControlPoint[uCount, vCount];
            for (int i = 0; i < uCount; i++)
                for (int j = 0; j < vCount; j++) grid[i, j] = new ControlPoint(p[i * vCount + j], 1);
            return new NurbsSurface(grid);
        }
    }

    public partial class BrepFace
    {
        private static readonly Point2d[] NaturalBoundary = { new Point2d(0, 0), new Point2d(1, 0), new Point2d(1, 1), new Point2d(0, 1) };

        /// <summary>Trim loops in (u, v): the outer loop first (counter-clockwise), then holes (clockwise); null for an untrimmed face.</summary>
        internal List<Point2d[]> TrimLoops { get; set; }

        internal override NurbsSurface Grid => Surface;

        public Surface UnderlyingSurface() => Surface;

        internal IEnumerable<Point2d[]> RegionLoops() => TrimLoops ?? new List<Point2d[]> { NaturalBoundary };

        internal bool InRegion(double u, double v) => TrimLoops == null || PlanarRegions.Contains(TrimLoops, new Point2d(u, v), 1e-9);

        /// <summary>Where the infinite line through origin along direction meets the trimmed face.</summary>
        internal List<FaceHit> LineHits(Point3d origin, Vector3d direction) => Hits(origin, direction, double.NegativeInfinity, double.PositiveInfinity);

        /// <summary>Where the line meets the trimmed face for line parameters in [t0, t1].</summary>
        internal List<FaceHit> Hits(Point3d origin, Vector3d direction, double t0, double t1)
        {
            var hits = new List<FaceHit>();
            foreach (var tri in Surface.Triangles())
            {
                if (!tri.Hit(origin, direction, out double t, out double b1, out double b2) || t < t0 || t > t1) continue;
                var uv = tri.UvAt(b1, b2);
                if (!InRegion(uv.X, uv.Y)) continue;
                var p = tri.At(b1, b2);
                if (hits.Any(h => h.Point.DistanceTo(p) <= 1e-9 * (1 + Math.Abs(p.X) + Math.Abs(p.Y) + Math.Abs(p.Z)))) continue;
                hits.Add(new FaceHit { Point = p, T = t, U = uv.X, V = uv.Y });
            }
            return hits;
        }

        /// <summary>
        /// The face point nearest the infinite line through origin along direction, when it lies within the tolerance of
        /// the line (a line that grazes the face's boundary); empty otherwise.
        /// </summary>
        internal List<FaceHit> NearHits(Point3d origin, Vector3d direction, double tolerance)
        {
            var hits = new List<FaceHit>();
            double best = tolerance;
            foreach (var tri in Surface.Triangles())
            {
                var n = Vector3d.CrossProduct(tri.P1 - tri.P0, tri.P2 - tri.P0);
                double d = n * direction;
                if (!(Math.Abs(d) > 1e-14 * n.Length * direction.Length)) continue;
                tri.Closest(origin + ((tri.P0 - origin) * n / d) * direction, out double b1, out double b2);
                var uv = tri.UvAt(b1, b2);
                var p = tri.At(b1, b2);
                double miss = Vector3d.CrossProduct(p - origin, direction).Length / direction.Length;
                if (miss > best || !InRegion(uv.X, uv.Y)) continue;
                best = miss;
                hits = new List<FaceHit> { new FaceHit { Point = p, T = (p - origin) * direction / (direction * direction), U = uv.X, V = uv.Y } };
            }
            return hits;
        }

        /// <summary>The trimmed region cut by the surface's triangles: (area, centroid) of each non-empty piece.</summary>
        internal List<Tuple<double, Point3d>> Pieces()
        {
            var pieces = new List<Tuple<double, Point3d>>();
            var region = TrimLoops?.Select(l => l.ToList()).ToList();
            foreach (var tri in Surface.Triangles())
            {
                var e1 = tri.P1 - tri.P0;
                var e2 = tri.P2 - tri.P0;
                double det = (tri.Uv1.X - tri.Uv0.X) * (tri.Uv2.Y - tri.Uv0.Y) - (tri.Uv2.X - tri.Uv0.X) * (tri.Uv1.Y - tri.Uv0.Y);
                if (det == 0) continue;
                double jacobian = Vector3d.CrossProduct(e1, e2).Length / Math.Abs(det);
                var uvTri = new List<Point2d> { tri.Uv0, tri.Uv1, tri.Uv2 };
                if (PlanarRegions.SignedArea(uvTri) < 0) uvTri.Reverse();
                var parts = region == null ? new List<List<Point2d>> { uvTri } : PlanarRegions.Intersect(new[] { uvTri }, region);
                foreach (var part in parts)
                {
                    PlanarRegions.AreaCentroid(part, out double a, out var c);
                    if (a == 0) continue;
                    // (u, v) to barycentric weights of P1 and P2, then to the world
                    double du = c.X - tri.Uv0.X, dv = c.Y - tri.Uv0.Y;
                    double b1 = (du * (tri.Uv2.Y - tri.Uv0.Y) - dv * (tri.Uv2.X - tri.Uv0.X)) / det;
                    double b2 = (dv * (tri.Uv1.X - tri.Uv0.X) - du * (tri.Uv1.Y - tri.Uv0.Y)) / det;
                    pieces.Add(Tuple.Create(a * jacobian, tri.At(b1, b2)));
                }
            }
            return pieces;
        }

        /// <summary>The loops with their trims and edges (each face keeps its own edges).</summary>
        public BrepLoopList Loops
        {
            get
            {
                var list = new BrepLoopList();
                foreach (var loop in RegionLoops())
                {
                    var brepLoop = new BrepLoop();
                    var vertices = loop.Select(uv => new BrepVertex(PointAt(uv.X, uv.Y))).ToArray();
                    for (int i = 0; i < loop.Length; i++)
                    {
                        int k = (i + 1) % loop.Length;
                        var edge = new BrepEdge(EdgeCurve(loop[i], loop[k]), vertices[i], vertices[k]);
                        brepLoop.Trims.Items.Add(new BrepTrim(BrepTrimType.Boundary, edge));
                    }
                    list.Items.Add(brepLoop);
                }
                return list;
            }
        }

        /// <summary>The world curve over a straight (u, v) segment: a line on a flat one-cell surface, else a fine polyline.</summary>
        private Curve EdgeCurve(Point2d a, Point2d b)
        {
            if (Surface.Points.CountU == 2 && Surface.Points.CountV == 2 && Surface.IsFlat())
                return new LineCurve(PointAt(a.X, a.Y), PointAt(b.X, b.Y));
            int n = 2 * (Surface.Points.CountU + Surface.Points.CountV);
            return new PolylineCurve(Enumerable.Range(0, n + 1).Select(i => (double)i / n)
                .Select(f => PointAt(a.X + f * (b.X - a.X), a.Y + f * (b.Y - a.Y))));
        }
    }

    public class BrepEdge
    {
        internal BrepEdge(Curve curve, BrepVertex start, BrepVertex end) { EdgeCurve = curve; StartVertex = start; EndVertex = end; }

        public Curve EdgeCurve { get; }
        public BrepVertex StartVertex { get; }
        public BrepVertex EndVertex { get; }
        public Curve DuplicateCurve() => EdgeCurve.DuplicateCurve();
    }

    public class BrepTrim
    {
        internal BrepTrim(BrepTrimType type, BrepEdge edge) { TrimType = type; Edge = edge; }

        public BrepTrimType TrimType { get; }
        public BrepEdge Edge { get; }

        /// <summary>Edges here always run along their trims.</summary>
        public bool IsReversed() => false;
    }

    public class BrepLoop
    {
        internal BrepLoop() { }

        public BrepTrimList Trims { get; } = new BrepTrimList();
    }

    public class BrepTrimList : IEnumerable<BrepTrim>
    {
        internal readonly List<BrepTrim> Items = new List<BrepTrim>();
        public IEnumerator<BrepTrim> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepLoopList : IEnumerable<BrepLoop>
    {
        internal readonly List<BrepLoop> Items = new List<BrepLoop>();
        public BrepLoop this[int index] => Items[index];
        public IEnumerator<BrepLoop> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        internal readonly List<BrepEdge> Items = new List<BrepEdge>();
        public IEnumerator<BrepEdge> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
