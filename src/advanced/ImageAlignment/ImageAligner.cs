/*
 * Grasshopper component that takes image rectangles, match lines and "(source, target)" index
 * strings, and returns one transform per rectangle that moves matched points onto each other.
 * SolveInstance checks the inputs and parses the settings and relations, then groups the match
 * lines by bound pair. It then keeps only pairs with enough points, links bounds into connected
 * groups and places each group outward from its lowest index, always trying the pair with the most
 * matches first. All groups write into one shared transform list that starts as identity, so a
 * bound that is never placed keeps identity. The corners of each rectangle are then moved by its
 * transform to rebuild the output rectangles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Linq;
using System.Drawing.Drawing2D;
using Rhino;
using System.Buffers.Text;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace StreetDataInsight
{
    /// <summary>
    /// Inputs are read by index in SolveInstance, so the order of registration below is part of the
    /// contract: 0 Bounds, 1 Matches, 2 Relations, 3 Settings, 4 Run.
    /// </summary>
    public class ImageAligner : GH_Component
    {
        public ImageAligner()
          : base("Imaging | Image Aligner", "Image Aligner",
              "Computes transformations from detected correspondences to determine the aligned positions of each bound.",
              "StreetDataInsight",
              "07 | Imaging")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Marked optional so an empty input still reaches SolveInstance, whose own checks
            // report it through Message and the Time output.
            pManager.AddRectangleParameter("Bounds", "Bnd", "3D rectangles defining the initial position and scale of each image.", GH_ParamAccess.list);
            pManager[0].Optional = true;

            pManager.AddLineParameter("Matches", "Matches", "Line segments connecting corresponding points between bounds.", GH_ParamAccess.list);
            pManager[1].Optional = true;

            // Entry i describes match line i. ParseRelationTuples reads the first "(a, b)" in each
            // string, where a indexes the bound holding the line's From point and b the bound
            // holding its To point.
            pManager.AddTextParameter("Relations", "Rel", "Tuple pairs (Source, Target) indicating the image indices for each match line.", GH_ParamAccess.list);
            pManager[2].Optional = true;

            // With this default, the fit may move along x and y and rotate about z.
            // ComputeRigidTransform reads the translation, rotation and scale flags.
            pManager.AddTextParameter("Settings", "Setup", "JSON string describing algorithm parameters for transformations.", GH_ParamAccess.item,
                @"{
                  ""plane"": {
                    ""xAxis"": [1, 0, 0],
                    ""yAxis"": [0, 1, 0],
                    ""zAxis"": [0, 0, 1]
                  },
                  ""translation"": {""x"": true, ""y"": true, ""z"": false},
                  ""scale"": {""x"": false, ""y"": false, ""z"": false},
                  ""rotation"": {""x"": false, ""y"": false, ""z"": true},
                  ""shear"": {""x"": false, ""y"": false, ""z"": false},
                  ""mirror"": {""x"": false, ""y"": false, ""z"": false},
                  ""perspective"": {""x"": false, ""y"": false, ""z"": false}
                }");

            pManager[3].Optional = true;

            // Not optional and false by default, so nothing is computed until it is switched on.
            pManager.AddBooleanParameter("Run", "Run", "A boolean value to trigger the computation of transformations.", GH_ParamAccess.item, false);
        }

        /// <summary>
        /// Output indices 0 to 3 match the DA.SetData calls. Time (3) also carries every early-exit
        /// status and error text.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddTransformParameter("Transform", "Xform", "Transformations calculated for each bound.", GH_ParamAccess.list);
            pManager.AddRectangleParameter("Bounds", "Bnd", "Transformed rectangles representing aligned image positions.", GH_ParamAccess.list);
            pManager.AddTextParameter("Success", "Success", "Status report showing which bound pairs were successfully aligned.", GH_ParamAccess.list);
            pManager.AddTextParameter("Time", "Time", "Elapsed time for the computation or error message.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(Grasshopper.Kernel.IGH_DataAccess DA)
        {
            bool run = false;
            // Read before any other input so that a false Run returns at once, with no parsing and
            // no outputs except the waiting note.
            DA.GetData(4, ref run);

            if (!run)
            {
                Message = "Ready to align";
                DA.SetData(3, "Waiting for Run = true");
                return;
            }

            var bounds = new List<Rectangle3d>();
            var matches = new List<Line>();
            var relations = new List<string>();
            string settingsJson = "";

            // GetDataList returns false when nothing was collected. The bound count later fixes
            // how many transforms and rectangles are produced and which relation indices are
            // accepted.
            if (!DA.GetDataList(0, bounds) || bounds.Count == 0)
            {
                Message = "Waiting for Bounds";
                DA.SetData(3, "Error: No boundaries");
                return;
            }

            if (!DA.GetDataList(1, matches) || matches.Count == 0)
            {
                Message = "Waiting for Matches";
                DA.SetData(3, "Error: No matches");
                return;
            }

            if (!DA.GetDataList(2, relations) || relations.Count == 0)
            {
                Message = "Waiting for Relations";
                DA.SetData(3, "Error: No relations");
                return;
            }

            // If nothing is collected, settingsJson stays empty and ParseSettings falls back to
            // AlignmentSettings.GetDefault.
            DA.GetData(3, ref settingsJson);

            // Matches and relations are paired by position in OrganizeCorrespondences, so the raw
            // lists must have the same length.
            if (matches.Count != relations.Count)
            {
                Message = "Matches/Relations mismatch";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Matches ({matches.Count}) and Relations ({relations.Count}) count mismatch");
                DA.SetData(3, "Error: Count mismatch");
                return;
            }

            var sw = Stopwatch.StartNew();

            try
            {
                var settings = ParseSettings(settingsJson);
                // Strings with no "(digits, digits)" pattern are dropped here, so the parsed list
                // can be shorter than the raw one.
                var relationTuples = ParseRelationTuples(relations);

                // Only a fully unparseable Relations list stops here. Partly valid input
                // continues.
                if (relationTuples == null || relationTuples.Count == 0)
                {
                    Message = "Invalid Relations format";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not parse Relations tuples. Expected format: (Source, Target)");
                    DA.SetData(3, "Error: Invalid Relations format");
                    return;
                }

                // Each pair of relation indices becomes one correspondence that holds all of its
                // points. Pairs that name a bound outside the Bounds list are dropped.
                var correspondences = OrganizeCorrespondences(matches, relationTuples, bounds.Count);
                var (transforms, messages) = ComputeAlignmentTransformations(bounds, correspondences, settings);
                var transformedBounds = ApplyTransformsToBounds(bounds, transforms);

                sw.Stop();

                // Counts points in every in-range pair, including pairs later rejected by the
                // point-count thresholds.
                int successCount = correspondences.Sum(c => c.SourcePoints.Count);
                // The match is case-sensitive, so it counts only the "Aligned (" lines written by
                // AlignGroup. "could not be aligned" does not match.
                int boundsSolved = messages.Count(s => s.Contains("Aligned"));
                Message = $"{boundsSolved} aligned | {successCount} matches";

                var elapsed = $"Elapsed time: {sw.Elapsed.TotalSeconds:F3} seconds";

                DA.SetDataList(0, transforms);
                DA.SetDataList(1, transformedBounds);
                DA.SetDataList(2, messages);
                DA.SetData(3, elapsed);
            }
            catch (Exception ex)
            {
                sw.Stop();
                Message = "Error in alignment";
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                DA.SetData(2, "Error: " + ex.Message);
                DA.SetData(3, "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the first match in each string. For example, "(3, 7)" gives (3, 7), while "(-1, 2)"
        /// and "3,7" do not match and are skipped. A number too large for int fails TryParse, so
        /// that entry is skipped too.
        /// </summary>
        private List<(int, int)> ParseRelationTuples(List<string> relations)
        {
            var tuples = new List<(int, int)>();
            var pattern = new Regex(@"\((\d+)\s*,\s*(\d+)\)");

            foreach (var rel in relations)
            {
                var match = pattern.Match(rel);
                if (match.Success && match.Groups.Count >= 3)
                {
                    if (int.TryParse(match.Groups[1].Value, out int source) &&
                        int.TryParse(match.Groups[2].Value, out int target))
                    {
                        tuples.Add((source, target));
                    }
                }
            }

            return tuples;
        }
        /// <summary>
        /// Empty or whitespace text and text that Json.NET cannot deserialize both yield the
        /// defaults. Only the second case raises a warning.
        /// </summary>
        private AlignmentSettings ParseSettings(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return AlignmentSettings.GetDefault();

            try
            {
                return JsonConvert.DeserializeObject<AlignmentSettings>(json);
            }
            catch
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Invalid JSON settings, using defaults");
                return AlignmentSettings.GetDefault();
            }
        }

        /// <summary>
        /// Uses the ordered pair as the key, so relations (0,1), (0,1), (1,0) give two entries:
        /// (0,1) with two point pairs and (1,0) with one. Each line's From point goes to
        /// SourcePoints and its To point to TargetPoints at the same position, which keeps the two
        /// lists index-aligned.
        /// </summary>
        private List<BoundCorrespondence> OrganizeCorrespondences(List<Line> matches, List<(int, int)> relations, int boundCount)
        {
            var correspondences = new Dictionary<(int, int), BoundCorrespondence>();

            for (int i = 0; i < matches.Count; i++)
            {
                // Reads relations by the match index, so this loop relies on relations holding at
                // least matches.Count entries.
                var (sourceIdx, targetIdx) = relations[i];

                if (sourceIdx < 0 || sourceIdx >= boundCount ||
                    targetIdx < 0 || targetIdx >= boundCount)
                    continue;

                var key = (sourceIdx, targetIdx);
                if (!correspondences.ContainsKey(key))
                {
                    correspondences[key] = new BoundCorrespondence
                    {
                        SourceBoundIndex = sourceIdx,
                        TargetBoundIndex = targetIdx
                    };
                }

                correspondences[key].SourcePoints.Add(matches[i].From);
                correspondences[key].TargetPoints.Add(matches[i].To);
            }

            return correspondences.Values.ToList();
        }

        /// <summary>
        /// Returns one transform per bound plus the status lines. A bound's transform is changed
        /// only when AlignGroup accepts a fit for it.
        /// </summary>
        private (List<Transform>, List<string>) ComputeAlignmentTransformations(
            List<Rectangle3d> bounds,
            List<BoundCorrespondence> correspondences,
            AlignmentSettings settings)
        {
            List<string> messages = new List<string>();
            int n = bounds.Count;
            var xforms = Enumerable.Repeat(Transform.Identity, n).ToList();

            // Tiered filter on points per pair. For example, with 10 pairs where 4 have 8 or more
            // points, 4 < 5 relaxes the limit to 6. If only 2 then qualify, 2 < 3 relaxes it to 4.
            // Pairs with fewer than 4 points are always dropped.
            var validCorrespondences = correspondences.Where(c => c.SourcePoints.Count >= 8).ToList();

            if (validCorrespondences.Count < correspondences.Count * 0.5)
            {
                validCorrespondences = correspondences.Where(c => c.SourcePoints.Count >= 6).ToList();
                messages.Add("INFO: Using relaxed threshold (6+ points)");
            }

            // Can trigger only after the first relaxation, since an unrelaxed list already holds
            // at least half of all pairs.
            if (validCorrespondences.Count < correspondences.Count * 0.3)
            {
                validCorrespondences = correspondences.Where(c => c.SourcePoints.Count >= 4).ToList();
                messages.Add("WARNING: Using minimal threshold (4+ points)");
            }

            if (validCorrespondences.Count == 0)
            {
                messages.Add("ERROR: No valid correspondences found (all < 4 points)");
                return (xforms, messages);
            }

            messages.Add($"Using {validCorrespondences.Count}/{correspondences.Count} correspondences");

            // Built from the filtered pairs only, so a bound linked only by weak pairs becomes a
            // one-bound group whose transform stays identity.
            var connectivityGraph = BuildConnectivityGraph(validCorrespondences, n);
            var connectedComponents = FindConnectedComponents(connectivityGraph, n);

            messages.Add($"=== DETECTED {connectedComponents.Count} GROUPS ===");

            int groupIndex = 1;
            // Largest groups first. Each group's lowest index is its fixed reference and keeps the
            // identity transform. Every filtered pair lies wholly inside one component, so the
            // per-group filter keeps all of that group's links.
            foreach (var group in connectedComponents.OrderByDescending(g => g.Count))
            {
                messages.Add($"--- GROUP {groupIndex} ({group.Count} bounds) ---");

                var referenceIdx = group.Min();
                var groupCorrespondences = validCorrespondences
                    .Where(c => group.Contains(c.SourceBoundIndex) && group.Contains(c.TargetBoundIndex))
                    .ToList();

                // Writes accepted transforms straight into xforms. Groups share no bounds, so they
                // cannot overwrite each other.
                var groupMessages = AlignGroup(group, referenceIdx, groupCorrespondences, bounds, xforms, settings);
                messages.AddRange(groupMessages);

                groupIndex++;
            }

            var allConnectedBounds = connectedComponents.SelectMany(g => g).ToHashSet();
            var isolatedBounds = Enumerable.Range(0, n).Where(i => !allConnectedBounds.Contains(i)).ToList();

            if (isolatedBounds.Count > 0)
            {
                messages.Add($"=== ISOLATED BOUNDS ({isolatedBounds.Count}) ===");
                foreach (var isolatedIdx in isolatedBounds)
                {
                    messages.Add($"Bound {isolatedIdx}: ISOLATED - No connections");
                }
            }

            return (xforms, messages);
        }

        /// <summary>
        /// Undirected adjacency: each pair adds an edge both ways. Every index 0..boundCount-1 gets
        /// an entry even with no edges, which FindConnectedComponents relies on when it reads
        /// graph[node].
        /// </summary>
        private Dictionary<int, HashSet<int>> BuildConnectivityGraph(List<BoundCorrespondence> correspondences, int boundCount)
        {
            var graph = new Dictionary<int, HashSet<int>>();

            for (int i = 0; i < boundCount; i++)
                graph[i] = new HashSet<int>();

            foreach (var corr in correspondences)
            {
                graph[corr.SourceBoundIndex].Add(corr.TargetBoundIndex);
                graph[corr.TargetBoundIndex].Add(corr.SourceBoundIndex);
            }

            return graph;
        }

        /// <summary>
        /// Breadth-first search from each unvisited index in ascending order. Each index lands in
        /// exactly one component, one-bound components included, and each component is returned
        /// sorted ascending.
        /// </summary>
        private List<List<int>> FindConnectedComponents(Dictionary<int, HashSet<int>> graph, int boundCount)
        {
            var visited = new HashSet<int>();
            var components = new List<List<int>>();

            for (int i = 0; i < boundCount; i++)
            {
                if (visited.Contains(i))
                    continue;

                var component = new List<int>();
                var queue = new Queue<int>();
                queue.Enqueue(i);
                visited.Add(i);

                while (queue.Count > 0)
                {
                    var node = queue.Dequeue();
                    component.Add(node);

                    foreach (var neighbor in graph[node])
                    {
                        if (!visited.Contains(neighbor))
                        {
                            visited.Add(neighbor);
                            queue.Enqueue(neighbor);
                        }
                    }
                }

                if (component.Count > 0)
                    components.Add(component.OrderBy(x => x).ToList());
            }

            return components;
        }

        /// <summary>
        /// Places the bounds of one group, outward from the reference, by best-first search. The
        /// queue hands out the candidate link with the most point pairs first. Each accepted
        /// bound's transform becomes the base for fitting its own neighbours, so placements chain
        /// back to the reference.
        /// </summary>
        private List<string> AlignGroup(
    List<int> group,
    int referenceIdx,
    List<BoundCorrespondence> groupCorrespondences,
    List<Rectangle3d> bounds,
    List<Transform> xforms,
    AlignmentSettings settings)
        {
            var messages = new List<string>();
            var visited = new HashSet<int> { referenceIdx };
            var queue = new PriorityQueue<QueueItem>();

            messages.Add($"  Reference: Bound {referenceIdx} (fixed)");

            // Seeds the queue with every bound that shares a pair with the reference. Quality is
            // that pair's point count.
            foreach (var corr in groupCorrespondences)
            {
                if (corr.SourceBoundIndex == referenceIdx && group.Contains(corr.TargetBoundIndex))
                {
                    queue.Enqueue(new QueueItem(corr.TargetBoundIndex, referenceIdx, corr.SourcePoints.Count));
                }
                else if (corr.TargetBoundIndex == referenceIdx && group.Contains(corr.SourceBoundIndex))
                {
                    queue.Enqueue(new QueueItem(corr.SourceBoundIndex, referenceIdx, corr.SourcePoints.Count));
                }
            }

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                var currentIdx = current.Idx;
                var fromIdx = current.FromIdx;

                // A bound can be queued several times through different neighbours. Copies
                // dequeued after it has been placed are dropped here.
                if (visited.Contains(currentIdx))
                    continue;

                // Takes the first pair found in either direction. If both (a,b) and (b,a) exist,
                // only the first one found is used for this link.
                var corr = groupCorrespondences.FirstOrDefault(c =>
                    (c.SourceBoundIndex == fromIdx && c.TargetBoundIndex == currentIdx) ||
                    (c.SourceBoundIndex == currentIdx && c.TargetBoundIndex == fromIdx));

                if (corr == null) continue;

                // Orients the point lists so srcPts always lie on the already-placed bound
                // (fromIdx) and tgtPts on the bound being placed.
                bool direct = corr.SourceBoundIndex == fromIdx;
                var srcPts = direct ? corr.SourcePoints : corr.TargetPoints;
                var tgtPts = direct ? corr.TargetPoints : corr.SourcePoints;

                // Moves the placed neighbour's points by its final transform. Fitting the current
                // bound's raw points onto them gives T as the bound's full placement, not a
                // placement relative to the neighbour.
                var txSrcPts = srcPts.Select(p => { var x = new Point3d(p); x.Transform(xforms[fromIdx]); return x; }).ToList();
                var T = ComputeRigidTransform(tgtPts, txSrcPts, settings);
                var error = ComputeTransformationError(tgtPts, txSrcPts, T);
                var pointCount = tgtPts.Count;
                double maxError;
                // The error limit, in model units, shrinks as evidence grows. For example, 4
                // points allow 150 and 7 points allow 100. With 12 points the limit is 80 in a
                // group of 3 or fewer bounds and 50 in a larger group.
                if (pointCount < 6) maxError = 150;
                else if (pointCount < 10) maxError = 100;
                else if (group.Count <= 3) maxError = 80;
                else maxError = 50;

                if (error > maxError)
                {
                    messages.Add($"  Bound {fromIdx}→{currentIdx}: REJECTED - High error ({error:F2}, threshold: {maxError:F1})");
                    // A rejected bound stays unvisited, so it can be queued again and tried
                    // through another neighbour placed later.
                    continue;
                }

                xforms[currentIdx] = T;
                // Marked visited before its neighbours are queued, so it is never queued as its
                // own neighbour's candidate.
                visited.Add(currentIdx);
                messages.Add($"  Bound {fromIdx}→{currentIdx}: Aligned ({corr.SourcePoints.Count} pts, error: {error:F2})");

                foreach (var nextCorr in groupCorrespondences)
                {
                    int nextIdx = -1;
                    if (nextCorr.SourceBoundIndex == currentIdx && group.Contains(nextCorr.TargetBoundIndex) &&
                        !visited.Contains(nextCorr.TargetBoundIndex))
                    {
                        nextIdx = nextCorr.TargetBoundIndex;
                    }
                    else if (nextCorr.TargetBoundIndex == currentIdx && group.Contains(nextCorr.SourceBoundIndex) &&
                             !visited.Contains(nextCorr.SourceBoundIndex))
                    {
                        nextIdx = nextCorr.SourceBoundIndex;
                    }

                    if (nextIdx >= 0)
                    {
                        queue.Enqueue(new QueueItem(nextIdx, currentIdx, nextCorr.SourcePoints.Count));
                    }
                }
            }

            // Bounds never accepted keep the identity transform from
            // ComputeAlignmentTransformations.
            var unresolvedBounds = group.Where(idx => !visited.Contains(idx)).ToList();
            if (unresolvedBounds.Count > 0)
            {
                messages.Add($"  WARNING: {unresolvedBounds.Count} bounds in group could not be aligned");
                foreach (var unresolvedIdx in unresolvedBounds)
                {
                    messages.Add($"  Bound {unresolvedIdx}: FAILED - No valid path in group");
                }
            }

            return messages;
        }

        /// <summary>
        /// Mean Euclidean distance after the transform. For example, distances 2, 4 and 6 give 4.
        /// Mismatched or empty lists return double.MaxValue, which exceeds every threshold in
        /// AlignGroup, so such a fit is rejected.
        /// </summary>
        private double ComputeTransformationError(List<Point3d> sourcePoints, List<Point3d> targetPoints, Transform xform)
        {
            if (sourcePoints.Count != targetPoints.Count || sourcePoints.Count == 0)
                return double.MaxValue;

            double totalError = 0.0;
            int count = 0;

            for (int i = 0; i < sourcePoints.Count; i++)
            {
                var transformedSource = new Point3d(sourcePoints[i]);
                transformedSource.Transform(xform);
                double dist = transformedSource.DistanceTo(targetPoints[i]);
                totalError += dist;
                count++;
            }

            return totalError / count;
        }

        /// <summary>
        /// Builds translation, then rotation, then scale, each only where the settings allow it. A
        /// set of fewer than 3 points, or lists of unequal length, returns identity.
        /// </summary>
        private Transform ComputeRigidTransform(List<Point3d> sourcePoints, List<Point3d> targetPoints, AlignmentSettings settings)
        {
            if (sourcePoints.Count != targetPoints.Count || sourcePoints.Count < 3)
                return Transform.Identity;

            Point3d sourceCentroid = ComputeCentroid(sourcePoints);
            Point3d targetCentroid = ComputeCentroid(targetPoints);

            // Centroid difference with each disabled axis zeroed. With only x and y enabled, an
            // offset of (5, 2, 9) becomes (5, 2, 0).
            Vector3d offset = targetCentroid - sourceCentroid;
            if (!settings.Translation.X) offset.X = 0;
            if (!settings.Translation.Y) offset.Y = 0;
            if (!settings.Translation.Z) offset.Z = 0;

            Transform translation = Transform.Translation(offset);

            bool needsRotation = settings.Rotation.X || settings.Rotation.Y || settings.Rotation.Z;
            bool needsScale = settings.Scale.X || settings.Scale.Y || settings.Scale.Z;

            if (!needsRotation && !needsScale)
            {
                return translation;
            }

            var sourceVectors = sourcePoints.Select(p => new Vector3d(p - sourceCentroid)).ToList();
            var targetVectors = targetPoints.Select(p => new Vector3d(p - targetCentroid)).ToList();

            // Compares one dominant direction per point set, not a full least-squares rotation.
            if (needsRotation)
            {
                Vector3d sourcePrincipal = ComputePrincipalDirection(sourceVectors);
                Vector3d targetPrincipal = ComputePrincipalDirection(targetVectors);

                if (sourcePrincipal.Length > 0.01 && targetPrincipal.Length > 0.01)
                {
                    sourcePrincipal.Unitize();
                    targetPrincipal.Unitize();

                    // The cross product's sign gives the turn direction, since VectorAngle is
                    // unsigned in [0, π]. For example, source (1,0,0) and target (0,1,0) give axis
                    // (0,0,1) and π/2, a quarter turn counter-clockwise about z. Parallel or
                    // opposite directions give a near-zero axis, so no rotation is added.
                    Vector3d rotationAxis = Vector3d.CrossProduct(sourcePrincipal, targetPrincipal);

                    if (!settings.Rotation.X) rotationAxis.X = 0;
                    if (!settings.Rotation.Y) rotationAxis.Y = 0;
                    if (!settings.Rotation.Z) rotationAxis.Z = 0;

                    if (rotationAxis.Length > 0.01)
                    {
                        rotationAxis.Unitize();
                        // The angle is taken from the full directions, even when some axis
                        // components were zeroed above.
                        double angle = Vector3d.VectorAngle(sourcePrincipal, targetPrincipal);
                        Transform rotation = Transform.Rotation(angle, rotationAxis, targetCentroid);
                        // In Rhino, A * B applies B first. The set is therefore translated, then
                        // pivoted about the target centroid, which the translation moved the
                        // source centroid onto when all axes are enabled.
                        translation = rotation * translation;
                    }
                }
            }

            if (needsScale)
            {
                double sourceDist = ComputeAverageDistance(sourceVectors);
                double targetDist = ComputeAverageDistance(targetVectors);

                if (sourceDist > 0.01)
                {
                    // Ratio of mean distances from the centroid, clamped to [0.7, 1.3]. For
                    // example, 10 against 5 gives 2, which becomes 1.3.
                    double scale = targetDist / sourceDist;
                    scale = Math.Max(0.7, Math.Min(1.3, scale));

                    Vector3d scaleVec = new Vector3d(
                        settings.Scale.X ? scale : 1.0,
                        settings.Scale.Y ? scale : 1.0,
                        settings.Scale.Z ? scale : 1.0
                    );

                    // Scales about a world-aligned plane at the target centroid, applied after the
                    // translation and any rotation.
                    translation = Transform.Scale(new Plane(targetCentroid, Vector3d.XAxis, Vector3d.YAxis), scaleVec.X, scaleVec.Y, scaleVec.Z) * translation;
                }
            }

            return translation;
        }

        /// <summary>
        /// Length-weighted mean of the centred vectors, so far points dominate. Vectors shorter
        /// than 0.01 are ignored. The result is not unit length, and a near-zero result makes the
        /// caller skip rotation.
        /// </summary>
        private Vector3d ComputePrincipalDirection(List<Vector3d> vectors)
        {
            if (vectors.Count == 0)
                return Vector3d.Zero;

            Vector3d sum = Vector3d.Zero;
            double totalWeight = 0.0;

            foreach (var v in vectors)
            {
                double len = v.Length;
                if (len > 0.01)
                {
                    sum += v * len;
                    totalWeight += len;
                }
            }

            if (totalWeight > 0.01)
                return sum / totalWeight;

            return Vector3d.Zero;
        }

        /// <summary>
        /// Mean vector length. An empty list returns 0, which makes the caller skip scaling.
        /// </summary>
        private double ComputeAverageDistance(List<Vector3d> vectors)
        {
            if (vectors.Count == 0)
                return 0.0;

            double sum = 0.0;
            foreach (var v in vectors)
            {
                sum += v.Length;
            }
            return sum / vectors.Count;
        }

        /// <summary>
        /// Needs one transform per bound at the same index. Corners 0, 1 and 3 of a rectangle are
        /// adjacent, so the new plane starts at moved corner 0 with axes toward moved corners 1 and
        /// 3. Width and height are the moved edge lengths.
        /// </summary>
        private List<Rectangle3d> ApplyTransformsToBounds(List<Rectangle3d> bounds, List<Transform> transforms)
        {
            var transformedBounds = new List<Rectangle3d>();

            for (int i = 0; i < bounds.Count; i++)
            {
                var bound = bounds[i];
                var xform = transforms[i];

                var corner1 = bound.Corner(0);
                var corner2 = bound.Corner(1);
                var corner3 = bound.Corner(2);
                var corner4 = bound.Corner(3);

                corner1.Transform(xform);
                corner2.Transform(xform);
                corner3.Transform(xform);
                corner4.Transform(xform);

                var plane = new Plane(corner1, corner2 - corner1, corner4 - corner1);
                var transformedRect = new Rectangle3d(plane, corner2.DistanceTo(corner1), corner4.DistanceTo(corner1));

                transformedBounds.Add(transformedRect);
            }

            return transformedBounds;
        }

        /// <summary>
        /// Arithmetic mean. An empty list returns the origin.
        /// </summary>
        private Point3d ComputeCentroid(List<Point3d> points)
        {
            if (points.Count == 0) return Point3d.Origin;

            double x = 0, y = 0, z = 0;
            foreach (var p in points)
            {
                x += p.X; y += p.Y; z += p.Z;
            }
            int count = points.Count;
            return new Point3d(x / count, y / count, z / count);
        }
        /// <summary>
        /// Quality is a point count. CompareTo is reversed, so with 12 against 5, 5.CompareTo(12) =
        /// -1 and the 12 item ranks first in the min-heap below.
        /// </summary>
        private struct QueueItem : IComparable<QueueItem>
        {
            public int Idx, FromIdx, Quality;

            public QueueItem(int idx, int fromIdx, int quality)
            {
                Idx = idx;
                FromIdx = fromIdx;
                Quality = quality;
            }

            public int CompareTo(QueueItem other) => other.Quality.CompareTo(Quality);
        }
        /// <summary>
        /// Array-backed binary min-heap: the parent of i is (i-1)/2 and its children are 2i+1 and
        /// 2i+2. With QueueItem's reversed order, it hands out the highest Quality first, and order
        /// among equal items is not stable.
        /// </summary>
        private class PriorityQueue<T> where T : IComparable<T>
        {
            private List<T> data = new();

            public int Count => data.Count;

            /// <summary>
            /// Appends the item, then swaps it upward while it ranks strictly before its parent.
            /// </summary>
            public void Enqueue(T item)
            {
                data.Add(item);
                int i = data.Count - 1;
                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    if (data[i].CompareTo(data[parent]) >= 0) break;
                    (data[i], data[parent]) = (data[parent], data[i]);
                    i = parent;
                }
            }

            /// <summary>
            /// Reads data[0], so callers must check Count first. The last item moves to the root
            /// and swaps down with its better child. With one item, lastIndex drops to -1 and the
            /// loop exits at once.
            /// </summary>
            public T Dequeue()
            {
                int lastIndex = data.Count - 1;
                T frontItem = data[0];
                data[0] = data[lastIndex];
                data.RemoveAt(lastIndex);

                --lastIndex;
                int i = 0;
                while (true)
                {
                    int leftChild = i * 2 + 1;
                    if (leftChild > lastIndex) break;

                    int rightChild = leftChild + 1;
                    if (rightChild <= lastIndex && data[rightChild].CompareTo(data[leftChild]) < 0)
                        leftChild = rightChild;
                    if (data[i].CompareTo(data[leftChild]) <= 0) break;

                    (data[i], data[leftChild]) = (data[leftChild], data[i]);
                    i = leftChild;
                }
                return frontItem;
            }
        }

        public override bool IsPreviewCapable => true;
        public override Grasshopper.Kernel.GH_Exposure Exposure => Grasshopper.Kernel.GH_Exposure.quarternary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.Overlay;
        /// <summary>
        /// Grasshopper identifies saved instances by this value, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("E6150BCB-1CD4-4B4F-8A0D-32EB0C571E31");
    }
}
