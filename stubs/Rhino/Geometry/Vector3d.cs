// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds Vector3d.
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    public partial struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Point3d point) : this(point.X, point.Y, point.Z) { }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        /// <summary>
        /// This is the plain square root of the sum of squares. Components beyond about 1e154
        /// overflow it to infinity, and Unitize then divides the vector down to zero yet still
        /// returns true. Unset or NaN components give an infinite or NaN length. RhinoCommon
        /// returns 0 for invalid components and scales by the largest component so that the length
        /// does not overflow.
        /// </summary>
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

        /// <summary>Scales to length 1; false (and unchanged) for a zero or invalid vector.</summary>
        public bool Unitize()
        {
            double l = Length;
            if (!(l > 0) || !IsValid) return false;
            X /= l; Y /= l; Z /= l;
            return true;
        }

        /// <summary>Rotates about an axis through the origin (right-hand rule).</summary>
        public bool Rotate(double angleRadians, Vector3d rotationAxis)
        {
            if (!(rotationAxis.Length > 0)) return false;
            Transform(Geometry.Transform.Rotation(angleRadians, rotationAxis, Point3d.Origin));
            return true;
        }

        /// <summary>Applies the linear (3x3) part of the matrix; translation does not move a vector.</summary>
        public void Transform(Transform xform)
        {
            double x = xform.M00 * X + xform.M01 * Y + xform.M02 * Z;
            double y = xform.M10 * X + xform.M11 * Y + xform.M12 * Z;
            double z = xform.M20 * X + xform.M21 * Y + xform.M22 * Z;
            X = x; Y = y; Z = z;
        }

        /// <summary>1 when parallel, -1 when anti-parallel, 0 otherwise (angle tolerance in radians).</summary>
        public int IsParallelTo(Vector3d other, double angleTolerance)
        {
            double ll = Length * other.Length;
            if (!(ll > 0)) return 0;
            double cos = (this * other) / ll, tol = Math.Cos(angleTolerance);
            return cos >= tol ? 1 : cos <= -tol ? -1 : 0;
        }

        public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
            new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>Angle between two vectors in radians, 0..pi; RhinoMath.UnsetValue if either is zero.</summary>
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!(a.Length > 0) || !(b.Length > 0)) return RhinoMath.UnsetValue;
            return Math.Atan2(CrossProduct(a, b).Length, a * b);
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator *(double t, Vector3d v) => v * t;
        public static Vector3d operator /(Vector3d v, double t) => new Vector3d(v.X / t, v.Y / t, v.Z / t);
        /// <summary>Dot product.</summary>
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);

        public bool Equals(Vector3d other) => this == other;
        public override bool Equals(object obj) => obj is Vector3d v && this == v;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        /// <summary>"x,y,z" in the invariant culture, as Rhino writes it.</summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);

        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public Vector3d(Vector3d vector) : this(vector.X, vector.Y, vector.Z) { }
    }
}
