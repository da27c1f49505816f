// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers (the Make2D components). Holds
// the mesh's topology edges.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry.Collections
{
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
