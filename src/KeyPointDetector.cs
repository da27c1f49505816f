/*
 * Reads image files paired with 3D rectangles, detects SIFT keypoints in each image, and links
 * images whose features agree under a RANSAC homography, drawing inlier match lines in model
 * space. SolveInstance validates the inputs, rebuilds imageNodes and calls
 * ProcessImagesWithExposureNormalization. That method extracts features and then runs up to three
 * matching passes: nearest neighbours, small groups, then leftover single images. Each pass
 * consults comparisonCache to skip pairs already marked, and every accepted match appends lines to
 * imageRelations. FindConnectedGroups turns those relations into groups that steer the later
 * passes and the report.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using OpenCvSharp;
using Grasshopper.Kernel.Types;
using OpenCvSharp.Features2D;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper;
using Size = OpenCvSharp.Size;
using Point3d = Rhino.Geometry.Point3d;

namespace StreetDataInsight
{
    /// <summary>
    /// Per-run state lives in the fields below; it is reset at the start of each run, and the
    /// report, outputs and viewport preview read it afterwards.
    /// </summary>
    public class KeypointDetector : GH_Component
    {
        /// <summary>
        /// Holds one node per existing image file. Each node's Index equals its position in this
        /// list because indices are assigned after filtering, and later code relies on that when it
        /// reads imageNodes[idx] for group members.
        /// </summary>
        private List<ImageNode> imageNodes = new List<ImageNode>();
        /// <summary>
        /// Every accepted match adds one entry per drawn inlier line, so one image pair usually
        /// appears many times; FindConnectedGroups treats the entries as undirected edges.
        /// </summary>
        private List<ImageRelation> imageRelations = new List<ImageRelation>();
        /// <summary>
        /// Records which image pairs were compared and whether they matched, so the later passes
        /// skip pairs already marked in this run.
        /// </summary>
        private ComparisonCache comparisonCache = new ComparisonCache();

        /// <summary>
        /// Viewport display toggles, saved with the document by Write and restored by Read.
        /// </summary>
        public bool KeypointsVisible { get; set; } = true;
        public bool RelacionesVisible { get; set; } = true;

        /// <summary>
        /// Holds the points and curves that DrawViewportWires draws; a successful run replaces it
        /// whole, and errors or ClearData empty it.
        /// </summary>
        private (List<Point3d>, List<Curve>) previewData = (new List<Point3d>(), new List<Curve>());

        /// <summary>
        /// Longest image side in pixels after loading; it is also passed as the feature cap in the
        /// sensitive SIFT retry and as the RANSAC iteration limit.
        /// </summary>
        private const int MAX_PROCESSING_SIZE = 2000;
        private const int MIN_INLIERS = 8;
        /// <summary>
        /// Used as minConfidence for small-group matching and as a lower bound on the confidence
        /// floor for the edge-feature method.
        /// </summary>
        private const double MIN_INLIER_RATIO = 0.4;
        /// <summary>
        /// Passed to FLANN SearchParams as the number of checks for comparisons that are not
        /// 'final'; it does not cap the drawn lines.
        /// </summary>
        private const int MAX_LINES_PER_MATCH = 50;
        /// <summary>
        /// These three factors multiply the average neighbour distance to give the search radius of
        /// phases one, three and four; e.g. an average of 10 gives radii 20, 30 and 50.
        /// </summary>
        private const double MAX_INITIAL_DISTANCE_FACTOR = 2.0;
        private const double MAX_SMALL_GROUP_DISTANCE_FACTOR = 3.0;
        private const double MAX_FINAL_DISTANCE_FACTOR = 5.0;

        public KeypointDetector()
            : base("Imaging | Keypoint Detector", "Keypoint Detector",
                  "Detects visual key points and relationships between nearest neighbor images.",
                  "StreetDataInsight", "07 | Imaging") { }

        /// <summary>
        /// Because Images and Bounds are optional, empty inputs still reach SolveInstance and are
        /// reported through Message by its checks; the two lists are paired by position.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_FilePath(), "Images", "Img", "Image file paths in sequential order.", GH_ParamAccess.list);
            pManager.AddRectangleParameter("Bounds", "Bnd", "3D rectangles defining the position and scale of each image.", GH_ParamAccess.list);
            // Threshold becomes the ratio test: a match survives only if its best descriptor
            // distance is below Threshold times the second-best distance.
            pManager.AddNumberParameter("Threshold", "Thr", "Threshold for filtering feature matches (Range 0.5-0.9).", GH_ParamAccess.item, 0.75);
            pManager.AddIntegerParameter("Max Key Points", "MaxKp", "Maximum number of keypoints to detect per image.", GH_ParamAccess.item, 1000);
            pManager.AddIntegerParameter("Neighbors", "Nb", "Number of nearest neighbor images to match with each image.", GH_ParamAccess.item, 2);
            pManager.AddBooleanParameter("Run", "Run", "A boolean value to trigger the keypoint detection process.", GH_ParamAccess.item, false);
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Keypoints come out as a tree with one branch per image index; Matches and Relations
            // are parallel lists with one entry per ImageRelation.
            pManager.AddPointParameter("Keypoints", "Kp", "Detected feature points from all analyzed images.", GH_ParamAccess.tree);
            pManager.AddLineParameter("Matches", "Matches", "Lines connecting matched keypoints between related images.", GH_ParamAccess.list);
            pManager.AddTextParameter("Relations", "Rel", "Tuple pairs (Source, Target) indicating the image indices for each match line.", GH_ParamAccess.list);
            pManager.AddTextParameter("Success", "Success", "Processing status report with connection statistics.", GH_ParamAccess.item);
            pManager.AddTextParameter("Time", "Time", "Processing time in seconds.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Validates the inputs, then either shows an idle count summary (Run off) or runs full
        /// detection and matching; all five outputs are written on every path.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var imagesInput = new List<string>();
            var boundsInput = new List<Rectangle3d>();
            double threshold = 0.75;
            int maxKeypoints = 1000;
            int neighbors = 2;
            bool run = false;

            // The non-short-circuit | makes every GetData call run even after one fails; any
            // failure stops with the waiting message.
            if (!DA.GetDataList(0, imagesInput) | !DA.GetDataList(1, boundsInput) |
                !DA.GetData(2, ref threshold) | !DA.GetData(3, ref maxKeypoints) |
                !DA.GetData(4, ref neighbors) | !DA.GetData(5, ref run))
            {
                SetErrorState("Waiting for Image", DA);
                return;
            }

            if (imagesInput == null || imagesInput.Count == 0)
            {
                SetErrorState("Waiting for Image", DA);
                return;
            }

            if (boundsInput == null || boundsInput.Count == 0)
            {
                SetErrorState("Waiting for Bounds", DA);
                return;
            }

            if (imagesInput.Count != boundsInput.Count)
            {
                SetErrorState("Images and Bounds count mismatch", DA);
                return;
            }

            // At least one neighbour is requested, so phase one always asks for a candidate.
            neighbors = Math.Max(1, neighbors);

            // Only paths that exist on disk count; missing files are dropped here and again when
            // the nodes are built.
            int numValidImages = imagesInput.Count(File.Exists);

            if (numValidImages == 0)
            {
                SetErrorState("No valid image files found", DA);
                return;
            }

            // With Run off, the message shows the image count, that count times the keypoint cap,
            // and the neighbour count; previewData is left as it was.
            if (!run)
            {
                Message = $"{numValidImages} Imgs | {numValidImages * maxKeypoints} Kpts | {neighbors} Nbrs";
                SetEmptyOutputs(DA);
                return;
            }

            // Wall-clock start; the elapsed figure reported in Time covers clearing, extraction,
            // matching and report building.
            var stopwatch = DateTime.Now;

            // Disposes the previous run's nodes and their OpenCV mats before the list is rebuilt.
            ClearData();

            imageNodes.Clear();
            // Zip pairs each path with its rectangle by position. Select's index runs after the
            // Where, so with paths A, B (missing), C the nodes get indices 0 and 1, and C's
            // outputs carry index 1 rather than its input position 2.
            imageNodes.AddRange(imagesInput.Zip(boundsInput, (path, bounds) => new { path, bounds })
                                          .Where(x => File.Exists(x.path))
                                          .Select((x, i) => {
                                              var node = new ImageNode { Index = i, Bounds = x.bounds, ImagePath = x.path };
                                              // The centroid drives every distance-based neighbour
                                              // choice in the matching passes.
                                              node.CalculateCentroid();
                                              return node;
                                          }));

            if (imageNodes.Count == 0)
            {
                SetErrorState("No valid images processed", DA);
                return;
            }

            // Fills node keypoints, descriptors and imageRelations; everything below only reads
            // those results.
            ProcessImagesWithExposureNormalization(maxKeypoints, threshold, neighbors);

            var keypointTree = BuildKeypointTree();
            // The tree and this flat list transform each keypoint separately; the flat list feeds
            // only the preview.
            var keypoints = imageNodes.SelectMany(n => n.Keypoints.Select(kp => TransformKeypoint3D(kp, n))).ToList();
            // Matches and Relations are built from the same sequence, so item k of each describes
            // the same line.
            var curves = imageRelations.Select(r => new LineCurve(r.MatchLine) as Curve).ToList();
            var relations = imageRelations.Select(r => $"({r.SourceIndex}, {r.TargetIndex})").ToList();

            string report = GenerateSuccessReport();

            previewData = (keypoints, curves);
            // Overwrites the progress messages set during processing with the final counts.
            Message = $"Keypoints: {keypoints.Count} | Matches: {imageRelations.Count}";

            double elapsedSeconds = (DateTime.Now - stopwatch).TotalSeconds;
            DA.SetDataTree(0, keypointTree);
            DA.SetDataList(1, curves);
            DA.SetDataList(2, relations);
            DA.SetData(3, report);
            DA.SetData(4, $"Elapsed time: {elapsedSeconds:F2} seconds");
        }

        private GH_Structure<GH_Point> BuildKeypointTree()
        {
            var tree = new GH_Structure<GH_Point>();
            foreach (var node in imageNodes)
            {
                var path = new GH_Path(node.Index);
                // Branch {Index} holds that image's transformed keypoints in keypoint order.
                tree.AppendRange(node.Keypoints.Select(kp => new GH_Point(TransformKeypoint3D(kp, node))), path);
            }
            return tree;
        }

        /// <summary>
        /// Builds the Success text: one STATUS line, then a GROUPS block listing each group with
        /// its match-line count, then an ISOLATED line when that list is non-empty.
        /// </summary>
        private string GenerateSuccessReport()
        {
            var groups = FindConnectedGroups(); 
            var connectedImages = new HashSet<int>();

            foreach (var group in groups)
            {
                foreach (var imgIdx in group)
                {
                    connectedImages.Add(imgIdx);
                }
            }
            var isolatedImgList = Enumerable.Range(0, imageNodes.Count).Where(i => !connectedImages.Contains(i)).ToList();
            var rep = new System.Text.StringBuilder();

            rep.AppendLine($"STATUS | PROCESSED:{imageNodes.Count} | CONNECTED:{connectedImages.Count} | ISOLATED:{isolatedImgList.Count}");

            if (groups.Count > 0)
            {
                rep.AppendLine($"GROUPS | COUNT:{groups.Count}");
                for (int i = 0; i < groups.Count; i++)
                {
                    var group = groups[i];
                    // Counts relation entries, not image pairs, so a pair joined by 15 inlier
                    // lines contributes 15.
                    var relationCount = imageRelations.Count(r => group.Contains(r.SourceIndex) && group.Contains(r.TargetIndex));
                    rep.AppendLine($"GROUP_{i + 1} | IMAGES:[{string.Join(",", group)}] | SIZE:{group.Count} | MATCHES:{relationCount}");
                }
            }

            if (isolatedImgList.Count > 0)
            {
                rep.AppendLine($"ISOLATED | IMAGES:[{string.Join(",", isolatedImgList)}] | COUNT:{isolatedImgList.Count}");
            }

            // TrimEnd drops the trailing newline left by the last AppendLine.
            return rep.ToString().TrimEnd();
        }

        /// <summary>
        /// Shared path for validation failures: it sets the message, writes empty outputs and
        /// empties the preview.
        /// </summary>
        private void SetErrorState(string message, IGH_DataAccess DA)
        {
            Message = message;
            SetEmptyOutputs(DA);
            ClearPreviewData();
        }

        private void SetEmptyOutputs(IGH_DataAccess DA)
        {
            DA.SetDataTree(0, new GH_Structure<GH_Point>());
            DA.SetDataList(1, new List<Curve>());
            DA.SetDataList(2, new List<string>());
            // Fixed texts give Success and Time a value even when nothing ran; the Run-off path
            // writes them as well.
            DA.SetData(3, "ERROR | No processing completed");
            DA.SetData(4, "Error in time calculation");
        }

        private void ClearPreviewData()
        {
            previewData = (new List<Point3d>(), new List<Curve>());
        }

        /// <summary>
        /// Nodes own OpenCV mats, so they are disposed to release native memory before the list is
        /// cleared.
        /// </summary>
        private void ClearData()
        {
            imageNodes.ForEach(n => n.Dispose());
            imageNodes.Clear();
            imageRelations.Clear();
            ClearPreviewData();
        }

        /// <summary>
        /// Draws only from previewData, so the display shows the last successful run until an error
        /// or a new run replaces it.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (KeypointsVisible)
                previewData.Item1.ForEach(pt => args.Display.DrawPoint(pt, Rhino.Display.PointStyle.X, 2, System.Drawing.Color.Red));
            if (RelacionesVisible)
                previewData.Item2.ForEach(curve => args.Display.DrawCurve(curve, System.Drawing.Color.Lime, 1));
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("KeypointsVisible", KeypointsVisible);
            writer.SetBoolean("RelacionesVisible", RelacionesVisible);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Missing keys fall back to true, the same default as the properties.
            KeypointsVisible = reader.ItemExists("KeypointsVisible") ? reader.GetBoolean("KeypointsVisible") : true;
            RelacionesVisible = reader.ItemExists("RelacionesVisible") ? reader.GetBoolean("RelacionesVisible") : true;
            return base.Read(reader);
        }

        public override void CreateAttributes() => m_attributes = new KeyPointDetectorAttributes(this);
        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override Bitmap Icon => Properties.Resources.KP;
        public override Guid ComponentGuid => new Guid("d32e2d41-21d0-49b3-9e7a-65c8c5f8f4bc");

        /// <summary>
        /// Returns the mean distance from each centroid to its nearest maxNeighbors others. E.g.
        /// centroids at x = 0, 10, 20 with maxNeighbors 3 give (10+20)+(10+10)+(10+20) = 80 over 6
        /// distances, or 13.33. With fewer than two images nothing is summed and double.MaxValue is
        /// returned.
        /// </summary>
        private double CalculateAverageNeighborDistance(int maxNeighbors = 3)
        {
            var totalDistance = 0.0;
            var count = 0;

            foreach (var node in imageNodes)
            {
                // Sorting all nodes for each node makes this O(n² log n) for n images.
                var nearestNeighbors = imageNodes
                    .Where(n => n.Index != node.Index)
                    .OrderBy(n => node.Centroid.DistanceTo(n.Centroid))
                    .Take(maxNeighbors);

                foreach (var neighbor in nearestNeighbors)
                {
                    totalDistance += node.Centroid.DistanceTo(neighbor.Centroid);
                    count++;
                }
            }

            return count > 0 ? totalDistance / count : double.MaxValue;
        }

        /// <summary>
        /// Extracts features for every node, adds extra features for images flagged as low-feature,
        /// then runs the matching phases with radii scaled from the average neighbour distance. The
        /// order matters: cached images and histograms must exist before any matching, and each
        /// phase reads the groups left by the previous one.
        /// </summary>
        private void ProcessImagesWithExposureNormalization(int maxKeypoints, double ratioTest, int neighbors)
        {
            // Both are reset so that entries from an earlier call cannot suppress comparisons or
            // pad the relations of this run.
            comparisonCache.Clear();
            imageRelations.Clear();

            // SIFT with maxKeypoints as the feature cap, 3 layers per octave, contrast threshold
            // 0.04, edge threshold 10 and sigma 1.6; the same detector also computes descriptors
            // for the enhanced pass.
            using (var sift = SIFT.Create(maxKeypoints, 3, 0.04, 10, 1.6))
            {
                Message = "Processing with exposure normalization";

                foreach (var node in imageNodes)
                {
                    using (var img = LoadAndResizeImage(node.ImagePath))
                    {
                        // An unreadable file is skipped, and that node's feature fields stay as
                        // they were.
                        if (img.Empty()) continue;

                        // The image is cached before preprocessing so that
                        // PrecomputeEnhancedFeatures and TransformKeypoint3D can read the resized
                        // colour image.
                        node.CacheOriginalImage(img);

                        using (var processed = PreprocessImage(img))
                        using (var edgeMask = CreateEdgeMask(processed))
                        {
                            // Detection runs on the blurred grayscale image and only inside
                            // non-zero mask pixels, which is the dilated band around strong edges.
                            var keypoints = sift.Detect(processed, edgeMask);
                            // Old descriptors are disposed before replacement. Compute can drop
                            // keypoints it cannot describe, so node.Keypoints is taken from the
                            // array it returns by ref.
                            node.Descriptors?.Dispose();
                            node.Descriptors = new Mat();
                            sift.Compute(processed, ref keypoints, node.Descriptors);
                            node.Keypoints = keypoints;
                        }

                        node.ProcessedImage?.Dispose();
                        node.ProcessedImage = img.Clone();
                        // The histogram comes from the loaded colour image, not the blurred one.
                        node.Histogram = ComputeHistogram(img);
                    }
                }

                // Only flagged nodes get normalized and edge features; TryAllMatchingMethods
                // checks those fields before using them.
                var lowFeatureNodes = imageNodes.Where(n => n.IsLowFeatureImage).ToList();
                Message = $"Found {lowFeatureNodes.Count} low-feature images";

                if (lowFeatureNodes.Count > 0)
                {
                    PrecomputeEnhancedFeatures(lowFeatureNodes, sift);
                }

                // The phases use 2×, 3× and 5× this value as their search radius.
                var criticalMaxDistance = CalculateAverageNeighborDistance(3);
                Message = $"Average neighbor distance: {criticalMaxDistance:F2}";

                // PHASE 1: Match with nearest neighbors
                if (imageNodes.Count > 1)
                {
                    // Phase one needs at least two images; ratioTest and neighbors come straight
                    // from the inputs.
                    MatchWithNearestNeighbors(sift, ratioTest, neighbors, criticalMaxDistance * MAX_INITIAL_DISTANCE_FACTOR);
                }

                // PHASE 2: Analyze resulting groups
                var initialGroups = FindConnectedGroups();
                // Groups of up to three images count as small, singletons included; larger groups
                // serve as anchors in phase three.
                var smallGroups = initialGroups.Where(g => g.Count <= 3).ToList();
                var mainGroups = initialGroups.Where(g => g.Count > 3).ToList();

                Message = $"{initialGroups.Count} groups, {smallGroups.Count} small groups";

                // PHASE 3: Connect small groups based on spatial distance
                if (smallGroups.Count > 0)
                {
                    ConnectSmallGroupsOptimized(smallGroups, mainGroups, ratioTest, criticalMaxDistance * MAX_SMALL_GROUP_DISTANCE_FACTOR);
                }

                // PHASE 4: Final connection for isolated images
                var finalGroups = FindConnectedGroups();
                // Isolated here means sitting in a group of size one after phase three.
                var isolatedNodes = GetIsolatedNodes(finalGroups);

                if (isolatedNodes.Count > 0)
                {
                    Message = $"Final attempt for {isolatedNodes.Count} isolated images";
                    ConnectFinalIsolatedOptimized(isolatedNodes, finalGroups, ratioTest, criticalMaxDistance * MAX_FINAL_DISTANCE_FACTOR);
                }

                // Last progress message; SolveInstance replaces it with final counts when the run
                // completes.
                Message = $"Total comparisons: {comparisonCache.AttemptedCount} attempted, {comparisonCache.SuccessfulCount} successful";
            }
        }

        /// <summary>
        /// For each flagged node, computes CLAHE-boosted SIFT features, with a more sensitive
        /// detector retried when fewer than 8 keypoints appear. When the node's multi-threshold
        /// edge map has more than 1000 set pixels, it also computes ORB features on that map.
        /// </summary>
        private void PrecomputeEnhancedFeatures(List<ImageNode> nodes, Feature2D sift)
        {
            foreach (var node in nodes)
            {
                var img = node.GetCachedImage();
                if (img == null || img.Empty()) continue;

                using (var normalizedImg = ApplyHighContrast(img))
                using (var enhancedMask = CreateEdgeMask(normalizedImg))
                {
                    var enhancedKeypoints = sift.Detect(normalizedImg, enhancedMask);

                    if (enhancedKeypoints.Length < 8)
                    {
                        // The sensitive retry uses contrast threshold 0.01 instead of 0.04, edge
                        // threshold 100 instead of 10, and sigma 1.2, which admits much weaker and
                        // more edge-like points.
                        using (var sensitiveSift = SIFT.Create(MAX_PROCESSING_SIZE, 3, 0.01, 100, 1.2))
                        {
                            enhancedKeypoints = sensitiveSift.Detect(normalizedImg, enhancedMask);
                        }
                    }

                    node.NormalizedDescriptors?.Dispose();
                    node.NormalizedDescriptors = new Mat();
                    // Descriptors are always computed with the main SIFT, also for points found by
                    // the sensitive detector.
                    sift.Compute(normalizedImg, ref enhancedKeypoints, node.NormalizedDescriptors);
                    node.NormalizedKeypoints = enhancedKeypoints;
                }

                using (var edgeFeatures = ExtractEnhancedEdgeFeatures(img))
                {
                    // ORB runs only on edge maps with more than 1000 set pixels; nodes below that
                    // keep their previous EdgeDescriptors.
                    if (CountNonZeroPixels(edgeFeatures) > 1000)
                    {
                        // Settings are 500 features, scale factor 1.2, 8 levels, edge threshold
                        // 31, first level 0, WTA_K 2, Harris scoring, patch size 31 and FAST
                        // threshold 20. The descriptors are binary, so the brute-force matcher
                        // uses Hamming distance for them.
                        using (var edgeOrb = ORB.Create(500, 1.2f, 8, 31, 0, 2, ORBScoreType.Harris, 31, 20))
                        {
                            var edgeKeypoints = edgeOrb.Detect(edgeFeatures);
                            node.EdgeDescriptors?.Dispose();
                            node.EdgeDescriptors = new Mat();
                            edgeOrb.Compute(edgeFeatures, ref edgeKeypoints, node.EdgeDescriptors);
                            node.EdgeKeypoints = edgeKeypoints;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Phase one: each image takes its nearest `neighbors` images within maxDistance, and a
        /// pair is compared only from its lower index. So (3,5) is tried when 5 is among 3's
        /// nearest, but not when only 3 is among 5's nearest.
        /// </summary>
        private void MatchWithNearestNeighbors(Feature2D sift, double ratioTest, int neighbors, double maxDistance)
        {
            int attempted = 0;
            int skipped = 0;

            for (int i = 0; i < imageNodes.Count; i++)
            {
                var currentNode = imageNodes[i];

                var nearbyNodes = imageNodes
                    .Select((node, idx) => new { Node = node, Index = idx, Distance = currentNode.Centroid.DistanceTo(node.Centroid) })
                    .Where(x => x.Index != i && x.Distance <= maxDistance)
                    .OrderBy(x => x.Distance)
                    .Take(neighbors);

                foreach (var candidate in nearbyNodes)
                {
                    // The lower-index-first rule keeps this loop from comparing a pair twice.
                    if (i < candidate.Index)
                    {
                        if (!comparisonCache.HasBeenAttempted(i, candidate.Index))
                        {
                            // A minConfidence of 0.7 on boostedConfidence (twice the inlier ratio,
                            // capped at 1) requires at least 35% inliers. The 'initial' label
                            // selects the default thresholds: 6 matches, 3 px RANSAC tolerance, 6
                            // inliers and 20 lines.
                            bool matched = CompareImagesSIFT(currentNode, candidate.Node, ratioTest, 0.7, "initial");
                            comparisonCache.MarkAttempted(i, candidate.Index, matched);
                            attempted++;
                        }
                        else
                        {
                            skipped++;
                        }
                    }
                }
            }

            Message = $"Initial matching: {attempted} comparisons, {skipped} skipped (cached)";
        }

        /// <summary>
        /// Phase three works in two steps on the groups as they were before this call. First, each
        /// pair of small groups is tried on up to three closest image pairs. Then each small-group
        /// image is tried against up to five nearest images from the main groups.
        /// </summary>
        private void ConnectSmallGroupsOptimized(List<List<int>> smallGroups, List<List<int>> mainGroups, double ratioTest, double maxDistance)
        {
            Message = $"Connecting {smallGroups.Count} small groups with spatial constraints";

            int attempted = 0;
            int skippedDistance = 0;
            int skippedCache = 0;

            for (int i = 0; i < smallGroups.Count - 1; i++)
            {
                for (int j = i + 1; j < smallGroups.Count; j++)
                {
                    var group1 = smallGroups[i];
                    var group2 = smallGroups[j];

                    // The closest centroid distance between the two groups decides whether the
                    // pair is tried at all.
                    double minGroupDistance = double.MaxValue;
                    foreach (var idx1 in group1)
                    {
                        foreach (var idx2 in group2)
                        {
                            var distance = imageNodes[idx1].Centroid.DistanceTo(imageNodes[idx2].Centroid);
                            if (distance < minGroupDistance)
                                minGroupDistance = distance;
                        }
                    }

                    if (minGroupDistance > maxDistance)
                    {
                        // Counts every image pair the distance test removed, e.g. 2×3 = 6 for
                        // groups of two and three.
                        skippedDistance += group1.Count * group2.Count;
                        continue;
                    }

                    var candidatePairs = new List<(int, int, double)>();
                    foreach (var idx1 in group1)
                    {
                        foreach (var idx2 in group2)
                        {
                            var distance = imageNodes[idx1].Centroid.DistanceTo(imageNodes[idx2].Centroid);
                            if (distance <= maxDistance)
                            {
                                candidatePairs.Add((idx1, idx2, distance));
                            }
                        }
                    }

                    // Only the three closest cross-group pairs are tried, stopping at the first
                    // success.
                    candidatePairs = candidatePairs.OrderBy(p => p.Item3).Take(3).ToList();

                    foreach (var (idx1, idx2, distance) in candidatePairs)
                    {
                        if (comparisonCache.HasBeenAttempted(idx1, idx2))
                        {
                            skippedCache++;
                            continue;
                        }

                        var node1 = imageNodes[idx1];
                        var node2 = imageNodes[idx2];

                        // minConfidence is 0.4 here, so methods that do not raise it need at least
                        // 20% inliers.
                        bool matched = TryAllMatchingMethods(node1, node2, ratioTest, MIN_INLIER_RATIO, "small-group");
                        comparisonCache.MarkAttempted(idx1, idx2, matched);
                        attempted++;

                        if (matched)
                            break;
                    }
                }
            }

            // Images from the main groups are the only anchors for the second step; with no main
            // groups, that step compares nothing.
            var mainGroupIndices = mainGroups.SelectMany(g => g).ToHashSet();
            var mainImageNodes = mainGroupIndices.Select(idx => imageNodes[idx]).ToList();

            foreach (var smallGroup in smallGroups)
            {
                foreach (var imgIdx in smallGroup)
                {
                    var node = imageNodes[imgIdx];

                    var nearbyMainNodes = mainImageNodes
                        .Where(n => n.Index != node.Index)
                        .Select(n => new { Node = n, Distance = node.Centroid.DistanceTo(n.Centroid) })
                        .Where(x => x.Distance <= maxDistance)
                        .OrderBy(x => x.Distance)
                        .Take(5)
                        .ToList();

                    foreach (var nearby in nearbyMainNodes)
                    {
                        if (comparisonCache.HasBeenAttempted(node.Index, nearby.Node.Index))
                        {
                            skippedCache++;
                            continue;
                        }

                        // A looser 0.3 floor, though the SIFT-FLANN method still raises it to 0.5.
                        bool connected = TryAllMatchingMethods(node, nearby.Node, ratioTest, 0.3, "small-to-main");
                        comparisonCache.MarkAttempted(node.Index, nearby.Node.Index, connected);
                        attempted++;

                        if (connected)
                            break;
                    }
                }
            }

            Message = $"Small groups: {attempted} comparisons, {skippedDistance} skipped (distance), {skippedCache} skipped (cached)";
        }

        /// <summary>
        /// Phase four tries each remaining single image against up to three nearest images of the
        /// largest group within maxDistance, using a looser ratio and confidence. The 'final' label
        /// in the context switches the matchers to their most lenient thresholds.
        /// </summary>
        private void ConnectFinalIsolatedOptimized(List<ImageNode> isolated, List<List<int>> groups, double ratioTest, double maxDistance)
        {
            var largestGroup = groups.OrderByDescending(g => g.Count).FirstOrDefault();
            // An empty group list means there are no nodes, so there is nothing to connect.
            if (largestGroup == null) return;

            var largestGroupNodes = largestGroup.Select(idx => imageNodes[idx]).ToList();
            int attempted = 0;
            int skippedDistance = 0;
            int skippedCache = 0;

            foreach (var isolatedNode in isolated)
            {
                var candidates = largestGroupNodes
                    .Where(n => n.Index != isolatedNode.Index)
                    .Select(n => new { Node = n, Distance = isolatedNode.Centroid.DistanceTo(n.Centroid) })
                    .Where(x => x.Distance <= maxDistance)
                    .OrderBy(x => x.Distance)
                    .Take(3)
                    .ToList();

                if (!candidates.Any())
                {
                    skippedDistance++;
                    continue;
                }

                foreach (var candidate in candidates)
                {
                    if (comparisonCache.HasBeenAttempted(isolatedNode.Index, candidate.Node.Index))
                    {
                        skippedCache++;
                        continue;
                    }

                    // The ratio is relaxed by 0.15 and capped at 0.9, so 0.75 becomes 0.9 and 0.6
                    // becomes 0.75. A minConfidence of 0.15 means about 7.5% inliers, before the
                    // per-method floors apply.
                    bool matched = TryAllMatchingMethods(isolatedNode, candidate.Node, Math.Min(ratioTest + 0.15, 0.9), 0.15, "final-attempt");
                    comparisonCache.MarkAttempted(isolatedNode.Index, candidate.Node.Index, matched);
                    attempted++;

                    if (matched)
                        break;
                }
            }

            Message = $"Final isolated: {attempted} comparisons, {skippedDistance} skipped (distance), {skippedCache} skipped (cached)";
        }

        /// <summary>
        /// Applies a histogram gate, then runs a list of matchers in order until one accepts. The
        /// closures defer each comparison, so later methods run only when earlier ones fail, and an
        /// accepting method has already added its relation lines.
        /// </summary>
        private bool TryAllMatchingMethods(ImageNode node1, ImageNode node2, double ratioTest, double minConfidence, string context)
        {
            var histSim = CompareHistograms(node1, node2);
            // A histogram intersection below 0.15 means the tone distributions barely overlap, and
            // no feature matching is tried.
            if (histSim < 0.15)
                return false;

            var methods = new List<Func<bool>>();

            // Plain SIFT through FLANN, needing at least 8 keypoints per image and a confidence of
            // at least 0.5.
            if (!node1.Descriptors.Empty() && !node2.Descriptors.Empty() &&
                node1.Keypoints.Length >= 8 && node2.Keypoints.Length >= 8)
            {
                methods.Add(() => CompareImagesWithFLANN(
                    node1, node2,
                    node1.Keypoints, node1.Descriptors,
                    node2.Keypoints, node2.Descriptors,
                    ratioTest, Math.Max(minConfidence, 0.5), $"{context}-sift-flann"));
            }

            // Normalized SIFT through FLANN, needing at least 6 keypoints per image and using
            // minConfidence as given.
            if (!node1.NormalizedDescriptors.Empty() && !node2.NormalizedDescriptors.Empty() &&
                node1.NormalizedKeypoints.Length >= 6 && node2.NormalizedKeypoints.Length >= 6)
            {
                methods.Add(() => CompareImagesWithFLANN(
                    node1, node2,
                    node1.NormalizedKeypoints, node1.NormalizedDescriptors,
                    node2.NormalizedKeypoints, node2.NormalizedDescriptors,
                    ratioTest, minConfidence, $"{context}-normalized-flann"));
            }

            // The same normalized features again, through brute force with the ratio loosened by
            // 0.1 and capped at 0.85.
            if (!node1.NormalizedDescriptors.Empty() && !node2.NormalizedDescriptors.Empty())
            {
                methods.Add(() => CompareImagesWithEnhancedFeatures(
                    node1, node2,
                    node1.NormalizedKeypoints, node1.NormalizedDescriptors,
                    node2.NormalizedKeypoints, node2.NormalizedDescriptors,
                    Math.Min(ratioTest + 0.1, 0.85), minConfidence, $"{context}-normalized-bf"));
            }

            // ORB edge features, needing at least 10 per image, with a confidence floor of at
            // least MIN_INLIER_RATIO.
            if (!node1.EdgeDescriptors.Empty() && !node2.EdgeDescriptors.Empty() &&
                node1.EdgeKeypoints.Length >= 10 && node2.EdgeKeypoints.Length >= 10)
            {
                methods.Add(() => CompareImagesWithEnhancedFeatures(
                    node1, node2,
                    node1.EdgeKeypoints, node1.EdgeDescriptors,
                    node2.EdgeKeypoints, node2.EdgeDescriptors,
                    ratioTest, Math.Max(minConfidence, MIN_INLIER_RATIO), $"{context}-edges"));
            }

            foreach (var method in methods)
            {
                if (method()) return true;
            }

            return false;
        }

        /// <summary>
        /// Matches with FLANN plus a ratio test, then fits a RANSAC homography. On acceptance it
        /// records up to 15 inlier lines (8 for 'final') and returns true. The method string labels
        /// the relations and, through its 'final' and 'edges' substrings, selects the thresholds.
        /// </summary>
        private bool CompareImagesWithFLANN(ImageNode node1, ImageNode node2,
            KeyPoint[] keypoints1, Mat descriptors1,
            KeyPoint[] keypoints2, Mat descriptors2,
            double ratioTest, double minConfidence, string method)
        {
            if (descriptors1.Empty() || descriptors2.Empty()) return false;
            if (keypoints1.Length < 4 || keypoints2.Length < 4) return false;

            try
            {
                // 'final' contexts use a lighter index (3 trees, 30 checks) than the others (5
                // trees, 50 checks).
                int treeCount = method.Contains("final") ? 3 : 5;
                int searchCount = method.Contains("final") ? 30 : MAX_LINES_PER_MATCH;

                using (var flann = new FlannBasedMatcher(new OpenCvSharp.Flann.KDTreeIndexParams(treeCount), new OpenCvSharp.Flann.SearchParams(searchCount)))
                {
                    var knnMatches = flann.KnnMatch(descriptors1, descriptors2, 2);
                    // Lowe ratio test: with ratioTest 0.75, a best distance of 30 against a
                    // second-best of 50 passes (30 < 37.5), while 40 against 50 fails.
                    var filteredMatches = knnMatches
                        .Where(m => m.Length >= 2 && m[0].Distance < ratioTest * m[1].Distance)
                        .Select(m => m[0])
                        .ToList();

                    int minMatches;
                    double ransacThreshold;

                    // Minimum filtered matches and RANSAC reprojection tolerance in pixels are 4
                    // and 10 for 'final', 6 and 6 for 'edges', and 6 and 3 otherwise.
                    if (method.Contains("final"))
                    {
                        minMatches = 4;
                        ransacThreshold = 10.0;
                    }
                    else if (method.Contains("edges"))
                    {
                        minMatches = 6;
                        ransacThreshold = 6.0;
                    }
                    else
                    {
                        minMatches = 6;
                        ransacThreshold = 3.0;
                    }

                    if (filteredMatches.Count < minMatches)
                        return false;

                    var pts1 = filteredMatches.Select(m => keypoints1[m.QueryIdx].Pt).ToArray();
                    var pts2 = filteredMatches.Select(m => keypoints2[m.TrainIdx].Pt).ToArray();

                    if (pts1.Length < minMatches)
                        return false;

                    using (var inputPts1 = InputArray.Create(pts1))
                    using (var inputPts2 = InputArray.Create(pts2))
                    using (var mask = new Mat())
                    using (var homography = Cv2.FindHomography(inputPts1, inputPts2, HomographyMethods.Ransac, ransacThreshold, mask, MAX_PROCESSING_SIZE, 0.995))
                    {
                        if (homography.Empty())
                            return false;

                        // Mask row i corresponds to filteredMatches[i], which is why the inlier
                        // indices index back into that list below.
                        var inlierIndices = Enumerable.Range(0, mask.Rows).Where(i => mask.At<byte>(i, 0) > 0).ToList();
                        var inlierRatio = (double)inlierIndices.Count / filteredMatches.Count;
                        // Doubles the inlier ratio: 12 inliers of 40 give ratio 0.3 and confidence
                        // 0.6, which passes a 0.5 floor, while 8 of 40 give 0.4 and fail it.
                        var boostedConfidence = Math.Min(inlierRatio * 2.0, 1.0);

                        int minInliers;
                        double minInlierRatio;

                        if (method.Contains("final"))
                        {
                            minInliers = 4;
                            minInlierRatio = 0.2;
                        }
                        else
                        {
                            minInliers = 5;
                            minInlierRatio = 0.25;
                        }

                        // All three checks must pass; the count and ratio floors are 4 and 0.2 for
                        // 'final', and 5 and 0.25 otherwise.
                        if (inlierIndices.Count >= minInliers && inlierRatio >= minInlierRatio && boostedConfidence >= minConfidence)
                        {
                            int maxLines;
                            if (method.Contains("final"))
                            {
                                maxLines = 8;
                            }
                            else
                            {
                                maxLines = 15;
                            }

                            // Only the first maxLines inliers are drawn, in filteredMatches order
                            // rather than by match quality.
                            foreach (var idx in inlierIndices.Take(maxLines))
                            {
                                var match = filteredMatches[idx];
                                if (match.QueryIdx < keypoints1.Length && match.TrainIdx < keypoints2.Length)
                                {
                                    var pt1 = TransformKeypoint3D(keypoints1[match.QueryIdx], node1);
                                    var pt2 = TransformKeypoint3D(keypoints2[match.TrainIdx], node2);
                                    imageRelations.Add(new ImageRelation(node1.Index, node2.Index, new Line(pt1, pt2), boostedConfidence, method));
                                }
                            }
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from FLANN or homography estimation falls back to brute force with
                // the same features. The appended suffix keeps 'final' or 'edges' in the label, so
                // the same threshold family applies.
                return CompareImagesWithEnhancedFeatures(node1, node2, keypoints1, descriptors1, keypoints2, descriptors2, ratioTest, minConfidence, $"{method}-BF-fallback");
            }

            return false;
        }

        /// <summary>
        /// Brute-force counterpart of the FLANN comparer with its own thresholds, given for
        /// 'final'/'edges'/other contexts. Minimum matches are 4/6/6, RANSAC tolerance is 8/6/3 px,
        /// minimum inliers are 3/4/6 and the inlier-ratio floor is 0.15/0.25/0.25. It draws up to
        /// 10 lines for 'final' and 20 otherwise.
        /// </summary>
        private bool CompareImagesWithEnhancedFeatures(ImageNode node1, ImageNode node2,
            KeyPoint[] keypoints1, Mat descriptors1,
            KeyPoint[] keypoints2, Mat descriptors2,
            double ratioTest, double minConfidence, string method)
        {
            if (descriptors1.Empty() || descriptors2.Empty()) return false;

            // Binary 8-bit single-channel descriptors (ORB) use Hamming distance, and float SIFT
            // descriptors use L2. Cross-check is off because k=2 knnMatch and the ratio test do
            // the filtering.
            using (var matcher = new BFMatcher(descriptors1.Type() == MatType.CV_8UC1 ? NormTypes.Hamming : NormTypes.L2, false))
            {
                var knnMatches = matcher.KnnMatch(descriptors1, descriptors2, 2);
                var filteredMatches = knnMatches
                    .Where(m => m.Length >= 2 && m[0].Distance < ratioTest * m[1].Distance)
                    .Select(m => m[0])
                    .ToList();

                int minMatches = method.Contains("final") ? 4 : 6;
                if (filteredMatches.Count < minMatches)
                    return false;

                var pts1 = filteredMatches.Select(m => keypoints1[m.QueryIdx].Pt).ToArray();
                var pts2 = filteredMatches.Select(m => keypoints2[m.TrainIdx].Pt).ToArray();

                if (pts1.Length < minMatches)
                    return false;

                double ransacThreshold;
                if (method.Contains("final"))
                {
                    ransacThreshold = 8.0;
                }
                else if (method.Contains("edges"))
                {
                    ransacThreshold = 6.0;
                }
                else
                {
                    ransacThreshold = 3.0;
                }

                using (var inputPts1 = InputArray.Create(pts1))
                using (var inputPts2 = InputArray.Create(pts2))
                using (var mask = new Mat())
                using (var homography = Cv2.FindHomography(inputPts1, inputPts2, HomographyMethods.Ransac, ransacThreshold, mask, MAX_PROCESSING_SIZE, 0.995))
                {
                    if (homography.Empty())
                        return false;

                    var inlierIndices = Enumerable.Range(0, mask.Rows).Where(i => mask.At<byte>(i, 0) > 0).ToList();
                    var inlierRatio = (double)inlierIndices.Count / filteredMatches.Count;
                    var boostedConfidence = Math.Min(inlierRatio * 2.0, 1.0);

                    int minInliers;
                    if (method.Contains("final"))
                    {
                        minInliers = 3;
                    }
                    else if (method.Contains("edges"))
                    {
                        minInliers = 4;
                    }
                    else
                    {
                        minInliers = 6;
                    }

                    double minInlierRatio;
                    if (method.Contains("final"))
                    {
                        minInlierRatio = 0.15;
                    }
                    else
                    {
                        minInlierRatio = 0.25;
                    }

                    if (inlierIndices.Count >= minInliers && inlierRatio >= minInlierRatio && boostedConfidence >= minConfidence)
                    {
                        int maxLines;
                        if (method.Contains("final"))
                        {
                            maxLines = 10;
                        }
                        else
                        {
                            maxLines = 20;
                        }

                        foreach (var idx in inlierIndices.Take(maxLines))
                        {
                            var match = filteredMatches[idx];
                            if (match.QueryIdx < keypoints1.Length && match.TrainIdx < keypoints2.Length)
                            {
                                var pt1 = TransformKeypoint3D(keypoints1[match.QueryIdx], node1);
                                var pt2 = TransformKeypoint3D(keypoints2[match.TrainIdx], node2);
                                imageRelations.Add(new ImageRelation(node1.Index, node2.Index, new Line(pt1, pt2), boostedConfidence, method));
                            }
                        }
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Phase-one comparer: plain SIFT features through brute force, with no FLANN step and no
        /// histogram gate.
        /// </summary>
        private bool CompareImagesSIFT(ImageNode node1, ImageNode node2, double ratioTest, double minConfidence, string method)
        {
            return CompareImagesWithEnhancedFeatures(node1, node2, node1.Keypoints, node1.Descriptors,
                                                   node2.Keypoints, node2.Descriptors, ratioTest, minConfidence, method);
        }

        /// <summary>
        /// Equalises local contrast with CLAHE. For three-channel input only the L channel of Lab
        /// is equalised, so colours keep their hue; single-channel input is equalised directly. The
        /// clip limit ends up at 3.0 with 8×8 tiles because the properties override the 40 passed
        /// to Create. The caller owns the returned Mat.
        /// </summary>
        private Mat ApplyHighContrast(Mat img)
        {
            var result = new Mat();
            if (img.Channels() == 3)
            {
                Cv2.CvtColor(img, result, ColorConversionCodes.BGR2Lab);
                var channels = result.Split();
                using (var clahe = CLAHE.Create(40, new Size(8, 8)))
                {
                    clahe.ClipLimit = 3.0;
                    clahe.TilesGridSize = new Size(8, 8);
                    clahe.Apply(channels[0], channels[0]);
                }
                Cv2.Merge(channels, result);
                Cv2.CvtColor(result, result, ColorConversionCodes.Lab2BGR);
                // The split channels are native mats and are released here.
                foreach (var ch in channels) ch.Dispose();
            }
            else
            {
                using (var clahe = CLAHE.Create(40, new Size(8, 8)))
                {
                    clahe.ClipLimit = 3.0;
                    clahe.TilesGridSize = new Size(8, 8);
                    clahe.Apply(img, result);
                }
            }
            return result;
        }

        private int CountNonZeroPixels(Mat edgeImage)
        {
            return Cv2.CountNonZero(edgeImage);
        }

        /// <summary>
        /// Builds a binary edge map in four steps. A min-max stretch comes first, then bilateral
        /// smoothing (diameter 9, sigmas 75) that keeps edges sharp. Next, three Canny passes at
        /// 20/60, 40/120 and 60/180 are OR'd so weak and strong edges both survive. Last, a 3×3
        /// elliptical close bridges one-pixel gaps. The caller owns the result.
        /// </summary>
        private Mat ExtractEnhancedEdgeFeatures(Mat img)
        {
            var gray = new Mat();
            if (img.Channels() == 3) Cv2.CvtColor(img, gray, ColorConversionCodes.BGR2GRAY);
            else gray = img.Clone();

            Cv2.Normalize(gray, gray, 0, 255, NormTypes.MinMax);

            var filtered = new Mat();
            Cv2.BilateralFilter(gray, filtered, 9, 75, 75);

            var edges1 = new Mat();
            var edges2 = new Mat();
            var edges3 = new Mat();

            Cv2.Canny(filtered, edges1, 20, 60, 3, false);
            Cv2.Canny(filtered, edges2, 40, 120, 3, false);
            Cv2.Canny(filtered, edges3, 60, 180, 3, false);

            var combinedEdges = new Mat();
            Cv2.BitwiseOr(edges1, edges2, combinedEdges);
            Cv2.BitwiseOr(combinedEdges, edges3, combinedEdges);

            using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3)))
            {
                Cv2.MorphologyEx(combinedEdges, combinedEdges, MorphTypes.Close, kernel, iterations: 1);
            }

            gray.Dispose();
            filtered.Dispose();
            edges1.Dispose();
            edges2.Dispose();
            edges3.Dispose();

            return combinedEdges;
        }

        /// <summary>
        /// Builds a 16-bin grayscale histogram of the image shrunk to 64×64, L1-normalized so the
        /// bins sum to 1 whatever the source size; each bin spans 16 grey levels.
        /// </summary>
        private double[] ComputeHistogram(Mat img)
        {
            var gray = new Mat();
            if (img.Channels() == 3) Cv2.CvtColor(img, gray, ColorConversionCodes.BGR2GRAY);
            else gray = img.Clone();

            var resized = new Mat();
            Cv2.Resize(gray, resized, new Size(64, 64), 0, 0, InterpolationFlags.Linear);

            using (var hist = new Mat())
            {
                Cv2.CalcHist(new Mat[] { resized }, new int[] { 0 }, null, hist, 1, new int[] { 16 }, new Rangef[] { new Rangef(0, 256) });
                Cv2.Normalize(hist, hist, 1, 0, NormTypes.L1);

                var histArray = new double[16];
                for (int i = 0; i < 16; i++) histArray[i] = hist.At<float>(i);

                gray.Dispose();
                resized.Dispose();
                return histArray;
            }
        }

        /// <summary>
        /// Histogram intersection: the sum of per-bin minima of two normalized histograms, from 0
        /// (no shared tones) to 1 (identical). E.g. bins {0.5, 0.5} and {0.2, 0.8} give 0.2 + 0.5 =
        /// 0.7. A missing histogram scores 0, which fails the 0.15 gate.
        /// </summary>
        private double CompareHistograms(ImageNode node1, ImageNode node2)
        {
            if (node1.Histogram == null || node2.Histogram == null) return 0;

            double correlation = 0;
            for (int i = 0; i < node1.Histogram.Length; i++)
            {
                correlation += Math.Min(node1.Histogram[i], node2.Histogram[i]);
            }

            return correlation;
        }

        /// <summary>
        /// Finds connected components by breadth-first search over imageRelations as an undirected
        /// graph. Each node yields a group, so images without relations form single-element groups.
        /// Members are sorted ascending, and groups come in order of their smallest index because
        /// nodes are visited in index order.
        /// </summary>
        private List<List<int>> FindConnectedGroups()
        {
            var adjacencyList = new Dictionary<int, HashSet<int>>();

            foreach (var rel in imageRelations)
            {
                if (!adjacencyList.ContainsKey(rel.SourceIndex))
                    adjacencyList[rel.SourceIndex] = new HashSet<int>();
                if (!adjacencyList.ContainsKey(rel.TargetIndex))
                    adjacencyList[rel.TargetIndex] = new HashSet<int>();

                // Edges are added both ways so the direction of a relation does not matter;
                // repeated relations collapse in the sets.
                adjacencyList[rel.SourceIndex].Add(rel.TargetIndex);
                adjacencyList[rel.TargetIndex].Add(rel.SourceIndex);
            }

            var visited = new HashSet<int>();
            var groups = new List<List<int>>();

            foreach (var node in imageNodes)
            {
                if (!visited.Contains(node.Index))
                {
                    var group = new List<int>();
                    var queue = new Queue<int>();

                    queue.Enqueue(node.Index);
                    // Marking a node on enqueue rather than on dequeue keeps it from being queued
                    // twice.
                    visited.Add(node.Index);

                    while (queue.Count > 0)
                    {
                        var current = queue.Dequeue();
                        group.Add(current);

                        if (adjacencyList.ContainsKey(current))
                        {
                            foreach (var neighbor in adjacencyList[current])
                            {
                                if (!visited.Contains(neighbor))
                                {
                                    visited.Add(neighbor);
                                    queue.Enqueue(neighbor);
                                }
                            }
                        }
                    }

                    groups.Add(group.OrderBy(x => x).ToList());
                }
            }

            return groups;
        }

        /// <summary>
        /// Returns the nodes that are in no group of two or more, i.e. the singletons.
        /// </summary>
        private List<ImageNode> GetIsolatedNodes(List<List<int>> groups)
        {
            var connectedImages = new HashSet<int>();
            foreach (var group in groups.Where(g => g.Count > 1))
            {
                foreach (var imgIdx in group)
                {
                    connectedImages.Add(imgIdx);
                }
            }

            return imageNodes.Where(n => !connectedImages.Contains(n.Index)).ToList();
        }

        /// <summary>
        /// Loads as 3-channel BGR and shrinks the image so its longer side is at most 2000 px,
        /// keeping the aspect ratio. E.g. 4000×3000 gives scale min(0.5, 0.667) = 0.5, producing
        /// 2000×1500. Smaller or unreadable images come back unchanged.
        /// </summary>
        private Mat LoadAndResizeImage(string path)
        {
            var img = Cv2.ImRead(path, ImreadModes.Color);
            if (img.Empty() || (img.Width <= MAX_PROCESSING_SIZE && img.Height <= MAX_PROCESSING_SIZE))
                return img;

            double scale = Math.Min(MAX_PROCESSING_SIZE / (double)img.Width, MAX_PROCESSING_SIZE / (double)img.Height);
            var resized = new Mat();
            Cv2.Resize(img, resized, new Size((int)(img.Width * scale), (int)(img.Height * scale)), 0, 0, InterpolationFlags.Area);
            img.Dispose();
            return resized;
        }

        /// <summary>
        /// Converts to grayscale and applies a 3×3 Gaussian blur (sigma 1) to damp pixel noise
        /// before SIFT; null, disposed or empty input gives an empty Mat instead of throwing.
        /// </summary>
        private Mat PreprocessImage(Mat img)
        {
            if (img == null || img.IsDisposed || img.Empty())
                return new Mat();

            var gray = img.Channels() == 3 ? new Mat() : img.Clone();
            if (img.Channels() == 3) Cv2.CvtColor(img, gray, ColorConversionCodes.BGR2GRAY);

            var enhanced = new Mat();
            Cv2.GaussianBlur(gray, enhanced, new Size(3, 3), 1, 0, BorderTypes.Reflect101);

            gray.Dispose();
            return enhanced;
        }

        /// <summary>
        /// Runs Canny at 50/150, then dilates twice with a 5×5 ellipse, widening each edge into a
        /// band several pixels wide. SIFT then looks only inside those bands and skips flat areas.
        /// </summary>
        private Mat CreateEdgeMask(Mat img)
        {
            var mask = new Mat();
            Cv2.Canny(img, mask, 50, 150, apertureSize: 3);
            using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(5, 5)))
            {
                Cv2.Dilate(mask, mask, kernel, iterations: 2);
            }
            return mask;
        }

        /// <summary>
        /// Maps a pixel position to a point on the node's rectangle. X runs along corner 0→1; Y is
        /// flipped so that image row 0 lands on the corner-3 side, because pixel rows grow
        /// downward. Without a cached image, the origin is returned.
        /// </summary>
        private Point3d TransformKeypoint3D(KeyPoint kp, ImageNode node)
        {
            var cachedImg = node.GetCachedImage();
            if (cachedImg == null || cachedImg.Empty()) return Point3d.Origin;

            node.GetImageDimensions(out double imageWidth, out double imageHeight);

            // The scale is at least 1. E.g. reported dimensions of 4000×3000 give scale 2, and a
            // keypoint at x = 1000 maps to 1000·2/4000 = 0.5 of the rectangle width.
            double scale = Math.Max(imageWidth / MAX_PROCESSING_SIZE, imageHeight / MAX_PROCESSING_SIZE);
            if (scale < 1.0) scale = 1.0;

            double normX = kp.Pt.X * scale / imageWidth;
            double normY = 1.0 - (kp.Pt.Y * scale / imageHeight);

            var bounds = node.Bounds;
            var origin = bounds.Corner(0);
            var width = bounds.Corner(1) - origin;
            var height = bounds.Corner(3) - origin;

            // Only the two edge vectors from corner 0 are used, so this works for rectangles in
            // any plane.
            return origin + width * normX + height * normY;
        }
    }
}
