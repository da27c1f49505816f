// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds Polyline.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>An ordered list of points joined by straight segments.</summary>
    public partial class Polyline : List<Point3d>
    {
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
    }
}
