using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.Geometry;

namespace StreetDataInsight
{
    /// <summary>
    /// Grasshopper component that populates a georeferenced area with equidistant points.
    /// </summary>
    public class PopulateArea : GH_Component
    {
        // Store the curve and points for the preview
        private Curve previewCurve;
        /// <summary>
        /// These fields are assigned only at the end of a successful solve; an early return leaves
        /// the previous values in place for drawing.
        /// </summary>
        private List<Point3d> previewPointsInside;
        private List<Point3d> previewPointsOutside;
        private Rectangle3d previewBoundingBox;

        public PopulateArea()
            : base("Haversine | Populate Area", "Populate Area",
                "Populate a 2-dimensional georeferenced area with equidistant points using metric spacing.", 
                 "StreetDataInsight", "03 | GeoMetrical")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Area", "Area", "Polyline that defines the 2D region to populate.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Distance", "Dist", "Distance between points in meters.", GH_ParamAccess.item, 5.0);
            // The default of 0 skips moving outside points into the inside list.
            pManager.AddIntegerParameter("Count", "Cnt", "Number of closest outside points to add per perimeter point.", GH_ParamAccess.item, 0);

            // Make the first input optional
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddRectangleParameter("Bound", "Bnd", "Minimum bounding rectangle oriented to the area.", GH_ParamAccess.item);
            pManager.AddPointParameter("Inside", "In", "Points generated inside the region at the specified spacing.", GH_ParamAccess.list);
            pManager.AddPointParameter("Outside", "Out", "Points generated outside the region but inside the bounding box.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Variables to store input data
            Curve area = null;
            double distance = 5.0;
            int count = 0;

            // Retrieve input data
            if (!DA.GetData(0, ref area)) return;
            // Distance and Count have defaults, so these return only when their input holds no
            // usable value.
            if (!DA.GetData(1, ref distance)) return;
            if (!DA.GetData(2, ref count)) return;

            // Validate the distance input
            if (area == null || distance <= 0) return;

            // If the curve is not closed, scale it up, close it, and scale it back.
            if (!area.IsClosed)
            {
                // Scale up the curve
                area = GeoUtils.ScaleProgressive(area, Point3d.Origin, 1000.0, 3);

                // Get start and end points
                Point3d start = area.PointAtStart;
                Point3d end = area.PointAtEnd;

                // Create a line from end to start and convert it to a NURBS curve
                Line closingLine = new Line(end, start);
                Curve closingCurve = closingLine.ToNurbsCurve();

                // Join the original curve and the closing curve
                var joined = Curve.JoinCurves(new[] { area, closingCurve });
                // If joining fails, processing continues with the still-open curve, and the area
                // check below stops it when no area can be computed.
                if (joined != null && joined.Length > 0)
                {
                    area = joined[0];
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "The curve could not be closed automatically.");
                }

                // Scale the curve back down to its original size
                area = GeoUtils.ScaleProgressive(area, Point3d.Origin, 0.001, 3);
            }

            // Compute the area and ensure it is valid
            var amp = AreaMassProperties.Compute(area);
            if (amp == null || amp.Area <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The curve does not have a valid area.");
                return;
            }

            // Ensure the input curve is a polyline
            Polyline polyline;
            // Closed curves that are not made of straight segments are rejected here, even when
            // they enclose an area.
            if (!area.TryGetPolyline(out polyline))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Area must be a polyline.");
                return;
            }

            // Calculate the centroid of the polyline in lat/lon
            Point3d centroidLatLon = Point3d.Origin;
            foreach (var pt in polyline) centroidLatLon += pt;
            // This is the plain vertex average, not the area centroid. It serves only as the
            // reference origin for the metre projection.
            centroidLatLon /= polyline.Count;

            // Use the centroid as the reference point for coordinate transformations
            double referenceLat = centroidLatLon.X;
            double referenceLon = centroidLatLon.Y;

            // Densify the polyline to get a better approximation of the region
            List<Point3d> densifiedPointsLatLon = new List<Point3d>();
            // Each segment contributes 51 points including both ends, so shared vertices appear
            // twice. For example, 4 segments give 4 × 51 = 204 points.
            for (int i = 0; i < polyline.Count - 1; i++)
            {
                var start = polyline[i];
                var end = polyline[i + 1];

                // Add intermediate points along the segment
                int segments = 50; // Adjust the number of segments for better accuracy
                for (int j = 0; j <= segments; j++)
                {
                    double t = (double)j / segments;
                    Point3d intermediate = start + t * (end - start);
                    densifiedPointsLatLon.Add(intermediate);
                }
            }

            // Transform densified points to meters
            List<Point3d> polylinePointsMeters = new List<Point3d>();
            foreach (var pt in densifiedPointsLatLon)
            {
                var meters = GeoUtils.LatLonToMeters(pt.X, pt.Y, referenceLat, referenceLon);
                polylinePointsMeters.Add(meters);
            }

