/*
 * Divides geographic curves into points a fixed number of meters apart and previews those points.
 * SolveInstance reads the curves, the step and the orientation mode, and keeps only curves that
 * pass GeoUtils.IsValidGeoCurve. It can reorient all of them to a shared direction, then divides
 * each one and collects points, tangents and parameters as parallel lists, one list per kept
 * curve. The point tree is also stored in _previewPoints, which DrawViewportWires reads on each
 * redraw, so the yellow markers follow the latest solve.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace StreetDataInsight
{
    public class Haversine_DivLength : GH_Component
    {
        /// <summary>
        /// Point tree from the last solve, kept for DrawViewportWires; it is null before the first
        /// solve and while a solve is running.
        /// </summary>
        private GH_Structure<GH_Point> _previewPoints;
        public Haversine_DivLength()
         : base("Haversine | DivLength", "DivLength",
            "Divides a list of georeferenced curves into segments with a preset length in meters. All curves are automatically reoriented to ensure that corresponding points along multiple curves remain aligned and comparable.",
            "StreetDataInsight", "03 | GeoMetrical")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter(
                "Street Polyline",
                "StPoly",
                "A list of curves to be divided. Curves must be defined in geographic coordinates (longitude, latitude).",
                GH_ParamAccess.list);

            pManager.AddNumberParameter(
                "Distance",
                "Dist",
                "Length of segments in meters.",
                GH_ParamAccess.item,
                6.0);

            pManager.AddIntegerParameter(
                "Orientation",
                "Orient",
                "Integer parameter controlling curve direction normalization:\n0 -> Align all curves to the +Y axis (North)\n1 -> Align all curves to the -Y axis (South)\n2 -> Flip all curves to match the direction of the first curve\n3 -> Flip all curves to match the direction of the second curve.",
                GH_ParamAccess.item,
                0);

            // Only the curve list is optional; Distance and Orientation fall back to their
            // registered defaults of 6.0 and 0.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Points", "Pts", "Division points.", GH_ParamAccess.tree);
            pManager.AddVectorParameter("Tangents", "Tg", "Tangent vectors at division points.", GH_ParamAccess.tree);
            pManager.AddNumberParameter("Parameters", "Param", "Parameter values at division points.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Reset preview
            _previewPoints = null;

            // --- Inputs ---
            List<Curve> geoCurves = new List<Curve>();
            DA.GetDataList(0, geoCurves);

            double distanceMeters = 0.0;
            // A missing or zero step falls back to 6 m, the same as the registered default; a
            // negative value is not caught here and goes on to the conversion.
            if (!DA.GetData(1, ref distanceMeters) || distanceMeters == 0.0)
                distanceMeters = 6.0;

            int orientationMode = 0;
            DA.GetData(2, ref orientationMode);
            // Clamps the mode into 0..3, so for example 7 becomes 3 (match the second curve) and
            // -1 becomes 0 (north).
            orientationMode = Math.Max(0, Math.Min(orientationMode, 3));

            // Convert meters to degrees
            double d = GeoUtils.MetersToArcDegrees(distanceMeters);

            // --- Normalize curves ---
            List<Curve> validCurves = new List<Curve>();
            // Null or invalid curves are dropped, so list k in the outputs belongs to the k-th
            // valid curve, not necessarily the k-th input curve.
            foreach (Curve c in geoCurves)
                if (c != null && GeoUtils.IsValidGeoCurve(c))
                    validCurves.Add(c);

            var ptsTree = new List<List<Point3d>>();
            var tgTree = new List<List<Vector3d>>();
            var parTree = new List<List<double>>();

            // With no valid curves an error is shown, but the empty trees are still built and
            // written to the outputs below.
            if (validCurves.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Empty list or no valid geometry.");
            }
            else
            {
                // Orientation standardization (bulk)
                if (validCurves.Count >= 2)
                {
                    // Reorientation only runs for two or more curves, so a single curve is divided
                    // in its input direction whatever the mode. Mode 2 checks every later curve
                    // against the first one and leaves the first unchanged.
                    if (orientationMode == 2)
                    {
                        var reference = validCurves[0];
                        for (int i = 1; i < validCurves.Count; i++)
                        {
                            // Alignment warnings are shown as remarks and do not stop the loop, so
                            // the remaining curves are still aligned.
                            validCurves[i] = GeoUtils.AlignCurveToReference(validCurves[i], reference, out bool flipped, out string warning);
                            if (warning != null)
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warning);
                        }
                    }
                    else if (orientationMode == 3)
                    {
                        // Mode 3 uses the second valid curve as the reference, and index 1 is
                        // skipped so the reference is not aligned to itself.
                        var reference = validCurves[1];
                        for (int i = 0; i < validCurves.Count; i++)
                        {
                            if (i == 1) continue;
                            validCurves[i] = GeoUtils.AlignCurveToReference(validCurves[i], reference, out bool flipped, out string warning);
                            if (warning != null)
                                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, warning);
                        }
                    }
                    else
                    {
                        // Modes 0 and 1 align each curve, including the first, to +Y or -Y on its
                        // own, with no reference curve.
                        Vector3d direction = (orientationMode == 0)
                            ? new Vector3d(0, 1, 0)
                            : new Vector3d(0, -1, 0);

                        for (int i = 0; i < validCurves.Count; i++)
                            validCurves[i] = GeoUtils.AlignCurveToVector(validCurves[i], direction);
                    }
                }

                // Divide each normalized curve
                foreach (Curve crv in validCurves)
                {
                    // The step d is the converted degree value, not meters. The three out lists
                    // are appended together, so points, tangents and parameters stay index-aligned
                    // per curve.
                    GeoUtils.TryDivideCurveByLength(crv, d,
                        out var linePts, out var vectors, out var pars);

                    ptsTree.Add(linePts);
                    tgTree.Add(vectors);
                    parTree.Add(pars);
                }
            }

            // Convert to GH trees
            var ptsStructure = GeoUtils.ToTree<GH_Point, Point3d>(ptsTree, p => new GH_Point(p));
            var tgStructure = GeoUtils.ToTree<GH_Vector, Vector3d>(tgTree, v => new GH_Vector(v));
            var parStructure = GeoUtils.ToTree<GH_Number, double>(parTree, n => new GH_Number(n));

            // Stored after the trees are built, so the preview shows exactly what is sent to the
            // Points output.
            _previewPoints = ptsStructure;

            DA.SetDataTree(0, ptsStructure);
            DA.SetDataTree(1, tgStructure);
            DA.SetDataTree(2, parStructure);
        }

        // ------------------------------
        // Viewport preview for branches
        // ------------------------------

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            // Nothing is drawn before the first solve has finished.
            if (_previewPoints == null) return;

            foreach (var branch in _previewPoints.Branches)
            {
                // Null branches and null points are skipped so a redraw does not throw.
                if (branch == null) continue;
                foreach (var ptGoo in branch)
                {
                    if (ptGoo == null) continue;
                    args.Display.DrawPoint(ptGoo.Value,
                        Rhino.Display.PointStyle.X,
                        5,
                        Color.Yellow);
                }
            }
        }
        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override System.Drawing.Bitmap Icon => Properties.Resources.Haversine_DivLength;
        public override Guid ComponentGuid => new Guid("0bd94758-f7c1-4b4f-b03e-59fb414672e1");
    }
}
