// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. More Mesh members for the street
// geometry jobs: vertex colours, texture coordinates, face normals, face centers, combining identical vertices, welding,
// unifying normals, meshing trimmed Brep faces and a short description.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public partial struct MeshFace
    {
        public bool IsQuad => C != D;
    }

    public partial class Mesh
    {
        private MeshVertexColorList vertexColors;
        private MeshTextureCoordinateList textureCoordinates;
        private MeshFaceNormalList faceNormals;

        public MeshVertexColorList VertexColors => vertexColors ?? (vertexColors = new MeshVertexColorList());
        public MeshTextureCoordinateList TextureCoordinates => textureCoordinates ?? (textureCoordinates = new MeshTextureCoordinateList());
        public MeshFaceNormalList FaceNormals => faceNormals ?? (faceNormals = new MeshFaceNormalList(this));

        /// <summary>Flips faces so that every face runs across each shared edge opposite to its neighbour; returns the number flipped.</summary>
        public int UnifyNormals()
        {
            var faces = Faces.Items;
            var byEdge = new Dictionary<long, List<int>>();
            for (int f = 0; f < faces.Count; f++)
                foreach (var e in FaceEdges(faces[f]))
                {
                    long key = EdgeKey(e.Item1, e.Item2);
                    if (!byEdge.TryGetValue(key, out var list)) byEdge[key] = list = new List<int>();
                    list.Add(f);
                }
            var done = new bool[faces.Count];
            int flipped = 0;
            for (int seed = 0; seed < faces.Count; seed++)
            {
                if (done[seed]) continue;
                done[seed] = true;
                var queue = new Queue<int>();
                queue.Enqueue(seed);
                while (queue.Count > 0)
                {
                    int f = queue.Dequeue();
                    foreach (var e in FaceEdges(faces[f]))
                        foreach (int g in byEdge[EdgeKey(e.Item1, e.Item2)])
                        {
                            if (done[g]) continue;
                            done[g] = true;
                            if (FaceEdges(faces[g]).Any(x => x.Item1 == e.Item1 && x.Item2 == e.Item2))
                            {
                                var h = faces[g];
                                faces[g] = h.IsTriangle ? new MeshFace(h.A, h.C, h.B, h.B) : new MeshFace(h.A, h.D, h.C, h.B);
                                flipped++;
                            }
                            queue.Enqueue(g);
                        }
                }
            }
            if (flipped > 0 && faceNormals != null && faceNormals.Items.Count > 0) faceNormals.ComputeFaceNormals();
            return flipped;
        }

        private static IEnumerable<Tuple<int, int>> FaceEdges(MeshFace f)
        {
            var c = f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D };
            for (int i = 0; i < c.Length; i++) yield return Tuple.Create(c[i], c[(i + 1) % c.Length]);
        }

        private static long EdgeKey(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

        /// <summary>Shares the vertices at one location (all of them for angles of 180 degrees or more) and recomputes the normals.</summary>
        public void Weld(double angleToleranceRadians)
        {
            // Rhino's Weld uses the angle to keep vertices apart along edges where face normals
            // differ by at least that much; this stub ignores angleToleranceRadians and merges
            // every coincident vertex before recomputing normals.
            Vertices.CombineIdentical(true, true);
            Normals.ComputeNormals();
        }

        /// <summary>Meshes a trimmed face: its region triangulated on each surface triangle (Clipper2), mapped to the world.</summary>
        internal static Mesh FromTrimmedFace(BrepFace face)
        {
            var mesh = new Mesh();
            var region = face.TrimLoops.Select(l => l.ToList()).ToList();
            if (face.TrimLoops.Count == 1 && face.TrimLoops[0].Length == 4 && face.Surface.Points.CountU == 2 && face.Surface.Points.CountV == 2)
            {
                foreach (var uv in face.TrimLoops[0])
                {
                    var p = face.PointAt(uv.X, uv.Y);
                    mesh.Vertices.Add(p.X, p.Y, p.Z);
                }
                mesh.Faces.AddFace(0, 1, 2, 3);
                return mesh;
            }
            foreach (var tri in face.Surface.Triangles())
            {
                var uvTri = new List<Point2d> { tri.Uv0, tri.Uv1, tri.Uv2 };
                if (PlanarRegions.SignedArea(uvTri) < 0) uvTri.Reverse();
                foreach (var t in PlanarRegions.Triangulate(PlanarRegions.Intersect(new[] { uvTri }, region)))
                {
                    int start = mesh.Vertices.Count;
                    foreach (var uv in t)
                    {
                        var p = face.PointAt(uv.X, uv.Y);
                        mesh.Vertices.Add(p.X, p.Y, p.Z);
                    }
                    mesh.Faces.AddFace(start, start + 1, start + 2);
                }
            }
            mesh.Vertices.CombineIdentical(true, true);
            return mesh;
        }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "Mesh ({0} vertices, {1} faces{2})", Vertices.Count, Faces.Count,
                textureCoordinates != null && textureCoordinates.Items.Count > 0 ? $", {textureCoordinates.Items.Count} texture coordinates" : "");
    }
}

