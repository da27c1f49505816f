/*
 * Turns the active Rhino viewport into a lon/lat bounding rectangle and a list of XYZ map tiles,
 * treating world X as longitude and Y as latitude on the Z=0 plane. SolveInstance casts camera
 * rays through nine screen points onto Z=0 and takes the bounding box of the hits. It estimates a
 * zoom level from Web Mercator metres per pixel and collects the intersecting tiles, dropping the
 * zoom until the count fits the limit. The raw WGS84 geometry is cached, and the chosen preview
 * projection rebuilds the drawn copy from it. A PostDrawObjects handler re-runs the solve whenever
 * the active viewport's change counter moves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Base;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using StreetDataInsight.Properties;

namespace StreetDataInsight
{
    /// <summary>
    /// Generates bounding rectangles and tile geometry from the current Rhino viewport camera.
    /// Works across all viewport types: Parallel (top/front/side/axonometric) and Perspective.
    /// Updates automatically when the viewport camera moves; rebinds to the new view when the active view changes.
    /// </summary>
    public class BoundViewport : GH_Component
    {
        // -------------------------------------------------------
        // Constants
        // -------------------------------------------------------

        /// <summary>degrees → radians.</summary>
        private const double DEG_TO_RAD = Math.PI / 180.0;

        /// <summary>radians → degrees.</summary>
        private const double RAD_TO_DEG = 180.0 / Math.PI;

        /// <summary>Equatorial radius of the WGS-84 ellipsoid in metres.</summary>
        private const double EARTH_RADIUS = 6378137.0;

        /// <summary>Half of the Web Mercator world width in metres (= π × R).</summary>
        private const double MERCATOR_MAX = 20037508.3427892;

        /// <summary>Practical maximum latitude for Web Mercator tile system.</summary>
        private const double LAT_MIN = -85.0511;
        /// <summary>
        /// LAT_MAX matches the northern edge of tile row 0 that TileToBounds produces (atan(sinh π)
        /// in degrees), so clamping to it keeps every point inside the square Web Mercator tile
        /// grid.
        /// </summary>
        private const double LAT_MAX =  85.0511;

        /// <summary>Longitude clamp bounds.</summary>
        private const double LON_MIN = -180.0;
        /// <summary>
        /// These bounds clamp ray hits and bbox edges, and they form the full-world fallback
        /// footprint when no ray reaches the ground.
        /// </summary>
        private const double LON_MAX =  180.0;

        /// <summary>Upper bound for the adjustable max-tiles limit.</summary>
        private const int maxTilesLimit = 200;

        // -------------------------------------------------------
        // Preview state
        // -------------------------------------------------------

        /// <summary>Projection used only for the internal Rhino preview geometry.</summary>
        private enum PreviewProjection
        {
            PlateCarree = 0,
            WebMercator = 1
        }

        /// <summary>
        /// Guards Subscribe and Unsubscribe so the static PostDrawObjects event never gets the
        /// handler twice, and is never asked to remove a handler it does not hold.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// OnPostDraw compares the active viewport's ChangeCounter with this value. SolveInstance
        /// stores the counter it has just used, so the redraw caused by its own output does not
        /// start another solve.
        /// </summary>
        private uint _lastChangeCounter = uint.MaxValue; // force first update
        /// <summary>
        /// These three fields are filled from the same lists as the raw fields on each successful
        /// solve. The draw code reads only the preview fields.
        /// </summary>
        private Rectangle3d? _bound;
        private List<Point3d> _boundCorners;
        private List<Rectangle3d> _tileBounds;
        /// <summary>
        /// Tile safety limit. SolveInstance lowers the zoom until the tile count is at or below
        /// this. The menu scroller keeps it between 1 and maxTilesLimit, while Read takes the
        /// stored integer as it is.
        /// </summary>
        private int maxTiles = 75;
        /// <summary>
        /// Affects only the drawn preview. The component's outputs always stay in plain lon/lat.
        /// </summary>
        private PreviewProjection previewProjectionMode = PreviewProjection.PlateCarree;

        // Original geographic rectangle + corners + tiles (always in WGS84).
        private List<Point3d>     _rawCorners;
        /// <summary>
        /// Kept so a projection change can reproject the tiles without touching the viewport or
        /// re-running the solve.
        /// </summary>
        private List<TileBoundsData> _rawTileBounds;

        // Reprojected rectangle + corners + tiles for the internal Rhino preview display.
        private Rectangle3d?      _previewBound;
        /// <summary>
        /// Derived from the raw fields by RebuildPreviewGeometry. They are null when the component
        /// is not running, and DrawViewportWires then draws nothing.
        /// </summary>
        private List<Point3d>     _previewBoundCorners;
        private List<Rectangle3d> _previewTileBounds;

        // -------------------------------------------------------
        // Constructor
        // -------------------------------------------------------

        public BoundViewport()
            : base(
                "GeoData | Bound Viewport",
                "Bound Viewport",
                "Generates map tile bounds from the active Rhino viewport camera.",
                "StreetDataInsight",
                "01 | GeoData")
        {
        }

        // -------------------------------------------------------
        // Serialization
        // -------------------------------------------------------

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The key names written here must match those read back in Read, or saved files fall
            // back to the defaults.
            if (!base.Write(writer))
                return false;

            writer.SetInt32("MaxTiles", maxTiles);
            writer.SetInt32("PreviewProjection", (int)previewProjectionMode);
            return true;
        }

        /// <summary>
        /// Missing keys restore the defaults (75 tiles, Plate Carrée). An integer that matches no
        /// PreviewProjection value also falls back to Plate Carrée, and any exception while reading
        /// resets both settings without failing the load.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (!base.Read(reader))
                return false;

            try
            {
                if (reader.ItemExists("MaxTiles"))
                    maxTiles = reader.GetInt32("MaxTiles");
                else
                    maxTiles = 75;

                if (reader.ItemExists("PreviewProjection"))
                {
                    int _projection = reader.GetInt32("PreviewProjection");
                    previewProjectionMode = Enum.IsDefined(typeof(PreviewProjection), _projection)
                        ? (PreviewProjection)_projection
                        : PreviewProjection.PlateCarree;
                }
                else
                {
                    previewProjectionMode = PreviewProjection.PlateCarree;
                }
            }
            catch
            {
                maxTiles = 75;
                previewProjectionMode = PreviewProjection.PlateCarree;
            }

            return true;
        }

        /// <summary>
        /// Adds two groups to the context menu: a checked pair of projection choices and a digit
        /// scroller for the tile limit. The disabled items serve only as section headings.
        /// </summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);

            GH_DocumentObject.Menu_AppendSeparator(menu);

            ToolStripMenuItem previewHeader = new ToolStripMenuItem("Preview Projection")
            {
                Enabled = false
            };
            menu.Items.Add(previewHeader);

            ToolStripMenuItem platteCarrée = new ToolStripMenuItem("Plate Carrée")
            {
                Checked = (previewProjectionMode == PreviewProjection.PlateCarree)
            };
            platteCarrée.Click += (s, e) => SetPreviewProjection(PreviewProjection.PlateCarree);
            menu.Items.Add(platteCarrée);

            ToolStripMenuItem webMercator = new ToolStripMenuItem("Web Mercator")
            {
                Checked = (previewProjectionMode == PreviewProjection.WebMercator)
            };
            webMercator.Click += (s, e) => SetPreviewProjection(PreviewProjection.WebMercator);
            menu.Items.Add(webMercator);

            GH_DocumentObject.Menu_AppendSeparator(menu);

            ToolStripMenuItem tilesHeader = new ToolStripMenuItem("Tile Safety Limit")
            {
                Enabled = false
            };
            menu.Items.Add(tilesHeader);

            GH_DigitScroller digitScroller = new GH_DigitScroller
            {
                MinimumValue = 1M,
                MaximumValue = maxTilesLimit,
                Digits = 3,
                DecimalPlaces = 0,
                DigitAlign = GH_DigitAlign.Right,
                AllowRadixDrag = false,
                Value = maxTiles,
                Prefix = "Max tiles: ",
                Size = new Size(180, 24)
            };

            // maxTiles follows every drag step. An undo record and a recompute happen only on the
            // final, non-intermediate value, so dragging does not resolve at each digit.
            digitScroller.ValueChanged += (sender, e) =>
            {
                maxTiles = (int)e.Value;
                if (!e.Intermediate)
                {
                    RecordUndoEvent("Change Max Tiles");
                    ExpireSolution(true);
                }
            };

            ToolStripControlHost digitHost = new ToolStripControlHost(digitScroller)
            {
                AutoSize = false,
                Size = new Size(180, 24)
            };

            menu.Items.Add(digitHost);
        }

        /// <summary>
        /// Returns early when the mode is unchanged, so re-clicking the checked item adds no undo
        /// record. Otherwise it rebuilds only the preview from the cached raw geometry and redraws,
        /// without a new solve.
        /// </summary>
        private void SetPreviewProjection(PreviewProjection mode)
        {
            if (previewProjectionMode == mode)
                return;

            RecordUndoEvent("Change Preview Projection");
            previewProjectionMode = mode;
            RebuildPreviewGeometry();
            ExpirePreview(true);
        }

        // -------------------------------------------------------
        // Document subscription
        // -------------------------------------------------------

        public override void RemovedFromDocument(GH_Document document)
        {
            // Detaches the static draw handler; otherwise Rhino would keep calling into a
            // component that has left the document.
            Unsubscribe();
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Closing the document drops the viewport subscription. The next solve with Run true
        /// subscribes again.
        /// </summary>
        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            if (context == GH_DocumentContext.Close)
                Unsubscribe();
            base.DocumentContextChanged(document, context);
        }

        /// <summary>
        /// Called on every solve with Run true. The flag makes repeated calls harmless.
        /// </summary>
        private void Subscribe()
        {
            if (_subscribed) return;
            DisplayPipeline.PostDrawObjects += OnPostDraw;
            _subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!_subscribed) return;
            DisplayPipeline.PostDrawObjects -= OnPostDraw;
            _subscribed = false;
        }

        /// <summary>
        /// Subscribed to PostDrawObjects. Detects any change in the active
        /// viewport camera (pan, zoom, orbit, view switch) and requests a
        /// solution recompute on the UI thread. Works for all viewport types.
        /// </summary>
        private void OnPostDraw(object sender, DrawEventArgs e)
        {
            // PostDrawObjects fires for every viewport redraw in any document, so it exits when
            // there is no active view. It also exits for redraws of other viewports and when the
            // camera counter has not changed since the last solve.
            RhinoView view = Rhino.RhinoDoc.ActiveDoc?.Views?.ActiveView;
            if (view == null) return;

            // Only react to the active viewport (ignore background viewport redraws).
            if (e.Viewport.Id != view.ActiveViewport.Id) return;

            uint counter = view.ActiveViewport.ChangeCounter;
            if (counter == _lastChangeCounter) return;
            _lastChangeCounter = counter;

            // The expire is sent to the UI thread rather than run inside the draw callback, and a
            // locked (disabled) component is left alone.
            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                if (!Locked)
                    ExpireSolution(true);
            }));
        }

        // -------------------------------------------------------
        // Grasshopper params
        // -------------------------------------------------------

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Defaults to false, so a newly placed component stays idle and does not subscribe to
            // viewport redraws until Run is set.
            pManager.AddBooleanParameter(
                "Run", "Run",
                "Set to true to read the active viewport. Updates automatically when the camera moves.",
                GH_ParamAccess.item, false);
        }

        /// <summary>
        /// Output indices 0 to 5 follow this registration order. The SetData calls at the end of
        /// SolveInstance rely on it.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddRectangleParameter(
                "Bound", "Bnd",
                "Rectangle in lon/lat space.",
                GH_ParamAccess.item);

            pManager.AddPointParameter(
                "Bound Corners", "BndCrn",
                "Corner points of the bounding rectangle.",
                GH_ParamAccess.list);

            pManager.AddRectangleParameter(
                "Tile Bound", "TileBnd",
                "Rectangles per map tile in lon/lat space.",
                GH_ParamAccess.list);

            pManager.AddTextParameter(
                "Tile ID", "TileID",
                "Tile identifiers in the format 'Zoom/x/y'.",
                GH_ParamAccess.list);

            pManager.AddIntegerParameter(
                "Tile Count", "TileCnt",
                "Total number of tiles covering the area.",
                GH_ParamAccess.item);

            pManager.AddIntegerParameter(
                "Zoom", "Zoom",
                "Tile zoom level derived from viewport scale.",
                GH_ParamAccess.item);
        }

        // -------------------------------------------------------
        // Solver
        // -------------------------------------------------------

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Run false clears every cached field and unsubscribes. All outputs stay empty, and
            // the preview disappears.
            bool run = false;
            DA.GetData(0, ref run);

            if (!run)
            {
                Unsubscribe();
                _bound = null; _boundCorners = null; _tileBounds = null;
                _rawCorners = null; _rawTileBounds = null; _previewBound = null;
                _previewBoundCorners = null; _previewTileBounds = null;
                return;
            }

            Subscribe();

            // The warning returns below leave the cached preview fields as the previous solve
            // stored them.
            RhinoDoc doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No active Rhino document.");
                return;
            }

            RhinoView activeView = doc.Views.ActiveView;
            RhinoViewport vp = activeView?.ActiveViewport;
            if (vp == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No active viewport.");
                return;
            }

            // Records the counter now so the redraw that follows this solve is recognised as
            // already handled by OnPostDraw.
            _lastChangeCounter = vp.ChangeCounter;

            // ------------------------------------------------------------------
            // Screen dimensions & footprint
            // 5-point grid (corners + midpoints) so perspective geometry is captured accurately.
            // ------------------------------------------------------------------

            vp.GetScreenPort(out int sl, out int sr, out int st, out int sb, out _, out _);

            // Min/Max normalise the port edges regardless of which way the vertical axis runs.
            // screenBottom holds the smaller vertical value and screenTop the larger.
            double screenLeft   = Math.Min(sl, sr);
            double screenRight  = Math.Max(sl, sr);
            double screenBottom = Math.Min(st, sb);
            double screenTop    = Math.Max(st, sb);

            int vpWidth  = (int)(screenRight  - screenLeft);
            int vpHeight = (int)(screenTop    - screenBottom);

            // A zero width or height would make the screen grid degenerate and the
            // metres-per-pixel division in ComputeZoom meaningless.
            if (vpWidth == 0 || vpHeight == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Viewport has zero size.");
                return;
            }

            double cx = (screenLeft + screenRight)  / 2.0;
            double cy = (screenBottom + screenTop)  / 2.0;

            Point2d[] screenPts = new Point2d[]
            {
                new Point2d(screenLeft,  screenBottom), // 0 bottom-left
                new Point2d(screenRight, screenBottom), // 1 bottom-right
                new Point2d(screenRight, screenTop),    // 2 top-right
                new Point2d(screenLeft,  screenTop),    // 3 top-left
                new Point2d(cx,          screenBottom), // 4 bottom-center
                new Point2d(screenRight, cy),           // 5 right-center
                new Point2d(cx,          screenTop),    // 6 top-center
                new Point2d(screenLeft,  cy),           // 7 left-center
                new Point2d(cx,          cy),           // 8 viewport center
            };

            // ------------------------------------------------------------------
            // Cast rays and intersect Z=0 plane.
            // Track per-direction whether any ray missed so we can expand the
            // bbox to geographic limits when the camera is near-horizontal.
            // ------------------------------------------------------------------

            List<Point3d> footprint = new List<Point3d>(9);

            // Miss counters per screen edge.
            int missesBottom = 0, missesTop = 0, missesLeft = 0, missesRight = 0;

            // A point counts as a miss when its ray is invalid, has zero length, runs parallel to
            // Z=0 or meets it behind the ray start. Corner points add to two edge counters,
            // midpoints to one and the centre to none.
            foreach (Point2d p in screenPts)
            {
                Line ray = vp.ClientToWorld(p);
                bool missed = true;

                if (ray.IsValid)
                {
                    Vector3d dir = ray.To - ray.From;
                    if (!dir.IsZero)
                    {
                        dir.Unitize();
                        Point3d? hit = IntersectGroundPlane(ray.From, dir, 0.0);
                        if (hit.HasValue)
                        {
                            // Hits are clamped at once, so a model far outside lon/lat ranges
                            // gives points piled on the clamp limits. For example, every hit at
                            // X=500000 becomes lon 180.
                            double cl = Math.Max(LON_MIN, Math.Min(LON_MAX, hit.Value.X));
                            double cla = Math.Max(LAT_MIN, Math.Min(LAT_MAX, hit.Value.Y));
                            footprint.Add(new Point3d(cl, cla, 0.0));
                            missed = false;
                        }
                    }
                }

                if (missed)
                {
                    if (p.Y == screenBottom) missesBottom++;
                    if (p.Y == screenTop)    missesTop++;
                    if (p.X == screenLeft)   missesLeft++;
                    if (p.X == screenRight)  missesRight++;
                }
            }

            // True when at least one of the nine rays missed. It only matters when some rays did
            // hit.
            bool someMissed = (missesBottom + missesTop + missesLeft + missesRight) > 0;

            if (footprint.Count == 0)
            {
                // All rays missed: camera is pointing entirely above the horizon.
                // Fall back to the full world extent so the component still produces output.
                footprint = new List<Point3d>
                {
                    new Point3d(LON_MIN, LAT_MIN, 0.0),
                    new Point3d(LON_MAX, LAT_MIN, 0.0),
                    new Point3d(LON_MAX, LAT_MAX, 0.0),
                    new Point3d(LON_MIN, LAT_MAX, 0.0)
                };
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "No rays intersected Z=0. Camera may be pointing upward or horizontally. " +
                    "Using full world extent as fallback.");
            }
            else if (someMissed)
            {
                // Near-horizontal camera (e.g. axonometric view, altitude < ~30°):
                // some rays did not reach Z=0.  Expand the bbox to geographic limits
                // in those directions so the bound stays bounded instead of clamping
                // to just the near-field footprint.
                ComputeBBox(footprint,
                    out double pMinLon, out double pMaxLon, out double pMinLat, out double pMaxLat);

                // Each edge with a miss pushes its side of the box to the world limit. Misses on
                // the smaller-Y screen edge raise the latitude maximum, and those on the larger-Y
                // edge lower the minimum. For example, if only the two corners and midpoint of the
                // smaller-Y edge miss, maxLat becomes 85.0511 and the longitude span widens on
                // both sides, because those corners also count as left and right misses.
                if (missesBottom > 0) pMaxLat = LAT_MAX;
                if (missesTop    > 0) pMinLat = LAT_MIN;
                if (missesLeft   > 0) pMinLon = LON_MIN;
                if (missesRight  > 0) pMaxLon = LON_MAX;

                footprint = new List<Point3d>
                {
                    new Point3d(pMinLon, pMinLat, 0.0),
                    new Point3d(pMaxLon, pMinLat, 0.0),
                    new Point3d(pMaxLon, pMaxLat, 0.0),
                    new Point3d(pMinLon, pMaxLat, 0.0)
                };

                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Some rays did not intersect Z=0 (near-horizontal camera). " +
                    "Bound expanded to geographic limits in those directions.");
            }

            // ------------------------------------------------------------------
            // Axis-aligned bounding box + clamp
            // ------------------------------------------------------------------

            ComputeBBox(footprint,
                out double minLon, out double maxLon, out double minLat, out double maxLat);

            // This second clamp matters for the fallback and expanded footprints, whose corners
            // are built directly from the limits.
            minLon = Math.Max(LON_MIN, minLon);
            maxLon = Math.Min(LON_MAX, maxLon);
            minLat = Math.Max(LAT_MIN, minLat);
            maxLat = Math.Min(LAT_MAX, maxLat);

            // Catches a box with no area. For example, all hits clamped to lon 180 give minLon ==
            // maxLon, which is what happens when the model is not in degrees.
            if (minLon >= maxLon || minLat >= maxLat)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Bounding box collapsed after clamping. Ensure the model uses lon/lat coordinates " +
                    "(X=lon, Y=lat, Z=0).");
                return;
            }

            // ------------------------------------------------------------------
            // Zoom + tile coverage
            // ------------------------------------------------------------------

            int zoom = ComputeZoom(footprint, vpWidth, vpHeight);

            // The zoom is taken from the footprint points, not the clamped box. In the expanded
            // case those are the widened corners, so a missed edge also lowers the zoom.
            List<TileInfo> tiles = GetTilesForBounds(minLon, maxLon, minLat, maxLat, zoom);

            // Reduce zoom automatically if the tile count exceeds the safety limit.
            int requestedZoom = zoom;
            int requestedTiles = tiles.Count;
            // Each step halves the tile size and roughly quarters the count. The loop stops at
            // zoom 0, where the candidate range in GetTilesForBounds contains only tile 0/0/0, so
            // the result fits any limit of 1 or more.
            while (tiles.Count > maxTiles && zoom > 0)
            {
                zoom--;
                tiles = GetTilesForBounds(minLon, maxLon, minLat, maxLat, zoom);
            }

            if (zoom != requestedZoom)
            {
                // Raised as an Error so the lowered zoom is visible on the canvas. The message
                // reports the requested zoom, the zoom used, the tile count at the requested zoom
                // and the current limit.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    string.Format("Zoom bajado de {0} a {1}: a zoom {0} serían {2} tiles, por encima del límite de {3} (ajustable en el menú contextual).",
                        requestedZoom, zoom, requestedTiles, maxTiles));
            }

            // ------------------------------------------------------------------
            // Build Rhino geometry (internal preview)
            // ------------------------------------------------------------------

            List<Rectangle3d> tileRects = new List<Rectangle3d>(tiles.Count);
            List<string>      tileIds   = new List<string>(tiles.Count);

            // Each tile rectangle starts at its south-west corner on a world-aligned plane. Its
            // width is the longitude span and its height the latitude span, both positive because
            // TileToBounds puts LatTop above LatBottom.
            foreach (TileInfo tile in tiles)
            {
                TileBoundsData b = tile.Bounds;
                Point3d origin = new Point3d(b.LonLeft, b.LatBottom, 0.0);
                Plane   plane  = new Plane(origin, Vector3d.XAxis, Vector3d.YAxis);
                tileRects.Add(new Rectangle3d(plane, b.LonRight - b.LonLeft, b.LatTop - b.LatBottom));
                // IDs follow the Zoom/x/y order, with y counted from the north edge as
                // LatLonToTile computes it.
                tileIds.Add(string.Format("{0}/{1}/{2}", tile.Zoom, tile.X, tile.Y));
            }

            // Build raw lon/lat bound geometry.
            Point3d rawOrigin = new Point3d(minLon, minLat, 0.0);
            Plane   rawPlane  = new Plane(rawOrigin, Vector3d.XAxis, Vector3d.YAxis);
            Rectangle3d rawRect = new Rectangle3d(rawPlane, maxLon - minLon, maxLat - minLat);

            // rawRect has positive width and height after the collapse check, so the null branch
            // is not reached from this code path.
            Rectangle3d?     bound       = rawRect.IsValid ? (Rectangle3d?)rawRect : null;
            List<Point3d>    boundCorners = new List<Point3d>
            {
                rawRect.Corner(0), rawRect.Corner(1), rawRect.Corner(2), rawRect.Corner(3)
            };

            _bound       = bound;
            _boundCorners = boundCorners;
            _tileBounds  = tileRects;

            // Store raw geometry (WGS84) and rebuild preview geometry from whichever projection is active.
            _rawCorners    = boundCorners;
            // The raw corners share the same list object as the output corners.
            // RebuildPreviewGeometry only reads it and builds new lists.
            _rawTileBounds = tiles.ConvertAll(t => t.Bounds);
            RebuildPreviewGeometry();

            if (bound.HasValue)
                DA.SetData(0, bound.Value);
            else
                DA.SetData(0, null!);
            DA.SetDataList(1, boundCorners);
            DA.SetDataList(2, tileRects);
            DA.SetDataList(3, tileIds);
            DA.SetData(4, tiles.Count);
            DA.SetData(5, zoom);
        }

        // -------------------------------------------------------
        // Helpers — ray/plane intersection
        // -------------------------------------------------------

        /// <summary>
        /// Intersects a ray from <paramref name="origin"/> in <paramref name="dir"/>
        /// with the horizontal plane Z = <paramref name="planeZ"/>.
        /// Returns null if the ray is parallel to the plane or intersects behind the origin.
        /// Works for both parallel and perspective viewports (ClientToWorld gives
        /// the correct world-space ray origin and direction for each).
        /// </summary>
        private static Point3d? IntersectGroundPlane(Point3d origin, Vector3d dir, double planeZ)
        {
            // Rays with a Z component below 1e-10 are treated as parallel and return null. t is
            // the distance along the unit direction. For example, origin Z=10 with dir.Z=-0.5
            // gives t=20, so the hit lies 20 units along the ray. A negative t means the plane is
            // behind the ray start.
            if (Math.Abs(dir.Z) < 1e-10) return null;

            double t = (planeZ - origin.Z) / dir.Z;
            if (t < 0.0) return null;

            return new Point3d(
                origin.X + t * dir.X,
                origin.Y + t * dir.Y,
                planeZ);
        }

        // -------------------------------------------------------
        // Helpers — bounding box + zoom
        // -------------------------------------------------------

        private static void ComputeBBox(List<Point3d> pts,
            out double minLon, out double maxLon,
            out double minLat, out double maxLat)
        {
            // The minima start at double.MaxValue and the maxima at double.MinValue, so an empty
            // list returns them unchanged. In SolveInstance, footprint holds at least one point
            // each time this is called.
            minLon = double.MaxValue; maxLon = double.MinValue;
            minLat = double.MaxValue; maxLat = double.MinValue;
            foreach (Point3d pt in pts)
            {
                if (pt.X < minLon) minLon = pt.X;
                if (pt.X > maxLon) maxLon = pt.X;
                if (pt.Y < minLat) minLat = pt.Y;
                if (pt.Y > maxLat) maxLat = pt.Y;
            }
        }

        /// <summary>
        /// Estimates the XYZ tile zoom level from the geographic footprint.
        /// For parallel projections, projects each footprint corner through Web Mercator
        /// and reads the extent directly. For perspective, this correctly captures near-field
        /// (high metres-per-pixel) vs far-field (lower metres-per-pixel) distortion.
        /// </summary>
        private static int ComputeZoom(List<Point3d> footprint, int vpWidth, int vpHeight)
        {
            // Longitude maps linearly to metres (lon 180 → MERCATOR_MAX). Latitude uses
            // R·ln(tan(π/4 + φ/2)), clamped to ±89.9999 so the tangent stays finite.
            double xMin = double.MaxValue; double xMax = double.MinValue;
            double yMin = double.MaxValue; double yMax = double.MinValue;

            foreach (Point3d pt in footprint)
            {
                double mercX = pt.X * MERCATOR_MAX / LON_MAX;
                double clampedLat = Math.Max(-89.9999, Math.Min(89.9999, pt.Y));
                double mercY = Math.Log(Math.Tan((Math.PI / 4.0) + (clampedLat * DEG_TO_RAD / 2.0))) * EARTH_RADIUS;

                if (mercX < xMin) xMin = mercX;
                if (mercX > xMax) xMax = mercX;
                if (mercY < yMin) yMin = mercY;
                if (mercY > yMax) yMax = mercY;
            }

            double xExtent = xMax - xMin;
            double yExtent = yMax - yMin;

            // Uses the extent along the wider screen side. For example, a footprint 1° of
            // longitude wide on a 1000×600 viewport gives about 111319 m / 1000 px ≈ 111.3 m per
            // pixel.
            double metresPerPixel = (vpWidth >= vpHeight && vpWidth > 0)
                ? (xExtent / vpWidth)
                : (vpHeight > 0 ? yExtent / vpHeight : xExtent / 1024.0);

            if (metresPerPixel <= 0.0) return 0;

            // 156543.03392804097 equals 2 × MERCATOR_MAX / 256, the metres per pixel of a single
            // 256-pixel tile covering the world at zoom 0. Continuing the example, 156543 / 111.3
            // ≈ 1406, log2 ≈ 10.46, which rounds to zoom 10. The result is held between 0 and 18.
            int zoom = (int)Math.Round(Math.Log(156543.03392804097 / metresPerPixel, 2.0));
            return Math.Max(0, Math.Min(18, zoom));
        }

        // -------------------------------------------------------
        // Preview projection helpers
        // -------------------------------------------------------

        /// <summary>Projects a lon coordinate (degrees) to Web Mercator metres.</summary>
        private static double LonToMercX(double lon) => lon * MERCATOR_MAX / LON_MAX;

        /// <summary>
        /// Projects a latitude to Web Mercator vertical position converted back
        /// to degree scale (so it can coexist with longitude degrees on the same axis).
        /// </summary>
        private static double WebMercatorYDegEquivalent(double latDeg)
        {
            // Same Mercator formula as ComputeZoom, but the radian result is scaled to degrees
            // instead of metres. For example, lat 60° gives ln(tan 75°) ≈ 1.317 rad, which is
            // about 75.5.
            double clamped = Math.Max(LAT_MIN, Math.Min(LAT_MAX, latDeg));
            return Math.Log(Math.Tan((Math.PI / 4.0) + (clamped * DEG_TO_RAD / 2.0))) * RAD_TO_DEG;
        }

        /// <summary>Applies the selected preview projection to a single lon/lat point.</summary>
        private static Point3d ProjectPreviewPoint(double lon, double lat,
            PreviewProjection mode, double refLat)
        {
            // In Web Mercator mode the Mercator offset from refLat is added back onto refLat. A
            // point at refLat keeps its latitude, and others spread apart more the further north
            // or south they sit, while longitude stays unchanged.
            switch (mode)
            {
                case PreviewProjection.PlateCarree:
                    // Equirectangular: direct lon/lat mapping (default).
                    return new Point3d(lon, lat, 0.0);
                case PreviewProjection.WebMercator:
                    // Web Mercator vertical distortion, lon linear in degrees.
                    double mercY = (WebMercatorYDegEquivalent(lat) - WebMercatorYDegEquivalent(refLat)) + refLat;
                    return new Point3d(lon, mercY, 0.0);
                default:
                    return new Point3d(lon, lat, 0.0);
            }
        }

        /// <summary>
        /// Rebuilds <see cref="_previewBound"/>, <see cref="_previewBoundCorners"/>,
        /// and <see cref="_previewTileBounds"/> from the raw WGS84 geometry stored during the last solve,
        /// applying the current <see cref="previewProjectionMode"/>. No viewport access required.
        /// </summary>
        private void RebuildPreviewGeometry()
        {
            // A null _rawCorners means no successful solve is cached, so all preview fields are
            // cleared.
            if (_rawCorners == null)
            {
                _previewBound = null;
                _previewBoundCorners = null;
                _previewTileBounds = null;
                return;
            }

            // Reference latitude: average of the four raw corner latitudes.
            double refLat = 0.0;
            // The four corners hold two latitudes twice each, so the average is the bound's
            // mid-latitude and the preview stays centred near the real bound.
            foreach (Point3d c in _rawCorners) refLat += c.Y;
            refLat /= _rawCorners.Count;

            // Reapply projection to the raw bound corners.
            var proj = new List<Point3d>(_rawCorners.Count);
            foreach (Point3d c in _rawCorners)
                proj.Add(ProjectPreviewPoint(c.X, c.Y, previewProjectionMode, refLat));

            // The corners are in Rectangle3d order, so proj[0] is south-west and proj[2]
            // north-east. The projection keeps latitudes in order, so both dimensions stay
            // positive.
            Plane preProj = new Plane(proj[0], Vector3d.XAxis, Vector3d.YAxis);
            Rectangle3d preRect = new Rectangle3d(preProj, proj[2].X - proj[0].X, proj[2].Y - proj[0].Y);
            _previewBound = preRect.IsValid ? (Rectangle3d?)preRect : null;
            _previewBoundCorners = proj;

            // Reapply projection to tile rectangles.
            if (_rawTileBounds != null)
            {
                var reproj = new List<Rectangle3d>(_rawTileBounds.Count);
                foreach (TileBoundsData b in _rawTileBounds)
                {
                    // p0 is projected from the tile's south-west corner and p1 from its north-east
                    // corner. Math.Abs guards the size so each rectangle grows from p0.
                    Point3d p0 = ProjectPreviewPoint(b.LonLeft,  b.LatBottom, previewProjectionMode, refLat);
                    Point3d p1 = ProjectPreviewPoint(b.LonRight, b.LatTop, previewProjectionMode, refLat);
                    Plane tp = new Plane(p0, Vector3d.XAxis, Vector3d.YAxis);
                    reproj.Add(new Rectangle3d(tp, Math.Abs(p1.X - p0.X), Math.Abs(p1.Y - p0.Y)));
                }
                _previewTileBounds = reproj;
            }
            else
            {
                _previewTileBounds = null;
            }
        }

        // -------------------------------------------------------
        // Helpers — Web Mercator tile geometry
        // -------------------------------------------------------

        private static bool LatLonToTile(double lat, double lon, int zoom, out int tx, out int ty)
        {
            // Returns false, with tx = ty = 0, for points outside the Mercator latitude limits,
            // outside ±180 longitude, or for zoom outside 0–22.
            tx = ty = 0;

            if (lat < LAT_MIN || lat > LAT_MAX || lon < -180.0 || lon > 180.0 || zoom < 0 || zoom > 22)
                return false;

            double latRad   = lat * DEG_TO_RAD;
            int    maxTile  = 1 << zoom;

            // For example, lat 0, lon 0, zoom 1: maxTile 2, tx = 180·2/360 = 1, mercY = ln(0 + 1)
            // = 0, ty = (1 − 0)·2·0.5 = 1. Rows are numbered from the north, so larger latitudes
            // give smaller ty.
            tx = (int)((lon + 180.0) * maxTile / 360.0);
            double mercY = Math.Log(Math.Tan(latRad) + 1.0 / Math.Cos(latRad));
            ty = (int)((1.0 - mercY / Math.PI) * maxTile * 0.5);

            int maxIdx = maxTile - 1;
            // lon 180 or lat −85.0511 land exactly on maxTile. The clamp pulls them back into the
            // last column or row.
            tx = Math.Max(0, Math.Min(maxIdx, tx));
            ty = Math.Max(0, Math.Min(maxIdx, ty));
            return true;
        }

        /// <summary>
        /// Inverse of LatLonToTile for a tile's edges. For example, x = y = 0 at zoom 0 gives
        /// longitudes −180 to 180 and latitudes ±atan(sinh π), about ±85.0511.
        /// </summary>
        private static TileBoundsData TileToBounds(int x, int y, int zoom)
        {
            int    maxTile = 1 << zoom;
            double inv     = 1.0 / maxTile;

            return new TileBoundsData
            {
                LonLeft   = x       * inv * 360.0 - 180.0,
                LonRight  = (x + 1) * inv * 360.0 - 180.0,
                LatTop    = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * y       * inv))) * RAD_TO_DEG,
                LatBottom = Math.Atan(Math.Sinh(Math.PI * (1.0 - 2.0 * (y + 1) * inv))) * RAD_TO_DEG
            };
        }

        /// <summary>
        /// Comparisons are inclusive, so tiles that only share an edge or corner with the bound
        /// still count as intersecting.
        /// </summary>
        private static bool RectsIntersect(
            double minLon1, double maxLon1, double minLat1, double maxLat1,
            double minLon2, double maxLon2, double minLat2, double maxLat2)
        {
            return maxLon1 >= minLon2 && minLon1 <= maxLon2 &&
                   maxLat1 >= minLat2 && minLat1 <= maxLat2;
        }

        /// <summary>
        /// Returns an empty list for a box with no area or when either corner lies outside what
        /// LatLonToTile accepts.
        /// </summary>
        private static List<TileInfo> GetTilesForBounds(
            double minLon, double maxLon, double minLat, double maxLat, int zoom)
        {
            var result = new List<TileInfo>();

            if (minLon >= maxLon || minLat >= maxLat)
                return result;

            // The north-west corner gives the smallest column and row, and the south-east corner
            // the largest. Sorting the two rows with Min/Max keeps the range ordered regardless.
            if (!LatLonToTile(maxLat, minLon, zoom, out int x1Raw, out int y1Raw)) return result;
            if (!LatLonToTile(minLat, maxLon, zoom, out int x2Raw, out int y2Raw)) return result;

            int maxIdx = (1 << zoom) - 1;
            // The range is padded by one tile on each side, clamped to the grid, and then filtered
            // by the exact intersection test below. Edge-touching neighbours therefore appear in
            // the result.
            int x1 = Math.Max(0,          x1Raw - 1);
            int x2 = Math.Min(maxIdx,      x2Raw + 1);
            int y1 = Math.Max(0,          Math.Min(y1Raw, y2Raw) - 1);
            int y2 = Math.Min(maxIdx,      Math.Max(y1Raw, y2Raw) + 1);

            for (int x = x1; x <= x2; x++)
            for (int y = y1; y <= y2; y++)
            {
                TileBoundsData tb = TileToBounds(x, y, zoom);
                if (RectsIntersect(minLon, maxLon, minLat, maxLat,
                        tb.LonLeft, tb.LonRight, tb.LatBottom, tb.LatTop))
                {
                    result.Add(new TileInfo { X = x, Y = y, Zoom = zoom, Bounds = tb });
                }
            }

            return result;
        }

        /// <summary>
        /// Geographic edges of one tile in degrees, with LatTop north of LatBottom.
        /// </summary>
        private struct TileBoundsData
        {
            public double LonLeft, LonRight, LatBottom, LatTop;
        }

        /// <summary>
        /// Tile column X and row Y counted from the north-west at the given Zoom, together with
        /// their geographic bounds.
        /// </summary>
        private struct TileInfo
        {
            public int X, Y, Zoom;
            public TileBoundsData Bounds;
        }

        // -------------------------------------------------------
        // Preview and display
        // -------------------------------------------------------

        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Draws only the reprojected preview fields. The bound is drawn in yellow-green with its
        /// corner points, and tiles in red.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (_previewBound.HasValue)
                args.Display.DrawCurve(_previewBound.Value.ToNurbsCurve(), Color.GreenYellow, 2);

            if (_previewBoundCorners != null)
            {
                foreach (Point3d pt in _previewBoundCorners)
                    args.Display.DrawPoint(pt, PointStyle.Simple, 4, Color.GreenYellow);
            }

            if (_previewTileBounds != null)
            {
                Color color = Color.Red;
                // With more than 400 tiles each rectangle is drawn as one thin solid curve,
                // skipping the per-edge dotted lines.
                bool showEdges = _previewTileBounds.Count <= 400;

                foreach (Rectangle3d r in _previewTileBounds)
                {
                    NurbsCurve curve = r.ToNurbsCurve();

                    if (!showEdges)
                    {
                        args.Display.DrawCurve(curve, color, 1);
                        continue;
                    }

                    // The rectangle's curve converts to a closed polyline, so consecutive point
                    // pairs give the four dotted edges. The solid curve is the fallback when
                    // conversion fails.
                    if (curve.TryGetPolyline(out Polyline pl) && pl != null && pl.Count > 1)
                    {
                        for (int i = 0; i < pl.Count - 1; i++)
                            args.Display.DrawDottedLine(new Line(pl[i], pl[i + 1]), color);
                    }
                    else
                    {
                        args.Display.DrawCurve(curve, color, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Places the component in the third section of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        protected override Bitmap Icon => Resources.ViewportBound;

        /// <summary>
        /// Grasshopper matches saved components to this type by this id, so changing it breaks
        /// existing definitions.
        /// </summary>
        public override Guid ComponentGuid => new Guid("0A3E109B-60C4-43CF-94A8-6613D3C496A1");
    }
}
