/*
 * Finds visual features in a set of images placed on 3D rectangles, matches them between nearby
 * images and draws each match as a line in model space. SolveInstance checks the inputs, builds
 * one ImageNode per existing file and calls ProcessImagesWithExposureNormalization. That method
 * extracts SIFT features, matches each image with its nearest neighbours by centroid distance, and
 * then retries still-unconnected images at wider distances with looser thresholds and alternative
 * feature sets. Each accepted match appends lines to the shared imageRelations list, and connected
 * groups are recomputed from that list between stages, so later stages aim only at what is still
 * apart. ComparisonCache is checked before each comparison so that a pair already tried in the run
 * is skipped. Results are projected onto each image's rectangle, sent to the outputs and kept in
 * previewData for drawing.
 */
using Grasshopper.Kernel;
using OpenCvSharp;
using OpenCvSharp.Flann;
using OpenCvSharp.Features2D;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using System.Drawing;
using Size = OpenCvSharp.Size;

namespace StreetDataInsight
{
    /// <summary>
    /// Grasshopper component that holds all run state in instance fields, so each solve with Run
    /// set rebuilds nodes, relations and the cache from scratch.
    /// </summary>
    public class SDI_KPComponent : GH_Component
    {
        /// <summary>
        /// Rebuilt on each run. Each node's Index equals its position in this list, and the
        /// grouping and connection code relies on that when it looks nodes up with imageNodes[idx].
        /// </summary>
        private List<ImageNode> imageNodes = new List<ImageNode>();
        /// <summary>
        /// Undirected match edges with one entry per drawn inlier line, so a single successful
        /// image pair adds several entries. They feed the Matches and Relations outputs and the
        /// graph used for grouping.
        /// </summary>
        private List<ImageRelation> imageRelations = new List<ImageRelation>();
        /// <summary>
        /// Records which image pairs were already compared in this run and whether they succeeded;
        /// cleared at the start of processing so results from earlier runs never suppress a
        /// comparison.
        /// </summary>
        private ComparisonCache comparisonCache = new ComparisonCache();

        /// <summary>
        /// Output of the last completed run, drawn by DrawViewportWires. It is replaced after each
        /// run and reset to empty lists whenever SolveInstance ends in an error state.
        /// </summary>
        private (List<Point3d> Points, List<Curve> Curves) previewData = (new List<Point3d>(), new List<Curve>());

        /// <summary>
        /// Gates drawing of keypoints in DrawViewportWires; stored in the document through Write
        /// and Read.
        /// </summary>
        public bool KeypointsVisible { get; set; } = true;
        public bool RelacionesVisible { get; set; } = true;

        // Optimized constants
        private const int MAX_PROCESSING_SIZE = 2000;
        /// <summary>
        /// Used as a minimum keypoint count: it triggers the high-sensitivity SIFT retry and admits
        /// the plain SIFT FLANN method.
        /// </summary>
        private const int MIN_INLIERS = 8;
        /// <summary>
        /// Confidence floor for small-group matching and for the edge-feature method.
        /// </summary>
        private const double MIN_INLIER_RATIO = 0.4;
        /// <summary>
        /// Used as the number of FLANN search checks outside the final stage; the limits on drawn
        /// lines are literal values inside the comparison methods.
        /// </summary>
        private const int MAX_LINES_PER_MATCH = 50;
        /// <summary>
        /// The three distance factors multiply the average neighbour distance to give the search
        /// radius of the initial, small-group and final stages, so each stage reaches farther. With
        /// an average of 10 units the radii are 20, 30 and 50.
        /// </summary>
        private const double MAX_INITIAL_DISTANCE_FACTOR = 2.0;
        private const double MAX_SMALL_GROUP_DISTANCE_FACTOR = 3.0;
        private const double MAX_FINAL_DISTANCE_FACTOR = 5.0;

        public SDI_KPComponent()
            : base("Img Proc | Keypoint Detector",
                  "Img Proc | Keypoint Detector",
                  "Detects visual key points and relationships between nearest neighbor images.",
                  "StreetDataInsight",
                  "5 | Image Processing")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Grasshopper.Kernel.Parameters.Param_FilePath(),
                "ImgList", "ImgList", "List of file paths to images in sequential order.", GH_ParamAccess.list);
            pManager.AddRectangleParameter(
                "Bounds", "Bounds", "List of 3D rectangles that define the position and scale of each image.", GH_ParamAccess.list);
            // Ratio-test factor: a match is kept only when its best descriptor distance is below
            // this fraction of the second best, so lower values are stricter.
            pManager.AddNumberParameter(
                "Threshold", "Threshold", "Threshold for filtering feature matches (Range 0.5-0.9) (Default is 0.75).", GH_ParamAccess.item, 0.75);
            pManager.AddIntegerParameter(
                "MaxKeyPts", "MaxKeyPts", "Maximum number of keypoints to detect per image (Default is 1000).", GH_ParamAccess.item, 1000);
            pManager.AddIntegerParameter(
                "Neighbors", "Neighbors", "Number of nearest neighbor images to match with each image (Default is 2).", GH_ParamAccess.item, 2);
            pManager.AddBooleanParameter(
                "Run", "Run", "A boolean value to trigger the keypoint detection process.", GH_ParamAccess.item, false);

