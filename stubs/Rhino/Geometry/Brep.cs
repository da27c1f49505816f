// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds Surface, NurbsSurface, Brep, BrepFace, BrepVertex (plain containers).
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public abstract partial class Surface : GeometryBase
    {
        public abstract NurbsSurface ToNurbsSurface();

        /// <summary>A one-face Brep holding a copy of this surface.</summary>
        public Brep ToBrep()
        {
            var brep = new Brep();
            brep.AddFace(ToNurbsSurface());
            return brep;
        }
    }

    /// <summary>A surface kept as its grid of control points (CountU x CountV).</summary>
    public partial class NurbsSurface : Surface
    {
        internal NurbsSurface(ControlPoint[,] points) { Points = new NurbsSurfacePointList(points); }

        public NurbsSurfacePointList Points { get; }

        /// <summary>The bilinear surface through four corners (in order around the boundary).</summary>
        public static NurbsSurface CreateFromCorners(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4) =>
            new NurbsSurface(new[,]
            {
                { new ControlPoint(corner1, 1), new ControlPoint(corner4, 1) },
                { new ControlPoint(corner2, 1), new ControlPoint(corner3, 1) },
            });

        public override NurbsSurface ToNurbsSurface() => (NurbsSurface)Duplicate();
        public override GeometryBase Duplicate() => new NurbsSurface((ControlPoint[,])Points.Items.Clone());
        internal override IEnumerable<Point3d> BoxPoints() => Points.Items.Cast<ControlPoint>().Select(cp => cp.Location);

        public override bool Transform(Transform xform)
        {
            for (int u = 0; u < Points.CountU; u++)
                for (int v = 0; v < Points.CountV; v++)
                {
                    var cp = Points.Items[u, v];
                    var p = cp.Location;
                    p.Transform(xform);
                    Points.Items[u, v] = new ControlPoint(p, cp.Weight);
                }
            return true;
        }

        /// <summary>The four corner control points.</summary>
        internal IEnumerable<Point3d> Corners()
        {
            int u = Points.CountU - 1, v = Points.CountV - 1;
            return new[] { Points.Items[0, 0], Points.Items[u, 0], Points.Items[u, v], Points.Items[0, v] }.Select(cp => cp.Location);
        }

        /// <summary>
        /// The surface spanned by a network of two curves in one direction and two in the other, each pair on opposite sides
        /// of the boundary: the Coons patch of the four edges (bilinear for straight edges), kept as a degree-1 grid.
        /// error: 0 success, 1 the curves do not close into a four-sided boundary within edgeTolerance, 3 another count of curves.
        /// </summary>
        public static NurbsSurface CreateNetworkSurface(IEnumerable<Curve> uCurves, int uContinuityStart, int uContinuityEnd,
            IEnumerable<Curve> vCurves, int vContinuityStart, int vContinuityEnd, double edgeTolerance, double interiorTolerance,
            double angleTolerance, out int error)
        {
            var u = uCurves?.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList() ?? new List<Curve>();
            var v = vCurves?.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList() ?? new List<Curve>();
            error = 3;
            if (u.Count != 2 || v.Count != 2) return null;
            error = 1;
            // Orient u1 like u0, then find the v curve running from u0's start to u1's start, and the one between the ends.
            if (u[1].PointAtStart.DistanceTo(u[0].PointAtStart) + u[1].PointAtEnd.DistanceTo(u[0].PointAtEnd) >
                u[1].PointAtEnd.DistanceTo(u[0].PointAtStart) + u[1].PointAtStart.DistanceTo(u[0].PointAtEnd)) u[1].Reverse();
            Point3d p00 = u[0].PointAtStart, p10 = u[0].PointAtEnd, p01 = u[1].PointAtStart, p11 = u[1].PointAtEnd;
            double Gap(Curve c, Point3d a, Point3d b) => System.Math.Max(c.PointAtStart.DistanceTo(a), c.PointAtEnd.DistanceTo(b));
            double tol = System.Math.Max(edgeTolerance, RhinoMath.ZeroTolerance);
            Curve v0 = null, v1 = null;
            foreach (var c in v)
            {
                if (System.Math.Min(Gap(c, p00, p01), Gap(c, p01, p00)) <= tol) { if (Gap(c, p00, p01) > tol) c.Reverse(); v0 = c; }
                else if (System.Math.Min(Gap(c, p10, p11), Gap(c, p11, p10)) <= tol) { if (Gap(c, p10, p11) > tol) c.Reverse(); v1 = c; }
            }
            if (v0 == null || v1 == null) return null;
            int nu = System.Math.Max(1, System.Math.Max(u[0].SpanCount, u[1].SpanCount));
            int nv = System.Math.Max(1, System.Math.Max(v0.SpanCount, v1.SpanCount));
            Point3d At(Curve c, double s) { c.NormalizedLengthParameter(System.Math.Max(0, System.Math.Min(1, s)), out double t); return c.PointAt(t); }
            var grid = new ControlPoint[nu + 1, nv + 1];
            for (int i = 0; i <= nu; i++)
                for (int j = 0; j <= nv; j++)
                {
                    double s = (double)i / nu, t = (double)j / nv;
                    var ruledU = (1 - t) * new Vector3d(At(u[0], s)) + t * new Vector3d(At(u[1], s));
                    var ruledV = (1 - s) * new Vector3d(At(v0, t)) + s * new Vector3d(At(v1, t));
                    var corners = (1 - s) * (1 - t) * new Vector3d(p00) + s * (1 - t) * new Vector3d(p10) + (1 - s) * t * new Vector3d(p01) + s * t * new Vector3d(p11);
                    grid[i, j] = new ControlPoint(new Point3d(ruledU + ruledV - corners), 1);
                }
            error = 0;
            return new NurbsSurface(grid);
        }
    }

    public partial class BrepFace : Surface
    {
        internal readonly NurbsSurface Surface;
        internal BrepFace(NurbsSurface surface) { Surface = surface; }

        public Surface DuplicateSurface() => Surface.ToNurbsSurface();
        public override NurbsSurface ToNurbsSurface() => Surface.ToNurbsSurface();
        public override GeometryBase Duplicate() => new BrepFace(Surface.ToNurbsSurface()) { TrimLoops = TrimLoops };
        public override bool Transform(Transform xform) => Surface.Transform(xform);
        internal override IEnumerable<Point3d> BoxPoints() => Surface.BoxPoints();
    }

    public class BrepVertex : Point
    {
        internal BrepVertex(Point3d location) : base(location) { }
    }

    public partial class Brep : GeometryBase
    {
        public BrepFaceList Faces { get; } = new BrepFaceList();
        public BrepVertexList Vertices { get; } = new BrepVertexList();

        public override bool IsValid => Faces.Count > 0;
        internal override IEnumerable<Point3d> BoxPoints() => Faces.SelectMany(f => f.Surface.BoxPoints());

        public override GeometryBase Duplicate() => DuplicateBrep();

        public Brep DuplicateBrep()
        {
            var copy = new Brep();
            foreach (var f in Faces) copy.Faces.Items.Add((BrepFace)f.Duplicate());
            foreach (var v in Vertices) copy.Vertices.Items.Add(new BrepVertex(v.Location));
            return copy;
        }

        public override bool Transform(Transform xform)
        {
            foreach (var f in Faces) f.Transform(xform);
            foreach (var v in Vertices) v.Transform(xform);
            return true;
        }

        /// <summary>One bilinear face per mesh face (a triangle as a quad with two equal corners); the mesh's used vertices become the Brep's.</summary>
        public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles)
        {
            if (mesh == null || !mesh.IsValid) return null;
            var v = mesh.Vertices.Items;
            var brep = new Brep();
            foreach (var f in mesh.Faces)
                brep.Faces.Items.Add(new BrepFace(NurbsSurface.CreateFromCorners(v[f.A], v[f.B], v[f.C], v[f.D])));
            foreach (int i in mesh.Faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D }).Distinct().OrderBy(i => i))
                brep.AddVertex(v[i], 0);
            return brep;
        }

        /// <summary>Puts all the faces into one Brep, merging vertices closer than the tolerance.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var breps = brepsToJoin?.Where(b => b != null).ToList();
            if (breps == null || breps.Count == 0) return null;
            var joined = new Brep();
            foreach (var b in breps)
            {
                foreach (var f in b.Faces) joined.Faces.Items.Add((BrepFace)f.Duplicate());
                foreach (var vertex in b.Vertices) joined.AddVertex(vertex.Location, tolerance);
            }
            return new[] { joined };
        }

        internal void AddFace(NurbsSurface surface)
        {
            Faces.Items.Add(new BrepFace(surface));
            foreach (var corner in surface.Corners()) AddVertex(corner, 0);
        }

        private void AddVertex(Point3d location, double tolerance)
        {
            if (!Vertices.Items.Any(v => v.Location.DistanceTo(location) <= tolerance)) Vertices.Items.Add(new BrepVertex(location));
        }
    }
}
