/*
 * Projects Grasshopper geometry into a stereographic tiny-planet disc around a camera origin,
 * drawn on a square frame placed one radius ahead along the forward vector. SolveInstance first
 * makes the camera axes orthonormal and outputs the frame and preview. It then takes one of two
 * paths: it samples each curve, edge or point directly through the spherical projection, or, when
 * hidden lines are requested, it runs Rhino's hidden-line drawing in six temporary perspective
 * views facing the cube directions and maps each face's result onto the same disc. Both paths join
 * fragments per source object before output. With Automatic off, ExpireSolution sets
 * AwaitingTrigger, and the solve stops after the frame until the menu toggle raises
 * ComputeOverride.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Color = System.Drawing.Color;
using GrasshopperDataTree = Grasshopper.DataTree<Grasshopper.Kernel.Types.IGH_GeometricGoo>;
using ViewportInfo = Rhino.DocObjects.ViewportInfo;

namespace StreetDataInsight
{
    public class Make2DTinyPlanet : GH_Component
    {
        // ─────────────────────────────────────────────────────────
        //  STEREOGRAPHIC MESH-DIVISION CONSTANTS
        // ─────────────────────────────────────────────────────────

        private const double MAX_ANGULAR_STEP = 2.0 * Math.PI / 32.0; // = 0.19634…
        /// <summary>
        /// Bounds on the per-segment sample count in CollectCurve: the count is ceil(largest
        /// angular change / MAX_ANGULAR_STEP) + 2, clamped into [MIN_DIVS, MAX_DIVS]. For example a
        /// 0.5 rad change gives ceil(2.55) + 2 = 5, which is then raised to 20.
        /// </summary>
        private const int MIN_DIVS = 20;
        private const int MAX_DIVS = 128;

        // ─────────────────────────────────────────────────────────
        //  MAKE2D VIEWPORT CONSTANTS
        // ─────────────────────────────────────────────────────────

        private const double LENS_MM = 12.0;
        private const double TAN_FOV_HALF = 1.0;
        /// <summary>
        /// Distance from the origin to each face camera's target point; AccumulateFaceCurvesStereo
        /// also divides hidden-line output X and Y by it to get face coordinates clamped to [-1,
        /// 1].
        /// </summary>
        private const double TARGET_DIST = 1e3;
        private const bool TANGENT_EDGES = true;
        private const bool TANGENT_SEAMS = true;
        /// <summary>
        /// Each joined face curve is resampled at SEG_PER_CURVE + 1 evenly spaced parameters (51)
        /// before being mapped to the disc, so curved stereographic images are approximated by
        /// polylines of up to 50 segments.
        /// </summary>
        private const int SEG_PER_CURVE = 50;
        /// <summary>
        /// Square window edge in pixels for each temporary face view; WIN_DECO is added to both
        /// sides when the view is created, giving a 1028 by 1028 rectangle.
        /// </summary>
        private const int FACE_SIZE = 1024;
        private const int WIN_DECO = 4;

        // ══════════════════════════════════════════════════════════════════
        //  COMPONENT SETUP
        // ══════════════════════════════════════════════════════════════════

        public bool AutoCompute { get; set; }
        /// <summary>
        /// Raised by AutomaticClicked to force one full computation in manual mode;
        /// AfterSolveInstance clears it after every solve.
        /// </summary>
        public bool ComputeOverride { get; set; }
        /// <summary>
        /// Set whenever the solution expires while Automatic is off, and cleared when a solve
        /// actually runs or finds no geometry; while it is set in manual mode, SolveInstance
        /// returns after outputting only the frame.
        /// </summary>
        public bool AwaitingTrigger { get; private set; }
        /// <summary>
        /// Preview state written by SetPreview on every solve that passes input validation; the
        /// Unset frame makes DrawViewportWires draw nothing before the first such solve.
        /// </summary>
        private Point3d _previewOrigin = Point3d.Unset;
        private Rectangle3d _previewFrame = Rectangle3d.Unset;
        private Circle _previewCircle = Circle.Unset;

        public Make2DTinyPlanet()
            : base("Make2D | Tiny Planet", "Tiny Planet",
                "Create a stereographic (tiny planet / rabbit hole) projection from geometry. "
                + "Optionally computes visible/hidden classification via a 6-face cubemap Make2D pipeline.",
                "StreetDataInsight", "06 | Projection")
        {
        }

        public override void CreateAttributes()
        {
            m_attributes = new Make2D_Attributes(this);
        }

        /// <summary>
        /// Runs on every expiry, including input changes; in manual mode it marks that a fresh
        /// result is pending before the base class schedules the solve.
        /// </summary>
        public override void ExpireSolution(bool recompute)
        {
            if (!AutoCompute)
                AwaitingTrigger = true;
            base.ExpireSolution(recompute);
        }

        /// <summary>
        /// Clearing here limits an override to the single solve it was raised for.
        /// </summary>
        protected override void AfterSolveInstance()
        {
            ComputeOverride = false;
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "Geo",
                "Geometry to include (Curves, Breps, Surfaces, Meshes and Points).",
                GH_ParamAccess.list);
            pManager.AddPointParameter("Origin", "O",
                "Camera origin point.", GH_ParamAccess.item, new Point3d(0.0, 0.0, 0.0));
            pManager.AddVectorParameter("Forward", "Fwd",
                "Camera forward direction.", GH_ParamAccess.item, new Vector3d(0.0, 1.0, 0.0));
            pManager.AddVectorParameter("Up", "Up",
                "Camera up vector.", GH_ParamAccess.item, new Vector3d(0.0, 0.0, 1.0));
            pManager.AddNumberParameter("Radius", "Rad",
                "Radius of the projection disc.", GH_ParamAccess.item, 4.0);
            pManager.AddBooleanParameter("HiddenLine", "HidLn",
                "Whether or not to compute visible/hidden classification.",
                GH_ParamAccess.item, false);
            // Only Geometry is optional; an empty or missing list is handled in SolveInstance by
            // emitting the frame and empty trees.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output positions matter: both solve paths set 1 to 3 as visible curves, source
            // indices and type strings and 4 to 6 as the hidden ones, while 0 is set in
            // SolveInstance.
            pManager.AddRectangleParameter("Bound", "Bnd",
                "Square 1:1 output frame.", GH_ParamAccess.item);
            pManager.AddGeometryParameter("Visible", "V",
                "Visible geometry.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("VisibleIndex", "V",
                "For each visible geometry, index of source object.", GH_ParamAccess.tree);
            pManager.AddTextParameter("VisibleType", "Vt",
                "For each visible geometry, type description.", GH_ParamAccess.tree);
            pManager.AddGeometryParameter("Hidden", "H",
                "Hidden geometry.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("HiddenIndex", "Hi",
                "For each hidden geometry, index of source object.", GH_ParamAccess.tree);
            pManager.AddTextParameter("HiddenType", "Ht",
                "For each hidden geometry, type description.", GH_ParamAccess.tree);
        }

        // ══════════════════════════════════════════════════════════════════
        //  SOLVE ENTRY POINT
        // ══════════════════════════════════════════════════════════════════

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Defaults repeat the registered input defaults, so a failed GetData leaves the same
            // values the parameters would supply.
            List<IGH_GeometricGoo> geometryItems = new List<IGH_GeometricGoo>();
            Point3d origin = new Point3d(0.0, 0.0, 0.0);
            Vector3d fwd = new Vector3d(0.0, 1.0, 0.0);
            Vector3d camUp = new Vector3d(0.0, 0.0, 1.0);
            double radius = 4.0;
            bool computeHidden = false;

            DA.GetDataList(0, geometryItems);
            DA.GetData(1, ref origin);
            DA.GetData(2, ref fwd);
            DA.GetData(3, ref camUp);
            DA.GetData(4, ref radius);
            DA.GetData(5, ref computeHidden);

            // Lengths under 1e-10 are treated as zero; without this check Unitize would leave a
            // zero vector and the basis below would collapse.
            if (fwd.Length < 1e-10 || camUp.Length < 1e-10)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Direction and Up must be non-zero vectors.");
                return;
            }

            fwd.Unitize();
            camUp.Unitize();

            // The basis is built by cross products: right = fwd × up, then up is recomputed as
            // right × fwd so it is exactly perpendicular to fwd. For fwd (0,1,0) and up (0,1,1),
            // right becomes (1,0,0) after unitizing and up becomes (0,0,1).
            Vector3d right = Vector3d.CrossProduct(fwd, camUp);
            // A zero cross product means up lies along fwd, so no right direction exists.
            if (right.Length < 1e-10)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    "Direction and Up are parallel.");
                return;
            }

            right.Unitize();
            camUp = Vector3d.CrossProduct(right, fwd);
            camUp.Unitize();

            // upPlane (X = right, Y = up) is the frame for ToPolar; its normal right × up equals
            // -fwd, which ToPolar negates, so elevation is measured toward fwd. outputPlane has
            // the same axes but sits one radius ahead, and the frame and disc both span ±radius on
            // it.
            Plane upPlane = new Plane(origin, right, camUp);
            Plane outputPlane = new Plane(origin + fwd * radius, right, camUp);

            Rectangle3d outputRect = new Rectangle3d(
                outputPlane,
                new Interval(-radius, radius),
                new Interval(-radius, radius));

            Circle outputDisc = new Circle(outputPlane, radius);

            // The frame and preview are set before the empty-input and trigger checks, so the
            // Bound output and viewport preview update even when no projection runs.
            DA.SetData(0, outputRect);
            SetPreview(origin, outputRect, outputDisc);

            // With nothing to project there is no expensive step to defer, so the pending trigger
            // is cleared and all six curve outputs are set to empty trees.
            if (geometryItems == null || geometryItems.Count == 0)
            {
                AwaitingTrigger = false;
                DA.SetDataTree(1, new GrasshopperDataTree());
                DA.SetDataTree(2, new DataTree<int>());
                DA.SetDataTree(3, new DataTree<string>());
                DA.SetDataTree(4, new GrasshopperDataTree());
                DA.SetDataTree(5, new DataTree<int>());
                DA.SetDataTree(6, new DataTree<string>());
                return;
            }

            // Manual mode with a pending change: return now, leaving outputs 1 to 6 unset in this
            // solve, until the menu raises ComputeOverride or Automatic is switched on.
            if (!AutoCompute && !ComputeOverride && AwaitingTrigger)
                return;

            AwaitingTrigger = false;

            // The fast path needs only the planes; the hidden-line path also needs the separate
            // axes to aim the six face cameras.
            if (!computeHidden)
            {
                SolveNoHidden(DA, geometryItems, upPlane, outputPlane, radius);
                return;
            }

            SolveWithHidden(DA, geometryItems, origin, fwd, right, camUp,
                outputPlane, radius);
        }

        // ══════════════════════════════════════════════════════════════════
        //  FAST PATH: NO HIDDEN LINES - stereographic mesh division
        // ══════════════════════════════════════════════════════════════════

        private void SolveNoHidden(IGH_DataAccess DA,
            List<IGH_GeometricGoo> geometryItems,
            Plane upPlane, Plane outputPlane, double size)
        {
            // projTree collects one polyline per unbroken projected run at path {item, run
            // counter}; segCounter keeps counting across all items, so it only makes paths unique
            // and is not a per-item position.
            DataTree<IGH_GeometricGoo> projTree = new DataTree<IGH_GeometricGoo>();
            DataTree<int> idxTree = new DataTree<int>();
            int segCounter = 0;
            int itemIdx = 0;

            foreach (IGH_GeometricGoo rawGoo in geometryItems)
            {
                // Null items still consume an index, so itemIdx always matches the position in the
                // input list.
                if (rawGoo == null)
                {
                    itemIdx++;
                    continue;
                }

                if (rawGoo is GH_Point gh_pt)
                {
                    // A point yields at most one projected point at path {item, 0}; a point at the
                    // origin or almost exactly behind it along fwd is dropped.
                    if (gh_pt.Value != Point3d.Unset &&
                        TryProjectPoint(gh_pt.Value, upPlane, size, outputPlane, out Point3d projPt))
                    {
                        GH_Path path = new GH_Path(itemIdx, 0);
                        projTree.Add(new GH_Point(projPt), path);
                        idxTree.Add(itemIdx, path);
                    }
                }
                else if (rawGoo is GH_Curve gh_c && gh_c.Value != null)
                {
                    segCounter = CollectCurve(gh_c.Value, itemIdx,
                        upPlane, outputPlane, size, projTree, idxTree, segCounter);
                }
                else if (rawGoo is GH_Brep gh_b && gh_b.Value != null)
                {
                    // Breps and surfaces contribute only their edge curves, and meshes only their
                    // topology edges, each sent through CollectCurve as a separate curve; faces
                    // themselves are not projected.
                    foreach (BrepEdge edge in gh_b.Value.Edges)
                    {
                        segCounter = CollectCurve(edge.DuplicateCurve(), itemIdx,
                            upPlane, outputPlane, size, projTree, idxTree, segCounter);
                    }
                }
                else if (rawGoo is GH_Surface gh_s && gh_s.Value != null)
                {
                    foreach (BrepEdge edge in gh_s.Value.Edges)
                    {
                        segCounter = CollectCurve(edge.DuplicateCurve(), itemIdx,
                            upPlane, outputPlane, size, projTree, idxTree, segCounter);
                    }
                }
                else if (rawGoo is GH_Mesh gh_m && gh_m.Value != null)
                {
                    // Topology edges list each mesh edge once, so an edge shared by two faces
                    // becomes a single line.
                    MeshTopologyEdgeList topoEdges = gh_m.Value.TopologyEdges;
                    for (int ei = 0; ei < topoEdges.Count; ei++)
                    {
                        segCounter = CollectCurve(
                            new LineCurve(topoEdges.EdgeLine(ei)),
                            itemIdx, upPlane, outputPlane, size,
                            projTree, idxTree, segCounter);
                    }
                }

                itemIdx++;
            }

            // Joining uses the document's absolute tolerance, falling back to 1e-3 when no Rhino
            // document is active.
            double tol = RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 1e-3;

            DataTree<IGH_GeometricGoo> joinedCurves = new DataTree<IGH_GeometricGoo>();
            DataTree<int> joinedIdx = new DataTree<int>();
            DataTree<string> joinedTypes = new DataTree<string>();

            // Projected runs are regrouped by source item, the first path index, so fragments from
            // all segments of one item can be joined together. pointItemMap holds one entry per
            // item, which suffices because a point item adds a single point.
            Dictionary<int, List<Curve>> curveItemMap = new Dictionary<int, List<Curve>>();
            Dictionary<int, GH_Point> pointItemMap = new Dictionary<int, GH_Point>();

            foreach (GH_Path path in projTree.Paths)
            {
                int srcIdx = path.Indices[0];
                foreach (IGH_GeometricGoo goo in projTree.Branch(path))
                {
                    if (goo is GH_Curve gh_crv && gh_crv.Value != null)
                    {
                        if (!curveItemMap.TryGetValue(srcIdx, out List<Curve> crvList))
                        {
                            crvList = new List<Curve>();
                            curveItemMap[srcIdx] = crvList;
                        }

                        crvList.Add(gh_crv.Value);
                    }
                    else if (goo is GH_Point gh_pt2)
                    {
                        pointItemMap[srcIdx] = gh_pt2;
                    }
                }
            }

            // Points are emitted first, each at path {item, 0}; the fast path never classifies
            // lines, so every output here is typed Wire.
            foreach (KeyValuePair<int, GH_Point> kv in pointItemMap)
            {
                GH_Path jp = new GH_Path(kv.Key, 0);
                joinedCurves.Add(kv.Value, jp);
                joinedIdx.Add(kv.Key, jp);
                joinedTypes.Add("Wire", jp);
            }

            foreach (KeyValuePair<int, List<Curve>> kv in curveItemMap)
            {
                int srcIdx = kv.Key;
                List<Curve> fragments = kv.Value;

                Curve[] joined;
                try
                {
                    // Curve.JoinCurves runs with preserveDirection true; if it throws or returns
                    // nothing the unjoined fragments are output instead, so a join failure never
                    // drops geometry.
                    joined = Curve.JoinCurves(fragments, tol, true);
                }
                catch
                {
                    joined = fragments.ToArray();
                }

                if (joined == null || joined.Length == 0)
                    joined = fragments.ToArray();

                int joinedCounter = 0;
                foreach (Curve joinedCurve in joined)
                {
                    // Each joined curve goes through SimplifyCurve twice, the second pass working
                    // on the first pass's result, and is numbered {item, k} in join order.
                    Curve simplified = SimplifyCurve(joinedCurve, tol) ?? joinedCurve;
                    simplified = SimplifyCurve(simplified, tol) ?? simplified;

                    GH_Path jp = new GH_Path(srcIdx, joinedCounter++);
                    joinedCurves.Add(new GH_Curve(simplified), jp);
                    joinedIdx.Add(srcIdx, jp);
                    joinedTypes.Add("Wire", jp);
                }
            }

            DA.SetDataTree(1, joinedCurves);
            DA.SetDataTree(2, joinedIdx);
            DA.SetDataTree(3, joinedTypes);
            // The fast path has no hidden classification, so the hidden outputs are always empty
            // trees.
            DA.SetDataTree(4, new GrasshopperDataTree());
            DA.SetDataTree(5, new DataTree<int>());
            DA.SetDataTree(6, new DataTree<string>());
        }

        // ══════════════════════════════════════════════════════════════════
        //  HIDDEN-LINE PATH: Make2D cubemap pipeline + stereographic output
        // ══════════════════════════════════════════════════════════════════

        private void SolveWithHidden(IGH_DataAccess DA,
            List<IGH_GeometricGoo> geometryItems,
            Point3d origin, Vector3d fwd, Vector3d right, Vector3d camUp,
            Plane outputPlane, double size)
        {
            // Items that are null or that GH_Convert cannot turn into Rhino geometry are skipped,
            // so positions in nativeGeo, which later become the source index, count only converted
            // items.
            List<GeometryBase> nativeGeo = new List<GeometryBase>();
            foreach (IGH_GeometricGoo goo in geometryItems)
            {
                if (goo == null) continue;
                GeometryBase geo = GH_Convert.ToGeometryBase(goo);
                if (geo != null) nativeGeo.Add(geo);
            }

            if (nativeGeo.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "No valid geometry after conversion.");
                return;
            }

            FaceDesc[] faces = BuildFaceDescs(fwd, right, camUp);

            List<Curve> rawVisibleCrvs = new List<Curve>();
            List<int> rawVisibleIdx = new List<int>();
            List<string> rawVisibleType = new List<string>();

            List<Curve> rawHiddenCrvs = new List<Curve>();
            List<int> rawHiddenIdx = new List<int>();
            List<string> rawHiddenType = new List<string>();

            // The active view is captured before any temporary view is added and restored in the
            // outer finally, after every face has been processed or an exception has left the
            // loop.
            RhinoDoc rhinoDoc = RhinoDoc.ActiveDoc;
            ViewportSnapshot savedViewSnapshot = ViewportSnapshot.Capture(rhinoDoc);
            try
            {
                for (int fi = 0; fi < faces.Length; fi++)
                {
                    FaceDesc fd = faces[fi];
                    RhinoView viewToClose = null;
                    try
                    {
                        // The label plus the first six hex characters of a new GUID gives each
                        // temporary view a distinct name.
                        string vpName = "Make2DTinyPlanet_" + fd.Label + "_"
                                        + Guid.NewGuid().ToString("N")[..6];
                        Rectangle wSz = new Rectangle(0, 0, FACE_SIZE + WIN_DECO, FACE_SIZE + WIN_DECO);

                        viewToClose =
                            rhinoDoc.Views.Add(vpName, DefinedViewportProjection.Perspective, wSz, false);
                        if (viewToClose == null)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                "Could not create temp viewport for face '" + fd.Label + "'.");
                            continue;
                        }

                        // SetCameraLocations takes the target first, so the camera sits at the
                        // origin looking TARGET_DIST along the face direction, with a 12 mm lens
                        // on a square view.
                        RhinoViewport camView = viewToClose.MainViewport;
                        Point3d camPos = origin + fd.LookDir * TARGET_DIST;
                        camView.Camera35mmLensLength = LENS_MM;
                        camView.SetCameraLocations(camPos, origin);
                        camView.CameraUp = fd.UpVec;
                        // The view is redrawn and pending application work processed before the
                        // camera is read back; the up and down faces get a second round before the
                        // direction check below.
                        viewToClose.Redraw();
                        RhinoApp.Wait();

                        if (fd.Label == "up" || fd.Label == "down")
                        {
                            viewToClose.Redraw();
                            RhinoApp.Wait();
                        }

                        // Faces whose camera direction ends up more than about 2.6 degrees from
                        // LookDir (dot product under 0.999) are skipped with a warning rather than
                        // mapped with the wrong face coefficients.
                        Vector3d cd = camView.CameraDirection;
                        cd.Unitize();
                        Vector3d ld = fd.LookDir;
                        ld.Unitize();
                        if (cd * ld < 0.999)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                "Viewport camera did not reach expected orientation for face '"
                                + fd.Label + "' — skipping.");
                            continue;
                        }

                        // The hidden-line computation takes the viewport projection from a
                        // ViewInfo copy of the face camera; each geometry is added with its
                        // nativeGeo position, which comes back as the source object's Tag.
                        ViewportInfo viewport = new ViewInfo(camView).Viewport;
                        HiddenLineDrawingParameters hp = new HiddenLineDrawingParameters
                        {
                            AbsoluteTolerance = rhinoDoc.ModelAbsoluteTolerance,
                            IncludeTangentEdges = TANGENT_EDGES,
                            IncludeTangentSeams = TANGENT_SEAMS,
                            Flatten = false
                        };
                        hp.SetViewport(viewport);
                        for (int gi = 0; gi < nativeGeo.Count; gi++)
                            hp.AddGeometry(nativeGeo[gi], gi);

                        HiddenLineDrawing hld = HiddenLineDrawing.Compute(hp, true);
                        if (hld == null)
                        {
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                                "Make2D failed for face '" + fd.Label + "'.");
                            continue;
                        }

                        Dictionary<HiddenLineDrawingObjectCurve, (List<Curve>, int, string)> groupedVisible =
                            new Dictionary<HiddenLineDrawingObjectCurve, (List<Curve>, int, string)>();
                        Dictionary<HiddenLineDrawingObjectCurve, (List<Curve>, int, string)> groupedHidden =
                            new Dictionary<HiddenLineDrawingObjectCurve, (List<Curve>, int, string)>();

                        // Segments with a negative index or the default visibility value, and
                        // intersection-edge segments, are dropped; the rest are grouped by parent
                        // curve so pieces of one curve can be rejoined before mapping.
                        foreach (HiddenLineDrawingSegment seg in hld.Segments)
                        {
                            if (seg.Index < 0) continue;
                            if (seg.SegmentVisibility == default(HiddenLineDrawingSegment.Visibility)) continue;

                            SilhouetteType silType = seg.ParentCurve.SilhouetteType;
                            HiddenLineDrawingSegment.Visibility vis = seg.SegmentVisibility;

                            if (silType.HasFlag(SilhouetteType.IntersectionEdge)) continue;

                            Curve crv = seg.CurveGeometry?.DuplicateCurve();
                            if (crv == null) continue;

                            // -1 marks a segment whose parent curve has no source object.
                            int srcIdx = -1;
                            HiddenLineDrawingObject src = seg.ParentCurve.SourceObject;
                            if (src != null)
                                srcIdx = (int)src.Tag;

                            // Type tags are added in a fixed order and joined with commas, so a
                            // clipped crease segment becomes "Crease, Clipped"; a segment with no
                            // matching flag is typed "Wire".
                            List<string> typeTags = new List<string>();
                            if (seg.IsSceneSilhouette) typeTags.Add("Silhouette");
                            if (silType.HasFlag(SilhouetteType.Boundary)) typeTags.Add("Boundary");
                            if (silType.HasFlag(SilhouetteType.Crease) ||
                                silType.HasFlag(SilhouetteType.SmoothCrease)) typeTags.Add("Crease");
                            if (silType.HasFlag(SilhouetteType.Tangent) ||
                                silType.HasFlag(SilhouetteType.SmoothTangent)) typeTags.Add("Tangent");
                            if (silType.HasFlag(SilhouetteType.Seam)) typeTags.Add("Seam");
                            if (vis.HasFlag(HiddenLineDrawingSegment.Visibility.Clipped)) typeTags.Add("Clipped");
                            if (typeTags.Count == 0) typeTags.Add("Wire");

                            string typeStr = string.Join(", ", typeTags.ToArray());

                            // Segments that are exactly Visible or carry the Clipped flag go to
                            // the visible group; every other visibility goes to hidden.
                            Dictionary<HiddenLineDrawingObjectCurve, (List<Curve>, int, string)> targetDict =
                                vis == HiddenLineDrawingSegment.Visibility.Visible ||
                                vis.HasFlag(HiddenLineDrawingSegment.Visibility.Clipped)
                                    ? groupedVisible
                                    : groupedHidden;

                            // The group's source index and type string come from the first segment
                            // seen for that parent curve; later segments only add curves. The
                            // tuple is a copy, but its list is shared, so adding to entry.Item1
                            // updates the stored group.
                            if (!targetDict.TryGetValue(seg.ParentCurve, out (List<Curve>, int, string) entry))
                            {
                                entry = (new List<Curve>(), srcIdx, typeStr);
                                targetDict[seg.ParentCurve] = entry;
                            }

                            entry.Item1.Add(crv);
                        }

                        // Per-face joining uses 100 times the model tolerance, for example 0.1 for
                        // a tolerance of 0.001, while the final join after mapping uses the plain
                        // tolerance.
                        double joinTol = rhinoDoc.ModelAbsoluteTolerance * 100.0;

                        ProcessGrouped(groupedVisible, joinTol,
                            out List<Curve> visCrvs, out List<int> visIdx, out List<string> visType);
                        ProcessGrouped(groupedHidden, joinTol,
                            out List<Curve> hidCrvs, out List<int> hidIdx, out List<string> hidType);

                        // Visible and hidden curves of this face are mapped separately into the
                        // raw lists, which accumulate across all six faces.
                        AccumulateFaceCurvesStereo(visCrvs, visIdx, visType, fd,
                            SEG_PER_CURVE, size, outputPlane,
                            rawVisibleCrvs, rawVisibleIdx, rawVisibleType);

                        AccumulateFaceCurvesStereo(hidCrvs, hidIdx, hidType, fd,
                            SEG_PER_CURVE, size, outputPlane,
                            rawHiddenCrvs, rawHiddenIdx, rawHiddenType);

                        continue;
                    }
                    catch (Exception ex)
                    {
                        // An exception in one face is reported as an error and the loop moves on;
                        // the finally still closes that face's temporary view.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                            "Make2D failed for face '" + fd.Label + "': " + ex.Message);
                    }
                    finally
                    {
                        if (viewToClose != null)
                        {
                            try
                            {
                                // Pending work is processed before closing, and any failure while
                                // closing is ignored so the remaining faces still run.
                                RhinoApp.Wait();
                                viewToClose.Close();
                            }
                            catch
                            {
                                /* best-effort */
                            }
                        }
                    }
                }
            }
            finally
            {
                savedViewSnapshot?.Restore(rhinoDoc);
            }

            // The final join runs over curves from all faces together, so pieces split at
            // cube-face boundaries can reconnect.
            double joinTol2 = rhinoDoc.ModelAbsoluteTolerance;
            GH_Structure<IGH_GeometricGoo> visTree = new GH_Structure<IGH_GeometricGoo>();
            GH_Structure<GH_Integer> visIdxGH = new GH_Structure<GH_Integer>();
            GH_Structure<GH_String> visTypeGH = new GH_Structure<GH_String>();

            GH_Structure<IGH_GeometricGoo> hidTree = new GH_Structure<IGH_GeometricGoo>();
            GH_Structure<GH_Integer> hidIdxGH = new GH_Structure<GH_Integer>();
            GH_Structure<GH_String> hidTypeGH = new GH_Structure<GH_String>();

            EmitJoinedCurvesStereo(rawVisibleCrvs, rawVisibleIdx, rawVisibleType, joinTol2,
                visTree, visIdxGH, visTypeGH);
            EmitJoinedCurvesStereo(rawHiddenCrvs, rawHiddenIdx, rawHiddenType, joinTol2,
                hidTree, hidIdxGH, hidTypeGH);

            DA.SetDataTree(1, visTree);
            DA.SetDataTree(2, visIdxGH);
            DA.SetDataTree(3, visTypeGH);
            DA.SetDataTree(4, hidTree);
            DA.SetDataTree(5, hidIdxGH);
            DA.SetDataTree(6, hidTypeGH);
        }

        // ══════════════════════════════════════════════════════════════════
        //  MESH-DIVISION STEREOGRAPHIC HELPERS
        // ══════════════════════════════════════════════════════════════════

        private static int CollectCurve(
            Curve curve,
            int itemIndex,
            Plane upPlane,
            Plane outputPlane,
            double size,
            DataTree<IGH_GeometricGoo> projTree,
            DataTree<int> idxTree,
            int segCounterStart)
        {
            // Splits the curve into straight or smooth segments, samples each segment evenly in
            // parameter, projects every sample, and starts a new polyline wherever a sample cannot
            // be projected. The running counter is captured by the lambda and local function,
            // advanced once per stored run, and returned so the caller continues the numbering.
            int segCounter = segCounterStart;

            CurveSegments(curve, true, seg3D =>
            {
                if (seg3D == null || !seg3D.IsValid) return;

                ToPolar(seg3D.PointAtStart, upPlane,
                    out double startPhi, out double startTheta, out double startRadius);
                ToPolar(seg3D.PointAtEnd, upPlane,
                    out double endPhi, out double endTheta, out double endRadius);

                // Segments with an endpoint at the camera origin keep MIN_DIVS. Otherwise the
                // count follows the largest of the azimuth change between endpoints (wrapped to at
                // most π), the elevation change, and how far the midpoint's azimuth lies from the
                // endpoints' average. Azimuths 0.1 and 6.2 wrap to about 0.18 rad.
                int divs = MIN_DIVS;
                if (startRadius > 1e-32 && endRadius > 1e-32)
                {
                    ToPolar(seg3D.PointAt(seg3D.Domain.Mid), upPlane,
                        out double midPhi, out _, out double midRadius);

                    double dTheta = Math.Abs(endPhi - startPhi);
                    if (dTheta > Math.PI) dTheta = 2.0 * Math.PI - dTheta;

                    double dTheta2D = Math.Abs(endTheta - startTheta);

                    double dPhiMid = Math.Abs(midPhi - (startPhi + endPhi) * 0.5);
                    if (dPhiMid > Math.PI) dPhiMid = 2.0 * Math.PI - dPhiMid;

                    double maxAngDelta = Math.Max(dTheta, Math.Max(dTheta2D, dPhiMid));
                    divs = Math.Max(MIN_DIVS,
                        Math.Min(MAX_DIVS, (int)Math.Ceiling(maxAngDelta / MAX_ANGULAR_STEP) + 2));
                }

                Interval dom = seg3D.Domain;
                double t0 = dom.Min;
                double dt = 1.0 / divs;

                List<Point3d> runPts = new List<Point3d>(divs + 1);

                void FlushRun()
                {
                    if (runPts.Count < 2) return;

                    GH_Path path = new GH_Path(itemIndex, segCounter++);
                    projTree.Add(new GH_Curve(new PolylineCurve(runPts)), path);
                    idxTree.Add(itemIndex, path);
                }

                // With 20 divisions, 21 samples run from Domain.Min to Domain.Max inclusive. If
                // sample 10 fails, samples 0 to 9 become one polyline and 11 to 20 another; a run
                // with fewer than two points is discarded.
                for (int i = 0; i <= divs; i++)
                {
                    double t = t0 + dom.Length * (i * dt);
                    Point3d pHome = seg3D.PointAt(t);

                    if (TryProjectPoint(pHome, upPlane, size, outputPlane, out Point3d pProj))
                    {
                        runPts.Add(pProj);
                    }
                    else
                    {
                        FlushRun();
                        runPts = new List<Point3d>(divs + 1);
                    }
                }

                FlushRun();
            });

            return segCounter;
        }

        /// <summary>
        /// Stereographic projection centred on fwd: the disc distance is size × cos θ / (1 + sin
        /// θ), with θ the elevation toward fwd, and the azimuth is kept. θ = π/2 lands at the disc
        /// centre, θ = 0 on the circle of radius size, and θ = -π/4 at about 2.414 × size. Only the
        /// origin and directions within about 1.4e-5 rad of straight behind, where the denominator
        /// drops under 1e-10, are rejected.
        /// </summary>
        private static bool TryProjectPoint(
            Point3d point,
            Plane upPlane,
            double size,
            Plane outputPlane,
            out Point3d projected)
        {
            projected = Point3d.Unset;

            ToPolar(point, upPlane, out double phi, out double theta, out double radius);
            if (radius < 1e-32) return false;

            double cosTheta = Math.Cos(theta);
            double denom = 1.0 + Math.Sin(theta);
            if (Math.Abs(denom) < 1e-10) return false;

            double scale = cosTheta / denom;
            double px = scale * Math.Cos(phi) * size;
            double py = scale * Math.Sin(phi) * size;

            projected = outputPlane.PointAt(px, py);
            return true;
        }

        /// <summary>
        /// Returns the azimuth phi in [0, 2π) from the plane's X axis toward Y, the elevation theta
        /// in [-π/2, π/2] toward the negated plane normal, and the distance from the plane origin.
        /// A point 2 units along the negated normal gives theta = π/2 and radius 2; at the origin
        /// all three are 0.
        /// </summary>
        private static void ToPolar(
            Point3d point, Plane system,
            out double phi, out double theta, out double radius)
        {
            Vector3d vec = point - system.Origin;
            double x = vec * system.XAxis;
            double y = vec * system.YAxis;
            double z = -(vec * system.ZAxis);

            double p = Math.Sqrt(x * x + y * y);
            radius = Math.Sqrt(x * x + y * y + z * z);

            if (radius < 1e-32)
            {
                phi = 0.0;
                theta = 0.0;
                return;
            }

            phi = Math.Atan2(y, x);
            if (phi < 0.0) phi += 2.0 * Math.PI;

            theta = Math.Atan2(z, p);
        }

        /// <summary>
        /// Breaks a curve into pieces for sampling: polycurves are flattened and each piece handled
        /// recursively, polylines, whether typed or detected, become one LineCurve per edge, lines
        /// and arcs pass as copies, and anything else is converted to NURBS and cut at its kinks. A
        /// four-point polyline yields three lines. With recursive false, polycurve pieces are
        /// emitted straight from Explode.
        /// </summary>
        private static void CurveSegments(Curve curve, bool recursive, Action<Curve> emit)
        {
            if (curve == null) return;

            if (curve is PolyCurve pc)
            {
                if (recursive) pc.RemoveNesting();
                Curve[] subs = pc.Explode();
                if (subs == null || subs.Length == 0) return;

                if (recursive)
                {
                    foreach (Curve sub in subs)
                        CurveSegments(sub, true, emit);
                }
                else
                {
                    foreach (Curve sub in subs)
                        emit(sub);
                }

                return;
            }

            if (curve is PolylineCurve pl)
            {
                for (int i = 0; i < pl.PointCount - 1; i++)
                    emit(new LineCurve(pl.Point(i), pl.Point(i + 1)));
                return;
            }

            if (curve.TryGetPolyline(out Polyline rhinoPolyline))
            {
                for (int i = 0; i < rhinoPolyline.Count - 1; i++)
                    emit(new LineCurve(rhinoPolyline[i], rhinoPolyline[i + 1]));
                return;
            }

            if (curve is LineCurve || curve is ArcCurve)
            {
                emit(curve.DuplicateCurve());
                return;
            }

            CurveSegmentsNurbs(curve.ToNurbsCurve(), emit);
        }

        /// <summary>
        /// Walks C1 discontinuities from the domain start and trims between consecutive ones, then
        /// trims the remaining tail; on domain [0, 3] with kinks at 1 and 2 this emits [0, 1], [1,
        /// 2] and [2, 3]. Pieces of parameter length up to 1e-16 and invalid trims are skipped, and
        /// if nothing was emitted the whole curve is passed on.
        /// </summary>
        private static void CurveSegmentsNurbs(NurbsCurve nurbs, Action<Curve> emit)
        {
            if (nurbs == null) return;

            double start = nurbs.Domain.Min;
            double end = nurbs.Domain.Max;
            bool emittedAny = false;

            while (nurbs.GetNextDiscontinuity(Continuity.C1_locus_continuous, start, end,
                       out double next))
            {
                Interval inner = new Interval(start, next);
                start = next;

                if (inner.Length < 1e-16) continue;

                Curve sub = nurbs.Trim(inner);
                if (sub == null || !sub.IsValid) continue;

                emit(sub);
                emittedAny = true;
            }

            Interval tail = new Interval(start, end);
            if (tail.Length > 1e-16)
            {
                Curve subTail = nurbs.Trim(tail);
                if (subTail != null && subTail.IsValid)
                {
                    emit(subTail);
                    emittedAny = true;
                }
            }

            if (!emittedAny)
                emit(nurbs);
        }

        // ══════════════════════════════════════════════════════════════════
        //  CUBEMAP FACE PARAMETRISATION
        // ══════════════════════════════════════════════════════════════════

        private FaceDesc[] BuildFaceDescs(Vector3d fwd, Vector3d right, Vector3d camUp)
        {
            // Each face's cube point is base + u × coef_u + v × coef_v per axis, in a cube frame
            // where x is right, y is up and z is forward, so each base term matches LookDir. The
            // front face maps (u, v) to (u, v, 1), whose centre reaches the disc centre; the back
            // face maps to (-u, v, -1), whose centre CubeToStereo rejects. The up and down views
            // use -fwd and fwd as camera up.
            return new[]
            {
                new FaceDesc
                    { Label = "front", LookDir = fwd, UpVec = camUp, xa_base = 0, xa_u = 1, xa_v = 0, ya_base = 0, ya_u = 0, ya_v = 1, za_base = 1, za_u = 0, za_v = 0 },
                new FaceDesc
                    { Label = "back", LookDir = -fwd, UpVec = camUp, xa_base = 0, xa_u = -1, xa_v = 0, ya_base = 0, ya_u = 0, ya_v = 1, za_base = -1, za_u = 0, za_v = 0 },
                new FaceDesc
                    { Label = "right", LookDir = right, UpVec = camUp, xa_base = 1, xa_u = 0, xa_v = 0, ya_base = 0, ya_u = 0, ya_v = 1, za_base = 0, za_u = -1, za_v = 0 },
                new FaceDesc
                    { Label = "left", LookDir = -right, UpVec = camUp, xa_base = -1, xa_u = 0, xa_v = 0, ya_base = 0, ya_u = 0, ya_v = 1, za_base = 0, za_u = 1, za_v = 0 },
                new FaceDesc
                    { Label = "up", LookDir = camUp, UpVec = -fwd, xa_base = 0, xa_u = 1, xa_v = 0, ya_base = 1, ya_u = 0, ya_v = 0, za_base = 0, za_u = 0, za_v = -1 },
                new FaceDesc
                    { Label = "down", LookDir = -camUp, UpVec = fwd, xa_base = 0, xa_u = 1, xa_v = 0, ya_base = -1, ya_u = 0, ya_v = 0, za_base = 0, za_u = 0, za_v = 1 }
            };
        }

        /// <summary>
        /// Camera setup for one cube face plus, per cube axis, the affine coefficients that turn
        /// its normalised view coordinates into a point on the cube surface.
        /// </summary>
        private struct FaceDesc
        {
            public string Label;
            public Vector3d LookDir, UpVec;
            public double xa_base, xa_u, xa_v;
            public double ya_base, ya_u, ya_v;
            public double za_base, za_u, za_v;
        }

        // ══════════════════════════════════════════════════════════════════
        //  PER-FACE CURVE PROCESSING (Make2D hidden-line output)
        // ══════════════════════════════════════════════════════════════════

        private static void ProcessGrouped(
            Dictionary<HiddenLineDrawingObjectCurve, (List<Curve>, int, string)> grouped,
            double joinTol,
            out List<Curve> outCurves,
            out List<int> outIdx,
            out List<string> outType)
        {
            // Joins each parent curve's fragments at the given tolerance and flattens the result
            // into three parallel lists, giving every joined piece its group's source index and
            // type. If joining returns null, the fragments are used unchanged.
            outCurves = new List<Curve>();
            outIdx = new List<int>();
            outType = new List<string>();

            foreach (KeyValuePair<HiddenLineDrawingObjectCurve, (List<Curve>, int, string)> kv in grouped)
            {
                Curve[] joined = Curve.JoinCurves(kv.Value.Item1, joinTol)
                                 ?? kv.Value.Item1.ToArray();

                foreach (Curve c in joined)
                {
                    outCurves.Add(c);
                    outIdx.Add(kv.Value.Item2);
                    outType.Add(kv.Value.Item3);
                }
            }
        }

        /// <summary>
        /// For each curve, 51 evenly spaced points are read from the hidden-line result. Each
        /// point's X and Y are divided by TARGET_DIST and clamped as face coordinates, turned into
        /// a cube point with the face coefficients, and projected by CubeToStereo onto outputPlane.
        /// On the right face, (u, v) = (0, 0) gives cube point (1, 0, 0), which lands on the disc
        /// edge at (size, 0). Rejected samples split the curve into separate runs.
        /// </summary>
        private void AccumulateFaceCurvesStereo(
            List<Curve> faceCurves,
            List<int> faceIdxList,
            List<string> faceTypeList,
            FaceDesc fd,
            int segPerCurve,
            double size,
            Plane outputPlane,
            List<Curve> outCurves,
            List<int> outSrcIdx,
            List<string> outType)
        {
            double dist = TARGET_DIST;
            int pts = Math.Max(segPerCurve, 2) + 1;

            for (int ci = 0; ci < faceCurves.Count; ci++)
            {
                Curve origCrv = faceCurves[ci];
                if (origCrv == null) continue;

                int srcIdxVal = faceIdxList[ci];
                string typeVal = faceTypeList[ci];

                Interval tr = origCrv.Domain;
                double t0 = tr.Min;
                double dt = tr.Length;

                List<Point3d> runPts = new List<Point3d>(pts);

                for (int j = 0; j < pts; j++)
                {
                    // Dividing j by pts - 1 makes the first and last samples fall exactly on the
                    // domain ends.
                    double t = t0 + dt * ((double)j / (pts - 1));
                    Point3d pCV = origCrv.PointAt(t);

                    double cv_x = Clamp(pCV.X / dist, -1.0, 1.0);
                    double cv_y = Clamp(pCV.Y / dist, -1.0, 1.0);

                    double xa = fd.xa_base + fd.xa_u * cv_x + fd.xa_v * cv_y;
                    double ya = fd.ya_base + fd.ya_u * cv_x + fd.ya_v * cv_y;
                    double za = fd.za_base + fd.za_u * cv_x + fd.za_v * cv_y;

                    Point3d pCube = new Point3d(xa, ya, za);

                    if (CubeToStereo(pCube, size, out double outX, out double outY))
                    {
                        runPts.Add(outputPlane.PointAt(outX, outY));
                    }
                    else
                    {
                        FlushStereoRun(runPts, srcIdxVal, typeVal, outCurves, outSrcIdx, outType);
                        runPts = new List<Point3d>(pts);
                    }
                }

                FlushStereoRun(runPts, srcIdxVal, typeVal, outCurves, outSrcIdx, outType);
            }
        }

        /// <summary>
        /// Stores a run only when it has at least two points and BuildPolylineCurve returns a
        /// curve, keeping the three output lists the same length.
        /// </summary>
        private static void FlushStereoRun(
            List<Point3d> runPts,
            int srcIdxVal,
            string typeVal,
            List<Curve> outCurves,
            List<int> outSrcIdx,
            List<string> outType)
        {
            if (runPts.Count < 2) return;
            Curve crv = BuildPolylineCurve(runPts);
            if (crv == null) return;

            outCurves.Add(crv);
            outSrcIdx.Add(srcIdxVal);
            outType.Add(typeVal);
        }

        /// <summary>
        /// Same stereographic formula as TryProjectPoint, with z as the axis: the azimuth comes
        /// from x and y, and the elevation from z against the xy length. Cube point (1, 0, 1) has
        /// elevation π/4 and maps to (0.414 × size, 0). The cube point is not normalised; only its
        /// direction matters.
        /// </summary>
        private static bool CubeToStereo(Point3d pCube, double size, out double outX, out double outY)
        {
            outX = 0.0;
            outY = 0.0;

            double x = pCube.X, y = pCube.Y, z = pCube.Z;
            double proj = Math.Sqrt(x * x + y * y);
            double len = Math.Sqrt(x * x + y * y + z * z);
            if (len < 1e-32) return false;

            double theta = Math.Atan2(y, x);
            if (theta < 0.0) theta += 2.0 * Math.PI;
            double phi = Math.Atan2(z, proj);

            double cos_phi = Math.Cos(phi);
            double denom = 1.0 + Math.Sin(phi);
            if (Math.Abs(denom) < 1e-10) return false;

            double scale = cos_phi / denom;
            outX = scale * Math.Cos(theta) * size;
            outY = scale * Math.Sin(theta) * size;
            return true;
        }

        // ══════════════════════════════════════════════════════════════════
        //  FINAL JOINING OF STEREOGRAPHIC CURVES
        // ══════════════════════════════════════════════════════════════════

        private void EmitJoinedCurvesStereo(
            List<Curve> curves,
            List<int> srcIdxList,
            List<string> typeList,
            double tolerance,
            GH_Structure<IGH_GeometricGoo> outCurves,
            GH_Structure<GH_Integer> outIdx,
            GH_Structure<GH_String> outType)
        {
            // Groups fragments by a "source|type" key such as "3|Crease", joins each group with
            // direction preserved, falls back to the fragments if joining throws or returns
            // nothing, simplifies once, and appends everything to the single path {0}. The three
            // structures therefore stay parallel item by item rather than by branch. An empty
            // input appends nothing.
            if (curves.Count == 0) return;

            Dictionary<string, (List<Curve>, int, string)> grouped =
                new Dictionary<string, (List<Curve>, int, string)>();

            for (int i = 0; i < curves.Count; i++)
            {
                if (curves[i] == null) continue;
                string key = srcIdxList[i] + "|" + typeList[i];
                if (!grouped.TryGetValue(key, out (List<Curve>, int, string) entry))
                {
                    entry = (new List<Curve>(), srcIdxList[i], typeList[i]);
                    grouped[key] = entry;
                }

                entry.Item1.Add(curves[i]);
            }

            GH_Path outPath = new GH_Path(0);

            foreach (KeyValuePair<string, (List<Curve>, int, string)> kv in grouped)
            {
                List<Curve> fragments = kv.Value.Item1;
                int srcIdxVal = kv.Value.Item2;
                string typeVal = kv.Value.Item3;

                Curve[] joined;
                try
                {
                    joined = Curve.JoinCurves(fragments, tolerance, true);
                }
                catch
                {
                    joined = fragments.ToArray();
                }

                if (joined == null || joined.Length == 0)
                    joined = fragments.ToArray();

                foreach (Curve crv in joined)
                {
                    Curve simplified = SimplifyCurve(crv, tolerance) ?? crv;
                    outCurves.Append(new GH_Curve(simplified), outPath);
                    outIdx.Append(new GH_Integer(srcIdxVal), outPath);
                    outType.Append(new GH_String(typeVal), outPath);
                }
            }
        }

        // ══════════════════════════════════════════════════════════════════
        //  PREVIEW HELPERS
        // ══════════════════════════════════════════════════════════════════

        private void SetPreview(Point3d origin, Rectangle3d frame, Circle disc)
        {
            // Only stores the values; DrawViewportWires reads them on the next redraw.
            _previewOrigin = origin;
            _previewFrame = frame;
            _previewCircle = disc;
        }

        /// <summary>
        /// Draws the square frame, the projection disc at double thickness, dotted lines from the
        /// origin to the four frame corners, the origin point, and an arrow from the origin to the
        /// frame centre, one radius along fwd. The selected-wire colour is used when the component
        /// is selected, a fixed RGB colour otherwise.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            if (!_previewFrame.IsValid) return;

            Color col = Attributes.GetTopLevel.Selected
                ? args.WireColour_Selected
                : Color.FromArgb(46, 139, 87);

            DisplayPipeline dp = args.Display;
            Plane pl = _previewFrame.Plane;

            double xMin = _previewFrame.X.Min, xMax = _previewFrame.X.Max;
            double yMin = _previewFrame.Y.Min, yMax = _previewFrame.Y.Max;

            Point3d p0 = pl.PointAt(xMin, yMin);
            Point3d p1 = pl.PointAt(xMax, yMin);
            Point3d p2 = pl.PointAt(xMax, yMax);
            Point3d p3 = pl.PointAt(xMin, yMax);

            dp.DrawLine(p0, p1, col, 1);
            dp.DrawLine(p1, p2, col, 1);
            dp.DrawLine(p2, p3, col, 1);
            dp.DrawLine(p3, p0, col, 1);
            dp.DrawCircle(_previewCircle, col, 2);

            dp.DrawDottedLine(new Line(_previewOrigin, p0), col);
            dp.DrawDottedLine(new Line(_previewOrigin, p1), col);
            dp.DrawDottedLine(new Line(_previewOrigin, p2), col);
            dp.DrawDottedLine(new Line(_previewOrigin, p3), col);

            dp.DrawPoint(_previewOrigin, PointStyle.RoundSimple, 4, col);
            dp.DrawArrow(new Line(_previewOrigin, _previewFrame.Center),
                col, 15.0, 0.0);
        }

        // ══════════════════════════════════════════════════════════════════
        //  GEOMETRY UTILITIES
        // ══════════════════════════════════════════════════════════════════

        private static Curve SimplifyCurve(Curve curve, double distanceTolerance)
        {
            // Calls Curve.Simplify with line rebuilding, G1 adjustment and merging, using the
            // given distance tolerance and an angle tolerance of 0.0001; when Simplify returns
            // null the input is returned, so a non-null input always gives a non-null result.
            if (curve == null) return null;

            const CurveSimplifyOptions opts = CurveSimplifyOptions.RebuildLines
                                              | CurveSimplifyOptions.AdjustG1
                                              | CurveSimplifyOptions.Merge;
            Curve simp = curve.Simplify(opts, distanceTolerance, 0.0001);

            return simp ?? curve;
        }

        /// <summary>
        /// Drops consecutive points within 1e-12 of each other, so a run that sat on one spot
        /// collapses; fewer than two remaining points give null, exactly two a LineCurve, and more
        /// a degree-1 NURBS through all of them.
        /// </summary>
        private static Curve BuildPolylineCurve(List<Point3d> pts)
        {
            List<Point3d> deduped = new List<Point3d>(pts.Count);
            foreach (Point3d p in pts)
            {
                if (deduped.Count > 0 && deduped[^1].DistanceTo(p) <= 1e-12) continue;
                deduped.Add(p);
            }

            if (deduped.Count < 2) return null;
            if (deduped.Count == 2) return new LineCurve(deduped[0], deduped[1]);

            Polyline poly = new Polyline(deduped);
            return poly.ToNurbsCurve();
        }

        /// <summary>
        /// Out-of-range values snap to the nearest bound; NaN fails both comparisons and is
        /// returned unchanged.
        /// </summary>
        private static double Clamp(double x, double lo, double hi)
        {
            return x < lo ? lo : x > hi ? hi : x;
        }

        // ══════════════════════════════════════════════════════════════════
        //  CONTEXT MENU & I/O
        // ══════════════════════════════════════════════════════════════════

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // The item's check mark shows the current AutoCompute value.
            Menu_AppendItem(menu, "Automatic", AutomaticClicked, true, AutoCompute);
        }

        /// <summary>
        /// The undo record is taken before the flag flips. Turning Automatic on while a change is
        /// pending raises ComputeOverride and expires the solution so the deferred work runs at
        /// once; otherwise only the display is refreshed.
        /// </summary>
        private void AutomaticClicked(object sender, EventArgs e)
        {
            RecordUndoEvent("Automatic Make2D Tiny Planet");
            AutoCompute = !AutoCompute;
            Attributes.ExpireLayout();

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
            writer.SetBoolean("AutoComputeMake2DTinyPlanet", AutoCompute);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Files saved without the key load in manual mode.
            AutoCompute = false;
            if (reader.ItemExists("AutoComputeMake2DTinyPlanet"))
                AutoCompute = reader.GetBoolean("AutoComputeMake2DTinyPlanet");
            return base.Read(reader);
        }

        // ══════════════════════════════════════════════════════════════════
        //  VIEWPORT SNAPSHOT (private nested class)
        // ══════════════════════════════════════════════════════════════════

        private sealed class ViewportSnapshot
        {
            /// <summary>
            /// Remembers the active view by its main viewport id, together with that view's
            /// projection, size, floating and maximized state, so it can be brought back after the
            /// temporary face views are added and closed.
            /// </summary>
            private readonly System.Guid _viewportId;
            private readonly ViewportInfo _projection;
            private readonly bool _maximized;
            private readonly bool _floating;
            private readonly System.Drawing.Size _size;

            private ViewportSnapshot(RhinoView view)
            {
                _viewportId = view.MainViewport.Id;
                _projection = new ViewportInfo(view.MainViewport);
                _maximized = view.Maximized;
                _floating = view.Floating;
                _size = view.Size;
            }

            /// <summary>
            /// Returns null when there is no active view, which is why the caller restores through
            /// a null-conditional call.
            /// </summary>
            public static ViewportSnapshot Capture(RhinoDoc doc)
            {
                RhinoView active = doc.Views.ActiveView;
                return active != null ? new ViewportSnapshot(active) : null;
            }

            /// <summary>
            /// Finds the saved view by viewport id and does nothing if it is no longer open. The
            /// view is un-maximized before its size, floating state and projection are set, and
            /// re-maximized last only if it was maximized when captured; it is then made active
            /// again and redrawn.
            /// </summary>
            public void Restore(RhinoDoc doc)
            {
                if (_viewportId == System.Guid.Empty) return;

                RhinoView matched = null;
                foreach (RhinoView v in doc.Views)
                {
                    if (v.MainViewport.Id == _viewportId)
                    {
                        matched = v;
                        break;
                    }
                }

                if (matched == null) return;

                if (matched.Maximized)
                    matched.Maximized = false;
                matched.Size = _size;
                matched.Floating = _floating;
                _ = matched.MainViewport.SetViewProjection(_projection, false);
                if (_maximized)
                    matched.Maximized = true;
                doc.Views.ActiveView = matched;
                matched.Redraw();
            }
        }

        // ══════════════════════════════════════════════════════════════════
        //  PROPERTIES
        // ══════════════════════════════════════════════════════════════════

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.Make2DTinyPlanet;
        /// <summary>
        /// This GUID identifies the component in saved Grasshopper definitions, so changing it
        /// stops existing files from finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("53EA2AD5-909F-4A0A-B8CC-CB69490AB5E2");
    }
}
