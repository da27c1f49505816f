// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. More members of Vector3d, Plane,
// Line, Polyline, Interval, Transform and TextDot, and Ray3d (street geometry jobs).
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    public partial struct Vector3d
    {
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public static double Multiply(Vector3d point1, Vector3d point2) => point1 * point2;

        /// <summary>True when the angle between the vectors is within the tolerance (radians) of 90 degrees.</summary>
        public bool IsPerpendicularTo(Vector3d other, double angleTolerance)
        {
            double ll = Length * other.Length;
            if (!(ll > 0)) return false;
            return Math.Abs((this * other) / ll) <= Math.Sin(angleTolerance);
        }
    }

    public partial struct Plane
    {
        public Point3d ClosestPoint(Point3d testPoint)
        {
            ClosestParameter(testPoint, out double s, out double t);
            return PointAt(s, t);
        }

        /// <summary>Signed distance along the normal.</summary>
        public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;
    }

    public partial struct Line
    {
        /// <summary>The line from a start point along a span vector.</summary>
        public Line(Point3d start, Vector3d span) : this(start, start + span) { }

        public Vector3d UnitTangent
        {
            get
            {
                var d = Direction;
                return d.Unitize() ? d : Vector3d.Zero;
            }
        }
    }

    public partial class Polyline
    {
        public Polyline(int initialCapacity) : base(initialCapacity) { }

        /// <summary>Removes vertices so that no segment is shorter than the distance (the end points are kept). Returns the number removed.</summary>
        public int DeleteShortSegments(double tolerance)
        {
            int before = Count;
            if (Count < 2) return 0;
            var kept = new List<Point3d> { this[0] };
            for (int i = 1; i < Count - 1; i++)
                if (kept[kept.Count - 1].DistanceTo(this[i]) > tolerance) kept.Add(this[i]);
            var last = this[Count - 1];
            if (kept.Count > 1 && kept[kept.Count - 1].DistanceTo(last) <= tolerance) kept[kept.Count - 1] = last;
            else kept.Add(last);
            Clear();
            AddRange(kept);
            return before - Count;
        }
    }

    public partial struct Interval
    {
        /// <summary>Swaps the ends of a decreasing interval.</summary>
        public bool MakeIncreasing()
        {
            if (T0 > T1) { double t = T0; T0 = T1; T1 = t; }
            return T0 < T1;
        }
    }

    public partial struct Transform
    {
        /// <summary>Non-uniform scale along the axes of a plane, about its origin.</summary>
        public static Transform Scale(Plane plane, double xScaleFactor, double yScaleFactor, double zScaleFactor)
        {
            Vector3d[] axes = { plane.XAxis, plane.YAxis, plane.ZAxis };
            double[] factors = { xScaleFactor, yScaleFactor, zScaleFactor };
            var r = new double[3, 3];
            for (int k = 0; k < 3; k++)
            {
                double[] a = { axes[k].X, axes[k].Y, axes[k].Z };
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++) r[i, j] += factors[k] * a[i] * a[j];
            }
            return Linear(r, new Vector3d(plane.Origin) - Apply(r, new Vector3d(plane.Origin)));
        }
    }

    /// <summary>A ray: a start point and a direction.</summary>
    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        public Point3d Position { get; }
        public Vector3d Direction { get; }
    }

    public abstract partial class GeometryBase
    {
        /// <summary>Rhino frees the native object; here there is nothing to free.</summary>
        public void Dispose() { }
    }

    public partial class TextDot
    {
        public int FontHeight { get; set; } = 14;
    }
}
