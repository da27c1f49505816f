// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds GeometryBase and Point.
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>Base of the geometry classes: duplicate, transform, bounding boxes.</summary>
    public abstract partial class GeometryBase
    {
        public virtual bool IsValid => true;
        public abstract GeometryBase Duplicate();
        public abstract bool Transform(Transform xform);

        /// <summary>World-aligned box of the geometry's points (control points for NURBS).</summary>
        public BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(BoxPoints());

        /// <summary>Box aligned to a plane, in that plane's coordinates (x along XAxis, y along YAxis, z along ZAxis).</summary>
        public BoundingBox GetBoundingBox(Plane plane)
        {
            var box = BoundingBox.Empty;
            foreach (var p in BoxPoints())
            {
                var d = p - plane.Origin;
                box.Union(new Point3d(d * plane.XAxis, d * plane.YAxis, d * plane.ZAxis));
            }
            return box;
        }

        internal abstract IEnumerable<Point3d> BoxPoints();
    }

    /// <summary>A point as a geometry object.</summary>
    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }

        public Point3d Location { get; set; }
        public override bool IsValid => Location.IsValid;
        public override GeometryBase Duplicate() => new Point(Location);

        public override bool Transform(Transform xform)
        {
            var p = Location;
            p.Transform(xform);
            Location = p;
            return true;
        }

        internal override IEnumerable<Point3d> BoxPoints() { yield return Location; }
    }
}
