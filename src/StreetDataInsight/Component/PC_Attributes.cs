/*
 * Splits point clouds from a tree input into four parallel output trees of locations, normals,
 * colours and hidden flags. Each input branch is handled by a parallel worker that filters out
 * unusable items as warnings and writes its results into its own pre-allocated slot. A serial pass
 * then merges the slots into the output trees in input path order and sets a message with the
 * cloud and point counts. A cloud alone at a branch keeps that branch's path, while several clouds
 * at one branch each get a sub-path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

using Rhino.Geometry;

namespace StreetDataInsight
{
    public class PC_Attributes : GH_Component
    {
        public PC_Attributes()
          : base("PointCloud | Point Cloud Attributes", "Point Cloud Attributes",
              "Deconstructs one or more point clouds.",
              "StreetDataInsight", "08 | PointCloud")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(
                PointCloudUtils.CreateCloudParam(),
                "Point Cloud", "Cloud",
                "Point cloud(s) to deconstruct. Accepts a single item, a list, or a tree.",
                GH_ParamAccess.tree);
            // With the input optional, an unconnected or empty input does not fail the solve;
            // SolveInstance returns early when TryGetCloudTree fails or the tree is null or empty,
            // so no outputs are set.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Point", "Pt",
                "Point locations for each cloud.", GH_ParamAccess.tree);
            pManager.AddVectorParameter("Normal", "Nrm",
                "Normal vectors for each cloud.", GH_ParamAccess.tree);
            pManager.AddColourParameter("Color", "Color",
                "Colours for each cloud.", GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Hidden", "H",
                "Visibility flags for each cloud.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!PointCloudUtils.TryGetCloudTree(DA, 0, out var inputTree))
                return;
            if (inputTree == null || inputTree.IsEmpty)
                return;

            // Snapshot the keys so that parallel workers can write to disjoint, pre-allocated slots.
            var paths = inputTree.Paths;
            int nPaths = paths.Count;
            // Jagged array with one inner slot array per input path index; each worker writes only
            // its own index, so no locking is needed and the merge can read them in path order.
            var resultSlots = new (GH_Path K, Point3d[] pts, Vector3d[] nrms, Color[] cols, bool[] hid)?[nPaths][];
            // Workers add warnings concurrently, so their emitted order need not follow path
            // order.
            var warnings = new ConcurrentBag<string>();

            // The worker count is capped at the number of logical processors.
            System.Threading.Tasks.Parallel.For(0, nPaths, new System.Threading.Tasks.ParallelOptions
            {
                MaxDegreeOfParallelism = Environment.ProcessorCount
            },
            pathIdx =>
            {
                var path = paths[pathIdx];
                var list = inputTree.get_DataList(path);

                // Phase 1: extract valid clouds for this branch.
                var clouds = new List<PointCloud>(list.Count);
                foreach (var goo in list)
                {
                    // Skipped items add a warning and do not count toward clouds.Count, so the
                    // sub-index used for output paths counts only the clouds that passed these
                    // checks.
                    if (goo == null) { warnings.Add($"Null item at path {path}."); continue; }

                    if (!PointCloudUtils.TryGetCloud(goo, out var cloud))
                    { warnings.Add($"Item at path {path} is not a PointCloud."); continue; }

                    if (!cloud.IsValid || cloud.Count == 0)
                    { warnings.Add($"Empty or invalid PointCloud at path {path}."); continue; }

                    clouds.Add(cloud);
                }

                // Phase 2: deconstruct each cloud into its own output slot.
                var slots = new (GH_Path K, Point3d[] pts, Vector3d[] nrms, Color[] cols, bool[] hid)?[clouds.Count];
                // For branch {0} holding [valid, null, valid], clouds.Count is 2, so the results
                // go to {0;0} and {0;1}; for [null, valid] only one cloud remains and it stays at
                // {0}.
                for (int ci = 0; ci < clouds.Count; ci++)
                {
                    var cloud = clouds[ci];
                    int n = cloud.Count;

                    // Multiple clouds at the same path get sub-indexed paths.
                    // A single cloud at a branch keeps the original path unchanged.
                    var resultPath = clouds.Count == 1 ? path : new GH_Path(path.AppendElement(ci));

                    // Every array has length n, so item i in each of the four output branches
                    // refers to the same point.
                    var pts = new Point3d[n];
                    for (int i = 0; i < n; i++) pts[i] = cloud[i].Location;

                    // Without stored normals the entries stay zero vectors.
                    var nrms = new Vector3d[n];
                    if (cloud.ContainsNormals)
                        for (int i = 0; i < n; i++) nrms[i] = cloud[i].Normal;

                    // Without stored colours every entry is set to black.
                    var cols = new Color[n];
                    if (cloud.ContainsColors)
                        for (int i = 0; i < n; i++) cols[i] = cloud[i].Color;
                    else
                        for (int i = 0; i < n; i++) cols[i] = Color.Black;

                    // Without hidden flags every entry stays false, meaning visible.
                    var hid = new bool[n];
                    if (cloud.ContainsHiddenFlags)
                        for (int i = 0; i < n; i++) hid[i] = cloud[i].Hidden;

                    slots[ci] = (resultPath, pts, nrms, cols, hid);
                }

                resultSlots[pathIdx] = slots;
            });

            // Serial merge in original path order — preserves input branch ordering in the output tree.
            foreach (string w in warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);

            var pOut = new DataTree<Point3d>();
            var nOut = new DataTree<Vector3d>();
            var cOut = new DataTree<Color>();
            var hOut = new DataTree<bool>();
            int cloudCount = 0, totalPoints = 0;

            for (int pathIdx = 0; pathIdx < nPaths; pathIdx++)
            {
                var slots = resultSlots[pathIdx];
                // Skips any path index whose slot array was never assigned.
                if (slots == null) continue;
                foreach (var slot in slots)
                {
                    if (!slot.HasValue) continue;
                    var (resultPath, pts, nrms, cols, hid) = slot.Value;
                    pOut.AddRange(pts, resultPath);
                    nOut.AddRange(nrms, resultPath);
                    cOut.AddRange(cols, resultPath);
                    hOut.AddRange(hid, resultPath);
                    cloudCount++;
                    totalPoints += pts.Length;
                }
            }

            DA.SetDataTree(0, pOut);
            DA.SetDataTree(1, nOut);
            DA.SetDataTree(2, cOut);
            DA.SetDataTree(3, hOut);
            // One cloud of 500 points shows "500 pts"; three clouds totalling 1200 points show "3
            // clouds  |  1200 pts"; with no valid clouds it shows "0 clouds  |  0 pts".
            Message = cloudCount == 1 ? $"{totalPoints} pts" : $"{cloudCount} clouds  |  {totalPoints} pts";
        }

        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon => Properties.Resources.PC_Attributes;

        /// <summary>
        /// Grasshopper uses this GUID to identify the component in saved definitions, so changing
        /// it stops existing files from finding this component.
        /// </summary>
        public override Guid ComponentGuid
          => new Guid("44CA6E74-1A84-47D1-B665-E17A5AD56BCF");
    }
}
