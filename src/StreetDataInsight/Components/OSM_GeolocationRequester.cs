/*
 * Reverse-geocodes "lat,lon" strings from a Grasshopper data tree through Nominatim on a
 * background thread and returns eleven address output trees that follow the input's branch
 * structure. Each solve goes one of three ways. If the worker has left a finished result in
 * _pendingResult, the solve writes it to the outputs. If a run is still going, the solve asks for
 * another solution. Otherwise it starts a new worker thread. The worker looks in the cache first
 * and then calls the client. It stores its result only if its generation number is still the
 * current one, then expires the component so the next solve picks the result up.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;

namespace StreetDataInsight
{
    public class OSM_GeoLocationRequester : GH_Component
    {
        /// <summary>
        /// Worker thread for the current run; StopAllThreads waits up to one second for it to end.
        /// </summary>
        private Thread? _processingThread;
        /// <summary>
        /// Volatile because the UI solve reads it while the worker's finally block may clear it.
        /// </summary>
        private volatile bool _isProcessing;
        /// <summary>
        /// Cancels the current run; its token goes both to the worker loop and to
        /// NominatimClient.Reverse.
        /// </summary>
        private CancellationTokenSource? _runCts;
        /// <summary>
        /// Incremented once per started run. A worker keeps its own copy and may publish, or clear
        /// _isProcessing, only while that copy still matches, so a superseded run cannot overwrite
        /// a newer one's state.
        /// </summary>
        private long _runGeneration;

        // Memo of the last solve's location shape (tree paths + item counts). When this
        // changes between solves the component is rebuilding the whole tree shape (e.g. an
        // upstream slider now drives a list/tree instead of a single coordinate item), so any
        // in-flight or not-yet-consumed run must be cancelled -- we must not write a stale
        // intermediate shape.
        private string? _lastLocationSignature;

        // Single result placeholder: always holds the most recent background run's result.
        private GeoLocationRunResult? _pendingResult;

        public OSM_GeoLocationRequester()
            : base("OSM | Geolocation Requester", "Geolocation Requester",
                "Performs a reverse geocoding (geolocation) request using the Nominatim API from OpenStreetMap to retrieve a textual address from geographical coordinates.",
                "StreetDataInsight", "01 | GeoData")
        {
            NominatimClient.EnsureInitialized();
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Tree access lets the component make one request per item and reuse each input path
            // on every output.
            pManager.AddTextParameter("Location", "Loc", "The coordinates in the format \"latitude,longitude\" (e.g., \"19.355720782526816,-99.1900035901753\"). Accepts a single item, a list, or a tree -- one reverse-geocoding request is made per item, respecting the same structure on every output.", GH_ParamAccess.tree);
            // Optional, so an empty input reaches SolveInstance and shows "Waiting for Location"
            // instead of failing input collection.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output indices 0 to 10 must stay in this order, because SolveInstance writes the
            // result trees by index.
            pManager.AddTextParameter("Address", "Adr", "Full textual representation of the location.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Road", "Road", "Name of the street or road.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Number", "Num", "Building number.", GH_ParamAccess.tree);
            pManager.AddTextParameter("City", "City", "City or municipality name.", GH_ParamAccess.tree);
            pManager.AddTextParameter("State", "State", "State, province, or region.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Neighborhood", "Nbh", "Local neighborhood or suburb.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Postcode", "Pc", "Postal or ZIP code.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Country", "Ctry", "Country name.", GH_ParamAccess.tree);
            pManager.AddTextParameter("Place ID", "PlaceID", "Unique Nominatim place identifier.", GH_ParamAccess.tree);
            pManager.AddTextParameter("OSM Type", "OsmTy", "Type of the OSM object (node, way, relation).", GH_ParamAccess.tree);
            pManager.AddTextParameter("OSM ID", "OsmID", "Unique OSM identifier for the object.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_String> locationTree;
            // The returned success flag is ignored; a missing input simply produces a tree with no
            // items.
            DA.GetDataTree(0, out locationTree);

            // Detect a change in the *shape* of the location tree (paths + item counts) BEFORE
            // anything else. If it changed (e.g. an upstream slider swapped a single coordinate
            // string for a list/tree), any in-flight run is writing an obsolete shape and must
            // be cancelled. The outputs are not cleared here, so a downstream consumer does not
            // receive a spurious empty solve.
            string signature = BuildTreeSignature(locationTree);
            if (_lastLocationSignature != signature)
            {
                _lastLocationSignature = signature;
                // Cancels only when there is a running worker or an unread result to throw away.
                if (_isProcessing || _pendingResult != null)
                {
                    StopAllThreads();
                    _pendingResult = null;
                }
            }

            // Counts every item, including null and blank ones. For example, branches {0} with 3
            // items and {1} with 2 give 5.
            int totalCount = CountLeaves(locationTree);
            if (totalCount == 0)
            {
                Message = "Waiting for Location";
                // Clearing the input also cancels any run still in progress.
                StopAllThreads();
                return;
            }

            if (_pendingResult != null)
            {
                var result = _pendingResult;
                // Cleared before use, so each result is written exactly once and the next solve
                // without a result starts a new run.
                _pendingResult = null;

                // On the error path no output is set, so the outputs stay empty for this solve.
                if (result.ErrorMessage != null)
                {
                    AddRuntimeMessage(result.ErrorLevel, result.ErrorMessage);
                    Message = "Error";
                    return;
                }

                DA.SetDataTree(0, result.AddressTree);
                DA.SetDataTree(1, result.RoadTree);
                DA.SetDataTree(2, result.NumTree);
                DA.SetDataTree(3, result.CityTree);
                DA.SetDataTree(4, result.StateTree);
                DA.SetDataTree(5, result.NeighbourhoodTree);
                DA.SetDataTree(6, result.PostcodeTree);
                DA.SetDataTree(7, result.CountryTree);
                DA.SetDataTree(8, result.PlaceIdTree);
                DA.SetDataTree(9, result.OsmTypeTree);
                DA.SetDataTree(10, result.OsmIdTree);

                // Not-found covers blank items and responses with no display_name; failure covers
                // unparsable coordinates and client query exceptions. For example, 5 items with 1
                // blank and 1 malformed give failed = 2 and the text " (1 not found, 1 request(s)
                // failed)".
                int failed = result.NotFoundCount + result.FailureCount;
                if (failed > 0)
                {
                    string reason = result.NotFoundCount > 0 && result.FailureCount > 0
                        ? $" ({result.NotFoundCount} not found, {result.FailureCount} request(s) failed)"
                        : result.NotFoundCount > 0
                            ? " (no matching results)"
                            : " (request(s) failed)";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"{failed} of {result.TotalCount} location(s) could not be reverse-geocoded{reason}.");
                }

                // A single item gets a one-word status, while several items get a success ratio
                // such as "Completed: 3/5 geolocated".
                if (result.TotalCount == 1)
                {
                    Message = result.SuccessCount == 1 ? "Geolocated"
                           : result.NotFoundCount == 1 ? "No results found"
                           : "Geolocation failed";
                }
                else
                {
                    Message = $"Completed: {result.SuccessCount}/{result.TotalCount} geolocated";
                }
                return;
            }

            if (_isProcessing)
            {
                // While the worker runs, this solve leaves the outputs unset and asks the document
                // for another solution in 100 ms.
                OnPingDocument()?.ScheduleSolution(100, doc => { });
                return;
            }

            // Releases any leftover thread and token source before a new run replaces them.
            StopAllThreads();

            _isProcessing = true;
            Message = totalCount == 1 ? "Requesting Nominatim..." : $"Querying 0/{totalCount}...";

            _runCts = new CancellationTokenSource();
            var runToken = _runCts.Token;
            // Starting this run makes any older worker's generation stale, so its result is
            // dropped.
            long myGeneration = Interlocked.Increment(ref _runGeneration);

            // Copies the item strings into plain lists, so the worker reads those lists instead of
            // the input structure.
            var branches = FlattenTree(locationTree);

            // A background thread, so it does not keep the process alive; below-normal priority
            // leaves the UI responsive.
            _processingThread = new Thread(() => ProcessDataBackground(branches, totalCount, runToken, myGeneration)) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
            _processingThread.Start();

            OnPingDocument()?.ScheduleSolution(100, doc => { });
        }

        private void ProcessDataBackground(List<(GH_Path path, List<string?> items)> branches, int totalCount, CancellationToken runToken, long myGeneration)
        {
            var result = new GeoLocationRunResult { TotalCount = totalCount };

            var addressTree = new DataTree<string>();
            var roadTree = new DataTree<string>();
            var numTree = new DataTree<string>();
            var cityTree = new DataTree<string>();
            var stateTree = new DataTree<string>();
            var neighbourhoodTree = new DataTree<string>();
            var postcodeTree = new DataTree<string>();
            var countryTree = new DataTree<string>();
            var placeIdTree = new DataTree<string>();
            var osmTypeTree = new DataTree<string>();
            var osmIdTree = new DataTree<string>();

            int processed = 0;
            int successCount = 0;
            int notFoundCount = 0;
            int failureCount = 0;

            try
            {
                foreach (var (path, items) in branches)
                {
                    // Each path is created in all eleven trees, even for empty branches, so the
                    // outputs keep every input branch.
                    addressTree.EnsurePath(path);
                    roadTree.EnsurePath(path);
                    numTree.EnsurePath(path);
                    cityTree.EnsurePath(path);
                    stateTree.EnsurePath(path);
                    neighbourhoodTree.EnsurePath(path);
                    postcodeTree.EnsurePath(path);
                    countryTree.EnsurePath(path);
                    placeIdTree.EnsurePath(path);
                    osmTypeTree.EnsurePath(path);
                    osmIdTree.EnsurePath(path);

                    if (items.Count == 0)
                        continue;

                    // Kept index-aligned with items. A null entry becomes a null item in every
                    // output, so position n of each output still matches input item n.
                    var fields = new List<GeoLocationFields?>(items.Count);
                    foreach (var item in items)
                    {
                        // Cancellation is checked before each item; the exception it throws ends
                        // the whole run in the silent catch below.
                        runToken.ThrowIfCancellationRequested();

                        // Incremented before the skip checks, so the progress count also includes
                        // blank and malformed items.
                        processed++;

                        if (string.IsNullOrWhiteSpace(item))
                        {
                            fields.Add(null);
                            notFoundCount++;
                            continue;
                        }

                        (double lat, double lon) coordinates;
                        try
                        {
                            // ParseLocation throws a plain Exception for bad input, which counts
                            // as a failure and not as not found.
                            coordinates = ParseLocation(item);
                        }
                        catch (Exception)
                        {
                            fields.Add(null);
                            failureCount++;
                            continue;
                        }

                        // Runs on the worker thread; the client also receives UpdateMessage as a
                        // progress callback.
                        UpdateMessage(totalCount == 1 ? "Requesting Nominatim..." : $"Querying {processed}/{totalCount}: {item}");

                        // A cache hit skips the network request entirely.
                        var address = NominatimCache.TryGetReverse(coordinates.lat, coordinates.lon);
                        if (address == null)
                        {
                            try
                            {
                                // Only NominatimQueryException is absorbed per item. Any other
                                // exception, including cancellation from runToken, leaves the loop
                                // and ends the whole run.
                                address = NominatimClient.Reverse(coordinates.lat, coordinates.lon, 18, runToken, UpdateMessage);
                                NominatimCache.StoreReverse(coordinates.lat, coordinates.lon, address);
                            }
                            catch (NominatimClient.NominatimQueryException)
                            {
                                fields.Add(null);
                                failureCount++;
                                continue;
                            }
                        }

                        // An "error" key or a missing display_name counts as not found, and so
                        // does a null response.
                        if (address == null || address["error"] != null || address["display_name"] == null)
                        {
                            fields.Add(null);
                            notFoundCount++;
                            continue;
                        }

                        // The "as" cast gives null when "address" is missing or not an object, and
                        // the ?. accesses then leave those fields null.
                        var addressObj = address["address"] as JObject;
                        // City falls back to "municipality" and Neighbourhood to "suburb". PlaceId
                        // and OsmId use ToString so that non-string JSON values still become text.
                        var geo = new GeoLocationFields
                        {
                            Address = (string?)address["display_name"],
                            Road = (string?)addressObj?["road"],
                            Num = (string?)addressObj?["house_number"],
                            City = (string?)addressObj?["city"] ?? (string?)addressObj?["municipality"],
                            State = (string?)addressObj?["state"],
                            Neighbourhood = (string?)addressObj?["neighbourhood"] ?? (string?)addressObj?["suburb"],
                            Postcode = (string?)addressObj?["postcode"],
                            Country = (string?)addressObj?["country"],
                            PlaceId = address["place_id"]?.ToString(),
                            OsmType = (string?)address["osm_type"],
                            OsmId = address["osm_id"]?.ToString()
                        };
                        fields.Add(geo);
                        successCount++;
                    }

                    addressTree.AddRange(fields.ConvertAll(f => f?.Address), path);
                    roadTree.AddRange(fields.ConvertAll(f => f?.Road), path);
                    numTree.AddRange(fields.ConvertAll(f => f?.Num), path);
                    cityTree.AddRange(fields.ConvertAll(f => f?.City), path);
                    stateTree.AddRange(fields.ConvertAll(f => f?.State), path);
                    neighbourhoodTree.AddRange(fields.ConvertAll(f => f?.Neighbourhood), path);
                    postcodeTree.AddRange(fields.ConvertAll(f => f?.Postcode), path);
                    countryTree.AddRange(fields.ConvertAll(f => f?.Country), path);
                    placeIdTree.AddRange(fields.ConvertAll(f => f?.PlaceId), path);
                    osmTypeTree.AddRange(fields.ConvertAll(f => f?.OsmType), path);
                    osmIdTree.AddRange(fields.ConvertAll(f => f?.OsmId), path);
                }

                // All eleven trees are simplified the same way, so they keep identical paths to
                // one another.
                addressTree.SimplifyPaths();
                roadTree.SimplifyPaths();
                numTree.SimplifyPaths();
                cityTree.SimplifyPaths();
                stateTree.SimplifyPaths();
                neighbourhoodTree.SimplifyPaths();
                postcodeTree.SimplifyPaths();
                countryTree.SimplifyPaths();
                placeIdTree.SimplifyPaths();
                osmTypeTree.SimplifyPaths();
                osmIdTree.SimplifyPaths();

                result.AddressTree = addressTree;
                result.RoadTree = roadTree;
                result.NumTree = numTree;
                result.CityTree = cityTree;
                result.StateTree = stateTree;
                result.NeighbourhoodTree = neighbourhoodTree;
                result.PostcodeTree = postcodeTree;
                result.CountryTree = countryTree;
                result.PlaceIdTree = placeIdTree;
                result.OsmTypeTree = osmTypeTree;
                result.OsmIdTree = osmIdTree;
                result.SuccessCount = successCount;
                result.NotFoundCount = notFoundCount;
                result.FailureCount = failureCount;

                PublishResult(result, myGeneration);
            }
            catch (OperationCanceledException)
            {
                // A newer run (or document change) superseded this one; discard silently.
            }
            catch (Exception ex)
            {
                // Reported as an Error, and SolveInstance then shows only this message and does
                // not read the trees.
                result.ErrorLevel = GH_RuntimeMessageLevel.Error;
                result.ErrorMessage = $"Unexpected error: {ex.Message}";
                PublishResult(result, myGeneration);
            }
            finally
            {
                // Only the current run clears the busy flag and triggers a re-solve, so a
                // superseded worker cannot mark a newer run as finished.
                if (Interlocked.Read(ref _runGeneration) == myGeneration)
                {
                    _isProcessing = false;
                    // Expiring through a scheduled callback makes the next solve run SolveInstance
                    // again, which then consumes _pendingResult.
                    OnPingDocument()?.ScheduleSolution(50, scheduledDoc => ExpireSolution(false));
                }
            }
        }

        // Discards the result if a newer run has started since this one was launched
        // (every new run increments the generation counter).
        private void PublishResult(GeoLocationRunResult result, long myGeneration)
        {
            if (Interlocked.Read(ref _runGeneration) != myGeneration)
                return;
            _pendingResult = result;
        }

        /// <summary>
        /// Called from the worker thread and from the client callback, not only from the solve.
        /// </summary>
        private void UpdateMessage(string message)
        {
            Message = message;
        }

        private void StopAllThreads()
        {
            // Cleared first, so the next SolveInstance starts a fresh run instead of waiting on
            // the cancelled one.
            _isProcessing = false;
            _runCts?.Cancel();
            if (_processingThread != null && _processingThread.IsAlive)
            {
                // Waits at most one second; after that the method continues even if the thread is
                // still alive.
                _processingThread.Join(1000);
            }
            _runCts?.Dispose();
            _runCts = null;
        }

        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
            // A locked component stops any run that is in progress.
            if (Locked)
                StopAllThreads();
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Cancels the worker before the component leaves the document, so no later solution
            // gets scheduled on it.
            StopAllThreads();
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Cleans the text, parses the numbers, and requires at least two values of plausible
        /// magnitude. If the first value's absolute value is above 90 it cannot be a latitude, so
        /// the pair is swapped: "-99.19,19.35" becomes (19.35, -99.19), while "19.35,-99.19" is
        /// returned unchanged. Only the first value is checked.
        /// </summary>
        private static (double lat, double lon) ParseLocation(string location)
        {
            string sanitized = CoordinateSwapUtils.Sanitize(location);

            double[] values;
            try
            {
                values = CoordinateSwapUtils.ParseValues(sanitized);
            }
            catch (FormatException)
            {
                // A parse FormatException becomes a plain Exception, which the worker's per-item
                // catch counts as a failure.
                throw new Exception("La cadena de texto Location no tiene el formato correcto 'lat,lon'");
            }

            // Fewer than two values, or values of implausible size, get the same treatment as text
            // that fails to parse.
            if (values.Length < 2 || !CoordinateSwapUtils.HasPlausibleMagnitude(values))
                throw new Exception("La cadena de texto Location no tiene el formato correcto 'lat,lon'");

            if (Math.Abs(values[0]) > 90)
                return (values[1], values[0]);

            return (values[0], values[1]);
        }

        /// <summary>
        /// Items that are null or not GH_String become null entries in place. They still count in
        /// CountLeaves and are reported as not found.
        /// </summary>
        private static List<(GH_Path path, List<string?> items)> FlattenTree(GH_Structure<GH_String> tree)
        {
            var branches = new List<(GH_Path path, List<string?> items)>();
            foreach (var path in tree.Paths)
            {
                var goos = tree.get_Branch(path);
                var items = new List<string?>(goos.Count);
                foreach (var goo in goos)
                    items.Add((goo as GH_String)?.Value);
                branches.Add((path, items));
            }
            return branches;
        }

        /// <summary>
        /// Joins each path's text and a colon, then every item's text followed by '|', then ';' for
        /// each branch. A branch P holding "a" and "b" gives "P:a|b|;". Because item text is
        /// included, editing a coordinate also changes the signature, and null and empty items
        /// produce the same text.
        /// </summary>
        private static string BuildTreeSignature(GH_Structure<GH_String> tree)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var path in tree.Paths)
            {
                sb.Append(path.ToString()).Append(':');
                foreach (var goo in tree.get_Branch(path))
                    sb.Append((goo as GH_String)?.Value ?? "").Append('|');
                sb.Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sums the branch lengths, so null items are counted as well.
        /// </summary>
        private static int CountLeaves(GH_Structure<GH_String> tree)
        {
            int count = 0;
            foreach (var path in tree.Paths)
                count += tree.get_Branch(path).Count;
            return count;
        }

        /// <summary>
        /// Values extracted for one successful item; failed items are stored as a null instance
        /// instead.
        /// </summary>
        private class GeoLocationFields
        {
            public string? Address, Road, Num, City, State, Neighbourhood, Postcode, Country, PlaceId, OsmType, OsmId;
        }

        /// <summary>
        /// Handed from the worker to the UI thread through _pendingResult. The trees are filled
        /// only on the success path, and when ErrorMessage is set SolveInstance reads only the
        /// message and level.
        /// </summary>
        private class GeoLocationRunResult
        {
            public string? ErrorMessage;
            public GH_RuntimeMessageLevel ErrorLevel;
            public DataTree<string>? AddressTree;
            public DataTree<string>? RoadTree;
            public DataTree<string>? NumTree;
            public DataTree<string>? CityTree;
            public DataTree<string>? StateTree;
            public DataTree<string>? NeighbourhoodTree;
            public DataTree<string>? PostcodeTree;
            public DataTree<string>? CountryTree;
            public DataTree<string>? PlaceIdTree;
            public DataTree<string>? OsmTypeTree;
            public DataTree<string>? OsmIdTree;
            public int TotalCount;
            public int SuccessCount;
            public int NotFoundCount;
            public int FailureCount;
        }

        public override bool IsPreviewCapable => true;
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.OSM_GeoLocationRequester;
        /// <summary>
        /// Grasshopper identifies the component in saved documents by this GUID, so changing it
        /// breaks existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("e1d21f1b-03c1-40f2-8e40-fb028439b11e");
    }
}
