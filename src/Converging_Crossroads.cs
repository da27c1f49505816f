/*
 * Finds street intersection nodes near given points and reports, for each node, the direction
 * along which every street arrives, measured clockwise from north. SolveInstance collects the
 * valid curves from the input tree and scales them through GeoUtils.ScaleProgressive. It then
 * builds a vertex cloud with NodeFinder and asks NodeFinder.FindNode for a node, reference length
 * and spoke targets for each input point. Each spoke becomes a line of that reference length from
 * an anchor into the node, carrying a heading from HeadingUtils; spokes are sorted by heading and
 * written to one branch per input point. The same spokes, plus arcs, are kept in _previewData,
 * which DrawViewportWires draws as arrows and, while the component is selected, as labelled arcs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace StreetDataInsight
{
    public class Converging_Crossroads : GH_Component
    {
        /// <summary>
        /// Holds the spokes of one found node for drawing; a node with no spokes is never stored.
        /// </summary>
        private class NodePreview
        {
            public List<HeadingUtils.LineHeadingResult> Spokes = new List<HeadingUtils.LineHeadingResult>();
        }
        /// <summary>
        /// Rebuilt from scratch on every solve, so the viewport shows only the latest run and
        /// nothing at all after an early return.
        /// </summary>
        private List<NodePreview> _previewData = new List<NodePreview>();
        public Converging_Crossroads()
          : base("StreetData | Converging Crossroads",
                "Converging Crossroads",
                "Calculates clockwise rotation angles from geographic north at converging intersections between a list of curves and a specific point.",
                "StreetDataInsight", "02 | StreetData")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Street Polylines", "StPoly", "The curves to evaluate.", GH_ParamAccess.tree);
            pManager.AddPointParameter("Point", "Pt", "Intersection point.", GH_ParamAccess.list);
            
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Mid Points", "MidPts", "Midpoints of the converging line segments.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Headings", "Hdg", "Clockwise rotation angles toward the convergence point (degrees).", GH_ParamAccess.tree);
            pManager.AddLineParameter("Lines", "Ln", "Converging line segments.", GH_ParamAccess.tree);
            pManager.AddPointParameter("Anchors", "Anc", "Intersection points.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            _previewData = new List<NodePreview>();
            // Missing or empty input ends the solve with no outputs set.
            if (!DA.GetDataTree(0, out GH_Structure<GH_Curve> polylineTree) || polylineTree.IsEmpty) return;
            var ptList = new List<Point3d>();
            if (!DA.GetDataList(1, ptList) || ptList.Count == 0) return;

            Point3d coOrigin = Point3d.Origin;
            var curves = new List<Curve>();
            foreach (var path in polylineTree.Paths)
            {
                foreach (var geo in polylineTree.get_Branch(path))
                {
                    // Null and invalid curves are dropped. The origin and the values 1000.0 and 3
                    // given to ScaleProgressive are passed again to FindNode below.
                    if (geo is GH_Curve gc && gc.Value != null && gc.Value.IsValid)
                        curves.Add(GeoUtils.ScaleProgressive(gc.Value, coOrigin, 1000.0, 3));
                }
            }
            if (curves.Count == 0) return;
            var vertices = NodeFinder.BuildVertexCloud(curves);

            double d2 = DocumentTolerance();
            // The search radius is five times the document tolerance, e.g. 0.05 for a tolerance of
            // 0.01.
            double searchRadius = 5.0 * d2;

            var ptsTree = new GH_Structure<GH_Point>();
            var anglesTree = new GH_Structure<GH_Number>();
            var linesTree = new GH_Structure<GH_Line>();
            var anchorsTree = new GH_Structure<GH_Point>();

            for (int i = 0; i < ptList.Count; i++)
            {
                var nodeRes = NodeFinder.FindNode(ptList[i], vertices, curves, coOrigin, d2, searchRadius, 1000.0, 3, 0.03);
                // Points that match no node, or whose reference length is not positive, produce no
                // branch at all, so the output branch indices can have gaps.
                if (!nodeRes.HasValue) continue;
                Point3d node = nodeRes.Value.NodePoint;
                double baseLen = nodeRes.Value.ReferenceLength;
                if (baseLen <= 0) continue;

                var spokes = new List<HeadingUtils.LineHeadingResult>();
                var anchors = new List<Point3d>();
                foreach (var target in nodeRes.Value.SpokeTargets)
                {
                    // Targets that coincide with the node give a zero vector and are skipped.
                    Vector3d v = target - node;
                    if (!v.IsValid || v.IsZero) continue;
                    v.Unitize();
                    // Every spoke of a node gets the same length. The anchor sits baseLen from the
                    // node along the unit direction to the target, and the source line runs from
                    // anchor to node, so it points into the crossing.
                    Point3d anchor = node + v * baseLen;
                    Line sourceLine = new Line(anchor, node);
                    Line northLine = HeadingUtils.LineSDL(anchor, Vector3d.YAxis, baseLen);
                    // The heading is measured from anchor to node, that is toward the intersection
                    // rather than away from it.
                    double cw = HeadingUtils.ClockwiseFromNorth(anchor, node);
                    spokes.Add(new HeadingUtils.LineHeadingResult { SourceLine = sourceLine, NorthLine = northLine, Heading = cw });
                    anchors.Add(anchor);
                }
                if (spokes.Count == 0) continue;

                // Sorting a list of indices instead of the spokes themselves keeps each anchor
                // aligned with its spoke; both lists end up in ascending heading order.
                var order = Enumerable.Range(0, spokes.Count).OrderBy(idx => spokes[idx].Heading).ToList();
                spokes = order.Select(idx => spokes[idx]).ToList();
                anchors = order.Select(idx => anchors[idx]).ToList();

                // Branch {i} ties each result to the i-th input point.
                var path = new GH_Path(i);
                var previewNode = new NodePreview();
                for (int j = 0; j < spokes.Count; j++)
                {
                    var r = spokes[j];
                    ptsTree.Append(new GH_Point(r.SourceLine.PointAt(0.5)), path);
                    anglesTree.Append(new GH_Number(r.Heading), path);
                    linesTree.Append(new GH_Line(r.SourceLine), path);
                    anchorsTree.Append(new GH_Point(anchors[j]), path);
                    Arc? arc = null;
                    // Only an exactly zero heading skips the arc. Otherwise
                    // HeadingUtils.ArcBetweenLineMidpoints builds one from the north line and the
                    // source line.
                    if (r.Heading != 0.0)
                    {
                        var arcRes = HeadingUtils.ArcBetweenLineMidpoints(r.NorthLine, r.SourceLine, Vector3d.XAxis);
                        arc = arcRes;
                    }
                    // The arc is attached to r2 before the spoke is added to the preview; the
                    // output trees above do not use it.
                    var r2 = r;
                    r2.Arc = arc;
                    previewNode.Spokes.Add(r2);
                }
                _previewData.Add(previewNode);
            }

            DA.SetDataTree(0, ptsTree);
            DA.SetDataTree(1, anglesTree);
            DA.SetDataTree(2, linesTree);
            DA.SetDataTree(3, anchorsTree);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            if (_previewData == null || _previewData.Count == 0) return;

            foreach (var node in _previewData)
            {
                foreach (var r in node.Spokes)
                {
                    if (r.Arc.HasValue) args.Display.DrawArc(r.Arc.Value, HeadingUtils.HeadingColor, 2);
                    // Arrow size scales with each line: (length × 0.15) / 3 is 5% of the length,
                    // e.g. 0.5 for a 10-unit line.
                    if (r.NorthLine.Length > 0) 
                    {
                        double northHalfLen = (r.NorthLine.Length * 0.15) / 3.0;
                        HeadingUtils.DrawNorthArrow(args.Display, r.NorthLine, northHalfLen);
                    }
                    if (r.SourceLine.Length > 0)
                    {
                        double headingHalfLen = (r.SourceLine.Length * 0.15) / 3.0;
                        HeadingUtils.DrawHeadingArrow(args.Display, r.SourceLine, headingHalfLen);
                    }
                }
            }

            // Arcs and arrows show for every node; heading arcs and labels are added only while
            // the component is selected.
            if (!HeadingUtils.IsComponentSelected(this)) return;
            // One size is taken from the first arc found across all nodes, so every label shares
            // it. The inner break leaves only the spoke loop, which is why the outer loop checks
            // again.
            double? firstLen = null;
            foreach (var node in _previewData)
            {
                foreach (var r in node.Spokes)
                {
                    if (r.Arc.HasValue)
                    {
                        firstLen = r.Arc.Value.ToNurbsCurve().GetLength();
                        break;
                    }
                }
                if (firstLen.HasValue) break;
            }
            // With no arcs at all, as when every heading is zero, no labels are drawn.
            if (!firstLen.HasValue) return;
            // For a first arc 25 units long, baseSize is 2 and offset is 0.002.
            double baseSize = firstLen.Value * 0.08;
            double offset = baseSize * 0.001;
            foreach (var node in _previewData)
            {
                foreach (var r in node.Spokes)
                {
                    if (r.Arc.HasValue)
                    {
                        HeadingUtils.DrawHeadingArc(args.Display, r.Arc.Value, baseSize, 0.03, true, offset);
                        var midPoint = r.Arc.Value.MidPoint;
                        HeadingUtils.DrawHeadingDot(args.Display, midPoint, r.Heading);
                    }
                }
            }
        }
        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.quinary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.Converging_Crossroads;
        public override Guid ComponentGuid => new Guid("a4f22fa0-8c6e-42f7-8959-2f71c1a652bf");
    }
}
