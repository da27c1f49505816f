/*
 * Builds closed city-block outlines around a latitude/longitude point from street ways fetched
 * from the OpenStreetMap Overpass service, and outputs block centroids, outlines, vertices and the
 * block-boundary point nearest the input location. SolveInstance runs on the Grasshopper thread:
 * it reads inputs, resets state when location, radius or projection change, and either starts a
 * background worker or shows a finished result. The worker parses the location, builds a
 * bounding-box query, takes the response from OverpassCache or OverpassClient, projects the
 * streets, splits them into regions with Curve.CreateBooleanRegions, keeps compact regions, and
 * stores a CityBlockResult in _pendingResult. A generation counter lets only the latest run
 * publish that result or clear the busy flag, and a scheduled solution brings the result back to
 * SolveInstance.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

namespace StreetDataInsight
{
    public class OSM_CityBlockBuilder : GH_Component
    {
        /// <summary>
        /// Preview state read by DrawViewportWires; it is replaced wholesale from each displayed
        /// result, never edited in place.
        /// </summary>
        private List<Curve> _previewCurves = new List<Curve>();
        private List<List<Point3d>> _previewVertices = new List<List<Point3d>>();
        /// <summary>
        /// Nearest boundary point drawn as a marker; null when no closed blocks were found or no
        /// closest point was computed.
        /// </summary>
        private Point3d? _previewCoordinate;
        private List<Point3d> _previewCentroids = new List<Point3d>();
        /// <summary>
        /// True only while Run is on and a solve got past input validation; DrawViewportWires draws
        /// nothing while it is false.
        /// </summary>
        private bool _lastRun = false;
        /// <summary>
        /// Projection chosen from the context menu and saved with the document; the worker receives
        /// a copy taken at launch.
        /// </summary>
        private CoordinateProjection.ProjectionType _projectionType = CoordinateProjection.ProjectionType.PlateCarree;

        // Background processing
        private Thread? _processingThread;
        /// <summary>
        /// Written by both the Grasshopper thread and the worker, so it is volatile to keep reads
        /// on either thread current.
        /// </summary>
        private volatile bool _isProcessing = false;
        /// <summary>
        /// Cancels the in-flight Overpass request and backoff of the current run; StopAllThreads
        /// cancels and disposes it.
        /// </summary>
        private System.Threading.CancellationTokenSource? _runCts;
        /// <summary>
        /// Incremented once per launch; a worker keeps its own value and may publish a result or
        /// clear _isProcessing only while that value is still the latest.
        /// </summary>
        private long _runGeneration;
        private string? _lastLocationInput;
        /// <summary>
        /// NaN never compares equal to any number, so the first solve always records the inputs and
        /// enters the change check.
        /// </summary>
        private double _lastDistanceInput = double.NaN;
        /// <summary>
        /// Compared with _projectionType so that a projection change from the menu counts as an
        /// input change.
        /// </summary>
        private CoordinateProjection.ProjectionType _lastProjectionType;
        /// <summary>
        /// Result handed from the worker to SolveInstance; SolveInstance consumes it once and sets
        /// it back to null.
        /// </summary>
        private CityBlockResult? _pendingResult;

        /// <summary>
        /// The display name, nickname, description, category and subcategory shown in the
        /// Grasshopper interface are passed to the base component.
        /// </summary>
        public OSM_CityBlockBuilder()
          : base("OSM | City Block Builder", "City Block Builder", "Builds a set of urban blocks using OpenStreetMap data.\n======================================================\nThis script is based on the code by Jordan Sample, available at\nhttps://discourse.mcneel.com/t/how-to-get-boundary-curves-for-curve-createbooleanregions/124169/16\n======================================================", "StreetDataInsight", "02 | StreetData")
        {
            // Prepare the Overpass client once, on the UI thread, before the first query.
            OverpassClient.EnsureInitialized();
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            // Location is read as text and parsed later by ParseLocation; either "lat,lon" or
            // "lon,lat" is accepted.
            pManager.AddTextParameter("Location", "Loc", "The coordinates in the format \"latitude,longitude\" (e.g., \"19.355720782526816,-99.1900035901753\").", GH_ParamAccess.item);
            // The 300 m default here is matched in SolveInstance, which also turns a zero radius
            // into 300.
            pManager.AddNumberParameter("Radius", "Rad", "The radius of the query from the Location point in meters.", GH_ParamAccess.item, 300.0); // Default value
            pManager.AddBooleanParameter("Run", "Run", "A boolean value to trigger the block construction process.", GH_ParamAccess.item, false);

            // Set input as optional
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            // Output indices 0 to 4 set here are the indices SolveInstance writes with DA.SetData,
            // SetDataList and SetDataTree.
            pManager.AddPointParameter("Point Coordinates", "PtCoord", "The nearest location on a detected block boundary, returned as a tuple (longitude, latitude) for visualization. Units depend on the Projection selected via the right-click context menu: degrees for Plate Carrée, meters for Web Mercator/Metric.", GH_ParamAccess.item);
            pManager.AddPointParameter("Block Centroids", "BlkCe", "The list of centroid points corresponding to each detected block. Units depend on the selected Projection.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Block Polylines", "BlkPoly", "The list containing polylines representing the edges of each block. Units depend on the selected Projection.", GH_ParamAccess.list);
            pManager.AddPointParameter("Block Vertices", "BlkVe", "The data tree containing the vertices of each block geometry. Units depend on the selected Projection.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Time", "Time", "The time taken to construct the block geometries.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Decides on each solve whether to wait, show a finished result, keep waiting for the
        /// worker, or start a new run; results are always produced on a worker thread and displayed
        /// on a later solve.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // 1. Get Inputs (Input Hygiene)
            string location = null;
            // Location is optional, so it may stay null here and is handled by the empty check
            // below.
            DA.GetData(0, ref location);

            double distanceMeters = 0;
            // Both a missing value and an explicit 0 fall back to 300 m; other values pass through
            // unchanged.
            if (!DA.GetData(1, ref distanceMeters) || distanceMeters == 0)
            {
                distanceMeters = 300; // Default
            }

            bool run = false;
            DA.GetData(2, ref run);

            // Check if inputs changed to reset state
            if (_lastLocationInput != location || _lastDistanceInput != distanceMeters || _lastProjectionType != _projectionType)
            {
                // The new inputs are recorded before the reset so later solves with the same
                // inputs skip this block.
                _lastLocationInput = location;
                _lastDistanceInput = distanceMeters;
                _lastProjectionType = _projectionType;

                // Reset processing state if inputs change
                if (_isProcessing || _pendingResult != null)
                {
                    // Cancels a run or drops a result computed for the old inputs, so output never
                    // mixes old geometry with new inputs.
                    StopAllThreads();
                    _pendingResult = null;
                }
            }

            // --- INPUT VALIDATION ---
            if (string.IsNullOrEmpty(location))
            {
                Message = "Waiting for Location";
                _lastRun = false;
                StopAllThreads();
                // Only the time output gets a value here; the geometry outputs are left empty.
                DA.SetData(4, " ");
                return;
            }

            // Turning Run off or locking the component cancels any worker and discards its unread
            // result.
            if (run == false || Locked)
            {
                Message = $"Ready to Execute ({ProjectionLabel(_projectionType)}):\n{location} | Radius: {distanceMeters:F0}m";
                _lastRun = false;
                StopAllThreads();
                _pendingResult = null;
                return;
            }

            _lastRun = true;

            // 4. PRESENTATION LOGIC
            // If we have a finished result from the background thread, show it.
            if (_pendingResult != null)
            {
                // The result is cleared before use so a later solve does not show it a second
                // time.
                CityBlockResult result = _pendingResult;
                _pendingResult = null; // Consume it

                if (result.ErrorMessage != null)
                {
                    AddRuntimeMessage(result.ErrorLevel, result.ErrorMessage);
                    Message = "Error";
                    return;
                }

                // With no closed blocks, the projected streets are output instead of blocks, so
                // the user still sees what Overpass returned; the centroid list is empty, and the
                // point and time outputs are not set.
                if (!result.HasClosedBlocks)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Overpass query succeeded, but no closed city blocks were found within this radius.");
                    if (result.FromCache)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Served from cache.");
                    Message = "0 closed blocks found";
                    DA.SetDataList(1, new List<Point3d>());
                    DA.SetDataList(2, result.RawPolylines);
                    DA.SetDataTree(3, result.RawVerticesTree);
                    _previewCurves = result.PreviewCurves;
                    _previewVertices = result.PreviewVertices;
                    _previewCoordinate = result.PreviewCoordinate;
                    _previewCentroids = result.PreviewCentroids;
                    return;
                }

                // Point is null when no block yielded a closest point, leaving output 0 empty.
                if (result.Point.HasValue)
                {
                    DA.SetData(0, result.Point.Value);
                }
                DA.SetDataList(1, result.Centroids);
                DA.SetDataList(2, result.Polylines);
                DA.SetDataTree(3, result.VerticesTree);
                DA.SetData(4, result.TimeMessage);

                _previewCurves = result.PreviewCurves;
                _previewVertices = result.PreviewVertices;
                _previewCoordinate = result.PreviewCoordinate;
                _previewCentroids = result.PreviewCentroids;
                if (result.FromCache)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Served from cache.");

                // Example message: "Completed (Metric): 12 blocks found (cached)".
                Message = result.FromCache
                    ? $"Completed ({ProjectionLabel(_projectionType)}): {result.Centroids.Count} blocks found (cached)"
                    : $"Completed ({ProjectionLabel(_projectionType)}): {result.Centroids.Count} blocks found";
                return;
            }

            // 3. STATE CHECK
            if (_isProcessing)
            {
                // IMPORTANT: Keep the document alive for one more solution to display the pending result.
                OnPingDocument()?.ScheduleSolution(100, doc => { });
                return;
            }

            // 2. LAUNCH THREAD
            StopAllThreads();
            _isProcessing = true;
            Message = "Requesting Overpass...";

            _runCts = new System.Threading.CancellationTokenSource();
            var runToken = _runCts.Token;
            // The run's generation is taken atomically; after this, older workers can neither
            // publish nor clear _isProcessing.
            long myGeneration = Interlocked.Increment(ref _runGeneration);
            // Copying the projection keeps this run consistent even if the menu choice changes
            // while the worker is busy.
            var projectionTypeForRun = _projectionType;

            // A background thread does not keep the process alive on exit, and BelowNormal
            // priority favors the interface thread.
            _processingThread = new Thread(() => ProcessDataBackground(location, distanceMeters, projectionTypeForRun, runToken, myGeneration))
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
            _processingThread.Start();

            // Solution continues. Scheduled for 100ms later to catch the result if it's ready.
            OnPingDocument()?.ScheduleSolution(100, doc => { });
        }

        /// <summary>
        /// Runs on the worker thread. Every path that produces an outcome goes through
        /// PublishResult, except cancellation, which leaves nothing to show. The finally block
        /// clears the busy flag and schedules a re-solve, but only for the latest generation.
        /// </summary>
        private void ProcessDataBackground(string location, double distanceMeters, CoordinateProjection.ProjectionType projectionType, System.Threading.CancellationToken runToken, long myGeneration)
        {
            var result = new CityBlockResult();
            var _stopwatch = Stopwatch.StartNew();

            try
            {
                // 1. Parse Location
                double Lat, Lon;
                try
                {
                    (Lat, Lon) = ParseLocation(location);
                }
                catch (Exception ex)
                {
                    // The parse error text becomes the component's error message at Error level.
                    result.ErrorMessage = ex.Message;
                    result.ErrorLevel = GH_RuntimeMessageLevel.Error;
                    PublishResult(result, myGeneration);
                    return;
                }

                // Center reference for projection (Shared logic)
                double refLat = Lat;

                // Converts the radius in metres to degree offsets; longitude is divided by
                // cos(latitude) because a degree of longitude shrinks away from the equator.
                // Example: 500 m at latitude 60 gives 500/111320 ≈ 0.00449° of latitude and
                // 0.00449/0.5 ≈ 0.00898° of longitude.
                double distanceToLatDegrees = distanceMeters / 111320.0;
                double distanceToLonDegrees = distanceMeters / (111320.0 * Math.Cos(Lat * Math.PI / 180.0));

                double minLat = Lat - distanceToLatDegrees;
                double minLon = Lon - distanceToLonDegrees;
                double maxLat = Lat + distanceToLatDegrees;
                double maxLon = Lon + distanceToLonDegrees;

                // The same timeout goes into the query header and into the client call below.
                int timeout = OverpassClient.CalculateTimeoutSeconds(distanceMeters);
                // Overpass bounding boxes are ordered south, west, north, east, hence minLat,
                // minLon, maxLat, maxLon; InvariantCulture keeps a dot as decimal separator
                // whatever the machine's locale.
                string query =
                  $"[out:json][timeout:{timeout}];" +
                  "(" +
                  "  way[\"highway\"~\"^(motorway|trunk|primary|secondary|tertiary|unclassified|residential|living_street|pedestrian)$\"](" +
                      minLat.ToString(CultureInfo.InvariantCulture) + "," +
                      minLon.ToString(CultureInfo.InvariantCulture) + "," +
                      maxLat.ToString(CultureInfo.InvariantCulture) + "," +
                      maxLon.ToString(CultureInfo.InvariantCulture) + ");" +
                  ");" +
                  "out geom;";

                // The cache is looked up by the exact query text, so any change to the box or
                // timeout misses it.
                JObject root = OverpassCache.TryGet(query);
                bool fromCache = root != null;
                if (fromCache)
                {
                    UpdateMessage("Using Cached Result");
                }
                else
                {
                    UpdateMessage("Requesting Overpass...");

                    try
                    {
                        // UpdateMessage is passed as the progress callback, so retry status
                        // reaches the component label, and runToken lets StopAllThreads cut the
                        // request short.
                        root = OverpassClient.QueryWithRetry(query, timeout, runToken, UpdateMessage);
                    }
                    catch (OverpassClient.OverpassQueryException qe)
                    {
                        // The failure kind decides whether the component shows a warning or an
                        // error.
                        result.ErrorLevel = OverpassClient.MapFailureLevel(qe.Kind);
                        result.ErrorMessage = qe.Message;
                        PublishResult(result, myGeneration);
                        return;
                    }

                    // Only a freshly fetched response is stored; a cached one is not written back.
                    OverpassCache.Store(query, root);
                }

                result.FromCache = fromCache;

                // --- PROCESSING LOGIC ---
                UpdateMessage("Processing results...");

                // A way is kept only if its highway tag is one of these nine values.
                var validHighways = new HashSet<string>
                {
                    "motorway", "trunk", "primary", "secondary", "tertiary",
                    "unclassified", "residential", "living_street", "pedestrian"
                };

                // Filters ways by their tags; a missing or empty highway tag excludes the way, and
                // a pedestrian way tagged area=yes is excluded.
                Func<JObject, bool> includeTags = tags =>
                {
                    string highway = (string?)tags?["highway"];
                    if (string.IsNullOrEmpty(highway)) return false;

                    // Excluir siempre
                    if (highway == "service") return false;
                    if (highway == "footway") return false;

                    // Solo incluir si esta en validHighways.
                    // "pedestrian" se excluye si area=yes
                    if (validHighways.Contains(highway))
                    {
                        string area = (string?)tags?["area"];
                        if (highway == "pedestrian" && area == "yes") return false;
                        return true;
                    }

                    return false;
                };

                // 1. Extract Geometry and Polylines (for Viz & Download)
                var rawVerticesList = new List<List<Point3d>>(); // For Data Tree
                // Holds null for ways with fewer than two points so its indices stay aligned with
                // rawVerticesList, which the no-blocks branch relies on when pairing curves with
                // tree branches.
                var polylinesList = new List<Polyline>(); // For NURBS intersection

                // Without an elements array both lists stay empty, no regions form, and the
                // no-blocks branch publishes empty geometry.
                if (root["elements"] is JArray elements)
                {
                    foreach (var elem in elements)
                    {
                        // Only ways that carry inline geometry (from "out geom") are used; node
                        // coordinates are never looked up separately.
                        if ((string?)elem["type"] != "way") continue;
                        if (elem["geometry"] == null) continue;

                        var tags = elem["tags"] as JObject ?? new JObject();

                        if (!includeTags(tags)) continue;

                        var geometry = (JArray)elem["geometry"];
                        var pts = new List<Point3d>();

                        foreach (var node in geometry)
                        {
                            double lat = (double)node["lat"];
                            double lon = (double)node["lon"];
                            // Longitude is passed first, so X follows longitude and Y follows
                            // latitude; refLat is the input latitude for every node.
                            pts.Add(CoordinateProjection.Project(lon, lat, projectionType, refLat));
                        }

                        rawVerticesList.Add(pts);
                        polylinesList.Add(pts.Count >= 2 ? new Polyline(pts) : null);
                    }
                }

                // 2. Convert to Curves and Unify (CreateBooleanRegions)
                bool needsScaleHack = CoordinateProjection.NeedsDegreeScaleHack(projectionType);

                // Skips the null placeholders and converts each remaining polyline into a curve
                // for the boolean step.
                var validCurves = new List<Curve>();
                foreach (var pl in polylinesList)
                {
                    if (pl == null) continue;
                    Curve c = pl.ToPolylineCurve();
                    if (needsScaleHack)
                    {
                        // Scale up for small degree coordinates so boolean works
                        c = GeoUtils.ScaleProgressive(c, Point3d.Origin, 1000, 3);
                    }
                    validCurves.Add(c);
                }

                // Compute boolean regions
                var intersectPoints = new List<Point3d>();
                bool overlap = false;
                // The document's model tolerance is used both for the boolean regions and for the
                // offsets below.
                double tolerance = Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance;

                // The street curves are split in the world XY plane into regions bounded by the
                // streets.
                var booleanRegions = Curve.CreateBooleanRegions(validCurves, Plane.WorldXY, intersectPoints, overlap, tolerance);

                // Collect all boundary curves
                var allCurves = new List<Curve>();
                if (booleanRegions != null)
                {
                    // Every boundary curve of every region is collected into one flat list before
                    // filtering.
                    for (int i = 0; i < booleanRegions.RegionCount; i++)
                    {
                        allCurves.AddRange(booleanRegions.RegionCurves(i));
                    }
                }

                // closedCentroids and curvasCompacidad are filled together, so index i of one
                // matches index i of the other.
                var closedCentroids = new List<Point3d>();

                var curvasCompacidad = new List<Curve>();
                foreach (var curva in allCurves)
                {
                    // If area properties cannot be computed, the area counts as 0, so compactness
                    // is 0 and the region is rejected.
                    AreaMassProperties amp = AreaMassProperties.Compute(curva);
                    double area = amp?.Area ?? 0.0;
                    double perimetro = curva.GetLength();
                    double compacidad = CalcularCompacidad(area, perimetro);

                    // Compactness is 1 for a circle and about 0.785 for a square; a 100 by 10
                    // strip gives 4π·1000/220² ≈ 0.26 and is rejected.
                    if (compacidad > 0.35)
                    {
                        // The offset is 15 in projected units, or in degree mode 15 m converted to
                        // degrees and multiplied by 1000 to match the curves scaled up earlier.
                        double offsetDist;
                        if (needsScaleHack)
                        {
                            offsetDist = -(CalcularFactorConversion(15) * 1000);
                        }
                        else
                        {
                            offsetDist = -15;
                        }

                        try
                        {
                            // Sharp corners keep the offset as a polyline; several pieces are
                            // joined and only the first joined curve is used.
                            Curve[] offsets = curva.Offset(Plane.WorldXY, offsetDist, tolerance, CurveOffsetCornerStyle.Sharp);
                            Curve offsetCurva = null;

                            if (offsets != null && offsets.Length > 0)
                            {
                                if (offsets.Length == 1) offsetCurva = offsets[0];
                                else
                                {
                                    Curve[] joined = Curve.JoinCurves(offsets);
                                    if (joined != null && joined.Length > 0) offsetCurva = joined[0];
                                }
                            }

                            // Only a closed polyline offset is tested; any other result drops the
                            // region.
                            if (offsetCurva is PolylineCurve offsetPlCurve && offsetPlCurve.IsClosed)
                            {
                                AreaMassProperties offsetAmp = AreaMassProperties.Compute(offsetCurva);
                                double areaOffset = offsetAmp?.Area ?? 0.0;

                                // A smaller offset area means the negative offset moved inward and
                                // fitted inside the region; otherwise the region is dropped.
                                if (areaOffset < area)
                                {
                                    // The stored outline is the original region curve, not its
                                    // offset, scaled back down by 0.001 in degree mode so it
                                    // matches the projected input coordinates.
                                    Curve scaled = curva;
                                    if (needsScaleHack)
                                    {
                                        scaled = GeoUtils.ScaleProgressive(scaled, Point3d.Origin, 0.001, 3);
                                    }

                                    Point3d centroid = AreaMassProperties.Compute(scaled).Centroid;
                                    closedCentroids.Add(centroid);
                                    curvasCompacidad.Add(scaled);
                                }
                            }
                        }
                        catch (Exception) { /* Ignore offset errors for bad curves */ }
                    }
                }

                if (closedCentroids.Count > 0)
                {
                    List<int> indices;
                    // Sorts the centroids and returns their original positions, which are then
                    // used to reorder the outlines the same way.
                    var sortedPoints = SortPointsGH(closedCentroids, out indices);

                    if (sortedPoints.Count > 1)
                    {
                        // Reversing puts the centroids in descending order, so block numbering
                        // starts from the largest X.
                        sortedPoints.Reverse();
                        indices.Reverse();
                    }

                    // Reorders the outlines by the sorted indices so each outline stays paired
                    // with its centroid.
                    var sortedCurvaCompacidad = indices.Select(i => curvasCompacidad[i]).ToList();

                    var lineasList = new List<List<Point3d>>();
                    foreach (var curva in sortedCurvaCompacidad)
                    {
                        List<Curve> explodedCrvs = new List<Curve>();
                        // The boolean result is exploded into segments; the boolean return value
                        // is not needed here.
                        CurveSegments(explodedCrvs, curva, true);
                        var lineVertices = new List<Point3d>();
                        if (explodedCrvs.Count > 0)
                        {
                            // The first segment's start plus every segment's end gives the
                            // vertices; a closed square of four segments yields five points, the
                            // last repeating the first.
                            lineVertices.Add(explodedCrvs[0].PointAtStart);
                            foreach (var crv in explodedCrvs)
                            {
                                lineVertices.Add(crv.PointAtEnd);
                            }
                        }
                        lineasList.Add(lineVertices);
                    }

                    // One branch per block in sorted order, so branch i matches centroid i and the
                    // "Block_i" label in the preview.
                    var vert = ListOfListsToTree(lineasList);
                    vert.SimplifyPaths();

                    // The input location is projected the same way as the streets so distances are
                    // measured in the same units.
                    Point3d userCoord = CoordinateProjection.Project(Lon, Lat, projectionType, refLat);
                    var closestPoints = new List<Point3d>();

                    foreach (var curva in sortedCurvaCompacidad)
                    {
                        double t;
                        // Only outlines for which a closest parameter is found add a candidate
                        // point.
                        if (curva.ClosestPoint(userCoord, out t))
                        {
                            closestPoints.Add(curva.PointAt(t));
                        }
                    }

                    // Keeps the candidate with the smallest distance; if there are no candidates,
                    // pt stays Unset and Point becomes null below.
                    Point3d pt = Point3d.Unset;
                    double minDist = double.MaxValue;
                    foreach (var p in closestPoints)
                    {
                        double d = userCoord.DistanceTo(p);
                        if (d < minDist)
                        {
                            minDist = d;
                            pt = p;
                        }
                    }

                    // Elapsed time covers parsing, fetching or cache lookup, and geometry
                    // processing.
                    _stopwatch.Stop();

                    result.HasClosedBlocks = true;
                    result.Point = closestPoints.Count > 0 ? pt : (Point3d?)null;
                    result.Centroids = sortedPoints;
                    result.Polylines = sortedCurvaCompacidad;
                    result.VerticesTree = vert;
                    result.TimeMessage = $"Elapsed time: {_stopwatch.Elapsed.TotalSeconds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)} seconds";
                    result.PreviewCurves = sortedCurvaCompacidad;
                    result.PreviewVertices = lineasList;
                    result.PreviewCoordinate = result.Point;
                    result.PreviewCentroids = sortedPoints;

                    PublishResult(result, myGeneration);
                }
                else
                {
                    // No closed block survived the filters, so the projected streets are published
                    // as raw curves and vertices, with null entries kept for short ways.
                    var rawTree = ListOfListsToTree(rawVerticesList);
                    rawTree.SimplifyPaths();
                    var rawCurves = polylinesList.Select(pl => pl == null ? null : pl.ToPolylineCurve()).ToList();

                    result.HasClosedBlocks = false;
                    result.RawPolylines = rawCurves;
                    result.RawVerticesTree = rawTree;
                    result.PreviewCurves = rawCurves;
                    result.PreviewVertices = rawVerticesList;
                    result.PreviewCoordinate = null;
                    result.PreviewCentroids = new List<Point3d>();

                    PublishResult(result, myGeneration);
                }
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Any other unexpected failure is shown as an Error with the exception text.
                result.ErrorLevel = GH_RuntimeMessageLevel.Error;
                result.ErrorMessage = $"Unexpected error: {ex.Message}";
                PublishResult(result, myGeneration);
            }
            finally
            {
                // Only reset isProcessing if we are still the latest run (prevent race condition)
                if (Interlocked.Read(ref _runGeneration) == myGeneration)
                {
                    // A stale worker skips this block, so it cannot clear the busy flag of a newer
                    // run.
                    _isProcessing = false;

                    // Wake up the UI so it can pick up the pending result and display it.
                    // Schedule a solution on the GH document thread so the result is shown promptly.
                    OnPingDocument()?.ScheduleSolution(50, scheduledDoc => ExpireSolution(false));
                }
            }
        }

        /// <summary>
        /// Stores a result only if this run is still the latest generation; a stale result is
        /// dropped without notice.
        /// </summary>
        private void PublishResult(CityBlockResult result, long myGeneration)
        {
            if (Interlocked.Read(ref _runGeneration) != myGeneration) return;
            _pendingResult = result;
            // The scheduled solution set up in ProcessDataBackground's completion path will expire this
            // component so SolveInstance gets a chance to pick up the result; 
        }

        private void UpdateMessage(string message)
        {
            // Called from the worker to show progress on the component label.
            Message = message;
        }

        /// <summary>
        /// Cancels and waits for the current worker before the token source is released. It is
        /// called on input changes, when Run is off, on lock, on removal and before each launch.
        /// </summary>
        private void StopAllThreads()
        {
            // The busy flag is cleared first, so the next solve does not wait on a run being
            // stopped.
            _isProcessing = false;
            // Cancel any in-flight Overpass HTTP request and its backoff wait first so the worker thread
            // exits promptly instead of sitting out the backoff delays that may have accumulated
            // across retries, and so it never sleeps past a Run toggle or SetParamExpiredState.
            _runCts?.Cancel();
            if (_processingThread != null && _processingThread.IsAlive)
            {
                // Give it a moment to finish; if it doesn't, it is abandoned.
                _processingThread.Join(1000);
            }
            // Disposal comes after the join so a worker that finished in time no longer uses the
            // token.
            _runCts?.Dispose();
            _runCts = null;
        }

        // --- REQUIRED OVERRIDES FOR THREAD SAFETY ---

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // A locked component does no work, so any running worker is stopped before the solve.
            if (Locked)
            {
                StopAllThreads();
            }
        }

        public override void RemovedFromDocument(Grasshopper.Kernel.GH_Document document)
        {
            // Removing the component cancels its worker and waits briefly for it.
            StopAllThreads();
            base.RemovedFromDocument(document);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            if (!base.Write(writer))
                return false;
            // The projection is stored as its integer enum value.
            writer.SetInt32("ProjectionType", (int)_projectionType);
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // Unknown, missing or unreadable projection values all fall back to Plate Carrée, and
            // the read still succeeds once the base read succeeded.
            if (!base.Read(reader))
                return false;
            try
            {
                if (reader.ItemExists("ProjectionType"))
                {
                    int projectionValue = reader.GetInt32("ProjectionType");
                    _projectionType = Enum.IsDefined(typeof(CoordinateProjection.ProjectionType), projectionValue)
                        ? (CoordinateProjection.ProjectionType)projectionValue
                        : CoordinateProjection.ProjectionType.PlateCarree;
                }
                else
                {
                    // Legacy files saved without the projection choice keep the original raw-degree behavior.
                    _projectionType = CoordinateProjection.ProjectionType.PlateCarree;
                }
            }
            catch
            {
                _projectionType = CoordinateProjection.ProjectionType.PlateCarree;
            }
            return true;
        }

        public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            // Adds a disabled "Projection" label followed by three checked items, only one of
            // which is checked at a time.
            base.AppendAdditionalMenuItems(menu);

            // Separator above the section header.
            GH_DocumentObject.Menu_AppendSeparator(menu);

            var header = new System.Windows.Forms.ToolStripMenuItem("Projection");
            header.Enabled = false;
            menu.Items.Add(header);

            var itemPc = new System.Windows.Forms.ToolStripMenuItem("Plate Carrée");
            itemPc.Checked = _projectionType == CoordinateProjection.ProjectionType.PlateCarree;
            itemPc.Click += (s, e) => SetProjection(CoordinateProjection.ProjectionType.PlateCarree);
            menu.Items.Add(itemPc);

            var itemWm = new System.Windows.Forms.ToolStripMenuItem("Web Mercator");
            itemWm.Checked = _projectionType == CoordinateProjection.ProjectionType.WebMercator;
            itemWm.Click += (s, e) => SetProjection(CoordinateProjection.ProjectionType.WebMercator);
            menu.Items.Add(itemWm);

            var itemMetric = new System.Windows.Forms.ToolStripMenuItem("Metric");
            itemMetric.Checked = _projectionType == CoordinateProjection.ProjectionType.Metric;
            itemMetric.Click += (s, e) => SetProjection(CoordinateProjection.ProjectionType.Metric);
            menu.Items.Add(itemMetric);
        }

        /// <summary>
        /// Choosing the current projection does nothing; otherwise the change is recorded for undo
        /// and the solution is expired, which SolveInstance sees as an input change.
        /// </summary>
        private void SetProjection(CoordinateProjection.ProjectionType type)
        {
            if (_projectionType == type)
                return;
            RecordUndoEvent("Change Projection");
            _projectionType = type;
            ExpireSolution(true);
        }

        /// <summary>
        /// Produces the projection name used in the component messages; values not listed map to
        /// "Plate Carrée".
        /// </summary>
        private static string ProjectionLabel(CoordinateProjection.ProjectionType type)
        {
            switch (type)
            {
                case CoordinateProjection.ProjectionType.WebMercator:
                    return "Web Mercator";
                case CoordinateProjection.ProjectionType.Metric:
                    return "Metric";
                case CoordinateProjection.ProjectionType.PlateCarree:
                default:
                    return "Plate Carrée";
            }
        }

        // --------------------------------------------

        // Helper methods

        private static (double, double) ParseLocation(string location)
        {
            // The text is sanitized and parsed, and a plain Exception with a format message is
            // thrown for unparsable input, fewer than two values, or values of implausible size;
            // ProcessDataBackground shows that message.
            string sanit = CoordinateSwapUtils.Sanitize(location);
            double[] values;
            try
            {
                values = CoordinateSwapUtils.ParseValues(sanit);
            }
            catch (FormatException)
            {
                throw new Exception("La cadena de texto Location no tiene el formato correcto 'lat,lon'");
            }

            if (values.Length < 2 || !CoordinateSwapUtils.HasPlausibleMagnitude(values))
            {
                throw new Exception("La cadena de texto Location no tiene el formato correcto 'lat,lon'");
            }

            double first = values[0];
            double second = values[1];

            // Input is intentionally "lat,lon". If the pair looks like a valid "lon,lat"
            // instead (latitude out of range), swap it so it works either way.
            if (Math.Abs(first) > 90)
            {
                return (second, first);
            }

            return (first, second);
        }

        private static double CalcularCompacidad(double area, double perimetro)
        {
            // Returns 4πA/P², and 0 for a zero perimeter. Example: a 100 by 100 square gives
            // 4π·10000/160000 ≈ 0.785.
            return perimetro == 0 ? 0 : (4 * Math.PI * area) / (perimetro * perimetro);
        }

        private static double CalcularFactorConversion(double distanciaMetros)
        {
            // 1 grado ≈ 111,194.92664455873 metros
            return distanciaMetros / 111194.92664455873;
        }

        // Sorts points, returning sorted points AND indices
        private static List<Point3d> SortPointsGH(List<Point3d> points, out List<int> indices)
        {
            // Each point is tagged with its original index so the sort order can be applied to
            // other parallel lists.
            var tagged = points.Select((pt, idx) => (pt, idx)).ToList();
            tagged.Sort((a, b) =>
            {
                // Invalid points sort after valid ones; valid points follow Point3d.CompareTo,
                // which orders by X, then Y, then Z. Example: (5,0), (1,2), (3,1) sort to indices
                // [1,2,0].
                if (!a.pt.IsValid) return b.pt.IsValid ? 1 : 0;
                if (!b.pt.IsValid) return -1;
                return a.pt.CompareTo(b.pt);
            });

            indices = tagged.Select(t => t.idx).ToList();
            return tagged.Select(t => t.pt).ToList();
        }

        // Converts List<List<Point3d>> to DataTree<Point3d>
        private static DataTree<T> ListOfListsToTree<T>(List<List<T>> input)
        {
            // Each inner list i becomes branch {i} with items in order; an empty list still gets
            // an empty branch so the branch count matches the list count.
            var tree = new DataTree<T>();
            for (int i = 0; i < input.Count; i++)
            {
                var path = new Grasshopper.Kernel.Data.GH_Path(i);
                if (input[i].Count == 0)
                    tree.EnsurePath(path);
                else
                {
                    for (int j = 0; j < input[i].Count; j++)
                    {
                        tree.Insert(input[i][j], path, j);
                    }
                }
            }
            return tree;
        }

        // Explodes a curve into its segments (lines, arcs or NURBS spans).
        private static bool CurveSegments(List<Curve> list, Curve curve, bool recursive)
        {
            // A null curve adds nothing and returns false.
            if (curve is null) return false;

            if (curve is PolyCurve polycrv)
            {
                // With recursion, nested polycurves are flattened first and each exploded piece is
                // split again.
                if (recursive) polycrv.RemoveNesting();
                Curve[] segments = polycrv.Explode();

                if (segments == null || segments.Length == 0)
                    return false;

                if (recursive)
                {
                    foreach (var segment in segments)
                        CurveSegments(list, segment, recursive);
                }
                else
                {
                    foreach (var segment in segments)
                        list.Add(segment);
                }
                return true;
            }

            // Polyline curves are split into one line per consecutive point pair, so n points give
            // n−1 lines.
            if (curve is PolylineCurve polyline)
            {
                for (int i = 0; i < polyline.PointCount - 1; i++)
                {
                    Point3d a = polyline.Point(i);
                    Point3d b = polyline.Point(i + 1);
                    list.Add(new LineCurve(a, b) as Curve);
                }
                return true;
            }

            // Other curves that are exactly polylines are split the same way.
            if (curve.TryGetPolyline(out Polyline polyline2))
            {
                for (int i = 0; i < polyline2.Count - 1; i++)
                {
                    Point3d a = polyline2[i];
                    Point3d b = polyline2[i + 1];
                    list.Add(new LineCurve(a, b) as Curve);
                }
                return true;
            }

            // Lines and arcs are added as duplicates, so the caller's list never shares geometry
            // with the input curve.
            if (curve is LineCurve line) { list.Add(line.DuplicateCurve()); return true; }
            if (curve is ArcCurve arc) { list.Add(arc.DuplicateCurve()); return true; }

            // Anything else is converted to NURBS and split at its kinks.
            return CurveSegments(list, curve.ToNurbsCurve());
        }

        // Returns all segments of a NURBS curve, which can include lines, arcs and splines
        private static bool CurveSegments(List<Curve> list, NurbsCurve nurbs)
        {
            // The starting count lets the method detect whether any segment was added.
            int count = list.Count;

            if (nurbs is null)
                return false;

            double t0 = nurbs.Domain.Min;
            double t1 = nurbs.Domain.Max;

            double t;
            // Each C1 discontinuity closes a span from the previous break; spans shorter than
            // 1e-16 are skipped and invalid trims are left out.
            while (nurbs.GetNextDiscontinuity(Continuity.C1_locus_continuous, t0, t1, out t))
            {
                Interval domain = new Interval(t0, t);
                t0 = t;

                if (domain.Length < 1e-16)
                    continue;
                var segment = nurbs.Trim(domain);
                if (segment.IsValid)
                    list.Add(segment);
            }

            // The span after the last break runs to the end of the domain.
            Interval last_domain = new Interval(t0, t1);
            if (last_domain.Length > 1e-16)
            {
                var segment = nurbs.Trim(last_domain);
                if (segment.IsValid)
                    list.Add(segment);
            }

            // If no span was added, the whole NURBS curve is added so the caller never gets zero
            // segments from a valid curve.
            if (list.Count == count)
            {
                list.Add(nurbs);
            }
            return true;
        }
        // ---------------------------------------

        private class CityBlockResult
        {
            /// <summary>
            /// Carries one run's outcome from the worker to SolveInstance. Exactly one of three
            /// shapes is filled: an error message, closed blocks with point, centroids and time, or
            /// raw street geometry when no blocks were found.
            /// </summary>
            public string ErrorMessage;
            public GH_RuntimeMessageLevel ErrorLevel;
            public bool HasClosedBlocks;
            public bool FromCache;
            public Point3d? Point;
            public List<Point3d> Centroids;
            public List<Curve> Polylines;
            public DataTree<Point3d> VerticesTree;
            public string TimeMessage;

            // Populated when no closed blocks were found (the Overpass response still had usable geometry
            // to preview, even though no closed polygon could be derived from it).
            public List<Curve> RawPolylines;
            public DataTree<Point3d> RawVerticesTree;
            public List<Curve> PreviewCurves;
            public List<List<Point3d>> PreviewVertices;
            public Point3d? PreviewCoordinate;
            public List<Point3d> PreviewCentroids;
        }

        /// <summary>
        /// Allows the component to draw its own viewport preview.
        /// </summary>
        public override bool IsPreviewCapable => true;

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Everything is drawn from the preview fields, which are replaced together when a
            // result is displayed.
            if (_lastRun == true) // Solo dibujar los resultados hasta que se presiona el boton Run
            {
                // Dibujo del marcador del punto mas cercano
                if (_previewCoordinate != null)
                {
                    args.Display.DrawPoint(_previewCoordinate.Value, Rhino.Display.PointStyle.RoundControlPoint, Color.Black, Color.Yellow, 10, 0, 4, 0, true, true);
                }

                foreach (var bpoly in _previewCurves)
                {
                    if (bpoly != null)
                        args.Display.DrawCurve(bpoly, Color.Black, 1);
                }

                // Each centroid gets a "Block_i" text dot matching the branch order of the vertex
                // output, but the dots are drawn only while the component is selected.
                for (int i = 0; i < _previewCentroids.Count; i++)
                {
                    Point3d pt = _previewCentroids[i];
                    var dot = new Rhino.Geometry.TextDot("Block_" + i.ToString(), pt);
                    if (Attributes.Selected)
                        args.Display.DrawDot(dot, Color.Black, Color.White, Color.Black);
                }
            }
        }

        /// <summary>
        /// Places the component in the secondary section of its toolbar panel.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override Bitmap Icon => StreetDataInsight.Properties.Resources.OSM_CityBlockBuilder;

        /// <summary>
        /// Grasshopper identifies the component type in saved documents by this GUID, so changing
        /// it stops existing files from finding the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("d0801329-ac5d-4a5b-ad23-904e3212a3cc");
    }
}
