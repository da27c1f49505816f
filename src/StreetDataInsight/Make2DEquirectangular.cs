/*
 * Grasshopper component that projects 3D geometry, seen from a camera point, onto a 2:1
 * latitude–longitude frame. SolveInstance orthonormalises the camera axes, builds a spherical
 * reference plane and a frame plane Height ahead of the camera, outputs the frame, then picks a
 * path. Without hidden lines, curves and edges are sampled in spherical coordinates and traced
 * onto the frame. With hidden lines, six temporary Rhino views facing the cube directions run the
 * hidden-line engine, and their curves pass through cube space and a 4096×2048 pixel canvas onto
 * the frame. Both paths split curves at the left/right seam. AutoCompute, AwaitingTrigger and
 * ComputeOverride hold solves until triggered.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino;
using GH_IO.Serialization;
using System.Windows.Forms;

namespace StreetDataInsight
{
    /// <summary>
    /// Grasshopper component that generates an equirectangular (latitude–longitude) 2D hidden-line
    /// drawing from 3D geometry.
    /// </summary>
    public class Make2DEquirectangular : GH_Component
    {
        // =====================================================================
        // === Tunable constants (edit here to change algorithm behaviour) =====
        // =====================================================================

        /// <summary>
        /// Maximum angular step size (radians) when discretising 3D curves in the no-hidden path.
        /// </summary>
        private const double MAX_ANGULAR_STEP = 0.19634954084936207; // 11.25 degrees

        /// <summary>
        /// Minimum number of subdivisions when discretising 3D curves in the no-hidden path.
        /// </summary>
        private const int MIN_DIVS = 20;

        /// <summary>
        /// Maximum number of subdivisions when discretising 3D curves in the no-hidden path.
        /// </summary>
        private const int MAX_DIVS = 128;

        /// <summary>
        /// Focal length (mm) of the temporary viewport cameras.
        /// </summary>
        private const double LENS_MM = 12.0;

        /// <summary>Tangent of half the horizontal field of view (=1 for 90° FOV, all six cube faces).</summary>
        private const double TAN_FOV_HALF = 1.0;

        /// <summary>
        /// Distance from the camera origin to the temporary viewport target; also the world-space
        /// scale used to normalise cube-face coordinates.
        /// </summary>
        private const double TARGET_DIST = 1000.0;

        /// <summary>Pass the TangentEdges flag to the HiddenLine engine.</summary>
        private const bool TANGENT_EDGES = true;

        /// <summary>Pass the TangentSeams flag to the HiddenLine engine.</summary>
        private const bool TANGENT_SEAMS = true;

        /// <summary>Segments per hidden-line component when tracing silhouette edges.</summary>
        private const int SEG_PER_CURVE = 50;

        /// <summary>Pixel resolution of each temporary cube-face viewport (square, pixels per side).</summary>
        private const int FACE_SIZE = 1024;

        /// <summary>Spare pixels added to viewport size to avoid clipping at the frame boundary.</summary>
        private const int WIN_DECO = 4;

        /// <summary>Equirectangular output canvas width (pixels).</summary>
        private const double EQUI_W = 4096.0;

        /// <summary>Equirectangular output canvas height (pixels). Must equal EQUI_W / 2.</summary>
        private const double EQUI_H = 2048.0;

        /// <summary>Silhouette flag whose segments are skipped.</summary>
        private const SilhouetteType EXCLUDED_SILHOUETTE = (SilhouetteType)4096;

        // =====================================================================
        // === Component state =================================================
        // =====================================================================

        /// <summary>
        /// Whether or not to automatically recompute upon a parameter change.
        /// </summary>
        public bool AutoCompute { get; set; }

        /// <summary>
        /// Whether or not to override the automatic computation state of false.
        /// </summary>
        public bool ComputeOverride { get; set; }

        /// <summary>
        /// Whether or not the inputs have changed, and the component is waiting for the user to trigger.
        /// </summary>
        public bool AwaitingTrigger { get; private set; }

        // Viewport-frame preview data (written during every solve, read by DrawViewportWires).
        private Point3d _previewOrigin = Point3d.Unset;
        /// <summary>
        /// _previewRect stays Unset until the first solve, and DrawViewportWires draws nothing
        /// while it is invalid. SetPreview updates both fields before the empty-input and trigger
        /// checks, so the frame preview follows the camera inputs even while a solve is held.
        /// </summary>
        private Rectangle3d _previewRect = Rectangle3d.Unset;

        // =====================================================================
        // === Metadata ========================================================
        // =====================================================================

        public Make2DEquirectangular()
            : base(
                "Make2D | Equirectangular",
                "Equirectangular",
                "Create an equirectangular hidden line drawing from geometry.\n======================================================\nThis script is based on the code by Robin Sample, available at \nhttps://www.grasshopper3d.com/forum/topics/create-vectorized-output-make2d-with-a-spherical-camera\n======================================================",
                "StreetDataInsight",
                "06 | Projection") { }

        /// <summary>
        /// Installs Make2D_Attributes as this component's attributes object in place of the default
        /// ones.
        /// </summary>
        public override void CreateAttributes() { m_attributes = new Make2D_Attributes(this); }

        /// <summary>
        /// Every expiry marks the component as waiting when automatic mode is off. SolveInstance
        /// then returns early until ComputeOverride is set or AutoCompute is switched on.
        /// </summary>
        public override void ExpireSolution(bool recompute)
        {
            if (!AutoCompute)
                AwaitingTrigger = true;
            base.ExpireSolution(recompute);
        }

        /// <summary>
        /// ComputeOverride acts as a one-shot trigger: it is cleared after each solve, so the next
        /// input change is held again.
        /// </summary>
        protected override void AfterSolveInstance() { ComputeOverride = false; }

        // =====================================================================
        // === Parameters ======================================================
        // =====================================================================

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Optional, so SolveInstance still runs with no geometry and then clears the six
            // geometry outputs instead of keeping earlier results.
            pManager.AddGeometryParameter("Geometry", "Geo",
                "Geometry to include (Curves, Breps, Surfaces, Meshes and Points).",
                GH_ParamAccess.list);
            pManager[0].Optional = true;
            pManager.AddPointParameter("Origin", "O", "Camera origin point.",
                GH_ParamAccess.item, new Point3d(0.0, 0.0, 0.0));
            // Forward and Up need not be perpendicular; SolveInstance rebuilds Up to be exactly
            // perpendicular to Forward.
            pManager.AddVectorParameter("Forward", "Fwd", "Camera forward direction.",
                GH_ParamAccess.item, new Vector3d(0.0, 1.0, 0.0));
            pManager.AddVectorParameter("Up", "Up", "Camera up vector.",
                GH_ParamAccess.item, new Vector3d(0.0, 0.0, 1.0));
            // Height is the frame's half-height and its distance ahead of the origin along
            // Forward; the frame is 4×Height wide and 2×Height tall.
            pManager.AddNumberParameter("Height", "Height",
                "Height of the equirectangular frame.",
                GH_ParamAccess.item, 4.0);
            // False selects direct spherical sampling. True runs the cube-face hidden-line path,
            // which opens and closes temporary views in the active Rhino document.
            pManager.AddBooleanParameter("HiddenLine", "HidLn",
                "Whether or not to compute visible/hidden classification.",
                GH_ParamAccess.item, false);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // The solvers write to these positions by number: 0 is the frame, 1–3 are visible
            // curves, indices and types, and 4–6 are the hidden ones.
            pManager.AddRectangleParameter("Bound", "Bnd", "Equirectangular frame.", GH_ParamAccess.item);
            pManager.AddGeometryParameter("Visible", "V", "Visible geometry.", GH_ParamAccess.tree);
            // In the no-hidden path the index counts every input item, nulls included. In the
            // hidden-line path it counts only items that converted to GeometryBase.
            pManager.AddIntegerParameter("VisibleIndex", "Vi",
                "For each visible geometry, index of source object.", GH_ParamAccess.tree);
            pManager.AddTextParameter("VisibleType", "Vt",
                "For each visible geometry, type description.", GH_ParamAccess.tree);
            pManager.AddGeometryParameter("Hidden", "H", "Hidden geometry.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("HiddenIndex", "Hi",
                "For each hidden geometry, index of source object.", GH_ParamAccess.tree);
            pManager.AddTextParameter("HiddenType", "Ht",
                "For each hidden geometry, type description.", GH_ParamAccess.tree);
        }

        // =====================================================================
        // === Main solver =====================================================
        // =====================================================================

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // --- Inputs ------------------------------------------------------
            var geometryItems = new List<IGH_GeometricGoo>();
            // Defaults match the registered defaults; GetData leaves a local unchanged when its
            // input yields nothing.
            Point3d origin = new Point3d(0.0, 0.0, 0.0);
            Vector3d fwd = new Vector3d(0.0, 1.0, 0.0);
            Vector3d camUp = new Vector3d(0.0, 0.0, 1.0);
            double height = 4.0;
            bool hiddenLine = false;

            // Return values are ignored. An unset Geometry input leaves the list empty, which is
            // handled after the frame is output.
            DA.GetDataList(0, geometryItems);
            DA.GetData(1, ref origin);
            DA.GetData(2, ref fwd);
            DA.GetData(3, ref camUp);
            DA.GetData(4, ref height);
            DA.GetData(5, ref hiddenLine);

            // Zero vectors are rejected before Unitize, which cannot normalise them.
            if (fwd.Length < 1e-10 || camUp.Length < 1e-10)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Direction and Up must be non-zero vectors.");
                return;
            }

            fwd.Unitize();
            camUp.Unitize();
            // right = fwd × camUp. Its length is the sine of the angle between them, so parallel
            // or opposite inputs give about 0 and are rejected.
            Vector3d right = Vector3d.CrossProduct(fwd, camUp);
            if (right.Length < 1e-10)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Direction and Up are parallel.");
                return;
            }
            right.Unitize();
            // Recomputing camUp as right × fwd makes it exactly perpendicular to fwd, giving an
            // orthonormal triple (fwd, camUp, right). E.g. fwd (0,1,0) and Up (0,1,1) give right
            // (1,0,0) and camUp (0,0,1).
            camUp = Vector3d.CrossProduct(right, fwd);
            camUp.Unitize();

            // Camera coordinate planes.
            Plane upPlane = new Plane(origin, fwd, camUp);
            // upPlane has X = fwd, Y = camUp and Z = right, so offsetPlane gets X = −fwd, Y =
            // right and normal camUp. In offsetPlane, azimuth 0 points backwards, azimuth π points
            // along fwd, and elevation rises towards camUp.
            Plane offsetPlane = new Plane(origin, -upPlane.XAxis, upPlane.ZAxis);
            // viewPlane has X = −right, Y = camUp and normal fwd. offPlane keeps these axes and
            // moves Height units along fwd, so the frame stands across the view direction in front
            // of the camera.
            Plane viewPlane = new Plane(origin, -upPlane.ZAxis, camUp);
            Plane offPlane = new Plane(
                viewPlane.Origin + viewPlane.ZAxis * height,
                viewPlane.XAxis,
                viewPlane.YAxis);

            // The 4:2 ratio of width to height matches 2π of azimuth across and π of elevation up.
            // E.g. Height 4 gives a 16×8 frame centred on offPlane's origin.
            double halfW = 2.0 * height;
            double width = 4.0 * height;

            // Equirectangular bound rectangle, centred on the offset plane.
            Rectangle3d rect = new Rectangle3d(
                offPlane,
                new Interval(-halfW, halfW),
                new Interval(-height, height));

            // The bound is output and previewed before the empty-input and trigger checks, so it
            // follows valid camera inputs even when no projection runs.
            DA.SetData(0, rect);
            SetPreview(origin, rect);

            // No geometry: the waiting flag is cleared and empty trees are written, so the outputs
            // hold nothing rather than earlier results.
            if (geometryItems == null || geometryItems.Count == 0)
            {
                AwaitingTrigger = false;
                DA.SetDataTree(1, new GH_Structure<IGH_GeometricGoo>());
                DA.SetDataTree(2, new GH_Structure<GH_Integer>());
                DA.SetDataTree(3, new GH_Structure<GH_String>());
                DA.SetDataTree(4, new GH_Structure<IGH_GeometricGoo>());
                DA.SetDataTree(5, new GH_Structure<GH_Integer>());
                DA.SetDataTree(6, new GH_Structure<GH_String>());
                return;
            }

            // Held solve: outputs 1–6 are left unset until the user triggers a compute or turns on
            // Automatic.
            if (!AutoCompute && !ComputeOverride && AwaitingTrigger)
                return;

            AwaitingTrigger = false;

            if (!hiddenLine)
            {
                // Argument order matters. offsetPlane becomes the spherical reference (named
                // upPlane inside) and offPlane becomes the frame plane (named offsetPlane inside).
                SolveNoHidden(DA, geometryItems, offsetPlane, offPlane, width, halfW, height);
                return;
            }

            // --- HiddenLine=true path: temporary viewports, hidden-line engine -------

            SolveWithHidden(DA, geometryItems,
                            origin, fwd, right, camUp,
                            offPlane, width, halfW, height);
        }

        // =====================================================================
        // === HiddenLine = false path =========================================
        // =====================================================================

        /// <summary>
        /// HiddenLine = false path.
        ///
        /// Samples each input curve (or brep/mesh edge) in spherical coordinates, traces it onto
        /// the offset plane, splits it at the frame seam, and joins the resulting pieces per
        /// source object. All outputs are tagged with their source index and the type "Wire".
        /// </summary>
        private void SolveNoHidden(
            IGH_DataAccess DA,
            List<IGH_GeometricGoo> geometryItems,
            Plane upPlane,
            Plane offsetPlane,
            double width,
            double halfW,
            double height)
        {
            // yScale maps elevation ±π/2 to ±height, and phiToX maps a full 2π turn to width. With
            // Height 4, both equal 4/(π/2) ≈ 2.546 per radian.
            double yScale = height / (Math.PI * 0.5);
            double phiToX = width / (Math.PI * 2.0);

            // Branches are keyed {source index, piece number}. Piece numbers restart at 0 for each
            // CollectSegments call, so the edges of one brep, surface or mesh share branch
            // numbers.
            var visCurves = new DataTree<IGH_GeometricGoo>();
            int curveIndex = 0;

            foreach (var item in geometryItems)
            {
                // Null items still use up an index, so branch numbers line up with input
                // positions.
                if (item == null) { curveIndex++; continue; }

                // ---- Points ---------------------------------------------------
                if (item is GH_Point ghPt && ghPt.Value != Point3d.Unset)
                {
                    // A point at the camera origin has no direction and is dropped.
                    ToPolar(ghPt.Value, upPlane, out double phi, out double theta, out double r);
                    if (r >= 1e-32)
                    {
                        // Points skip the seam wrap used for curves, because phi in [0, 2π)
                        // already gives x in [−halfW, halfW). E.g. a point straight ahead has phi
                        // = π, so x = π·phiToX − halfW = 0.
                        double x = phi * phiToX - halfW;
                        double y = theta * yScale;
                        visCurves.Add(
                            new GH_Point(offsetPlane.PointAt(x, y)),
                            new GH_Path(curveIndex, 0));
                    }
                    curveIndex++;
                    continue;
                }

                // ---- Curves & edge-based geometry -----------------------------
                if (item is GH_Curve ghCurve && ghCurve.Value != null)
                {
                    // Curves are split into primitive segments and projected piece by piece.
                    // Breps, surfaces and meshes contribute only their edges, so faces do not
                    // appear in this path.
                    CollectSegments(ghCurve.Value, curveIndex, upPlane, offsetPlane,
                                    width, halfW, yScale, phiToX, visCurves);
                }
                else if (item is GH_Brep ghBrep && ghBrep.Value != null)
                {
                    foreach (var edge in ghBrep.Value.Edges)
                        CollectSegments(edge.DuplicateCurve(), curveIndex, upPlane, offsetPlane,
                                        width, halfW, yScale, phiToX, visCurves);
                }
                else if (item is GH_Surface ghSurface && ghSurface.Value != null)
                {
                    foreach (var edge in ghSurface.Value.Edges)
                        CollectSegments(edge.DuplicateCurve(), curveIndex, upPlane, offsetPlane,
                                        width, halfW, yScale, phiToX, visCurves);
                }
                else if (item is GH_Mesh ghMesh && ghMesh.Value != null)
                {
                    // Each mesh topology edge is listed once even when faces share it, and it is
                    // projected as a straight line.
                    var edges = ghMesh.Value.TopologyEdges;
                    for (int ei = 0; ei < edges.Count; ei++)
                        CollectSegments(new LineCurve(edges.EdgeLine(ei)), curveIndex, upPlane, offsetPlane,
                                        width, halfW, yScale, phiToX, visCurves);
                }

                curveIndex++;
            }

            // ---- Join segments per source object ------------------------------
            {
                // Join tolerance falls back to 1e-3 when there is no active Rhino document.
                double joinTol   = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-3;
                var joinCurves   = new DataTree<IGH_GeometricGoo>();
                var joinIdx      = new DataTree<int>();
                var joinType     = new DataTree<string>();

                foreach (var rawPath in visCurves.Paths)
                {
                    // bi is the source index. Joining happens within one branch, so pieces in
                    // different branches of the same source are not joined to each other.
                    int bi = rawPath.Indices[0];
                    var pieces = new List<Curve>();
                    foreach (var geo in visCurves.Branch(rawPath))
                    {
                        if (geo is GH_Curve gc && gc.Value != null)
                            pieces.Add(gc.Value);
                        else if (geo is GH_Point)
                        {
                            // Points go to branch {bi, 0} without joining.
                            var pointPath = new GH_Path(bi, 0);
                            joinCurves.Add(geo, pointPath);
                            joinIdx.Add(bi, pointPath);
                            joinType.Add("Wire", pointPath);
                        }
                    }
                    if (pieces.Count == 0) continue;

                    Curve[] merged;
                    // Joined with preserveDirection true. A throw or an empty result falls back to
                    // the unjoined pieces, so no geometry is lost.
                    try   { merged = Curve.JoinCurves(pieces, joinTol, true); }
                    catch { merged = pieces.ToArray(); }
                    if (merged == null || merged.Length == 0) merged = pieces.ToArray();

                    int outIdx = 0;
                    foreach (var m in merged)
                    {
                        // Joined results are numbered from 0 under the source index, each with a
                        // matching index item and the label "Wire".
                        var curvePath = new GH_Path(bi, outIdx++);
                        joinCurves.Add(new GH_Curve(m), curvePath);
                        joinIdx.Add(bi, curvePath);
                        joinType.Add("Wire", curvePath);
                    }
                }

                DA.SetDataTree(1, joinCurves);
                DA.SetDataTree(2, joinIdx);
                DA.SetDataTree(3, joinType);
            }

            // This path does no visibility test, so the hidden outputs get empty trees.
            DA.SetDataTree(4, new DataTree<IGH_GeometricGoo>());
            DA.SetDataTree(5, new DataTree<int>());
            DA.SetDataTree(6, new DataTree<string>());
        }

        // =====================================================================
        // === HiddenLine = true path =========================================
        // =====================================================================

        private void SolveWithHidden(
            IGH_DataAccess DA,
            List<IGH_GeometricGoo> geometryItems,
            Point3d origin,
            Vector3d fwd,
            Vector3d right,
            Vector3d camUp,
            Plane offsetPlane,
            double width,
            double halfW,
            double height)
        {
            // --- Convert geometry items to GeometryBase -------------------------
            var geoms = new List<GeometryBase>();
            // Nulls and failed conversions are skipped without a placeholder. The tag given to the
            // hidden-line engine is therefore the position in geoms, not in geometryItems.
            foreach (var item in geometryItems)
            {
                if (item == null) continue;
                var g = GH_Convert.ToGeometryBase(item);
                if (g != null) geoms.Add(g);
            }
            // If nothing converts, this path reports an error and leaves outputs 1–6 unset.
            if (geoms.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No valid geometry after conversion.");
                return;
            }

            // --- Aggregate hidden-line segments from all six cube-map faces -----
            var faces = BuildFaceDescs(fwd, right, camUp);

            // The equi* lists are parallel: entry k of the curve, index and type lists describe
            // one curve in 4096×2048 pixel space. They are pooled over all six faces.
            var equiCurvesVis = new List<Curve>();
            var equiIdxVis = new List<int>();
            var equiTypeVis = new List<string>();

            var equiCurvesHid = new List<Curve>();
            var equiIdxHid = new List<int>();
            var equiTypeHid = new List<string>();

            // Needs an active Rhino document. The active view's state is captured before temporary
            // views change it, so it can be restored afterwards.
            var doc = RhinoDoc.ActiveDoc;
            ViewportSnapshot snapshot = ViewportSnapshot.Capture(doc);
            RhinoView tempView = null;

            // The outer finally restores the captured view and closes tempView whether the loop
            // finishes, returns early or throws.
            try
            {
                // A random suffix keeps the temporary view name from clashing with names from
                // earlier solves.
                string viewName = "Make2DEquirect_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // Each temporary viewport is FACE_SIZE plus WIN_DECO pixels per side.
                var port = new System.Drawing.Rectangle(0, 0,
                    FACE_SIZE + WIN_DECO,
                    FACE_SIZE + WIN_DECO);

                tempView = doc.Views.Add(viewName, DefinedViewportProjection.Perspective, port, false);
                // If tempView cannot be created, the whole hidden-line path stops with outputs 1–6
                // unset.
                if (tempView == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        "Could not create temporary viewport.");
                    return;
                }
                tempView.MainViewport.Camera35mmLensLength = LENS_MM;

                // Each face gets its own view, camera and hidden-line computation. A failed face
                // is reported and skipped, so the result can lack that part of the sphere instead
                // of failing as a whole.
                for (int fi = 0; fi < faces.Length; fi++)
                {
                    var fd = faces[fi];
                    RhinoView faceView = null;

                    try
                    {
                        string faceViewName = "Make2DEquirect_" + fd.Label + "_" +
                                              Guid.NewGuid().ToString("N").Substring(0, 6);
                        var facePort = new System.Drawing.Rectangle(0, 0,
                            FACE_SIZE + WIN_DECO,
                            FACE_SIZE + WIN_DECO);

                        faceView = doc.Views.Add(faceViewName, DefinedViewportProjection.Perspective, facePort, false);
                        if (faceView == null)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                "Could not create temp viewport for face '" + fd.Label + "'.");
                            continue;
                        }

                        RhinoViewport vp = faceView.MainViewport;
                        // The camera sits at the origin and looks TARGET_DIST units along the face
                        // direction. SetCameraLocations takes the target first, then the camera
                        // location.
                        Point3d targetPt = origin + fd.LookDir * TARGET_DIST;
                        vp.Camera35mmLensLength = LENS_MM;
                        vp.SetCameraLocations(targetPt, origin);
                        // CameraUp is set after the locations to fix the roll. Redraw and
                        // RhinoApp.Wait run before the camera is read back below.
                        vp.CameraUp = fd.UpVec;
                        faceView.Redraw();
                        RhinoApp.Wait();

                        // Extra redraw and wait for the up and down faces.
                        if (fd.Label == "up" || fd.Label == "down")
                        {
                            // The up and down faces get a second redraw and wait before the
                            // orientation check.
                            faceView.Redraw();
                            RhinoApp.Wait();
                        }

                        // Checks that the camera really points along LookDir. A dot product below
                        // 0.999 (about 2.6° off) skips the face rather than drawing it with the
                        // wrong projection.
                        Vector3d resultDir = vp.CameraDirection;
                        resultDir.Unitize();
                        Vector3d expected = fd.LookDir;
                        expected.Unitize();
                        if (resultDir * expected < 0.999)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                "Viewport camera did not reach expected orientation for face '" +
                                fd.Label + "' — skipping.");
                            continue;
                        }

                        // The hidden-line engine takes a ViewportInfo built from the configured
                        // viewport.
                        ViewportInfo vpCaptured = new ViewInfo(vp).Viewport;

                        // With Flatten false, AccumulateFaceCurves later reads each segment's X
                        // and Y as face coordinates and divides them by TARGET_DIST.
                        var hldParams = new HiddenLineDrawingParameters
                        {
                            AbsoluteTolerance = doc.ModelAbsoluteTolerance,
                            IncludeTangentEdges = TANGENT_EDGES,
                            IncludeTangentSeams = TANGENT_SEAMS,
                            Flatten = false
                        };
                        hldParams.SetViewport(vpCaptured);

                        // Each geometry's position in geoms is stored as its tag and returns
                        // through SourceObject.Tag as the source index.
                        for (int gi = 0; gi < geoms.Count; gi++)
                            hldParams.AddGeometry(geoms[gi], gi);

                        // The second argument lets the engine run on several threads; a null
                        // drawing skips this face.
                        HiddenLineDrawing hlDraw = HiddenLineDrawing.Compute(hldParams, true);
                        if (hlDraw == null)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                "Make2D failed for face '" + fd.Label + "'.");
                            continue;
                        }

                        // Accumulate per-face results into per-class curve lists.
                        // Key = parent curve object, preserving Make2D's native fragment segmentation.
                        var visGrouped = new Dictionary<HiddenLineDrawingObjectCurve, (
                            List<Curve> frags, int srcIdx, string typeStr)>();
                        // The tuples are stored by value, but the List inside is shared, so
                        // bucket.frags.Add after TryGetValue adds to the stored list. Each parent
                        // curve keeps the srcIdx and label of its first accepted fragment.
                        var hidGrouped = new Dictionary<HiddenLineDrawingObjectCurve, (
                            List<Curve> frags, int srcIdx, string typeStr)>();

                        foreach (HiddenLineDrawingSegment seg in hlDraw.Segments)
                        {
                            // Segments with a negative index or unset visibility carry no usable
                            // classification and are dropped.
                            if (seg.Index < 0 || seg.SegmentVisibility == HiddenLineDrawingSegment.Visibility.Unset)
                                continue;

                            var flags = seg.ParentCurve.SilhouetteType;
                            var vis = seg.SegmentVisibility;

                            // Segments whose parent has the excluded silhouette flag are dropped
                            // from both visible and hidden output.
                            if (flags.HasFlag(EXCLUDED_SILHOUETTE))
                                continue;

                            // Each kept segment's curve is duplicated; a segment without curve
                            // geometry is skipped.
                            var frag = seg.CurveGeometry?.DuplicateCurve();
                            if (frag == null) continue;

                            // -1 marks a segment whose parent has no source object.
                            int srcIdx = -1;
                            var srcObj = seg.ParentCurve.SourceObject;
                            if (srcObj != null)
                                srcIdx = (int)srcObj.Tag;

                            // Builds a comma-separated label, e.g. a clipped boundary edge gives
                            // "Boundary, Clipped". Crease also covers section cuts, Tangent also
                            // covers miscellaneous features, and Seam comes from the DraftCurve
                            // flag. With no match the label is "Wire".
                            var parts = new System.Collections.Generic.List<string>();
                            if (seg.IsSceneSilhouette) parts.Add("Silhouette");
                            if (flags.HasFlag(SilhouetteType.Boundary)) parts.Add("Boundary");
                            if (flags.HasFlag(SilhouetteType.Crease) ||
                                flags.HasFlag(SilhouetteType.SectionCut)) parts.Add("Crease");
                            if (flags.HasFlag(SilhouetteType.Tangent) ||
                                flags.HasFlag(SilhouetteType.MiscellaneousFeature)) parts.Add("Tangent");
                            if (flags.HasFlag(SilhouetteType.DraftCurve)) parts.Add("Seam");
                            if (vis.HasFlag(HiddenLineDrawingSegment.Visibility.Clipped)) parts.Add("Clipped");
                            if (parts.Count == 0) parts.Add("Wire");
                            string typeStr = string.Join(", ", parts.ToArray());

                            // Only exactly Visible, or anything with the Clipped flag, counts as
                            // visible; every other visibility goes to the hidden group.
                            var grouped = (vis == HiddenLineDrawingSegment.Visibility.Visible ||
                                           vis.HasFlag(HiddenLineDrawingSegment.Visibility.Clipped))
                                          ? visGrouped : hidGrouped;

                            if (!grouped.TryGetValue(seg.ParentCurve, out var bucket))
                            {
                                bucket = (new List<Curve>(), srcIdx, typeStr);
                                grouped[seg.ParentCurve] = bucket;
                            }
                            bucket.frags.Add(frag);
                        }

                        // Join fragments per parent curve, then accumulate into final lists.
                        double joinTol = doc.ModelAbsoluteTolerance * 100.0;
                        // Fragments of one parent are joined at 100× the model tolerance (e.g.
                        // 0.001 becomes 0.1), measured in the face coordinates that are later
                        // divided by TARGET_DIST.
                        List<Curve> faceCurvesVis, faceCurvesHid;
                        List<int> faceIdxVis, faceIdxHid;
                        List<string> faceTypeVis, faceTypeHid;

                        ProcessGrouped(visGrouped, joinTol, out faceCurvesVis, out faceIdxVis, out faceTypeVis);
                        ProcessGrouped(hidGrouped, joinTol, out faceCurvesHid, out faceIdxHid, out faceTypeHid);

                        // Each face's curves are moved to the shared pixel canvas at once, so the
                        // per-face lists are not needed after this iteration.
                        AccumulateFaceCurves(faceCurvesVis, faceIdxVis, faceTypeVis,
                                             fd, SEG_PER_CURVE,
                            equiCurvesVis, equiIdxVis, equiTypeVis);
                        AccumulateFaceCurves(faceCurvesHid, faceIdxHid, faceTypeHid,
                                             fd, SEG_PER_CURVE,
                            equiCurvesHid, equiIdxHid, equiTypeHid);
                    }
                    catch (Exception ex)
                    {
                        // An error on one face is reported and the loop goes on with the next
                        // face.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            "Make2D failed for face '" + fd.Label + "': " + ex.Message);
                    }
                    finally
                    {
                        // The face view is closed even after a skip or an exception. RhinoApp.Wait
                        // runs before Close, and any exception from closing is swallowed so
                        // cleanup continues.
                        if (faceView != null)
                        {
                            try
                            {
                                RhinoApp.Wait();
                                faceView.Close();
                            }
                            catch { }
                        }
                    }
                }
            }
            finally
            {
                // The original active view is restored before tempView is closed; snapshot is null
                // when there was no active view, so nothing is restored then.
                snapshot?.Restore(doc);

                if (tempView != null)
                {
                    try
                    {
                        RhinoApp.Wait();
                        tempView.Close();
                    }
                    catch { }
                }
            }

            // --- Remap aggregated curves to equirectangular space --------------
            double tol = doc.ModelAbsoluteTolerance;
            // The model tolerance is used for joining in frame space and for simplifying the
            // emitted curves.
            var treeVis = new GH_Structure<IGH_GeometricGoo>();
            var treeVisIdx = new GH_Structure<GH_Integer>();
            var treeVisType = new GH_Structure<GH_String>();
            var treeHid = new GH_Structure<IGH_GeometricGoo>();
            var treeHidIdx = new GH_Structure<GH_Integer>();
            var treeHidType = new GH_Structure<GH_String>();

            // Visible and hidden sets are emitted separately, so a visible curve is never joined
            // to a hidden one.
            EmitJoinedCurves(equiCurvesVis, equiIdxVis, equiTypeVis,
                offsetPlane, width, halfW, height, tol,
                treeVis, treeVisIdx, treeVisType);

            EmitJoinedCurves(equiCurvesHid, equiIdxHid, equiTypeHid,
                offsetPlane, width, halfW, height, tol,
                treeHid, treeHidIdx, treeHidType);

            DA.SetDataTree(1, treeVis);
            DA.SetDataTree(2, treeVisIdx);
            DA.SetDataTree(3, treeVisType);
            DA.SetDataTree(4, treeHid);
            DA.SetDataTree(5, treeHidIdx);
            DA.SetDataTree(6, treeHidType);
        }

        // =====================================================================
        // === HiddenLine=true helpers: emit + remap ==========================
        // =====================================================================

        /// <summary>
        /// Groups curves by source index and type, remaps them to the output frame,
        /// joins adjacent segments, and emits the simplified results.
        /// </summary>
        private void EmitJoinedCurves(
            List<Curve> curves,
            List<int> srcIdxList,
            List<string> typeList,
            Plane offsetPlane,
            double width,
            double halfW,
            double height,
            double tolerance,
            GH_Structure<IGH_GeometricGoo> outCurves,
            GH_Structure<GH_Integer> outIdx,
            GH_Structure<GH_String> outType)
        {
            // With no curves, the output trees stay empty.
            if (curves.Count == 0) return;

            // --- Group by (srcIdx, typeStr) -------------------------------
            var groups = new Dictionary<
                string,
                (List<Curve> frags, int srcIdx, string typeStr)>();

            for (int c = 0; c < curves.Count; c++)
            {
                if (curves[c] == null) continue;
                int srcIdx  = srcIdxList[c];
                string typeStr = typeList[c];
                // The key combines index and label, e.g. source 3 with "Silhouette, Boundary"
                // gives "3|Silhouette, Boundary". Fragments from different faces and parents that
                // share a key are joined together.
                string gKey = srcIdx + "|" + typeStr;

                if (!groups.TryGetValue(gKey, out var bucket))
                {
                    bucket = (new List<Curve>(), srcIdxList[c], typeList[c]);
                    groups[gKey] = bucket;
                }
                bucket.frags.Add(curves[c]);
            }

            // All results go into branch {0}. The index and type trees use the same branch, so
            // item k in each describes the same curve.
            var pathZero = new GH_Path(0);

            foreach (var kvp in groups)
            {
                var frags    = kvp.Value.frags;
                int srcIdx   = kvp.Value.srcIdx;
                string typeStr = kvp.Value.typeStr;

                // --- Remap each fragment to the output frame ------------
                var remapped = new List<Curve>();
                foreach (var f in frags)
                {
                    // A pixel-space fragment can become several frame pieces if it crosses the
                    // seam.
                    var segs = RemapEquiPixelsToFrame(
                        f,
                        EQUI_W, EQUI_H,
                        offsetPlane, width, halfW, height);
                    remapped.AddRange(segs);
                }

                // --- Join collinear / adjacent fragments ----------------
                Curve[] joined;
                // Joining across faces reconnects curves that were cut where cube faces meet. A
                // throw or empty result falls back to the unjoined pieces.
                try { joined = Curve.JoinCurves(remapped, tolerance, true); }
                catch { joined = remapped.ToArray(); }
                if (joined == null || joined.Length == 0) joined = remapped.ToArray();

                // --- Emit simplified output curves ----------------------
                foreach (var m in joined)
                {
                    // SimplifyCurve returns null only for null input; the ?? then keeps the joined
                    // curve.
                    var simplified = SimplifyCurve(m, tolerance) ?? m;
                    outCurves.Append(new GH_Curve(simplified), pathZero);
                    outIdx.Append(new GH_Integer(srcIdx), pathZero);
                    outType.Append(new GH_String(typeStr), pathZero);
                }
            }
        }

        /// <summary>
        /// Maps a curve in equirectangular pixel space to the viewport frame,
        /// splitting it where consecutive samples jump across the frame seam.
        /// </summary>
        private List<Curve> RemapEquiPixelsToFrame(
            Curve c,
            double equiW,
            double equiH,
            Plane offsetPlane,
            double width,
            double halfW,
            double height)
        {
            var result = new List<Curve>();
            if (c == null) return result;

            // 51 samples (50 equal parameter steps) are taken whatever the fragment's length.
            int nPts = 51;
            var pts = new List<Point3d>(nPts);
            var dom = c.Domain;
            double tMin = dom.Min;
            double tLen = dom.Length;

            for (int i = 0; i < nPts; i++)
            {
                double t = tMin + tLen * (i / (double)(nPts - 1));
                Point3d pt = c.PointAt(t);

                // Pixel X in [0, equiW] maps to [−halfW, halfW], and pixel Y in [0, equiH] maps to
                // [−height, height]. E.g. the canvas centre (2048, 1024) lands on the frame
                // centre, and larger pixel Y moves towards camUp.
                double x = pt.X / equiW * width - halfW;
                double y = (2.0 * pt.Y / equiH - 1.0) * height;
                pts.Add(offsetPlane.PointAt(x, y));
            }

            // A jump of more than half the frame width between the X coordinates of consecutive
            // sampled points is treated as a seam crossing.
            double seamThresh = 0.5 * width;
            var seg = new List<Point3d>(nPts);
            seg.Add(pts[0]);

            for (int i = 1; i < pts.Count; i++)
            {
                double dx = pts[i].X - pts[i - 1].X;
                if (Math.Abs(dx) > seamThresh)
                {
                    // s is the clamped fraction of the step at which the seam is reached, and
                    // ySeam is the height interpolated there.
                    double s = Math.Abs((-halfW - pts[i - 1].X) / dx);
                    s = Math.Max(0.0, Math.Min(1.0, s));
                    double ySeam = pts[i - 1].Y + s * (pts[i].Y - pts[i - 1].Y);
                    // The current piece ends on the edge on its own side, and the next piece
                    // starts on the opposite edge at the same height.
                    double xSeam = dx > 0 ? -halfW : halfW;

                    seg.Add(offsetPlane.PointAt(xSeam, ySeam));
                    var piece = BuildPolylineCurve(seg);
                    if (piece != null)
                        result.Add(piece);

                    seg = new List<Point3d>(nPts);
                    seg.Add(offsetPlane.PointAt(-xSeam, ySeam));
                }

                seg.Add(pts[i]);
            }

            // BuildPolylineCurve returns null when fewer than two distinct points remain; such
            // pieces are dropped.
            var last = BuildPolylineCurve(seg);
            if (last != null)
                result.Add(last);

            return result;
        }

        private void SetPreview(Point3d origin, Rectangle3d rect)
        {
            _previewOrigin = origin;
            _previewRect = rect;
        }

        /// <summary>
        /// Draws the stored frame with thick lines, dotted rays from the camera origin to its
        /// corners, the origin point and an arrow to the frame centre. It reads only the preview
        /// fields, not the solve outputs.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);

            if (!_previewRect.IsValid) return;

            // A selected component uses the selected wire colour; otherwise the colour is a fixed
            // sea green.
            var color = this.Attributes.GetTopLevel.Selected
                        ? args.WireColour_Selected
                        : System.Drawing.Color.SeaGreen;

            var draw = args.Display;

            Plane pl = _previewRect.Plane;
            double minX = _previewRect.X.Min, maxX = _previewRect.X.Max;
            double minY = _previewRect.Y.Min, maxY = _previewRect.Y.Max;

            Point3d pBL = pl.PointAt(minX, minY);
            Point3d pBR = pl.PointAt(maxX, minY);
            Point3d pTR = pl.PointAt(maxX, maxY);
            Point3d pTL = pl.PointAt(minX, maxY);

            draw.DrawLine(pBL, pBR, color, 2);
            draw.DrawLine(pBR, pTR, color, 2);
            draw.DrawLine(pTR, pTL, color, 2);
            draw.DrawLine(pTL, pBL, color, 2);

            draw.DrawDottedLine(new Line(_previewOrigin, pBL), color);
            draw.DrawDottedLine(new Line(_previewOrigin, pBR), color);
            draw.DrawDottedLine(new Line(_previewOrigin, pTR), color);
            draw.DrawDottedLine(new Line(_previewOrigin, pTL), color);

            draw.DrawPoint(_previewOrigin, PointStyle.ActivePoint, 4, color);
            draw.DrawArrow(new Line(_previewOrigin, _previewRect.Center), color, 15.0, 0.0);
        }

        // =====================================================================
        // === No-hidden projection path =======================================
        // =====================================================================

        /// <summary>
        /// Uses <see cref="CurveSegments"/> to split a curve into primitive segments, samples each
        /// segment in spherical coordinates, then calls <see cref="EmitProjectedSegments"/> to trace
        /// the projected path onto the output plane.
        /// </summary>
        private static void CollectSegments(
            Curve curve,
            int curveIndex,
            Plane upPlane,
            Plane offsetPlane,
            double width,
            double halfW,
            double yScale,
            double phiToX,
            DataTree<IGH_GeometricGoo> tree)
        {
            // ---- Per-segment: emit polyline output directly -------------
            int segIndex = 0;

            // Local function that CurveSegments calls once per primitive segment. It shares
            // curveIndex and segIndex with the enclosing call, so piece numbers keep rising across
            // all segments of one curve.
            void emitSample(Curve seg3D)
            {
                if (seg3D == null || seg3D.IsValid == false) return;

                ToPolar(seg3D.PointAtStart, upPlane, out double phi1, out double theta1, out double r1);
                ToPolar(seg3D.PointAtEnd, upPlane, out double phi2, out double theta2, out double r2);

                // Starts at MIN_DIVS. The angular extent is measured only when both end points
                // have a direction.
                int divs = MIN_DIVS;
                if (r1 > 1e-32 && r2 > 1e-32)
                {
                    ToPolar(seg3D.PointAt(seg3D.Domain.Mid), upPlane, out double phiM, out double thetaM, out double rm);
                    // The azimuth difference is folded to the shorter way round, e.g. ends at 6.2
                    // and 0.1 rad give 6.1, folded to 2π − 6.1 ≈ 0.18.
                    double dPhi = Math.Abs(phi2 - phi1);
                    if (dPhi > Math.PI) dPhi = Math.PI * 2 - dPhi;
                    double dTheta = Math.Abs(theta2 - theta1);
                    // dMid is the gap between the midpoint's azimuth and the mean of the end
                    // azimuths, folded the same way. It grows when the ends are close in azimuth
                    // but the segment swings away between them.
                    double projMid = (phi1 + phi2) * 0.5;
                    double dMid = Math.Abs(phiM - projMid);
                    if (dMid > Math.PI) dMid = Math.PI * 2 - dMid;
                    double maxDiv = Math.Max(dPhi, Math.Max(dTheta, dMid));
                    // The count is the number of π/16 steps plus two, clamped to [MIN_DIVS,
                    // MAX_DIVS]. E.g. a span of π/2 gives 8 + 2 = 10, raised to 20.
                    divs = Math.Max(MIN_DIVS, Math.Min(MAX_DIVS,
                        (int)Math.Ceiling(maxDiv / MAX_ANGULAR_STEP) + 2));
                }

                Interval dom = seg3D.Domain;
                double tMin = dom.Min, tLen = dom.Length;
                int sampleCount = divs + 1;
                double inv = 1.0 / divs;

                var phis = new double[sampleCount];
                var thetas = new double[sampleCount];
                var times = new double[sampleCount];
                int count = 0;
                for (int i = 0; i < sampleCount; i++)
                {
                    // Sampling is uniform in the parameter. Samples at the camera origin are
                    // dropped and the arrays packed, so count can be below sampleCount.
                    double t = tMin + tLen * (i * inv);
                    ToPolar(seg3D.PointAt(t), upPlane, out double phi, out double theta, out double r);
                    if (r < 1e-32) continue;
                    phis[count] = phi;
                    thetas[count] = theta;
                    times[count] = t;
                    count++;
                }
                // Fewer than two usable samples cannot form a line.
                if (count < 2) return;

                // Unwrapping removes 2π jumps in phi; EmitProjectedSegments then finds the seam
                // from the wrapped X values.
                UnwrapPhiInPlace(phis, count);

                EmitProjectedSegments(phis, thetas, count, offsetPlane,
                                      width, halfW, yScale, phiToX,
                                      curveIndex, ref segIndex, tree);
            }

            // recursive: true flattens nested polycurves fully before projection.
            CurveSegments(curve, recursive: true, emitSample);
        }

        /// <summary>
        /// Takes parallel arrays of unwrapped azimuth (phi) and elevation (theta) samples,
        /// maps phi→x (wrapped into the frame) and theta→y on the output plane, inserts
        /// points on both frame edges at the interpolated height where consecutive samples
        /// cross the seam, and emits one polyline per contiguous piece.
        /// </summary>
        private static void EmitProjectedSegments(
            double[] phis,
            double[] thetas,
            int count,
            Plane offsetPlane,
            double width,
            double halfW,
            double yScale,
            double phiToX,
            int curveIndex,
            ref int segIndex,
            DataTree<IGH_GeometricGoo> tree)
        {
            // A jump larger than half the frame width marks a seam crossing.
            double seamThresh = 0.5 * width;

            var xArr = new double[count];
            var yArr = new double[count];

            for (int i = 0; i < count; i++)
            {
                // px comes from unwrapped phi and may fall outside the frame. Subtracting a whole
                // number of widths wraps it into [−halfW, halfW). E.g. width 16 and px = 8.25 give
                // floor(0.516 + 0.5) = 1 and x = −7.75.
                double px = phis[i] * phiToX - halfW;
                xArr[i] = px - width * Math.Floor(px / width + 0.5);
                yArr[i] = thetas[i] * yScale;
            }

            var pts = new List<Point3d>(count);
            pts.Add(offsetPlane.PointAt(xArr[0], yArr[0]));

            for (int i = 1; i < count; i++)
            {
                // Seam crossing: the wrapped X jumps more than half the width, OR the raw φ
                // jumps by more than π.
                double dx = xArr[i] - xArr[i - 1];
                double dphi = phis[i] - phis[i - 1];
                if (Math.Abs(dx) > seamThresh || Math.Abs(dphi) > Math.PI)
                {
                    double xPrev = xArr[i - 1];
                    double xCurT = xArr[i];
                    double yPrev = yArr[i - 1];
                    double yCurT = yArr[i];

                    // Rising azimuth leaves through +halfW and re-enters at −halfW; falling
                    // azimuth does the reverse.
                    double xSeam = dphi > 0 ? +halfW : -halfW;
                    double xRange = xCurT - xPrev;
                    // tSeam is the clamped fraction between the two samples at which x reaches the
                    // seam edge. A near-zero x step uses the midpoint.
                    double tSeam = Math.Abs(xRange) > 1e-14
                        ? Math.Max(0.0, Math.Min(1.0, (xSeam - xPrev) / xRange))
                        : 0.5;
                    double ySeam = yPrev + tSeam * (yCurT - yPrev);

                    pts.Add(offsetPlane.PointAt(xSeam, ySeam));
                    // The finished piece is flushed before the next one starts on the opposite
                    // edge. Both use ySeam, so the two pieces meet the frame edges at the same
                    // height.
                    FlushSegment(pts, curveIndex, ref segIndex, tree);

                    pts = new List<Point3d>(count);
                    pts.Add(offsetPlane.PointAt(-xSeam, ySeam));
                }

                pts.Add(offsetPlane.PointAt(xArr[i], yArr[i]));
            }

            // The trailing piece is flushed only if it has at least two points.
            if (pts.Count >= 2)
                FlushSegment(pts, curveIndex, ref segIndex, tree);
        }

        /// <summary>
        /// Creates a polyline from the accumulated points, simplifies it, and appends it to the
        /// output tree at path {curveIndex, segIndex++}.
        /// </summary>
        private static void FlushSegment(
            List<Point3d> pts,
            int curveIndex,
            ref int segIndex,
            DataTree<IGH_GeometricGoo> tree)
        {
            if (pts.Count < 2) return;

            Curve poly = new PolylineCurve(pts);
            if (poly == null || !poly.IsValid) return;

            // Two simplification passes at model tolerance (1e-3 without an active document). Each
            // pass keeps the previous curve if simplification gives null.
            double modelTol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-3;
            // Simplify twice at model tolerance.
            poly = SimplifyCurve(poly, modelTol) ?? poly;
            poly = SimplifyCurve(poly, modelTol) ?? poly;
            // Each flushed piece takes the next piece number in branch {curveIndex, segIndex}.
            tree.Add(new GH_Curve(poly), new GH_Path(curveIndex, segIndex));
            segIndex++;
        }

        // =====================================================================
        // === Shared spherical helpers =======================================
        // =====================================================================

        /// <summary>
        /// Converts a 3D world point to spherical (polar) coordinates in the given plane.
        /// Azimuth phi is in [0, 2π), elevation theta in [−π/2, π/2], and radius is Euclidean distance.
        /// </summary>
        private static void ToPolar(Point3d point, Plane system,
                                    out double phi, out double theta, out double radius)
        {
            // Components are taken along the plane's own axes. With the offsetPlane built in
            // SolveInstance, sx runs along −fwd, sy along right and sz along camUp.
            Vector3d tf = point - system.Origin;

            double sx = tf * system.XAxis;
            double sy = tf * system.YAxis;
            double sz = tf * system.ZAxis;

            double horiz = Math.Sqrt(sx * sx + sy * sy);
            radius = Math.Sqrt(sx * sx + sy * sy + sz * sz);

            // A point at the origin has no direction. phi and theta are set to 0, and callers
            // check the radius to skip it.
            if (radius < 1e-32)
            {
                phi = 0.0;
                theta = 0.0;
                return;
            }

            // Atan2 returns values in (−π, π]; adding 2π moves negatives into [0, 2π). E.g. sx = 0
            // and sy = −1 give −π/2, which becomes 3π/2.
            phi = Math.Atan2(sy, sx);
            if (phi < 0.0) phi += Math.PI * 2.0;

            // Measuring elevation against the horizontal distance keeps theta in [−π/2, π/2], with
            // ±π/2 straight along ±Z.
            theta = Math.Atan2(sz, horiz);
        }

        /// <summary>
        /// Unwraps an azimuth sequence so successive values never jump by more than π
        /// (prevents a 0–360° seam crossing from causing a full-width mis-interpolation).
        /// </summary>
        private static void UnwrapPhiInPlace(double[] phi, int count)
        {
            // Each value is shifted by whole turns until it lies within π of the previous, already
            // unwrapped value. E.g. 6.2 then 0.1 becomes 6.2 then 0.1 + 2π ≈ 6.38, so values may
            // leave [0, 2π).
            for (int i = 1; i < count; i++)
            {
                double d = phi[i] - phi[i - 1];
                while (d > Math.PI) { phi[i] -= Math.PI * 2.0; d = phi[i] - phi[i - 1]; }
                while (d < -Math.PI) { phi[i] += Math.PI * 2.0; d = phi[i] - phi[i - 1]; }
            }
        }

        // =====================================================================
        // === Geometry helpers ================================================
        // =====================================================================

        /// <summary>
        /// Iterates the segments of <paramref name="curve"/> and invokes <paramref name="emit"/>
        /// once per primitive segment. PolyCurves are exploded; when <paramref name="recursive"/>
        /// is true their nesting is removed and each segment is split further, otherwise each
        /// exploded segment is emitted as-is. Polylines become <see cref="LineCurve"/> pieces,
        /// lines and arcs are emitted as copies, and other curves are split at their
        /// discontinuities.
        /// </summary>
        private static void CurveSegments(
            Curve curve,
            bool recursive,
            Action<Curve> emit)
        {
            if (curve == null)
                return;

            // ---- PolyCurve -------------------------------------------------------
            if (curve is PolyCurve polyCurve)
            {
                // RemoveNesting changes the passed PolyCurve itself before it is exploded.
                if (recursive)
                    polyCurve.RemoveNesting();

                Curve[] exploded = polyCurve.Explode();
                if (exploded == null || exploded.Length == 0)
                    return;

                // Recursive mode feeds each exploded segment back through this method, so
                // polylines and NURBS pieces inside are split further.
                if (recursive)
                {
                    foreach (Curve seg in exploded)
                        CurveSegments(seg, recursive: true, emit);
                }
                else
                {
                    foreach (Curve seg in exploded)
                        emit(seg);
                }
                return;
            }

            // ---- PolylineCurve ---------------------------------------------------
            if (curve is PolylineCurve polyLine)
            {
                // Each polyline span becomes its own LineCurve; n points give n − 1 segments.
                for (int i = 0; i < polyLine.PointCount - 1; i++)
                    emit(new LineCurve(polyLine.Point(i), polyLine.Point(i + 1)));
                return;
            }

            // ---- Curves that are polylines in another representation ------------
            if (curve.TryGetPolyline(out Polyline polyline))
            {
                // Other curves that are exactly polylines are split the same way.
                for (int i = 0; i < polyline.Count - 1; i++)
                    emit(new LineCurve(polyline[i], polyline[i + 1]));
                return;
            }

            // ---- Analytic primitives ---------------------------------------------
            if (curve is LineCurve || curve is ArcCurve)
            {
                // Lines and arcs are emitted whole; the caller's sampling follows the arc's bend.
                emit(curve.DuplicateCurve());
                return;
            }

            // ---- Everything else (NURBS, nested things, etc.) --------------------
            CurveSegmentsNurbs(curve.ToNurbsCurve(), emit);
        }

        /// <summary>
        /// Emits the pieces of a NURBS curve between its C1 locus discontinuities. If no piece
        /// is emitted, the whole curve is emitted once.
        /// </summary>
        private static void CurveSegmentsNurbs(
            NurbsCurve nurbs,
            Action<Curve> emit)
        {
            if (nurbs == null)
                return;

            double t0 = nurbs.Domain.Min;
            double t1 = nurbs.Domain.Max;
            bool emittedAny = false;

            // Each search starts after t0, so moving t0 to each break walks along the curve. Each
            // span up to a C1 break is trimmed out and emitted.
            while (nurbs.GetNextDiscontinuity(Continuity.C1_locus_continuous, t0, t1, out double tBreak))
            {
                var span = new Interval(t0, tBreak);
                t0 = tBreak;

                // Zero-length spans between coincident breaks are skipped.
                if (span.Length < 1e-16)
                    continue;

                Curve piece = nurbs.Trim(span);
                if (piece != null && piece.IsValid)
                {
                    emit(piece);
                    emittedAny = true;
                }
            }

            // Final span (from last discontinuity to end of domain).
            var finalSpan = new Interval(t0, t1);
            // The span after the last break is emitted here, since the loop only emits up to each
            // break.
            if (finalSpan.Length > 1e-16)
            {
                Curve piece = nurbs.Trim(finalSpan);
                if (piece != null && piece.IsValid)
                {
                    emit(piece);
                    emittedAny = true;
                }
            }

            // Degenerate case: nothing emitted, emit the whole curve once.
            if (!emittedAny)
                emit(nurbs);
        }

        // =====================================================================
        // === HiddenLine=true helpers: remap aggregated curves ==============
        // =====================================================================

        /// <summary>
        /// Builds the six cube-face descriptors yielding mutually orthogonal 90° viewing directions
        /// (front/back/right/left/up/down).
        /// </summary>
        private FaceDesc[] BuildFaceDescs(Vector3d fwd, Vector3d right, Vector3d camUp)
        {
            // Each face maps face coordinates (x, y) in [−1, 1] onto a cube where +Z is front, −Z
            // back, +X right and +Y up: front gives (x, y, 1), back (−x, y, −1), right (1, y, −x),
            // left (−1, y, x), up (x, 1, −y) and down (x, −1, y).
            return new FaceDesc[]
            {
                new FaceDesc {
                    // The up and down cameras use −fwd and fwd as their up vectors, since camUp is
                    // parallel to their view direction.
                    Label="front", LookDir=fwd,    UpVec=camUp,
                    xa_base=0,xa_u=1,xa_v=0, ya_base=0,ya_u=0,ya_v=1, za_base=1,za_u=0,za_v=0
                },
                new FaceDesc {
                    Label="back",  LookDir=-fwd,   UpVec=camUp,
                    xa_base=0,xa_u=-1,xa_v=0,ya_base=0,ya_u=0,ya_v=1, za_base=-1,za_u=0,za_v=0
                },
                new FaceDesc {
                    Label="right", LookDir=right,  UpVec=camUp,
                    xa_base=1,xa_u=0,xa_v=0, ya_base=0,ya_u=0,ya_v=1, za_base=0,za_u=-1,za_v=0
                },
                new FaceDesc {
                    Label="left",  LookDir=-right, UpVec=camUp,
                    xa_base=-1,xa_u=0,xa_v=0,ya_base=0,ya_u=0,ya_v=1, za_base=0,za_u=1,za_v=0
                },
                new FaceDesc {
                    Label="up",    LookDir=camUp,  UpVec=-fwd,
                    xa_base=0,xa_u=1,xa_v=0, ya_base=1,ya_u=0,ya_v=0, za_base=0,za_u=0,za_v=-1
                },
                new FaceDesc {
                    Label="down",  LookDir=-camUp, UpVec=fwd,
                    xa_base=0,xa_u=1,xa_v=0, ya_base=-1,ya_u=0,ya_v=0, za_base=0,za_u=0,za_v=1
                }
            };
        }

        /// <summary>
        /// Joins the hidden-line curve fragments of each parent curve and returns the joined curves
        /// together with their source index and type description.
        /// </summary>
        private static void ProcessGrouped(
            Dictionary<HiddenLineDrawingObjectCurve, (
                List<Curve> frags, int srcIdx, string typeStr)> grouped,
            double joinTol,
            out List<Curve> outCurves,
            out List<int> outIdx,
            out List<string> outType)
        {
            outCurves = new List<Curve>();
            outIdx    = new List<int>();
            outType   = new List<string>();

            foreach (var kvp in grouped)
            {
                var frags = kvp.Value.frags;
                // The fragments of one parent are joined without keeping direction; a null result
                // falls back to the raw fragments. Each output curve repeats its parent's index
                // and label, keeping the three lists parallel.
                var joined = Curve.JoinCurves(frags, joinTol) ?? frags.ToArray();
                foreach (var m in joined)
                {
                    outCurves.Add(m);
                    outIdx.Add(kvp.Value.srcIdx);
                    outType.Add(kvp.Value.typeStr);
                }
            }
        }

        /// <summary>
        /// Remaps a list of raw cube-face curves into equirectangular space and appends them to the
        /// per-face-independent accumulation lists.
        /// </summary>
        private void AccumulateFaceCurves(
            List<Curve> faceCurves,
            List<int> faceIdxList,
            List<string> faceTypeList,
            FaceDesc fd,
            int segPerCurve,
            List<Curve> outCurves,
            List<int> outSrcIdx,
            List<string> outType)
        {
            // Face coordinates are divided by TARGET_DIST, so a coordinate of TARGET_DIST becomes
            // 1; values beyond ±1 are clamped.
            double dim = TARGET_DIST;   // world-space distance of the cube face

            // SEG_PER_CURVE 50 gives 51 samples; there are never fewer than 3.
            int nPts = Math.Max(segPerCurve, 2) + 1;

            // Each face curve is resampled at nPts parameters, scaled to face coordinates, then
            // placed on the cube with this face's mapping.
            for (int c = 0; c < faceCurves.Count; c++)
            {
                var rawCurve = faceCurves[c];
                if (rawCurve == null) continue;

                int si = faceIdxList[c];
                string ts = faceTypeList[c];
                var dom = rawCurve.Domain;
                double tMin = dom.Min, tLen = dom.Length;

                var ptsCube = new List<Point3d>(nPts);
                for (int i = 0; i < nPts; i++)
                {
                    double t = tMin + tLen * (i / (double)(nPts - 1));
                    var pw = rawCurve.PointAt(t);

                    double xn = Clamp(pw.X / dim, -1.0, 1.0);
                    double yn = Clamp(pw.Y / dim, -1.0, 1.0);

                    // E.g. on the right face, xn 0.5 and yn 0.2 give cube point (1, 0.2, −0.5).
                    double xa = fd.xa_base + fd.xa_u * xn + fd.xa_v * yn;
                    double ya = fd.ya_base + fd.ya_u * xn + fd.ya_v * yn;
                    double za = fd.za_base + fd.za_u * xn + fd.za_v * yn;

                    ptsCube.Add(new Point3d(xa, ya, za));
                }

                // Closed curves reuse the first cube point as the last, so the sampled loop closes
                // exactly.
                if (rawCurve.IsClosed && ptsCube.Count > 1)
                    ptsCube[ptsCube.Count - 1] = ptsCube[0];

                // The samples may be split into several pieces at the seam; every piece carries
                // the same index and label.
                var pieces = RemapCubePtsToEquirectangular(ptsCube, EQUI_W, EQUI_H);
                foreach (var piece in pieces)
                {
                    outCurves.Add(piece);
                    outSrcIdx.Add(si);
                    outType.Add(ts);
                }
            }
        }

        /// <summary>
        /// Converts a cube-space point sequence into seam-split equirectangular curves.
        /// Where consecutive points jump across the seam, the crossing is located by bisection
        /// in cube space using the forward projection <see cref="CubeToEquirect"/>, and the
        /// sequence is split there with end points on both canvas edges.
        /// </summary>
        private List<Curve> RemapCubePtsToEquirectangular(
            List<Point3d> ptsCube,
            double equiW,
            double equiH)
        {
            var result = new List<Curve>();
            if (ptsCube == null || ptsCube.Count < 2)
                return result;

            int n = ptsCube.Count;

            var ptsEq = new List<Point3d>(n);
            for (int i = 0; i < n; i++)
                ptsEq.Add(CubeToEquirect(ptsCube[i], equiW, equiH));

            // Half the canvas width (2048 px) separates a seam jump from an ordinary step.
            double seamThresh = 0.5 * equiW;

            var piece = new List<Point3d>(n);
            piece.Add(ptsEq[0]);

            for (int i = 1; i < ptsEq.Count; i++)
            {
                double dx = ptsEq[i].X - ptsEq[i - 1].X;
                if (Math.Abs(dx) > seamThresh)
                {
                    // Cross-seam: bisect in cube space, evaluate exact forward projection.
                    var Ai = ptsCube[i - 1];
                    var Bi = ptsCube[i];
                    // A positive jump means the previous point was near x = 0, so the piece ends
                    // at 0 and the next starts at equiW; a negative jump is the reverse.
                    double xSeamEnd = dx > 0 ? 0.0 : equiW;
                    double xSeamStart = dx > 0 ? equiW : 0.0;

                    Point3d midEq = Point3d.Origin;

                    // Bisection runs on the straight chord between the two cube points, and
                    // CubeToEquirect normalises each midpoint. If the midpoint's x is more than
                    // half the canvas from Ai's, the crossing lies between Ai and the midpoint and
                    // Bi moves; otherwise Ai moves. Sixteen halvings shrink the bracket to 1/65536
                    // of the step.
                    for (int iter = 0; iter < 16; iter++)
                    {
                        Point3d mid_cube = new Point3d(
                            (Ai.X + Bi.X) * 0.5,
                            (Ai.Y + Bi.Y) * 0.5,
                            (Ai.Z + Bi.Z) * 0.5);

                        midEq = CubeToEquirect(mid_cube, equiW, equiH);

                        if (Math.Abs(midEq.X - CubeToEquirect(Ai, equiW, equiH).X) > seamThresh)
                            Bi = mid_cube;
                        else
                            Ai = mid_cube;
                    }

                    // Both pieces use the last midpoint's height, so they meet the two canvas
                    // edges at the same y.
                    piece.Add(new Point3d(xSeamEnd, midEq.Y, 0.0));
                    var closed = BuildPolylineCurve(piece);
                    if (closed != null)
                        result.Add(closed);

                    // Start new piece at the seam crossing on the opposite edge.
                    piece = new List<Point3d>(n);
                    piece.Add(new Point3d(xSeamStart, midEq.Y, 0.0));
                }

                piece.Add(ptsEq[i]);
            }

            var last = BuildPolylineCurve(piece);
            if (last != null)
                result.Add(last);

            return result;
        }

        /// <summary>
        /// Maps a cube-space direction to equirectangular pixel coordinates in
        /// [0, equiW] x [0, equiH]. A zero direction maps to the origin.
        /// </summary>
        private static Point3d CubeToEquirect(
            Point3d pCube,
            double equiW,
            double equiH)
        {
            // Inputs are clamped to the cube [−1, 1]³ and then normalised to a direction; a length
            // below 1e-14 maps to (0, 0).
            double x = Clamp(pCube.X, -1.0, 1.0);
            double y = Clamp(pCube.Y, -1.0, 1.0);
            double z = Clamp(pCube.Z, -1.0, 1.0);

            double len = Math.Sqrt(x * x + y * y + z * z);
            if (len < 1e-14)
                return new Point3d(0.0, 0.0, 0.0);

            double nx = x / len;
            double ny = y / len;
            double nz = z / len;

            // polar is the angle from +Y: 0 at the up pole and π at the down pole. lon = atan2(x,
            // −z) is 0 at the back (−Z), π/2 at +X and π at the front (+Z).
            double polar = Math.Acos(Clamp(ny, -1.0, 1.0));
            double lon = Math.Atan2(nx, -nz);

            // Wrap longitude into [0, 2π)
            if (lon < 0.0) lon += 2.0 * Math.PI;

            double uNorm = lon / (2.0 * Math.PI);
            double vNorm = polar / Math.PI;

            // Pixel Y is flipped so that up lies at equiH. E.g. the front centre (0,0,1) gives lon
            // π and polar π/2, so (2048, 1024) on a 4096×2048 canvas; the back centre lands on x =
            // 0, the seam.
            return new Point3d(uNorm * equiW, (1.0 - vNorm) * equiH, 0.0);
        }

        /// <summary>
        /// Simplifies a curve with Rhino's curve simplification (rebuilding lines, adjusting G1
        /// joints and merging segments) at the given distance tolerance. Returns the input curve
        /// if simplification fails.
        /// </summary>
        private static Curve SimplifyCurve(Curve curve, double distanceTolerance)
        {
            double tol = distanceTolerance;
            if (curve == null)
            {
                return null;
            }

            // Line-like spans are rebuilt as lines, joints are adjusted to G1 and compatible
            // segments are merged, with an angle tolerance of 0.0001 rad. A null result keeps the
            // input.
            var simplified = curve.Simplify(
                CurveSimplifyOptions.RebuildLines | CurveSimplifyOptions.AdjustG1 | CurveSimplifyOptions.Merge,
                tol, 0.0001);
            return simplified ?? curve;
        }

        /// <summary>
        /// Builds a curve through the given points, skipping consecutive duplicates. Two points
        /// give a line, more give a degree-1 NURBS curve.
        /// </summary>
        private static Curve BuildPolylineCurve(List<Point3d> pts)
        {
            var cleaned = new List<Point3d>(pts.Count);
            foreach (var p in pts)
            {
                // Consecutive points within 1e-12 are dropped, so a seam end point that coincides
                // with a sample adds no zero-length span.
                if (cleaned.Count > 0 && cleaned[cleaned.Count - 1].DistanceTo(p) <= 1e-12)
                    continue;
                cleaned.Add(p);
            }

            if (cleaned.Count < 2)
                return null;

            // Two distinct points give a LineCurve; more give a degree-1 NURBS curve through all
            // of them.
            if (cleaned.Count == 2)
                return new LineCurve(cleaned[0], cleaned[1]);

            var polyline = new Polyline(cleaned);
            return polyline.ToNurbsCurve();
        }

        private static double Clamp(double x, double lo, double hi)
        {
            if (x < lo) return lo;
            if (x > hi) return hi;
            return x;
        }

        // =====================================================================
        // === Automatic toggle ================================================
        // =====================================================================

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // The menu item shows a check mark while AutoCompute is true.
            Menu_AppendItem(menu, "Automatic", AutomaticClicked, true, AutoCompute);
        }

        /// <summary>
        /// Records an undo event before toggling. Turning Automatic on while a solve is held sets
        /// ComputeOverride and expires, so the held solve runs once; otherwise only the display is
        /// refreshed.
        /// </summary>
        private void AutomaticClicked(object sender, EventArgs e)
        {
            RecordUndoEvent("Automatic Make2D Equirectangular");
            AutoCompute = !AutoCompute;
            this.Attributes.ExpireLayout();
            if (AwaitingTrigger && AutoCompute)
            {
                ComputeOverride = true;
                ExpireSolution(true);
            }
            else
            {
                OnDisplayExpired(true);
            }
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The mode is saved under its own key.
            writer.SetBoolean("AutoComputeMake2DEquirect", AutoCompute);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Files without the key open in manual mode.
            AutoCompute = false;
            if (reader.ItemExists("AutoComputeMake2DEquirect"))
                AutoCompute = reader.GetBoolean("AutoComputeMake2DEquirect");
            return base.Read(reader);
        }

        // =====================================================================
        // === Preview ====================================================
        // =====================================================================

        public override bool IsPreviewCapable { get { return true; } }
        /// <summary>
        /// Placed in the tertiary group of its subcategory.
        /// </summary>
        public override GH_Exposure Exposure { get { return GH_Exposure.tertiary; } }
        protected override System.Drawing.Bitmap Icon
        {
            get { return Properties.Resources.Make2DEquirectangular; }
        }

        public override Guid ComponentGuid
        {
            // Fixed identity that saved definitions use to find this component, so it must stay
            // unchanged.
            get { return new Guid("64C2F669-F61E-45E8-B5F8-2B2E744725A6"); }
        }

        // =====================================================================
        // === Nested helper classes ===========================================
        // =====================================================================

        /// <summary>Snapshot of the viewport in the active view so it can be restored
        /// after the temporary viewports are closed.</summary>
        private sealed class ViewportSnapshot
        {
            /// <summary>
            /// The view is identified by its main viewport Id, so it can be found again after other
            /// views were added or closed.
            /// </summary>
            private readonly Guid _viewportId;
            private readonly ViewportInfo _projection;
            private readonly bool _maximized;
            private readonly bool _floating;
            private readonly System.Drawing.Size _size;

            /// <summary>
            /// Records the view's main viewport Id and projection, its maximised and floating
            /// state, and its size.
            /// </summary>
            private ViewportSnapshot(RhinoView view)
            {
                _viewportId = view.MainViewport.Id;
                _projection = new ViewportInfo(view.MainViewport);
                _maximized = view.Maximized;
                _floating = view.Floating;
                _size = view.Size;
            }

            /// <summary>
            /// Returns null when there is no active view; the caller restores through ?. then.
            /// </summary>
            public static ViewportSnapshot Capture(RhinoDoc doc)
            {
                RhinoView active = doc.Views.ActiveView;
                return active == null ? null : new ViewportSnapshot(active);
            }

            public void Restore(RhinoDoc doc)
            {
                // Guid.Empty means there is no usable id, so nothing is restored.
                if (_viewportId == Guid.Empty)
                    return;

                RhinoView view = null;
                // Searches the document's views for the captured viewport; if that view has since
                // been closed, nothing is restored.
                foreach (RhinoView candidate in doc.Views)
                {
                    if (candidate.MainViewport.Id == _viewportId)
                    {
                        view = candidate;
                        break;
                    }
                }

                if (view == null)
                    return;

                // Size and floating state are applied while the view is not maximised, then it is
                // maximised again if it was before.
                if (view.Maximized)
                    view.Maximized = false;
                view.Size = _size;
                view.Floating = _floating;
                view.MainViewport.SetViewProjection(_projection, false);
                if (_maximized)
                    view.Maximized = true;

                // Makes the view active again and redraws it.
                doc.Views.ActiveView = view;
                view.Redraw();
            }
        }

        /// <summary>All per-face data for one cube-map face.</summary>
        private struct FaceDesc
        {
            /// <summary>
            /// Used in view names and messages; "up" and "down" also trigger the extra redraw in
            /// SolveWithHidden.
            /// </summary>
            public string Label;
            public Vector3d LookDir;    // camera direction and target offset
            public Vector3d UpVec;      // camera up axis
            // Map face coordinates (x, y) to cube-space components: base + u*x + v*y.
            public double xa_base, xa_u, xa_v;   // X-component
            public double ya_base, ya_u, ya_v;   // Y-component
            public double za_base, za_u, za_v;   // Z-component
        }
    }
}
