// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds Point3d, Point3f and Point2d.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    public partial struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Vector3d vector) : this(vector.X, vector.Y, vector.Z) { }
        public Point3d(Point3f point) : this(point.X, point.Y, point.Z) { }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        /// <summary>
        /// Returns the plain length of the difference, so an unset or non-finite point gives an
        /// infinite or NaN distance. RhinoCommon returns 0 when either point is invalid, and it
        /// rescales the components so that large values do not overflow.
        /// </summary>
        public double DistanceTo(Point3d other) => (other - this).Length;

        /// <summary>Applies the full 4x4 matrix, dividing by the homogeneous weight.</summary>
        public void Transform(Transform xform)
        {
            double w = xform.M30 * X + xform.M31 * Y + xform.M32 * Z + xform.M33;
            if (w == 0) w = 1;
            double x = (xform.M00 * X + xform.M01 * Y + xform.M02 * Z + xform.M03) / w;
            double y = (xform.M10 * X + xform.M11 * Y + xform.M12 * Z + xform.M13) / w;
            double z = (xform.M20 * X + xform.M21 * Y + xform.M22 * Z + xform.M23) / w;
            X = x; Y = y; Z = z;
        }

        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Point3d operator *(Point3d p, double t) => new Point3d(p.X * t, p.Y * t, p.Z * t);
        public static Point3d operator *(double t, Point3d p) => p * t;
        public static Point3d operator /(Point3d p, double t) => new Point3d(p.X / t, p.Y / t, p.Z / t);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);

        public bool Equals(Point3d other) => this == other;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        /// <summary>"x,y,z" in the invariant culture, as Rhino writes it.</summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);

        /// <summary>Orders by X, then Y, then Z.</summary>
        public int CompareTo(Point3d other) => X != other.X ? X.CompareTo(other.X) : Y != other.Y ? Y.CompareTo(other.Y) : Z.CompareTo(other.Z);
        public Point3d(Point3d point) : this(point.X, point.Y, point.Z) { }
    }

    /// <summary>Single-precision point, the type of mesh vertices.</summary>
    public partial struct Point3f
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
    }

    public partial struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }
}
