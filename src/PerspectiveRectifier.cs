/*
 * Corrects perspective distortion in image-bound rectangles inside Grasshopper, using closed
 * four-sided reference curves that lie within each bound. SolveInstance turns each bound into a
 * closed polyline and picks out the references whose corners all fall inside it.
 * CalculatePerspectiveCorrection averages the ordered corners of those references and asks OpenCV
 * for a homography that maps the average quad onto an axis-aligned rectangle. It then re-centres
 * the warped bound on its original centre and builds a matching Rhino transform, which
 * ApplyTransformToCurve applies to each reference. The four preview lists are refilled on each
 * solve and drawn by DrawViewportWires, originals in one colour and results in another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using OpenCvSharp;
using Rhino.Display;
using System.Drawing;
using GH_IO.Serialization;
using Point3d = Rhino.Geometry.Point3d;
using Point2f = OpenCvSharp.Point2f;

namespace StreetDataInsight
{
    /// <summary>
    /// Grasshopper component whose solve step fills four preview caches that DrawViewportWires
    /// reads afterwards, so preview always reflects the most recent solve.
    /// </summary>
    public class PerspectiveRectifier : GH_Component
    {
        /// <summary>
        /// Every input bound as a closed curve, kept only for drawing in the original colour.
        /// </summary>
        private List<Curve> _originalBounds = new List<Curve>();
        /// <summary>
        /// Every non-null reference curve, including those that fall in no bound, drawn in the
        /// original colour.
        /// </summary>
        private List<Curve> _originalReferences = new List<Curve>();
        /// <summary>
        /// Warped bounds, added only for bounds that contained at least one reference; bounds left
        /// as-is are not drawn as transformed.
        /// </summary>
        private List<Curve> _transformedBounds = new List<Curve>();
        /// <summary>
        /// Warped references from all bounds in one flat list, kept only for preview.
        /// </summary>
        private List<Curve> _transformedReferences = new List<Curve>();

        public PerspectiveRectifier() : base(
            "Imaging | Perspective Rectifier",
            "Perspective Rectifier",
            "Calculates the deformation of a bound to correct perspective from closed 4-sided curves.",
            "StreetDataInsight", "07 | Imaging")
        { }

        /// <summary>
        /// Bounds and references are optional so the component can run with them unconnected;
        /// SolveInstance then returns without output.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddRectangleParameter("Bounds", "Bnd", "Image bounds as rectangles.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Reference", "Ref", "Closed 4-sided curves for perspective correction.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Run", "Run", "A boolean value to trigger the perspective correction.", GH_ParamAccess.item, false);
            
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        /// <summary>
        /// Transform and Success are lists with one item per input bound, in input order. Reference
        /// is a tree with branch {i} holding the warped shapes of bound i.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Bounds", "Bnd", "Deformed bounds with corrected perspective.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Reference", "Ref", "Deformed reference shapes with corrected perspective.", GH_ParamAccess.tree);
            pManager.AddTransformParameter("Transform", "Xform", "Transformations calculated for each bound.", GH_ParamAccess.list);
            pManager.AddTextParameter("Success", "Success", "Success status.", GH_ParamAccess.list);
            pManager.AddTextParameter("Time", "Time", "Elapsed time calculating the perspective corrections.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Caches are cleared before any early return, so turning Run off, or dropping either
        /// input, also clears the viewport preview.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var boundsReceived = new List<Rectangle3d>();
            var referenceShapes = new List<Curve>();
            bool run = false;

            bool hasBounds = DA.GetDataList(0, boundsReceived);
            bool hasReferences = DA.GetDataList(1, referenceShapes);
            DA.GetData(2, ref run);

            _originalBounds.Clear();
            _originalReferences.Clear();
            _transformedBounds.Clear();
            _transformedReferences.Clear();

            if (!run)
            {
                return;
            }

            if (!hasBounds || boundsReceived.Count == 0)
            {
                return;
            }

            if (!hasReferences || referenceShapes.Count == 0)
            {
                return;
            }

            // Builds the preview copies of the bounds. The loop below rebuilds the same polylines,
            // because these are drawn even if the correction throws.
            foreach (var rect in boundsReceived)
            {
                var polyline = new Polyline(new[] { rect.Corner(0), rect.Corner(1), rect.Corner(2), rect.Corner(3), rect.Corner(0) });
                _originalBounds.Add(polyline.ToNurbsCurve());
            }

            _originalReferences.AddRange(referenceShapes.Where(s => s != null));

            var stopwatch = Stopwatch.StartNew();

            try
            {
                var deformedBounds = new List<Curve>();
                var deformedReferences = new DataTree<Curve>();
                var calculatedTransforms = new List<Transform>();
                var debugMessages = new List<string>();

                // Index i keeps Bounds, Transform and Success aligned with the input bounds and
                // names the branch for this bound's references.
                for (int i = 0; i < boundsReceived.Count; i++)
                {
                    var rect = boundsReceived[i];
                    
                    // Corner 0 is repeated at the end so the polyline is closed, which the
                    // containment test and corner extraction depend on.
                    var polyline = new Polyline(new[] { rect.Corner(0), rect.Corner(1), rect.Corner(2), rect.Corner(3), rect.Corner(0) });
                    var boundCurve = polyline.ToNurbsCurve();
                    var foundShapes = FindShapesInBound(boundCurve, referenceShapes);
                    
                    // A bound with no reference inside passes through unchanged with an identity
                    // transform, and it gets no branch in the Reference tree.
                    if (foundShapes.Count == 0)
                    {
                        deformedBounds.Add(boundCurve);
                        calculatedTransforms.Add(Transform.Identity);
                        debugMessages.Add("False|No references found");
                    }
                    else
                    {
                        Transform transformCalculated;
                        // Errors inside this call are caught there and give back the unchanged
                        // bound, an identity transform and an "Error:" message, so one bad bound
                        // does not stop the rest.
                        var deformedBound = CalculatePerspectiveCorrection(boundCurve, foundShapes, out transformCalculated, out string debugInfo);
                        deformedBounds.Add(deformedBound);
                        calculatedTransforms.Add(transformCalculated);
                        debugMessages.Add(debugInfo);
                        
                        _transformedBounds.Add(deformedBound);
                        
                        var branch = new GH_Path(i);
                        foreach (var shape in foundShapes)
                        {
                            // Each found reference gets the bound's Rhino transform and is then
                            // re-centred on its own corner average inside ApplyTransformToCurve.
                            var transformedShape = ApplyTransformToCurve(shape, transformCalculated);
                            deformedReferences.Add(transformedShape, branch);
                            _transformedReferences.Add(transformedShape);
                        }
                    }
                }
                
                stopwatch.Stop();
                double elapsedTime = stopwatch.Elapsed.TotalSeconds;
                
                DA.SetDataList(0, deformedBounds);
                DA.SetDataTree(1, deformedReferences);
                DA.SetDataList(2, calculatedTransforms);
                DA.SetDataList(3, debugMessages);
                DA.SetData(4, $"Elapsed time: {elapsedTime:F2} seconds");
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                DA.SetDataList(0, new List<Curve>());
                DA.SetDataTree(1, new DataTree<Curve>());
                DA.SetDataList(2, new List<Transform>());
                DA.SetDataList(3, new List<string>());
                DA.SetData(4, "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Original geometry is drawn 2 px wide and results 3 px, so overlapping curves stay
        /// readable. Invalid or null curves are skipped.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            var colorOriginal = System.Drawing.Color.FromArgb(255, 193, 10);
        
            var colorTransformed = System.Drawing.Color.FromArgb(69, 134, 255);
        
            foreach (var crv in _originalBounds)
            {
                if (crv != null && crv.IsValid)
                {
                    args.Display.DrawCurve(crv, colorOriginal, 2);
                }
            }

            foreach (var crv in _originalReferences)
            {
                if (crv != null && crv.IsValid)
                {
                    args.Display.DrawCurve(crv, colorOriginal, 2);
                }
            }

            foreach (var crv in _transformedBounds)
            {
                if (crv != null && crv.IsValid)
                {
                    args.Display.DrawCurve(crv, colorTransformed, 3);
                }
            }

            foreach (var crv in _transformedReferences)
            {
                if (crv != null && crv.IsValid)
                {
                    args.Display.DrawCurve(crv, colorTransformed, 3);
                }
            }
        }

        /// <summary>
        /// Returns the closed curves whose corners all fall inside the bound. Open or null curves
        /// are skipped, and one reference can match several overlapping bounds.
        /// </summary>
        private List<Curve> FindShapesInBound(Curve bound, List<Curve> shapes)
        {
            var shapesInBound = new List<Curve>();

            foreach (var shape in shapes)
            {
                if (shape == null || !shape.IsClosed) continue;
                
                if (IsShapeInsideBound(shape, bound))
                {
                    shapesInBound.Add(shape);
                }
            }
            
            return shapesInBound;
        }

        /// <summary>
        /// A shape counts as inside only when every extracted corner passes the point test. A curve
        /// that yields no corners is rejected, not accepted by default.
        /// </summary>
        private bool IsShapeInsideBound(Curve shape, Curve bound)
        {
            var corners = GetCurveCorners(shape);
        
            if (corners.Count == 0) return false;
            
            foreach (var corner in corners)
            {
                if (!IsPointInsideBound(corner, bound))
                {
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// The bounding box works as a quick reject. It must contain the point on all three axes,
        /// so for a flat bound the point's Z has to equal the bound's Z.
        /// </summary>
        private bool IsPointInsideBound(Point3d pt, Curve bound)
        {
            var bbBound = bound.GetBoundingBox(true);
            
            if (!bbBound.Contains(pt))
            {
                return false;
            }
            
            // For a planar bound the point is projected onto its plane and tested with 0.01
            // tolerance. Only Outside rejects, so points on the edge count as inside. If no plane
            // is found, the box test alone decides.
            if (bound.TryGetPlane(out Plane boundPlane))
            {
                var closestPt = boundPlane.ClosestPoint(pt);
                var containment = bound.Contains(closestPt, boundPlane, 0.01);
                
                if (containment == PointContainment.Outside)
                {
                    return false;
                }
            }
            
            return true;
        }

        /// <summary>
        /// For a closed polyline the last vertex repeats the first, so it is dropped. A closed
        /// rectangle of 5 vertices gives its 4 corners.
        /// </summary>
        private List<Point3d> GetCurveCorners(Curve curve)
        {
            var corners = new List<Point3d>();

            if (curve.TryGetPolyline(out Polyline polyline))
            {
                for (int i = 0; i < polyline.Count - 1; i++)
                {
                    corners.Add(polyline[i]);
                }
            }
            else
            {
                // Other curves are sampled at four equal-length divisions with ends included. For
                // a closed curve the end equals the start, so this yields four sample points
                // rather than true corners.
                var divisionParams = curve.DivideByCount(4, true);
                if (divisionParams != null)
                {
                    foreach (var t in divisionParams)
                    {
                        corners.Add(curve.PointAt(t));
                    }
                }
            }
            
            return corners;
        }

        /// <summary>
        /// Always returns a usable curve and sets both out values. On failure or missing data the
        /// result is the untouched bound with an identity transform, and debugInfo explains why.
        /// </summary>
        private Curve CalculatePerspectiveCorrection(Curve bound, List<Curve> referenceShapes, out Transform transform, out string debugInfo)
        {
            debugInfo = "";
            transform = Transform.Identity;

            try
            {
                var validShapes = new List<Curve>();
                foreach (var shape in referenceShapes)
                {
                    if (shape == null || !shape.IsClosed) continue;
                    var corners = GetCurveCorners(shape);
                    // Shapes with fewer than 4 corners, such as triangles, are skipped. Shapes
                    // with more than 4 are kept, but only their first four corners are used later.
                    if (corners.Count >= 4)
                    {
                        validShapes.Add(shape);
                    }
                }

                debugInfo = $"Found {validShapes.Count} valid 4-sided closed curves. ";

                if (validShapes.Count == 0)
                {
                    debugInfo += "Not enough information to calculate perspective correction.";
                    return bound;
                }

                var quadPointsList = new List<Point2f[]>();
                
                foreach (var shape in validShapes)
                {
                    var corners = GetCurveCorners(shape);
                    
                    if (corners.Count >= 4)
                    {
                        var orderedCorners = OrderQuadrilateralPoints(corners);
                        quadPointsList.Add(orderedCorners);
                    }
                }

                if (quadPointsList.Count == 0)
                {
                    debugInfo += "Could not extract valid corners from reference quadrilaterals.";
                    return bound;
                }

                // Averages corner i across all references after ordering. Two quads with corner 0
                // at (0,0) and (2,0) give an average corner 0 of (1,0). Ordering first is what
                // lets matching corners line up.
                var avgQuadPoints = new Point2f[4];
                for (int i = 0; i < 4; i++)
                {
                    float avgX = 0, avgY = 0;
                    foreach (var quadPoints in quadPointsList)
                    {
                        avgX += quadPoints[i].X;
                        avgY += quadPoints[i].Y;
                    }
                    avgQuadPoints[i] = new Point2f(avgX / quadPointsList.Count, avgY / quadPointsList.Count);
                }

                // The target rectangle takes the averaged quad's mean side lengths, so scale stays
                // close to the source. The quad (0,0),(4,0),(5,3),(-1,3) gives width (4+6)/2 = 5
                // and height (√10+√10)/2 ≈ 3.16.
                double targetWidth = CalculateTargetWidth(avgQuadPoints);
                double targetHeight = CalculateTargetHeight(avgQuadPoints);

                // Target corners follow the same order as avgQuadPoints, 0→1→2→3 around the
                // rectangle from the origin. GetPerspectiveTransform pairs the points by index.
                var targetPoints = new[]
                {
                    new Point2f(0, 0),
                    new Point2f((float)targetWidth, 0),
                    new Point2f((float)targetWidth, (float)targetHeight),
                    new Point2f(0, (float)targetHeight)
                };

                // Returns a 3×3 matrix of doubles. CreateRhinoTransform reads it with At<double>,
                // which depends on that element type.
                var perspectiveMatrix = Cv2.GetPerspectiveTransform(avgQuadPoints, targetPoints);

                // The bound's bounding-box centre is used as the anchor point that both the Rhino
                // transform and the warped bound bring back to its starting position.
                var boundBBox = bound.GetBoundingBox(true);
                var boundCenter = boundBBox.Center;

                transform = CreateRhinoTransform(perspectiveMatrix, boundCenter);

                var deformedBound = ApplyPerspectiveToBound(bound, perspectiveMatrix, boundCenter);

                perspectiveMatrix.Dispose();

                debugInfo += $"Perspective correction applied using {quadPointsList.Count} reference(s).";

                return deformedBound;
            }
            catch (Exception ex)
            {
                debugInfo = "Error: " + ex.Message;
                transform = Transform.Identity;
                return bound;
            }
        }

        /// <summary>
        /// Places the 2D homography in a 4×4 matrix. X and Y use the homography's rows, Z passes
        /// through, and the projective row becomes M30, M31 and M33. It then adds a translation
        /// chosen so that originalCenter maps onto itself.
        /// </summary>
        private Transform CreateRhinoTransform(Mat perspectiveMatrix, Point3d originalCenter)
        {
            double h00 = perspectiveMatrix.At<double>(0, 0);
            double h01 = perspectiveMatrix.At<double>(0, 1);
            double h02 = perspectiveMatrix.At<double>(0, 2);
        
            double h10 = perspectiveMatrix.At<double>(1, 0);
            double h11 = perspectiveMatrix.At<double>(1, 1);
            double h12 = perspectiveMatrix.At<double>(1, 2);
        
            double h20 = perspectiveMatrix.At<double>(2, 0);
            double h21 = perspectiveMatrix.At<double>(2, 1);
            double h22 = perspectiveMatrix.At<double>(2, 2);
        
            var transform = Transform.Identity;
            transform.M00 = h00; transform.M01 = h01; transform.M02 = 0; transform.M03 = h02;
            transform.M10 = h10; transform.M11 = h11; transform.M12 = 0; transform.M13 = h12;
            transform.M20 = 0;   transform.M21 = 0;   transform.M22 = 1; transform.M23 = 0;
            transform.M30 = h20; transform.M31 = h21; transform.M32 = 0; transform.M33 = h22;

            var origPt = originalCenter;
            double x = origPt.X, y = origPt.Y, z = origPt.Z;

            // Works out by hand where the centre lands, including division by the homogeneous W,
            // so the translation below cancels the shift exactly at that point.
            double transformedW = transform.M30 * x + transform.M31 * y + transform.M32 * z + transform.M33;
            double transformedX = (transform.M00 * x + transform.M01 * y + transform.M02 * z + transform.M03) / transformedW;
            double transformedY = (transform.M10 * x + transform.M11 * y + transform.M12 * z + transform.M13) / transformedW;
            double transformedZ = (transform.M20 * x + transform.M21 * y + transform.M22 * z + transform.M23) / transformedW;
            var transformedCenter = new Point3d(transformedX, transformedY, transformedZ);
        
            var translation = originalCenter - transformedCenter;

            // Translation is applied after the perspective, because the left factor acts last. The
            // net effect warps around the bound centre instead of moving the geometry toward the
            // target origin.
            return Transform.Translation(translation) * transform;
        }

        /// <summary>
        /// Maps the corners of a reference through the transform by hand with the W divide, then
        /// moves the result so its corner average matches the original corner average. Any shift in
        /// the transform is thereby replaced by re-centring on the shape itself.
        /// </summary>
        private Curve ApplyTransformToCurve(Curve curve, Transform transform)
        {
            var corners = GetCurveCorners(curve);
            // Curves with too few corners fall back to points at parameters 0, 0.25, 0.5 and 0.75.
            // These are parameter values, not fractions of length, so they are evenly spaced only
            // on a curve whose domain is 0 to 1.
            if (corners.Count < 4)
            {
                corners = new List<Point3d>
                {
                    curve.PointAt(0),
                    curve.PointAt(0.25),
                    curve.PointAt(0.5),
                    curve.PointAt(0.75)
                };
            }
    
            double sumX = 0, sumY = 0, sumZ = 0;
            foreach (var corner in corners)
            {
                sumX += corner.X;
                sumY += corner.Y;
                sumZ += corner.Z;
            }
            var avgOriginal = new Point3d(sumX / corners.Count, sumY / corners.Count, sumZ / corners.Count);
    
            var transformedCorners = new List<Point3d>();
            foreach (var corner in corners)
            {
                double x = corner.X, y = corner.Y, z = corner.Z;
        
                double transformedW = transform.M30 * x + transform.M31 * y + transform.M32 * z + transform.M33;
                double transformedX = (transform.M00 * x + transform.M01 * y + transform.M02 * z + transform.M03) / transformedW;
                double transformedY = (transform.M10 * x + transform.M11 * y + transform.M12 * z + transform.M13) / transformedW;
                double transformedZ = (transform.M20 * x + transform.M21 * y + transform.M22 * z + transform.M23) / transformedW;
        
                transformedCorners.Add(new Point3d(transformedX, transformedY, transformedZ));
            }
            
            sumX = 0; sumY = 0; sumZ = 0;
            foreach (var corner in transformedCorners)
            {
                sumX += corner.X;
                sumY += corner.Y;
                sumZ += corner.Z;
            }
            var avgTransformed = new Point3d(sumX / transformedCorners.Count, sumY / transformedCorners.Count, sumZ / transformedCorners.Count);
    
            var offsetToApply = avgOriginal - avgTransformed;
    
            var adjustedCorners = new List<Point3d>();
            foreach (var corner in transformedCorners)
            {
                adjustedCorners.Add(corner + offsetToApply);
            }
    
            // The output is always a closed straight-segment polyline through the mapped corners,
            // so the original curvature of a shape is not kept.
            adjustedCorners.Add(adjustedCorners[0]);
            var polyline = new Polyline(adjustedCorners);
            return polyline.ToNurbsCurve();
        }

        /// <summary>
        /// Takes the first four points and sorts them by angle around their centroid, using only X
        /// and Y. Atan2 runs from −π to π, so for the unit square around (0.5,0.5) the order is
        /// (0,0), (1,0), (1,1), (0,1): counter-clockwise, starting from the corner at the smallest
        /// angle.
        /// </summary>
        private Point2f[] OrderQuadrilateralPoints(List<Point3d> points)
        {
            var pts2f = new Point2f[4];
            for (int i = 0; i < 4; i++)
            {
                pts2f[i] = new Point2f((float)points[i].X, (float)points[i].Y);
            }

            var centroid = new Point2f(
                pts2f.Average(p => p.X),
                pts2f.Average(p => p.Y)
            );

            var sorted = pts2f.OrderBy(p => Math.Atan2(
                p.Y - centroid.Y,
                p.X - centroid.X
            )).ToArray();

            return new[] { sorted[0], sorted[1], sorted[2], sorted[3] };
        }

        /// <summary>
        /// Averages side 0–1 with side 3–2, treating those as the top and bottom edges in the order
        /// OrderQuadrilateralPoints produces.
        /// </summary>
        private double CalculateTargetWidth(Point2f[] quadPoints)
        {
            double topWidth = Distance(quadPoints[0], quadPoints[1]);
            double bottomWidth = Distance(quadPoints[3], quadPoints[2]);
            return (topWidth + bottomWidth) / 2.0;
        }

        /// <summary>
        /// Averages side 0–3 with side 1–2, the two remaining edges of the same ordering.
        /// </summary>
        private double CalculateTargetHeight(Point2f[] quadPoints)
        {
            double leftHeight = Distance(quadPoints[0], quadPoints[3]);
            double rightHeight = Distance(quadPoints[1], quadPoints[2]);
            return (leftHeight + rightHeight) / 2.0;
        }

        /// <summary>
        /// Computed in float to match the precision of OpenCV's Point2f, and widened to double by
        /// the callers.
        /// </summary>
        private float Distance(Point2f p1, Point2f p2)
        {
            float dx = p2.X - p1.X;
            float dy = p2.Y - p1.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Runs each corner through the OpenCV matrix in XY, keeping the corner's own Z. It then
        /// shifts the result so its corner average lands on originalCenter, which matches what
        /// CreateRhinoTransform does for the same bound.
        /// </summary>
        private Curve ApplyPerspectiveToBound(Curve bound, Mat perspectiveMatrix, Point3d originalCenter)
        {
            var corners = GetCurveCorners(bound);
            
            if (corners.Count < 4)
            {
                corners = new List<Point3d>
                {
                    bound.PointAt(0),
                    bound.PointAt(0.25),
                    bound.PointAt(0.5),
                    bound.PointAt(0.75)
                };
            }

            var transformedCorners = new List<Point3d>();
            foreach (var corner in corners)
            {
                var pt = new Point2f((float)corner.X, (float)corner.Y);
                // Each point goes through its own one-element call. The matrix divides by W for
                // every point, so straight edges stay straight but their lengths change unevenly.
                var transformed = Cv2.PerspectiveTransform(new[] { pt }, perspectiveMatrix);
                transformedCorners.Add(new Point3d(transformed[0].X, transformed[0].Y, corner.Z));
            }
    
            double sumX = 0, sumY = 0, sumZ = 0;
            foreach (var corner in transformedCorners)
            {
                sumX += corner.X;
                sumY += corner.Y;
                sumZ += corner.Z;
            }
            var avgTransformed = new Point3d(sumX / transformedCorners.Count, sumY / transformedCorners.Count, sumZ / transformedCorners.Count);
    
            // For a rectangle the corner average equals the bounding-box centre, so the warped
            // bound stays centred where the input was.
            var translation = originalCenter - avgTransformed;
    
            var adjustedCorners = new List<Point3d>();
            foreach (var corner in transformedCorners)
            {
                adjustedCorners.Add(corner + translation);
            }
    
            adjustedCorners.Add(adjustedCorners[0]);
            var polyline = new Polyline(adjustedCorners);
            return polyline.ToNurbsCurve();
        }

        /// <summary>
        /// Lets Grasshopper call DrawViewportWires, so the cached curves can be drawn.
        /// </summary>
        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure
        {
            get => GH_Exposure.tertiary;
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Properties.Resources.PerspectiveRectifier;
            }
        }

        /// <summary>
        /// Grasshopper saves components by this identifier, so changing it makes existing
        /// definitions lose this component.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("A31F5D43-1554-4AFD-A0BB-80C353B05786"); }
        }
    }
}
