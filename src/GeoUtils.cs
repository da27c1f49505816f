using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;

namespace StreetDataInsight
{
    /// <summary>
    /// Provides utility members for common geo operations.
    /// </summary>
    public static class GeoUtils
    {
        public static double HaversineDistance(Point3d location0, Point3d location1)
        {
            const double earthRadius = 6371000;
            var lat0 = location0.Y;
            var lon0 = location0.X;
            var lat1 = location1.Y;
            var lon1 = location1.X;

            var dLat = RhinoMath.ToRadians(lat0);
            var dLat0 = RhinoMath.ToRadians(lat1);
            var dLat1 = RhinoMath.ToRadians(lat1 - lat0);
            var dLon = RhinoMath.ToRadians(lon1 - lon0);

            var a = Math.Sin(dLat1 / 2) * Math.Sin(dLat1 / 2) +
                    Math.Cos(dLat) * Math.Cos(dLat0) *
                    Math.Sin(dLon / 2) * Math.Sin(dLon / 2);

            var distance = earthRadius * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return distance;
        }

        public static double MetersToArcDegrees(double meters)
        {
            const double conversionFactor = 111194.92664455873;
            var value = meters / conversionFactor;
            return value;
        }

        public static double ArcDegreesToMeters(double measure)
        {
            const double conversionFactor = 111194.92664455873;
            var value = measure * conversionFactor;
            return value;
        }

        public static bool TryParseGeoPoint(object input, out Point3d point, out string error)
        {
            point = Point3d.Unset;
            error = null;
            if (input == null)
            {
                error = "No value was provided.";
                return false;
            }

            // Unwrap any Grasshopper wrapper (IGH_Goo) down to its underlying .NET value.
            if (input is IGH_Goo goo)
                input = goo.ScriptVariable();

            switch (input)
            {
                // Native geometry: a point object, e.g. a Grasshopper geo coordinate point.
                case Point3d p:
                    point = p;
                    return true;

                // Text: 'latitude, longitude' (plus an optional trailing height).
                case string text:
                    return TryParseGeoPointFromText(text, out point, out error);

                default:
                    error = $"Unsupported input type ('{input.GetType().Name}'). " +
                             "Provide a point or a text value in the format 'latitude, longitude'.";
                    return false;
            }
        }

        private static bool TryParseGeoPointFromText(
            string text, out Point3d point, out string error)
        {
            point = Point3d.Unset;
            error = null;

            // Sanitize, validate, and determine the lat/lon ordering from the text itself.
            var sanitized = CoordinateSwapUtils.Sanitize(text);

            double[] values;
            try
            {
                values = CoordinateSwapUtils.ParseValues(sanitized);
            }
            catch (FormatException ex)
            {
                error = $"Could not parse coordinates from '{text}': {ex.Message}";
                return false;
            }

            if (values.Length < 2)
            {
                error = $"Expected at least 2 numeric values (latitude, longitude) in '{text}'.";
                return false;
            }

            if (!CoordinateSwapUtils.HasPlausibleMagnitude(values))
            {
                error = $"Values in '{text}' are outside a plausible geographic range.";
                return false;
            }

            // Pre-swap to X = longitude, Y = latitude per the always-swapped convention.
            var w = CoordinateSwapUtils.SwapXY(values, removeElevation: true);
            point = new Point3d(w[0], w[1], 0);
            return true;
        }

        /// <summary>
        /// Scales a point about a center in several equal steps whose product is the total factor.
        /// </summary>
        /// <param name="point">The point to scale</param>
        /// <param name="center">The center of scaling</param>
        /// <param name="totalFactor">The overall scale factor</param>
        /// <param name="steps">number of scaling steps</param>
        /// <returns>new key point</returns>
        public static Point3d ScaleProgressive(Point3d point, Point3d center, double totalFactor, int steps = 3)
        {
            double stepFactor = Math.Pow(totalFactor, 1.0 / steps);
            var xformScale = Transform.Scale(center, stepFactor);
            //transform the point or curve to get
            //different scaled versions
            var pt = point;
            for (int i = 0; i < steps; i++)
            {
                pt.Transform(xformScale);
            }

            return pt;
        }

        public static Curve ScaleProgressive(Curve curve, Point3d center, double totalFactor, int steps = 3)
        {
            double stepFactor = Math.Pow(totalFactor, 1.0 / steps);
            var xformScale = Transform.Scale(center, stepFactor);
            //transform the point or curve to get
            //different scaled versions
            var c = curve.DuplicateCurve();
            for (int i = 0; i < steps; i++)
            {
                c.Transform(xformScale);
            }

            return c;
        }

