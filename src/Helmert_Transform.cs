/*
 * Fits a local coordinate frame to anchor points given both as geographic coordinates (X =
 * latitude, Y = longitude, Z = elevation) and as local positions, by finding one uniform scale and
 * one rotation about Z between the two. SolveInstance averages the anchors and gets
 * metres-per-unit and rotation from CalculateTransformationParameters. It then uses
 * HaversineDistance and CalculateBearing to turn each geographic offset from the anchor mean into
 * east/north metres, which CreateTransform rotates and scales into local units. The outputs are a
 * plane at latitude 0, longitude 0, the placed target points and one transform per target. The
 * last successful result is cached in fields for DrawViewportWires.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Display;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StreetDataInsight
{
    public class Helmert_Transform : GH_Component
    {
        /// <summary>
        /// Cached result of the last successful solve, written in SolveInstance and read only by
        /// DrawViewportWires, which draws nothing while _showPreview is false.
        /// </summary>
        private Plane _previewPlane;
        private List<Point3d> _previewCentroids;
        private bool _showPreview;

        public Helmert_Transform()
          : base("Helmert | System Transform", "System Transform", "Calculates a local metric coordinate system from the similarity between geographic and local coordinates.", "StreetDataInsight", "03 | GeoMetrical")
        {
        }

        /// <summary>
        /// SolveInstance reads these inputs by index 0 to 4, so reordering them here needs matching
        /// changes there.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Anchors", "Anc", "The coordinates of each anchor point in the format \"latitude,longitude\" (e.g., \"19.355720782526816,-99.1900035901753\"). Minimum 2 points required.", GH_ParamAccess.list);
            pManager.AddPointParameter("Relative", "Rltv", "Local positions of anchor points in the source coordinate system.", GH_ParamAccess.list);
            pManager.AddPointParameter("Locations", "Loc", "The coordinates of each point to locate in the format \"latitude,longitude\".", GH_ParamAccess.list);
            pManager.AddPointParameter("Centroids", "Ce", "Optional origin points of the second system.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Run", "Run", "A boolean value to trigger the transformation calculation.", GH_ParamAccess.item, false);
            pManager[0].Optional = true; // Anchors
            pManager[1].Optional = true; // Relative  
            pManager[2].Optional = true; // Locations
            pManager[3].Optional = true; // Centroids
        }

        /// <summary>
        /// SolveInstance writes these outputs by index 0 to 3 in this order.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddPlaneParameter("Origin", "O", "Reference plane at the local world origin (Latitude=0°, Longitude=0°).", GH_ParamAccess.item);
            pManager.AddPointParameter("Centroids", "Ce", "Transformed centroids in the local coordinate system.", GH_ParamAccess.list);
            pManager.AddTransformParameter("Transform", "Xform", "Transformation matrices for positioning.", GH_ParamAccess.list);
            pManager.AddTextParameter("Statistics", "Stats", "Transformation details and statistics (Scale factor, rotation angle, point counts).", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var refLocations = new List<Point3d>();
            var refCentroids = new List<Point3d>();
            var locations = new List<Point3d>();
            var centroids = new List<Point3d>();
            bool run = false;

            // A failed read returns before _showPreview is touched, so the preview of the previous
            // solve stays on screen.
            if (!DA.GetDataList(0, refLocations)) return;
            if (!DA.GetDataList(1, refCentroids)) return;
            if (!DA.GetDataList(2, locations)) return;
            if (!DA.GetDataList(3, centroids)) return;
            DA.GetData(4, ref run);

            // Two anchors are the minimum that form one pair for the scale and rotation fit. Every
            // rejection below clears the preview and sets no outputs.
            if (refLocations.Count < 2)
            {
                _showPreview = false;
                return;
            }

            if (refLocations.Count != refCentroids.Count)
            {
                _showPreview = false;
                return;
            }

            // Locations and Centroids are paired by index: target i is placed relative to centroid
            // i.
            if (locations.Count != centroids.Count)
            {
                _showPreview = false;
                return;
            }

            if (locations.Count == 0)
            {
                _showPreview = false;
                return;
            }

            if (!run)
            {
                _showPreview = false;
                return;
            }

            try
            {
                // Calculate reference point origin
                double avgRefLat = refLocations.Average(p => p.X);
                // The arithmetic mean of the anchors' latitudes and longitudes, in degrees, is the
                // geographic reference point from which every later offset is measured.
                double avgRefLon = refLocations.Average(p => p.Y);
                double avgRefElev = refLocations.Average(p => p.Z);
                // avgRel, the mean of the relative points, is the local position that the
                // geographic reference point maps to.
                Vector3d avgRel = new Vector3d(refCentroids.Average(p => p.X), refCentroids.Average(p => p.Y), refCentroids.Average(p => p.Z));

                // Calculate transformation parameters
                var transformParams = CalculateTransformationParameters(
                    refLocations, refCentroids, avgRefLat, avgRefLon, avgRefElev);

                // Item1 is metres per local unit; Item2 is the rotation in radians.
                double scale = transformParams.Item1;
                double rotationRad = transformParams.Item2;

                // Calculate 2D position of world origin (latitude=0, longitude=0) using Haversine
                double distToOrigin = HaversineDistance(avgRefLat, avgRefLon, 0.0, 0.0);
                double bearingToOrigin = CalculateBearing(avgRefLat, avgRefLon, 0.0, 0.0);

                // Convert to X/Y components (North=Y, East=X)
                double dx = distToOrigin * Math.Sin(bearingToOrigin);
                // The bearing runs clockwise from north, so sin gives the east part and cos the
                // north part. For example, a point due east has bearing π/2, which gives dx =
                // distance and dy = 0.
                double dy = distToOrigin * Math.Cos(bearingToOrigin);
                // The world origin is taken at elevation zero, so its height offset is minus the
                // mean anchor elevation.
                double dz = -avgRefElev;

                Point3d worldOriginPoint2D = new Point3d(dx, dy, dz);

                // Apply transformation to align with second system
                worldOriginPoint2D.Transform(CreateTransform(scale, rotationRad));
                // CreateTransform rotates and scales the metre offset about the world origin, and
                // adding avgRel then shifts it from the anchor mean into local position.
                worldOriginPoint2D += avgRel;

                // Create the 2D reference plane aligned with North
                var rotatedXAxis = new Vector3d(Math.Cos(rotationRad), Math.Sin(rotationRad), 0);
                // These axes are geographic east and north after the same rotation, so the plane's
                // X points east and its Y points north in local coordinates.
                var rotatedYAxis = new Vector3d(-Math.Sin(rotationRad), Math.Cos(rotationRad), 0);
                Plane referencePlane = new Plane(worldOriginPoint2D, rotatedXAxis, rotatedYAxis);

                // Transform all centroids using Haversine for each point
                List<Point3d> transformedCentroids = new List<Point3d>();
                List<Transform> transformations = new List<Transform>();
                for (int i = 0; i < centroids.Count; i++)
                {
                    Point3d origin = centroids[i];
                    Point3d target = locations[i];

                    // Calculate relative position using Haversine
                    double targetLat = target.X;
                    double targetLon = target.Y;
                    double targetElev = target.Z;

                    double distToTarget = HaversineDistance(avgRefLat, avgRefLon, targetLat, targetLon);
                    double bearingToTarget = CalculateBearing(avgRefLat, avgRefLon, targetLat, targetLon);

                    // Convert to local coordinates
                    double tdx = distToTarget * Math.Sin(bearingToTarget);
                    double tdy = distToTarget * Math.Cos(bearingToTarget);
                    // The elevation difference is scaled together with the horizontal metres, so Z
                    // values are treated as metres.
                    double tdz = targetElev - avgRefElev;

                    Vector3d offset = new Vector3d(tdx, tdy, tdz);
                    offset.Transform(CreateTransform(scale, rotationRad));
                    // The centroid acts as an extra translation: the target lands at centroid +
                    // avgRel + converted offset. A centroid at (0,0,0) leaves just the position in
                    // the fitted frame.
                    Point3d transformedPoint = origin + avgRel + offset;
                    transformedCentroids.Add(transformedPoint);

                    // Create individual transformation matrix for this point
                    var translationMatrix = Transform.Translation(transformedPoint - Point3d.Origin);
                    var transformMatrix = CreateTransform(scale, rotationRad);
                    // Read right to left: the centroid moves to the origin, is rotated and scaled,
                    // then moves to the placed point. The centroid therefore maps exactly onto
                    // transformedPoint, and geometry around it turns and rescales with the fitted
                    // parameters.
                    var combinedTransform = translationMatrix * transformMatrix * Transform.Translation(Point3d.Origin - origin);
                    transformations.Add(combinedTransform);
                }

                // Prepare output statistics
                double rotationDegrees = rotationRad * (180.0 / Math.PI);
                // Scale is shown to three decimals; rotation is converted to degrees and shown to
                // two.
                string stats = $"Success: Scale={scale:F3} m/unit, Rotation to North={rotationDegrees:F2}°, References={refLocations.Count}, Targets={locations.Count}";

                // Store preview data
                _previewPlane = referencePlane;
                _previewCentroids = transformedCentroids;
                _showPreview = true;

                DA.SetData(0, referencePlane);
                DA.SetDataList(1, transformedCentroids);
                DA.SetDataList(2, transformations);
                DA.SetData(3, stats);
            }
            catch (Exception ex)
            {
                // Any exception, including the too-close error from
                // CalculateTransformationParameters, becomes an error message, hides the preview
                // and leaves the outputs unset.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                _showPreview = false;
            }
        }

        /// <summary>
        /// Compares every anchor pair i &lt; j, so three anchors give three pairs. For each pair,
        /// the ratio of haversine distance to local distance gives metres per unit, and the
        /// geographic bearing minus the local direction gives a rotation. Scales are then averaged
        /// arithmetically and rotations by circular mean.
        /// </summary>
        private Tuple<double, double> CalculateTransformationParameters(
            List<Point3d> refLocations,
            List<Point3d> refCentroids,
            double avgRefLat,
            double avgRefLon,
            double avgRefElev)
        {
            int n = refLocations.Count;

            // Calculate similarity transformation parameters (scale and rotation) using Haversine method
            var scales = new List<double>();
            var rotations = new List<double>();

            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    // Vector in metric space - using full 3D vector for elevation consideration
                    var metricVector = refCentroids[j] - refCentroids[i];
                    // The local length is a 3D length, while the haversine distance lies along the
                    // surface, so height differences between relative points lower that pair's
                    // scale.
                    double metricDist = metricVector.Length;
                    // Pairs whose relative points coincide are skipped, which prevents division by
                    // zero in the scale.
                    if (metricDist < 1e-6) continue;

                    // For 2D rotation parameter calculation, keep using X/Y only
                    double metricAngle = Math.Atan2(metricVector.X, metricVector.Y);

                    // Vector in geographic space
                    double lat1 = refLocations[i].X;
                    // The local angle uses Atan2(X, Y), which measures clockwise from +Y, the same
                    // convention as the bearing, so the two angles can be subtracted directly.
                    double lon1 = refLocations[i].Y;
                    double lat2 = refLocations[j].X;
                    double lon2 = refLocations[j].Y;

                    // Calculate real-world distance using Haversine
                    double realWorldDist = HaversineDistance(lat1, lon1, lat2, lon2);

                    // Calculate bearing angle between points
                    double realWorldAngle = CalculateBearing(lat1, lon1, lat2, lon2);

                    // Scale calculation
                    double scale = realWorldDist / metricDist;

                    // Rotation calculation
                    double rotation = realWorldAngle - metricAngle;
                    while (rotation > Math.PI) rotation -= 2 * Math.PI;
                    while (rotation < -Math.PI) rotation += 2 * Math.PI;

                    // For example, anchors 100 m apart whose relative points are 50 units apart
                    // give a scale of 2 m/unit. Each rotation has been wrapped into [−π, π] so
                    // that pairs near ±180° stay comparable.
                    scales.Add(scale);
                    rotations.Add(rotation);
                }
            }

            // This is reached when every pair was skipped, for example when all relative points
            // are identical.
            if (scales.Count == 0)
            {
                throw new Exception("Unable to calculate transformation: reference points too close together.");
            }

            double avgScale = scales.Average();
            // A circular mean is used because 179° and −179° should average to 180°, not 0°.
            double avgRotation = CircularMean(rotations);

            return Tuple.Create(avgScale, avgRotation);
        }

        /// <summary>
        /// Rotates counterclockwise about Z by rotationRad, which lowers a clockwise-from-north
        /// angle by that amount, then divides by scale to turn metres into local units. Both steps
        /// act about the world origin, so callers add translations afterwards.
        /// </summary>
        private Transform CreateTransform(double scale, double rotationRad)
        {
            return Transform.Scale(Point3d.Origin, 1.0 / scale) *
                   Transform.Rotation(rotationRad, Vector3d.ZAxis, Point3d.Origin);
        }

        private double CircularMean(List<double> angles)
        {
            // Sums the angles as unit vectors, so the Atan2 result lies in (−π, π].
            double sinSum = angles.Sum(a => Math.Sin(a));
            double cosSum = angles.Sum(a => Math.Cos(a));
            return Math.Atan2(sinSum, cosSum);
        }

        /// <summary>
        /// Great-circle distance in metres between two points given in degrees, on a sphere of
        /// radius 6,371 km; identical points give 0.
        /// </summary>
        private double HaversineDistance(double lat1, double lon1, double lat2, double lon2)
        {
            // Haversine formula to calculate the distance between two points on Earth
            const double R = 6371000; // Earth's radius in meters
            double phi1 = Math.PI * lat1 / 180.0;
            double lambda1 = Math.PI * lon1 / 180.0;
            double phi2 = Math.PI * lat2 / 180.0;
            double lambda2 = Math.PI * lon2 / 180.0;

            double deltaPhi = phi2 - phi1;
            double deltaLambda = lambda2 - lambda1;

            double a = Math.Sin(deltaPhi / 2) * Math.Sin(deltaPhi / 2) +
                       Math.Cos(phi1) * Math.Cos(phi2) *
                       Math.Sin(deltaLambda / 2) * Math.Sin(deltaLambda / 2);

            // This Atan2 form keeps c accurate for both very short and near-antipodal distances.
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            return R * c; // distance in meters
        }

        /// <summary>
        /// Initial bearing from the first point toward the second, clockwise from north, in [0,
        /// 2π). For example, (0,0) to (0,1) gives y = sin 1°, x = 0, so the bearing is π/2.
        /// Identical points give Atan2(0,0) = 0, which is harmless because their distance is zero.
        /// </summary>
        private double CalculateBearing(double lat1, double lon1, double lat2, double lon2)
        {
            // Convert degrees to radians
            double phi1 = Math.PI * lat1 / 180.0;
            double lambda1 = Math.PI * lon1 / 180.0;
            double phi2 = Math.PI * lat2 / 180.0;
            double lambda2 = Math.PI * lon2 / 180.0;

            double y = Math.Sin(lambda2 - lambda1) * Math.Cos(phi2);
            double x = Math.Cos(phi1) * Math.Sin(phi2) -
                      Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(lambda2 - lambda1);

            double theta = Math.Atan2(y, x);

            // Convert to bearing (0 to 2π radians)
            return theta < 0 ? theta + 2 * Math.PI : theta;
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Draws only the cached result of a successful run.
            if (!_showPreview) return;

            // Draw the reference plane if it's available
            if (_previewPlane != Plane.Unset)
            {
                var constructionPlane = new Rhino.DocObjects.ConstructionPlane();
                constructionPlane.Plane = _previewPlane;
                // A grid with one-unit spacing in which every line is drawn thick.
                constructionPlane.GridSpacing = 1.0;
                constructionPlane.SnapSpacing = 1.0;
                constructionPlane.GridLineCount = 4;
                constructionPlane.ThickLineFrequency = 1;
                args.Display.DrawConstructionPlane(constructionPlane);
            }

            // Optionally draw the transformed centroids
            if (_previewCentroids != null && _previewCentroids.Count > 0)
            {
                foreach (var point in _previewCentroids)
                {
                    // Each placed target point is drawn as a yellow X of size 5.
                    args.Display.DrawPoint(point, PointStyle.X, 5, System.Drawing.Color.Yellow);
                }
            }
        }

        // Enable preview drawing method
        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Places the component in the fourth section of its subcategory.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Helmert;

        /// <summary>
        /// Grasshopper identifies saved instances of this component by this Guid, so changing it
        /// stops existing definitions from finding the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("41958FE7-B245-4038-BD3D-43B70C9467CE");
    }
}
