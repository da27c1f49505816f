/*
 * Geocodes a tree of address strings into "latitude, longitude" text on a background thread,
 * keeping the input tree's shape. Each solve compares a text signature of the Site tree with the
 * last one and cancels any in-flight or waiting run when the input changes. If no result is
 * waiting and nothing is running, it flattens the tree and starts a worker. The worker sanitizes
 * each address, tries NominatimCache, falls back to NominatimClient.Search, and parses the first
 * hit. The worker hands a GeocodingRunResult back through _pendingResult only if its generation
 * number is still current, then expires the component so the next solve writes the output.
 */
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Rhino.Display;
using Rhino.Geometry;
using StreetDataInsight.Properties;
using System.Threading;

namespace StreetDataInsight
{
    public class OSM_GeocodingRequester : GH_Component
    {
        /// <summary>
        /// Worker thread of the latest run; StopAllThreads waits on it for at most one second.
        /// </summary>
        private Thread _processingThread;
        /// <summary>
        /// Read by the solve thread and written by the worker, hence volatile; true from the start
        /// of a run until its own generation finishes or a stop clears it.
        /// </summary>
        private volatile bool _isProcessing;
        private CancellationTokenSource _runCts;
        /// <summary>
        /// Incremented once per started run; the worker keeps its own value and compares it later,
        /// so a superseded run neither publishes nor clears the flags of the newer run.
        /// </summary>
        private long _runGeneration;
        /// <summary>
        /// Text form of the last Site tree seen; a mismatch is what triggers cancellation and
        /// clearing of the preview.
        /// </summary>
        private string _lastSiteSignature;
        /// <summary>
        /// Handoff slot from worker to UI solve; it is consumed and nulled by the first solve that
        /// sees it, so each result is written exactly once.
        /// </summary>
        private GeocodingRunResult _pendingResult;
        private List<Point3d> _previewPoints = new List<Point3d>();

        public OSM_GeocodingRequester()
          : base("OSM | Geocoding Requester", "Geocoding Requester",
              "Performs a geocoding request using the Nominatim API from OpenStreetMap to interpret geographical coordinates from a text address.",
              "StreetDataInsight", "01 | GeoData")
        {
            NominatimClient.EnsureInitialized();
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Site", "Site", "The text address(es) to geocode. Accepts a single item, a list, or a tree -- " +
                                      "one geocoding request is made per item, respecting the same structure on the Location output.", GH_ParamAccess.tree);
            // Optional so an empty Site input reaches the "Waiting for Site" branch instead of
            // failing input collection.
            pManager[0].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Location", "Loc", "The interpreted \"latitude, longitude\" coordinates for each address in " +
                                      "Site, in the same tree structure as Site. Empty for any address that could not be geocoded.", GH_ParamAccess.tree);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_String> siteTree;
            DA.GetDataTree(0, out siteTree);

            string signature = BuildTreeSignature(siteTree);
            if (_lastSiteSignature != signature)
            {
                _lastSiteSignature = signature;
                // Only an active or undelivered run belongs to the old input, so only then is work
                // cancelled and the stale result discarded.
                if (_isProcessing || _pendingResult != null)
                {
                    StopAllThreads();
                    _pendingResult = null;
                }
                // Cleared so points from the previous input are not drawn while the new run is in
                // progress.
                _previewPoints = new List<Point3d>();
            }

            int totalCount = CountLeaves(siteTree);

            // CountLeaves counts null items too, so a tree holding only nulls still starts a run;
            // those items then come back as "not found".
            if (totalCount == 0)
            {
                Message = "Waiting for Site";
                StopAllThreads();
                return;
            }

            if (_pendingResult != null)
            {
                var result = _pendingResult;
                _pendingResult = null;

                // The error path returns before SetDataTree, so Location stays empty for this
                // solve.
                if (result.ErrorMessage != null)
                {
                    AddRuntimeMessage(result.ErrorLevel, result.ErrorMessage);
                    Message = "Error";
                    return;
                }

                DA.SetDataTree(0, result.LocationTree);
                _previewPoints = result.PreviewPoints;

                int failedCount = result.NotFoundCount + result.FailureCount;
                if (failedCount > 0)
                {
                    // Example: 2 not found and 1 failure give "3 of N address(es) could not be
                    // geocoded (2 not found, 1 request(s) failed)."
                    string detail = result.NotFoundCount > 0 && result.FailureCount > 0
                        ? $" ({result.NotFoundCount} not found, {result.FailureCount} request(s) failed)"
                        : result.NotFoundCount > 0
                            ? " (no matching results)"
                            : " (request(s) failed)";
                    AddRuntimeMessage(
                        GH_RuntimeMessageLevel.Remark,
                        $"{failedCount} of {result.TotalCount} address(es) could not be geocoded{detail}."
                    );
                }

                if (result.TotalCount == 1)
                    Message = result.SuccessCount == 1 ? "Geocoded" :
                              result.NotFoundCount == 1 ? "No results found" : "Geocoding failed";
                else
                    Message = $"Completed: {result.SuccessCount}/{result.TotalCount} geocoded";
                return;
            }

