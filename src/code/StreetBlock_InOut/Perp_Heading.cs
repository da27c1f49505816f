/*
 * Grasshopper component that draws perpendicular line segments across street curves at given
 * points and reports their clockwise angle from world +Y as north. SolveInstance walks each curve
 * branch and matches point branches to it through HeadingUtils.FindMatchingPointPaths. It sends a
 * branch with exactly two curves and two matched point branches to ProcessTwoCurves, where the
 * perpendiculars point away from the median between the curves. It sends any other branch to
 * ProcessSingleCurve, which gives one result on each side of the first curve. AppendBranch writes
 * each result to the three output trees and to _previewData, which DrawViewportWires then draws.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using StreetDataInsight.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using static StreetDataInsight.HeadingUtils;


namespace StreetDataInsight
{
    /// <summary>
    /// Holds per-solve preview state in _previewData, so drawing always reflects the most recent
    /// SolveInstance call.
    /// </summary>
    public class Perp_Heading : GH_Component
    {
        // Lines recomputed each SolveInstance call and consumed by DrawViewportWires.
        // Cleared at the start of every solve so stale preview does not persist.
        private List<LineHeadingResult> _previewData = new List<LineHeadingResult>();

        /// <summary>
        /// Passes the base constructor the name, nickname, description, category and subcategory
        /// that Grasshopper shows in its toolbar.
        /// </summary>
        public Perp_Heading()
          : base("StreetData | Perp Heading", "Perp Heading",
              "Calculates clockwise perpendicular heading angles from geographic north at specific points along street curves.",
              "StreetDataInsight", "02 | StreetData")
        {
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Tree access lets the branch layout carry meaning: the curve count in each branch
            // chooses the one-curve or two-curve path.
            pManager.AddCurveParameter("Street Polyline", "StPoly",
                "The curves to evaluate, grouped by branch:\n" +
                "- A branch with 1 curve calculates perpendiculars on both sides of that curve.\n" +
                "- A branch with 2 curves calculates divergent perpendiculars avoiding the median between them.",
                GH_ParamAccess.tree);
            pManager.AddPointParameter("Points", "Pts",
                "The list of points to evaluate along the curve(s).",
                GH_ParamAccess.tree);

            // Both inputs are optional, so a missing input makes SolveInstance return early with
            // empty outputs and no runtime message.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Mid Points", "MidPts", "The list of midpoints of the perpendicular line segments.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Headings", "Hdg", "The list of perpendicular rotation angles clockwise from the curves (in degrees).", GH_ParamAccess.tree);
            pManager.AddLineParameter("Lines", "Ln", "The list of perpendicular line segments.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Resetting here also clears the preview when an early return below leaves no results.
            _previewData = new List<LineHeadingResult>();

            // 1. Gather inputs
            GH_Structure<GH_Curve> inCurves;
            // An absent or empty curve tree ends the solve before any output is set.
            if (!DA.GetDataTree(0, out inCurves) || inCurves.IsEmpty) return;

            GH_Structure<GH_Point> inPoints;
            if (!DA.GetDataTree(1, out inPoints) || inPoints.IsEmpty) return;

            // 2. Setup output trees
            GH_Structure<GH_Point> outMidPoints = new GH_Structure<GH_Point>();
            GH_Structure<GH_Number> outHeadings = new GH_Structure<GH_Number>();
            GH_Structure<GH_Line> outLines = new GH_Structure<GH_Line>();

            // 3. Process
            // Iterate all branches.
            foreach (GH_Path branchPath in inCurves.Paths)
            {
                // Extract the valid curves from the current branch.
                var curves = inCurves.get_Branch(branchPath).OfType<GH_Curve>().Select(gc => gc.Value).Where(c => c != null && c.IsValid).ToList();
                if (curves.Count == 0) continue;

                // Segment length is one twenty-fifth of the first curve's length, for example 10
                // units for a 250-unit curve. A zero, negative or non-finite value skips the whole
                // branch.
                double lengthLines = curves[0].GetLength() / 25;
                if (!RhinoMath.IsValidDouble(lengthLines) || lengthLines <= 0) continue;
                var matchedPaths = HeadingUtils.FindMatchingPointPaths(branchPath, inCurves.Paths, inPoints);
                // Sorts matched point paths by their last index, so {0;1} comes before {0;2}. The
                // first path becomes side A in both modes.
                var matchedSortedPaths = matchedPaths.OrderBy(p => p.Indices[p.Length - 1]).ToList();
                // When no point branch matches, an error is raised for this curve branch, and
                // processing continues with the next branch.
                if (matchedSortedPaths.Count == 0)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"No se encontraron puntos para el grupo de curvas en la rama {branchPath}.");
                    continue;
                }

                // Only exactly two curves with exactly two point branches use the divergent mode.
                // Two curves with any other number of point branches fall to the else path, which
                // uses only curves[0].
                if (curves.Count == 2 && matchedSortedPaths.Count == 2) // Two curves, two point branches: left and right sides of the median.
                {
                    // The points of the first sorted path go with the curve nearer to them, and
                    // the second path's points go with the other curve.
                    List<Point3d> pts0 = inPoints.get_Branch(matchedSortedPaths[0])
                        .OfType<GH_Point>().Select(p => p.Value).ToList();
                    List<Point3d> pts1 = inPoints.get_Branch(matchedSortedPaths[1])
                        .OfType<GH_Point>().Select(p => p.Value).ToList();

                    var twinResults = ProcessTwoCurves(curves[0], curves[1], pts0, pts1, lengthLines);

                    // Twin results keep the input point paths, so each side lands under the branch
                    // its points came from.
                    AppendBranch(twinResults[0], matchedSortedPaths[0], outMidPoints, outHeadings, outLines);
                    AppendBranch(twinResults[1], matchedSortedPaths[1], outMidPoints, outHeadings, outLines);
                }
                else // Single curve called also with more than 2 point branches or just 1:n of perpendiculars by both sides.
                {
                    // Accumulate all matched point paths into a single flat list before calling
                    // ProcessSingleCurve once. Calling it per path would restart point indexing
                    // at 0 for each path, making ArcParameter wrong when multiple paths match.
                    var allPts = new List<Point3d>();
                    foreach (GH_Path path in matchedSortedPaths)
                        allPts.AddRange(inPoints.get_Branch(path)
                            .OfType<GH_Point>().Select(p => p.Value));

                    if (allPts.Count == 0) continue;

                    // singleResults[0] and singleResults[1] are filled in lockstep, so the two
                    // output sub-branches {…;0} and {…;1} have equal counts.
                    var singleResults = ProcessSingleCurve(curves[0], allPts, lengthLines);
                    GH_Path sideAPath = matchedSortedPaths[0];
                    AppendBranch(singleResults[0], sideAPath.AppendElement(0), outMidPoints, outHeadings, outLines);
                    AppendBranch(singleResults[1], sideAPath.AppendElement(1), outMidPoints, outHeadings, outLines);
                }
            }

            // 4. Assign outputs
            DA.SetDataTree(0, outMidPoints);
            DA.SetDataTree(1, outHeadings);
            DA.SetDataTree(2, outLines);
        }

        // Appends one branch of results to the three output trees and the preview list.
        // Preview data is merged here so DrawViewportWires sees all branches (single or twin).
        private void AppendBranch(List<LineHeadingResult> results, GH_Path path,
            GH_Structure<GH_Point> midPointsTree, GH_Structure<GH_Number> headingsTree, GH_Structure<GH_Line> linesTree)
        {
            foreach (var result in results)
            {
                midPointsTree.Append(new GH_Point(result.SourceLine.PointAt(0.5)), path);
                headingsTree.Append(new GH_Number(result.Heading), path);
                linesTree.Append(new GH_Line(result.SourceLine), path);
                _previewData.Add(result);
            }
        }

        // ---------------------------------------------------------------------------
        // Specialized processing delegators

        private static List<List<LineHeadingResult>> ProcessTwoCurves(Curve streetA, Curve streetB,
            List<Point3d> rama0, List<Point3d> rama1, double lengthLines)
        {
            // Returns two empty branches instead of null, so SolveInstance can always index [0]
            // and [1].
            var result = new List<List<LineHeadingResult>> { new(), new() };
            if (rama0.Count == 0 || rama1.Count == 0) return result;

            // Align both curves to face the same global direction before computing the
            // tween and the divergent direction field.
            streetA.ClosestPoint(rama0[0], out double tA);
            streetB.ClosestPoint(rama0[0], out double tB);
            double dA = rama0[0].DistanceTo(streetA.PointAt(tA));
            double dB = rama0[0].DistanceTo(streetB.PointAt(tB));
            // The curve nearer to the first side-A point becomes firstCurve, so rama0 is always
            // measured against it whichever input order the curves had.
            Curve firstCurve  = dA < dB ? streetA : streetB;
            Curve secondCurve = dA < dB ? streetB : streetA;

            firstCurve.ClosestPoint(rama0[0], out double tFirst);
            secondCurve.ClosestPoint(rama1[0], out double tSecond);
            Vector3d tFirst_v  = firstCurve.TangentAt(tFirst);
            Vector3d tSecond_v = secondCurve.TangentAt(tSecond);

            var secondNormD = secondCurve.DuplicateCurve();
            // A negative tangent dot product means the curves run opposite ways. Reversing a
            // duplicate of the second curve makes the ruled surface join matching ends, which
            // keeps the tween curve from crossing over.
            if (tFirst_v * tSecond_v < 0) secondNormD.Reverse();

            Curve tweenCurve = BuildTweenCurve(firstCurve, secondNormD, 0.5);
            if (tweenCurve == null || !tweenCurve.IsValid) return result;

            // Points past the shorter list are dropped, so both branches hold the same number of
            // results. For example, 7 and 5 points give 5 pairs.
            int count = Math.Min(rama0.Count, rama1.Count);
            var ptorig0 = new Point3d[count];
            var ptorig1 = new Point3d[count];
            var fTangs0 = new Vector3d[count];
            var fTangs1 = new Vector3d[count];
            // Each vector points from the curve point toward the tween curve, so its dot product
            // with a perpendicular shows whether that perpendicular faces the median.
            var dDivec0 = new Vector3d[count]; // divergent direction for side A: midpoint − current
            var dDivec1 = new Vector3d[count]; // divergent direction for side B: midpoint − current

            for (int i = 0; i < count; i++)
            {
                firstCurve.ClosestPoint(rama0[i], out double tO0);
                secondNormD.ClosestPoint(rama1[i], out double tO1);
                Point3d p0 = firstCurve.PointAt(tO0);
                Point3d p1 = secondNormD.PointAt(tO1);

                tweenCurve.ClosestPoint(p0, out double tm0);
                tweenCurve.ClosestPoint(p1, out double tm1);
                dDivec0[i] = tweenCurve.PointAt(tm0) - p0;
                dDivec1[i] = tweenCurve.PointAt(tm1) - p1;

                Plane? f0 = HeadingUtils.PerpFrameAt(firstCurve, tO0);
                Plane? f1 = HeadingUtils.PerpFrameAt(secondNormD, tO1);
                // When PerpFrameAt returns no frame, the curve point is used as origin with a zero
                // vector, and the result is still emitted. The single-curve path skips such points
                // instead.
                ptorig0[i] = f0.HasValue ? f0.Value.Origin : p0;
                ptorig1[i] = f1.HasValue ? f1.Value.Origin : p1;
                fTangs0[i] = f0.HasValue ? HeadingUtils.SelectPerpVector(f0.Value) : Vector3d.Zero;
                fTangs1[i] = f1.HasValue ? HeadingUtils.SelectPerpVector(f1.Value) : Vector3d.Zero;
            }

            // Build the two divergent branches with paired orientations.
            var branch0 = new List<LineHeadingResult>(count);
            var branch1 = new List<LineHeadingResult>(count);
            for (int i = 0; i < count; i++)
            {
                Vector3d v0   = fTangs0[i];
                Vector3d v1   = fTangs1[i];
                double   dot0 = dDivec0[i] * v0;
                double   dot1 = dDivec1[i] * v1;
                // v0 and v1 are passed by reference, and CorrectPerpOrientation may replace them
                // using their mutual dot product and each one's projection onto its median
                // direction.
                HeadingUtils.CorrectPerpOrientation(v0 * v1, dot0, dot1, ref v0, ref v1);

                Line ln0 = HeadingUtils.LineSDL(ptorig0[i], v0, lengthLines);
                Line ln1 = HeadingUtils.LineSDL(ptorig1[i], v1, lengthLines);
                // The north reference lines start at the same origins as the perpendiculars and
                // point along world +Y, so Arc is measured between north and each segment.
                Line nUnitLine = HeadingUtils.LineSDL(ptorig0[i], Vector3d.YAxis, lengthLines);
                Line nUnitLine1 = HeadingUtils.LineSDL(ptorig1[i], Vector3d.YAxis, lengthLines);

                branch0.Add(new LineHeadingResult
                {
                    SourceLine = ln0,
                    NorthLine = nUnitLine,
                    Heading = HeadingUtils.ClockwiseFromNorth(v0),
                });
                branch1.Add(new LineHeadingResult
                {
                    SourceLine = ln1,
                    NorthLine = nUnitLine1,
                    Heading = HeadingUtils.ClockwiseFromNorth(v1)
                });
            }

            // Assign arc value
            double arc0 = ArcParameter(firstCurve.GetLength(), rama0.Count);
            double arc1 = ArcParameter(secondNormD.GetLength(), rama1.Count);
            AssignArcs(branch0, arc0);
            AssignArcs(branch1, arc1);

            return new List<List<LineHeadingResult>> { branch0, branch1 };
        }

        /// Returns a tween curve between a and b at the given factor, or null when unavailable.
        /// factor 0 returns a, factor 1 returns b (no surface is created).
        private static Curve BuildTweenCurve(Curve a, Curve b, double factor)
        {
            // Factors at or outside 0 and 1 return the input curve itself, not a copy, and build
            // no surface.
            if (factor <= 0.0) return a;
            if (factor >= 1.0) return b;

            Surface surface = NurbsSurface.CreateRuledSurface(a, b);
            if (surface == null) return null;
            // The isocurve at constant parameter factor of the way along Domain(1) runs parallel
            // to both rails. At 0.5 it lies halfway between them, and this is the median curve.
            double uValue = surface.Domain(1).ParameterAt(factor);
            Curve curve = surface.IsoCurve(0, uValue);
            // The extracted curve is a separate object, so the temporary surface can be disposed
            // before returning.
            surface.Dispose();
            return curve;
        }

        // Calculates independent perpendicular directions for a single street curve (left and right).
        private static List<List<LineHeadingResult>> ProcessSingleCurve(Curve street, List<Point3d> points, double lengthLines)
        {
            var branch0 = new List<LineHeadingResult>();
            var branch1 = new List<LineHeadingResult>();

            // The reversed duplicate gives a frame at the same location facing the other way, and
            // this frame makes the second side's perpendicular.
            var reversStreet = street.DuplicateCurve();
            reversStreet.Reverse();

            double arcValue = ArcParameter(street.GetLength(), points.Count);
            double arcValue_half = Math.Min(arcValue / 2, 0.25);

            foreach (Point3d pt in points)
            {
                street.ClosestPoint(pt, out double t);
                // The closest-point parameter is looked up again on the reversed curve because its
                // parameters run backwards and t cannot be reused.
                reversStreet.ClosestPoint(pt, out double t2);
                Line northLine = HeadingUtils.LineSDL(street.PointAt(t), Vector3d.YAxis, lengthLines);

                Plane? frame = HeadingUtils.PerpFrameAt(street, t);
                Plane? frame2 = HeadingUtils.PerpFrameAt(reversStreet, t2);

                // A point is dropped from both sides when either frame is missing, so the two
                // branches stay the same length.
                if (!frame.HasValue || !frame2.HasValue) continue;

                Vector3d pv0 = HeadingUtils.SelectPerpVector(frame.Value);
                Vector3d pv1 = HeadingUtils.SelectPerpVector(frame2.Value);

                var side0Line = HeadingUtils.LineSDL(frame.Value.Origin, pv0, lengthLines);
                var side1Line = HeadingUtils.LineSDL(frame2.Value.Origin, pv1, lengthLines);

                var r0 = new LineHeadingResult
                {
                    SourceLine = side0Line,
                    NorthLine = northLine,
                    Heading = HeadingUtils.ClockwiseFromNorth(pv0),
                    Arc = HeadingUtils.ArcAtLineParameter(northLine, side0Line, arcValue, Vector3d.XAxis),
                };

                var r1 = new LineHeadingResult
                {
                    SourceLine = side1Line,
                    NorthLine = northLine,
                    Heading = HeadingUtils.ClockwiseFromNorth(pv1),
                    Arc = HeadingUtils.ArcAtLineParameter(northLine, side1Line, arcValue_half, Vector3d.XAxis),
                };

                branch0.Add(r0);
                branch1.Add(r1);
            }

            return new List<List<LineHeadingResult>> { branch0, branch1 };
        }

        // ---------------------------------------------------------------------------
        // Shared helpers

        private static double ArcParameter(double curveLength, int pointCount) =>
            pointCount > 0 ? Math.Min((curveLength / pointCount) * 4000, 0.5) : 0.5;

        /// <summary>
        /// Arcs are computed after the lines exist because they depend on both NorthLine and the
        /// final oriented SourceLine.
        /// </summary>
        private static void AssignArcs(List<LineHeadingResult> branch, double param)
        {
            for (int i = 0; i < branch.Count; i++)
            {
                var r = branch[i];
                r.Arc = HeadingUtils.ArcAtLineParameter(r.NorthLine, r.SourceLine, param, Vector3d.XAxis);
                // Storing the updated element back by index keeps the change whether or not
                // reading an element produces a copy.
                branch[i] = r;
            }
        }

        // ---------------------------------------------------------------------------

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            if (_previewData == null || _previewData.Count == 0) return;

            // Line style: heading arrows (north + oriented segments).
            foreach (var result in _previewData)
            {
                // Arrowhead size is one tenth of each line's length, since 0.3 / 3.0 gives 0.1.
                // Zero-length lines are skipped.
                if (result.NorthLine.Length > 0)
                    HeadingUtils.DrawNorthArrow(args.Display, result.NorthLine, result.NorthLine.Length * 0.3 / 3.0);
                if (result.SourceLine.Length > 0)
                    HeadingUtils.DrawHeadingArrow(args.Display, result.SourceLine, result.SourceLine.Length * 0.3 / 3.0);
            }

            // Arc style: overlaid only while the component is the active selection.
            if (!HeadingUtils.IsComponentSelected(this)) return;

            // One reference length sizes every arc, so the arcs look uniform even when segment
            // lengths differ.
            double refLen = GetReferenceLength() * 0.3;
            double arrowWidth = refLen * 0.001;
            foreach (var result in _previewData)
            {
                if (result.Arc.HasValue)
                    HeadingUtils.DrawHeadingArc(args.Display, result.Arc.Value, refLen, 0.03, true, arrowWidth);
                Point3d dotPos = result.Arc.HasValue
                    ? HeadingUtils.ComputeArcDotPosition(result.SourceLine.From, 0, result.Arc)
                    : result.SourceLine.From + result.SourceLine.UnitTangent * (result.SourceLine.Length / 4.0);
                HeadingUtils.DrawHeadingDot(args.Display, dotPos, result.Heading);
            }
        }

        /// <summary>
        /// Returns the first arc radius found, otherwise the first positive segment length, and
        /// otherwise 1.0 so sizes derived from it are never zero.
        /// </summary>
        private double GetReferenceLength()
        {
            foreach (var r in _previewData)
                if (r.Arc.HasValue) return r.Arc.Value.Radius;
            foreach (var r in _previewData)
                if (r.SourceLine.Length > 0) return r.SourceLine.Length;

            return 1.0;
        }

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.quinary;
        protected override System.Drawing.Bitmap Icon => Resources.Perp_Heading;
        /// <summary>
        /// Grasshopper identifies saved instances of this component by this value, so changing it
        /// breaks existing definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("ecaba391-165b-480a-9134-56d5058acec6");
    }
}
