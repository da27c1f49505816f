// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers (the Make2D components). Holds
// Circle, CurveSimplifyOptions, BrepEdge and the Brep/mesh edge lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    [Flags]
    public enum CurveSimplifyOptions { None = 0, RebuildLines = 2, AdjustG1 = 16, Merge = 64 }

    /// <summary>A circle: a plane (its centre at the origin) and a radius.</summary>
    public struct Circle
    {
        public Circle(Plane plane, double radius)
        {
            Plane = plane;
            Radius = radius;
        }

        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        public bool IsValid => Plane.IsValid && RhinoMath.IsValidDouble(Radius) && Radius > 0;
        public static Circle Unset => new Circle(Plane.Unset, RhinoMath.UnsetValue);

        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
    }

    /// <summary>An edge of a Brep: a boundary side of one of its faces.</summary>
    public class BrepEdge
    {
        private readonly Point3d[] points;
        internal BrepEdge(IEnumerable<Point3d> points) { this.points = points.ToArray(); }

        public Curve DuplicateCurve() => points.Length == 2 ? new LineCurve(points[0], points[1]) : (Curve)new PolylineCurve(points);
        internal int FaceCount = 1;
        internal Point3d PointAtStart => points[0];
        internal Point3d PointAtEnd => points[points.Length - 1];
    }
}

namespace Rhino.Geometry.Collections
{
    /// <summary>The edges of a Brep: the four sides of each face's control net, a side shared by two faces once.</summary>
    public class BrepEdgeList : IEnumerable<BrepEdge>
    {
        private readonly List<BrepEdge> edges = new List<BrepEdge>();

        internal BrepEdgeList(Brep brep)
        {
            foreach (var face in brep.Faces)
            {
                var net = face.Surface.Points;
                int u = net.CountU - 1, v = net.CountV - 1;
                var sides = new[]
                {
                    Enumerable.Range(0, u + 1).Select(i => net.Items[i, 0].Location),
                    Enumerable.Range(0, v + 1).Select(j => net.Items[u, j].Location),
                    Enumerable.Range(0, u + 1).Select(i => net.Items[u - i, v].Location),
                    Enumerable.Range(0, v + 1).Select(j => net.Items[0, v - j].Location),
                };
                foreach (var side in sides)
                {
                    var edge = new BrepEdge(side);
                    if (edge.PointAtStart == edge.PointAtEnd) continue;
                    var same = edges.FirstOrDefault(e => (e.PointAtStart == edge.PointAtStart && e.PointAtEnd == edge.PointAtEnd) ||
                                                         (e.PointAtStart == edge.PointAtEnd && e.PointAtEnd == edge.PointAtStart));
                    if (same != null) same.FaceCount++;
                    else edges.Add(edge);
                }
            }
        }

        public int Count => edges.Count;
        public BrepEdge this[int index] => edges[index];
        public IEnumerator<BrepEdge> GetEnumerator() => edges.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The edges of a mesh: each pair of neighbouring face corners once.</summary>
    public class MeshTopologyEdgeList
    {
        private readonly List<Line> lines = new List<Line>();
        private readonly List<int> faceCounts = new List<int>();

        internal MeshTopologyEdgeList(Mesh mesh)
        {
            var seen = new Dictionary<long, int>();
            var v = mesh.Vertices.Items;
            foreach (var f in mesh.Faces)
            {
                var corners = f.IsTriangle ? new[] { f.A, f.B, f.C } : new[] { f.A, f.B, f.C, f.D };
                for (int i = 0; i < corners.Length; i++)
                {
                    int a = corners[i], b = corners[(i + 1) % corners.Length];
                    if (a == b) continue;
                    long key = (long)Math.Min(a, b) << 32 | (uint)Math.Max(a, b);
                    if (seen.TryGetValue(key, out int index)) { faceCounts[index]++; continue; }
                    seen[key] = lines.Count;
                    lines.Add(new Line(v[a], v[b]));
                    faceCounts.Add(1);
                }
            }
        }

        public int Count => lines.Count;
        public Line EdgeLine(int topologyEdgeIndex) => lines[topologyEdgeIndex];
        internal int FaceCount(int topologyEdgeIndex) => faceCounts[topologyEdgeIndex];
    }
}