            // When an optional input has no data, its read returns false and SolveInstance shows
            // the waiting message instead of raising a runtime error.
            pManager[0].Optional = pManager[1].Optional = pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Keypoints come out as a tree with one branch per image index. Matches is a flat list
            // aligned item for item with Relations.
            pManager.AddPointParameter("Keypoints", "KeyPts", "Detected feature points from all analyzed images",
                GH_ParamAccess.tree);
            pManager.AddLineParameter("Matches", "Matches", "Lines connecting matched keypoints between related images",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Relations", "Relations", "Tuple pairs (Source, Target) indicating the image indices for each match line",
                GH_ParamAccess.list);
            pManager.AddTextParameter("Success", "Success", "Processing status report with connection statistics",
                GH_ParamAccess.item);
            pManager.AddTextParameter("Time", "Time", "Processing time in seconds",
                GH_ParamAccess.item);
        }

        /// <summary>
        /// The order of steps matters: validation, then the Run gate, then ClearData, processing
        /// and output. Every early exit writes placeholder outputs so downstream components never
        /// see stale data.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var imgPaths = new List<string>();
            var bounds = new List<Rectangle3d>();
            double threshold = 0.75;
            int maxKeyPts = 1000;
            int neighbors = 2;
            bool runProcess = false;

            // The non-short-circuit `|` makes every read run even after an earlier one fails, so
            // all inputs are read before deciding. Any failed read leads to the same waiting
            // message.
            if (!DA.GetDataList(0, imgPaths) |
                !DA.GetDataList(1, bounds) |
                !DA.GetData(2, ref threshold) |
                !DA.GetData(3, ref maxKeyPts) |
                !DA.GetData(4, ref neighbors) |
                !DA.GetData(5, ref runProcess))
            {
                SetErrorState("Waiting for ImgList", DA);
                return;
            }

            if (imgPaths == null || imgPaths.Count == 0)
            {
                SetErrorState("Waiting for ImgList", DA);
                return;
            }

            if (bounds == null || bounds.Count == 0)
            {
                SetErrorState("Waiting for Bounds", DA);
                return;
            }

            // Paths and rectangles are paired by position, so the two lists must have equal
            // length.
            if (imgPaths.Count != bounds.Count)
            {
                SetErrorState("ImgList and Bounds count mismatch", DA);
                return;
            }

            // Forces at least one neighbour so that the initial matching stage has a candidate per
            // image.
            neighbors = Math.Max(1, neighbors);
            // Counts only existing files. Missing paths are dropped later together with their
            // rectangles.
            int validCount = imgPaths.Count(File.Exists);

            if (validCount == 0)
            {
                SetErrorState("No valid image files found", DA);
                return;
            }

            // Without Run only an estimate is shown. For example, 10 readable images with
            // MaxKeyPts 1000 show "10 Imgs | 10000 Kpts | 2 Nbrs", where the Kpts figure is the
            // detector's upper bound, not a real count.
            if (!runProcess)
            {
                Message = $"{validCount} Imgs | {validCount * maxKeyPts} Kpts | {neighbors} Nbrs";
                SetEmptyOutputs(DA);
                return;
            }

            DateTime startTime = DateTime.Now;
            // Disposes the previous nodes' native image data before new nodes replace them.
            ClearData();
            imageNodes.Clear();

            // Create ImageNode instances
            imageNodes.AddRange(imgPaths.Zip(bounds, (path, rect) => new { path, bounds = rect })
                .Where(x => File.Exists(x.path))
                .Select((x, i) =>
                {
                    // Index comes after the missing files are filtered out, so it counts positions
                    // among existing images only. With paths A, B (missing) and C, image C gets
                    // index 1, and the Relations output and keypoint branches use these compacted
                    // indices.
                    var node = new ImageNode
                    {
                        Index = i,
                        Bounds = x.bounds,
                        ImagePath = x.path
                    };
                    // Every neighbour-distance test in later stages uses Centroid, so it must be
                    // set before processing.
                    node.CalculateCentroid();
                    return node;
                }));

            if (imageNodes.Count == 0)
            {
                SetErrorState("No valid images processed", DA);
                return;
            }

            // Image processing, keypoint extraction and matching
            ProcessImagesWithExposureNormalization(maxKeyPts, threshold, neighbors);

            // Output generation
            var keypointTree = BuildKeypointTree();
            // The same projected points as the tree, flattened for the viewport preview.
            var keypoints = imageNodes
                .SelectMany(n => n.Keypoints.Select(kp => TransformKeypoint3D(kp, n)))
                .ToList();

            // One line per relation. A pair matched with eight inliers therefore produces eight
            // lines and eight identical "(a, b)" texts.
            var matchLines = imageRelations.Select(r => new LineCurve(r.MatchLine)).Cast<Curve>().ToList();
            var relationsText = imageRelations.Select(r => $"({r.SourceIndex}, {r.TargetIndex})").ToList();

            string connectionReport = GenerateSuccessReport();

            previewData = (keypoints, matchLines);
            Message = $"Keypoints: {keypoints.Count} | Matches: {imageRelations.Count}";

            // Wall-clock time covering processing and output building.
            double elapsedSeconds = (DateTime.Now - startTime).TotalSeconds;

            DA.SetDataTree(0, keypointTree);
            DA.SetDataList(1, matchLines);
            DA.SetDataList(2, relationsText);
            DA.SetData(3, connectionReport);
            DA.SetData(4, $"Elapsed time: {elapsedSeconds:F2} seconds");
        }

        /// <summary>
        /// Averages, over every node, the centroid distances to its up to maxNeighbors nearest
        /// other nodes. For three images on a line at 0, 10 and 20 with maxNeighbors 3, the
        /// distances are 10 and 20, 10 and 10, and 10 and 20, giving 80 / 6 ≈ 13.33.
        /// </summary>
        private double CalculateAverageNeighborDistance(int maxNeighbors = 3)
        {
            double totalDist = 0;
            int count = 0;

            foreach (var node in imageNodes)
            {
                var neighbors = imageNodes
                    .Where(n => n.Index != node.Index)
                    .OrderBy(n => node.Centroid.DistanceTo(n.Centroid))
                    .Take(maxNeighbors);

                foreach (var neighbor in neighbors)
                {
                    totalDist += node.Centroid.DistanceTo(neighbor.Centroid);
                    count++;
                }
            }

            // With a single image no distance exists. MaxValue times a stage factor then overflows
            // to infinity, which leaves every radius unbounded.
            return count > 0 ? totalDist / count : double.MaxValue;
        }

        /// <summary>
        /// Runs the whole pipeline in a fixed order: per-image features, extra features for
        /// low-feature images, nearest-neighbour matching, small-group linking and a final pass for
        /// isolated images. Each later stage depends on groups recomputed from the relations added
        /// before it.
        /// </summary>
        private void ProcessImagesWithExposureNormalization(int maxKeypoints, double ratioTest, int neighbors)
        {
            comparisonCache.Clear();
            imageRelations.Clear();

            // The detector is disposed only after all stages, because the enhanced-feature step
            // reuses it to compute descriptors.
            using (var sift = SIFT.Create(maxKeypoints,
                nOctaveLayers: 3,
                contrastThreshold: 0.04,
                edgeThreshold: 10,
                sigma: 1.6))
            {
                // Each stage overwrites Message, and SolveInstance replaces the last one with
                // keypoint and match counts, so these messages are only visible while processing
                // runs.
                Message = $"Processing with exposure normalization";

                // Process all images with normalization
                foreach (var node in imageNodes)
                {
                    using (var processed = LoadAndResizeImage(node.ImagePath))
                    {
                        // An unreadable file yields an empty Mat. No features, cached image or
                        // histogram are set for that node here.
                        if (processed.Empty()) continue;

                        // The cached image is what PrecomputeEnhancedFeatures and
                        // TransformKeypoint3D read back later.
                        node.CacheOriginalImage(processed);

                        using (var normalized = PreprocessImage(processed))
                        using (var mask = CreateEdgeMask(normalized))
                        {
                            // Detection runs on the blurred grayscale image and is limited by the
                            // dilated edge mask to regions near edges.
                            var keypoints = sift.Detect(normalized, mask);

                            node.Descriptors?.Dispose();
                            node.Descriptors = new Mat();
                            // Compute may drop keypoints, so Keypoints is assigned afterwards to
                            // stay aligned row for row with Descriptors.
                            sift.Compute(normalized, ref keypoints, node.Descriptors);
                            node.Keypoints = keypoints;
                        }

                        // The old Mat is disposed before replacement so its native memory is
                        // released.
                        node.ProcessedImage?.Dispose();
                        node.ProcessedImage = processed.Clone();
                        // Histogram taken from the resized colour image; it serves as the
                        // similarity gate in TryAllMatchingMethods.
                        node.Histogram = ComputeHistogram(processed);
                    }
                }

                // Only nodes flagged by IsLowFeatureImage get normalized and edge feature sets
                // computed here.
                var lowFeatureNodes = imageNodes.Where(n => n.IsLowFeatureImage).ToList();
                Message = $"Found {lowFeatureNodes.Count} low-feature images";

                if (lowFeatureNodes.Count > 0)
                {
                    PrecomputeEnhancedFeatures(lowFeatureNodes, sift);
                }

                double avgDist = CalculateAverageNeighborDistance(3);
                Message = $"Average neighbor distance: {avgDist:F2}";

                // A single image has no pair to compare.
                if (imageNodes.Count > 1)
                {
                    MatchWithNearestNeighbors(sift, ratioTest, neighbors, avgDist * MAX_INITIAL_DISTANCE_FACTOR);
                }

                // Analyze groups and connect
                var groups = FindConnectedGroups();
                // Groups of up to three images count as small, and a lone image is a small group
                // of one. Larger groups are the targets to attach to.
                var smallGroups = groups.Where(g => g.Count <= 3).ToList();
                var mainGroups = groups.Where(g => g.Count > 3).ToList();

                Message = $"{groups.Count} groups, {smallGroups.Count} small groups";

                if (smallGroups.Count > 0)
                {
                    ConnectSmallGroupsOptimized(smallGroups, mainGroups, ratioTest, avgDist * MAX_SMALL_GROUP_DISTANCE_FACTOR);
                }

                // Final attempts for isolated images
                var finalGroups = FindConnectedGroups();
                var isolated = GetIsolatedNodes(finalGroups);
                
                if (isolated.Count > 0)
                {
                    Message = $"Final attempt for {isolated.Count} isolated images";
                    ConnectFinalIsolatedOptimized(isolated, finalGroups, ratioTest, avgDist * MAX_FINAL_DISTANCE_FACTOR);
                }

                Message = $"Total comparisons: {comparisonCache.AttemptedCount} attempted, {comparisonCache.SuccessfulCount} successful";
            }
        }

        /// <summary>
        /// Builds two alternative feature sets for hard images: SIFT on a contrast-enhanced copy
        /// restricted to edge regions, and ORB on a multi-threshold edge map. Both are used only by
        /// TryAllMatchingMethods in the later stages.
        /// </summary>
        private void PrecomputeEnhancedFeatures(List<ImageNode> nodes, Feature2D sift)
        {
            foreach (var node in nodes)
            {
                var original = node.GetCachedImage();

                if (original == null || original.Empty())
                    continue;

                using (var enhanced = ApplyHighContrast(original))
                using (var edges = CreateEdgeMask(enhanced))
                {
                    var kpNormalized = sift.Detect(enhanced, edges);

                    // With fewer than 8 keypoints, detection is retried with a lower contrast
                    // threshold (0.01), a higher edge threshold (100) and less blur (sigma 1.2),
                    // which accepts weaker responses. The feature cap reuses MAX_PROCESSING_SIZE,
                    // which is 2000.
                    if (kpNormalized.Length < MIN_INLIERS)
                    {
                        using (var siftHighSens = SIFT.Create(MAX_PROCESSING_SIZE,
                            nOctaveLayers: 3,
                            contrastThreshold: 0.01,
                            edgeThreshold: 100,
                            sigma: 1.2))
                        {
                            kpNormalized = siftHighSens.Detect(enhanced, edges);
                        }
                    }

                    node.NormalizedDescriptors?.Dispose();
                    node.NormalizedDescriptors = new Mat();
                    // Descriptors always come from the shared detector whichever detector found
                    // the points, so normalized descriptors have the same format as the primary
                    // SIFT ones.
                    sift.Compute(enhanced, ref kpNormalized, node.NormalizedDescriptors);
                    node.NormalizedKeypoints = kpNormalized;
                }

                using (var edgeImage = ExtractEnhancedEdgeFeatures(original))
                {
                    // ORB runs only when the edge map has more than 1000 edge pixels. Otherwise
                    // the node's edge features are left untouched here.
                    if (CountNonZeroPixels(edgeImage) > 1000)
                    {
                        // ORB with Harris scoring gives 8-bit binary descriptors, and these later
                        // select Hamming matching in CompareImagesWithEnhancedFeatures.
                        using (var orb = ORB.Create(
                            nFeatures: 500,
                            scaleFactor: 1.2f,
                            nLevels: 8,
                            edgeThreshold: 31,
                            firstLevel: 0,
                            wtaK: 2,
                            scoreType: ORBScoreType.Harris,
                            patchSize: 31,
                            fastThreshold: 20))
                        {
                            var kpEdge = orb.Detect(edgeImage);
                            node.EdgeDescriptors?.Dispose();
                            node.EdgeDescriptors = new Mat();
                            orb.Compute(edgeImage, ref kpEdge, node.EdgeDescriptors);
                            node.EdgeKeypoints = kpEdge;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Compares each image with up to `neighbors` nearest others within maxDistance, using the
        /// primary SIFT features and brute-force matching. minConfidence 0.7 requires an inlier
        /// ratio of at least 0.35, since confidence is twice that ratio.
        /// </summary>
        private void MatchWithNearestNeighbors(Feature2D sift, double ratioTest, int neighbors, double maxDistance)
        {
            int comparisons = 0;
            int skipped = 0;

            for (int i = 0; i < imageNodes.Count; i++)
            {
                var currentNode = imageNodes[i];
                var neighborsToCheck = imageNodes
                    .Select((node, idx) => new { Node = node, Index = idx, Distance = currentNode.Centroid.DistanceTo(node.Centroid) })
                    .Where(x => x.Index != i && x.Distance <= maxDistance)
                    .OrderBy(x => x.Distance)
                    .Take(neighbors);

                foreach (var neighbor in neighborsToCheck)
                {
                    // A pair is compared only from its lower-index side, and only if the higher
                    // index is among the lower image's nearest. With neighbors 1, if image 3's
                    // nearest is image 1 but image 1's nearest is image 2, the pair (1, 3) is not
                    // compared in this stage.
                    if (i >= neighbor.Index) continue;

                    if (!comparisonCache.HasBeenAttempted(i, neighbor.Index))
                    {
                        bool success = CompareImagesSIFT(currentNode, neighbor.Node, ratioTest, 0.7, "initial");
                        comparisonCache.MarkAttempted(i, neighbor.Index, success);
                        comparisons++;
                    }
                    else
                    {
                        skipped++;
                    }
                }
            }

            Message = $"Initial matching: {comparisons} comparisons, {skipped} skipped (cached)";
        }

        /// <summary>
        /// Tries to join small groups to each other, then small-group images to main-group images,
        /// within maxDistance. Group membership is not recomputed inside the method, so every
        /// listed image still gets its attempts even after its group has been linked.
        /// </summary>
        private void ConnectSmallGroupsOptimized(List<List<int>> smallGroups, List<List<int>> mainGroups, double ratioTest, double maxDistance)
        {
            Message = $"Connecting {smallGroups.Count} small groups with spatial constraints";

            int comparisons = 0;
            int skippedByDistance = 0;
            int skippedByCache = 0;

            for (int i = 0; i < smallGroups.Count - 1; i++)
            {
                for (int j = i + 1; j < smallGroups.Count; j++)
                {
                    var group1 = smallGroups[i];
                    var group2 = smallGroups[j];

                    // The closest image pair between the two groups serves as a cheap gate before
                    // any candidate list is built.
                    double minGroupDistance = double.MaxValue;
                    foreach (int idx1 in group1)
                    {
                        foreach (int idx2 in group2)
                        {
                            double dist = imageNodes[idx1].Centroid.DistanceTo(imageNodes[idx2].Centroid);
                            if (dist < minGroupDistance)
                                minGroupDistance = dist;
                        }
                    }

                    if (minGroupDistance > maxDistance)
                    {
                        // Counts the skipped image pairs, not group pairs.
                        skippedByDistance += group1.Count * group2.Count;
                        continue;
                    }

                    var candidatePairs = new List<(int idx1, int idx2, double dist)>();

                    foreach (int idx1 in group1)
                    {
                        foreach (int idx2 in group2)
                        {
                            double dist = imageNodes[idx1].Centroid.DistanceTo(imageNodes[idx2].Centroid);
                            if (dist <= maxDistance)
                            {
                                candidatePairs.Add((idx1, idx2, dist));
                            }
                        }
                    }

                    // Only the three closest cross-group pairs are tried, and the loop stops at
                    // the first success, so each group pair gets at most one link here.
                    candidatePairs = candidatePairs.OrderBy(p => p.dist).Take(3).ToList();

                    foreach (var pair in candidatePairs)
                    {
                        if (comparisonCache.HasBeenAttempted(pair.idx1, pair.idx2))
                        {
                            skippedByCache++;
                            continue;
                        }

                        var nodeA = imageNodes[pair.idx1];
                        var nodeB = imageNodes[pair.idx2];

                        bool success = TryAllMatchingMethods(nodeA, nodeB, ratioTest, MIN_INLIER_RATIO, $"small-group");
                        comparisonCache.MarkAttempted(pair.idx1, pair.idx2, success);
                        comparisons++;

                        if (success)
                        {
                            break;
                        }
                    }
                }
            }

            // Second pass: each small-group image tries up to five nearest main-group images.
            // minConfidence 0.3 is looser than the 0.4 of the first pass.
            var allMainNodes = mainGroups.SelectMany(g => g).Select(idx => imageNodes[idx]).ToList();
            foreach (var group in smallGroups)
            {
                foreach (int smallIdx in group)
                {
                    var smallNode = imageNodes[smallIdx];

                    var closestMainNodes = allMainNodes
                        .Where(n => n.Index != smallNode.Index)
                        .Select(n => new { Node = n, Distance = smallNode.Centroid.DistanceTo(n.Centroid) })
                        .Where(x => x.Distance <= maxDistance)
                        .OrderBy(x => x.Distance)
                        .Take(5)
                        .ToList();

                    foreach (var mainPair in closestMainNodes)
                    {
                        if (comparisonCache.HasBeenAttempted(smallNode.Index, mainPair.Node.Index))
                        {
                            skippedByCache++;
                            continue;
                        }

                        bool success = TryAllMatchingMethods(smallNode, mainPair.Node, ratioTest, 0.3, "small-to-main");
                        comparisonCache.MarkAttempted(smallNode.Index, mainPair.Node.Index, success);
                        comparisons++;

                        if (success)
                        {
                            break;
                        }
                    }
                }
            }

            Message = $"Small groups: {comparisons} comparisons, {skippedByDistance} skipped (distance), {skippedByCache} skipped (cached)";
        }

        /// <summary>
        /// Gives each still-isolated image up to three tries against the nearest members of the
        /// largest group, within maxDistance, using the loosest settings.
        /// </summary>
        private void ConnectFinalIsolatedOptimized(List<ImageNode> isolated, List<List<int>> groups, double ratioTest, double maxDistance)
        {
            // biggestGroup is null only when there are no groups at all. If nothing is connected,
            // the largest group is a single image, and the Where below excludes the isolated image
            // itself.
            var biggestGroup = groups.OrderByDescending(g => g.Count).FirstOrDefault();
            if (biggestGroup == null) return;

            var biggestGroupNodes = biggestGroup.Select(idx => imageNodes[idx]).ToList();
            int comparisons = 0;
            int skippedByDistance = 0;
            int skippedByCache = 0;

            foreach (var isolatedNode in isolated)
            {
                var closestPairs = biggestGroupNodes
                    .Where(n => n.Index != isolatedNode.Index)
                    .Select(n => new { Node = n, Distance = isolatedNode.Centroid.DistanceTo(n.Centroid) })
                    .Where(x => x.Distance <= maxDistance)
                    .OrderBy(x => x.Distance)
                    .Take(3)
                    .ToList();

                if (closestPairs.Count == 0)
                {
                    skippedByDistance++;
                    continue;
                }

                foreach (var pair in closestPairs)
                {
                    if (comparisonCache.HasBeenAttempted(isolatedNode.Index, pair.Node.Index))
                    {
                        skippedByCache++;
                        continue;
                    }

                    // The ratio is loosened by 0.15 with a cap of 0.9, so the default 0.75 becomes
                    // 0.9. The "final-attempt" context also switches the comparison methods to
                    // their looser "final" thresholds.
                    bool success = TryAllMatchingMethods(isolatedNode, pair.Node,
                        Math.Min(ratioTest + 0.15, 0.9), 0.15, $"final-attempt");
                    comparisonCache.MarkAttempted(isolatedNode.Index, pair.Node.Index, success);
                    comparisons++;

                    if (success)
                    {
                        break;
                    }
                }
            }

            Message = $"Final isolated: {comparisons} comparisons, {skippedByDistance} skipped (distance), {skippedByCache} skipped (cached)";
        }

        /// <summary>
        /// Rejects dissimilar pairs by histogram first, then tries up to four feature methods in a
        /// fixed order and returns on the first that succeeds. Only the succeeding method adds
        /// relation lines.
        /// </summary>
        private bool TryAllMatchingMethods(ImageNode node1, ImageNode node2, double ratioTest, double minConfidence, string context)
        {
            double similarity = CompareHistograms(node1, node2);
            // A histogram intersection below 0.15 means the tonal distributions barely overlap.
            // The pair is then rejected without any feature matching, and callers record it as a
            // failed attempt.
            if (similarity < 0.15) return false;

            // The methods are closures, so a later method runs only if every earlier one failed.
            // The order is SIFT FLANN, normalized FLANN, normalized brute force, then ORB edges.
            var methods = new List<Func<bool>>();

            if (!node1.Descriptors.Empty() && !node2.Descriptors.Empty() &&
                node1.Keypoints.Length >= MIN_INLIERS && node2.Keypoints.Length >= MIN_INLIERS)
            {
                // The primary SIFT method demands a confidence of at least 0.5 in every stage.
                methods.Add(() => CompareImagesWithFLANN(node1, node2,
                    node1.Keypoints, node1.Descriptors,
                    node2.Keypoints, node2.Descriptors,
                    ratioTest, Math.Max(minConfidence, 0.5), $"{context}-sift-flann"));
            }

            if (!node1.NormalizedDescriptors.Empty() && !node2.NormalizedDescriptors.Empty() &&
                node1.NormalizedKeypoints.Length >= 6 && node2.NormalizedKeypoints.Length >= 6)
            {
                methods.Add(() => CompareImagesWithFLANN(node1, node2,
                    node1.NormalizedKeypoints, node1.NormalizedDescriptors,
                    node2.NormalizedKeypoints, node2.NormalizedDescriptors,
                    ratioTest, minConfidence, $"{context}-normalized-flann"));
            }

            if (!node1.NormalizedDescriptors.Empty() && !node2.NormalizedDescriptors.Empty())
            {
                // Brute-force matching on normalized features loosens the ratio by 0.1 with a cap
                // of 0.85. The default 0.75 becomes 0.85, and the final stage's 0.9 is also capped
                // to 0.85.
                methods.Add(() => CompareImagesWithEnhancedFeatures(node1, node2,
                    node1.NormalizedKeypoints, node1.NormalizedDescriptors,
                    node2.NormalizedKeypoints, node2.NormalizedDescriptors,
                    Math.Min(ratioTest + 0.1, 0.85), minConfidence, $"{context}-normalized-bf"));
            }

            if (!node1.EdgeDescriptors.Empty() && !node2.EdgeDescriptors.Empty() &&
                node1.EdgeKeypoints.Length >= 10 && node2.EdgeKeypoints.Length >= 10)
            {
                // The edge method keeps a confidence floor of at least 0.4.
                methods.Add(() => CompareImagesWithEnhancedFeatures(node1, node2,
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
        /// Uses kNN matching with k = 2 through a FLANN k-d tree, applies the ratio test, fits a
        /// RANSAC homography and accepts the pair if the inliers pass count, ratio and confidence
        /// checks. The method string selects thresholds by substring, so contexts containing
        /// "final" get looser settings.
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
                // The final stage uses 3 trees and 30 checks; other stages use 5 trees and 50
                // checks.
                int treeParam = method.Contains("final") ? 3 : 5;
                int searchParam = method.Contains("final") ? 30 : MAX_LINES_PER_MATCH;

                using (var flann = new FlannBasedMatcher(
                    new KDTreeIndexParams(treeParam),
                    new SearchParams(searchParam, 0, true)))
                {
                    var matches = flann.KnnMatch(descriptors1, descriptors2, 2);

                    // Ratio test: with a best distance of 100 and a second best of 150 at ratio
                    // 0.75, 100 < 112.5 keeps the match. A second best of 130 gives 97.5, and the
                    // match is dropped.
                    var goodMatches = matches
                        .Where(m => m.Length >= 2 && m[0].Distance < ratioTest * m[1].Distance)
                        .Select(m => m[0])
                        .ToList();

                    // At least 4 good matches in the final stage and 6 otherwise, the minimum for
                    // a homography fit to be meaningful.
                    int minMatches = method.Contains("final") ? 4 :
                                    (method.Contains("edges") ? 6 : 6);

                    if (goodMatches.Count < minMatches) return false;

                    var srcPts = goodMatches.Select(m => keypoints1[m.QueryIdx].Pt).ToArray();
                    var dstPts = goodMatches.Select(m => keypoints2[m.TrainIdx].Pt).ToArray();

                    if (srcPts.Length < minMatches) return false;

                    double ransacThreshold;
                    if (method.Contains("final"))
                        ransacThreshold = 10.0;
                    else if (method.Contains("edges"))
                        ransacThreshold = 6.0;
                    else
                        ransacThreshold = 3.0;

                    // The RANSAC reprojection threshold is in pixels of the processed image: 10 in
                    // the final stage, 6 for edges, 3 otherwise. Iterations are capped at 2000,
                    // with 0.995 confidence.
                    using (var srcMat = InputArray.Create(srcPts))
                    using (var dstMat = InputArray.Create(dstPts))
                    using (var mask = new Mat())
                    using (var homography = Cv2.FindHomography(srcMat, dstMat,
                        HomographyMethods.Ransac, ransacThreshold, mask, MAX_PROCESSING_SIZE, 0.995))
                    {
                        if (homography.Empty()) return false;

                        // The mask holds one row per good match in the same order, so each inlier
                        // index refers back into goodMatches.
                        var inlierIndices = Enumerable.Range(0, mask.Rows)
                            .Where(i => mask.At<byte>(i, 0) > 0)
                            .ToList();

                        // With 12 inliers out of 30 good matches, the ratio is 0.4 and the
                        // confidence is 0.8. A ratio of 0.5 or more gives full confidence.
                        double inlierRatio = (double)inlierIndices.Count / goodMatches.Count;
                        double confidence = Math.Min(inlierRatio * 2.0, 1.0);

                        int minInliers = method.Contains("final") ? 4 : 5;
                        double minRatio = method.Contains("final") ? 0.2 : 0.25;

                        // All three tests must pass. Because confidence is twice the ratio, a
                        // minConfidence above twice minRatio becomes the binding limit.
                        if (inlierIndices.Count >= minInliers && inlierRatio >= minRatio && confidence >= minConfidence)
                        {
                            // Only the first 8 (final) or 15 inliers, in match order, become
                            // relation lines.
                            int maxLines = method.Contains("final") ? 8 : 15;
                            foreach (int idx in inlierIndices.Take(maxLines))
                            {
                                var match = goodMatches[idx];

                                if (match.QueryIdx < keypoints1.Length && match.TrainIdx < keypoints2.Length)
                                {
                                    Point3d start = TransformKeypoint3D(keypoints1[match.QueryIdx], node1);
                                    Point3d end = TransformKeypoint3D(keypoints2[match.TrainIdx], node2);

                                    // Each relation runs from node1 to node2 as passed. Grouping
                                    // treats it as undirected.
                                    imageRelations.Add(new ImageRelation(
                                        node1.Index, node2.Index, new Line(start, end), confidence, method));
                                }
                            }
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception from the FLANN or homography path is retried with brute-force
                // matching on the same features. The suffixed method string still contains the
                // original context, so the "final" and "edges" thresholds still apply.
                return CompareImagesWithEnhancedFeatures(node1, node2,
                    keypoints1, descriptors1, keypoints2, descriptors2,
                    ratioTest, minConfidence, $"{method}-BF-fallback");
            }

            return false;
        }

        /// <summary>
        /// Same pipeline as the FLANN variant but with exhaustive matching. The final stage needs 4
        /// matches, 8-pixel RANSAC, 3 inliers and a 0.15 ratio; edges need 6-pixel RANSAC and 4
        /// inliers; all others need 3 pixels and 6 inliers.
        /// </summary>
        private bool CompareImagesWithEnhancedFeatures(ImageNode node1, ImageNode node2,
            KeyPoint[] keypoints1, Mat descriptors1,
            KeyPoint[] keypoints2, Mat descriptors2,
            double ratioTest, double minConfidence, string method)
        {
            if (descriptors1.Empty() || descriptors2.Empty()) return false;

            // Single-channel 8-bit descriptors, as from ORB, are compared by Hamming distance;
            // float SIFT descriptors by L2.
            NormTypes normType = descriptors1.Type() == MatType.CV_8UC1 ? NormTypes.Hamming : NormTypes.L2;

            using (var matcher = new BFMatcher(normType))
            {
                var matches = matcher.KnnMatch(descriptors1, descriptors2, 2);

                var goodMatches = matches
                    .Where(m => m.Length >= 2 && m[0].Distance < ratioTest * m[1].Distance)
                    .Select(m => m[0])
                    .ToList();

                int minMatches = method.Contains("final") ? 4 : 6;
                if (goodMatches.Count < minMatches) return false;

                var srcPts = goodMatches.Select(m => keypoints1[m.QueryIdx].Pt).ToArray();
                var dstPts = goodMatches.Select(m => keypoints2[m.TrainIdx].Pt).ToArray();

                if (srcPts.Length < minMatches) return false;

                double ransacThreshold = method.Contains("final") ? 8.0 :
                                       (method.Contains("edges") ? 6.0 : 3.0);

                using (var srcMat = InputArray.Create(srcPts))
                using (var dstMat = InputArray.Create(dstPts))
                using (var mask = new Mat())
                using (var homography = Cv2.FindHomography(srcMat, dstMat,
                    HomographyMethods.Ransac, ransacThreshold, mask, MAX_PROCESSING_SIZE, 0.995))
                {
                    if (homography.Empty()) return false;

                    var inlierIndices = Enumerable.Range(0, mask.Rows)
                        .Where(i => mask.At<byte>(i, 0) > 0)
                        .ToList();

                    double inlierRatio = (double)inlierIndices.Count / goodMatches.Count;
                    double confidence = Math.Min(inlierRatio * 2.0, 1.0);

                    int minInliers = method.Contains("final") ? 3 : (method.Contains("edges") ? 4 : 6);
                    double minRatio = method.Contains("final") ? 0.15 : 0.25;

                    if (inlierIndices.Count >= minInliers &&
                        inlierRatio >= minRatio &&
                        confidence >= minConfidence)
                    {
                        // At most 10 lines in the final stage and 20 otherwise.
                        int maxLines = method.Contains("final") ? 10 : 20;
                        foreach (int idx in inlierIndices.Take(maxLines))
                        {
                            var match = goodMatches[idx];

                            if (match.QueryIdx < keypoints1.Length && match.TrainIdx < keypoints2.Length)
                            {
                                Point3d start = TransformKeypoint3D(keypoints1[match.QueryIdx], node1);
                                Point3d end = TransformKeypoint3D(keypoints2[match.TrainIdx], node2);

                                imageRelations.Add(new ImageRelation(
                                    node1.Index, node2.Index, new Line(start, end), confidence, method));
                            }
                        }
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Primary SIFT features with brute-force matching; the initial stage uses this.
        /// </summary>
        private bool CompareImagesSIFT(ImageNode node1, ImageNode node2,
            double ratioTest, double minConfidence, string method)
        {
            return CompareImagesWithEnhancedFeatures(node1, node2,
                node1.Keypoints, node1.Descriptors,
                node2.Keypoints, node2.Descriptors,
                ratioTest, minConfidence, method);
        }

        /// <summary>
        /// Equalizes local contrast with CLAHE on 8×8 tiles. For colour input only the Lab
        /// lightness channel is changed, so hues are kept. The caller owns and disposes the
        /// returned Mat.
        /// </summary>
        private Mat ApplyHighContrast(Mat img)
        {
            Mat enhanced = new Mat();

            if (img.Channels() == 3)
            {
                Cv2.CvtColor(img, enhanced, ColorConversionCodes.BGR2Lab);
                var labChannels = enhanced.Split();

                using (var clahe = CLAHE.Create(40.0))
                {
                    // The clip limit given to Create is replaced here, so 3.0 is the one in
                    // effect.
                    clahe.ClipLimit = 3.0;
                    clahe.TilesGridSize = new Size(8, 8);
                    clahe.Apply(labChannels[0], labChannels[0]);
                }

                Cv2.Merge(labChannels, enhanced);
                Cv2.CvtColor(enhanced, enhanced, ColorConversionCodes.Lab2BGR);

                foreach (var channel in labChannels)
                    channel.Dispose();
            }
            else
            {
                using (var clahe = CLAHE.Create(40.0))
                {
                    clahe.ClipLimit = 3.0;
                    clahe.TilesGridSize = new Size(8, 8);
                    clahe.Apply(img, enhanced);
                }
            }

            return enhanced;
        }

        private int CountNonZeroPixels(Mat edgeImage)
        {
            return Cv2.CountNonZero(edgeImage);
        }

        /// <summary>
        /// Produces a binary edge map for ORB. Brightness is stretched to full range, the image is
        /// smoothed while edges are kept, edges are taken at three Canny sensitivities and
        /// combined.
        /// </summary>
        private Mat ExtractEnhancedEdgeFeatures(Mat img)
        {
            Mat gray = new Mat();
            if (img.Channels() == 3)
                Cv2.CvtColor(img, gray, ColorConversionCodes.BGR2GRAY);
            else
                gray = img.Clone();

            Cv2.Normalize(gray, gray, 0, 255, NormTypes.MinMax);
            Mat smoothed = new Mat();
            Cv2.BilateralFilter(gray, smoothed, 9, 75, 75);

            Mat edges1 = new Mat();
            Mat edges2 = new Mat();
            Mat edges3 = new Mat();

            // Each Canny pair keeps a 1:3 low-to-high ratio. Combining them with OR keeps faint
            // edges from the low pair and strong ones from the high pair.
            Cv2.Canny(smoothed, edges1, 20, 60, 3);
            Cv2.Canny(smoothed, edges2, 40, 120, 3);
            Cv2.Canny(smoothed, edges3, 60, 180, 3);

            Mat combinedEdges = new Mat();
            Cv2.BitwiseOr(edges1, edges2, combinedEdges);
            Cv2.BitwiseOr(combinedEdges, edges3, combinedEdges);

            using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(3, 3)))
            {
                // Closing with a 3×3 ellipse bridges small gaps so that broken contours become
                // continuous.
                Cv2.MorphologyEx(combinedEdges, combinedEdges, MorphTypes.Close, kernel);
            }

            gray.Dispose();
            smoothed.Dispose();
            edges1.Dispose();
            edges2.Dispose();
            edges3.Dispose();
            return combinedEdges;
        }

        /// <summary>
        /// Builds a 16-bin grayscale histogram that sums to 1, used only for the similarity gate.
        /// </summary>
        private double[] ComputeHistogram(Mat img)
        {
            Mat gray = new Mat();
            if (img.Channels() == 3)
                Cv2.CvtColor(img, gray, ColorConversionCodes.BGR2GRAY);
            else
                gray = img.Clone();

            Mat small = new Mat();
            // A fixed 64×64 size makes the cost independent of image size. Aspect ratio is lost,
            // which matters little because only the spread of intensities is counted.
            Cv2.Resize(gray, small, new Size(64, 64));

            using (var hist = new Mat())
            {
                Cv2.CalcHist(new[] { small }, new[] { 0 }, null, hist, 1,
                    new[] { 16 }, new[] { new Rangef(0, 256) });
                // L1 normalization turns each bin into a share of the 4096 pixels; a bin holding
                // 1024 pixels becomes 0.25.
                Cv2.Normalize(hist, hist, 1, 0, NormTypes.L1);

                double[] result = new double[16];
                for (int i = 0; i < 16; i++)
                {
                    result[i] = hist.At<float>(i);
                }

                gray.Dispose();
                small.Dispose();

                return result;
            }
        }

        /// <summary>
        /// Histogram intersection: 1 for identical distributions, 0 for disjoint ones, and 0 if
        /// either histogram is missing. For bins [0.5, 0.5] and [0.25, 0.75] it gives 0.25 + 0.5 =
        /// 0.75.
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
        /// Breadth-first search over an undirected graph built from imageRelations. Every node
        /// falls into exactly one group, lone images included.
        /// </summary>
        private List<List<int>> FindConnectedGroups()
        {
            var adjacencyList = new Dictionary<int, HashSet<int>>();

            foreach (var relation in imageRelations)
            {
                if (!adjacencyList.ContainsKey(relation.SourceIndex))
                    adjacencyList[relation.SourceIndex] = new HashSet<int>();

                if (!adjacencyList.ContainsKey(relation.TargetIndex))
                    adjacencyList[relation.TargetIndex] = new HashSet<int>();

                adjacencyList[relation.SourceIndex].Add(relation.TargetIndex);
                adjacencyList[relation.TargetIndex].Add(relation.SourceIndex);
            }

            var visited = new HashSet<int>();
            var groups = new List<List<int>>();

            foreach (var node in imageNodes)
            {
                if (visited.Contains(node.Index)) continue;

                var group = new List<int>();
                var queue = new Queue<int>();
                queue.Enqueue(node.Index);
                visited.Add(node.Index);

                while (queue.Count > 0)
                {
                    int current = queue.Dequeue();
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

                // Indices inside a group are sorted, and groups appear in the order of their first
                // node in imageNodes, so the group with image 0 comes first.
                groups.Add(group.OrderBy(x => x).ToList());
            }

            return groups;
        }

        /// <summary>
        /// An image counts as isolated when it belongs to no group of two or more.
        /// </summary>
        private List<ImageNode> GetIsolatedNodes(List<List<int>> groups)
        {
            HashSet<int> connectedImages = new HashSet<int>();

            foreach (var group in groups.Where(g => g.Count > 1))
            {
                foreach (int imgIndex in group)
                    connectedImages.Add(imgIndex);
            }

            var isolatedNodes = imageNodes
                .Where(node => !connectedImages.Contains(node.Index))
                .ToList();

            return isolatedNodes;
        }

        /// <summary>
        /// Images larger than 2000 pixels on either side are scaled down with area interpolation to
        /// fit, keeping aspect ratio. A 4000×3000 image uses scale min(0.5, 0.667) = 0.5 and
        /// becomes 2000×1500.
        /// </summary>
        private Mat LoadAndResizeImage(string path)
        {
            Mat img = Cv2.ImRead(path, ImreadModes.Color);
            if (img.Empty() || (img.Width <= MAX_PROCESSING_SIZE && img.Height <= MAX_PROCESSING_SIZE))
                return img;

            double scale = Math.Min((double)MAX_PROCESSING_SIZE / img.Width,
                                   (double)MAX_PROCESSING_SIZE / img.Height);
            Mat resized = new Mat();
            Cv2.Resize(img, resized, new Size((int)(img.Width * scale), (int)(img.Height * scale)),
                       interpolation: InterpolationFlags.Area);

            img.Dispose();
            return resized;
        }

        /// <summary>
        /// Returns a new grayscale copy blurred with a 3×3 Gaussian (sigma 1.0) to soften noise
        /// before detection. Empty input gives an empty Mat.
        /// </summary>
        private Mat PreprocessImage(Mat img)
        {
            if (img == null || img.IsDisposed || img.Empty()) return new Mat();

            Mat gray = img.Channels() == 3 ? new Mat() : img.Clone();
            if (img.Channels() == 3)
                Cv2.CvtColor(img, gray, ColorConversionCodes.BGR2GRAY);

            Mat smoothed = new Mat();
            Cv2.GaussianBlur(gray, smoothed, new Size(3, 3), 1.0);

            gray.Dispose();
            return smoothed;
        }

        /// <summary>
        /// The mask is nonzero on and near Canny edges (thresholds 50/150). Two dilations with a
        /// 5×5 ellipse widen it, so SIFT also finds keypoints just beside edges.
        /// </summary>
        private Mat CreateEdgeMask(Mat img)
        {
            Mat edges = new Mat();
            Cv2.Canny(img, edges, 50, 150);

            using (var kernel = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(5, 5)))
            {
                Cv2.Dilate(edges, edges, kernel, iterations: 2);
            }

            return edges;
        }

        /// <summary>
        /// Maps a keypoint from processed-image pixels onto the node's rectangle. It returns the
        /// origin when the node has no cached image.
        /// </summary>
        private Point3d TransformKeypoint3D(KeyPoint kp, ImageNode node)
        {
            Mat img = node.GetCachedImage();

            if (img == null || img.Empty())
                return Point3d.Origin;

            node.GetImageDimensions(out double width, out double height);
            // Keypoints lie in the downscaled image, so they are scaled back before being divided
            // by the dimensions the node reports. A width of 4000 and height of 3000 give ratio 2,
            // and a keypoint at x = 1000 maps to 1000 × 2 / 4000 = 0.5.
            double scaleRatio = Math.Max(width / MAX_PROCESSING_SIZE, height / MAX_PROCESSING_SIZE);
            if (scaleRatio < 1) scaleRatio = 1;

            double normalizedX = kp.Pt.X * scaleRatio / width;
            // Image rows grow downward while the rectangle's Y grows upward, hence 1 minus the
            // fraction.
            double normalizedY = 1 - (kp.Pt.Y * scaleRatio / height);

            // Corner 0 is the origin, corner 1 lies along the rectangle's X edge and corner 3
            // along its Y edge, so the fractions interpolate across the plane.
            Point3d refPt = node.Bounds.Corner(0);
            return refPt + (node.Bounds.Corner(1) - refPt) * normalizedX +
                         (node.Bounds.Corner(3) - refPt) * normalizedY;
        }

        /// <summary>
        /// Shows the reason on the component and writes placeholder outputs. It also clears the
        /// preview so the viewport doesn't show a result that no longer matches the inputs.
        /// </summary>
        private void SetErrorState(string message, IGH_DataAccess DA)
        {
            Message = message;
            SetEmptyOutputs(DA);
            ClearPreviewData();
        }

        /// <summary>
        /// Placeholder outputs for every exit without a completed run, the Run gate included.
        /// </summary>
        private void SetEmptyOutputs(IGH_DataAccess DA)
        {
            DA.SetDataTree(0, new GH_Structure<GH_Point>());
            DA.SetDataList(1, new List<Curve>());
            DA.SetDataList(2, new List<string>());
            DA.SetData(3, "ERROR | No processing completed");
            DA.SetData(4, "Error in time calculation");
        }

        private void ClearPreviewData()
        {
            previewData = (new List<Point3d>(), new List<Curve>());
        }

        private void ClearData()
        {
            imageNodes.ForEach(n => n.Dispose());
            imageNodes.Clear();
            imageRelations.Clear();
            ClearPreviewData();
        }

        private GH_Structure<GH_Point> BuildKeypointTree()
        {
            var tree = new GH_Structure<GH_Point>();
            foreach (var node in imageNodes)
            {
                // One branch per node Index, matching the indices used in Relations.
                var path = new GH_Path(node.Index);
                tree.AppendRange(
                    node.Keypoints.Select(kp => new GH_Point(TransformKeypoint3D(kp, node))),
                    path);
            }
            return tree;
        }

        /// <summary>
        /// Builds a text report: status counts first, then one line per connected group with its
        /// image indices and the number of relation lines inside it, then any unconnected images.
        /// </summary>
        private string GenerateSuccessReport()
        {
            var groups = FindConnectedGroups();

            HashSet<int> connectedImages = new HashSet<int>();
            foreach (var group in groups)
            {
                foreach (int imgIndex in group)
                    connectedImages.Add(imgIndex);
            }

            // Relies on node indices running from 0 to Count - 1.
            List<int> isolatedImages = Enumerable.Range(0, imageNodes.Count)
                .Where(i => !connectedImages.Contains(i))
                .ToList();

            var report = new System.Text.StringBuilder();

            report.AppendLine($"STATUS | PROCESSED:{imageNodes.Count} | CONNECTED:{connectedImages.Count} | ISOLATED:{isolatedImages.Count}");

            if (groups.Count > 0)
            {
                report.AppendLine($"GROUPS | COUNT:{groups.Count}");

                for (int i = 0; i < groups.Count; i++)
                {
                    var group = groups[i];

                    // Counts relation lines, not image pairs, so one pair matched with 15 inliers
                    // adds 15.
                    int matchesInGroup = imageRelations.Count(r =>
                        group.Contains(r.SourceIndex) && group.Contains(r.TargetIndex));

                    report.AppendLine($"GROUP_{i + 1} | IMAGES:[{string.Join(",", group)}] | SIZE:{group.Count} | MATCHES:{matchesInGroup}");
                }
            }

            if (isolatedImages.Count > 0)
            {
                report.AppendLine($"ISOLATED | IMAGES:[{string.Join(",", isolatedImages)}] | COUNT:{isolatedImages.Count}");
            }

            string result = report.ToString().TrimEnd();
            return result;
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Keypoints are drawn as small red points and match lines in lime, each only when its
            // toggle is on.
            if (KeypointsVisible)
                previewData.Points.ForEach(pt =>
                    args.Display.DrawPoint(pt, PointStyle.RoundActivePoint, 2, Color.Red));

            if (RelacionesVisible)
                previewData.Curves.ForEach(curve =>
                    args.Display.DrawCurve(curve, Color.Lime, 1));
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetBoolean("KeypointsVisible", KeypointsVisible);
            writer.SetBoolean("RelacionesVisible", RelacionesVisible);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Files without these keys fall back to showing both layers.
            KeypointsVisible = reader.ItemExists("KeypointsVisible") ? reader.GetBoolean("KeypointsVisible") : true;
            RelacionesVisible = reader.ItemExists("RelacionesVisible") ? reader.GetBoolean("RelacionesVisible") : true;
            return base.Read(reader);
        }

        public override void CreateAttributes()
        {
            // Installs the component's own attributes class in place of the default one.
            m_attributes = new SDI_KPComponentAttributes(this);
        }

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.quarternary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.KP;
        public override Guid ComponentGuid => new Guid("d32e2d41-21d0-49b3-9e7a-65c8c5f8f4bc");
    }
}