        /// <summary>
        /// Returns true only if the CURVE is non-null, valid by GH standards, and has a non-zero length.
        /// A curve of zero length can cause problems with operations like divide by length, trim, and align.
        /// </summary>
        public static bool IsValidGeoCurve(Curve curve)
        {
            return curve != null && curve.IsValid && curve.GetLength() > 0;
        }

        public static Curve AlignCurveToVector(Curve curve, Vector3d referenceVector)
        {
            if (curve.TangentAtStart * referenceVector < 0)
            {
                var duplicate = curve.DuplicateCurve();
                duplicate.Reverse();
                return duplicate;
            }
            return curve;
        }

        /// <summary>
        /// Outputs a boolean indicating weather the curve needed to be flipped to be aligned with a reference curve.
        /// Assumes curve direction matters!
        /// </summary>
        /// <param name="curve">The curve to aligned</param>
        /// <param name="guide">The curve to be aligned to, if null curve will simply be reversed</param>
        /// <param name="wasFlipped">Outputs a boolean indicating weather the curve needed to be flipped to satisfy reference matching</param>
        /// <param name="warning">If any non-fatal warnings where triggered during processing, String with warning message</param>
        public static Curve AlignCurveToReference(Curve curve, Curve guide, out bool wasFlipped, out string warning)
        {
            wasFlipped = false;
            warning = null;

            // No guide: flip the curve unconditionally.
            if (guide == null)
            {
                var flipped = curve.DuplicateCurve();
                flipped.Reverse();
                wasFlipped = true;
                return flipped;
            }

            // If the guide is an open linear curve (straight segment), compare the
            // start-to-end direction of the curve with that of the line.
            if (!guide.IsClosed && guide.IsLinear(guide.GetLength() * 0.01))
            {
                if (curve.IsClosed)
                {
                    warning = "A closed curve cannot be compared to a linear guide.";
                    return curve;
                }

                var guideLine = guide.PointAtEnd - guide.PointAtStart;
                var crvLine = curve.PointAtEnd - curve.PointAtStart;

                // Same direction: no flip needed.
                if (guideLine.IsParallelTo(crvLine, Math.PI / 2) == 1)
                    return curve;

                var flippedLine = curve.DuplicateCurve();
                flippedLine.Reverse();
                wasFlipped = true;
                return flippedLine;
            }

            // General case: compare the winding of the two curves within their best-fit planes
            // (or, when planes aren't parallel, flip unless IsAlignedByTangentSampling
            // says they are already facing the same way).
            var curvePlane = GetApproximatePlane(curve);
            var guidePlane = GetApproximatePlane(guide);

            var curvePolygon = curve.ToNurbsCurve().Points.ControlPolygon();
            var guidePolygon = guide.ToNurbsCurve().Points.ControlPolygon();

            bool shouldFlip;
            int parallelism = curvePlane.ZAxis.IsParallelTo(guidePlane.ZAxis, Math.PI / 4);

            if (parallelism == -1) // plane normals roughly opposite
            {
                shouldFlip = (IsClockwise(curvePolygon, curvePlane) == IsClockwise(guidePolygon, guidePlane));
            }
            else if (parallelism == 1) // plane normals roughly the same
            {
                shouldFlip = !(IsClockwise(curvePolygon, curvePlane) == IsClockwise(guidePolygon, guidePlane));
            }
            else
            {
                // Markedly different planes: we still want the curve aligned to guide's start.
                warning = "Guide and curve are not roughly co-planar, flipping may be unpredictable.";
                shouldFlip = !IsAlignedByTangentSampling(curve, guide);
            }

            if (!shouldFlip) return curve;

            var result = curve.DuplicateCurve();
            result.Reverse();
            wasFlipped = true;
            return result;
        }

        private static Plane GetApproximatePlane(Curve curve)
        {
            if (curve.TryGetPlane(out var plane, curve.GetLength() * 0.01))
                return plane;

            return Plane.FitPlaneToPoints(curve.ToNurbsCurve().Points.ControlPolygon(), out plane)
                   == PlaneFitResult.Success
                ? plane
                : Plane.Unset;
        }

        private static bool IsClockwise(Polyline controlPolygon, Plane plane)
        {
            var polyline = new Polyline(controlPolygon);
            polyline.Transform(Transform.PlaneToPlane(plane, Plane.WorldXY));
            polyline.Transform(Transform.PlanarProjection(Plane.WorldXY));

            if (!polyline.IsClosed)
                polyline.Add(polyline[0]);

            double sum = 0;
            for (int i = 0; i < polyline.Count - 1; i++)
                sum += (polyline[i + 1].X - polyline[i].X) * (polyline[i + 1].Y + polyline[i].Y);

            return sum > 0; // positive = CLOCKWISE, negative = COUNTERCLOCKWISE
        }