            // Still running: this schedules another document solution 100 ms later without
            // expiring this component. The recompute that delivers the result comes from the
            // worker's finally block.
            if (_isProcessing)
            {
                OnPingDocument()?.ScheduleSolution(100, doc => { });
                return;
            }

            // Clears any finished thread and disposes the previous token source before a new run
            // replaces them.
            StopAllThreads();

            _isProcessing = true;
            Message = totalCount == 1 ? "Requesting Nominatim..." : $"Querying 0/{totalCount}...";

            _runCts = new CancellationTokenSource();
            CancellationToken runToken = _runCts.Token;
            // The new generation number makes any older worker's later PublishResult and
            // finally-block checks fail.
            long myGeneration = Interlocked.Increment(ref _runGeneration);

            // The tree is copied into plain lists here, on the solve thread, so the worker never
            // touches the Grasshopper structure.
            var branches = FlattenTree(siteTree);

            // A background thread does not keep the host process alive, and below-normal priority
            // keeps the UI responsive during slow network calls.
            _processingThread = new Thread(() => ProcessDataBackground(branches, totalCount, runToken, myGeneration))
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
            _processingThread.Start();

            OnPingDocument()?.ScheduleSolution(100, doc => { });
        }

        /// <summary>
        /// Processes addresses one by one in branch order and builds a DataTree whose branches
        /// match the input paths. Each item gets exactly one entry, with null for an address that
        /// was not geocoded, so indices stay aligned with Site.
        /// </summary>
        private void ProcessDataBackground(List<(GH_Path path, List<string> addresses)> branches, int totalCount, CancellationToken runToken, long myGeneration)
        {
            var result = new GeocodingRunResult { TotalCount = totalCount };
            DataTree<string> locationTree = new DataTree<string>();
            List<Point3d> previewPoints = new List<Point3d>();
            int processed = 0, success = 0, notFound = 0, failures = 0;

            try
            {
                foreach (var branch in branches)
                {
                    // Creating the path first keeps empty input branches as empty output branches.
                    locationTree.EnsurePath(branch.path);
                    if (branch.addresses.Count == 0) continue;

                    List<string> results = new List<string>(branch.addresses.Count);
                    foreach (var address in branch.addresses)
                    {
                        // Cancellation jumps to the OperationCanceledException handler, which
                        // publishes nothing.
                        runToken.ThrowIfCancellationRequested();

                        processed++;

                        // Blank and null addresses are counted as "not found" without any request
                        // or cache lookup.
                        if (string.IsNullOrWhiteSpace(address))
                        {
                            results.Add(null);
                            notFound++;
                            continue;
                        }

                        string sanitized = StreetDataInsightUtils.SanitizeAddress(address);
                        UpdateMessage(totalCount == 1 ? "Requesting Nominatim..." : $"Querying {processed}/{totalCount}: {Truncate(sanitized, 40)}");

                        // A cache hit skips the network request entirely.
                        JArray data = NominatimCache.TryGetSearch(sanitized);
                        if (data == null)
                        {
                            try
                            {
                                data = NominatimClient.Search(sanitized, 1, runToken, UpdateMessage);
                                NominatimCache.StoreSearch(sanitized, data);
                            }
                            catch (NominatimClient.NominatimQueryException)
                            {
                                results.Add(null);
                                failures++;
                                continue;
                            }
                        }

                        if (data == null || data.Count == 0)
                        {
                            results.Add(null);
                            notFound++;
                            continue;
                        }

                        // Only the first element of the response is read.
                        JObject first = data[0] as JObject;
                        string latStr = first?["lat"]?.ToString();
                        string lonStr = first?["lon"]?.ToString();

                        // Invariant culture is used so a decimal point parses regardless of system
                        // locale. Example: lat "48.8566", lon "2.3522" give "48.856600, 2.352200"
                        // and the point (2.3522, 48.8566, 0). A missing or non-numeric field
                        // counts as a failure.
                        if (double.TryParse(latStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) &&
                            double.TryParse(lonStr, NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
                        {
                            results.Add($"{lat.ToString("F6", CultureInfo.InvariantCulture)}, {lon.ToString("F6", CultureInfo.InvariantCulture)}");
                            previewPoints.Add(new Point3d(lon, lat, 0));
                            success++;
                        }
                        else
                        {
                            results.Add(null);
                            failures++;
                        }
                    }

                    locationTree.AddRange(results, branch.path);
                }

                // SimplifyPaths strips path indices shared by every branch, so output paths can be
                // shorter than the Site paths.
                locationTree.SimplifyPaths();
                result.LocationTree = locationTree;
                result.PreviewPoints = previewPoints;
                result.SuccessCount = success;
                result.NotFoundCount = notFound;
                result.FailureCount = failures;
                PublishResult(result, myGeneration);
            }
            catch (OperationCanceledException)
            {
                // Superseded by a new solve: intentionally dropped -- see PublishResult.
            }
            catch (Exception ex)
            {
                result.ErrorLevel = GH_RuntimeMessageLevel.Error;
                result.ErrorMessage = "Unexpected error: " + ex.Message;
                PublishResult(result, myGeneration);
            }
            finally
            {
                // Only the current generation clears the flag and schedules ExpireSolution. That
                // solve then finds _pendingResult. A superseded worker leaves the newer run's
                // state untouched.
                if (Interlocked.Read(ref _runGeneration) == myGeneration)
                {
                    _isProcessing = false;
                    OnPingDocument()?.ScheduleSolution(50, scheduledDoc => ExpireSolution(false));
                }
            }
        }

        private void PublishResult(GeocodingRunResult result, long myGeneration)
        {
            // A result from a superseded run is silently dropped.
            if (Interlocked.Read(ref _runGeneration) != myGeneration) return;
            _pendingResult = result;
        }

        /// <summary>
        /// Called from the worker thread directly and passed to NominatimClient.Search as a
        /// progress callback.
        /// </summary>
        private void UpdateMessage(string message)
        {
            Message = message;
        }

        /// <summary>
        /// Cancels the token, waits up to 1000 ms for the worker, then disposes and forgets the
        /// token source. It is also safe to call when no run was ever started.
        /// </summary>
        private void StopAllThreads()
        {
            _isProcessing = false;
            _runCts?.Cancel();

            if (_processingThread != null && _processingThread.IsAlive)
                _processingThread.Join(1000);

            _runCts?.Dispose();
            _runCts = null;
        }

        /// <summary>
        /// A locked component does not solve, so any running lookup is stopped rather than left to
        /// finish unseen.
        /// </summary>
        protected override void BeforeSolveInstance()
        {
            base.BeforeSolveInstance();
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

        /// <summary>
        /// A non-null ErrorMessage means the tree and counts are not used; otherwise the three
        /// outcome counts sum to TotalCount.
        /// </summary>
        private class GeocodingRunResult
        {
            public string ErrorMessage;
            public GH_RuntimeMessageLevel ErrorLevel;
            public DataTree<string> LocationTree;
            public List<Point3d> PreviewPoints;
            public int TotalCount, SuccessCount, NotFoundCount, FailureCount;
        }

        /// <summary>
        /// Items that are not GH_String become null entries, keeping each branch's item count
        /// unchanged.
        /// </summary>
        private static List<(GH_Path path, List<string> addresses)> FlattenTree(GH_Structure<GH_String> tree)
        {
            var branches = new List<(GH_Path, List<string>)>();
            foreach (GH_Path path in tree.Paths)
            {
                var branch = tree.get_Branch(path) as System.Collections.IList;
                var addresses = new List<string>(branch.Count);
                foreach (object item in branch)
                {
                    var gh = item as GH_String;
                    addresses.Add(gh == null ? null : gh.Value);
                }
                branches.Add((path, addresses));
            }
            return branches;
        }

        /// <summary>
        /// Example: path {0} with "a" and "b" gives "{0}:a|b|;". Null and empty items both append
        /// nothing, so they yield the same signature.
        /// </summary>
        private static string BuildTreeSignature(GH_Structure<GH_String> tree)
        {
            var sb = new System.Text.StringBuilder();
            foreach (GH_Path path in tree.Paths)
            {
                sb.Append(path.ToString()).Append(':');
                foreach (object item in (System.Collections.IEnumerable)tree.get_Branch(path))
                {
                    var gh = item as GH_String;
                    sb.Append((gh == null ? null : gh.Value) ?? "").Append('|');
                }
                sb.Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sums the branch sizes, including null items.
        /// </summary>
        private static int CountLeaves(GH_Structure<GH_String> tree)
        {
            int count = 0;
            foreach (GH_Path path in tree.Paths)
                count += tree.get_Branch(path).Count;
            return count;
        }

        /// <summary>
        /// Example: a 45-character string with maxLen 40 becomes its first 39 characters plus "…",
        /// 40 characters in total.
        /// </summary>
        private static string Truncate(string s, int maxLen)
            => (string.IsNullOrEmpty(s) || s.Length <= maxLen) ? s : s.Substring(0, maxLen - 1) + "…";

        /// <summary>
        /// Points are in degrees, with longitude as X and latitude as Y, drawn as black-outlined
        /// red dots.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            foreach (Point3d pt in _previewPoints)
            {
                args.Display.DrawPoint(
                    pt,
                    PointStyle.RoundSimple,
                    Color.Black,
                    Color.Red,
                    10f,
                    0f,
                    4f,
                    0f,
                    true,
                    true
                );
            }
        }

        public override bool IsPreviewCapable => true;

        public override GH_Exposure Exposure => GH_Exposure.primary;

        protected override Bitmap Icon => Resources.OSM_GeocodingRequester;

        /// <summary>
        /// Grasshopper identifies the component in saved documents by this GUID, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a39888fa-29de-4b34-95f1-d4edc38ca373");
    }
}