            // Create a new Polyline from the transformed points
            Polyline polylineMeters = new Polyline(polylinePointsMeters);

            // Close the polyline if it is not closed
            if (!polylineMeters.IsClosed)
            {
                // For a closed input, the last densified point already equals the first, so this
                // normally adds nothing.
                polylineMeters.Add(polylineMeters[0]);
            }

            // Convert the closed polyline to a NURBS curve
            Curve areaMeters = polylineMeters.ToNurbsCurve();

            // Compute the minimum bounding rectangle to determine plane alignment
            Rectangle3d mbr = GeoUtils.MinimumBoundingRectangle(polylinePointsMeters);
            if (!mbr.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not compute minimum bounding box.");
                return;
            }
            Plane plane = mbr.Plane;

            // Compute the bounding box in meters
            BoundingBox boundingBox = areaMeters.GetBoundingBox(plane);

            if (!boundingBox.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not compute bounding box.");
                return;
            }

            // Generate points within the bounding box in the plane's coordinate system
            List<Point3d> gridPointsMeters = new List<Point3d>();
            double width = boundingBox.Max.X - boundingBox.Min.X;
            double height = boundingBox.Max.Y - boundingBox.Min.Y;

            // Spacing is then width / cols, which is at most distance. For example, a width of 23
            // m at 5 m gives cols = 5, a spacing of 4.6 m and 6 columns of points.
            int cols = (int)Math.Ceiling(width / distance);
            int rows = (int)Math.Ceiling(height / distance);

            // The loops are inclusive, so both edges of the box get points: (cols + 1) × (rows +
            // 1) in total.
            for (int i = 0; i <= cols; i++)
            {
                for (int j = 0; j <= rows; j++)
                {
                    double u = (double)i / (double)cols;
                    double v = (double)j / (double)rows;

                    double x = boundingBox.Min.X + u * width;
                    double y = boundingBox.Min.Y + v * height;

                    // Convert from plane coordinates to world coordinates
                    Point3d worldPt = plane.PointAt(x, y);
                    gridPointsMeters.Add(worldPt);
                }
            }

            // Transform points back to lat/lon
            List<Point3d> gridPointsLatLon = new List<Point3d>();
            foreach (var pt in gridPointsMeters)
            {
                // The same reference point as the forward conversion must be used, or points shift
                // relative to the curve.
                var latlon = GeoUtils.MetersToLatLon(pt.X, pt.Y, referenceLat, referenceLon);
                gridPointsLatLon.Add(latlon);
            }

            // Determine which points are inside and outside the area using geometric containment
            List<Point3d> pointsInside = new List<Point3d>();
            List<Point3d> pointsOutside = new List<Point3d>();

            // Create a plane for containment test (world XY plane)
            Plane testPlane = Plane.WorldXY;

            // Containment test for each grid point
            foreach (var gridPt in gridPointsLatLon)
            {
                // Ensure z=0 for accurate containment test
                Point3d testPt = new Point3d(gridPt.X, gridPt.Y, 0);

                // The test runs against the lat/lon curve, so the 1e-6 tolerance is in degrees.
                // Points on the boundary count as inside.
                PointContainment containment = area.Contains(testPt, testPlane, 1e-6);
                if (containment == PointContainment.Inside || containment == PointContainment.Coincident)
                {
                    pointsInside.Add(testPt);
                }
                else
                {
                    pointsOutside.Add(testPt);
                }
            }

            // If `Count` is greater than 0, calculate the closest outside points
            if (count > 0 && pointsOutside.Count > 0)
            {
                // Divide the perimeter by the distance to get perimeter points
                List<Point3d> perimeterPoints = GeoUtils.DividePerimeterByDistance(area, distance);

                // Store all closest indices in a HashSet to avoid duplicates
                HashSet<int> uniqueClosestIndices = new HashSet<int>();

                foreach (var perimeterPoint in perimeterPoints)
                {
                    // Find the `count` closest outside points for each perimeter point
                    List<int> closestPointsIndices = GeoUtils.FindClosestPoints(perimeterPoint, pointsOutside, count);

                    // Add the indices to the HashSet
                    foreach (int index in closestPointsIndices)
                    {
                        uniqueClosestIndices.Add(index);
                    }
                }

                // Convert the indices back to points and add them to the `pointsInside` list
                foreach (int index in uniqueClosestIndices)
                {
                    // Indices refer to pointsOutside as it was before the move, so the list is
                    // rebuilt only after every index has been used.
                    pointsInside.Add(pointsOutside[index]);
                }

                // Remove these points from `pointsOutside`
                List<Point3d> updatedOutsidePoints = new List<Point3d>();
                for (int i = 0; i < pointsOutside.Count; i++)
                {
                    if (!uniqueClosestIndices.Contains(i))
                    {
                        updatedOutsidePoints.Add(pointsOutside[i]);
                    }
                }
                pointsOutside = updatedOutsidePoints;
            }

