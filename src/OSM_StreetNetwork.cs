/*
 * Turns a "lat,lon" text and a radius in meters into OpenStreetMap street geometry inside
 * Grasshopper. It outputs unique street names, joined curves per street, a highway type per curve,
 * and the street point nearest the center. When Run is true, SolveInstance starts a background
 * thread that builds a bounding box, reads the Overpass response from OverpassCache or queries
 * OverpassClient, then projects, groups, joins and flattens the ways into two trees of identical
 * shape. The thread hands its StreetNetworkResult over through PublishResult and then schedules a
 * re-solve, and SolveInstance polls every 100 ms until it can consume that result. A generation
 * counter lets only the most recently started run publish, and any change to the inputs or
 * projection cancels and discards work in flight. The viewport preview colors curves by highway
 * type, and the projection is picked from the context menu and saved with the document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using System.Text.RegularExpressions;
using Grasshopper.Kernel.Data;
using System.IO;
using System.IO.Compression;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;
using Grasshopper.GUI;
using Grasshopper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace StreetDataInsight
{
    /// <summary>
    /// State is shared between the UI thread and one worker thread: the worker writes only
    /// _pendingResult, _isProcessing and Message, and SolveInstance reads them on later solves.
    /// </summary>
    public class OSM_StreetNetwork : GH_Component
    {
        // Opcion para visualizar la coordenada
        private Point3d? _previewCoordinate = null;

        // Variables para compartir
        private bool _lastRun = false;

        // CRS del sistema de proyección empleado en el canvas.
        // La conversión OSM (lat/lon) -> unidades de Rhino se hace vía CoordinateProjection.
        private CoordinateProjection.ProjectionType _projectionType = CoordinateProjection.ProjectionType.PlateCarree;

        // Estado del proceso en segundo plano
        private Thread _processingThread;
        /// <summary>
        /// Set true when a run starts and cleared by StopAllThreads or by the worker's finally
        /// block (only while its generation is still current); SolveInstance polls it to tell
        /// whether a run is still in flight.
        /// </summary>
        private volatile bool _isProcessing;
        /// <summary>
        /// One token source per run; StopAllThreads cancels and disposes it, and its token reaches
        /// OverpassClient.QueryWithRetry so a pending request can stop early.
        /// </summary>
        private CancellationTokenSource _runCts;
        /// <summary>
        /// Incremented with Interlocked for each run started; every worker captures its own value
        /// and compares it in PublishResult and in its finally block, so results from superseded
        /// runs are ignored.
        /// </summary>
        private long _runGeneration;
        /// <summary>
        /// These three fields hold the inputs seen on the previous solve; _lastDistanceInput starts
        /// as NaN, which never equals any number, so the very first solve always counts as an input
        /// change.
        /// </summary>
        private string _lastLocationInput;
        private double _lastDistanceInput = double.NaN;
        private CoordinateProjection.ProjectionType _lastProjectionType;
        /// <summary>
        /// Written by PublishResult on the worker thread and consumed exactly once by
        /// SolveInstance, which clears it before using it; it is also dropped whenever inputs
        /// change or Run is off.
        /// </summary>
        private StreetNetworkResult _pendingResult;

        // Prioridad de los tipos de vía OSM (menor = más importante)
        private static readonly Dictionary<string, int> _highwayRank = new Dictionary<string, int>
        {
            { "motorway", 0 },
            { "motorway_link", 1 },
            { "trunk", 2 },
            { "trunk_link", 3 },
            { "primary", 4 },
            { "primary_link", 5 },
            { "secondary", 6 },
            { "secondary_link", 7 },
            { "tertiary", 8 },
            { "tertiary_link", 9 },
            { "unclassified", 10 },
            { "residential", 11 },
            { "living_street", 12 },
            { "pedestrian", 13 },
            { "service", 14 },
            { "footway", 15 },
            { "path", 16 },
            { "cycleway", 17 },
            { "track", 18 },
            { "steps", 19 }
        };

        /// <summary>
        /// Link roads share their parent road's color; any tag not listed here, including
        /// "unknown", falls back to _defaultHighwayColor through GetHighwayColor.
        /// </summary>
        private static readonly Dictionary<string, Color> _highwayColors = new Dictionary<string, Color>
        {
            { "motorway",       Color.FromArgb(230,  55,  55) },
            { "motorway_link",  Color.FromArgb(230,  55,  55) },
            { "trunk",          Color.FromArgb(235, 100,  55) },
            { "trunk_link",     Color.FromArgb(235, 100,  55) },
            { "primary",        Color.FromArgb(245, 150,  40) },
            { "primary_link",   Color.FromArgb(245, 150,  40) },
            { "secondary",      Color.FromArgb(230, 200,  60) },
            { "secondary_link", Color.FromArgb(230, 200,  60) },
            { "tertiary",       Color.FromArgb(235, 225, 150) },
            { "tertiary_link",  Color.FromArgb(235, 225, 150) },
            { "unclassified",   Color.FromArgb(200, 200, 200) },
            { "residential",    Color.FromArgb(225, 225, 225) },
            { "living_street",  Color.FromArgb(140, 200, 180) },
            { "pedestrian",     Color.FromArgb(100, 200, 120) },
            { "service",        Color.FromArgb(160, 170, 190) },
            { "footway",        Color.FromArgb(150, 220, 150) },
            { "path",           Color.FromArgb(150, 220, 150) },
            { "cycleway",       Color.FromArgb( 90, 150, 220) },
            { "track",          Color.FromArgb(170, 130,  90) },
            { "steps",          Color.FromArgb(150, 220, 150) },
        };

        private static readonly Color _defaultHighwayColor = Color.FromArgb(190, 190, 190);

        /// <summary>
        /// These three lists are parallel by index: curve i is drawn in the color of type i and
        /// labelled with name i. They start empty, so nothing is drawn before the first result, and
        /// each consumed result replaces all three.
        /// </summary>
        private List<Curve> _previewCurves = new List<Curve>();
        private List<string> _previewNames = new List<string>();
        private List<string> _previewTypes = new List<string>();

        /// <summary>
        /// Registers the component's display names and its tab and panel, and calls
        /// OverpassClient.EnsureInitialized for every instance created, including instances loaded
        /// from a file.
        /// </summary>
        public OSM_StreetNetwork()
          : base(
              "OSM | Street Network Builder",
              "Street Network Builder",
              "Builds a street network using OpenStreetMap.",
              "StreetDataInsight",
              "02 | StreetData")
        {
            OverpassClient.EnsureInitialized();
        }

        /// <summary>
        /// Location is optional, so a missing value arrives as null and produces the "Waiting for
        /// Location" message instead of Grasshopper's missing-input error.
        /// </summary>
        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Location", "Loc", "The coordinates in the format \"latitude,longitude\" (e.g., \"19.355720782526816,-99.1900035901753\").", GH_ParamAccess.item);
            // The default of 300 meters also applies when the value is zero, because SolveInstance
            // replaces 0 with 300.
            pManager.AddNumberParameter("Radius", "Rad", "The radius of query from the Location point in meters.", GH_ParamAccess.item, 300);
            pManager.AddBooleanParameter("Run", "Run", "A boolean value to trigger the street network construction.", GH_ParamAccess.item, false);
            pManager[0].Optional = true;
        }

        /// <summary>
        /// Output indices 0 to 4 match the DA.SetData calls in SolveInstance; outputs 2 and 3 are
        /// filled from trees built with the same paths and item counts.
        /// </summary>
        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("Point Coordinates", "PtCoord", "The nearest location on a detected street, returned as a tuple (longitude, latitude) for visualization. Units depend on the Projection selected via the right-click context menu: degrees for Plate Carrée, meters for Web Mercator/Metric.", GH_ParamAccess.item);
            pManager.AddTextParameter("Street Names", "StNm", "The list of unique street names within the specified radius.", GH_ParamAccess.list);
            pManager.AddCurveParameter("Street Polylines", "StPoly", "The data tree containing street polylines. Units depend on the Projection selected via the right-click context menu: degrees for Plate Carrée, meters for Web Mercator/Metric.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Street Types", "StType", "OSM 'highway' road type per curve in Street_Polylines (same tree shape -- branch and item count match exactly, so Street_Types[i] always corresponds to Street_Polylines[i]). If a street's segments carry more than one highway tag, the highest-ranked one is used (motorway > trunk > primary > secondary > tertiary > unclassified > residential > living_street > pedestrian > others).", GH_ParamAccess.tree);
            pManager.AddTextParameter("Time", "Time", "The time taken to build the street network.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Runs once per solve and acts as a small state machine. With valid inputs and Run true,
        /// it either consumes a finished result (Path 1), re-polls while a run is in flight (Path
        /// 2), or starts a new background run (Path 3). Otherwise it cancels any run and shows a
        /// status message.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Retrieve input values
            string location = null;
            DA.GetData(0, ref location);

            double distance = 0;
            // A missing or zero radius becomes 300; negative values pass through unchanged into
            // the bounding-box math.
            if (!DA.GetData(1, ref distance) || distance == 0)
            {
                distance = 300;
            }

            bool run = false;
            DA.GetData(2, ref run);

            // Invalidate any computed result if the inputs or projection changed,
            // so the Run button needs to be pressed again. Detection uses value comparison
            if (_lastLocationInput != location ||
                _lastDistanceInput != distance ||
                _lastProjectionType != _projectionType)
            {
                // The new values are recorded before the stop so the next solve with the same
                // inputs does not cancel again. For example, changing Radius from 300 to 500 while
                // a request is running cancels it, so no result for 300 m can ever reach the
                // outputs.
                _lastLocationInput = location;
                _lastDistanceInput = distance;
                _lastProjectionType = _projectionType;

                if (_isProcessing || _pendingResult != null)
                {
                    StopAllThreads();
                    _pendingResult = null;
                }
            }

            // Null or empty text stops any run and writes a single space to Time; the other
            // outputs stay empty, and clearing _lastRun hides the preview.
            if (string.IsNullOrEmpty(location))
            {
                Message = "Waiting for Location";
                _lastRun = false;
                StopAllThreads();
                DA.SetData(4, " ");
                return;
            }

            // Run off or component locked: any run is cancelled and any finished result is
            // discarded. The message shows the radius with no decimals, so 300.4 is shown as
            // "Radius: 300m".
            if (!run || Locked)
            {
                Message = $"Ready to Execute ({ProjectionLabel(_projectionType)}):\n{location} | Radius: {distance:F0}m";
                _lastRun = false;
                StopAllThreads();
                _pendingResult = null;
                return;
            }

            // Enables DrawViewportWires; this flag stays true while the run is in flight, so the
            // previous preview lists keep drawing until they are replaced.
            _lastRun = true;

            // Path 1: result already available from a previous background run.
            if (_pendingResult != null)
            {
                // The result is taken and cleared first so it is consumed once. A later solve with
                // the same inputs and Run still true falls through to Path 3 and starts another
                // run, which may then be served from the cache.
                var result = _pendingResult;
                _pendingResult = null;

                // Error results carry the level chosen by the worker (parse error, Overpass
                // failure kind or unexpected exception), and no outputs are set.
                if (result.ErrorMessage != null)
                {
                    AddRuntimeMessage(result.ErrorLevel, result.ErrorMessage);
                    Message = "Error";
                    return;
                }

                // The query returned no usable ways, which is reported as a warning rather than an
                // error.
                if (!result.HasElements)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Overpass query succeeded, but no streets were found within this radius.");
                    if (result.FromCache)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Served from cache.");
                    }
                    Message = "0 streets found";
                    return;
                }

                // Point is null when no curve yielded a closest point, and output 0 is then left
                // empty.
                if (result.Point != null) DA.SetData(0, result.Point.Value);
                DA.SetDataList(1, result.Names);
                DA.SetDataTree(2, result.PolylinesTree);
                DA.SetDataTree(3, result.TypesTree);
                DA.SetData(4, result.TimeMessage);

                // The preview lists are swapped for the result's lists as whole objects, so
                // drawing never mixes two runs.
                _previewCurves = result.PreviewCurves;
                _previewNames = result.PreviewNames;
                _previewTypes = result.PreviewTypes;
                _previewCoordinate = result.PreviewCoordinate;

                if (result.FromCache)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Served from cache.");
                }

                // Names holds unique names, and every nameless way shares the name "NaN", so all
                // of them together add one to this count.
                Message = result.FromCache
                    ? $"Completed ({ProjectionLabel(_projectionType)}): {result.Names.Count} streets found (cached)"
                    : $"Completed ({ProjectionLabel(_projectionType)}): {result.Names.Count} streets found";
                return;
            }

            // Path 2: a run request is still in flight; poll briefly until it completes.
            if (_isProcessing)
            {
                // A re-solve is scheduled 100 ms later with an empty callback; that solve
                // re-enters SolveInstance and lands in Path 1 once the worker has published.
                OnPingDocument()?.ScheduleSolution(100, delegate (GH_Document doc) { });
                return;
            }

            // Path 3: start a new background run.

            // Defensive: cancel and join any lingering run before starting a new one.
            StopAllThreads();

            // Set before the thread starts so the scheduled solve below already sees a run in
            // flight and polls instead of starting a second one.
            _isProcessing = true;
            Message = "Requesting Overpass...";

            _runCts = new CancellationTokenSource();
            CancellationToken runToken = _runCts.Token;
            // The incremented value becomes this run's identity; any later run increments the
            // counter again and makes this run's result unpublishable.
            long myGeneration = Interlocked.Increment(ref _runGeneration);
            // The projection is copied so this run keeps its own value; changing the menu choice
            // meanwhile cancels the run through the input-change check.
            CoordinateProjection.ProjectionType projectionTypeForRun = _projectionType;

            // A background thread does not keep the host process alive on exit, and below-normal
            // priority keeps the UI thread responsive.
            _processingThread = new Thread(() => ProcessDataBackground(location, distance, projectionTypeForRun, runToken, myGeneration))
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
            _processingThread.Start();

            // This first poll starts the Path 2 loop, which ends when the worker's finally block
            // expires the solution.
            OnPingDocument()?.ScheduleSolution(100, delegate (GH_Document doc) { });
        }

        // Runs on a background thread; the result is handed over via PublishResult.
        private void ProcessDataBackground(string location, double distance, CoordinateProjection.ProjectionType projectionType, CancellationToken runToken, long myGeneration)
        {
            // Filled step by step; every exit path publishes it except cancellation, which
            // publishes nothing.
            var result = new StreetNetworkResult();
            // Timing covers parsing, the cache or network step and all geometry processing, and
            // stops just before the result is filled.
            Stopwatch stopwatch = Stopwatch.StartNew();

            try
            {
                // 1. Parse input
                double centerLat, centerLon;
                // Parse failures end the run with an Error-level result that carries
                // ParseLocation's message.
                try
                {
                    (centerLat, centerLon) = ParseLocation(location);
                }
                catch (Exception ex)
                {
                    result.ErrorLevel = GH_RuntimeMessageLevel.Error;
                    result.ErrorMessage = ex.Message;
                    PublishResult(result, myGeneration);
                    return;
                }

                // 2. Bounding box
                double originLat = centerLat;
                // One degree of latitude is taken as 111320 m, so a 300 m radius gives deltaLat =
                // 300 / 111320 ≈ 0.002695°.
                double deltaLat = distance / 111320.0;
                // Longitude degrees shrink with cos(latitude). At latitude 19.36°, cos ≈ 0.9435,
                // so 300 m gives 300 / 105030 ≈ 0.002856°. The box is a square of half-side equal
                // to the radius, so its corners reach beyond the radius.
                double deltaLon = distance / (111320.0 * Math.Cos(centerLat * Math.PI / 180.0));

                double minLat = centerLat - deltaLat;
                double minLon = centerLon - deltaLon;
                double maxLat = centerLat + deltaLat;
                double maxLon = centerLon + deltaLon;

                // One timeout value is used both in the query header and for the client call.
                int timeout = OverpassClient.CalculateTimeoutSeconds(distance);
                // The bounding box is written south, west, north, east with InvariantCulture so
                // decimals always use '.' regardless of the user's locale. "out geom" returns each
                // way with inline node coordinates, which the geometry loop reads. The full query
                // string is the cache key, and because it does not include the projection,
                // switching projection can reuse a cached response.
                string query = $"[out:json][timeout:{timeout}];" +
                "(  way[\"highway\"](" +
                minLat.ToString(CultureInfo.InvariantCulture) + "," +
                minLon.ToString(CultureInfo.InvariantCulture) + "," +
                maxLat.ToString(CultureInfo.InvariantCulture) + "," +
                maxLon.ToString(CultureInfo.InvariantCulture) + ")" + ";);" +
                "out geom;";

                // 3. Try cache first
                JObject overpassJson = OverpassCache.TryGet(query);
                // A null from TryGet means a cache miss.
                bool wasCached = (overpassJson != null);
                if (wasCached)
                {
                    // UpdateMessage is called here from the worker thread.
                    UpdateMessage("Using Cached Result");
                }
                else
                {
                    UpdateMessage("Requesting Overpass...");
                    try
                    {
                        // QueryWithRetry receives the run's token and UpdateMessage as a progress
                        // callback. OverpassQueryException becomes a result whose level depends on
                        // its Kind; cancellation reaches the OperationCanceledException catch, and
                        // any other exception reaches the general catch.
                        overpassJson = OverpassClient.QueryWithRetry(query, timeout, runToken, UpdateMessage);
                    }
                    catch (OverpassClient.OverpassQueryException ex)
                    {
                        result.ErrorLevel = OverpassClient.MapFailureLevel(ex.Kind);
                        result.ErrorMessage = ex.Message;
                        PublishResult(result, myGeneration);
                        return;
                    }

                    // Only freshly downloaded responses are stored; a cache hit is not written
                    // back.
                    OverpassCache.Store(query, overpassJson);
                }

                result.FromCache = wasCached;

                // 4. Process results
                UpdateMessage("Processing results...");
                var streetNames = new List<string>();
                var streetPolylinesRaw = new List<Polyline>();
                var streetHighwaysRaw = new List<string>();

                // A response without an "elements" array leaves all lists empty and leads to the
                // no-streets result.
                JArray elements = overpassJson["elements"] as JArray;
                if (elements != null)
                {
                    foreach (JToken element in elements)
                    {
                        // Skipping non-ways and ways without geometry keeps the three lists
                        // aligned index by index, with one entry per kept way in each.
                        if ((string)element["type"] != "way") continue;
                        if (element["geometry"] == null) continue;

                        JArray geometryArray = (JArray)element["geometry"];
                        JObject tags = element["tags"] as JObject;
                        // Nameless ways get the literal name "NaN", so they all fall into a single
                        // street group; a missing highway tag becomes "unknown".
                        string streetName = (tags?["name"] != null) ? (string)tags["name"] : "NaN";
                        string highwayType = (tags?["highway"] != null) ? (string)tags["highway"] : "unknown";

                        streetNames.Add(streetName);
                        streetHighwaysRaw.Add(highwayType);

                        // Proyección lat/lon -> unidades de Rhino según el tipo
                        // seleccionado; originLat es la latitud del origen.
                        var pts = new List<Point3d>();
                        foreach (var geomElem in geometryArray)
                        {
                            // Longitude is passed first as the x value, and originLat is the
                            // center latitude used for every point of this run.
                            pts.Add(CoordinateProjection.Project(
                                (double)geomElem["lon"], (double)geomElem["lat"],
                                projectionType, originLat));
                        }
                        // A way with fewer than two points still takes a null slot so indices stay
                        // aligned; nulls are skipped when curves are built.
                        streetPolylinesRaw.Add(pts.Count >= 2 ? new Polyline(pts) : null);
                    }
                }

                // Both lists always grow together, so this check is true exactly when no way
                // survived the filters.
                if (streetPolylinesRaw.Count == 0 || streetNames.Count == 0)
                {
                    result.HasElements = false;
                    PublishResult(result, myGeneration);
                    return;
                }

                // Sort by lowercase street name (case-insensitive alphabetical order).
                var sortedList = streetPolylinesRaw
                    .Select((poly, idx) => (Name: streetNames[idx], Polyline: poly, Highway: streetHighwaysRaw[idx]))
                    .OrderBy(x => x.Name.ToLowerInvariant(), StringComparer.Ordinal)
                    .ToList();

                // The sort above compares lowercased names ordinally and is stable, so names that
                // compare equal keep response order. Example: "avenida" comes before "calle", but
                // "álamo" sorts after "zapata" because 'á' has a higher code than 'z'.
                var sortedNames = sortedList.Select(x => x.Name).ToList();
                var sortedPolylines = sortedList.Select(x => x.Polyline).ToList();
                var sortedHighways = sortedList.Select(x => x.Highway).ToList();

                // Unique names are collected in sorted order with exact, case-sensitive
                // comparison, so "Main St" and "main st" become two separate streets.
                var cleanListUniqueNames = new List<string>();
                var seenNames = new HashSet<string>();
                foreach (var n in sortedNames)
                {
                    if (seenNames.Add(n))
                        cleanListUniqueNames.Add(n);
                }

                // Group polyline indices by street name.
                List<List<int>> grouped = new List<List<int>>();
                // Each unique name scans the whole sorted list, so the cost grows with unique
                // names times ways; each index list comes out ascending.
                foreach (var uniqueName in cleanListUniqueNames)
                {
                    var indices = new List<int>();
                    for (int i = 0; i < sortedNames.Count; i++)
                    {
                        if (sortedNames[i] == uniqueName)
                            indices.Add(i);
                    }
                    grouped.Add(indices);
                }

                // Row i holds street i's polylines, including null slots from short ways.
                List<List<Polyline>> matrixOfLists = grouped
                    .Select(idxs => idxs.Select(i => sortedPolylines[i]).ToList())
                    .ToList();

                // One highway type per street: if a street's segments carry more than one
                // distinct highway value, the highest-ranked one is used.
                List<string> matrixOfTypes = grouped
                    .Select(idxs => GetHighestRankedHighway(idxs.Select(i => sortedHighways[i])))
                    .ToList();

                // This copy is the final street order, shared by the Names output, the rows of
                // rawByCell and the slot positions inside each tree branch.
                var sortedNamesUnique = new List<string>(cleanListUniqueNames);

                // --- Build curves for preview AND export ---
                // Each street's polylines are joined into curves. In degree-based
                // projections the curves are scaled up before joining and scaled back
                // down afterwards, so the join tolerance works on comparable units.
                const double curveLinearScale = 1000.0;
                // Whether to scale up depends only on the projection; when false, curves are
                // joined in their projected units unchanged.
                bool needsDegreeScaleHack = CoordinateProjection.NeedsDegreeScaleHack(projectionType);

                // The document tolerance is in model units. Scaling by 1000 first makes it 1000
                // times finer relative to the data; for example, a tolerance of 0.01 after scaling
                // equals 0.00001 in the original degrees.
                double tolerance = GH_Component.DocumentTolerance();
                // One row per street, holding that street's joined curves, each tagged with the
                // street's name and single chosen highway type.
                var rawByCell = new List<List<(Curve Curve, string Name, string Highway)>>();
                for (int i = 0; i < matrixOfLists.Count; i++)
                {
                    string groupName = sortedNamesUnique[i];
                    string groupType = matrixOfTypes[i];
                    var rawPolylines = new List<Curve>();
                    foreach (var poly in matrixOfLists[i])
                    {
                        // Null slots from ways with fewer than two points are dropped here, so a
                        // street whose ways are all short ends up with an empty row.
                        if (poly == null) continue;
                        Curve pl = poly.ToPolylineCurve();
                        if (needsDegreeScaleHack)
                        {
                            // Each polyline is scaled about the world origin by curveLinearScale
                            // before joining.
                            pl = GeoUtils.ScaleProgressive(pl, Point3d.Origin, curveLinearScale, 3);
                        }
                        rawPolylines.Add(pl);
                    }

                    // No polylines gives an empty row and one polyline is used without joining.
                    // Several are joined, and disconnected pieces stay as separate curves; a null
                    // from JoinCurves also gives an empty row.
                    var joined = rawPolylines.Count == 0
                        ? new List<Curve>()
                        : rawPolylines.Count == 1
                            ? new List<Curve> { rawPolylines[0] }
                            : (Curve.JoinCurves(rawPolylines, tolerance, false)?.ToList() ?? new List<Curve>());

                    rawByCell.Add(joined.Select(c => (Curve: c, Name: groupName, Highway: groupType)).ToList());
                }

                // Undo the temporary scale-up applied before joining.
                var planarByCell = new List<List<(Curve Curve, string Name, string Highway)>>();
                // Every curve in every row, joined or not, was scaled up, so every one is scaled
                // back by 0.001, the reciprocal of curveLinearScale.
                foreach (var row in rawByCell)
                {
                    var planarRow = new List<(Curve, string, string)>();
                    foreach (var (c, name, type) in row)
                    {
                        Curve scaled = c;
                        if (needsDegreeScaleHack)
                        {
                            scaled = GeoUtils.ScaleProgressive(scaled, Point3d.Origin, 0.001, 3);
                        }
                        planarRow.Add((scaled, name, type));
                    }
                    planarByCell.Add(planarRow);
                }

                // Flip from (street x curve) to (curve index x street) and build the tree.
                List<List<(Curve, string, string)>> flippedLines = FlipMatrix(planarByCell);

                // Branch i holds the i-th curve of every street, with street j always at slot j.
                // Example: street A has 2 curves and B has 1, so branch 0 is [A0, B0] and branch 1
                // is [A1, empty tuple], where the padding tuple has a null Curve, Name and
                // Highway.
                DataTree<(Curve Curve, string Name, string Highway)> linesTree = ListOfListsToTree(flippedLines);

                // Curves and types trees with exactly the same shape as linesTree;
                // empty branches stay empty.
                var curvesTree = new DataTree<Curve>();
                var typesTree = new DataTree<string>();
                // The loop copies linesTree path by path into two trees, so curves and types keep
                // identical paths and item counts.
                for (int i = 0; i < linesTree.BranchCount; i++)
                {
                    GH_Path path = linesTree.Path(i);
                    var branch = linesTree.Branch(i);
                    curvesTree.EnsurePath(path);
                    typesTree.EnsurePath(path);
                    // Paths are created before the empty check so an empty branch still exists in
                    // both trees.
                    if (branch.Count == 0)
                    {
                        continue; // empty branch stays empty
                    }

                    var curves = new List<Curve>(branch.Count);
                    var highways = new List<string>(branch.Count);
                    foreach (var item in branch)
                    {
                        curves.Add(item.Curve);
                        // Padding slots have a null curve and get a null type, so type i always
                        // corresponds to curve i.
                        highways.Add(item.Curve != null ? item.Highway : null);
                    }
                    curvesTree.AddRange(curves, path);
                    typesTree.AddRange(highways, path);
                }

                var allPreviewCurves = new List<Curve>();
                var allPreviewNames = new List<string>();
                var allPreviewTypes = new List<string>();
                // The preview is flattened branch by branch; the type check is false for null
                // curves, so padding tuples never reach the preview lists.
                for (int b = 0; b < linesTree.BranchCount; b++)
                {
                    foreach (var item in linesTree.Branch(b))
                    {
                        if (item.Curve is PolylineCurve || item.Curve is LineCurve || item.Curve is NurbsCurve || item.Curve is PolyCurve)
                        {
                            allPreviewCurves.Add(item.Curve);
                            allPreviewNames.Add(item.Name);
                            allPreviewTypes.Add(item.Highway);
                        }
                    }
                }

                // --- Calculate closest point to the center ---
                var centerPoint = CoordinateProjection.Project(centerLon, centerLat, projectionType, originLat);

                // centerPoint is projected the same way as the curves, and degree curves were
                // already scaled back, so distances compare in the same units.
                var drawCoords = new List<Point3d>();
                foreach (var curve in allPreviewCurves)
                {
                    if (curve.ClosestPoint(centerPoint, out double t))
                    {
                        drawCoords.Add(curve.PointAt(t));
                    }
                }

                // The nearest point wins and ties keep the first one found; with no curves, pBase
                // stays Unset and Point becomes null further down.
                Point3d pBase = Point3d.Unset;
                double minBaseDist = double.MaxValue;
                foreach (var pt in drawCoords)
                {
                    double d = centerPoint.DistanceTo(pt);
                    if (d < minBaseDist)
                    {
                        minBaseDist = d;
                        pBase = pt;
                    }
                }

                // --- Simplify output trees ---
                curvesTree.SimplifyPaths();
                // Both trees are simplified together so their paths still match; linesTree stays
                // unsimplified, but it is used only here for the preview.
                typesTree.SimplifyPaths();

                // Stopped before the result is filled, so the handover and output writing are not
                // timed.
                stopwatch.Stop();

                result.HasElements = true;
                result.Point = drawCoords.Count > 0 ? pBase : (Point3d?)null;
                result.Names = sortedNamesUnique;
                result.PolylinesTree = curvesTree;
                result.TypesTree = typesTree;
                // Two decimals in invariant culture, so 3.456 s becomes "Elapsed time: 3.46
                // seconds".
                result.TimeMessage = "Elapsed time: " + stopwatch.Elapsed.TotalSeconds.ToString("F2", CultureInfo.InvariantCulture) + " seconds";
                result.PreviewCurves = allPreviewCurves;
                result.PreviewNames = allPreviewNames;
                result.PreviewTypes = allPreviewTypes;
                result.PreviewCoordinate = result.Point;

                // Successful runs publish here, and the finally block then requests the re-solve
                // that consumes the result.
                PublishResult(result, myGeneration);
            }
            catch (OperationCanceledException)
            {
                // Cooperative cancel of a run nobody wants anymore
                // -- nothing to publish.
                return;
            }
            catch (Exception ex)
            {
                // Any other exception is reported as an Error, with "Unexpected error: " before
                // its message.
                result.ErrorLevel = GH_RuntimeMessageLevel.Error;
                result.ErrorMessage = "Unexpected error: " + ex.Message;
                PublishResult(result, myGeneration);
            }
            finally
            {
                // This also runs after the early returns and after cancellation. Only the current
                // generation clears _isProcessing and asks for ExpireSolution 50 ms later, which
                // makes SolveInstance take Path 1.
                if (Interlocked.Read(ref _runGeneration) == myGeneration)
                {
                    _isProcessing = false;
                    OnPingDocument()?.ScheduleSolution(50, delegate (GH_Document scheduledDoc)
                    {
                        ExpireSolution(false);
                    });
                }
            }
        }

        // Only the most recently-requested run is allowed to
        // publish its result.
        private void PublishResult(StreetNetworkResult result, long myGeneration)
        {
            // Compared against the generation captured when the thread was created; a newer
            // Interlocked.Increment in SolveInstance makes the two differ.
            if (Interlocked.Read(ref _runGeneration) != myGeneration)
            {
                // A newer run request superseded this one; discard silently.
                return;
            }

            // A single reference assignment; SolveInstance reads it on the UI thread during a
            // later solve.
            _pendingResult = result;
        }

        /// <summary>
        /// Called from the worker thread as a progress callback; it only sets Message and does not
        /// request a canvas redraw.
        /// </summary>
        private void UpdateMessage(string message)
        {
            Message = message;
        }

        // Cancels the running request and waits briefly for the background thread to exit.
        private void StopAllThreads()
        {
            // Cleared first so SolveInstance does not keep polling a run that is being cancelled.
            _isProcessing = false;
            _runCts?.Cancel();
            if (_processingThread != null && _processingThread.IsAlive)
            {
                // The wait is capped at 1000 ms, so the thread may still be alive after this
                // returns; its generation checks then decide whether anything it produces is used.
                _processingThread.Join(1000);
            }
            // The ?. operators let this run repeatedly, including when no run was ever started;
            // nulling the source makes the next run create a fresh one.
            _runCts?.Dispose();
            _runCts = null;
        }

        /// <summary>
        /// Runs before each solve; a locked component stops any running request even though
        /// SolveInstance itself is still called.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();

            // Stop any running request while the component is disabled.
            if (Locked)
            {
                StopAllThreads();
            }
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            StopAllThreads();
            base.RemovedFromDocument(document);
        }

        // =====================
        // Proyección del canvas (right-click)
        //   - Guarda _projectionType en el .gh (preserva el valor seleccionado).
        // - Menú estilo "Solver Method ▶" con marca al valor activo.
        // =====================
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            // The projection is stored as an integer under the key "ProjectionType", after the
            // base component data.
            if (!base.Write(writer)) return false;
            writer.SetInt32("ProjectionType", (int)_projectionType);
            return true;
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // An unrecognized stored integer falls back to enum value 0, a missing key or any read
            // exception falls back to PlateCarree, and the method still returns true so the file
            // keeps loading.
            if (!base.Read(reader)) return false;
            try
            {
                if (reader.ItemExists("ProjectionType"))
                {
                    int v = reader.GetInt32("ProjectionType");
                    _projectionType = (CoordinateProjection.ProjectionType)
                        (Enum.IsDefined(typeof(CoordinateProjection.ProjectionType), v) ? v : 0);
                }
                else
                {
                    _projectionType = CoordinateProjection.ProjectionType.PlateCarree;
                }
            }
            catch
            {
                _projectionType = CoordinateProjection.ProjectionType.PlateCarree;
            }
            return true;
        }

        /// <summary>
        /// The disabled "Projection" item serves as a label. Each option is checked when it matches
        /// the current projection, and clicking it calls SetProjection.
        /// </summary>
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            Menu_AppendSeparator(menu);

            var header = new ToolStripMenuItem("Projection") { Enabled = false };
            menu.Items.Add(header);

            var plateCarree = new ToolStripMenuItem("Plate Carrée")
            {
                Checked = _projectionType == CoordinateProjection.ProjectionType.PlateCarree
            };
            plateCarree.Click += (s, e) => SetProjection(CoordinateProjection.ProjectionType.PlateCarree);
            menu.Items.Add(plateCarree);

            var webMercator = new ToolStripMenuItem("Web Mercator")
            {
                Checked = _projectionType == CoordinateProjection.ProjectionType.WebMercator
            };
            webMercator.Click += (s, e) => SetProjection(CoordinateProjection.ProjectionType.WebMercator);
            menu.Items.Add(webMercator);

            var metric = new ToolStripMenuItem("Metric")
            {
                Checked = _projectionType == CoordinateProjection.ProjectionType.Metric
            };
            metric.Click += (s, e) => SetProjection(CoordinateProjection.ProjectionType.Metric);
            menu.Items.Add(metric);
        }

        private void SetProjection(CoordinateProjection.ProjectionType type)
        {
            // Picking the active projection does nothing. Otherwise the undo record is taken
            // before the change so undo restores the previous value, and ExpireSolution(true)
            // triggers a solve whose input-change check cancels any run.
            if (_projectionType == type) return;
            RecordUndoEvent("Change Projection");
            _projectionType = type;
            ExpireSolution(true);
        }

        /// <summary>
        /// Any value other than WebMercator or Metric is labelled "Plate Carrée".
        /// </summary>
        private static string ProjectionLabel(CoordinateProjection.ProjectionType type)
        {
            switch (type)
            {
                case CoordinateProjection.ProjectionType.WebMercator: return "Web Mercator";
                case CoordinateProjection.ProjectionType.Metric: return "Metric";
                default: return "Plate Carrée";
            }
        }

        // Parses "lat,lon"; throws with a readable message when the text is malformed.
        private static (double Lat, double Lon) ParseLocation(string location)
        {
            // The text is sanitized before parsing; only FormatException is translated into the
            // Spanish message, and any other exception propagates unchanged to the caller's catch.
            string sanitized = CoordinateSwapUtils.Sanitize(location);

            double[] values;
            try
            {
                values = CoordinateSwapUtils.ParseValues(sanitized);
            }
            catch (FormatException)
            {
                throw new Exception("La cadena de texto Location no tiene el formato correcto 'lat,lon'");
            }

            // Fewer than two values, or values failing the magnitude check, give the same message;
            // values after the first two are ignored.
            if (values.Length < 2 || !CoordinateSwapUtils.HasPlausibleMagnitude(values))
            {
                throw new Exception("La cadena de texto Location no tiene el formato correcto 'lat,lon'");
            }

            double v1 = values[0];
            double v2 = values[1];

            // A |value|>90 first value is unambiguously longitude
            // (can't be mistaken for latitude).
            if (Math.Abs(v1) > 90)
            {
                // Example: "-99.19,19.35" has |−99.19| > 90, so it is read as lat 19.35, lon
                // −99.19; when both values are within ±90, as in "19.35,-45.2", the order lat,lon
                // is kept.
                return (Lat: v2, Lon: v1);
            }

            return (Lat: v1, Lon: v2);
        }

        // Returns the highest-ranked tag (nulls and empty strings count as "unknown" with the lowest
        // possible priority). Returns "unknown" only if the sequence is empty.
        private static string GetHighestRankedHighway(IEnumerable<string> highwayTags)
        {
            // Unlisted tags rank int.MaxValue − 1, so they still beat the initial int.MaxValue and
            // the first one is kept when nothing listed is present. Example: ["residential",
            // "primary", "unknown"] has ranks 11, 4 and MaxValue−1, so the result is "primary";
            // equal ranks keep the earlier tag.
            string best = null;
            int bestRank = int.MaxValue;
            foreach (string tag in highwayTags)
            {
                string key = string.IsNullOrEmpty(tag) ? "unknown" : tag;
                int rank = _highwayRank.TryGetValue(key, out int r) ? r : int.MaxValue - 1;
                if (rank < bestRank)
                {
                    bestRank = rank;
                    best = key;
                }
            }
            // best stays null only when the sequence is empty.
            return best ?? "unknown";
        }

        /// <summary>
        /// Null or unlisted types, such as "unknown", get the default grey.
        /// </summary>
        private static Color GetHighwayColor(string highwayType)
        {
            if (highwayType != null && _highwayColors.TryGetValue(highwayType, out Color color))
                return color;
            return _defaultHighwayColor;
        }

        // --- FlipMatrix: list-of-lists -> list-of-lists, one per column ---
        private static List<List<T>> FlipMatrix<T>(List<List<T>> input)
        {
            // The output width is the longest row's count, and empty input gives an empty result.
            int maxCount = input.Count == 0 ? 0 : input.Max(sub => sub.Count);
            var output = new List<List<T>>(maxCount);

            for (int i = 0; i < maxCount; i++)
            {
                var outputRow = new List<T>(input.Count);
                foreach (var sub in input)
                {
                    // Shorter rows are padded with default(T), which for the curve tuples is a
                    // tuple of three nulls.
                    outputRow.Add(i < sub.Count ? sub[i] : default);
                }
                output.Add(outputRow);
            }

            return output;
        }

        // --- ListOfListsToTree ---
        private static DataTree<T> ListOfListsToTree<T>(List<List<T>> input)
        {
            // Row i becomes path {i}; empty rows still get an empty branch so path numbering stays
            // contiguous.
            var tree = new DataTree<T>();
            for (int i = 0; i < input.Count; i++)
            {
                var path = new GH_Path(i);
                if (input[i].Count == 0)
                {
                    tree.EnsurePath(path);
                }
                else
                {
                    for (int j = 0; j < input[i].Count; j++)
                    {
                        // Items are inserted at index j so each one keeps its position in the row.
                        tree.Insert(input[i][j], path, j);
                    }
                }
            }
            return tree;
        }

        // --- Preview ---
        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Draws only after a solve with Run true. Each curve is drawn in its highway color at
        /// thickness 2, and name dots appear only while the component is selected; the index checks
        /// guard against lists of different lengths.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            if (!_lastRun) return;

            for (int i = 0; i < _previewCurves.Count; i++)
            {
                var curve = _previewCurves[i];
                if (curve == null) continue;

                string type = i < _previewTypes.Count ? _previewTypes[i] : null;
                args.Display.DrawCurve(curve, GetHighwayColor(type), 2);

                string name = i < _previewNames.Count ? _previewNames[i] : "NaN";
                // This is the midpoint of the parameter domain, which need not be the midpoint of
                // the curve's length.
                double midParam = (curve.Domain.T0 + curve.Domain.T1) / 2.0;
                Point3d textLocation = curve.PointAt(midParam);

                var textDot = new TextDot(name, textLocation);
                if (Attributes.Selected)
                {
                    args.Display.DrawDot(textDot, Color.Black, Color.White, Color.Black);
                }
            }

            // The nearest street point is drawn as a yellow-and-black asterisk whenever one
            // exists.
            if (_previewCoordinate != null)
            {
                args.Display.DrawPoint(
                    _previewCoordinate.Value,
                    PointStyle.Asterisk,
                    Color.Black,
                    Color.Yellow,
                    10,
                    0,
                    4,
                    0,
                    true,
                    true);
            }
        }

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Properties.Resources.OSM_StreetNetwork;
            }
        }

        /// <summary>
        /// This GUID identifies the component in saved documents, so it must stay constant for
        /// existing files to load this component.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("46a1cdd2-b8fb-4fcf-b23b-b3767928cfb3"); }
        }

        // Result of a background run, handed over to SolveInstance.
        private class StreetNetworkResult
        {
            public string ErrorMessage;       // non-null when the run produced no renderable result
            /// <summary>
            /// Meaningful only when ErrorMessage is set; it carries the level to report.
            /// </summary>
            public GH_RuntimeMessageLevel ErrorLevel;
            /// <summary>
            /// False with a null ErrorMessage means the query worked but found no usable ways.
            /// </summary>
            public bool HasElements;
            public bool FromCache;
            /// <summary>
            /// Null when no curve gave a closest point to the center.
            /// </summary>
            public Point3d? Point;
            public List<string> Names;
            /// <summary>
            /// These two trees share paths and item counts, so item i of one matches item i of the
            /// other.
            /// </summary>
            public DataTree<Curve> PolylinesTree;
            public DataTree<string> TypesTree;
            public string TimeMessage;
            public List<Curve> PreviewCurves;
            public List<string> PreviewNames;
            public List<string> PreviewTypes;
            public Point3d? PreviewCoordinate;
        }
    }
}
