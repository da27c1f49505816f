// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. More members of BoundingBox, and
// Box (a box in a plane), for the street geometry jobs.
using System.Linq;

namespace Rhino.Geometry
{
    public partial struct BoundingBox
    {
        /// <summary>The eight corners: the bottom (Min.Z) ring counter-clockwise from Min, then the top ring.</summary>
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            return Box.Corners(p => p, Min, Max);
        }

        /// <summary>The corner furthest from the point.</summary>
        public Point3d FurthestPoint(Point3d point)
        {
            if (!IsValid) return Point3d.Unset;
            return new Point3d(
                point.X - Min.X > Max.X - point.X ? Min.X : Max.X,
                point.Y - Min.Y > Max.Y - point.Y ? Min.Y : Max.Y,
                point.Z - Min.Z > Max.Z - point.Z ? Min.Z : Max.Z);
        }

        /// <summary>Six untrimmed faces, normals pointing out of the box.</summary>
        public Brep ToBrep() => IsValid ? Box.ToBrep(GetCorners()) : null;
    }

    /// <summary>A box aligned to a plane: the plane and the box's extents in that plane's coordinates.</summary>
    public struct Box
    {
        public Box(Plane basePlane, BoundingBox boundingbox) { Plane = basePlane; Bounds = boundingbox; }

        public Plane Plane { get; }
        internal BoundingBox Bounds { get; }
        public bool IsValid => Plane.IsValid && Bounds.IsValid;

        /// <summary>The eight world corners, in BoundingBox.GetCorners order on the plane's axes.</summary>
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            var plane = Plane;
            return Corners(p => plane.Origin + p.X * plane.XAxis + p.Y * plane.YAxis + p.Z * plane.ZAxis, Bounds.Min, Bounds.Max);
        }

        public Brep ToBrep() => IsValid ? ToBrep(GetCorners()) : null;

        internal static Point3d[] Corners(System.Func<Point3d, Point3d> map, Point3d min, Point3d max) => new[]
        {
            new Point3d(min.X, min.Y, min.Z), new Point3d(max.X, min.Y, min.Z), new Point3d(max.X, max.Y, min.Z), new Point3d(min.X, max.Y, min.Z),
            new Point3d(min.X, min.Y, max.Z), new Point3d(max.X, min.Y, max.Z), new Point3d(max.X, max.Y, max.Z), new Point3d(min.X, max.Y, max.Z),
        }.Select(map).ToArray();

        /// <summary>Six bilinear faces from eight corners (bottom, top, then the four sides), each wound so its normal points out.</summary>
        internal static Brep ToBrep(Point3d[] c)
        {
            int[][] faces =
            {
                new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 },
                new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 },
            };
            var brep = new Brep();
            foreach (var f in faces) brep.AddFace(NurbsSurface.CreateFromCorners(c[f[0]], c[f[1]], c[f[2]], c[f[3]]));
            return brep;
        }
    }
}
