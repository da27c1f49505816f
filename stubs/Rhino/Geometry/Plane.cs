// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds Plane and PlaneFitResult.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    public enum PlaneFitResult { Failure = -1, Success = 0, Inconclusive = 1 }

    /// <summary>An origin with an orthonormal, right-handed frame (ZAxis = XAxis x YAxis).</summary>
    public partial struct Plane : IEquatable<Plane>
    {
        /// <summary>Plane through a point with a given normal; the X axis is chosen perpendicular to the normal.</summary>
        public Plane(Point3d origin, Vector3d normal)
        {
            var z = normal;
            z.Unitize();
            bool mostlyZ = Math.Abs(z.Z) >= Math.Abs(z.X) && Math.Abs(z.Z) >= Math.Abs(z.Y);
            var x = Vector3d.CrossProduct(mostlyZ ? Vector3d.YAxis : Vector3d.ZAxis, z);
            x.Unitize();
            Origin = origin; XAxis = x; YAxis = Vector3d.CrossProduct(z, x); ZAxis = z;
        }

        /// <summary>Plane from an origin, an X direction and a direction in the plane (Y is made perpendicular to X).</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            var x = xDirection;
            x.Unitize();
            var z = Vector3d.CrossProduct(xDirection, yDirection);
            z.Unitize();
            Origin = origin; XAxis = x; YAxis = Vector3d.CrossProduct(z, x); ZAxis = z;
        }

        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }

        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane Unset
        {
            get
            {
                var u = new Vector3d(Point3d.Unset);
                return new Plane { Origin = Point3d.Unset, XAxis = u, YAxis = u, ZAxis = u };
            }
        }

        public bool IsValid
        {
            get
            {
                const double tol = 1.490116119385e-8;
                if (!Origin.IsValid || !XAxis.IsValid || !YAxis.IsValid || !ZAxis.IsValid) return false;
                if (Math.Abs(XAxis.Length - 1) > tol || Math.Abs(YAxis.Length - 1) > tol || Math.Abs(ZAxis.Length - 1) > tol) return false;
                if (Math.Abs(XAxis * YAxis) > tol || Math.Abs(YAxis * ZAxis) > tol || Math.Abs(ZAxis * XAxis) > tol) return false;
                return (Vector3d.CrossProduct(XAxis, YAxis) - ZAxis).Length <= tol;
            }
        }

        public Point3d PointAt(double u, double v) => Origin + u * XAxis + v * YAxis;

        /// <summary>Plane coordinates (s along XAxis, t along YAxis) of the point's projection.</summary>
        public bool ClosestParameter(Point3d testPoint, out double s, out double t)
        {
            var d = testPoint - Origin;
            s = d * XAxis;
            t = d * YAxis;
            return IsValid;
        }

        /// <summary>Moves the origin and re-builds the frame from the transformed axis tips.</summary>
        public bool Transform(Transform xform)
        {
            Point3d o = Origin, px = Origin + XAxis, py = Origin + YAxis;
            o.Transform(xform); px.Transform(xform); py.Transform(xform);
            this = new Plane(o, px - o, py - o);
            return IsValid;
        }

        /// <summary>Least-squares plane through the points (origin at their centroid).</summary>
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            plane = Unset;
            var pts = points?.Where(p => p.IsValid).ToList();
            if (pts == null || pts.Count < 2) return PlaneFitResult.Failure;
            var c = Point3d.Origin;
            foreach (var p in pts) c += p;
            c /= pts.Count;
            var m = new double[3, 3];
            foreach (var p in pts)
            {
                double[] d = { p.X - c.X, p.Y - c.Y, p.Z - c.Z };
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j];
            }
            SymmetricEigen(m, out double[] values, out Vector3d[] vectors);
            int[] order = Enumerable.Range(0, 3).OrderBy(i => values[i]).ToArray();
            double largest = values[order[2]];
            if (!(largest > 0)) return PlaneFitResult.Failure;
            var n = vectors[order[0]];
            // A consistent side: normal points up (+Z), else +Y, else +X.
            const double tiny = 1e-12;
            if (n.Z < -tiny || (Math.Abs(n.Z) <= tiny && (n.Y < -tiny || (Math.Abs(n.Y) <= tiny && n.X < 0)))) n = -n;
            plane = new Plane(c, n);
            return values[order[1]] <= 1e-12 * largest ? PlaneFitResult.Inconclusive : PlaneFitResult.Success;
        }

        /// <summary>Jacobi eigen decomposition of a symmetric 3x3 matrix (eigenvectors are unit length).</summary>
        internal static void SymmetricEigen(double[,] a, out double[] values, out Vector3d[] vectors)
        {
            a = (double[,])a.Clone();
            var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 64; sweep++)
            {
                double off = a[0, 1] * a[0, 1] + a[0, 2] * a[0, 2] + a[1, 2] * a[1, 2];
                double diag = a[0, 0] * a[0, 0] + a[1, 1] * a[1, 1] + a[2, 2] * a[2, 2];
                if (off <= 1e-30 * diag || off == 0) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (a[p, q] == 0) continue;
                        double theta = (a[q, q] - a[p, p]) / (2 * a[p, q]);
                        double t = (theta >= 0 ? 1 : -1) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        double cs = 1 / Math.Sqrt(t * t + 1), sn = t * cs;
                        for (int k = 0; k < 3; k++)
                        {
                            double akp = a[k, p], akq = a[k, q];
                            a[k, p] = cs * akp - sn * akq; a[k, q] = sn * akp + cs * akq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double apk = a[p, k], aqk = a[q, k];
                            a[p, k] = cs * apk - sn * aqk; a[q, k] = sn * apk + cs * aqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = cs * vkp - sn * vkq; v[k, q] = sn * vkp + cs * vkq;
                        }
                    }
            }
            values = new[] { a[0, 0], a[1, 1], a[2, 2] };
            vectors = new Vector3d[3];
            for (int i = 0; i < 3; i++) vectors[i] = new Vector3d(v[0, i], v[1, i], v[2, i]);
        }

        public static bool operator ==(Plane a, Plane b) => a.Origin == b.Origin && a.XAxis == b.XAxis && a.YAxis == b.YAxis && a.ZAxis == b.ZAxis;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane other) => this == other;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => Origin.GetHashCode() ^ (XAxis.GetHashCode() * 31) ^ (YAxis.GetHashCode() * 17);
        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "Origin={0} XAxis={1}, YAxis={2}, ZAxis={3}", Origin, XAxis, YAxis, ZAxis);
    }
}
