// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds RTree (points by id,
// searched by sphere), RTreeEventArgs and Sphere.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public struct Sphere
    {
        public Sphere(Point3d center, double radius) { Center = center; Radius = radius; }

        public Point3d Center { get; set; }
        public double Radius { get; set; }
    }

    public class RTreeEventArgs : EventArgs
    {
        internal RTreeEventArgs(int id) { Id = id; }

        public int Id { get; }
    }

    /// <summary>Points kept sorted by X; a sphere search scans only the X slab the sphere covers.</summary>
    public class RTree
    {
        private readonly List<KeyValuePair<Point3d, int>> items = new List<KeyValuePair<Point3d, int>>();
        private bool sorted = true;

        public bool Insert(Point3d point, int elementId)
        {
            items.Add(new KeyValuePair<Point3d, int>(point, elementId));
            sorted = false;
            return true;
        }

        public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback)
        {
            if (!sorted) { items.Sort((a, b) => a.Key.X.CompareTo(b.Key.X)); sorted = true; }
            double r = sphere.Radius, r2 = r * r;
            var c = sphere.Center;
            int lo = 0, hi = items.Count;
            while (lo < hi) { int mid = (lo + hi) / 2; if (items[mid].Key.X < c.X - r) lo = mid + 1; else hi = mid; }
            bool found = false;
            for (int i = lo; i < items.Count && items[i].Key.X <= c.X + r; i++)
            {
                var p = items[i].Key;
                double dx = p.X - c.X, dy = p.Y - c.Y, dz = p.Z - c.Z;
                if (dx * dx + dy * dy + dz * dz > r2) continue;
                found = true;
                callback(this, new RTreeEventArgs(items[i].Value));
            }
            return found;
        }
    }
}
