// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Planar region helpers behind the
// curve and Brep booleans: union, difference, intersection and triangulation of 2D loops through Clipper2, point-in-region
// tests and polygon area/centroid.
using System;
using System.Collections.Generic;
using System.Linq;
using Clipper2Lib;

namespace Rhino.Geometry
{
    internal static class PlanarRegions
    {
        /// <summary>Loops are open point lists (the first point is not repeated); a region is a set of loops under the non-zero rule.</summary>
        internal static List<List<Point2d>> Union(IEnumerable<List<Point2d>> loops) => Boolean(ClipType.Union, loops, null);
        internal static List<List<Point2d>> Difference(IEnumerable<List<Point2d>> subject, IEnumerable<List<Point2d>> clip) => Boolean(ClipType.Difference, subject, clip);
        internal static List<List<Point2d>> Intersect(IEnumerable<List<Point2d>> subject, IEnumerable<List<Point2d>> clip) => Boolean(ClipType.Intersection, subject, clip);

        private static List<List<Point2d>> Boolean(ClipType op, IEnumerable<List<Point2d>> subject, IEnumerable<List<Point2d>> clip)
        {
            var s = subject.Where(l => l.Count >= 3).ToList();
            var c = (clip ?? Enumerable.Empty<List<Point2d>>()).Where(l => l.Count >= 3).ToList();
            if (s.Count == 0) return new List<List<Point2d>>();
            var scale = Scale(s.Concat(c));
            var result = Clipper.BooleanOp(op, ToPaths(s, scale), ToPaths(c, scale), FillRule.NonZero);
            return FromPaths(result, scale);
        }

        /// <summary>Triangles (three points each) covering the region.</summary>
        internal static List<Point2d[]> Triangulate(IEnumerable<List<Point2d>> loops)
        {
            var l = Union(loops);
            var triangles = new List<Point2d[]>();
            if (l.Count == 0) return triangles;
            var scale = Scale(l);
            if (Clipper.Triangulate(ToPaths(l, scale), out Paths64 solution, true) != TriangulateResult.success) return triangles;
            foreach (var t in FromPaths(solution, scale))
                if (t.Count == 3) triangles.Add(t.ToArray());
            return triangles;
        }

        /// <summary>Even-odd point-in-region test; points within the tolerance of a boundary count as inside.</summary>
        internal static bool Contains(IEnumerable<IList<Point2d>> loops, Point2d p, double tolerance)
        {
            bool inside = false;
            foreach (var loop in loops)
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    Point2d a = loop[i], b = loop[(i + 1) % loop.Count];
                    if (SegmentDistance(p, a, b) <= tolerance) return true;
                    if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>Signed area (counter-clockwise positive).</summary>
        internal static double SignedArea(IList<Point2d> loop)
        {
            double twice = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                Point2d a = loop[i], b = loop[(i + 1) % loop.Count];
                twice += a.X * b.Y - b.X * a.Y;
            }
            return twice / 2;
        }

        /// <summary>Area and centroid of a polygon (signed area, counter-clockwise positive).</summary>
        internal static void AreaCentroid(IList<Point2d> loop, out double area, out Point2d centroid)
        {
            double twice = 0, cx = 0, cy = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                Point2d a = loop[i], b = loop[(i + 1) % loop.Count];
                double cross = a.X * b.Y - b.X * a.Y;
                twice += cross;
                cx += (a.X + b.X) * cross;
                cy += (a.Y + b.Y) * cross;
            }
            area = twice / 2;
            centroid = twice != 0 ? new Point2d(cx / (3 * twice), cy / (3 * twice)) : loop.Count > 0 ? loop[0] : new Point2d(0, 0);
        }

        internal static double SegmentDistance(Point2d p, Point2d a, Point2d b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            double f = l2 > 0 ? Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2)) : 0;
            double ex = a.X + f * dx - p.X, ey = a.Y + f * dy - p.Y;
            return Math.Sqrt(ex * ex + ey * ey);
        }

        /// <summary>Integer scale that maps the largest coordinate to about 1e9.</summary>
        private static double Scale(IEnumerable<List<Point2d>> loops)
        {
            double m = 0;
            foreach (var l in loops)
                foreach (var p in l) m = Math.Max(m, Math.Max(Math.Abs(p.X), Math.Abs(p.Y)));
            return m > 0 ? 1e9 / m : 1;
        }

        private static Paths64 ToPaths(IEnumerable<List<Point2d>> loops, double scale)
        {
            var paths = new Paths64();
            foreach (var l in loops)
            {
                var path = new Path64();
                foreach (var p in l) path.Add(new Point64((long)Math.Round(p.X * scale), (long)Math.Round(p.Y * scale)));
                paths.Add(path);
            }
            return paths;
        }

        private static List<List<Point2d>> FromPaths(Paths64 paths, double scale) =>
            paths.Select(path => path.Select(q => new Point2d(q.X / scale, q.Y / scale)).ToList()).Where(l => l.Count >= 3).ToList();

        /// <summary>Groups loops into regions: each counter-clockwise loop with the clockwise loops inside it.</summary>
        internal static List<List<List<Point2d>>> Regions(List<List<Point2d>> loops)
        {
            var outers = loops.Where(l => SignedArea(l) > 0).OrderBy(l => SignedArea(l)).ToList();
            var regions = outers.Select(o => new List<List<Point2d>> { o }).ToList();
            foreach (var hole in loops.Where(l => SignedArea(l) < 0))
            {
                int k = outers.FindIndex(o => Contains(new[] { o }, hole[0], 0));
                if (k >= 0) regions[k].Add(hole);
            }
            return regions;
        }
    }
}
