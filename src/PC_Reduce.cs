/*
 * Reduces each point cloud in a Grasshopper data tree with one of four culling modes: random
 * sampling, neighbour-count outlier removal, a cyclic boolean pattern, or explicit indices. The
 * user picks the mode from the context menu, and RebuildInputs then swaps the inputs between Cloud
 * and Run. When Run is true, SolveInstance flattens overlapping paths and hands the tree to the
 * matching Solve method. That method lists the clouds, filters them in parallel into a results
 * array, and passes it to AssembleOutputs. AssembleOutputs writes each result back at its source
 * path and item index and records it for the viewport preview.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using StreetDataInsight.Properties;

namespace StreetDataInsight
{
    /// <summary>
    /// Point Cloud reduction component with four culling methods, switchable via
    /// right-click context menu. Parameter list is rebuilt dynamically on mode switch.
    ///
    /// Methods:
    ///   Random  — keep ratio% of points (random ordering, reproducible via seed)
    ///   Outlier — remove points with fewer than N neighbors within radius r (RTree)
    ///   Pattern — boolean list applied cyclically; true = remove, false = keep
    ///   Indices — explicit list of point indices to remove (negative wraps from end)
    /// </summary>
    public class PC_Reduce : GH_Component, IGH_VariableParameterComponent
    {
        /// <summary>
        /// One valid cloud taken from the input tree, with the position it came from; the Solve
        /// methods process these in parallel by their position in the list.
        /// </summary>
        private struct CloudItem
        {
            /// <summary>
            /// Branch the cloud was found in, reused as the output path so output topology mirrors
            /// the input.
            /// </summary>
            public GH_Path Path;
            /// <summary>
            /// Position inside that branch; output items are inserted at the same index.
            /// </summary>
            public int ItemIndex;
            /// <summary>
            /// Item count of the source branch; GetLookupPath uses it to tell a single-cloud branch
            /// from a branch of several clouds.
            /// </summary>
            public int BranchSize;
            public PointCloud Cloud;
        }
        private enum CullMethod { Random, Outlier, Pattern, Indices }

        /// <summary>
        /// Defaults to Random, which matches the Ratio/Seed inputs registered in
        /// RegisterInputParams; Read overwrites it from the saved file.
        /// </summary>
        private CullMethod _method = CullMethod.Random;
        /// <summary>
        /// Filled by AssembleOutputs on each solve and drawn by DrawViewportMeshes; SolveInstance
        /// resets it first, so a skipped solve clears the preview.
        /// </summary>
        private List<PointCloud> _previewClouds;

        public override Guid ComponentGuid =>
            new Guid("C1A74E2B-9F03-4D87-A21B-5E6D83F910C4");

        public PC_Reduce()
            : base(
                "PointCloud | Reduce Point Cloud",
                "Reduce Point Cloud",
                "Subsampling of point clouds using multiple culling methods.",
                "StreetDataInsight",
                "08 | PointCloud")
        {
        }

        // ------------------------------------------------------------------
        // Parameter Registration (always-visible Cloud input)
        // ------------------------------------------------------------------

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
        {
            // Index 0 is the one input RebuildInputs never removes, so every mode reads clouds
            // from here.
            p.AddParameter(PointCloudUtils.CreateCloudParam(), "Point Cloud", "Cloud", "Point Cloud to reduce.", GH_ParamAccess.tree);
            // Ratio and Seed at indices 1 and 2 are the initial Random-mode layout; SolveRandom
            // reads them by index.
            p.AddNumberParameter("Ratio", "Ratio", "Fraction of points to keep (0.0 – 1.0).", GH_ParamAccess.item, 0.5);
            p.AddIntegerParameter("Seed", "Seed", "Random seed for reproducible results.", GH_ParamAccess.item, 0);
            // Run must stay the last input because RunParamIndex is computed as the final input
            // slot.
            p.AddBooleanParameter("Run", "Run", "A boolean value to trigger the operation.", GH_ParamAccess.item, false);

            // Cloud input is optional so the component doesn't error with no input cloud
            p[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
        {
            // All three outputs are trees so counts line up item-for-item with the reduced clouds
            // at the same paths.
            p.AddParameter(PointCloudUtils.CreateCloudParam(), "Point Cloud", "Cloud", "A subsample of the original point cloud.", GH_ParamAccess.tree);
            p.AddIntegerParameter("Original Count", "OrigCnt", "Original point count per cloud.", GH_ParamAccess.tree);
            p.AddIntegerParameter("Reduced Count", "RedCnt", "Filtered point count per cloud.", GH_ParamAccess.tree);
        }

        // ------------------------------------------------------------------
        // SolveInstance
        // ------------------------------------------------------------------

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Reset before the Run check so a disabled or failed run shows no stale preview.
            _previewClouds = new List<PointCloud>();

            bool run = false;
            // The Run index moves with the mode, since Pattern and Indices have one input fewer
            // than Random or Outlier, so it is read through RunParamIndex rather than a fixed
            // number.
            DA.GetData(RunParamIndex, ref run);
            if (!run) return;

            if (!PointCloudUtils.TryGetCloudTree(DA, 0, out GH_Structure<IGH_Goo> cloudTree)) return;
            if (cloudTree.IsEmpty) return;

            // Collapsing overlaps changes the cloud paths, and those paths are what Pattern and
            // Indices use to find their user lists.
            cloudTree.Simplify(GH_SimplificationMode.CollapseAllOverlaps);

            var outClouds = new GH_Structure<IGH_Goo>();
            var outOriginal = new DataTree<int>();
            var outReduced = new DataTree<int>();
            // A concurrent bag because EnumerateClouds and the per-mode code may add warnings
            // while outputs are built.
            var warnings = new ConcurrentBag<string>();

            switch (_method)
            {
                case CullMethod.Random:
                    SolveRandom(DA, cloudTree, outClouds, outOriginal, outReduced, warnings);
                    break;
                case CullMethod.Outlier:
                    SolveOutlier(DA, cloudTree, outClouds, outOriginal, outReduced, warnings);
                    break;
                case CullMethod.Pattern:
                    SolvePattern(DA, cloudTree, outClouds, outOriginal, outReduced, warnings);
                    break;
                case CullMethod.Indices:
                    SolveIndices(DA, cloudTree, outClouds, outOriginal, outReduced, warnings);
                    break;
            }

            // Each distinct warning text is reported once even if it was added several times.
            foreach (string warning in new HashSet<string>(warnings))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);

            // Outputs are set even when no cloud was valid, giving empty trees instead of leaving
            // the old data.
            DA.SetDataTree(0, outClouds);
            DA.SetDataTree(1, outOriginal);
            DA.SetDataTree(2, outReduced);
        }

        // ------------------------------------------------------------------
        // Cloud enumeration and branch lookup
        // ------------------------------------------------------------------

        private static List<CloudItem> EnumerateClouds(
            GH_Structure<IGH_Goo> tree, ConcurrentBag<string> warnings)
        {
            // Branches that are null or empty contribute nothing, and items that are not clouds
            // add a warning and are skipped, so list positions no longer match a flat item count.
            var items = new List<CloudItem>();
            foreach (GH_Path path in tree.Paths)
            {
                var branch = tree.get_Branch(path);
                if (branch == null || branch.Count == 0) continue;
                for (int i = 0; i < branch.Count; i++)
                {
                    if (!PointCloudUtils.TryGetCloud(branch[i], out PointCloud cloud))
                    {
                        warnings.Add($"No valid PointCloud at {path}[{i}].");
                        continue;
                    }
                    // BranchSize is the full branch count including any invalid items, so
                    // GetLookupPath still picks the sublist form when the branch holds several
                    // items.
                    items.Add(new CloudItem { Path = path, ItemIndex = i, BranchSize = branch.Count, Cloud = cloud });
                }
            }
            return items;
        }

        /// <summary>
        /// For pattern/indices user-input lookups: when the cloud branch holds exactly one
        /// item, use the branch path; when it holds multiple items ("clouds by sublists"
        /// in the help), the user's pattern/indices list lives at a path one level deeper
        /// (e.g. {B} -> {B;I}).
        /// </summary>
        private static GH_Path GetLookupPath(GH_Path cloudPath, int itemIndex, int branchSize)
        {
            // Example: cloud 1 of a three-item branch {2} gives {2;1}, while a lone cloud in {2}
            // looks up {2} itself.
            if (branchSize == 1) return cloudPath;
            int[] ci = cloudPath.Indices;
            int[] child = new int[ci.Length + 1];
            Array.Copy(ci, child, ci.Length);
            child[ci.Length] = itemIndex;
            return new GH_Path(child);
        }

        private static System.Collections.IList ResolveBranch<T>(
            GH_Structure<T> tree, GH_Path cloudPath, int itemIndex, int branchSize)
            where T : IGH_Goo
        {
            // A tree with a single branch is broadcast: every cloud uses that one list whatever
            // its path.
            if (tree.PathCount == 1)
            {
                var only = tree.get_Branch(tree.Paths[0]);
                if (only != null && only.Count > 0) return only;
            }
            // Next the per-cloud path ({p} or {p;i}) is tried, then the cloud's own branch path as
            // a last fallback; null means no list was found and the caller keeps all points.
            var primary = GetLookupPath(cloudPath, itemIndex, branchSize);
            var branch = FindBranch(tree, primary);
            if (branch != null && branch.Count > 0) return branch;
            branch = FindBranch(tree, cloudPath);
            if (branch != null && branch.Count > 0) return branch;
            return null;
        }

        /// <summary>
        /// Finds a branch by exact path. if the path is not found, falls back to
        /// comparing the string form of every stored path.
        /// </summary>
        private static System.Collections.IList FindBranch<T>(
            GH_Structure<T> tree, GH_Path path) where T : IGH_Goo
        {
            // A found but empty branch counts as missing, so the caller falls through to its next
            // lookup.
            var branch = tree.get_Branch(path);
            if (branch != null && branch.Count > 0) return branch;

            // Paths whose text form matches count as the same branch here, so a path that the
            // direct lookup misses can still be found.
            string pathStr = path.ToString();
            foreach (var p in tree.Paths)
                if (p.ToString() == pathStr)
                {
                    branch = tree.get_Branch(p);
                    if (branch != null && branch.Count > 0) return branch;
                }
            return null;
        }

        // ------------------------------------------------------------------
        // Methods (parallelized; each method owns the full read+process+build pass
        // plus the shared tree-assembly tail)
        // ------------------------------------------------------------------

        private void SolveRandom(IGH_DataAccess DA,
            GH_Structure<IGH_Goo> cloudTree,
            GH_Structure<IGH_Goo> outClouds,
            DataTree<int> outOriginal, DataTree<int> outReduced,
            ConcurrentBag<string> warnings)
        {
            // Defaults used when an input has no data; the result is clamped so a ratio outside 0
            // to 1 keeps none or all points.
            double ratio = 0.5;
            int seed = 0;
            DA.GetData(1, ref ratio);
            DA.GetData(2, ref seed);
            ratio = Math.Max(0, Math.Min(1, ratio));

            var items = EnumerateClouds(cloudTree, warnings);
            var results = new PointCloud[items.Count];
            // Each iteration writes only its own results slot, so the array needs no locking.
            Parallel.For(0, items.Count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, idx =>
            {
                var cloud = items[idx].Cloud;
                int n = cloud.Count;
                // One generator per cloud, seeded with seed plus list position, so clouds get
                // different but repeatable samples; reordering or adding clouds shifts which seed
                // each one gets.
                var rng = new Random(seed + idx);
                // Math.Round rounds halves to even: 5 points at 0.5 gives 2.5, kept as 2, while 7
                // points gives 3.5, kept as 4.
                int keepCount = (int)Math.Round(n * ratio);
                // Shuffles all indices by random keys and takes the first keepCount, giving a
                // sample without duplicates.
                var keep = new HashSet<int>(Enumerable.Range(0, n).OrderBy(_ => rng.Next()).Take(keepCount));
                results[idx] = FilterCloudByKeepSet(cloud, keep, n);
            });

            // Null count arrays tell AssembleOutputs to take counts from the input and result
            // clouds directly.
            AssembleOutputs(items, results, null, null, outClouds, outOriginal, outReduced);
        }

        private void SolveOutlier(IGH_DataAccess DA,
            GH_Structure<IGH_Goo> cloudTree,
            GH_Structure<IGH_Goo> outClouds,
            DataTree<int> outOriginal, DataTree<int> outReduced,
            ConcurrentBag<string> warnings)
        {
            double radius = 0.1;
            int minNeighbors = 5;
            // Indices 1 and 2 hold Radius and Min Neighbors in this mode; the fallbacks 0.1 and 5
            // match the defaults set in RebuildInputs.
            DA.GetData(1, ref radius);
            DA.GetData(2, ref minNeighbors);

            // A non-positive radius stops before any cloud is processed, so no clouds or counts
            // are output for this solve.
            if (radius <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Radius must be > 0.");
                return;
            }

            // Values below 1 are raised to 1, so a point is always required to have at least one
            // other point within the radius.
            if (minNeighbors < 1) minNeighbors = 1;

            var items = EnumerateClouds(cloudTree, warnings);
            var results = new PointCloud[items.Count];
            Parallel.For(0, items.Count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, idx =>
            {
                var cloud = items[idx].Cloud;
                int n = cloud.Count;
                var pts = new Point3d[n];
                for (int i = 0; i < n; i++) pts[i] = cloud[i].Location;

                // Each cloud gets its own RTree inside the parallel loop, so no spatial index is
                // shared between threads.
                var tree = new RTree();
                for (int i = 0; i < n; i++) tree.Insert(pts[i], i);

                var keep = new HashSet<int>();
                for (int i = 0; i < n; i++)
                {
                    var sphere = new Sphere(pts[i], radius);
                    var found = new List<int>();
                    // The sphere search also returns the query point itself, which is excluded by
                    // id; other points at the same location still count as neighbours.
                    tree.Search(sphere, (sender, e) =>
                    {
                        if (e.Id != i) found.Add(e.Id);
                    });
                    // Example: with Min Neighbors 5, a point with 4 others inside the radius is
                    // dropped and one with 5 is kept.
                    if (found.Count >= minNeighbors) keep.Add(i);
                }

                results[idx] = FilterCloudByKeepSet(cloud, keep, n);
            });

            AssembleOutputs(items, results, null, null, outClouds, outOriginal, outReduced);
        }

        private void SolvePattern(IGH_DataAccess DA,
            GH_Structure<IGH_Goo> cloudTree,
            GH_Structure<IGH_Goo> outClouds,
            DataTree<int> outOriginal, DataTree<int> outReduced,
            ConcurrentBag<string> warnings)
        {
            // The pattern input is a tree so each cloud can have its own list, located through
            // ResolveBranch.
            DA.GetDataTree(1, out GH_Structure<GH_Boolean> patternTree);

            var items = EnumerateClouds(cloudTree, warnings);
            var results = new PointCloud[items.Count];
            var origCounts = new int[items.Count];
            var redCounts = new int[items.Count];
            // Flags are gathered per cloud and turned into one combined warning after the loop
            // instead of one warning per cloud from each thread.
            var missingPattern = new bool[items.Count];
            Parallel.For(0, items.Count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, idx =>
            {
                var cloud = items[idx].Cloud;
                int n = cloud.Count;
                var patternBranch = ResolveBranch(patternTree, items[idx].Path, items[idx].ItemIndex, items[idx].BranchSize);
                var pattern = new List<bool>();
                if (patternBranch != null)
                    foreach (var item in patternBranch)
                        if (item is GH_Boolean b) pattern.Add(b.Value);

                if (pattern.Count == 0)
                {
                    // No pattern branch for this cloud -> full pass-through
                    // (matches Indices). Surfaced once as an aggregated warning.
                    missingPattern[idx] = true;
                    // The missing-pattern case still copies the cloud through
                    // FilterCloudByKeepSet, so every output is a new cloud.
                    var keep = new HashSet<int>(Enumerable.Range(0, n));
                    results[idx] = FilterCloudByKeepSet(cloud, keep, n);
                    origCounts[idx] = n;
                    redCounts[idx] = n;
                    return;
                }

                int patLen = pattern.Count;
                var keepSet = new HashSet<int>();
                for (int i = 0; i < n; i++)
                    if (!pattern[i % patLen]) keepSet.Add(i);

                results[idx] = FilterCloudByKeepSet(cloud, keepSet, n);
                origCounts[idx] = n;
                redCounts[idx] = results[idx].Count;
            });

            var missingPatternPaths = new List<string>();
            for (int idx = 0; idx < items.Count; idx++)
            {
                if (missingPattern[idx])
                {
                    // The warning shows the path the user should have supplied, built in the same
                    // form the lookup tries.
                    var lookup = GetLookupPath(items[idx].Path, items[idx].ItemIndex, items[idx].BranchSize);
                    missingPatternPaths.Add(lookup.ToString());
                }
            }
            if (missingPatternPaths.Count > 0)
                warnings.Add($"Pattern branch missing for {missingPatternPaths.Count} cloud(s) " +
                                 $"(paths: {string.Join(", ", missingPatternPaths.Distinct())}). All points kept.");

            AssembleOutputs(items, results, origCounts, redCounts, outClouds, outOriginal, outReduced);
        }

        private void SolveIndices(IGH_DataAccess DA,
            GH_Structure<IGH_Goo> cloudTree,
            GH_Structure<IGH_Goo> outClouds,
            DataTree<int> outOriginal, DataTree<int> outReduced,
            ConcurrentBag<string> warnings)
        {
            // Integers at each resolved branch are removal indices; other items are ignored.
            DA.GetDataTree(1, out GH_Structure<GH_Integer> indexTree);

            var items = EnumerateClouds(cloudTree, warnings);
            var results = new PointCloud[items.Count];
            var origCounts = new int[items.Count];
            var redCounts = new int[items.Count];
            var missingIndices = new bool[items.Count];
            Parallel.For(0, items.Count, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, idx =>
            {
                var cloud = items[idx].Cloud;
                int n = cloud.Count;
                var indexBranch = ResolveBranch(indexTree, items[idx].Path, items[idx].ItemIndex, items[idx].BranchSize);

                // A missing or empty list keeps every point, as in Pattern mode.
                if (indexBranch == null || indexBranch.Count == 0)
                {
                    // No index branch for this cloud -> full pass-through.
                    // Surfaced once as an aggregated warning after the loop.
                    missingIndices[idx] = true;
                    var keep = new HashSet<int>(Enumerable.Range(0, n));
                    results[idx] = FilterCloudByKeepSet(cloud, keep, n);
                    origCounts[idx] = n;
                    redCounts[idx] = n;
                    return;
                }

                var removeSet = new HashSet<int>();
                foreach (var item in indexBranch)
                {
                    if (item is GH_Integer gi)
                        removeSet.Add(WrapIndex(gi.Value, n));
                }

                var keepSet = new HashSet<int>();
                // The removal set is turned into a keep set because FilterCloudByKeepSet only
                // takes points to keep.
                for (int i = 0; i < n; i++)
                    if (!removeSet.Contains(i)) keepSet.Add(i);

                results[idx] = FilterCloudByKeepSet(cloud, keepSet, n);
                origCounts[idx] = n;
                redCounts[idx] = results[idx].Count;
            });

            // Warning paths are collected after the parallel loop, in list order, so the message
            // is built on one thread.
            var missingIndicesPaths = new List<string>();
            for (int idx = 0; idx < items.Count; idx++)
            {
                if (missingIndices[idx])
                {
                    var lookup = GetLookupPath(items[idx].Path, items[idx].ItemIndex, items[idx].BranchSize);
                    missingIndicesPaths.Add(lookup.ToString());
                }
            }
            if (missingIndicesPaths.Count > 0)
                warnings.Add($"Index branch missing for {missingIndicesPaths.Count} cloud(s) " +
                                 $"(paths: {string.Join(", ", missingIndicesPaths.Distinct())}). All points kept.");

            AssembleOutputs(items, results, origCounts, redCounts, outClouds, outOriginal, outReduced);
        }

        // ------------------------------------------------------------------
        // Shared tree-assembly tail
        // counts: per-item counts computed inside the method's parallel loop,
        // or null when original/reduced are simply the filtered cloud's count.
        // ------------------------------------------------------------------

        private void AssembleOutputs(List<CloudItem> items, PointCloud[] results,
            int[] origCounts, int[] redCounts,
            GH_Structure<IGH_Goo> outClouds,
            DataTree<int> outOriginal, DataTree<int> outReduced)
        {
            for (int idx = 0; idx < items.Count; idx++)
            {
                // Slots left null produce no output item and no preview entry.
                if (results[idx] == null) continue;
                var path = items[idx].Path;
                int itemIndex = items[idx].ItemIndex;
                // Inserting at the source path and item index rebuilds the input layout; positions
                // of skipped invalid items stay unfilled.
                outClouds.Insert(PointCloudUtils.WrapCloud(results[idx]), path, itemIndex);
                // Per-mode counts win when given; otherwise the original count is read from the
                // input cloud.
                outOriginal.Insert(origCounts != null ? origCounts[idx] : items[idx].Cloud.Count, path, itemIndex);
                outReduced.Insert(redCounts != null ? redCounts[idx] : results[idx].Count, path, itemIndex);
                // Runs on the solving thread after the parallel loop, so the preview list is not
                // touched concurrently; it requires SolveInstance to have created the list.
                _previewClouds.Add(results[idx]);
            }
        }

        // ------------------------------------------------------------------
        // Context Menu
        // ------------------------------------------------------------------

        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            // The mode items come after the standard menu entries and a separator.
            base.AppendAdditionalMenuItems(menu);
            menu.Items.Add(new ToolStripSeparator());

            AddMethodMenuItem(menu, "Random", CullMethod.Random);
            AddMethodMenuItem(menu, "Outlier", CullMethod.Outlier);
            AddMethodMenuItem(menu, "Pattern", CullMethod.Pattern);
            AddMethodMenuItem(menu, "Indices", CullMethod.Indices);
        }

        private void AddMethodMenuItem(ToolStripDropDown menu, string label, CullMethod method)
        {
            // The check mark shows the active mode on each menu opening, since the menu is built
            // fresh from _method.
            var item = new ToolStripMenuItem(label)
            {
                Checked = _method == method
            };
            item.Click += (s, e) => SetMethod(method);
            menu.Items.Add(item);
        }

        private void SetMethod(CullMethod method)
        {
            // Picking the current mode again does nothing, so the inputs and their wires are left
            // untouched.
            if (_method == method) return;
            _method = method;
            RebuildInputs();
        }

        /// <summary>
        /// Relies on Run always being the last input, which RegisterInputParams and RebuildInputs
        /// both keep.
        /// </summary>
        private int RunParamIndex => Params.Input.Count - 1;

        // ------------------------------------------------------------------
        // Mode switching
        // ------------------------------------------------------------------

        private void RebuildInputs()
        {
            // Parameter changes are scheduled as a document callback with a 5 ms delay instead of
            // run directly from the menu click; nothing happens if the component is not in a
            // document.
            OnPingDocument()?.ScheduleSolution(5, doc =>
            {
                // The undo record is taken before any parameter is removed, so undo can restore
                // the previous layout.
                RecordUndoEvent($"Switch to {_method} mode");

                // Save the Run param's existing connections
                var runParam = Params.Input.Count > 0 ? Params.Input[Params.Input.Count - 1] : null;
                var existingSources = new List<IGH_Param>();
                if (runParam != null && runParam.Name == "Run")
                {
                    existingSources.AddRange(runParam.Sources);
                }

                // Remove all parameters except the first (Cloud)
                while (Params.Input.Count > 1)
                {
                    // Removing from the end keeps the Cloud input at index 0 and its wires intact.
                    var p = Params.Input[Params.Input.Count - 1];
                    // Wires are detached both ways before the parameter is unregistered.
                    DisconnectParam(p);
                    Params.UnregisterInputParameter(p, true);
                }

                // Add parameters for selected method
                switch (_method)
                {
                    case CullMethod.Random:
                        Params.RegisterInputParam(new Param_Number
                        {
                            Name = "Ratio", NickName = "Ratio",
                            Description = "Fraction of points to keep (0.0 – 1.0).",
                            Access = GH_ParamAccess.item, Optional = false
                        });
                        // The newly registered input is always the last one, so defaults are
                        // applied through the final index.
                        SetParamDefault(Params.Input[Params.Input.Count - 1], 0.5);
                        Params.RegisterInputParam(new Param_Integer
                        {
                            Name = "Seed", NickName = "Seed",
                            Description = "Random seed for reproducible results.",
                            Access = GH_ParamAccess.item, Optional = false
                        });
                        SetParamDefault(Params.Input[Params.Input.Count - 1], 0);
                        break;

                    case CullMethod.Outlier:
                        Params.RegisterInputParam(new Param_Number
                        {
                            Name = "Radius", NickName = "Rad",
                            Description = "Search radius to count neighbours.",
                            Access = GH_ParamAccess.item, Optional = false
                        });
                        SetParamDefault(Params.Input[Params.Input.Count - 1], 0.1);
                        Params.RegisterInputParam(new Param_Integer
                        {
                            Name = "Min Neighbors", NickName = "MinNb",
                            Description = "Minimum number of neighbors within radius to keep a point.",
                            Access = GH_ParamAccess.item, Optional = false
                        });
                        SetParamDefault(Params.Input[Params.Input.Count - 1], 5);
                        break;

                    case CullMethod.Pattern:
                        // Tree access and Optional let the pattern stay unconnected; SolvePattern
                        // then keeps every point with a warning.
                        Params.RegisterInputParam(new Param_Boolean
                        {
                            Name = "Pattern", NickName = "Ptn",
                            Description = "Boolean pattern applied cyclically per cloud.\n" +
                                          "true = remove point, false = keep point.\n\n" +
                                          "Tree topology:\n" +
                                          "  One cloud per branch {p}     → pattern list at branch {p}.\n" +
                                          "  Multiple clouds in branch {p} → pattern list at branch {p;i}.",
                            Access = GH_ParamAccess.tree, Optional = true
                        });
                        break;

                    case CullMethod.Indices:
                        Params.RegisterInputParam(new Param_Integer
                        {
                            Name = "Indices", NickName = "Indx",
                            Description = "Indices of points to remove. Negative indices supported (-1 = last).\n\n" +
                                          "Tree topology:\n" +
                                          "  One cloud per branch {p}     → index list at branch {p}.\n" +
                                          "  Multiple clouds in branch {p} → index list at branch {p;i}.",
                            Access = GH_ParamAccess.tree, Optional = true
                        });
                        break;
                }

                // Re-add the Run param at the end
                var runParamNew = new Param_Boolean
                {
                    Name = "Run", NickName = "Run",
                    Description = "Execute the operation. Connect a Button or set to True.",
                    Access = GH_ParamAccess.item, Optional = false
                };
                // Run goes in last so RunParamIndex finds it in every mode.
                Params.RegisterInputParam(runParamNew);

                // Restore saved connections
                SetParamDefault(runParamNew, false);
                foreach (var src in existingSources)
                    runParamNew.AddSource(src);

                // Tells Grasshopper the layout changed, then forces a fresh solve with the new
                // inputs.
                Params.OnParametersChanged();
                ExpireSolution(true);
            });
        }

        /// <summary>Disconnects all sources and recipients from a parameter.</summary>
        private static void DisconnectParam(IGH_Param param)
        {
            if (param == null) return;
            // Lists are copied first because removing sources and recipients changes the
            // collections being looped over.
            foreach (var src in param.Sources.ToList())
                param.RemoveSource(src);
            foreach (var recip in param.Recipients.ToList())
                recip.RemoveSource(param);
        }

        /// <summary>Sets PersistentData on a parameter so that
        /// Grasshopper restores it on reload and shows it on canvas.</summary>
        private static void SetParamDefault(IGH_Param param, object value)
        {
            // The value must match the parameter's type exactly: an int passed for a Param_Number,
            // for example, matches no case and nothing is set.
            if (param is Param_Number nParam && value is double dv)
            {
                nParam.SetPersistentData(new GH_Number(dv));
            }
            else if (param is Param_Integer iParam && value is int iv)
            {
                iParam.SetPersistentData(new GH_Integer(iv));
            }
            else if (param is Param_Boolean bParam && value is bool bv)
            {
                bParam.SetPersistentData(new GH_Boolean(bv));
            }
        }

        // ------------------------------------------------------------------
        // Shared cloud filter helper
        // ------------------------------------------------------------------

        private static PointCloud FilterCloudByKeepSet(
            PointCloud cloud, HashSet<int> keep, int n)
        {
            // Attribute flags are read once per cloud so the result carries normals, colours and
            // hidden flags only if the source has them.
            bool hasNormals = cloud.ContainsNormals;
            bool hasColors = cloud.ContainsColors;
            bool hasHidden = cloud.ContainsHiddenFlags;

            var result = new PointCloud();
            // Walking 0..n-1 in order keeps the surviving points in their original relative order;
            // any keep index at or above n is ignored.
            for (int i = 0; i < n; i++)
            {
                if (!keep.Contains(i)) continue;
                var item = cloud[i];
                if (hasNormals && hasColors) result.Add(item.Location, item.Normal, item.Color);
                else if (hasNormals) result.Add(item.Location, item.Normal);
                else if (hasColors) result.Add(item.Location, item.Color);
                else result.Add(item.Location);

                if (hasHidden && item.Hidden)
                    result[result.Count - 1].Hidden = true;
            }
            return result;
        }

        /// <summary>Wraps index to [0, count) — negative indices count from end.</summary>
        private static int WrapIndex(int index, int count)
        {
            // An empty cloud returns 0; the caller's loop over zero points then keeps nothing
            // anyway.
            if (count <= 0) return 0;
            // The double modulo maps any int into range: -1 with count 10 gives (-1 + 10) % 10 =
            // 9.
            return ((index % count) + count) % count;
        }

        // ------------------------------------------------------------------
        // IGH_VariableParameterComponent (required but unused — we rebuild manually)
        // ------------------------------------------------------------------

        public bool CanInsertParameter(GH_ParameterSide side, int index) => false;
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => false;
        public IGH_Param CreateParameter(GH_ParameterSide side, int index) => new Param_GenericObject();
        public bool DestroyParameter(GH_ParameterSide side, int index) => false;
        public void VariableParameterMaintenance() { }

        // ------------------------------------------------------------------
        // Serialization
        // ------------------------------------------------------------------

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The mode is saved as its enum number alongside the base component data.
            writer.SetInt32("CullMethod", (int)_method);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            int m = 0;
            // A missing key leaves m at 0, so files without the entry load in Random mode.
            reader.TryGetInt32("CullMethod", ref m);
            _method = (CullMethod)m;
            return base.Read(reader);
        }

        // ------------------------------------------------------------------
        // Preview
        // ------------------------------------------------------------------

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            if (_previewClouds == null) return;
            foreach (var cloud in _previewClouds)
            {
                if (cloud == null || cloud.Count == 0) continue;
                // Each reduced cloud from the last solve is drawn with a point size of 2; empty
                // ones are skipped.
                args.Display.DrawPointCloud(cloud, 2);
            }
        }

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon => Resources.PC_Reduce;
    }
}
