using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using StreetDataInsight.Properties;

namespace StreetDataInsight
{
    public class Serial_Heading : GH_Component
    {
        private List<HeadingUtils.LineHeadingResult> _previewData = new List<HeadingUtils.LineHeadingResult>();

        public Serial_Heading()
          : base("StreetData | Serial Heading", "Serial Heading",
              "Calculates clockwise tangent rotation angles from geographic north at specific points along the street curve.",
              "StreetDataInsight", "02 | StreetData")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Street", "Street", "The curve(s) to evaluate.", GH_ParamAccess.tree);
            pManager.AddPointParameter("Points", "Pts", "The list of points to evaluate along the curve(s).", GH_ParamAccess.tree);
            pManager.AddBooleanParameter("Flip", "Flip", "A boolean value to reverse the direction of the curve.", GH_ParamAccess.item, false);

            // Setting optional inputs
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Mid Points", "MidPts", "The list of midpoints of the tangent line segments.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Headings", "Hdg", "The list of tangent rotation angles clockwise from the curve (in degrees).", GH_ParamAccess.tree);
            pManager.AddLineParameter("Lines", "Ln", "The list of tangent line segments.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Clear the preview data on each new solution run
            _previewData = new List<HeadingUtils.LineHeadingResult>();

            GH_Structure<GH_Curve> curveTree;
            GH_Structure<GH_Point> pointTree;

            if (!DA.GetDataTree(0, out curveTree) || curveTree.IsEmpty) return;
            if (!DA.GetDataTree(1, out pointTree) || pointTree.IsEmpty) return;

            bool flip = false;
            DA.GetData(2, ref flip);

            var outMidPointsTree = new GH_Structure<GH_Point>();
            var outHeadingsTree = new GH_Structure<GH_Number>();
            var outLinesTree = new GH_Structure<GH_Line>();

            // Iterate through each structural curve branch
            foreach (var curvePath in curveTree.Paths)
            {
                // Extract and cast valid curves on that branch
                var urbanBranchCurves = curveTree.get_Branch(curvePath)
                    .OfType<GH_Curve>()
                    .Select(gc => gc.Value)
                    .Where(c => c != null && c.IsValid)
                    .ToList();

                if (urbanBranchCurves.Count == 0) continue;

                // Find matching points branches using the spatial helper logic
                var matchingPointPaths = HeadingUtils.FindMatchingPointPaths(curvePath, curveTree.Paths, pointTree).ToList();

                if (matchingPointPaths.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"No se encontraron puntos para la curva en la rama {curvePath}.");
                    continue;
                }

                // Calculate total number of points in matching paths to determine scale interval
                int totalPoints = matchingPointPaths.Sum(p => pointTree.get_Branch(p).Count);
                if (totalPoints == 0) continue;

                double totalLength = urbanBranchCurves.Sum(c => c.GetLength());
                if (!Rhino.RhinoMath.IsValidDouble(totalLength) || totalLength <= 0.0) continue;

                double spacing = totalLength / (totalPoints * 1.5);

                // Iterate each points branch tied to this curve branch
                foreach (var ptPath in matchingPointPaths)
                {
                    var pointsList = pointTree.get_Branch(ptPath);

                    foreach (var item in pointsList)
                    {
                        if (item is not GH_Point ghPt) continue;

                        // Locate the closest curve and parameter position
                        Curve closestCurve = null;
                        double closestT = 0.0;
                        double minDist = double.MaxValue;

                        foreach (var c in urbanBranchCurves)
                        {
                            if (c.ClosestPoint(ghPt.Value, out double t))
                            {
                                double dist = ghPt.Value.DistanceTo(c.PointAt(t));
                                if (dist < minDist)
                                {
                                    minDist = dist;
                                    closestT = t;
                                    closestCurve = c;
                                }
                            }
                        }

                        if (closestCurve == null) continue;

                        Point3d midPt = closestCurve.PointAt(closestT);
                        Vector3d tangent = closestCurve.TangentAt(closestT);

                        if (flip)
                        {
                            tangent = -tangent;
                        }
                        tangent.Unitize();

                        // Build directional line segments
                        Line yLine = HeadingUtils.LineSDL(midPt, Vector3d.YAxis, spacing);
                        Line normalLine = HeadingUtils.LineSDL(midPt, tangent, spacing);

                        // Compute clockwise heading angle from positive Y (North)
                        double nAngle = HeadingUtils.ClockwiseFromNorth(tangent);

                        // Generate the arc visualization bounded by the line end-points
                        var arc = HeadingUtils.ArcBetweenLineMidpoints(yLine, normalLine, Vector3d.XAxis);

                        // Append data structures to respective data trees
                        outMidPointsTree.Append(new GH_Point(normalLine.PointAt(0.5)), ptPath);
                        outHeadingsTree.Append(new GH_Number(nAngle), ptPath);
                        outLinesTree.Append(new GH_Line(normalLine), ptPath);

                        // Store geometry elements required for viewport drawing previews
                        _previewData.Add(new HeadingUtils.LineHeadingResult
                        {
                            SourceLine = normalLine,
                            NorthLine = yLine,
                            Heading = nAngle,
                            Arc = arc
                        });
                    }
                }
            }

            DA.SetDataTree(0, outMidPointsTree);
            DA.SetDataTree(1, outHeadingsTree);
            DA.SetDataTree(2, outLinesTree);
        }

        /// <summary>
        /// Renders detailed interactive viewport indicators (Arrows, Circular arcs, and dots).
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);

            if (_previewData == null || _previewData.Count == 0) return;

            // Determine if the component is selected to toggle full information rendering parameters
            bool isSelected = HeadingUtils.IsComponentSelected(this);

            foreach (var result in _previewData)
            {
                // 1. Render the baseline Y-North helper arrow
                if (result.NorthLine.Length > 0)
                {
                    double yArrowLen = (result.NorthLine.Length / 2.0) * 0.15;
                    HeadingUtils.DrawNorthArrow(args.Display, result.NorthLine, yArrowLen);
                }

                // 2. Render the tangent direction helper arrow
                if (result.SourceLine.Length > 0)
                {
                    double sourceArrowLen = (result.SourceLine.Length / 2.0) * 0.15;
                    HeadingUtils.DrawHeadingArrow(args.Display, result.SourceLine, sourceArrowLen);
                }

                // 3. Render the arc and orbital dot only if the component is active/selected
                if (isSelected && result.Arc.HasValue)
                {
                    var arcObj = result.Arc.Value;
                    double shortArc = arcObj.Radius * 0.15;

                    // Draw the visual arc tracking curve
                    HeadingUtils.DrawHeadingArc(args.Display, arcObj, shortArc, 0.00005, false, 0.00000005);

                    // Compute the position of the dot on the arc
                    Point3d dot = HeadingUtils.ComputeArcDotPosition(result.SourceLine.From, 0.0, result.Arc);

                    // Position the dot and bind the heading angle as a tooltip header parameter
                    HeadingUtils.DrawHeadingDot(args.Display, dot, result.Heading);
                }
            }
        }

        /// <summary>
        /// Exposes the viewport rendering engine capability natively.
        /// </summary>
        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Defines the position of the component within its panel section.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.quinary;

        /// <summary>
        /// Component icon from the project resources.
        /// </summary>
        protected override System.Drawing.Bitmap Icon => Resources.Serial_Heading;

        /// <summary>
        /// Associates the persistent cross-session Component unique identification mapping token.
        /// </summary>
        public override Guid ComponentGuid => new Guid("1dfda101-6b89-442a-badb-13e8c3e3cf2e");
    }
}
