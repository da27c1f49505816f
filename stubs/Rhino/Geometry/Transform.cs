// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds Transform (4x4 matrix, column vectors).
using System;
using System.Globalization;

namespace Rhino.Geometry
{
    /// <summary>A 4x4 matrix acting on column vectors: A * B applies B first, then A.</summary>
    public partial struct Transform
    {
        public double M00 { get; set; }
        public double M01 { get; set; }
        public double M02 { get; set; }
        public double M03 { get; set; }
        public double M10 { get; set; }
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M20 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double M23 { get; set; }
        public double M30 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }

        public static Transform Identity => Linear(new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } }, Vector3d.Zero);

        public bool IsValid
        {
            get
            {
                var m = ToArray();
                foreach (var x in m) if (!RhinoMath.IsValidDouble(x)) return false;
                return true;
            }
        }

        public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);
        public static Transform Translation(double dx, double dy, double dz) =>
            Linear(new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } }, new Vector3d(dx, dy, dz));

        /// <summary>Uniform scale about an anchor point.</summary>
        public static Transform Scale(Point3d anchor, double scaleFactor) =>
            Linear(new double[,] { { scaleFactor, 0, 0 }, { 0, scaleFactor, 0 }, { 0, 0, scaleFactor } }, (1 - scaleFactor) * new Vector3d(anchor));

        /// <summary>Rotation about the world Z axis through a center point.</summary>
        public static Transform Rotation(double angleRadians, Point3d rotationCenter) => Rotation(angleRadians, Vector3d.ZAxis, rotationCenter);

        /// <summary>Rotation (right-hand rule) about an axis through a center point.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var k = rotationAxis;
            if (!k.Unitize()) return Identity;
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            var r = new double[,]
            {
                { c + t * k.X * k.X, t * k.X * k.Y - s * k.Z, t * k.X * k.Z + s * k.Y },
                { t * k.Y * k.X + s * k.Z, c + t * k.Y * k.Y, t * k.Y * k.Z - s * k.X },
                { t * k.Z * k.X - s * k.Y, t * k.Z * k.Y + s * k.X, c + t * k.Z * k.Z },
            };
            return Linear(r, new Vector3d(rotationCenter) - Apply(r, new Vector3d(rotationCenter)));
        }

        /// <summary>The rotation about a center that turns startDirection into endDirection.</summary>
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
        {
            double angle = Vector3d.VectorAngle(startDirection, endDirection);
            if (angle == RhinoMath.UnsetValue) return Identity;
            var axis = Vector3d.CrossProduct(startDirection, endDirection);
            if (axis.Length <= RhinoMath.ZeroTolerance * startDirection.Length * endDirection.Length)
            {
                if (angle < Math.PI / 2) return Identity;
                axis = new Plane(Point3d.Origin, startDirection).XAxis; // any axis perpendicular to the start
            }
            return Rotation(angle, axis, rotationCenter);
        }

        /// <summary>Maps plane0's frame onto plane1's frame (plane0 coordinates become plane1 coordinates).</summary>
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            Vector3d[] a = { plane0.XAxis, plane0.YAxis, plane0.ZAxis }, b = { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
            var r = new double[3, 3];
            for (int i = 0; i < 3; i++)
            {
                double[] bi = { b[i].X, b[i].Y, b[i].Z }, ai = { a[i].X, a[i].Y, a[i].Z };
                for (int row = 0; row < 3; row++)
                    for (int col = 0; col < 3; col++) r[row, col] += bi[row] * ai[col];
            }
            return Linear(r, new Vector3d(plane1.Origin) - Apply(r, new Vector3d(plane0.Origin)));
        }

        /// <summary>Orthogonal projection onto a plane.</summary>
        public static Transform PlanarProjection(Plane plane)
        {
            var n = plane.ZAxis;
            n.Unitize();
            double[] v = { n.X, n.Y, n.Z };
            var r = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++) r[i, j] = (i == j ? 1 : 0) - v[i] * v[j];
            return Linear(r, (new Vector3d(plane.Origin) * n) * n);
        }

        /// <summary>Inverse by Gauss-Jordan elimination; false when the matrix is singular.</summary>
        public bool TryGetInverse(out Transform inverseTransform)
        {
            var a = ToArray();
            var inv = new double[4, 4];
            for (int i = 0; i < 4; i++) inv[i, i] = 1;
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
                if (Math.Abs(a[pivot, col]) < 1e-300) { inverseTransform = default; return false; }
                for (int k = 0; k < 4; k++)
                {
                    (a[col, k], a[pivot, k]) = (a[pivot, k], a[col, k]);
                    (inv[col, k], inv[pivot, k]) = (inv[pivot, k], inv[col, k]);
                }
                double d = a[col, col];
                for (int k = 0; k < 4; k++) { a[col, k] /= d; inv[col, k] /= d; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == col || a[r, col] == 0) continue;
                    double f = a[r, col];
                    for (int k = 0; k < 4; k++) { a[r, k] -= f * a[col, k]; inv[r, k] -= f * inv[col, k]; }
                }
            }
            inverseTransform = FromArray(inv);
            return true;
        }

        public static Transform operator *(Transform a, Transform b)
        {
            double[,] x = a.ToArray(), y = b.ToArray(), m = new double[4, 4];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++) m[i, j] += x[i, k] * y[k, j];
            return FromArray(m);
        }

        public static Point3d operator *(Transform m, Point3d p)
        {
            p.Transform(m);
            return p;
        }

        public override string ToString()
        {
            var m = ToArray();
            return string.Format(CultureInfo.InvariantCulture, "R0=({0},{1},{2},{3}), R1=({4},{5},{6},{7}), R2=({8},{9},{10},{11}), R3=({12},{13},{14},{15})",
                m[0, 0], m[0, 1], m[0, 2], m[0, 3], m[1, 0], m[1, 1], m[1, 2], m[1, 3], m[2, 0], m[2, 1], m[2, 2], m[2, 3], m[3, 0], m[3, 1], m[3, 2], m[3, 3]);
        }

        private static Vector3d Apply(double[,] r, Vector3d v) => new Vector3d(
            r[0, 0] * v.X + r[0, 1] * v.Y + r[0, 2] * v.Z,
            r[1, 0] * v.X + r[1, 1] * v.Y + r[1, 2] * v.Z,
            r[2, 0] * v.X + r[2, 1] * v.Y + r[2, 2] * v.Z);

        /// <summary>An affine matrix from its 3x3 linear part and its translation.</summary>
        private static Transform Linear(double[,] r, Vector3d t) => FromArray(new double[,]
        {
            { r[0, 0], r[0, 1], r[0, 2], t.X },
            { r[1, 0], r[1, 1], r[1, 2], t.Y },
            { r[2, 0], r[2, 1], r[2, 2], t.Z },
            { 0, 0, 0, 1 },
        });

        private double[,] ToArray() => new double[,]
        {
            { M00, M01, M02, M03 }, { M10, M11, M12, M13 }, { M20, M21, M22, M23 }, { M30, M31, M32, M33 },
        };

        private static Transform FromArray(double[,] m) => new Transform
        {
            M00 = m[0, 0], M01 = m[0, 1], M02 = m[0, 2], M03 = m[0, 3],
            M10 = m[1, 0], M11 = m[1, 1], M12 = m[1, 2], M13 = m[1, 3],
            M20 = m[2, 0], M21 = m[2, 1], M22 = m[2, 2], M23 = m[2, 3],
            M30 = m[3, 0], M31 = m[3, 1], M32 = m[3, 2], M33 = m[3, 3],
        };
    }
}
