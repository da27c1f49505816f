// Stand-in for RhinoCommon (Rhino 3D's API), written from StreetDataInsight's callers. Area error bounds and
// the areas and centroids of Breps and Brep faces (trimmed faces included) for the street geometry jobs.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public sealed partial class AreaMassProperties
    {
        /// <summary>A bound of the rounding error of Area.</summary>
        public double AreaError { get; private set; }

        /// <summary>Half the sum of the magnitudes of the cross terms, times the double precision epsilon.</summary>
        private static double PolygonAreaError(Plane plane, Point3d[] p)
        {
            double sum = 0;
            for (int i = 0; i < p.Length - 1; i++)
            {
                plane.ClosestParameter(p[i], out double x0, out double y0);
                plane.ClosestParameter(p[i + 1], out double x1, out double y1);
                sum += Math.Abs(x0 * y1) + Math.Abs(x1 * y0);
            }
            return sum / 2 * 2.220446049250313e-16 * p.Length;
        }

        /// <summary>Area and centroid of a Brep face: its trimmed region on each triangle of the surface.</summary>
        public static AreaMassProperties Compute(BrepFace surface)
        {
            if (surface == null) return null;
            var parts = surface.Pieces();
            double area = parts.Sum(t => t.Item1);
            if (!(area > 0)) return null;
            var c = Point3d.Origin;
            foreach (var t in parts) c += t.Item1 / area * t.Item2;
            return new AreaMassProperties(area) { Centroid = c, AreaError = area * 1e-12 };
        }

        /// <summary>Sum over the faces; null when the Brep has no area.</summary>
        public static AreaMassProperties Compute(Brep brep)
        {
            if (brep == null) return null;
            var faces = brep.Faces.Select(Compute).Where(a => a != null).ToList();
            double area = faces.Sum(a => a.Area);
            if (faces.Count == 0 || !(area > 0)) return null;
            var c = Point3d.Origin;
            foreach (var a in faces) c += a.Area / area * a.Centroid;
            return new AreaMassProperties(area) { Centroid = c, AreaError = faces.Sum(a => a.AreaError) };
        }
    }
}
