// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds Polyline.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>An ordered list of points joined by straight segments.</summary>
    public partial class Polyline : List<Point3d>
    {
        /// <summary>
        /// Unlike RhinoCommon, where Polyline derives from Point3dList, this stub derives straight
        /// from List&lt;Point3d&gt;.
        /// </summary>
        public Polyline() { }
        public Polyline(IEnumerable<Point3d> collection) : base(collection) { }

        /// <summary>Start equals end; polylines with fewer than 4 points are never closed.</summary>
        public bool IsClosed => Count >= 4 && this[0] == this[Count - 1];

        public double Length
        {
            get
            {
                double length = 0;
                for (int i = 1; i < Count; i++) length += this[i - 1].DistanceTo(this[i]);
                return length;
            }
        }

        public bool Transform(Transform xform)
        {
            for (int i = 0; i < Count; i++)
            {
                var p = this[i];
                p.Transform(xform);
                this[i] = p;
            }
            return true;
        }

        public Curve ToPolylineCurve() => new PolylineCurve(this);
        public NurbsCurve ToNurbsCurve() => ToPolylineCurve().ToNurbsCurve();


        /// <summary>At least two points and no segment of zero length.</summary>
        public bool IsValid
        {
            get
            {
                if (Count < 2) return false;
                for (int i = 1; i < Count; i++)
                    if (!this[i].IsValid || this[i - 1] == this[i]) return false;
                return this[0].IsValid;
            }
        }

        /// <summary>
        /// Removes the vertices that lie within tolerance of the polyline simplified without them (Douglas-Peucker), keeping
        /// the ends, so a closed polyline stays closed. Returns the number of vertices removed.
        /// </summary>
        public int ReduceSegments(double tolerance)
        {
            if (Count < 3) return 0;
            var keep = new bool[Count];
            keep[0] = keep[Count - 1] = true;
            // A closed polyline is split at the vertex farthest from its start, so both halves have distinct ends.
            int split = 0;
            if (this[0] == this[Count - 1])
            {
                for (int i = 1; i < Count - 1; i++) if (this[i].DistanceTo(this[0]) > this[split].DistanceTo(this[0])) split = i;
                keep[split] = true;
            }
            var spans = new Stack<(int, int)>();
            if (split > 0) { spans.Push((0, split)); spans.Push((split, Count - 1)); } else spans.Push((0, Count - 1));
            while (spans.Count > 0)
            {
                var (a, b) = spans.Pop();
                int far = -1;
                double farthest = tolerance;
                for (int i = a + 1; i < b; i++)
                {
                    double d = DistanceToSegment(this[i], this[a], this[b]);
                    if (d > farthest) { farthest = d; far = i; }
                }
                if (far < 0) continue;
                keep[far] = true;
                spans.Push((a, far));
                spans.Push((far, b));
            }
            var kept = new List<Point3d>();
            for (int i = 0; i < Count; i++) if (keep[i]) kept.Add(this[i]);
            int removed = Count - kept.Count;
            Clear();
            AddRange(kept);
            return removed;
        }

        private static double DistanceToSegment(Point3d q, Point3d a, Point3d b)
        {
            var d = b - a;
            double l2 = d * d;
            double f = l2 > 0 ? System.Math.Max(0, System.Math.Min(1, ((q - a) * d) / l2)) : 0;
            return q.DistanceTo(a + f * d);
        }
    }
}
