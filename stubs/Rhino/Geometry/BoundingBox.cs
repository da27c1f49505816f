// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds BoundingBox.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>World-axis-aligned box; invalid (Min beyond Max) when empty.</summary>
    public partial struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }

        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => 0.5 * (Min + Max);

        /// <summary>Grows the box to hold the point (an invalid box becomes the point).</summary>
        public void Union(Point3d point)
        {
            if (!point.IsValid) return;
            if (!IsValid) { Min = point; Max = point; return; }
            Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
            Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
        }

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            Union(other.Min);
            Union(other.Max);
        }

        public static BoundingBox Union(BoundingBox a, BoundingBox b)
        {
            a.Union(b);
            return a;
        }

        internal static BoundingBox Of(IEnumerable<Point3d> points)
        {
            var box = Empty;
            foreach (var p in points) box.Union(p);
            return box;
        }

        /// <summary>True when the point lies inside the box or on its boundary.</summary>
        public bool Contains(Point3d point) =>
            IsValid && point.IsValid && point.X >= Min.X && point.X <= Max.X && point.Y >= Min.Y && point.Y <= Max.Y && point.Z >= Min.Z && point.Z <= Max.Z;
    }
}
