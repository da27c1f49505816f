// Stand-in for Grasshopper's 2D geometry kit (Grasshopper.Kernel.Geometry), written from StreetDataInsight's callers:
// a list of 2D nodes made from points (their X and Y) and the convex hull solver over it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Geometry
{
    /// <summary>A 2D node (x, y).</summary>
    public class Node2
    {
        public double x, y;
    }

    public class Node2List : IEnumerable<Node2>
    {
        private readonly List<Node2> nodes = new List<Node2>();

        public Node2List(IEnumerable<Point3d> points) { foreach (var p in points) nodes.Add(new Node2 { x = p.X, y = p.Y }); }

        public int Count => nodes.Count;
        public Node2 this[int index] => nodes[index];
        public IEnumerator<Node2> GetEnumerator() => nodes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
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
            var order = Enumerable.Range(0, nodes.Count).OrderBy(i => nodes[i].x).ThenBy(i => nodes[i].y).ToList();
            var unique = new List<int>();
            foreach (int i in order)
                if (unique.Count == 0 || nodes[unique[unique.Count - 1]].x != nodes[i].x || nodes[unique[unique.Count - 1]].y != nodes[i].y) unique.Add(i);
            if (unique.Count < 3) return false;
            double cross(int o, int a, int b) =>
                (nodes[a].x - nodes[o].x) * (nodes[b].y - nodes[o].y) - (nodes[a].y - nodes[o].y) * (nodes[b].x - nodes[o].x);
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
