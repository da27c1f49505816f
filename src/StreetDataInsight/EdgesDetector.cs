/*
 * Turns a list of images into closed contour polylines placed on 3D rectangles, one set for each
 * intensity domain. Each image is converted to grayscale, masked to the pixels inside a domain,
 * cleaned with a small open/close step, traced with OpenCV, and mapped into its rectangle with
 * optional segment reduction. Every solve also refreshes a cached 180-pixel preview overlay for
 * one chosen image, even when Run is off; the custom canvas attributes draw that overlay. The
 * contour cache is cleared at the start of every solve and filled only when Run is true.
 * DrawViewportWires then draws it in the same domain colours the overlay uses.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino;
using OpenCvSharp;
using Rhino.Geometry.Intersect;
using System.IO;
using System.Diagnostics;
using Point3d = Rhino.Geometry.Point3d;

namespace StreetDataInsight
{
    /// <summary>
    /// Runs two pipelines with the same threshold and morphology steps. The preview works in the
    /// source image's pixels and then scales the result into a bitmap of at most 180 pixels. The
    /// Run pipeline writes world-space polylines for every image.
    /// </summary>
    public class EdgesDetector : GH_Component
    {
        // -------------------
        // PREVIEW VARIABLES
        // -------------------
        private Bitmap previewBitmap;
        /// <summary>
        /// Disposed and refilled by ProcessPreviewImage. The shown code leaves at most one bitmap
        /// here: the overlay, or a copy of the original after an error.
        /// </summary>
        private List<Bitmap> processedPreviewBitmaps = new List<Bitmap>(); // Store multiple bitmaps with different thresholds
        /// <summary>
        /// Last preview path; null until the first preview build, so the first comparison always
        /// counts as a change.
        /// </summary>
        private string lastPreviewPath;
        /// <summary>
        /// Copy of the normalized domains used for the last preview; null at first, which
        /// AreDomainsEqual treats as unequal.
        /// </summary>
        private List<Interval> lastThresholdDomains; // Store multiple thresholds
        /// <summary>
        /// -1 can never match a clamped tolerance (always &gt;= 0), so the first solve sees a
        /// tolerance change: |-1 - 0| = 1 &gt; 0.0001.
        /// </summary>
        private double lastTolerance = -1;
        /// <summary>
        /// Forces the first preview build; cleared after each rebuild and not set again in this
        /// class.
        /// </summary>
        private bool needsProcessing = true;

        // Store grouped contours by threshold domain and image: [thresholdIndex][imageIndex][contour]
        private List<List<List<Polyline>>> _contoursByDomainAndImage = new();

        // -------------------
        // COMPONENT CONSTRUCTOR
        // -------------------
        public EdgesDetector()
          : base("Imaging | Contour Detector", "Contour Detector",
              "Extracts contour lines from an image and rebuilds them as simplified polylines.",
              "StreetDataInsight", "07 | Imaging")
        {
        }

        // -------------------
        // INPUT PARAMETERS
        // -------------------
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Optional; with no paths, both the preview and the Run pass are skipped.
            pManager.AddParameter(new Param_FilePath(),
                "Image", "Img", "File paths to images in sequential order.", GH_ParamAccess.list);
            // Clamped into the list range in SolveInstance, so out-of-range values select the
            // first or last image.
            pManager.AddIntegerParameter("Index", "Index",
                "Index of the image to preview from Imeage.", GH_ParamAccess.item, 0);
            // When running, this must have exactly one rectangle per image path, matched by index.
            pManager.AddRectangleParameter("Bounds", "Bnd",
                "3D rectangles defining position and scale of each image.", GH_ParamAccess.list);
            // Left empty, SolveInstance substitutes the single domain 75 to 170.
            pManager.AddIntervalParameter("Threshold", "Thr",
                "Intensity domains (0–255) for contour detection.", GH_ParamAccess.list);
            // Negative values are clamped to 0, and 0 keeps every traced point.
            pManager.AddNumberParameter("Tolerance", "Tol",
                "Tolerance for simplifying polylines (0 = no simplification, Recommended: 0.001-0.01).",
                GH_ParamAccess.item, 0.005);
            // Gates only the batch contour pass; the preview updates whatever this is.
            pManager.AddBooleanParameter("Run", "Run",
                "A boolean value to trigger the edge detection.", GH_ParamAccess.item, false);
            // Inputs 0, 2 and 3 may be empty; the other three have registered defaults.
            pManager[0].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        // -------------------
        // OUTPUT PARAMETERS
        // -------------------
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Branch paths are {threshold index; image index}, in input order.
            pManager.AddCurveParameter("Contours", "Cont",
                "Detected contours from each image organized by threshold domain.", GH_ParamAccess.tree);
            // Empty string when not running, elapsed seconds on success, or an error text.
            pManager.AddTextParameter("Time", "Time",
                "Processing time message or error.", GH_ParamAccess.item);
        }

        // -------------------
        // SOLVE INSTANCE
        // -------------------
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Reset contours
            _contoursByDomainAndImage.Clear();

            // Times the whole solve, including the preview work done before the Run check.
            Stopwatch sw = Stopwatch.StartNew();
            List<string> imageFiles = new List<string>();
            int previewIndex = 0;
            List<Rectangle3d> bnds = new List<Rectangle3d>();
            List<Interval> thrDomains = new List<Interval>();
            double tolerance = 0.005;
            bool run = false;

            // Return values are ignored here; an unset list simply stays empty.
            DA.GetDataList(0, imageFiles);
            DA.GetData(1, ref previewIndex);
            DA.GetDataList(2, bnds);
            // A failed fetch or an empty list both fall back to the default domain.
            if (!DA.GetDataList(3, thrDomains) || thrDomains == null || thrDomains.Count == 0)
            {
                // Default domain used when the Threshold input supplies nothing.
                thrDomains = new List<Interval> { new Interval(75, 170) };
            }
            // Keeps the registered default of 0.005 if nothing is supplied.
            DA.GetData(4, ref tolerance);
            DA.GetData(5, ref run);

            // Handle tolerance = 0 for no simplification
            if (tolerance < 0)
            {
                // Clamp negatives to 0; the later tolerance > 0 checks then skip simplification.
                tolerance = 0; // Allow 0 but no negative values
            }

            // Normalize threshold domains to ensure 0-255 range
            for (int i = 0; i < thrDomains.Count; i++)
            {
                // Each endpoint is clamped to 0..255 and the pair is reordered. Example: (300,
                // -20) gives t0 = 255 and t1 = 0, stored as (0, 255).
                double t0 = Math.Max(0, Math.Min(255, thrDomains[i].T0));
                double t1 = Math.Max(0, Math.Min(255, thrDomains[i].T1));
                thrDomains[i] = new Interval(Math.Min(t0, t1), Math.Max(t0, t1));
            }

            // ------------------------------------------------------
            // Update the single-image preview if needed
            // ------------------------------------------------------
            if (imageFiles != null && imageFiles.Count > 0)
            {
                // Example: with 5 images, index -2 becomes 0 and index 9 becomes 4.
                if (previewIndex < 0) previewIndex = 0;
                else if (previewIndex >= imageFiles.Count) previewIndex = imageFiles.Count - 1;

                string currentPreviewPath = imageFiles[previewIndex];
                // Any one of these changes, or the first run, triggers a preview rebuild.
                bool previewPathChanged = (lastPreviewPath != currentPreviewPath);
                bool thresholdsChanged = !AreDomainsEqual(lastThresholdDomains, thrDomains);
                // Tolerance changes of 0.0001 or less are treated as unchanged.
                bool toleranceChanged = Math.Abs(lastTolerance - tolerance) > 0.0001;

                if (previewPathChanged || thresholdsChanged || toleranceChanged || needsProcessing)
                {
                    // Load original preview image if path changed
                    if (previewPathChanged || previewBitmap == null)
                    {
                        // The untouched original is reloaded only for a new path or when nothing
                        // is cached; threshold or tolerance changes reuse it.
                        LoadPreviewBitmap(currentPreviewPath);
                    }

                    // Process all threshold domains for preview within the image rectangle bounds
                    Rectangle3d previewBound = Rectangle3d.Unset;
                    // With too few rectangles, previewBound stays Unset. It then fails the IsValid
                    // check in ProcessPreviewImage, so the preview shows raw pixel contours
                    // without tolerance reduction.
                    if (bnds != null && bnds.Count > previewIndex)
                    {
                        previewBound = bnds[previewIndex];
                    }

                    // The cache keys are updated only after the rebuild, so each key describes the
                    // bitmap actually shown.
                    ProcessPreviewImage(currentPreviewPath, thrDomains, tolerance, previewBound);
                    needsProcessing = false;
                    lastPreviewPath = currentPreviewPath;
                    // Stores a copy, so the cached domains do not share this solve's list.
                    lastThresholdDomains = new List<Interval>(thrDomains);
                    lastTolerance = tolerance;
                }
            }

            // ------------------------------------------------------
            // Process all images -> contours (Only if Run = true)
            // ------------------------------------------------------
            if (!run || imageFiles == null || imageFiles.Count == 0)
            {
                // Returns before the contour output is set; the cache was already cleared, so the
                // viewport draws nothing.
                sw.Stop();
                DA.SetData(1, ""); // Clear time info if not running
                return;
            }

            // Validate boundary rectangles
            if (bnds == null || bnds.Count == 0 || imageFiles.Count != bnds.Count)
            {
                // A length mismatch produces a warning and no contours, because images pair with
                // rectangles only by index.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Image list and bounds list must have the same length.");
                sw.Stop();
                DA.SetData(1, "Error: Image and bounds count mismatch");
                return;
            }

            // Any exception thrown here, outside the per-image catch in ProcessImageForContours,
            // is reported as an Error message.
            try
            {
                // Store grouped contours by threshold index
                // _contoursByDomainAndImage = [thresholdIndex][imageIndex][contoursList]
                for (int domainIdx = 0; domainIdx < thrDomains.Count; domainIdx++)
                {
                    // One bucket per domain is created before the images, so each image appends at
                    // the same index in every bucket.
                    _contoursByDomainAndImage.Add(new List<List<Polyline>>());
                }

                // Process images sequentially to maintain order and grouping
                for (int i = 0; i < imageFiles.Count; i++)
                {
                    // A missing or empty path still appends an empty list to every domain. This
                    // keeps image indices aligned: for [a, missing, c], c stays at index 2.
                    string imgPath = imageFiles[i];
                    if (string.IsNullOrEmpty(imgPath) || !File.Exists(imgPath))
                    {
                        for (int domainIdx = 0; domainIdx < thrDomains.Count; domainIdx++)
                            _contoursByDomainAndImage[domainIdx].Add(new List<Polyline>());
                        continue;
                    }

                    // Process each threshold domain separately for this image
                    for (int domainIdx = 0; domainIdx < thrDomains.Count; domainIdx++)
                    {
                        // The image is read and converted to grayscale again for each domain,
                        // because ProcessImageForContours handles one domain per call.
                        List<Polyline> contoursForImageAndDomain = new List<Polyline>();

                        // Process each domain separately
                        ProcessImageForContours(imgPath, bnds[i], thrDomains[domainIdx], tolerance, contoursForImageAndDomain);

                        // Store contours grouped by [threshold][image]
                        _contoursByDomainAndImage[domainIdx].Add(contoursForImageAndDomain);
                    }
                }

                // Build contours data tree to match the grouping: {threshold;image}
                DataTree<Curve> contoursOut = new DataTree<Curve>();
                // Walks the cache in domain-then-image order, matching the {threshold; image} path
                // scheme.
                for (int domainIdx = 0; domainIdx < thrDomains.Count; domainIdx++)
                {
                    for (int imgIdx = 0; imgIdx < _contoursByDomainAndImage[domainIdx].Count; imgIdx++)
                    {
                        // Example: the third image under the second domain lands on path {1;2}.
                        GH_Path path = new GH_Path(domainIdx, imgIdx);
                        foreach (Polyline contour in _contoursByDomainAndImage[domainIdx][imgIdx])
                        {
                            // Invalid polylines are dropped, so an image with no valid contours
                            // adds no curves under its path.
                            if (contour != null && contour.IsValid)
                            {
                                contoursOut.Add(contour.ToNurbsCurve(), path);
                            }
                        }
                    }
                }

                // Reached only when the whole loop succeeds; on an exception no tree is set.
                DA.SetDataTree(0, contoursOut);

                // ------------------------------------------------------
                // Stop timer and output total processing time
                // ------------------------------------------------------
                sw.Stop();

                // Output total processing time as string
                DA.SetData(1, $"Elapsed time: {sw.Elapsed.TotalSeconds:F2} seconds");
            }
            catch (Exception ex)
            {
                // The time output then carries an error text instead of seconds.
                sw.Stop();
                DA.SetData(1, $"Error in time calculation");
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Processing error: {ex.Message}");
            }
        }

        // -------------------
        // HELPER METHODS
        // -------------------
        private bool AreDomainsEqual(List<Interval> list1, List<Interval> list2)
        {
            // A null list, such as the first solve's cache, never compares equal, which forces a
            // rebuild.
            if (list1 == null || list2 == null) return false;
            // A different domain count always counts as a change.
            if (list1.Count != list2.Count) return false;

            for (int i = 0; i < list1.Count; i++)
            {
                // Compares position by position, so the same domains in another order count as a
                // change. Endpoints may differ by up to 0.001.
                if (Math.Abs(list1[i].T0 - list2[i].T0) > 0.001 || 
                    Math.Abs(list1[i].T1 - list2[i].T1) > 0.001)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Maps a domain index onto a two-segment gradient, so the preview overlay and the viewport
        /// colour each domain the same way.
        /// </summary>
        private Color GetDomainColor(int domainIndex, int totalDomains)
        {
            // Generate distinct colors for different threshold domains
            if (totalDomains == 1)
            {
                // A single domain gets the start colour, which also avoids dividing by zero in the
                // position formula.
                return Color.FromArgb(69, 134, 255); // Default blue
            }

            // Blend along a gradient from blue through green to amber
            float position = totalDomains > 1 ? (float)domainIndex / (float)(totalDomains - 1) : 0f; // 0 to 1
            if (position <= 0.5f)
            {
                // At position 0.5, blend is 1, giving (87, 199, 133). That is the upper segment's
                // start colour, so the gradient is continuous.
                float blend = position * 2f;
                return Color.FromArgb(
                    (int)(69f + 18f * blend),
                    (int)(134f + 65f * blend),
                    (int)(255f - 122f * blend));
            }

            // At position 1, upperBlend is 1, giving (255, 193, 10).
            float upperBlend = (position - 0.5f) * 2f;
            return Color.FromArgb(
                (int)(87f + 168f * upperBlend),
                (int)(199f - 6f * upperBlend),
                (int)(133f - 123f * upperBlend));
        }

        /// <summary>
        /// Returns only 1, 3 or 5. Examples: 640x480 gives 48, capped to 5; 45x60 gives 4, made odd
        /// as 3; 8x8 gives 0, raised to 1.
        /// </summary>
        private int ComputeKernelSize(int imgWidth, int imgHeight)
        {
            // Scale kernel to image size, but keep it safe for OpenCV morphological ops
            int minDim = Math.Min(imgWidth, imgHeight);
            // Integer division of the shorter side by 10, limited to 1..5.
            int k = Math.Max(1, Math.Min(5, minDim / 10)); // between 1 and 5
            // Even sizes 2 and 4 step down to 1 and 3.
            if (k % 2 == 0) k = Math.Max(1, k - 1);        // must be odd
            return k;
        }

        /// <summary>
        /// Replaces the cached original only when the file exists; otherwise the previous bitmap
        /// stays.
        /// </summary>
        private void LoadPreviewBitmap(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    if (previewBitmap != null)
                    {
                        // The old bitmap is disposed before replacement, since this component owns
                        // it.
                        previewBitmap.Dispose();
                    }
                    
                    // Keep original image for preview (no processing)
                    previewBitmap = new Bitmap(path);
                }
            }
            catch
            {
                // If loading throws, the cache becomes null and the next solve tries again,
                // because previewBitmap == null triggers a reload.
                previewBitmap = null;
            }
        }

        /// <summary>
        /// Builds one overlay: the scaled original with every domain's contours drawn in its domain
        /// colour. When the bound is valid and tolerance &gt; 0, the lines show the same reduction
        /// the Run output uses.
        /// </summary>
        private void ProcessPreviewImage(string path, List<Interval> thresholdDomains, double tolerance, Rectangle3d bound)
        {
            try
            {
                // Clear existing processed bitmaps
                foreach (var bitmap in processedPreviewBitmaps)
                {
                    // Old overlays are disposed first; the canvas attributes read index 0 of this
                    // list.
                    bitmap?.Dispose();
                }
                processedPreviewBitmaps.Clear();

                // Returns with the list empty, so the canvas shows its "Preview" placeholder.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    // If no original image, we can't process
                    return;
                }

                // Load original image for processing
                Mat originalMat = Cv2.ImRead(path, ImreadModes.Color);
                // An unreadable image also leaves the list empty.
                if (originalMat.Empty())
                {
                    return;
                }

                int imgWidth = originalMat.Width;
                int imgHeight = originalMat.Height;

                // Calculate scale factor to ensure image fits within 180x180 while maintaining aspect ratio
                double scaleFactor = Math.Min(180.0 / imgWidth, 180.0 / imgHeight);
                // Max(1, ...) keeps very thin images at least one pixel wide and tall.
                int newWidth = Math.Max(1, (int)(imgWidth * scaleFactor));
                int newHeight = Math.Max(1, (int)(imgHeight * scaleFactor));

                // First create the scaled original preview
                var scaledOriginalBitmap = new Bitmap(newWidth, newHeight);
                using (Graphics g = Graphics.FromImage(scaledOriginalBitmap))
                {
                    // Apply smooth scaling for preview
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    
                    // The temporary GDI+ copy is disposed as soon as it has been drawn.
                    using (var originalBitmap = MatToBitmap(originalMat))
                    {
                        g.DrawImage(originalBitmap, 0, 0, newWidth, newHeight);
                    }
                }

                // Create single overlay bitmap with all contours (always create it, even if no contours)
                var overlayBitmap = new Bitmap(newWidth, newHeight);
                using (Graphics g = Graphics.FromImage(overlayBitmap))
                {
                    // Apply high quality settings for smooth lines
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    
                    // Start with the scaled original image as background
                    g.DrawImage(scaledOriginalBitmap, 0, 0, newWidth, newHeight);

                    // Convert to grayscale for thresholding
                    Mat grayMat = new Mat();
                    // Thresholding needs a single channel, so OpenCV's BGR colour order is
                    // converted here.
                    Cv2.CvtColor(originalMat, grayMat, ColorConversionCodes.BGR2GRAY);

                    // The kernel size comes from the full-resolution size, matching
                    // ProcessImageForContours.
                    int kSize = ComputeKernelSize(imgWidth, imgHeight);

                    // Process each threshold domain
                    for (int domainIdx = 0; domainIdx < thresholdDomains.Count; domainIdx++)
                    {
                        var domain = thresholdDomains[domainIdx];
                        // Endpoints are truncated toward zero: a domain of 74.9 to 170.6 keeps
                        // intensities 74 through 170, inclusive.
                        int t0 = (int)domain.T0;
                        int t1 = (int)domain.T1;

                        // Threshold and contour detection for this domain
                        Mat mask = new Mat();
                        Cv2.InRange(grayMat, new Scalar(t0), new Scalar(t1), mask);

                        // Optional: small morphological cleanup
                        if (kSize > 1)
                        {
                            var kernelMorph = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(kSize, kSize));
                            Cv2.MorphologyEx(mask, mask, MorphTypes.Open, kernelMorph);
                            Cv2.MorphologyEx(mask, mask, MorphTypes.Close, kernelMorph);
                            kernelMorph.Dispose();
                        }

                        // List mode returns outer and hole contours alike, with no hierarchy.
                        // ApproxSimple keeps only the endpoints of straight pixel runs.
                        Cv2.FindContours(mask, out var contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);

                        // Use different colors for different threshold domains
                        Color domainColor = GetDomainColor(domainIdx, thresholdDomains.Count);
                        using (Pen contourPen = new Pen(domainColor, 2))
                        {
                            // Draw contours on the overlay with actual tolerance-applied geometry
                            foreach (var contour in contours)
                            {
                                // Traces of fewer than 3 points are skipped, as in the Run pass.
                                if (contour.Length >= 3)
                                {
                                    OpenCvSharp.Point[] displayContourPoints = contour;

                                    // Convert to Rhino Polyline, ensure closure, and simplify to match geometry exactly
                                    if (tolerance > 0 && bound.IsValid)
                                    {
                                        // Build a Polyline in world coordinates
                                        var worldPoints = new Polyline();
                                        foreach (var pt in contour)
                                        {
                                            // Tolerance is in world units, so the trace is moved
                                            // into the rectangle before it is reduced.
                                            var worldPt = TransformPointToBound(new Point2d(pt.X, pt.Y), bound, imgWidth, imgHeight);
                                            worldPoints.Add(worldPt);
                                        }
                                        
                                        // Ensure closed polyline before simplification
                                        if (worldPoints.Count > 0 && worldPoints[0] != worldPoints[worldPoints.Count - 1])
                                        {
                                            worldPoints.Add(worldPoints[0]);
                                        }
                                        
                                        // Apply tolerance simplification (same as final geometry)
                                        if (worldPoints.Count > 3)
                                        {
                                            // Reduction needs more than 3 points, so a closed
                                            // triangle is left as is.
                                            worldPoints.ReduceSegments(tolerance);
                                        }
                                        
                                        // Transform back to pixel coordinates for display with exact tolerance applied
                                        var simplifiedPixelPoints = new OpenCvSharp.Point[worldPoints.Count];
                                        for (int i = 0; i < worldPoints.Count; i++)
                                        {
                                            var pixelPoint = TransformPointFromBound(worldPoints[i], bound, imgWidth, imgHeight);
                                            simplifiedPixelPoints[i] = new OpenCvSharp.Point(
                                                (int)Math.Round(pixelPoint.X),
                                                (int)Math.Round(pixelPoint.Y)
                                            );
                                        }
                                        displayContourPoints = simplifiedPixelPoints;
                                    }

                                    // Scale contour points to fit preview size while maintaining aspect ratio
                                    var pointsF = new PointF[displayContourPoints.Length];
                                    for (int i = 0; i < displayContourPoints.Length; i++)
                                    {
                                        pointsF[i] = new PointF(
                                            (float)(displayContourPoints[i].X * scaleFactor),
                                            (float)(displayContourPoints[i].Y * scaleFactor)
                                        );
                                    }
                                    
                                    // DrawLines needs at least two points.
                                    if (pointsF.Length >= 2)
                                    {
                                        // Draw lines on the shared overlay for all threshold domains
                                        g.DrawLines(contourPen, pointsF);
                                    }
                                }
                            }
                        }

                        // Each domain's mask is released before the next one is built.
                        mask.Dispose();
                    }

                    grayMat.Dispose();
                }

                // Dispose the temporary scaled original bitmap
                scaledOriginalBitmap.Dispose();

                originalMat.Dispose();
                // The overlay becomes the single entry read by GetProcessedPreviewBitmap.
                processedPreviewBitmaps.Add(overlayBitmap);
            }
            catch
            {
                // On error, clear processed bitmaps
                processedPreviewBitmaps.Clear();
                // Add original image as fallback
                if (previewBitmap != null)
                {
                    // A copy is stored, because the list's contents are disposed on the next
                    // rebuild while previewBitmap is disposed separately.
                    processedPreviewBitmaps.Add(new Bitmap(previewBitmap));
                }
            }
        }

        /// <summary>
        /// Appends to the caller's list instead of returning one. If an exception occurs, a warning
        /// is added and the list keeps whatever was appended before the failure.
        /// </summary>
        private void ProcessImageForContours(string imgPath, Rectangle3d bound, Interval thresholdDomain, double tolerance, List<Polyline> contoursOutput)
        {
            try
            {
                // Load image
                Mat originalMat = Cv2.ImRead(imgPath, ImreadModes.Color);
                // The list stays empty, so this image still has its slot in the domain bucket.
                if (originalMat.Empty())
                {
                    return; // Skip invalid images silently
                }

                int imgWidth = originalMat.Width;
                int imgHeight = originalMat.Height;

                // Convert to grayscale
                Mat grayMat = new Mat();
                Cv2.CvtColor(originalMat, grayMat, ColorConversionCodes.BGR2GRAY);

                // Threshold to keep only pixels within the intensity domain
                int t0 = (int)thresholdDomain.T0;
                int t1 = (int)thresholdDomain.T1;
                Mat mask = new Mat();
                Cv2.InRange(grayMat, new Scalar(t0), new Scalar(t1), mask);

                // Optional: small morphological cleanup
                int kSize = ComputeKernelSize(imgWidth, imgHeight);
                // Created whatever kSize is; it is used only when larger than 1.
                var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(kSize, kSize));
                if (kSize > 1)
                {
                    Cv2.MorphologyEx(mask, mask, MorphTypes.Open, kernel);
                    Cv2.MorphologyEx(mask, mask, MorphTypes.Close, kernel);
                }

                // Find contours
                Cv2.FindContours(mask, out var contours, out _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);

                // Process contours: convert to world coordinates and apply tolerance
                foreach (var contour in contours)
                {
                    // Traces with fewer than 3 points cannot form a closed area.
                    if (contour.Length >= 3)
                    {
                        // Convert contour to world coordinates
                        Polyline worldPoly = new Polyline();
                        foreach (var pt in contour)
                        {
                            // Each pixel is placed in the rectangle, stretched independently along
                            // width and height.
                            Point3d worldPt = TransformPointToBound(new Point2d(pt.X, pt.Y), bound, imgWidth, imgHeight);
                            worldPoly.Add(worldPt);
                        }

                        // Ensure closed polyline
                        if (worldPoly.Count > 0 && worldPoly[0] != worldPoly[worldPoly.Count - 1])
                        {
                            worldPoly.Add(worldPoly[0]);
                        }

                        // Apply tolerance for simplification (only if tolerance > 0)
                        if (tolerance > 0 && worldPoly.Count > 3)
                        {
                            worldPoly.ReduceSegments(tolerance);
                        }

                        // Add the processed polyline to output
                        contoursOutput.Add(worldPoly);
                    }
                }

                // Dispose temporary Mats
                originalMat.Dispose();
                grayMat.Dispose();
                mask.Dispose();
                kernel.Dispose();
            }
            catch (Exception ex)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Error processing {imgPath}: {ex.Message}");
            }
        }

        /// <summary>
        /// Pixel x runs from Corner(0) toward Corner(1), and pixel y runs from Corner(3) back
        /// toward Corner(0), because image rows grow downward. Example: in a 200x100 image, pixel
        /// (0,100) maps to Corner(0) and pixel (100,0) to the middle of the Corner(3)-Corner(2)
        /// edge.
        /// </summary>
        private Point3d TransformPointToBound(Point2d pt, Rectangle3d bound, int imgWidth, int imgHeight)
        {
            // Normalize to rectangle UV
            double u = (double)pt.X / imgWidth;
            // Flips y so the image's top row lies along the Corner(3) side.
            double v = 1.0 - ((double)pt.Y / imgHeight);

            // Map normalized coordinates into rectangle plane
            Point3d corner = bound.Corner(0);
            Vector3d vecX = bound.Corner(1) - corner;
            Vector3d vecY = bound.Corner(3) - corner;
            return corner + vecX * u + vecY * v;
        }

        // Inverse mapping from 3D point on bound back to OpenCV pixel coords
        private Point2d TransformPointFromBound(Point3d pt3d, Rectangle3d bound, int imgWidth, int imgHeight)
        {
            // Compute UV in rectangle plane
            Point3d corner = bound.Corner(0);
            Vector3d vecX = bound.Corner(1) - corner;
            Vector3d vecY = bound.Corner(3) - corner;
            Vector3d delta = pt3d - corner;

            // Project delta onto basis vectors
            double u = (delta * vecX) / (vecX * vecX);
            double v = (delta * vecY) / (vecY * vecY);

            // Convert back to pixel coordinates (v flipped)
            double px = u * imgWidth;
            // Undoes the flip in TransformPointToBound.
            double py = (1.0 - v) * imgHeight;

            return new Point2d(px, py);
        }

        /// <summary>
        /// Copies a Mat into a 24-bit GDI+ bitmap row by row. GDI+ stores 24bpp pixels in
        /// blue-green-red byte order, the same as OpenCV, so no channel swap is needed.
        /// </summary>
        private static Bitmap MatToBitmap(Mat mat)
        {
            if (mat.Empty())
                return null;

            Mat mat3 = mat;
            bool needs3 = false;
            // Non-three-channel input is converted from grayscale into a temporary Mat.
            if (mat.Channels() != 3)
            {
                mat3 = new Mat();
                Cv2.CvtColor(mat, mat3, ColorConversionCodes.GRAY2BGR);
                needs3 = true;
            }

            int width = mat3.Width;
            int height = mat3.Height;
            // Copies only the pixel bytes of each row, skipping any padding.
            int rowBytes = width * 3;

            // The caller owns and must dispose the returned bitmap; ProcessPreviewImage wraps it
            // in a using block.
            Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            System.Drawing.Imaging.BitmapData bmpData =
                bmp.LockBits(new Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                bmp.PixelFormat);

            // One row buffer is reused. Rows are copied one at a time because the bitmap's stride
            // can include padding.
            byte[] buffer = new byte[rowBytes];
            for (int y = 0; y < height; y++)
            {
                IntPtr srcRow = mat3.Ptr(y);
                System.Runtime.InteropServices.Marshal.Copy(srcRow, buffer, 0, rowBytes);
                System.Runtime.InteropServices.Marshal.Copy(buffer, 0, bmpData.Scan0 + y * bmpData.Stride, rowBytes);
            }

            bmp.UnlockBits(bmpData);

            // Only the converted copy is disposed; the input Mat stays with the caller.
            if (needs3)
                mat3.Dispose();

            return bmp;
        }

        // Method to get preview bitmap for custom component attributes
        public Bitmap GetPreviewBitmap()
        {
            // Returns the cached original itself, not a copy; it is disposed when a new path
            // loads.
            return previewBitmap;
        }

        public Bitmap GetProcessedPreviewBitmap()
        {
            // The canvas attributes draw this overlay, or the placeholder text when it is null.
            return processedPreviewBitmaps.Count > 0 ? processedPreviewBitmaps[0] : null;
        }

        // Draws all cached contours from the most recent solve, grouped by threshold domain.
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Iterate through all threshold domains
            for (int domainIdx = 0; domainIdx < _contoursByDomainAndImage.Count; domainIdx++)
            {
                // Use different colors for different threshold domains
                Color domainColor = GetDomainColor(domainIdx, _contoursByDomainAndImage.Count);

                // Draw contours from all images for this threshold domain
                for (int imgIdx = 0; imgIdx < _contoursByDomainAndImage[domainIdx].Count; imgIdx++)
                {
                    // Draws cached world-space contours; the cache is empty after any solve that
                    // did not run.
                    foreach (var contour in _contoursByDomainAndImage[domainIdx][imgIdx])
                    {
                        // Same validity filter as the output tree, so the viewport matches the
                        // Cont output.
                        if (contour != null && contour.IsValid)
                        {
                            // Draw polyline in viewport
                            args.Display.DrawPolyline(contour, domainColor, 2);
                        }
                    }
                }
            }
        }

        public override bool IsPreviewCapable
        {
            // Enables DrawViewportWires to show the cached contours.
            get { return true; }
        }

        public override GH_Exposure Exposure
        {
            // Places the component in the fourth section of its toolbar panel.
            get { return GH_Exposure.quarternary; }
        }

        protected override Bitmap Icon => Properties.Resources.EdgeDetector;

        public override Guid ComponentGuid
        {
            // Grasshopper identifies saved instances of this component by this value.
            get { return new Guid("A6FFE8AA-BF17-42C0-B9DF-4007BC795F93"); }
        }

        public override void CreateAttributes()
        {
            // These attributes reserve a 180x180 area and draw GetProcessedPreviewBitmap into it.
            m_attributes = new EdgesDetectorComponentAttributes(this);
        }

        /// <summary>
        /// Inside this class, this nested type is the Point2d the transform helpers use, not
        /// Rhino's.
        /// </summary>
        private struct Point2d
        {
            public double X;
            public double Y;
            public Point2d(double x, double y) { X = x; Y = y; }
        }
    }
}