namespace Rhino.Geometry.Collections
{
    public partial class MeshVertexList
    {
        internal Mesh Owner;
        public int Capacity { get => Items.Capacity; set => Items.Capacity = Math.Max(value, Items.Count); }
        public int Add(Point3d vertex) => Add(vertex.X, vertex.Y, vertex.Z);
        public int Add(Point3f vertex) => Add(vertex.X, vertex.Y, vertex.Z);

        /// <summary>Merges vertices at the same location (as single precision points, Rhino's storage) and re-indexes the faces; true if any merged.</summary>
        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            var mesh = Owner;
            if (mesh == null) return false;
            var map = new int[Items.Count];
            var keep = new List<Point3d>();
            var index = new Dictionary<Tuple<float, float, float>, int>();
            for (int i = 0; i < Items.Count; i++)
            {
                // Both arguments are ignored here, so vertices merge on position alone; in Rhino,
                // passing ignoreNormals false keeps coincident vertices with different normals
                // apart.
                var key = Tuple.Create((float)Items[i].X, (float)Items[i].Y, (float)Items[i].Z);
                if (!index.TryGetValue(key, out int k)) { k = keep.Count; index[key] = k; keep.Add(Items[i]); }
                map[i] = k;
            }
            if (keep.Count == Items.Count) return false;
            // Only positions and face indices are rewritten: vertex colours and texture
            // coordinates keep their old count and order, and normals are dropped. Rhino keeps
            // per-vertex data matched to the merged vertices.
            Items.Clear();
            Items.AddRange(keep);
            var faces = mesh.Faces.Items;
            for (int f = 0; f < faces.Count; f++) faces[f] = new MeshFace(map[faces[f].A], map[faces[f].B], map[faces[f].C], map[faces[f].D]);
            mesh.Normals.Items.Clear();
            return true;
        }
    }

    public partial class MeshFaceList
    {
        internal Mesh Owner;
        public int Capacity { get => Items.Capacity; set => Items.Capacity = Math.Max(value, Items.Count); }

        /// <summary>The average of the face's corners.</summary>
        public Point3d GetFaceCenter(int faceIndex)
        {
            var f = Items[faceIndex];
            var v = Owner.Vertices.Items;
            return f.IsTriangle ? (v[f.A] + v[f.B] + v[f.C]) / 3 : (v[f.A] + v[f.B] + v[f.C] + v[f.D]) / 4;
        }
    }

    public class MeshVertexColorList : IEnumerable<Color>
    {
        internal readonly List<Color> Items = new List<Color>();
        public int Add(Color color) { Items.Add(color); return Items.Count - 1; }
        public IEnumerator<Color> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshTextureCoordinateList : IEnumerable<Point2f>
    {
        internal readonly List<Point2f> Items = new List<Point2f>();
        public int Add(Point2f tc) { Items.Add(tc); return Items.Count - 1; }
        public Point2f this[int index] { get => Items[index]; set => Items[index] = value; }
        public IEnumerator<Point2f> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshFaceNormalList
    {
        private readonly Mesh mesh;
        internal readonly List<Vector3d> Items = new List<Vector3d>();
        internal MeshFaceNormalList(Mesh mesh) { this.mesh = mesh; }

        /// <summary>Unit normals: (B-A)x(C-A) for triangles, the diagonals' cross product for quads.</summary>
        public bool ComputeFaceNormals()
        {
            var v = mesh.Vertices.Items;
            Items.Clear();
            foreach (var f in mesh.Faces)
            {
                var n = !f.IsIn(v.Count) ? Vector3d.Zero : f.IsTriangle ? Vector3d.CrossProduct(v[f.B] - v[f.A], v[f.C] - v[f.A]) : Vector3d.CrossProduct(v[f.C] - v[f.A], v[f.D] - v[f.B]);
                n.Unitize();
                Items.Add(n);
            }
            return true;
        }
    }
}
