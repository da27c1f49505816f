/*
 * Trims a main road's curves to the stretch lying between two crossing roads and previews the
 * result in the viewport. SolveInstance flattens the three curve trees and sends every curve
 * through ScaleCurves with a factor of 1000 about the origin. It collects crossing points with
 * IntersectAll, projects them onto each scaled main curve with ProjectOnCurve, and cuts that curve
 * at the outermost projected parameters with BoundsAndTrim. The trimmed segments are scaled back
 * by 1/1000 before output. Each solve clears the two preview fields first and refills them at the
 * end, and DrawViewportWires reads them.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
namespace StreetDataInsight
{
    public class Syntax_Intersector : GH_Component
    {
        // ---- Cached geometry for preview ----
        private List<Curve> _previewSegments;
        /// <summary>
        /// Set only when a solve gets past the missing-geometry check; it holds the main name or
        /// its fallback.
        /// </summary>
        private string _previewLabel; // main road name for labels
        /// <summary>
        /// Also passed as the last argument to GeoUtils.ScaleProgressive in ScaleCurves, so
        /// changing it affects more than line width.
        /// </summary>
        private const int PreviewThickness = 3; // screen px

        public Syntax_Intersector()
          : base(
                "StreetData | Syntax Intersector",
                "Syntax Intersector",
                "Computes subcurves of a main road geometry based on its intersections with two concurrent road geometries.",
                "StreetDataInsight", "02 | StreetData")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("MainName", "MainNm", "The name of the main road.", GH_ParamAccess.item);
            pManager.AddCurveParameter("MainCurves", "MainCrv", "The curve geometry of the main road.", GH_ParamAccess.tree);

            pManager.AddTextParameter("CrossName | A", "CNmA", "The name of the first concurrent road.", GH_ParamAccess.item);
            pManager.AddCurveParameter("CrossCurves | A", "CCrvA", "The curve geometry of the first concurrent road.", GH_ParamAccess.tree);

            pManager.AddTextParameter("CrossName | B", "CNmB", "The name of the second concurrent road.", GH_ParamAccess.item);
            pManager.AddCurveParameter("CrossCurves | B", "CCrvB", "The curve geometry of the second concurrent road.", GH_ParamAccess.tree);

            // Every input is optional, so SolveInstance handles missing data itself: an empty
            // curve set ends the solve, and empty names get fallback text.
            for (int i = 0; i < pManager.ParamCount; i++)
                pManager[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Route", "Route", "One or multiple curve segments of the main road, delimited by intersections with the concurrent roads.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Message", "Msg", "A textual message describing the intersection result or an error message if no intersections are found.", GH_ParamAccess.item);
        }


        // ------------ Helpers ------------

        /// <summary>
        /// Flattens any Grasshopper curve tree into a simple list of curves.
        /// </summary>
        private static List<Curve> FlattenCurves(Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Curve> tree)
        {
            List<Curve> result = new List<Curve>();
            // A missing tree gives an empty list, which SolveInstance treats as missing geometry.
            if (tree == null) return result;

            // AllData(true) walks every branch and skips null items, so the branch layout is lost;
            // null values and invalid curves are dropped too.
            foreach (Grasshopper.Kernel.Types.GH_Curve g in tree.AllData(true).OfType<Grasshopper.Kernel.Types.GH_Curve>())
            {
                if (g != null && g.Value != null && g.Value.IsValid)
                    result.Add(g.Value);
            }
            return result;
        }

        /// <summary>
        /// Returns a scaled copy of each input curve with respect to a given base point.
        /// </summary>
        private static List<Curve> ScaleCurves(List<Curve> curves, Point3d center, double factor)
        {
            // Each curve goes through GeoUtils.ScaleProgressive with the preview thickness, and
            // the result keeps the input order and count.
            return curves
                .Select(c => GeoUtils.ScaleProgressive(c, center, factor, PreviewThickness))
                .ToList();
        }

        private static List<Point3d> IntersectAll(List<Curve> mainCurves, List<Curve> otherCurves)
        {
            List<Point3d> pts = new List<Point3d>();
            double tol = DocumentTolerance();
            // With a document tolerance of 0.001, the overlap tolerance becomes 0.005.
            double overlap = 5 * tol;

            foreach (Curve c1 in mainCurves)
            {
                foreach (Curve c2 in otherCurves)
                {
                    // Every main curve is tested against every other curve, and points from all
                    // pairs go into one list with no record of which main curve they came from.
                    if (c1 == null || c2 == null) continue;

                    Rhino.Geometry.Intersect.CurveIntersections res =
                        Rhino.Geometry.Intersect.Intersection.CurveCurve(c1, c2, tol, overlap);

                    if (res == null) continue;

                    for (int i = 0; i < res.Count; i++)
                    {
                        // Each event adds the midpoint of its two curve points; an overlap also
                        // adds the midpoint of its far ends, so both bounds of an overlapping
                        // stretch are kept.
                        pts.Add(0.5 * (res[i].PointA + res[i].PointB));
                        if (res[i].IsOverlap)
                            pts.Add(0.5 * (res[i].PointA2 + res[i].PointB2));
                    }
                }
            }

            return pts;
        }

        private static List<double> ProjectOnCurve(Curve curve, List<Point3d> points)
        {
            List<double> parameters = new List<double>(points.Count);
            foreach (Point3d p in points)
            {
                // ClosestPoint has no distance limit here, so every point gets a parameter, even
                // one found on a different main curve; a point where it fails is left out, so the
                // result can be shorter than the input.
                if (curve.ClosestPoint(p, out double t))
                    parameters.Add(t);
            }
            return parameters;
        }

        /// <summary>
        /// The parameters must hold at least one value, because Min and Max throw on an empty
        /// sequence; SolveInstance calls this only when both projection lists are non-empty.
        /// </summary>
        private static Curve BoundsAndTrim(Curve curve, IEnumerable<double> parameters)
        {
            // Only the extremes matter. Given 2.5, 7.0 and 4.0 on a curve with domain 0 to 10, the
            // interval is 2.5 to 7.0 and the inner crossing at 4.0 is ignored.
            double t0 = parameters.Min();
            double t1 = parameters.Max();
            Interval trimInterval = new Interval(t0, t1);
            trimInterval.MakeIncreasing();
            // Clamping keeps the interval inside the curve's domain before Trim is called.
            if (trimInterval.T0 < curve.Domain.Min) trimInterval.T0 = curve.Domain.Min;
            if (trimInterval.T1 > curve.Domain.Max) trimInterval.T1 = curve.Domain.Max;

            Curve trimmed = curve.Trim(trimInterval);
            if (trimmed == null || !trimmed.IsValid) return null;
            return trimmed;
        }
        // ---------------------------------

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Reset cached preview on each solve
            _previewSegments = null;
            _previewLabel = null;

            // 1. Gather data
            string mainName = null;
            string crossNameA = null;
            string crossNameB = null;

            DA.GetData(0, ref mainName);
            DA.GetData(2, ref crossNameA);
            DA.GetData(4, ref crossNameB);

            Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Curve> mainCrvTree = null;
            Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Curve> crossCrvTreeA = null;
            Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Curve> crossCrvTreeB = null;

            DA.GetDataTree(1, out mainCrvTree);
            DA.GetDataTree(3, out crossCrvTreeA);
            DA.GetDataTree(5, out crossCrvTreeB);

            List<Curve> mainCurves = FlattenCurves(mainCrvTree);
            List<Curve> crossCurvesA = FlattenCurves(crossCrvTreeA);
            List<Curve> crossCurvesB = FlattenCurves(crossCrvTreeB);

            // Any empty curve set ends the solve here, with both outputs unset and the preview
            // still cleared.
            if (mainCurves.Count == 0 || crossCurvesA.Count == 0 || crossCurvesB.Count == 0)
                return; // Missing geometry

            // Provide fallback names if any input is null
            if (string.IsNullOrEmpty(mainName)) mainName = "Main Road";
            if (string.IsNullOrEmpty(crossNameA)) crossNameA = "Concurrent Road A";
            if (string.IsNullOrEmpty(crossNameB)) crossNameB = "Concurrent Road B";

            // 2. Geometry conversions
            Point3d scalePoint = Point3d.Origin;
            // Intersection and projection run on the scaled copies; only the resulting main
            // segments are scaled back by the inverse factor.
            double scaleFactor = 1000.0;

            List<Curve> mainCurvesScaled = ScaleCurves(mainCurves, scalePoint, scaleFactor);
            List<Curve> crossCurvesScaledA = ScaleCurves(crossCurvesA, scalePoint, scaleFactor);
            List<Curve> crossCurvesScaledB = ScaleCurves(crossCurvesB, scalePoint, scaleFactor);

            // 3. Find intersections
            List<Point3d> pointsA = IntersectAll(mainCurvesScaled, crossCurvesScaledA);
            List<Point3d> pointsB = IntersectAll(mainCurvesScaled, crossCurvesScaledB);

            // 4. Build solution
            string message;
            List<Curve> solutionCurves = new List<Curve>();

            // When neither road crosses, the unscaled main curves are passed through as
            // duplicates.
            if (pointsA.Count == 0 && pointsB.Count == 0)
            {
                // Return original Main curves
                solutionCurves.AddRange(mainCurves.Select(c => c.DuplicateCurve()));
                message = $"Unable to find intersection between '{mainName}', '{crossNameA}' and '{crossNameB}'";
            }
            else if (pointsA.Count > 0 && pointsB.Count > 0)
            {
                List<Curve> segments = new List<Curve>();
                foreach (Curve mainCurve in mainCurvesScaled)
                {
                    List<double> paramsA = ProjectOnCurve(mainCurve, pointsA);
                    List<double> paramsB = ProjectOnCurve(mainCurve, pointsB);

                    // A main curve is trimmed only if it received at least one point from each
                    // road; the span then runs from the lowest to the highest of all those
                    // parameters.
                    if (paramsA.Count == 0 || paramsB.Count == 0) continue;

                    IEnumerable<double> allParams = paramsA.Concat(paramsB);
                    Curve seg = BoundsAndTrim(mainCurve, allParams);
                    if (seg != null) segments.Add(seg);
                }
                if (segments.Count > 0)
                {
                    // The segments were cut from the scaled curves, so a factor of 1/1000 returns
                    // them to input size.
                    solutionCurves.AddRange(ScaleCurves(segments, scalePoint, 1.0 / scaleFactor));
                    message = $"Intersection of '{mainName}' between '{crossNameA}' and '{crossNameB}'";
                }
                else
                {
                    message = $"Unable to find a complete crossing of '{mainName}' between '{crossNameA}' and '{crossNameB}'";
                }
            }
            else if (pointsA.Count > 0)
            {
                // Only road A crossed, so no route is produced and the message names road B.
                message = $"Unable to find intersection between '{mainName}' and '{crossNameB}'";
            }
            else // pointsB.Count > 0
            {
                // Only road B crossed, so no route is produced and the message names road A.
                message = $"Unable to find intersection between '{mainName}' and '{crossNameA}'";
            }

            // Filter out null / invalid curves (BoundsAndTrim may return null)
            List<Curve> validCurves = solutionCurves
                .Where(c => c != null && c.IsValid)
                .ToList();

            // All curves go onto the single branch {0} whatever the input trees looked like; if
            // there are none, the message is also raised as a warning and Route stays empty.
            if (validCurves.Count > 0)
            {
                Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Curve> outTree =
                    new Grasshopper.Kernel.Data.GH_Structure<Grasshopper.Kernel.Types.GH_Curve>();

                Grasshopper.Kernel.Data.GH_Path sharedPath_Route = new Grasshopper.Kernel.Data.GH_Path(0);

                foreach (Curve crv in validCurves)
                    outTree.Append(new Grasshopper.Kernel.Types.GH_Curve(crv), sharedPath_Route);

                DA.SetDataTree(0, outTree);
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, message);
            }
            DA.SetData(1, message);

            // Update cached preview
            _previewSegments = validCurves.Count > 0 ? validCurves : null;
            // The label is stored even without segments, but DrawViewportWires draws nothing in
            // that case.
            _previewLabel = mainName;
        }

        // ---- Gizmo preview handling ----
        public override bool IsPreviewCapable => true;

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            if (_previewSegments == null || _previewSegments.Count == 0) return;

            try
            {
                foreach (Curve crv in _previewSegments)
                {
                    // 3px thick, bright yellow
                    args.Display.DrawCurve(crv, System.Drawing.Color.Yellow, PreviewThickness);

                    // If component is selected, also display label near curve mid point
                    if (Attributes.Selected)
                    {
                        // The dot sits at the middle of the parameter domain, which need not be
                        // the middle of the curve's length.
                        double mid = 0.5 * (crv.Domain.T0 + crv.Domain.T1);
                        Point3d pt = crv.PointAt(mid);
                        args.Display.DrawDot(pt, _previewLabel ?? "Main Road");
                    }
                }
            }
            catch
            {
                // No-op: preview should never crash Grasshopper
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.quarternary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Syntax_Intersector;
        public override Guid ComponentGuid => new Guid("7e881c27-ac8d-40e3-906a-fd19f20c4dca");
    }
}
