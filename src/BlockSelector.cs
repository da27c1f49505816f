/*
 * Picks urban blocks out of a list of block curves by index, by nearest centroid to a point, or by
 * centroid containment in a boundary curve, and outputs the matching centroids and curves.
 * SolveInstance uses the supplied centroids or computes area centroids, resolves each reference
 * into one of three kinds, and appends matches in reference order, so the same block can appear
 * more than once. The final lists are kept in the preview fields, which ClippingBox and
 * DrawViewportWires read. Name labels are drawn only while the component is selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Geometry;
using Grasshopper.Kernel.Parameters;
using System.Drawing;
using Grasshopper.Kernel.Types;
using Rhino.UI;
using StreetDataInsight.Properties;

namespace StreetDataInsight
{
    /// <summary>
    /// Searches or sorts a list of urban blocks based on a reference input.
    /// </summary>
    public class BlockSelector : GH_Component
    {
        /// <summary>
        /// Replaced at the end of each completed SolveInstance; an early return on a count mismatch
        /// leaves the previous solve's preview in place.
        /// </summary>
        private List<Curve> _previewCurves = new();
        private List<Point3d> _previewCentroids = new();
        private List<string> _previewNames = new();

        public BlockSelector() : base("StreetData | Block Selector", "Block Selector",
            "Searches or sorts a list of urban blocks based on a reference input.",
            "StreetDataInsight", "02 | StreetData")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager
                .AddPointParameter("Block Centroids", "BlkCe",
                    "(Optional) Centroid points for each detected urban block.",
                    GH_ParamAccess.list);
            pManager.AddGenericParameter("Reference", "Ref",
                "Selection criterion. Can be:" + Environment.NewLine +
                "- An index (Int, float, numeric string)." + Environment.NewLine +
                "- A point (Finds closest block)." + Environment.NewLine +
                "- A curve (Finds blocks within the curve boundary)."
                , GH_ParamAccess.list);
            pManager.AddCurveParameter("Block Polylines", "BlkPoly",
                "The list of polylines representing the geometric edges of each urban block.",
                GH_ParamAccess.list);

            // With all inputs optional the component still runs unwired: the reference defaults to
            // index 0, which with no curves gives "Empty Selection".
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Block Centroids", "BlkCe",
                "The centroids corresponding to the resulting (filtered or sorted) block list.",
                GH_ParamAccess.list);
            pManager.AddCurveParameter("Block Polyline", "BlkPoly",
                "The resulting polylines, after search or sorting based on the reference.",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Read inputs
            var blockCentroids = new List<Point3d>(); DA.GetDataList(0, blockCentroids);
            var references = new List<IGH_Goo>(); DA.GetDataList(1, references);
            var blockPoly = new List<Curve>(); DA.GetDataList(2, blockPoly);

            // Validate and calculate centroids
            List<Point3d> centroids;
            // The one-to-one check applies only when centroids are supplied, e.g. 3 centroids with
            // 4 curves stops with an error, while 0 centroids with 4 curves falls through to
            // computing them.
            if (blockCentroids.Count > 0 && blockCentroids.Count != blockPoly.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Block Centroids ({blockCentroids.Count}) and Block Polylines ({blockPoly.Count}) must match one to one.");
                return;
            }
            if (blockCentroids.Count > 0)
                centroids = blockCentroids;
            else
            {
                // A block whose centroid fails gets Point3d.Unset instead of being dropped, so
                // centroids[i] stays aligned with blockPoly[i]; the point and curve searches skip
                // such entries, but index mode still outputs the Unset centroid.
                centroids = new List<Point3d>(blockPoly.Count);
                for (int i = 0; i < blockPoly.Count; i++)
                    centroids.Add(SafeComputeCentroid(blockPoly[i], i));
            }

            // Set a default goo if no input
            if (references.Count == 0) references.Add(null);

            // Three parallel lists grow together; resultIndices only feeds the status message and
            // preview labels.
            var resultPts = new List<Point3d>();
            var resultPoly = new List<Curve>();
            var resultIndices = new List<int>();

            // For each reference object
            foreach (var goo in references)
            {
                var kind = ResolveReference(goo, out int idx, out var refPt, out var refCrv);

                switch (kind)
                {
                    // --- 1. Filter (Index Mode) ---
                    case RefKind.Index:
                        // Out-of-range indices add nothing, e.g. index 5 with 4 blocks, or -1.
                        if (idx >= 0 && idx < blockPoly.Count)
                        {
                            resultPts.Add(centroids[idx]);
                            resultPoly.Add(blockPoly[idx]);
                            resultIndices.Add(idx);
                        }
                        break;

                    // --- 2. Search (Point) ---
                    case RefKind.Point:
                        // Returns -1 when no centroid is valid, so nothing is added.
                        var nearestIdx = FindClosestIndex(refPt, centroids);
                        if (nearestIdx >= 0)
                        {
                            resultPts.Add(centroids[nearestIdx]);
                            resultPoly.Add(blockPoly[nearestIdx]);
                            resultIndices.Add(nearestIdx);
                        }
                        break;

                    // --- 3. Curve (Spatial Filter) ---
                    case RefKind.Curve:
                        // Indices come back in ascending order; two overlapping boundary
                        // references can add the same block twice.
                        var containedIndices = FindContainedIndices(refCrv, centroids);
                        foreach (var i in containedIndices)
                        {
                            resultPts.Add(centroids[i]);
                            resultPoly.Add(blockPoly[i]);
                            resultIndices.Add(i);
                        }
                        break;
                }
            }

            // Update Status Message for viewport display
            if (resultPoly.Count == 0)
                Message = "Empty Selection";
            else if (references.Count > 1 || resultIndices.Count > 1)
                Message = "Multiple Blocks Selected";
            else
                Message = $"Block_{resultIndices[0]}";

            // Output & Preview
            DA.SetDataList(0, resultPts); DA.SetDataList(1, resultPoly);
            // The preview fields hold the same list instances that were just handed to the
            // outputs.
            _previewCentroids = resultPts; _previewCurves = resultPoly;
            // Labels use the same "Block_i" form as Message and line up with _previewCentroids by
            // position.
            _previewNames = resultIndices.Select(i => $"Block_{i}").ToList();
        }

        // --- Helpers ---
        private enum RefKind { Index, Point, Curve }

        /// <summary>
        /// Tries the kinds in a fixed order (null, number, point, curve) and falls back to index 0,
        /// so an unrecognised reference selects the first block instead of nothing.
        /// </summary>
        private RefKind ResolveReference(IGH_Goo goo, out int index, out Point3d point, out Curve curve)
        {
            index = -1;
            point = Point3d.Unset;
            curve = null;

            // Case A: null (empty)
            if (goo == null)
            {
                // An empty reference list was padded with one null, so the default result is the
                // first block.
                index = 0;
                return RefKind.Index;
            }

            // Case B: Try to convert to number (Integer/Double/Long)
            // We use Convert.ToDouble first because GH_Convert.ToInt32 might be strict about types
            if (GH_Convert.ToDouble(goo, out double val, GH_Conversion.Both))
            {
                // The cast truncates toward zero: 2.9 becomes 2 and -0.7 becomes 0, both valid
                // indices.
                index = (int)val;
                return RefKind.Index;
            }

            // Case C: Try to convert to Point
            if (GH_Convert.ToPoint3d(goo, ref point, GH_Conversion.Both))
                return RefKind.Point;

            // Case D: Try to convert to curve
            if (GH_Convert.ToCurve(goo, ref curve, GH_Conversion.Both))
                return RefKind.Curve;

            // Case E: falls back to index 0
            index = 0;
            return RefKind.Index;
        }

        /// <summary>
        /// Returns Point3d.Unset for a null curve or when area properties cannot be computed, with
        /// a warning that names the block's index.
        /// </summary>
        private Point3d SafeComputeCentroid(Curve curve, int blockIndex)
        {
            // Checks if null
            if (curve == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Block at index {blockIndex} is null and was skipped.");
                return Point3d.Unset;
            }

            // The centroid is the area centroid of the enclosed region, not the average of the
            // curve's vertices.
            var amp = AreaMassProperties.Compute(curve);

            // Checks if curve is closed or has length
            if (amp == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Could not compute area properties for block at index {blockIndex}; it was skipped.");
                return Point3d.Unset;
            }

            return amp.Centroid;
        }

        /// <summary>
        /// Linear scan over all centroids; the strict comparison means a tie keeps the lower index.
        /// </summary>
        private int FindClosestIndex(Point3d reference, List<Point3d> centroids)
        {
            int bestIdx = -1;
            double minDist = double.MaxValue;

            for (int i = 0; i < centroids.Count; i++)
            {
                var c = centroids[i];

                // Checks invalid centroids
                if (!c.IsValid) continue;

                double d = reference.DistanceTo(c);
                if (d < minDist)
                {
                    minDist = d;
                    bestIdx = i;
                }
            }
            return bestIdx;
        }      

        /// <summary>
        /// Returns indices of valid centroids classified as Inside; a null boundary gives an empty
        /// list.
        /// </summary>
        private List<int> FindContainedIndices(Curve boundary, List<Point3d> centroids)
        {
            var results = new List<int>();

            if (boundary == null)
                return results;

            // Scales the boundary up before testing
            var newBoundary = GeoUtils.ScaleProgressive(boundary, Point3d.Origin, 1000, 3);

            // Gets the bounding box of the scaled boundary to determine the size
            var bbox = newBoundary.GetBoundingBox(false);

            // Attempts to find a valid plane containing the curve, otherwise defaults to WorldXY
            if (!newBoundary.TryGetPlane(out var testPlane, bbox.Min.DistanceTo(bbox.Max)))
                testPlane = Plane.WorldXY;

            // The document tolerance decides how close to the curve counts as on it; such points
            // are Coincident, not Inside, so they are excluded.
            var tolerance = GH_Component.DocumentTolerance();

            for (int i = 0; i < centroids.Count; i++)
            {
                // Each centroid gets the same ScaleProgressive call with the same origin and
                // arguments as the boundary, so point and curve are tested in matching
                // coordinates.
                var centroid = centroids[i];

                if (centroid.IsValid)
                {
                    // Applies the same large scale to the point being tested
                    var newCentroid = GeoUtils.ScaleProgressive(centroid, Point3d.Origin, 1000, 3);

                    // Tests the relationship between the scaled point and the scaled boundary
                    var containment = newBoundary.Contains(newCentroid, testPlane, tolerance);

                    // An undeterminable relationship raises an error for that point but the loop
                    // continues and the point is left out.
                    if (containment == PointContainment.Unset)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Curve Point relationship cannot be determined.");
                    else if (containment == PointContainment.Inside)
                        results.Add(i);
                }
            }

            return results;
        }
        // --- Preview ---
        public override bool IsPreviewCapable => true;
        /// <summary>
        /// Unions the bounds of every non-null preview curve and valid centroid; with nothing
        /// stored it returns BoundingBox.Empty.
        /// </summary>
        public override BoundingBox ClippingBox
        {
            get
            {
                var bb = BoundingBox.Empty;

                if (_previewCurves != null)
                    foreach (var curve in _previewCurves)
                        if (curve != null)
                            bb.Union(curve.GetBoundingBox(false));

                if (_previewCentroids != null)
                    foreach (var pt in _previewCentroids)
                        if (pt.IsValid)
                            bb.Union(new BoundingBox(pt, pt));

                return bb;
            }
        }
        /// <summary>
        /// Draws result curves in blue and valid centroids as yellow round points, then labels each
        /// centroid with its block name while the component is selected.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (_previewCurves != null)
                foreach (var c in _previewCurves)
                    if (c != null) args.Display.DrawCurve(c, Color.Blue, 2);

            if (_previewCentroids != null)
                foreach (var p in _previewCentroids)
                    if (p.IsValid) args.Display.DrawPoint(p, PointStyle.RoundControlPoint, 5, Color.Yellow);

            // Draw Name on Centroid
            if (Attributes.Selected && _previewCentroids != null && _previewNames != null)
            {
                // Using the shorter length keeps indexing safe if the two lists ever differ in
                // size.
                int count = Math.Min(_previewCentroids.Count, _previewNames.Count);
                for (int i = 0; i < count; i++)
                {
                    var pt = _previewCentroids[i];
                    string name = _previewNames[i];

                    if (pt.IsValid && !string.IsNullOrEmpty(name))
                    {
                        // A failure drawing one label is swallowed so the remaining labels are
                        // still drawn.
                        try
                        {
                            var dot = new Rhino.Geometry.TextDot(name, pt);
                            args.Display.DrawDot(dot, System.Drawing.Color.Black, System.Drawing.Color.White, System.Drawing.Color.Black);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Resources.BlockSelector;
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// unchanged for existing files to load it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("490a7026-6567-415c-96f8-502e443a60fe");
    }
}
