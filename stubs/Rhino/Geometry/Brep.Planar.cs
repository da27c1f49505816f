// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Brep members for the street
// geometry jobs: planar Breps from closed curves, edges, splitting a face by closed curves on it, and a short description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class Brep
    {
        /// <summary>The edges of all faces; an edge two faces share (same ends, same middle) is listed once.</summary>
        public BrepEdgeList Edges
        {
            get
            {
                var list = new BrepEdgeList();
                foreach (var e in EdgeUses()) list.Items.Add(e.Key);
                return list;
            }
        }

        private List<KeyValuePair<BrepEdge, int>> EdgeUses()
        {
            var uses = new List<KeyValuePair<BrepEdge, int>>();
            foreach (var face in Faces)
                foreach (var loop in face.Loops)
                    foreach (var trim in loop.Trims)
                    {
                        var e = trim.Edge;
                        int k = uses.FindIndex(u => SameEdge(u.Key, e));
                        if (k >= 0) uses[k] = new KeyValuePair<BrepEdge, int>(uses[k].Key, uses[k].Value + 1);
                        else uses.Add(new KeyValuePair<BrepEdge, int>(e, 1));
                    }
            return uses;
        }

        private static bool SameEdge(BrepEdge a, BrepEdge b)
        {
            Point3d a0 = a.StartVertex.Location, a1 = a.EndVertex.Location, b0 = b.StartVertex.Location, b1 = b.EndVertex.Location;
            double tol = 1e-9 * (1 + a0.DistanceTo(a1));
            bool ends = (a0.DistanceTo(b0) <= tol && a1.DistanceTo(b1) <= tol) || (a0.DistanceTo(b1) <= tol && a1.DistanceTo(b0) <= tol);
            return ends && a.EdgeCurve.PointAtNormalizedLength(0.5).DistanceTo(b.EdgeCurve.PointAtNormalizedLength(0.5)) <= tol;
        }

        /// <summary>Copies of the edge curves; with nakedOnly, only edges used by a single face.</summary>
        public Curve[] DuplicateEdgeCurves(bool nakedOnly) =>
            EdgeUses().Where(u => !nakedOnly || u.Value == 1).Select(u => u.Key.EdgeCurve.DuplicateCurve()).ToArray();

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);

        /// <summary>
        /// One planar Brep per outer region of the closed planar curves (repeated vertices dropped): curves in one plane are nested by containment,
        /// a curve inside an odd number of others being a hole. Each face lies on the rectangle that bounds its outer
        /// loop in the plane (X, Y of the curve's plane) and is trimmed by the loops. Null when no curve qualifies.
        /// </summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var groups = new List<Tuple<Plane, List<List<Point2d>>>>();
            foreach (var c in inputLoops ?? Enumerable.Empty<Curve>())
            {
                if (c == null || !c.IsClosed) continue;
                var nodes = c.Nodes();
                var box = BoundingBox.Of(nodes);
                double tol = Math.Max(tolerance, 1e-9 * (1 + box.Min.DistanceTo(box.Max)));
                var group = groups.FirstOrDefault(g => g.Item1.ZAxis.IsParallelTo(c.PlaneNormal(tol), 1e-6) != 0 && nodes.All(q => Math.Abs(g.Item1.DistanceTo(q)) <= tol));
                if (group == null)
                {
                    if (!c.TryGetPlane(out var plane, tol)) continue;
                    group = Tuple.Create(plane, new List<List<Point2d>>());
                    groups.Add(group);
                }
                var loop = new List<Point2d>();
                foreach (var q in nodes.Take(nodes.Length - 1))
                {
                    group.Item1.ClosestParameter(q, out double x, out double y);
                    if (loop.Count == 0 || Math.Abs(loop[loop.Count - 1].X - x) + Math.Abs(loop[loop.Count - 1].Y - y) > tol) loop.Add(new Point2d(x, y));
                }
                if (loop.Count > 1 && Math.Abs(loop[0].X - loop[loop.Count - 1].X) + Math.Abs(loop[0].Y - loop[loop.Count - 1].Y) <= tol) loop.RemoveAt(loop.Count - 1);
                if (Math.Abs(PlanarRegions.SignedArea(loop)) > 0) group.Item2.Add(loop);
            }
            var breps = new List<Brep>();
            foreach (var g in groups)
            {
                var loops = g.Item2;
                var depth = loops.Select(l => loops.Count(o => o != l && PlanarRegions.Contains(new[] { o }, l[0], 0) && Math.Abs(PlanarRegions.SignedArea(o)) > Math.Abs(PlanarRegions.SignedArea(l)))).ToList();
                for (int i = 0; i < loops.Count; i++)
                {
                    if (depth[i] % 2 != 0) continue;
                    var outer = Oriented(loops[i], true);
                    var holes = Enumerable.Range(0, loops.Count)
                        .Where(k => depth[k] == depth[i] + 1 && PlanarRegions.Contains(new[] { outer }, loops[k][0], 0))
                        .Select(k => Oriented(loops[k], false)).ToList();
                    breps.Add(PlanarBrep(g.Item1, outer, holes));
                }
            }
            return breps.Count == 0 ? null : breps.ToArray();
        }

        private static List<Point2d> Oriented(List<Point2d> loop, bool counterClockwise)
        {
            var l = loop.ToList();
            if ((PlanarRegions.SignedArea(l) > 0) != counterClockwise) l.Reverse();
            return l;
        }

        /// <summary>A one-face Brep on the plane rectangle bounding the outer loop, trimmed by the loops (plane coordinates).</summary>
        private static Brep PlanarBrep(Plane plane, List<Point2d> outer, List<List<Point2d>> holes)
        {
            double x0 = outer.Min(p => p.X), x1 = outer.Max(p => p.X), y0 = outer.Min(p => p.Y), y1 = outer.Max(p => p.Y);
            var surface = NurbsSurface.CreateFromCorners(plane.PointAt(x0, y0), plane.PointAt(x1, y0), plane.PointAt(x1, y1), plane.PointAt(x0, y1));
            Point2d toUv(Point2d p) => new Point2d((p.X - x0) / (x1 - x0), (p.Y - y0) / (y1 - y0));
            var brep = new Brep();
            var face = new BrepFace(surface) { TrimLoops = new[] { outer }.Concat(holes).Select(l => l.Select(toUv).ToArray()).ToList() };
            brep.Faces.Items.Add(face);
            foreach (var loop in new[] { outer }.Concat(holes))
                foreach (var p in loop) brep.AddVertex(plane.PointAt(p.X, p.Y), 0);
            return brep;
        }

        /// <summary>
        /// Splits each face by the closed curves that lie on it (within the tolerance): every loop cuts out the region it
        /// encloses (less the loops directly inside it), and the rest of the face remains. Each piece becomes a one-face
        /// Brep. Open curves and curves off the face do not split. Empty when nothing splits.
        /// </summary>
        public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance)
        {
            var curves = (cutters ?? Enumerable.Empty<Curve>()).Where(c => c != null && c.IsClosed).ToList();
            var result = new List<Brep>();
            bool split = false;
            foreach (var face in Faces)
            {
                var box = face.GetBoundingBox(true);
                double tol = Math.Max(intersectionTolerance, 1e-6 * (1 + box.Min.DistanceTo(box.Max)));
                var loops = new List<List<Point2d>>();
                foreach (var c in curves)
                {
                    var nodes = c.Nodes();
                    var loop = new List<Point2d>();
                    foreach (var q in nodes.Take(nodes.Length - 1))
                    {
                        if (!face.ClosestPoint(q, out double u, out double v) || face.PointAt(u, v).DistanceTo(q) > tol) { loop = null; break; }
                        loop.Add(new Point2d(u, v));
                    }
                    if (loop != null && Math.Abs(PlanarRegions.SignedArea(loop)) > 0) loops.Add(Oriented(loop, true));
                }
                var region = face.RegionLoops().Select(l => l.ToList()).ToList();
                if (loops.Count == 0)
                {
                    result.Add(Single(face, region));
                    continue;
                }
                split = true;
                int parent(int k) => Enumerable.Range(0, loops.Count)
                    .Where(o => o != k && PlanarRegions.Contains(new[] { loops[o] }, loops[k][0], 0) && PlanarRegions.SignedArea(loops[o]) > PlanarRegions.SignedArea(loops[k]))
                    .OrderBy(o => PlanarRegions.SignedArea(loops[o])).DefaultIfEmpty(-1).First();
                var parents = Enumerable.Range(0, loops.Count).Select(parent).ToList();
                var pieces = new List<List<List<Point2d>>> { PlanarRegions.Difference(region, Enumerable.Range(0, loops.Count).Where(k => parents[k] < 0).Select(k => loops[k])) };
                for (int k = 0; k < loops.Count; k++)
                    pieces.Add(PlanarRegions.Difference(PlanarRegions.Intersect(new[] { loops[k] }, region), Enumerable.Range(0, loops.Count).Where(c => parents[c] == k).Select(c => loops[c])));
                foreach (var piece in pieces)
                    foreach (var r in PlanarRegions.Regions(piece)) result.Add(Single(face, r));
            }
            return split ? result.ToArray() : new Brep[0];
        }

        private static Brep Single(BrepFace face, List<List<Point2d>> region)
        {
            var brep = new Brep();
            var copy = new BrepFace(face.Surface.ToNurbsSurface()) { TrimLoops = region.Select(l => l.ToArray()).ToList() };
            brep.Faces.Items.Add(copy);
            foreach (var l in region) foreach (var p in l) brep.AddVertex(copy.PointAt(p.X, p.Y), 0);
            return brep;
        }

        public override string ToString()
        {
            var amp = AreaMassProperties.Compute(this);
            return string.Format(CultureInfo.InvariantCulture, "Brep ({0} face{1}, {2} vertices, area {3:0.######}, centroid {4})",
                Faces.Count, Faces.Count == 1 ? "" : "s", Vertices.Count, amp?.Area ?? 0, amp == null ? "none" : Curve.Round(amp.Centroid));
        }
    }

    public abstract partial class Curve
    {
        /// <summary>Normal of the curve's plane within the tolerance (zero when it has none).</summary>
        internal Vector3d PlaneNormal(double tolerance) => TryGetPlane(out var plane, tolerance) ? plane.ZAxis : Vector3d.Zero;
    }
}
