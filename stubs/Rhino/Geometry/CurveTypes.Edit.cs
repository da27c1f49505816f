// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. More members of PolylineCurve,
// NurbsCurve and NurbsCurvePointList for the street geometry jobs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public partial class PolylineCurve
    {
        internal override bool SetEnd(Point3d point)
        {
            points[points.Length - 1] = point;
            return true;
        }
    }

    public partial class NurbsCurve
    {
        /// <summary>Periodic: closed, with its first degree control points repeated at the end.</summary>
        public bool IsPeriodic
        {
            get
            {
                int n = Points.Count;
                if (degree < 2 || n < 2 * degree || !IsClosed) return false;
                for (int i = 0; i < degree; i++)
                    if (Points[i].Location != Points[n - degree + i].Location) return false;
                return true;
            }
        }

        internal override bool SetEnd(Point3d point)
        {
            var cp = Points[Points.Count - 1];
            return Points.SetPoint(Points.Count - 1, point.X, point.Y, point.Z, cp.Weight);
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public partial class NurbsCurvePointList
    {
        public bool SetPoint(int index, Point3d point, double weight) => SetPoint(index, point.X, point.Y, point.Z, weight);
    }
}