        /// <summary>
        /// Samples points along the CURVE and compares each tangent against the closest tangent
        /// on the GUIDE. Returns true if the majority of samples agree in direction.
        /// This is approximate, but useful when the two curves aren't exactly co-planar.
        /// </summary>
        private static bool IsAlignedByTangentSampling(Curve curve, Curve guide)
        {
            int testNumber = curve.SpanCount * Math.Min(curve.Degree, 3);

            int direction = 0;
            for (int i = 0; i < testNumber; i++)
            {
                double t = curve.Domain.ParameterAt((double)i / testNumber);
                var pt = curve.PointAt(t);
                var vector = curve.TangentAt(t);

                if (guide.ClosestPoint(pt, out double guideT))
                {
                    var guideVector = guide.TangentAt(guideT);
                    if (vector.IsParallelTo(guideVector, Math.PI / 2) >= 0)
                        direction++;
                    else
                        direction--;
                }
            }

            return direction >= 0;
        }

        /// <summary>
        /// Divides a curve into segments of roughly the given distance, returning the points, their
        /// tangent orientations and the corresponding curve parameters.
        /// </summary>
        public static bool TryDivideCurveByLength(Curve curve, double segmentLength, out List<Point3d> points, out List<Vector3d> tangents, out List<double> parameters)
        {
            points = new List<Point3d>();
            tangents = new List<Vector3d>();
            parameters = new List<double>();

            if (curve == null || !RhinoMath.IsValidDouble(segmentLength))
                return false;

            var length = curve.GetLength();
            if (segmentLength < 1e-8 * length) // too small for a valid curve
                return false;

            var t = curve.DivideByLength(segmentLength, true); // measured from the start of the curve
            if (t == null || t.Length == 0)
                t = new[] { curve.Domain.T0 }; // no interior subdivision, ensure one orientation is given

            foreach (var param in t)
            {
                var orientation = curve.PointAt(param);
                points.Add(orientation);

                var tangent = curve.TangentAt(param);
                tangents.Add(tangent);

                parameters.Add(param);
            }

            return true;
        }

        public static GH_Structure<TGoo> ToTree<TGoo, TItem>(List<List<TItem>> branches, Func<TItem, TGoo> wrap)
            where TGoo : IGH_Goo
        {
            var tree = new GH_Structure<TGoo>();
            for (int branchIndex = 0; branchIndex < branches.Count; branchIndex++)
            {
                var path = new GH_Path(branchIndex);
                foreach (var item in branches[branchIndex])
                {
                    tree.Append(wrap(item), path);
                }
            }
            tree.Simplify(GH_SimplificationMode.CollapseLeadingOverlaps);
            return tree;
        }

        public const double EarthRadiusMeters = 6371000.0;
        public const double DefaultScaleFactor = 1000;
        public const int DefaultScaleSteps = 3;

        public static Point3d LatLonToMeters(double lon, double lat, double centerLon, double centerLat)
        {
            var latRad = centerLat * Math.PI / 180.0;
            var lonDiff = (lon - centerLon) * Math.PI / 180.0;
            var latDiff = (lat - centerLat) * Math.PI / 180.0;

            var x = EarthRadiusMeters * lonDiff * Math.Cos(latRad);
            var y = EarthRadiusMeters * latDiff;

            return new Point3d(x, y, 0);
        }

        public static Point3d MetersToLatLon(double x, double y, double centerLon, double centerLat)
        {
            var latRad = centerLat * Math.PI / 180.0;
            var lonDiff = x / (EarthRadiusMeters * Math.Cos(latRad));
            var latDiff = y / EarthRadiusMeters;

            var lon = centerLon + lonDiff * 180.0 / Math.PI;
            var lat = centerLat + latDiff * 180.0 / Math.PI;

            return new Point3d(lon, lat, 0);
        }

