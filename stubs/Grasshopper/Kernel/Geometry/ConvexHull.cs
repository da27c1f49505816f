// Stand-in for Grasshopper's 2D geometry kit (Grasshopper.Kernel.Geometry), written from StreetDataInsight's callers:
// a list of 2D nodes made from points (their X and Y) and the convex hull solver over it.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Geometry
{
    internal class Node2
    {
        internal double x, y;
    }

    /// <summary>2D nodes (the X and Y of points).</summary>
    public class Node2List
    {
        internal readonly List<Node2> Nodes = new List<Node2>();

        public Node2List(IEnumerable<Point3d> points) { foreach (var p in points) Nodes.Add(new Node2 { x = p.X, y = p.Y }); }
    }
}

namespace Grasshopper.Kernel.Geometry.ConvexHull
{
    public static class Solver
    {
        /// <summary>
        /// Indices of the nodes on the convex hull, counter-clockwise from the lowest-leftmost node (Andrew's monotone
        /// chain; points on hull edges are left out). False when the nodes span no area.
        /// </summary>
        public static bool Compute(Node2List nodes, List<int> hull)
        {
            if (nodes == null || hull == null) return false;
            hull.Clear();
            var n = nodes.Nodes;
            var order = Enumerable.Range(0, n.Count).OrderBy(i => n[i].x).ThenBy(i => n[i].y).ToList();
            var unique = new List<int>();
            foreach (int i in order)
                if (unique.Count == 0 || n[unique[unique.Count - 1]].x != n[i].x || n[unique[unique.Count - 1]].y != n[i].y) unique.Add(i);
            if (unique.Count < 3) return false;
            double cross(int o, int a, int b) =>
                (n[a].x - n[o].x) * (n[b].y - n[o].y) - (n[a].y - n[o].y) * (n[b].x - n[o].x);
            var lower = new List<int>();
            foreach (int i in unique)
            {
                while (lower.Count >= 2 && cross(lower[lower.Count - 2], lower[lower.Count - 1], i) <= 0) lower.RemoveAt(lower.Count - 1);
                lower.Add(i);
            }
            var upper = new List<int>();
            for (int k = unique.Count - 1; k >= 0; k--)
            {
                int i = unique[k];
                while (upper.Count >= 2 && cross(upper[upper.Count - 2], upper[upper.Count - 1], i) <= 0) upper.RemoveAt(upper.Count - 1);
                upper.Add(i);
            }
            hull.AddRange(lower.Take(lower.Count - 1));
            hull.AddRange(upper.Take(upper.Count - 1));
            return hull.Count >= 3;
        }
    }
}
