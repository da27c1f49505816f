/*
 * Turns a camera orientation given as heading, pitch and roll in degrees into a forward direction,
 * an up vector and a plane at the world origin. SolveInstance reads the Camera vector as X =
 * heading, Y = pitch and Z = roll, together with a North reference. OrientationToPlane then
 * applies three rotations in turn, using small double[] vector helpers, and converts the results
 * back to RhinoCommon types. Heading spins North clockwise about world Z, pitch tilts that
 * direction about a horizontal axis, and roll turns the side vector about the tilted forward
 * direction.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace StreetDataInsight
{
    public class Camera_to_Direction : GH_Component
    {
        public Camera_to_Direction()
          : base("Camera | Camera to Direction",
                "Camera to Direction",
                "Converts camera relative angles (Heading, Pitch, Roll) to Cartesian vectors.",
                "StreetDataInsight", "10 | Utilities")
        {
        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddVectorParameter("Camera", "Camera", "Camera orientation as Vector (Heading, Pitch, Roll).", GH_ParamAccess.item);
            // Camera is optional for the component, yet SolveInstance returns before setting any
            // output when it has no value, so the outputs stay empty until a vector arrives.
            pManager[0].Optional = true;
            // When North is not connected the world Y axis is used, so a heading of 0 faces +Y.
            pManager.AddVectorParameter("North", "North", "North reference vector.", GH_ParamAccess.item, Vector3d.YAxis);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddVectorParameter("Forward", "Fwd", "Camera direction vector.", GH_ParamAccess.item);
            pManager.AddPlaneParameter("Plane", "Pln", "Camera orientation plane.", GH_ParamAccess.item);
            pManager.AddVectorParameter("Up", "Up", "Camera up vector.", GH_ParamAccess.item);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Vector3d inVec = Vector3d.Zero;
            Vector3d north = Vector3d.Zero;
            if (!DA.GetData(0, ref inVec)) return;
            if (!DA.GetData(1, ref north)) return;
            // The input vector only carries three angles in degrees; its length and direction mean
            // nothing here.
            double heading = inVec.X;
            double pitch = inVec.Y;
            double roll = inVec.Z;
            OrientationToPlane(north, heading, pitch, roll, out Vector3d dir, out Plane plane, out Vector3d up);
            DA.SetData(0, dir);
            DA.SetData(1, plane);
            DA.SetData(2, up);
        }
        #region Helper Methods
        /// <summary>
        /// These helpers all assume three-element arrays and index 0 to 2 directly.
        /// </summary>
        private double VecDot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        private double[] VecCross(double[] a, double[] b) => new double[] {
            a[1] * b[2] - a[2] * b[1],
            a[2] * b[0] - a[0] * b[2],
            a[0] * b[1] - a[1] * b[0]
        };
        private double VecNorm(double[] v) => System.Math.Sqrt(VecDot(v, v));
        /// <summary>
        /// A zero-length vector comes back as a new zero array instead of dividing by zero, so
        /// later cross products can also be zero; the 1e-8 checks in OrientationToPlane catch that
        /// case.
        /// </summary>
        private double[] VecNormalize(double[] v)
        {
            double n = VecNorm(v);
            return (n == 0) ? new double[3] : new double[] { v[0] / n, v[1] / n, v[2] / n };
        }
        /// <summary>
        /// Builds the Rodrigues matrix for a right-handed rotation of angleDeg degrees about the
        /// normalised axis. A zero axis leaves only cos(angle) on the diagonal, which scales rather
        /// than rotates.
        /// </summary>
        private double[][] RotAxis(double angleDeg, double[] axis)
        {
            double a = angleDeg * System.Math.PI / 180.0;
            double c = System.Math.Cos(a);
            double s = System.Math.Sin(a);
            double[] k = VecNormalize(axis);
            double kx = k[0], ky = k[1], kz = k[2];
            return new double[][] {
                new double[] {
                    c + (1 - c) * kx * kx,
                    (1 - c) * kx * ky - s * kz,
                    (1 - c) * kx * kz + s * ky },
                new double[] {
                    (1 - c) * ky * kx + s * kz,
                    c + (1 - c) * ky * ky,
                    (1 - c) * ky * kz - s * kx },
                new double[] {
                    (1 - c) * kz * kx - s * ky,
                    (1 - c) * kz * ky + s * kx,
                    c + (1 - c) * kz * kz }
            };
        }
        private double[] MatVec(double[][] M, double[] v) => new double[] {
            M[0][0] * v[0] + M[0][1] * v[1] + M[0][2] * v[2],
            M[1][0] * v[0] + M[1][1] * v[1] + M[1][2] * v[2],
            M[2][0] * v[0] + M[2][1] * v[1] + M[2][2] * v[2]
        };
        /// <summary>
        /// Counterclockwise rotation about world Z seen from above: with RotZ(-90), c = 0 and s =
        /// -1, so (0,1,0) maps to (1,0,0).
        /// </summary>
        private double[][] RotZ(double angleDeg)
        {
            double a = angleDeg * System.Math.PI / 180.0;
            double c = System.Math.Cos(a);
            double s = System.Math.Sin(a);
            return new double[][] {
                new double[] { c, -s, 0 },
                new double[] { s, c, 0 },
                new double[] { 0, 0, 1 }
            };
        }
        private void OrientationToPlane(Vector3d north, double heading, double pitch, double roll, out Vector3d direction, out Plane plane, out Vector3d up)
        {
            double[] nVec = { north.X, north.Y, north.Z };
            // The heading is negated so that positive headings turn clockwise from North: with
            // North = (0,1,0) and heading 90 the horizontal direction becomes (1,0,0).
            double[][] R0 = RotZ(-heading);
            double[] dirHoriz = MatVec(R0, nVec);
            dirHoriz = VecNormalize(dirHoriz);
            double[] globalUp = { 0, 0, 1 };
            // The pitch axis is perpendicular to both the forward direction and world Z. For
            // forward (1,0,0) it is (0,-1,0), and rotating by +pitch about it lifts the forward
            // vector, so pitch 90 gives (0,0,1). If North is vertical the cross product vanishes
            // and world X is used instead.
            double[] axis1 = VecCross(dirHoriz, globalUp);
            if (VecNorm(axis1) < 1e-8) axis1 = new double[] { 1, 0, 0 };
            axis1 = VecNormalize(axis1);
            double[][] R1 = RotAxis(pitch, axis1);
            double[] dirTemp = MatVec(R1, dirHoriz);
            dirTemp = VecNormalize(dirTemp);
            // globalUp × forward is a horizontal side vector; for forward (1,0,0) it is (0,1,0).
            // When the camera looks straight up or down this product is zero, so world Y is
            // substituted.
            double[] rightTemp = VecCross(globalUp, dirTemp);
            if (VecNorm(rightTemp) < 1e-8) rightTemp = new double[] { 0, 1, 0 };
            rightTemp = VecNormalize(rightTemp);
            // Roll turns the side vector about the pitched forward direction by -roll degrees; the
            // forward vector itself is not changed.
            double[][] R2 = RotAxis(-roll, dirTemp);
            rightTemp = MatVec(R2, rightTemp);
            rightTemp = VecNormalize(rightTemp);
            // forward × side rebuilds an up vector perpendicular to both, e.g. (1,0,0) × (0,1,0) =
            // (0,0,1). Because side = up × forward, the plane normal (X × Y) comes out equal to
            // the forward direction.
            double[] tangent = VecCross(dirTemp, rightTemp);
            tangent = VecNormalize(tangent);
            Vector3d tangentRight = new Vector3d(rightTemp[0], rightTemp[1], rightTemp[2]);
            Vector3d tangentUp = new Vector3d(tangent[0], tangent[1], tangent[2]);
            Point3d origin = new Point3d(0, 0, 0);
            // The plane always sits at the world origin; only its axes carry the orientation.
            plane = new Plane(origin, tangentRight, tangentUp);
            direction = new Vector3d(dirTemp[0], dirTemp[1], dirTemp[2]);
            up = tangentUp;
        }
        #endregion
        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.Camera2Dir;
        public override System.Guid ComponentGuid => new System.Guid("D9B4E5EF-1569-4E8C-B9C4-B7154B448CB6");
    }
}