            // Sort points lexicographically by X, then Y, then Z (if applicable)
            pointsInside.Sort((a, b) =>
            {
                int compareXValue = a.X.CompareTo(b.X);
                if (compareXValue != 0) return compareXValue;
                int compareYValue = a.Y.CompareTo(b.Y);
                if (compareYValue != 0) return compareYValue;
                return a.Z.CompareTo(b.Z);
            });

            // ------------------------------------------------------------------
            // Compute an oriented bounding rectangle in lat/lon coordinates
            // ------------------------------------------------------------------
            // We want the rectangle to be oriented to the same plane (the 'plane')
            // so its edges are aligned with plane.XAxis and plane.YAxis. However,
            // 'plane' is in meters, so we must transform it to lat/lon first.
            // 
            // Then we compute the bounding box (in lat/lon).
            // Then we build a 3d rectangle in that transformed plane.

            // 1) Transform the plane's origin, plus two offsets along XAxis and YAxis,
            //    from meters to lat/lon:

            Point3d planeOriginMeters = plane.Origin;
            // Plane axes are unit vectors, so each transformed axis is the lat/lon offset of one
            // metre along that axis at the plane origin.
            Point3d planeOriginLatLon = GeoUtils.MetersToLatLon(planeOriginMeters.X, planeOriginMeters.Y, referenceLat, referenceLon);

            Point3d planeXPointMeters = plane.Origin + plane.XAxis;
            Point3d planeXPointLatLon = GeoUtils.MetersToLatLon(planeXPointMeters.X, planeXPointMeters.Y, referenceLat, referenceLon);

            Point3d planeYPointMeters = plane.Origin + plane.YAxis;
            Point3d planeYPointLatLon = GeoUtils.MetersToLatLon(planeYPointMeters.X, planeYPointMeters.Y, referenceLat, referenceLon);

            // The new transformed axes in lat/lon coordinates:
            Vector3d transformedXAxis = planeXPointLatLon - planeOriginLatLon;
            Vector3d transformedYAxis = planeYPointLatLon - planeOriginLatLon;

            // Build a new plane from these transformed axes:
            Plane transformedPlane = new Plane(planeOriginLatLon, transformedXAxis, transformedYAxis);

            // 2) Compute the bounding box of the original lat/lon curve within that new transformed plane:
            BoundingBox latLonBBox = area.GetBoundingBox(transformedPlane);

            // 3) Create a rectangle using the bounding box's min/max in its local coordinates:
            double rectWidth = latLonBBox.Max.X - latLonBBox.Min.X;
            double rectHeight = latLonBBox.Max.Y - latLonBBox.Min.Y;

            // Min is local to transformedPlane, so PointAt gives the world-space corner that
            // anchors the rectangle.
            Point3d rectCornerWorld = transformedPlane.PointAt(latLonBBox.Min.X, latLonBBox.Min.Y);

            // Build a final plane that is anchored at that corner, with the same X and Y axes:
            Plane rectPlane = new Plane(
                rectCornerWorld,
                transformedPlane.XAxis,
                transformedPlane.YAxis
            );

            // Create a Rectangle3d in this orientation:
            previewBoundingBox = new Rectangle3d(rectPlane, rectWidth, rectHeight);

            // Store the curve and points for the preview
            previewCurve = area;
            previewPointsInside = pointsInside;
            previewPointsOutside = pointsOutside;

            // Set outputs
            DA.SetData(0, previewBoundingBox);
            DA.SetDataList(1, pointsInside);
            DA.SetDataList(2, pointsOutside);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);

            // Draw the curve
            if (previewCurve != null)
            {
                args.Display.DrawCurve(previewCurve, Color.Blue, 2);
            }

            // Draw the bounding box
            if (previewBoundingBox.IsValid)
            {
                // The first corner is repeated to close the drawn outline.
                args.Display.DrawPolyline(new Polyline(new[]
                {
                    previewBoundingBox.Corner(0),
                    previewBoundingBox.Corner(1),
                    previewBoundingBox.Corner(2),
                    previewBoundingBox.Corner(3),
                    previewBoundingBox.Corner(0) // Close the loop
                }), Color.Red, 2);
            }

            // Draw points inside
            if (previewPointsInside != null && previewPointsInside.Count > 0)
            {
                foreach (var point in previewPointsInside)
                {
                    args.Display.DrawPoint(point, PointStyle.X, 5, Color.Yellow);
                }
            }

            // Draw points outside
            if (previewPointsOutside != null && previewPointsOutside.Count > 0)
            {
                foreach (var point in previewPointsOutside)
                {
                    args.Display.DrawPoint(point, PointStyle.X, 5, Color.Orange);
                }
            }
        }

        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.PopulateArea;

        /// <summary>
        /// Saved definitions locate this component by this value, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("D3B2F53A-D548-4402-8A26-70E272EB8155");
    }
}
