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