        /// <summary>
        /// Computes the convex hull of a set of points using a Graham scan.
        /// Returns points in counter-clockwise order starting from the bottom-left point.
        /// </summary>
        public static List<Point3d> ComputeConvexHull(List<Point3d> points)
        {
            if (points.Count < 3)
                return new List<Point3d>(points);

            // Find the point with lowest Y (and leftmost if tie)
            Point3d pivot = points[0];
            foreach (var pt in points)
            {
                if (pt.Y < pivot.Y || (pt.Y == pivot.Y && pt.X < pivot.X))
                    pivot = pt;
            }

            // Sort points by polar angle relative to pivot
            var sorted = new List<Point3d>(points);
            sorted.Sort((a, b) =>
            {
                if (a == b) return 0;
                if (a == pivot) return -1;
                if (b == pivot) return 1;

                double angleA = Math.Atan2(a.Y - pivot.Y, a.X - pivot.X);
                double angleB = Math.Atan2(b.Y - pivot.Y, b.X - pivot.X);

                if (Math.Abs(angleA - angleB) < 1e-4)
                {
                    // If same angle, closer point comes first
                    double distA = pivot.DistanceTo(a);
                    double distB = pivot.DistanceTo(b);
                    return distA.CompareTo(distB);
                }
                return angleA.CompareTo(angleB);
            });

            // Build hull using Graham scan
            var hull = new List<Point3d>();
            foreach (var pt in sorted)
            {
                while (hull.Count >= 2 && CrossProduct2D(hull[hull.Count - 2], hull[hull.Count - 1], pt) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(pt);
            }

            return hull;
        }

        /// <summary>
        /// Cross product of vectors OA and OB (2D, ignoring Z).
        /// Returns positive if counter-clockwise, negative if clockwise, zero if collinear.
        /// </summary>
        private static double CrossProduct2D(Point3d o, Point3d a, Point3d b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }

        /// <summary>
        /// Computes the minimum bounding rectangle (close-fitting rectangle) for a set of points.
        /// Uses the rotating calipers algorithm on the convex hull.
        /// Returns a Rectangle3d with 4 corners, or Rectangle3d.Unset if computation fails.
        /// </summary>
        public static Rectangle3d MinimumBoundingRectangle(List<Point3d> points)
        {
            if (points == null || points.Count < 3)
                return Rectangle3d.Unset;

            // Get convex hull
            var hull = ComputeConvexHull(points);
            if (hull.Count < 3)
                return Rectangle3d.Unset;

            // Rotating calipers: test each edge direction
            double minArea = double.MaxValue;
            Rectangle3d bestRect = Rectangle3d.Unset;

            int n = hull.Count;
            for (int i = 0; i < n; i++)
            {
                // Edge direction
                int j = (i + 1) % n;
                var edge = hull[j] - hull[i];
                edge.Unitize();

                // Perpendicular direction
                var perp = new Vector3d(-edge.Y, edge.X, 0);

                // Project all hull points onto edge and perpendicular directions
                double minEdge = double.MaxValue, maxEdge = double.MinValue;
                double minPerp = double.MaxValue, maxPerp = double.MinValue;

                foreach (var pt in hull)
                {
                    double projEdge = pt.X * edge.X + pt.Y * edge.Y;
                    double projPerp = pt.X * perp.X + pt.Y * perp.Y;

                    if (projEdge < minEdge) minEdge = projEdge;
                    if (projEdge > maxEdge) maxEdge = projEdge;
                    if (projPerp < minPerp) minPerp = projPerp;
                    if (projPerp > maxPerp) maxPerp = projPerp;
                }

                double width = maxEdge - minEdge;
                double height = maxPerp - minPerp;
                double area = width * height;

                if (area < minArea)
                {
                    minArea = area;

                    // Build rectangle corners
                    var origin = new Point3d(
                        minEdge * edge.X + minPerp * perp.X,
                        minEdge * edge.Y + minPerp * perp.Y,
                        0);

                    var plane = new Plane(origin, edge, perp);
                    bestRect = new Rectangle3d(plane, width, height);
                }
            }

            return bestRect;
        }

        /// <summary>
        /// Divides a polyline's perimeter into segments with consistent distance.
        /// Returns points along the curve at regular intervals.
        /// </summary>
        public static List<Point3d> DividePerimeterByDistance(Curve curve, double distanceMeters)
        {
            var points = new List<Point3d>();
            double distanceArcDegree = GeoUtils.MetersToArcDegrees(distanceMeters);
            double length = curve.GetLength();
            if (length <= 0)
                return points;

            int segments = (int)Math.Ceiling(length / distanceArcDegree);
            if (segments < 2) segments = 2;

            var t = curve.DivideByCount(segments, true);
            if (t != null)
            {
                foreach (var param in t)
                {
                    var pt = curve.PointAt(param);
                    points.Add(new Point3d(pt.X, pt.Y, 0));
                }
            }

            return points;
        }

        /// <summary>
        /// Finds the N closest points from a cloud to a given point.
        /// Returns indices of closest points.
        /// </summary>
        public static List<int> FindClosestPoints(Point3d point, List<Point3d> cloud, int count)
        {
            if (cloud == null || cloud.Count == 0 || count <= 0)
                return new List<int>();

            // Calculate distances
            var distances = new List<Tuple<double, int>>();
            for (int i = 0; i < cloud.Count; i++)
            {
                double dist = point.DistanceTo(cloud[i]);
                distances.Add(new Tuple<double, int>(dist, i));
            }

            // Sort by distance
            distances.Sort((a, b) => a.Item1.CompareTo(b.Item1));

            // Return top N indices
            var result = new List<int>();
            int take = Math.Min(count, distances.Count);
            for (int i = 0; i < take; i++)
            {
                result.Add(distances[i].Item2);
            }

            return result;
        }
    }
}
