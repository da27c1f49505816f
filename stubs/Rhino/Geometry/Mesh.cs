// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds Mesh, MeshFace and MeshingParameters.
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    /// <summary>Triangle (C == D) or quad face of a mesh, by vertex index.</summary>
    public partial struct MeshFace
    {
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }

        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsTriangle => C == D;

        internal bool IsIn(int vertexCount) => A >= 0 && B >= 0 && C >= 0 && D >= 0 && A < vertexCount && B < vertexCount && C < vertexCount && D < vertexCount;
    }

    public class MeshingParameters
    {
        public static MeshingParameters Default => new MeshingParameters();
    }

    public partial class Mesh : GeometryBase
    {
        public Mesh() { Normals = new MeshVertexNormalList(this); Vertices.Owner = this; Faces.Owner = this; }

        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public MeshVertexNormalList Normals { get; }

        public override bool IsValid => Vertices.Count > 0 && Faces.Count > 0 && Faces.All(f => f.IsIn(Vertices.Count));
        internal override IEnumerable<Point3d> BoxPoints() => Vertices.Items;

        public override GeometryBase Duplicate() => DuplicateMesh();

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.Append(this);
            return copy;
        }

        /// <summary>Adds the other mesh's vertices, faces (re-indexed) and normals.</summary>
        public void Append(Mesh other)
        {
            if (other == null) return;
            int offset = Vertices.Count;
            bool normals = Normals.Items.Count == offset && other.Normals.Items.Count == other.Vertices.Count;
            Vertices.Items.AddRange(other.Vertices.Items);
            foreach (var f in other.Faces.Items) Faces.Items.Add(new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset));
            if (normals) Normals.Items.AddRange(other.Normals.Items);
            else Normals.Items.Clear();
        }

        /// <summary>Drops faces with bad indices and vertices no face uses.</summary>
        public bool Compact()
        {
            var faces = Faces.Items.Where(f => f.IsIn(Vertices.Count)).ToList();
            var used = faces.SelectMany(f => new[] { f.A, f.B, f.C, f.D }).Distinct().OrderBy(i => i).ToList();
            var map = new Dictionary<int, int>();
            for (int i = 0; i < used.Count; i++) map[used[i]] = i;
            bool normals = Normals.Items.Count == Vertices.Count;
            var vertices = used.Select(i => Vertices.Items[i]).ToList();
            var vertexNormals = normals ? used.Select(i => Normals.Items[i]).ToList() : new List<Vector3d>();
            Vertices.Items.Clear(); Vertices.Items.AddRange(vertices);
            Normals.Items.Clear(); Normals.Items.AddRange(vertexNormals);
            Faces.Items.Clear();
            Faces.Items.AddRange(faces.Select(f => new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D])));
            return true;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Items.Count; i++)
            {
                var p = Vertices.Items[i];
                p.Transform(xform);
                Vertices.Items[i] = p;
            }
            if (Normals.Items.Count > 0) Normals.ComputeNormals();
            return true;
        }

        /// <summary>One mesh per Brep face: the face's control net as quads (a quad with two equal corners becomes a triangle).</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null) return null;
            var meshes = new List<Mesh>();
            foreach (var face in brep.Faces)
            {
                if (face.TrimLoops != null) { meshes.Add(FromTrimmedFace(face)); continue; }
                // Untrimmed faces are meshed from their NURBS control points, and
                // meshingParameters is ignored. RhinoCommon instead tessellates the surface itself
                // to the settings those parameters hold, so a curved face gives a mesh on the
                // surface rather than this net through its control points.
                var net = face.ToNurbsSurface().Points;
                var mesh = new Mesh();
                for (int u = 0; u < net.CountU; u++)
                    for (int v = 0; v < net.CountV; v++)
                    {
                        var p = net.GetControlPoint(u, v).Location;
                        mesh.Vertices.Add(p.X, p.Y, p.Z);
                    }
                for (int u = 0; u < net.CountU - 1; u++)
                    for (int v = 0; v < net.CountV - 1; v++)
                    {
                        var quad = new[] { u * net.CountV + v, (u + 1) * net.CountV + v, (u + 1) * net.CountV + v + 1, u * net.CountV + v + 1 };
                        var distinct = quad.Where((index, k) => mesh.Vertices.Items[index] != mesh.Vertices.Items[quad[(k + 1) % 4]]).ToArray();
                        if (distinct.Length == 4) mesh.Faces.AddFace(quad[0], quad[1], quad[2], quad[3]);
                        else if (distinct.Length == 3) mesh.Faces.AddFace(distinct[0], distinct[1], distinct[2]);
                    }
                meshes.Add(mesh);
            }
            return meshes.ToArray();
        }

        /// <summary>
        /// Every access builds a new edge list by scanning all faces. RhinoCommon keeps the mesh's
        /// topology once built and does not rebuild it on each access.
        /// </summary>
        public Rhino.Geometry.Collections.MeshTopologyEdgeList TopologyEdges => new Rhino.Geometry.Collections.MeshTopologyEdgeList(this);
    }
}
