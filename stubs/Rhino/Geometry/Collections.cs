// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds the Rhino.Geometry.Collections point, vertex and face lists.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Collections
{
    public partial class NurbsCurvePointList : IEnumerable<ControlPoint>
    {
        internal readonly List<ControlPoint> Items;
        internal NurbsCurvePointList(IEnumerable<ControlPoint> points) { Items = points.ToList(); }

        public int Count => Items.Count;
        public ControlPoint this[int index] => Items[index];

        /// <summary>Sets the world location (x, y, z) and weight of a control point.</summary>
        public bool SetPoint(int index, double x, double y, double z, double weight)
        {
            if (index < 0 || index >= Items.Count) return false;
            Items[index] = new ControlPoint(new Point3d(x, y, z), weight);
            return true;
        }

        public Polyline ControlPolygon() => new Polyline(Items.Select(cp => cp.Location));

        public IEnumerator<ControlPoint> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NurbsSurfacePointList
    {
        internal readonly ControlPoint[,] Items;
        internal NurbsSurfacePointList(ControlPoint[,] points) { Items = points; }

        public int CountU => Items.GetLength(0);
        public int CountV => Items.GetLength(1);
        public ControlPoint GetControlPoint(int u, int v) => Items[u, v];

        public bool SetControlPoint(int u, int v, ControlPoint cp)
        {
            if (u < 0 || v < 0 || u >= CountU || v >= CountV) return false;
            Items[u, v] = cp;
            return true;
        }
    }

    /// <summary>Mesh vertices, kept in double precision and read as Point3f like Rhino's.</summary>
    public partial class MeshVertexList : IEnumerable<Point3f>
    {
        internal readonly List<Point3d> Items = new List<Point3d>();

        public int Count => Items.Count;
        public Point3f this[int index] => new Point3f((float)Items[index].X, (float)Items[index].Y, (float)Items[index].Z);

        public int Add(double x, double y, double z)
        {
            Items.Add(new Point3d(x, y, z));
            return Items.Count - 1;
        }

        /// <summary>Replaces a vertex (index == Count appends).</summary>
        public bool SetVertex(int index, Point3d vertex)
        {
            if (index == Items.Count) Items.Add(vertex);
            else if (index >= 0 && index < Items.Count) Items[index] = vertex;
            else return false;
            return true;
        }

        public IEnumerator<Point3f> GetEnumerator()
        {
            for (int i = 0; i < Items.Count; i++) yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshFaceList : IEnumerable<MeshFace>
    {
        internal readonly List<MeshFace> Items = new List<MeshFace>();

        public int Count => Items.Count;
        public MeshFace this[int index] => Items[index];

        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(vertex1, vertex2, vertex3, vertex3);

        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
        {
            Items.Add(new MeshFace(vertex1, vertex2, vertex3, vertex4));
            return Items.Count - 1;
        }

        public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList
    {
        private readonly Mesh mesh;
        internal readonly List<Vector3d> Items = new List<Vector3d>();
        internal MeshVertexNormalList(Mesh mesh) { this.mesh = mesh; }

        /// <summary>Vertex normals as the unit sum of the normals of the faces around each vertex.</summary>
        public bool ComputeNormals()
        {
            var v = mesh.Vertices.Items;
            var sums = new Vector3d[v.Count];
            foreach (var f in mesh.Faces)
            {
                if (!f.IsIn(v.Count)) continue;
                var n = f.IsTriangle ? Vector3d.CrossProduct(v[f.B] - v[f.A], v[f.C] - v[f.A]) : Vector3d.CrossProduct(v[f.C] - v[f.A], v[f.D] - v[f.B]);
                n.Unitize();
                foreach (int i in f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D }) sums[i] += n;
            }
            Items.Clear();
            foreach (var s in sums)
            {
                var n = s;
                n.Unitize();
                Items.Add(n);
            }
            // This stub always returns true, unlike RhinoCommon, whose ComputeNormals returns
            // false when it fails.
            return true;
        }
    }

    public class BrepVertexList : IEnumerable<BrepVertex>
    {
        internal readonly List<BrepVertex> Items = new List<BrepVertex>();

        public int Count => Items.Count;
        public IEnumerator<BrepVertex> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BrepFaceList : IEnumerable<BrepFace>
    {
        internal readonly List<BrepFace> Items = new List<BrepFace>();

        public int Count => Items.Count;
        public BrepFace this[int index] => Items[index];
        public IEnumerator<BrepFace> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
