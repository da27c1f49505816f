// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. More members of Point3d, Point3f
// and Point2d, and the Point2f and Vector2d types (street geometry jobs).
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    public partial struct Point3d
    {
        public static Point3d Add(Point3d point1, Point3d point2) => point1 + point2;
    }

    public partial struct Point3f
    {
        public static implicit operator Point3d(Point3f point) => new Point3d(point);
    }

    public partial struct Point2d
    {
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
    }

    /// <summary>Single-precision 2D point, the type of mesh texture coordinates.</summary>
    public struct Point2f
    {
        public Point2f(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y);

        /// <summary>Scales to length 1; false (and unchanged) for a zero vector.</summary>
        public bool Unitize()
        {
            double l = Length;
            if (!(l > 0)) return false;
            X /= l; Y /= l;
            return true;
        }

        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator *(double t, Vector2d v) => new Vector2d(t * v.X, t * v.Y);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
    }
}
