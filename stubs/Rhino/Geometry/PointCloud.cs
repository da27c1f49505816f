// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds PointCloud and
// PointCloudItem: points with optional normals, colours and hidden flags, kept in parallel lists.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.Geometry
{
    public class PointCloud : GeometryBase
    {
        internal readonly List<Point3d> points = new List<Point3d>();
        internal readonly List<Vector3d> normals = new List<Vector3d>();
        internal readonly List<Color> colors = new List<Color>();
        internal readonly List<bool> hidden = new List<bool>();

        public PointCloud() { }

        public int Count => points.Count;
        public bool ContainsNormals { get; internal set; }
        public bool ContainsColors { get; internal set; }
        public bool ContainsHiddenFlags => hidden.Any(h => h);
        public override bool IsValid => points.Count > 0;

        /// <summary>
        /// The item is made without checking the index. A bad index therefore fails only when a
        /// property of the item is read or written, and it throws the list's
        /// ArgumentOutOfRangeException. RhinoCommon's indexer checks the index itself and throws
        /// IndexOutOfRangeException.
        /// </summary>
        public PointCloudItem this[int index] => new PointCloudItem(this, index);

        public void Add(Point3d point) => Add(point, Vector3d.Zero, Color.Black, false, false);
        public void Add(Point3d point, Vector3d normal) => Add(point, normal, Color.Black, true, false);
        public void Add(Point3d point, Color color) => Add(point, Vector3d.Zero, color, false, true);
        public void Add(Point3d point, Vector3d normal, Color color) => Add(point, normal, color, true, true);

        public void AddRange(IEnumerable<Point3d> points) { foreach (var p in points) Add(p); }

        public void AddRange(IEnumerable<Point3d> points, IEnumerable<Color> colors)
        {
            using (var c = colors.GetEnumerator())
                foreach (var p in points) Add(p, c.MoveNext() ? c.Current : Color.Black);
        }

        private void Add(Point3d point, Vector3d normal, Color color, bool withNormal, bool withColor)
        {
            ContainsNormals |= withNormal;
            ContainsColors |= withColor;
            points.Add(point);
            normals.Add(normal);
            colors.Add(color);
            hidden.Add(false);
        }

        public override GeometryBase Duplicate()
        {
            var copy = new PointCloud { ContainsNormals = ContainsNormals, ContainsColors = ContainsColors };
            copy.points.AddRange(points);
            copy.normals.AddRange(normals);
            copy.colors.AddRange(colors);
            copy.hidden.AddRange(hidden);
            return copy;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                p.Transform(xform);
                points[i] = p;
                var n = normals[i];
                n.Transform(xform);
                normals[i] = n;
            }
            return true;
        }

        internal override IEnumerable<Point3d> BoxPoints() => points;
    }

    /// <summary>One point of a cloud, read and written through its owner.</summary>
    public class PointCloudItem
    {
        private readonly PointCloud cloud;
        private readonly int index;

        internal PointCloudItem(PointCloud cloud, int index) { this.cloud = cloud; this.index = index; }

        public Point3d Location { get => cloud.points[index]; set => cloud.points[index] = value; }
        public Vector3d Normal { get => cloud.normals[index]; set { cloud.normals[index] = value; cloud.ContainsNormals = true; } }
        public Color Color { get => cloud.colors[index]; set { cloud.colors[index] = value; cloud.ContainsColors = true; } }
        public bool Hidden { get => cloud.hidden[index]; set => cloud.hidden[index] = value; }
    }
}
