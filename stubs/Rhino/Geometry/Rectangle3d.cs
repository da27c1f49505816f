// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Holds Rectangle3d.
using System;

namespace Rhino.Geometry
{
    /// <summary>A rectangle in a plane, spanning X 0..width and Y 0..height in plane coordinates.</summary>
    public struct Rectangle3d
    {
        private Interval x, y;

        public Rectangle3d(Plane plane, double width, double height)
        {
            Plane = plane;
            x = new Interval(0, width);
            y = new Interval(0, height);
        }

        public Rectangle3d(Plane plane, Interval width, Interval height)
        {
            Plane = plane;
            x = width;
            y = height;
        }

        public Plane Plane { get; set; }
        public double Width => Math.Abs(x.Length);
        public double Height => Math.Abs(y.Length);
        public static Rectangle3d Unset => new Rectangle3d { Plane = Plane.Unset, x = Interval.Unset, y = Interval.Unset };
        public bool IsValid => Plane.IsValid && x.IsValid && y.IsValid;
        public BoundingBox BoundingBox => BoundingBox.Of(ToPolyline());

        /// <summary>Corners counter-clockwise in the plane: 0 (x0,y0), 1 (x1,y0), 2 (x1,y1), 3 (x0,y1).</summary>
        public Point3d Corner(int index)
        {
            switch (index)
            {
                case 0: return Plane.PointAt(x.T0, y.T0);
                case 1: return Plane.PointAt(x.T1, y.T0);
                case 2: return Plane.PointAt(x.T1, y.T1);
                case 3: return Plane.PointAt(x.T0, y.T1);
                default: throw new IndexOutOfRangeException("Corner index must be 0..3.");
            }
        }

        /// <summary>The closed outline: five points, the first repeated at the end.</summary>
        public Polyline ToPolyline() => new Polyline(new[] { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) });
        public NurbsCurve ToNurbsCurve() => ToPolyline().ToNurbsCurve();

        /// <summary>The rectangle in a plane spanned by two corners, both projected onto the plane.</summary>
        public Rectangle3d(Plane plane, Point3d cornerA, Point3d cornerB)
        {
            Plane = plane;
            plane.ClosestParameter(cornerA, out double s0, out double t0);
            plane.ClosestParameter(cornerB, out double s1, out double t1);
            x = new Interval(Math.Min(s0, s1), Math.Max(s0, s1));
            y = new Interval(Math.Min(t0, t1), Math.Max(t0, t1));
        }

        public Point3d Center => Plane.PointAt(0.5 * (x.T0 + x.T1), 0.5 * (y.T0 + y.T1));
        public Interval X => x;
        public Interval Y => y;
    }
}
